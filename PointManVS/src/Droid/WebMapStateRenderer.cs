/*
 * Holds the state of an Android web map view in public fields: the project, web view, its clients,
 * the JavaScript bridge, a thread pool, dialogs and pages, plus two flags. OnDestroy only clears
 * the preserved flag. Dispose detaches the PointMan JavaScript interface, waits for and disposes
 * the thread pool, and drops the web view and page references.
 */
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Hardware;
using Android.OS;
using Android.Provider;
using Android.Webkit;
using PointManVS.Droid.ui;
using PointManVS.model;
using PointManVS.ui;
using PointManVS.utils;
using System;

namespace PointManVS.Droid
{
    public class WebMapStateRenderer : WebMapView.WebMapState
    {
        #region Members

        public bool m_bInit;
        public bool m_bPreserved;

        public ProjectData m_oProject;
        public WebViewEx m_oWebView;
        public WebViewClientEx m_oClient;
        public WebChromeClientEx m_oChrome;
        public WebMapViewRenderer.JSBridge m_oBridge;
        public DedicatedThreadPool m_oPool;
        public ProgressDlg m_oProgDlg;
        public PhotoPage m_oPhotoPage;
        public FilePage m_oFilePage;

        /// <summary>
        /// Initialized so it is not null before its first assignment.
        /// </summary>
        public string m_szWorkspaceID = "";
        #endregion

        #region Public method

        //*************************************
        public override void OnDestroy()
        {
            try
            {
                m_bPreserved = false;
            }
            catch (Exception oEx)
            {
                App.e("WebMapStateRenderer.OnDestroy", oEx);
            }
        }

        //************************************
        public void Dispose()
        {
            try
            {
                m_oWebView?.RemoveJavascriptInterface("PointMan");
                // Pool threads get a chance to exit before disposal; the null-conditional calls
                // let Dispose run even when the pool or web view was never set.
                m_oPool?.WaitForThreadsExit(new TimeSpan(5000));
                m_oPool?.Dispose();
                // Only the pool, web view and page fields are cleared here; the project, clients,
                // bridge and dialog fields keep their values.
                m_oPool = null;
                m_oWebView = null;
                m_bPreserved = false;
                m_oPhotoPage = null;
                m_oFilePage = null;
            }
            catch (Exception oEx)
            {
                App.e("WebMapStateRenderer.Dispose", oEx);
            }
        }

        #endregion

    }
}
