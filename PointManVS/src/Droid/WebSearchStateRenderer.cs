/*
 * Holds the state of a web search view (web view, its clients, JavaScript bridge, worker pool,
 * search arguments and date formatters) apart from any one renderer. OnDestroy only clears the
 * preserved flag. Dispose detaches the bridge registered as "PointMan", waits for and disposes the
 * pool, and drops the web view reference.
 */
using System;
using System.Dynamic;
using System.Xml.Serialization;
using Android.Content;
using Android.Webkit;
using PointManVS.Droid.ui;
using PointManVS.utils;
using PointManVS.model;
using PointManVS.ui;
using Mono.Data.Sqlite;
using Math = System.Math;
using Object = Java.Lang.Object;
using String = System.String;
using WebView = Android.Webkit.WebView;
using WebViewClient = Android.Webkit.WebViewClient;

namespace PointManVS.Droid
{
    public class WebSearchStateRenderer : WebSearchState
    {
        /// <summary>
        /// m_bPreserved is cleared by both OnDestroy and Dispose; m_bInit is left untouched by
        /// either.
        /// </summary>
        public bool m_bInit = false;
        public bool m_bPreserved = false;

        public string m_szWorkspaceID = "";
        public ProjectData m_oProject = null;
        
        public WebViewEx m_oWebView;
        public WebViewClientEx m_oClient;
        public WebChromeClientEx m_oChrome;
        public WebSearchViewRenderer.JSBridge m_oBridge;

        public DedicatedThreadPool m_oPool;
        public SearchPageArgs m_oArgs;

        public bool m_bRunningRender = false;
        
        public Java.Text.SimpleDateFormat m_oDateFormatIn;
        public Java.Text.SimpleDateFormat m_oDateFormatTimeOut;
        public Java.Text.SimpleDateFormat m_oDateFormatDateOut;
        public Java.Text.SimpleDateFormat m_oDateFormatLongOut;
        
        public override void OnDestroy()
        {
            try
            {
                m_bPreserved = false;
            } 
            catch (System.Exception e) {
                App.e("WebSearchStateRenderer.OnDestroy", e);
            }
        }
        
        public void Dispose()
        {
            try
            {
                if (m_oWebView != null)
                {
                    // Removing the "PointMan" name stops page script from reaching the bridge. The
                    // view itself is only dereferenced below, not destroyed.
                    m_oWebView.RemoveJavascriptInterface("PointMan");
                }

                // The null-conditionals let Dispose run when no pool was ever created. Nulling the
                // pool after disposal makes a second Dispose skip it.
                m_oPool?.WaitForThreadsExit(new System.TimeSpan(5000));
                m_oPool?.Dispose();
                m_oPool = null;
                m_oWebView = null;

                m_bPreserved = false;
            } 
            catch (System.Exception e) {
                App.e("WebSearchStateRenderer.Dispose", e);
            }
        }
    }
}
