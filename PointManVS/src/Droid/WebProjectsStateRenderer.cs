/*
 * Holds the native pieces behind a projects web view: the web view, its clients, the script
 * bridge, a worker pool and a progress dialog. These let a later renderer reuse them instead of
 * rebuilding them. m_bPreserved marks that reuse, and Dispose tears the pieces down when no reuse
 * is wanted.
 */
using System;
using PointManVS.Droid;
using PointManVS.Droid.ui;
using PointManVS.ui;
using PointManVS.utils;
using Xamarin.Forms;

namespace PointManVS.Droid
{
    public class WebProjectsStateRenderer : WebProjectsView.WebProjectsState
    {
		public bool m_bInit = false;
		public bool m_bPreserved = false;
		public WebViewEx m_oWebView;
		public WebViewClientEx m_oClient;
		public WebChromeClientEx m_oChrome;
		public WebProjectsViewRenderer.JSBridge m_oBridge;
		public DedicatedThreadPool m_oPool;
		public ProgressDlg m_oProgDlg = null;

		public override void OnDestroy()
		{
			try
			{
				// Only clears the flag; the web view, bridge and pool stay alive until Dispose.
				m_bPreserved = false;
			}
			catch(Exception ex )
			{
				App.e("WebProjectsStateRenderer.OnDestroy", ex);
			}
		}

		/// <summary>
		/// Called when the view is disposed
		/// </summary>
		public void Dispose()
		{
			try
			{
				m_oWebView?.RemoveJavascriptInterface("PointMan");

				// Waits on the pool's threads before disposing it, and nulling it makes the
				// bridge's Pool property yield null afterwards.
				m_oPool?.WaitForThreadsExit(new TimeSpan(5000L));
				m_oPool?.Dispose();
				m_oPool = null;

				m_oWebView = null;
				m_bPreserved = false;
			}
			catch( Exception ex )
			{
				App.e("WebProjectsStateRenderer.Dispose", ex);
			}
		}
    }
}
