/*
 * Holds the native pieces behind a settings web view so they can outlive one renderer. Besides the
 * web view, clients, bridge, pool and progress dialog, it keeps a project, a workspace ID, a file
 * page and a temp directory. onInit creates the temp directory under the top cache dir. Dispose
 * deletes that directory, removes the PointMan bridge, waits for and disposes the pool, and drops
 * the web view.
 */
using System;
using System.IO;
using Android.Content;
using Android.Widget;
using Android.Webkit;
using PointManVS.ui;
using PointManVS.db;
using PointManVS.utils;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using JavaObject = Java.Lang.Object;
using static Android.Webkit.WebView;
using PointManVS.model;
using PointManVS.Droid.ui;
using PointManVS.json;

namespace PointManVS.Droid
{
	public class WebSettingsStateRenderer : WebSettingsView.WebSettingsState
    {
		public bool m_bInit = false;
		public bool m_bPreserved = false;
		public ProjectData m_oProject;
		public string m_szWorkspaceID = "";
		public WebViewEx m_oWebView;
		public WebViewClientEx m_oClient;
		public WebChromeClientEx m_oChrome;
		public WebSettingsViewRenderer.JSBridge m_oBridge;
		public DedicatedThreadPool m_oPool;
		public ProgressDlg m_oProgDlg = null;
		public FilePage m_oFilePage;
		public string m_oTempDir = null;

		public void onInit()
		{
			try
			{
				string szTop  = AppData.get().getTopCacheDir();
				// Each call uses a new local UID with a .dir suffix, so every call names a
				// different directory.
				string szPath = UidUtils.localUid() + ".dir";
				string szDir  = System.IO.Path.Combine(szTop, szPath);
				if ( !Directory.Exists(szDir) )
				{
					Directory.CreateDirectory(szDir);
				}
				m_oTempDir = szDir;
			}
			catch(Exception ex)
			{
				App.e("WebSettingsStateRenderer.onInit", ex);
			}
		}

		public override void OnDestroy()
		{
			try
			{
				// Only clears the flag; the temp directory, bridge and pool remain until Dispose.
				m_bPreserved = false;
			}
			catch(Exception ex )
			{
				App.e("WebSettingsStateRenderer.OnDestroy", ex);
			}
		}

		public void Dispose()
		{
			try
			{
				// Clean the temp dir from file uploads.
				if ( m_oTempDir != null )
				{
					FileUtils.DeleteDir(m_oTempDir);
				}

				// remove the javascript bridge
				m_oWebView?.RemoveJavascriptInterface("PointMan");

				// Waits on the pool's threads before disposing it; nulling it leaves no pool for
				// later bridge calls.
				m_oPool?.WaitForThreadsExit(new TimeSpan(5000L));
				m_oPool?.Dispose();
				m_oPool = null;

				m_oWebView = null;
				m_bPreserved = false;
			}
			catch( Exception ex )
			{
				App.e("WebSettingsStateRenderer.Dispose", ex);
			}
		}
    }
}
