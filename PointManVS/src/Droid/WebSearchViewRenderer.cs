/*
 * Hosts a search web page inside an Android WebView for a Xamarin.Forms view and passes calls both
 * ways between the page's script and the app. The renderer builds a shared state object, or
 * recovers a preserved one. That object holds the web view, a worker pool, the date formats and a
 * bridge object, which is registered with the page under the script name "PointMan". Page events
 * reach the bridge's exported methods and are posted to the main thread and handed to the element.
 * getXHR requests are queued on the pool, routed by URL path segment to AppData calls, and
 * answered through a callback script run on the main thread. Delegates set on the element let the
 * app push script into the page, and with PreserveState the state object outlives the renderer and
 * is reused by the next one.
 */
using System;
using PointManVS.ui;
using PointManVS.utils;
using Xamarin.Forms;
using Java.Interop;

using Xamarin.Forms.Platform.Android;
using PointManVS.Droid.ui;
using Path = System.IO.Path;
using Android.Webkit;
using System.IO;
using Android.Media;
using PointManVS.model;
using static Android.Media.SoundPool;
using PointManVS.json;
using PointManVS.db;

[assembly: ExportRenderer(typeof(WebSearchView), typeof(PointManVS.Droid.WebSearchViewRenderer))]
namespace PointManVS.Droid
{
    /// <summary>
    /// Renders a WebSearchView as a WebViewEx. All lasting state is kept in m_oState rather than in
    /// the renderer, so that a later renderer can take it over.
    /// </summary>
    public class WebSearchViewRenderer : ViewRenderer<WebSearchView, WebViewEx>
    {
        /// <summary>
        /// Starts as a fresh state. It is swapped for the element's preserved state when one
        /// exists, and the bridge reads the project, pool, formats and web view from whichever
        /// instance ends up here.
        /// </summary>
        private WebSearchStateRenderer m_oState = new WebSearchStateRenderer();

        public WebSearchViewRenderer(Android.Content.Context o) : base(o)
        {
        }

        /// <summary>
        /// Detaches the old element, then sets up the native control once. Setup either reuses the
        /// preserved state or builds a new web view, bridge and helpers. The element's delegates
        /// are then wired to the bridge, and the page is loaded only if this state has not loaded
        /// it yet.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<WebSearchView> e)
        {
            try
            {
                base.OnElementChanged(e);

                // Deinit old
                if (e.OldElement != null)
                {
                    // The old element's delegates point at this renderer's bridge. Clearing them
                    // stops a detached view from pushing script into a web view it no longer owns.
                    e.OldElement.OnSync = null;
                    e.OldElement.OnClear = null;
                    e.OldElement.OnClose = null;
                    e.OldElement.OnNewReportFeatureComplete = null;
                    e.OldElement.OnNewNotification = null;
                    e.OldElement.OnQuickSearch = null;
                }

                // Control is null until SetNativeControl runs, so this block runs once per
                // renderer even if OnElementChanged is called again.
                if (Control == null)
                {
                    // If state was preserved, recover
                    if (Element.PreservedSettingsState != null)
                    {
                        // Reuses the already loaded web view, bridge and pool, so the page keeps
                        // its content and script state instead of reloading.
                        m_oState = Element.PreservedSettingsState as WebSearchStateRenderer;

                        // Reset External ref
                        m_oState.m_oBridge.m_oWebViewRenderer = this;

                        // Set webview to control
                        SetNativeControl(m_oState.m_oWebView);

                    }
                    else
                    {
                        // Create bridge reference
                        m_oState.m_szWorkspaceID = Element.Project.m_szWorkspaceID;
                        // Kept so the bridge's Project property can supply the map ID in onLoad
                        // and the project for feature requests.
                        m_oState.m_oProject = Element.Project;

                        // Dedicated pool, built from settings of 3, that runs getXHR work off both
                        // the UI thread and the WebView's bridge thread.
                        m_oState.m_oPool = new DedicatedThreadPool(new DedicatedThreadPoolSettings(3));

                        // Parses timestamps coming from the page as year-month-day with a 24-hour
                        // clock. The US locale keeps parsing independent of the device language.
                        m_oState.m_oDateFormatIn = new Java.Text.SimpleDateFormat("yyyy-MM-dd HH:mm:ss", Java.Util.Locale.Us);
                        // Incoming times are read in the project's server time zone. The three
                        // output formats keep the device default zone, so displayed times come out
                        // converted to local time.
                        m_oState.m_oDateFormatIn.TimeZone = Java.Util.TimeZone.GetTimeZone(m_oState.m_oProject.m_szServerTimeZone);

                        // Time-of-day format used by getDisplayMessageDate for messages dated
                        // today.
                        m_oState.m_oDateFormatTimeOut = new Java.Text.SimpleDateFormat("h:mm a", Java.Util.Locale.Us);
                        
                        // Short weekday-month-day format used by getDisplayMessageDate for
                        // messages from other days.
                        m_oState.m_oDateFormatDateOut = new Java.Text.SimpleDateFormat("EEE MMM d", Java.Util.Locale.Us);

                        // Full weekday, date, year and time format used by getDisplayLongDateTime.
                        m_oState.m_oDateFormatLongOut = new Java.Text.SimpleDateFormat("EEEE, MMMM d, yyyy h:mm a", Java.Util.Locale.Us);

                        // Create webview
                        m_oState.m_oWebView = new WebViewEx(Context, "SearchA");
                        // Fills its parent in both directions so the page takes the whole view.
                        m_oState.m_oWebView.LayoutParameters = new global::Android.Widget.LinearLayout.LayoutParams(global::Android.Views.ViewGroup.LayoutParams.MatchParent, global::Android.Views.ViewGroup.LayoutParams.MatchParent);
                        // Script must be on for the page and for the "PointMan" bridge to work;
                        // DOM storage lets the page use localStorage.
                        m_oState.m_oWebView.Settings.JavaScriptEnabled = true;
                        m_oState.m_oWebView.Settings.DomStorageEnabled = true;
                        // Zoom is switched off entirely (support, built-in and on-screen controls)
                        // so the page layout stays at its own scale.
                        m_oState.m_oWebView.Settings.SetSupportZoom(false);
                        m_oState.m_oWebView.Settings.BuiltInZoomControls = false;
                        m_oState.m_oWebView.Settings.DisplayZoomControls = false;
                        // Clearing the cache (including disk files) and the history makes a fresh
                        // web view load the current search.html rather than a stale copy.
                        m_oState.m_oWebView.ClearCache(true);
                        m_oState.m_oWebView.ClearHistory();
                        // The client and chrome objects are stored in the state so they stay
                        // referenced as long as the web view does.
                        m_oState.m_oClient = new WebViewClientEx();
                        m_oState.m_oChrome = new WebChromeClientEx();
                        m_oState.m_oWebView.SetWebViewClient(m_oState.m_oClient);
                        m_oState.m_oWebView.SetWebChromeClient(m_oState.m_oChrome);

                        // The bridge gets a reference to this renderer; for preserved state that
                        // reference is repointed to the new renderer instead.
                        m_oState.m_oBridge = new JSBridge(this);
                        // Exposes the bridge to page script as the global "PointMan". Only methods
                        // marked JavascriptInterface and Export are callable from the page;
                        // onSync, onClear and the other app-side methods are not.
                        m_oState.m_oWebView.AddJavascriptInterface(m_oState.m_oBridge, "PointMan");

                        // Set webview to control
                        SetNativeControl(m_oState.m_oWebView);
                    }

                    // Setup external refs
                    Element.OnSync = new WebSearchView.WebSearchView_OnSync(m_oState.m_oBridge.onSync);
                    // These delegates are rebuilt for every renderer, so calls from the shared
                    // view go through the bridge, and the bridge's renderer reference decides
                    // which web view receives the script.
                    Element.OnClear = new WebSearchView.WebSearchView_OnClear(m_oState.m_oBridge.onClear);
                    Element.OnClose = new WebSearchView.WebSearchView_OnClose(m_oState.m_oBridge.onClose);
                    Element.OnNewReportFeatureComplete = new WebSearchView.WebSearchView_OnNewReportFeatureComplete(m_oState.m_oBridge.onNewReportFeatureComplete);
                    Element.OnNewNotification = new WebSearchView.WebSearchView_OnNewNotification(m_oState.m_oBridge.onNewNotification);
                    Element.OnQuickSearch = new WebSearchView.WebSearchView_OnQuickSearch(m_oState.m_oBridge.onQuickSearch);
                }

                // m_bInit keeps the page from being loaded again. Preserved state already has it
                // set, so a recovered web view keeps its page.
                if (e.NewElement != null)
                {
                    if (m_oState.m_bInit == false)
                    {
                        // Get webview URL
                        string szHtmlPath = Path.Combine(AppData.get().getTopCacheDir(), "search.html");

                        // Load it
                        Control.LoadUrl("file://" + szHtmlPath);

                        // Done
                        m_oState.m_bInit = true;
                        // Refreshed from the new element so workspace-scoped requests in runXHR
                        // use the current project's workspace.
                        m_oState.m_szWorkspaceID = e.NewElement.Project.m_szWorkspaceID;

                        // If state is preserved, save state
                        if (e.NewElement.PreserveState == true)
                        {
                            // m_bPreserved tells Dispose to leave the web view alive. Storing the
                            // state on the element is what the next renderer's
                            // PreservedSettingsState check finds.
                            m_oState.m_bPreserved = true;
                            e.NewElement.PreservedSettingsState = m_oState;
                        }
                    }
                }

            }
            catch (Exception ee)
            {
                // Errors are only logged, so a failure partway through can leave the renderer
                // partly set up with no exception reaching the caller.
                App.e("WebSearchViewRenderer.OnElementChanged", ee);

            }
        }

        /// <summary>
        /// With preserved state, a throwaway web view is set as the native control before base
        /// disposal, so the base acts on that placeholder and the shared web view survives.
        /// Otherwise the whole state is disposed.
        /// </summary>
        protected override void Dispose(bool bDisposing)
        {
            try
            {
                // Do not disturb webview state if we are preserving it
                if (m_oState.m_bPreserved == true)
                {

                    // Clear webview
                    SetNativeControl(new WebViewEx(Context, "SearchB"));
                }
                else
                {
                    // Not preserved, so the web view, pool and other state resources are released
                    // with this renderer.
                    m_oState.Dispose();
                }

                base.Dispose(bDisposing);
            }
            catch (Exception e)
            {
                App.e("WebSearchViewRenderer.Dispose", e);

            }
        }

        /// <summary>
        /// Runs script in the page on the main thread, where the WebView must be used, and ignores
        /// the result. If the control is already gone by the time the post runs, the script is
        /// silently dropped.
        /// </summary>
        public void EvaluateJavaScriptAsync(string sz)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (Control != null)
                    {
                        Control.EvaluateJavascript(sz, null);
                    }
                }
                catch (Exception e)
                {
                    App.e("WebSearchViewRenderer.EvaluateJavaScriptAsync", e);
                }
            });


        }

        /// <summary>
        /// Object registered with the WebView. Exported methods are called by page script, while
        /// the plain public methods are called by the app through the element's delegates and
        /// answer by running script in the page.
        /// </summary>
        public class JSBridge : Java.Lang.Object
        {
            /// <summary>
            /// Public and mutable so a recovered state can point it at the renderer now in charge.
            /// </summary>
            public WebSearchViewRenderer m_oWebViewRenderer = null;

            public JSBridge(WebSearchViewRenderer oRenderer)
            {
                m_oWebViewRenderer = oRenderer;
            }

            public WebSearchViewRenderer Main
            {
                get { return m_oWebViewRenderer; }
            }

            /// <summary>
            /// The null-conditional chain returns null rather than throwing when the renderer is
            /// unset. Callers that dereference the result still throw and rely on their own catch.
            /// </summary>
            public WebSearchStateRenderer State
            {
                get { return m_oWebViewRenderer?.m_oState; }
            }

            public ProjectData Project
            {
                get { return m_oWebViewRenderer?.m_oState?.m_oProject; }
            }

            public DedicatedThreadPool Pool
            {
                get { return m_oWebViewRenderer?.m_oState?.m_oPool; }
            }

            // JS triggers calling into Appland

            public void onSync()
            {
                try
                {
                    // Asks the page to serialize its active report and send it back through
                    // PointMan.onSyncReport, which then reaches the element on the main thread.
                    // The empty string prefix forces the value to a string.
                    const string script = "PointMan.onSyncReport('' + JSON.stringify(QuataToAPI.SearchPane.m_oActiveReport));";
                    Main.EvaluateJavaScriptAsync(script);
                }
                catch (Exception e)
                {
                    App.e("WebSearchViewRenderer.onSync", e);
                }
            }

            public void onClear()
            {
                try
                {
                    // Tells the page's search pane to clear itself; nothing is returned to the
                    // app.
                    const string script = "QuataToAPI.SearchPane.onClear();";
                    Main.EvaluateJavaScriptAsync(script);
                }
                catch (Exception e)
                {
                    App.e("WebSearchViewRenderer.onClear", e);
                }
            }

            /// <summary>
            /// Touches the page not at all; it only runs the caller's completion callback, if one
            /// was given.
            /// </summary>
            public void onClose(WebSearchView.WebSearchView_OnCloseComplete fnOnCloseComplete)
            {
                try
                {
                    if (fnOnCloseComplete != null)
                        fnOnCloseComplete();
                }
                catch (Exception e)
                {
                    App.e("WebSearchViewRenderer.onClose", e);
                }
            }

            public void onNewReportFeatureComplete(String szNewReportJSON)
            {
                try
                {
                    // The JSON is inserted as is as a script literal, so it must already be valid
                    // JSON for the call to parse.
                    string script = "QuataToAPI.SearchPane.onNewRecordComplete(" + szNewReportJSON + ");";
                    Main.EvaluateJavaScriptAsync(script);
                }
                catch (Exception e)
                {
                    App.e("WebSearchViewRenderer.onNewReportFeatureComplete", e);
                }
            }

            public void onQuickSearch(String szTerm)
            {
                try
                {
                    // quoteStr turns the term into a quoted script string before it is placed in
                    // the call.
                    string script = "QuataToAPI.SearchPane.onQuickSearch(" + JSONTokener.quoteStr(szTerm) + ");";
                    Main.EvaluateJavaScriptAsync(script);
                }
                catch (Exception e)
                {
                    App.e("WebSearchViewRenderer.onQuickSearch", e);
                }
            }

            public void onNewNotification()
            {
                try
                {
                    // Targets the notification pane rather than the search pane.
                    string script = "QuataToAPI.NotifyPane.onNewNotification();";
                    Main.EvaluateJavaScriptAsync(script);
                }
                catch (Exception e)
                {
                    App.e("WebSearchViewRenderer.onNewNotification", e);
                }
            }

            // Lifetime events

            [global::Android.Webkit.JavascriptInterface]
            [Export("onLoad")]
            public void onLoad()
            {
                // Called by the page once it has loaded. It works out the API folder depth, then
                // builds the ConfigPM object and starts the page's onInitEx with it.
                try
                {
                    SearchPageArgs oArgs = Main.Element.Args;
                    AppData oData = AppData.get();

                    Uri oUri = new Uri(oData.GetAPIUrl());
                   
                    // Compute counts
                    Main.Element.UrlFolderCount = oUri.Segments.GetLength(0) - 2;


                    // The page runs in notification mode or report mode depending on the element's
                    // flag.
                    string szMode = (Main.Element.NotifyMode) ? "notify" : "report";
                    // A missing quick search becomes the script literal null, otherwise a quoted
                    // string, because its placeholder has no quotes of its own.
                    string szQuickSearch = (oArgs.m_szQuickSearch != null) ? JSONTokener.quoteStr(oArgs.m_szQuickSearch) : "null";
                    // Map ID, API URL and mode are inserted as they are between the template's
                    // single quotes. Only the quick search placeholder takes a ready-made literal.
                    const string szScriptTemplate =
                          @"var ConfigPM = {  
                                ""m_szMapID"": '%%M_SZMAPID%%',  
                                ""m_oApiUrl"": '%%M_SZAPIURL%%',  
                                ""m_szMode"": '%%M_SZMODE%%',  
                                ""m_szQuickSearch"": %%M_SZQUICKSEARCH%%
                            }; 
                            QuataToAPI.Search.onInitEx( );";

                    // Each placeholder appears once, and the replacements are applied one after
                    // another to the same template text.
                    string script = szScriptTemplate.Replace("%%M_SZMAPID%%", Project.m_szID);
                    script = script.Replace("%%M_SZAPIURL%%", oData.GetAPIUrl());
                    script = script.Replace("%%M_SZMODE%%", szMode);
                    script = script.Replace("%%M_SZQUICKSEARCH%%", szQuickSearch);

                    Main.EvaluateJavaScriptAsync(script);
                }
                catch (Exception e)
                {
                    App.e("WebSearchViewRenderer.onLoad", e);
                }
            }

            // Dialog triggers

            [global::Android.Webkit.JavascriptInterface]
            [Export("onOpenDlg")]
            public void onOpenDlg()
            {
                // Bridge methods are called on a WebView background thread, so work on the element
                // is posted to the main thread. The null checks skip it if the renderer or element
                // has gone.
                Device.BeginInvokeOnMainThread(() =>
                {
                    Main?.Element?.onOpenDlg();
                });
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("onCloseDlg")]
            public void onCloseDlg()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Main?.Element?.onCloseDlg();
                });
            }


            [global::Android.Webkit.JavascriptInterface]
            [Export("onSyncReport")]
            public void onSyncReport(String szReportJSON)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Receives the report JSON produced by the script in onSync and hands it to
                    // the element.
                    Main?.Element?.onSyncReport(szReportJSON);
                });
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("onMapIt")]
            public void onMapIt(String szLayerID, String szFID)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Passes the layer ID and feature ID from the page straight to the element on
                    // the main thread.
                    Main?.Element?.onMapIt(szLayerID, szFID);
                });
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("onNewReportFeature")]
            public void onNewReportFeature(String szActiveReportJSON, String szSearchTermHashJSON)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Passes the active report and search term hash JSON to the element. The
                    // element later answers through onNewReportFeatureComplete.
                    Main?.Element?.onNewReportFeature(szActiveReportJSON, szSearchTermHashJSON);
                });
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("onReportFeatureDeleted")]
            public void onReportFeatureDeleted(String szLayerID, String szFID)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Notifies the element that the page deleted a feature, identified by layer ID
                    // and feature ID.
                    Main?.Element?.onReportFeatureDeleted(szLayerID, szFID);
                });
            }

            // Client callbacks
            [global::Android.Webkit.JavascriptInterface]
            [Export("getXHR")]
            public void getXHR(int nID, string szInUrl, string szData)
            {
                // Returns at once. nID is the page's request number and is sent back with the
                // result so the page can match answers to requests. If the pool is unavailable,
                // the error is logged and no answer is ever sent.
                JSBridgeMethod oMethod = null;
                try
                {
                    oMethod = new JSBridgeMethod();
                    oMethod.m_nID = nID;
                    oMethod.m_szInUrl = szInUrl;
                    oMethod.m_szData = szData;

                    // Run request on another task
                    Pool.QueueUserWorkItem(() =>
                    {
                        runXHR(oMethod);
                    });

                }
                catch (Exception e)
                {
                    App.e("JSBridge.getXHR", e);
                }
            }

            /// <summary>
            /// Routes a queued request by its URL path. The segment right after the API base picks
            /// the family (MapConfig, Search, geo/, Notification), and the one after that picks the
            /// operation. Each branch runs an AppData call on the pool thread and posts the result
            /// to the main thread. A path that matches no branch gets no callback.
            /// </summary>
            protected void runXHR(Object o)
            {
                try
                {
                    JSBridgeMethod oMethod = o as JSBridgeMethod;

                    AppData oData = AppData.get();

                    App.e("getXHR", oMethod.m_szInUrl);

                    // UrlFolderCount must have been set by onLoad first; the two derived indexes
                    // point at the family segment and the operation segment.
                    int nFolderIndex0 = Main.Element.UrlFolderCount;
                    int nFolderIndex2 = nFolderIndex0 + 2;
                    int nFolderIndex3 = nFolderIndex0 + 3;

                    // Check folder count
                    Uri oUri = new Uri(oMethod.m_szInUrl);
                    string[] aoSegments = oUri.Segments;
                    // Anything shorter than the family segment index cannot match a route and is
                    // ignored.
                    if ((aoSegments != null) && (aoSegments.Length > nFolderIndex2))
                    {
                        // MapConfig is matched exactly, so it must be the last segment, because
                        // non-final segments keep a trailing slash.
                        if ("MapConfig" == aoSegments[nFolderIndex2])
                        {
                            AppDataRawResult oResult = oData.GetMapConfigRaw(oMethod.m_nID, oUri);

                            // Callback to UI thread (dispatch some code)
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                getXHR_onRawComplete(oResult);
                            });

                        }
                        else if ((aoSegments.Length >= nFolderIndex3) && (aoSegments[nFolderIndex2].StartsWith("Search")))
                        {
                            // When "Search" is the last segment there is no operation segment; the
                            // posted data is passed as the search query.
                            if (aoSegments.Length == nFolderIndex3)
                            {
                                App.e("GetSearch", oMethod.m_szInUrl);

                                AppDataRawResult oResult = oData.GetSearchRaw(oMethod.m_nID, oUri, oMethod.m_szData);

                                // Callback to UI thread (dispatch some code)
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("Reports" == aoSegments[nFolderIndex3])
                            {
                                // Report listing and single-report fetches are scoped to the
                                // workspace held in the state.
                                AppDataRawResult oResult = oData.GetSearchReportsRaw(oMethod.m_nID, State.m_szWorkspaceID, oUri);

                                // Callback to UI thread (dispatch some code)
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("Report" == aoSegments[nFolderIndex3])
                            {
                                AppDataRawResult oResult = oData.GetSearchReportRaw(oMethod.m_nID, State.m_szWorkspaceID, oUri);

                                // Callback to UI thread (dispatch some code)
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("CreateRecord" == aoSegments[nFolderIndex3])
                            {
                                // Record create, update and delete all pass the request body
                                // through unchanged to the matching AppData call.
                                AppDataRawResult oResult = oData.NewSearchReportRecordRaw(oMethod.m_nID, oUri, oMethod.m_szData);

                                // Callback to UI thread (dispatch some code)
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("UpdateRecord" == aoSegments[nFolderIndex3])
                            {
                                AppDataRawResult oResult = oData.UpdateSearchReportRecordRaw(oMethod.m_nID, oUri, oMethod.m_szData);

                                // Callback to UI thread (dispatch some code)
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("DeleteRecord" == aoSegments[nFolderIndex3])
                            {
                                AppDataRawResult oResult = oData.DeleteSearchReportRecordRaw(oMethod.m_nID, oUri, oMethod.m_szData);

                                // Callback to UI thread (dispatch some code)
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    getXHR_onRawComplete(oResult);
                                });
                            }
                        }
                        else if ((aoSegments.Length > nFolderIndex3) && ("geo/" == aoSegments[nFolderIndex2]))
                        {
                            // The family segment is compared with its trailing slash because it is
                            // never the last segment here; the length check guarantees an
                            // operation segment exists.
                            if ("Features" == aoSegments[nFolderIndex3])
                            {
                                // The current time in milliseconds is passed along with the
                                // request; feature reads also take the project and workspace.
                                long l = StrUtils.getTimeMillisLong();
                                AppDataRawResult oResult = oData.GetTableFeaturesRaw(Project, oMethod.m_nID, State.m_szWorkspaceID, oUri, l);

                                // Callback to UI thread (dispatch some code)
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    getXHR_onRawComplete(oResult);
                                });

                            }
                            else if ("FeatureGet" == aoSegments[nFolderIndex3])
                            {
                                long l = StrUtils.getTimeMillisLong();
                                AppDataRawResult oResult = oData.GetTableFeatureRaw(Project, oMethod.m_nID, State.m_szWorkspaceID, oUri, l);

                                // Callback to UI thread (dispatch some code)
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    getXHR_onRawComplete(oResult);
                                });

                            }
                            else if ("FeaturesInsert" == aoSegments[nFolderIndex3])
                            {
                                App.e("FeaturesInsert", oMethod.m_szInUrl);

                                App.e("FeaturesInsert", oMethod.m_szData);

                                // Insert, update and delete send the body with the workspace and
                                // project; URL and body are logged for each.
                                AppDataRawResult oResult = oData.NewTableFeatureRaw(oMethod.m_nID, State.m_szWorkspaceID, oUri, oMethod.m_szData, Project);

                                // Callback to UI thread (dispatch some code)
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    getXHR_onRawComplete (oResult);
                                });

                            }
                            else if ("FeaturesUpdate" == aoSegments[nFolderIndex3])
                            {
                                App.e("FeaturesUpdate", oMethod.m_szInUrl);
                                App.e("FeaturesUpdate", oMethod.m_szData);

                                AppDataRawResult oResult = oData.UpdateTableFeatureRaw(oMethod.m_nID, State.m_szWorkspaceID, oUri, oMethod.m_szData, Project);

                                // Callback to UI thread (dispatch some code)
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("FeaturesDelete" == aoSegments[nFolderIndex3])
                            {
                                App.e("FeaturesDelete", oMethod.m_szInUrl);
                                App.e("FeaturesDelete", oMethod.m_szData);

                                AppDataRawResult oResult = oData.DeleteTableFeatureRaw(oMethod.m_nID, State.m_szWorkspaceID, oUri, oMethod.m_szData, Project);

                                // Callback to UI thread (dispatch some code)
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    getXHR_onRawComplete(oResult);
                                });
                            }
                        }
                        else if ((aoSegments.Length >= nFolderIndex3) && (aoSegments[nFolderIndex2].StartsWith("Notification")))
                        {
                            // As with Search, a final "Notification" segment lists notifications,
                            // and a further segment selects update or delete.
                            if (aoSegments.Length == nFolderIndex3)
                            {
                                App.e("GetNotifications", oMethod.m_szInUrl);

                                AppDataRawResult oResult = oData.GetNotificationsRaw(oMethod.m_nID, oUri);

                                // Callback to UI thread (dispatch some code)
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("Update" == aoSegments[nFolderIndex3])
                            {
                                AppDataRawResult oResult = oData.UpdateNotificationRaw(oMethod.m_nID, oUri);

                                // Callback to UI thread (dispatch some code)
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("Delete" == aoSegments[nFolderIndex3])
                            {
                                AppDataRawResult oResult = oData.DeleteNotificationRaw(oMethod.m_nID, oUri);

                                // Callback to UI thread (dispatch some code)
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    getXHR_onRawComplete(oResult);
                                });
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    App.e("WebSearchViewRenderer.runXHR", e);
                }

            }

            /// <summary>
            /// Wraps a result for the page's getXHRCallback. Empty or null data becomes "{}", and
            /// text not starting with an object or array bracket is made into a quoted string. For
            /// example, ID 7 with data "[1,2]" gives QuataToAPI.Search.getXHRCallback(7, [1,2]).
            /// </summary>
            public void getXHR_onRawComplete(AppDataRawResult oResult)
            {
                try
                {
                    string szData = oResult.m_szData;
                    if ((szData == null) || (szData.Length == 0))
                        szData = "{}";

                    if (szData.StartsWith('{') == false && szData.StartsWith('[') == false)
                    {
                        szData = JSONTokener.quoteStr(szData);
                    }

                    string szScript = "QuataToAPI.Search.getXHRCallback(" + oResult.m_nID + ", " + szData + ");";
                    Main.EvaluateJavaScriptAsync(szScript);
                }
                catch (Exception e)
                {
                    App.e("WebSearchViewRenderer.getXHR_onRawComplete", e);
                }
            }

            // Miscellaneous functions

            [global::Android.Webkit.JavascriptInterface]
            [Export("onKeyboardFocus")]
            public void onKeyboardFocus(String szField, String szType, String szSubType, String szDecimalPlaces)
            {
                try
                {
                    App.e("JSBridge.onKeyboardFocus", szField);

                    // Null arguments are stored as empty strings, so the web view's keyboard
                    // fields always hold a string after focus moves.
                    State.m_oWebView.m_szKeyboardFieldID = (szField == null) ? "" : szField;
                    State.m_oWebView.m_szKeyboardFieldType = (szType == null) ? "" : szType;
                    State.m_oWebView.m_szKeyboardFieldSubType = (szSubType == null) ? "" : szSubType;
                    State.m_oWebView.m_szKeyboardFieldDecimal = (szDecimalPlaces == null) ? "" : szDecimalPlaces;

                }
                catch (Exception e)
                {
                    App.e("JSBridge.onKeyboardFocus", e);
                }
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("setSetting")]
            public void setSetting(string szID, string szValue)
            {
                try
                {
                    // Do work
                    AppSettings oSettings = App.get().getAppSettings();
                    // Only three setting IDs are recognised, and the feature lock flag is true
                    // only for the exact text "true". Save runs even for an unknown ID.
                    if ("bFeatureLockEnabled" == szID)
                    {
                        oSettings.bFeatureLockEnabled = szValue == "true";
                    }
                    else if ("szFeatureLockSystem" == szID)
                    {
                        oSettings.szFeatureLockSystem = szValue;
                    }
                    else if ("szFeatureLockComponent" == szID)
                    {
                        oSettings.szFeatureLockComponent = szValue;
                    }
                    oSettings.Save();

                }
                catch (Exception e)
                {
                    App.e("JSBridge.setSetting", e);
                }
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("getSetting")]
            public string getSetting(string szID)
            {
                string szValue = "";
                try
                {
                    // Do work
                    AppSettings oSettings = App.get().getAppSettings();
                    // Page-size settings are returned as text; an unknown ID or an error gives an
                    // empty string.
                    if ("nSearchReportResultsPerPage" == szID)
                    {
                        szValue = oSettings.m_nSearchReportResultsPerPage.ToString();
                    }
                    else if ("nNotificationsPerPage" == szID)
                    {
                        szValue = oSettings.m_nNotificationsPerPage.ToString();
                    }

                }
                catch (Exception e)
                {
                    App.e("JSBridge.getSetting", e);
                }

                return szValue;
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("getText")]
            public string getText(string szID)
            {
                // Only the two new-record hint IDs are looked up through App.r; any other ID gives
                // an empty string.
                string szText = "";
                try
                {
                    // Valid for new record hint
                    if (szID == "txt_valid_line_2_points")
                        szText = App.r(szID);
                    // Valid for new record hint
                    else if (szID == "txt_valid_poly_3_points")
                        szText = App.r(szID);

                }
                catch (Exception e)
                {
                    App.e("JSBridge.getText", e);
                }

                return szText;
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("getDisplayUoMTxt")]
            public string getDisplayUoMTxt(string szField, string szValue)
            {
                // Starts with the raw value so an error still hands the page something to show;
                // otherwise it is formatted in the user's unit of measure.
                string szReturn = szValue;
                try
                {
                    AppSettings oSettings = App.get().getAppSettings();
                    szReturn = PlaceMarkData.getDisplayUoMTxt(oSettings.m_nUnitOfMeasure, szField, szValue);

                }
                catch (Exception e)
                {
                    App.e("JSBridge.getDisplayUoMTxt", e);
                }

                return szReturn;
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("showToast")]
            public void showToast(string szText)
            {

                // Toasts must be shown on the main thread. Both overloads are exported under the
                // same script name, and the second also passes an offset.
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        Toast.Show(szText);
                    }
                    catch (Exception e)
                    {
                        App.e("JSBridge.showToast", e);
                    }
                });
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("showToast")]
            public void showToast(string szText, int nOffset)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        Toast.Show(szText, nOffset);
                    }
                    catch (Exception e)
                    {
                        App.e("JSBridge.showToast", e);
                    }
                });
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("showProgress")]
            public void showProgress(string szText)
            {

                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // Any progress dialog already open is hidden first, so at most one is
                        // tracked in the state at a time.
                        if (State.m_oProgDlg != null)
                        {
                            State.m_oProgDlg.Hide();
                            State.m_oProgDlg = null;
                        }

                        State.m_oProgDlg = new ProgressDlg();
                        State.m_oProgDlg.Show(szText);
                    }
                    catch (Exception e)
                    {
                        App.e("JSBridge.showProgress", e);
                    }
                });
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("hideProgress")]
            public void hideProgress()
            {

                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // Hiding when nothing is shown does nothing; the reference is cleared so
                        // showProgress starts fresh.
                        if (State.m_oProgDlg != null)
                        {
                            State.m_oProgDlg.Hide();
                            State.m_oProgDlg = null;
                        }

                    }
                    catch (Exception e)
                    {
                        App.e("JSBridge.hideProgress", e);
                    }
                });
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("showAlert")]
            public void showAlert(string szTitle, string szText, string szOK)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // Dismissing the alert goes through onCloseDlg, so the element learns the
                        // dialog has closed.
                        AppDlg oDlg = new AppDlg(szTitle, szText);
                        oDlg.SetCloseBtn(szOK, (sender, e) =>
                        {
                            onCloseDlg();
                        });
                        oDlg.Show();
                    }
                    catch (Exception e)
                    {
                        App.e("JSBridge.showProgress", e);
                    }
                });
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("showDialog")]
            public void showDialog(string szTitle, string szText, string szOK, string szCancel, string szCallback)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // szCallback is script text called with true or false. For example,
                        // "onConfirm" runs "onConfirm(true);" on OK and "onConfirm(false);" on
                        // Cancel. A null or empty callback means the buttons only close the
                        // dialog.
                        AppDlg oDlg = new AppDlg(szTitle, szText);
                        oDlg.SetPositiveBtn(szOK, (sender, e) =>
                        {
                            if (szCallback != null && szCallback.Length > 0)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    Main.EvaluateJavaScriptAsync(szCallback + "(true);");
                                });
                            }
                        });
                        oDlg.SetNegativeBtn(szCancel, (sender, e) =>
                        {
                            if (szCallback != null && szCallback.Length > 0)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    Main.EvaluateJavaScriptAsync(szCallback + "(false);");
                                });
                            }

                        });
                        oDlg.Show();
                    }
                    catch (Exception e)
                    {
                        App.e("JSBridge.showDialog", e);
                    }
                });
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("generateUUID")]
            public string generateUUID()
            {
                // Gives page script identifiers from the app's own utilities, one global and one
                // local.
                return UidUtils.globalUid();
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("generateLocalUID")]
            public string generateLocalUID()
            {
                return UidUtils.localUid();
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("log")]
            public void log(string szData)
            {
                // Page log messages go to the app log under the tag "weblog".
                App.e("weblog", szData);
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("isIOS")]
            public bool isIOS()
            {
                // Lets shared page script take its Android path.
                return false;
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("getDisplayLongDateTime")]
            public string getDisplayLongDateTime(string szDateTime)
            {
                // Parses in the server time zone and formats in the device zone. An unparseable
                // value is logged and gives an empty string.
                try
                {
                    // Parse date
                    Java.Util.Date oDate = State.m_oDateFormatIn.Parse(szDateTime);

                    // Format nicely for long
                    return (State.m_oDateFormatLongOut.Format(oDate));
                }
                catch (Exception e)
                {
                    App.e("JSBridge.getDisplayLongDateTime", e);
                }

                return "";
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("getDisplayMessageDate")]
            public string getDisplayMessageDate(string szDateTime)
            {
                try
                {
                    // Get now
                    Java.Util.Calendar oNow = Java.Util.Calendar.Instance;
                    // Two separate calendar instances: one keeps the current time, the other is
                    // set to the parsed date.
                    Java.Util.Calendar oCal = Java.Util.Calendar.Instance;

                    // Parse date
                    Java.Util.Date oDate = State.m_oDateFormatIn.Parse(szDateTime);
                    oCal.Time = oDate;
                    // Year, month and day are compared in the device zone. A timestamp from today
                    // shows only the time; any other day shows the short date.
                    if ((oNow.Get(Java.Util.CalendarField.Year) == oCal.Get(Java.Util.CalendarField.Year)) && (oNow.Get(Java.Util.CalendarField.Month) == oCal.Get(Java.Util.CalendarField.Month)) && ((oNow.Get(Java.Util.CalendarField.DayOfMonth)) == oCal.Get(Java.Util.CalendarField.DayOfMonth)))
                    {
                        // Format as time
                        return (State.m_oDateFormatTimeOut.Format(oDate));
                    }
                    else
                    {
                        // Format as date
                        return (State.m_oDateFormatDateOut.Format(oDate));
                    }
                }
                catch (Exception e)
                {
                    App.e("JSBridge.getDisplayMessageDate", e);
                }

                return "";
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("playSound")]
            public void playSound(String szSoundID)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Sound playback is handed to the element on the main thread, skipped if the
                    // renderer or element is gone.
                    Main?.Element?.playSound(szSoundID);
                });
            }

            [global::Android.Webkit.JavascriptInterface]
            [Export("isAWS")]
            public string isAWS()
            {
                // Answers with the text "true" or "false" rather than a boolean, so page script
                // must compare strings.
                if (AppData.get().isAWS() == false)
                    return "false";
                else
                    return "true";
            }
        }
    }
}
