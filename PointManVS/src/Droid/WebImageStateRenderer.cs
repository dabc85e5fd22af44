/*
 * Holds the state of a web-view image renderer in public fields, including project, web view,
 * clients, JavaScript bridge, thread pool and pages. onInit copies the mode and data-file flags
 * from the page arguments and creates a cache directory. Dispose deletes that directory, detaches
 * the web view's JavaScript interface and shuts the pool down. OnDestroy only clears the preserved
 * flag.
 */
using PointManVS.model;
using PointManVS.ui;
using System;
using System.IO;

namespace PointManVS.Droid
{
    public class WebImageStateRenderer : WebImageState
    {
        public bool m_bInit = false;
        public bool m_bPreserved = false;
        public ProjectData m_oProject = null;
        public ui.WebViewEx m_oWebView = null;
        public ui.WebViewClientEx m_oClient = null;
        public ui.WebChromeClientEx m_oChrome = null;
        public WebImageViewRenderer.JSBridge m_oBridge = null;
        public utils.DedicatedThreadPool m_oPool = null;
        public ImagePageArgs m_oArgs = null;
        public bool m_bRunningRender = false;
        public String m_szWorkspaceID = "";
        public ui.PhotoPage m_oPhotoPage = null;
        public ui.FilePage m_oFilePage = null;
        public WebImageViewRenderer.LoadPdfAsync m_oLoadPdf = null;

        public void onInit(ImagePageArgs oArgs)
        {
            try
            {
                this.m_oArgs = oArgs;

                // Read-only is the inverse of edit mode.
                this.m_bReadOnly = !oArgs.m_bEditMode;
                this.m_bIsForm = oArgs.m_bIsForm;
                this.m_szDataFile = oArgs.m_szDataFile;
                this.m_bIsNewFile = oArgs.m_bImageIsNewAlwaysSave;
                this.m_bIsDoc = oArgs.m_bIsDoc;

                String szCacheTopDir = PointManVS.db.AppData.get().getTopCacheDir();
                // The directory name is the local uid plus ".dir", placed under the app's top
                // cache directory.
                String szCacheDir = utils.UidUtils.localUid() + ".dir";
                String szKeepDir = Path.Combine(szCacheTopDir, szCacheDir);

                // See if this directory already exists on the device
                if (!Directory.Exists(szKeepDir))
                {
                    Directory.CreateDirectory(szKeepDir);
                }

                // The temp directory is set only after the directory exists; if an earlier step
                // throws, the error is logged and m_oTempDir keeps its previous value.
                this.m_oTempDir = szKeepDir;
            }
            catch (Exception oEx)
            {
                App.e("WebImageStateRenderer.onInit", oEx);
            }
        }


        public override void OnDestroy()
        {
            try
            {
                // The web view, pool and temp directory are left in place here; Dispose releases
                // them.
                this.m_bPreserved = false;
            }
            catch (Exception oEx)
            {
                App.e("WebImageStateRenderer.OnDestroy", oEx);
            }
        }


        public void Dispose()
        {
            try
            {
                if (this.m_oTempDir != null)
                {
                    // This removes the cache directory that onInit set as the temp directory.
                    utils.FileUtils.DeleteDir(this.m_oTempDir);
                }

                this.m_oWebView?.RemoveJavascriptInterface("PointMan");

                this.m_oPool?.WaitForThreadsExit(new TimeSpan(5000));
                this.m_oPool?.Dispose();
                // Nulling the pool lets a repeated Dispose skip the wait and dispose steps.
                this.m_oPool = null;

                this.m_oWebView = null;

                this.m_bPreserved = false;
            }
            catch (Exception oEx)
            {
                // The error is logged, not rethrown, so the steps after a failing one are skipped.
                App.e("WebImageStateRenderer.Dispose", oEx);
            }
        }
    }
}
