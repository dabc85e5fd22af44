/*
 * Hosts a settings HTML page in an Android WebView for a Xamarin.Forms WebSettingsView and links
 * the page and native code in both directions. OnElementChanged either builds a new WebView,
 * clients and JSBridge into a WebSettingsStateRenderer or reuses one kept on the element, binds
 * the element's delegates to bridge and renderer methods, and loads settings.html from the cache
 * directory once per state. The page calls the bridge through the "PointMan" JavaScript object,
 * and the bridge answers by building JavaScript strings that EvaluateJavaScriptAsync runs on the
 * main thread. Web requests the page sends through getXHR are routed by URL segment on a dedicated
 * pool and answered through getXHR_onRawComplete. When the element asks for its state to be
 * preserved, Dispose gives the base class a placeholder control so the live WebView is kept for
 * the next renderer.
 */
using System;
using Java.Interop;
using Android.Webkit;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using PointManVS.model;
using PointManVS.utils;
using PointManVS.json;
using PointManVS.db;
using Android.App;
using Android.Content;
using Android.Net;
using PointManVS.Droid.ui;
using System.IO;
using Mono.Data.Sqlite;
using PointManVS.Droid.db;
using PointManVS.analytics;
using PointManVS.brimeto;
using Xamarin.Essentials;
using PointManVS.ui;

[assembly: ExportRenderer(typeof(PointManVS.ui.WebSettingsView), typeof(PointManVS.Droid.WebSettingsViewRenderer))]

namespace PointManVS.Droid
{
    /// <summary>
    /// The native control is a WebViewEx. Everything that must outlive this renderer lives in
    /// m_oState rather than in renderer fields: the web view, its clients, the bridge, the pool and
    /// the project.
    /// </summary>
    public class WebSettingsViewRenderer : Xamarin.Forms.Platform.Android.ViewRenderer<WebSettingsView, Droid.ui.WebViewEx>
    {
        /// <summary>
        /// Starts as a fresh state. OnElementChanged replaces it with the element's preserved state
        /// when one exists, so a reference taken before that call may point at the discarded
        /// instance.
        /// </summary>
        private WebSettingsStateRenderer m_oState = new WebSettingsStateRenderer();
        
        /// <summary>
        /// Android renderers need this Context constructor. The context is later used to create the
        /// WebViewEx instances.
        /// </summary>
        public WebSettingsViewRenderer(Android.Content.Context o) : base(o) { }

        /// <summary>
        /// Called on attach, detach and element swap. Each step runs only when its own condition
        /// holds, and any exception is logged rather than passed on to the platform.
        /// </summary>
        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<WebSettingsView> e)
        {
            try
            {
                // The base call must run first because it sets Element to the new element, and
                // every step below reads Element.
                base.OnElementChanged(e);

                // Clearing the old element's delegates stops a replaced view from still driving
                // this bridge or WebView.
                if (e.OldElement != null)
                {   //unbind events
                    e.OldElement.OnSave = null;
                    e.OldElement.OnUpdateSettings = null;//WebSettingsView_OnUpdateSettings
                    e.OldElement.OnWebCallback = null;
                    e.OldElement.OnUpdateFormGPS = null;//WebSettingsView_OnUpdateFormGPS
                    e.OldElement.OnToggleLocationServices = null;//WebSettingsView_OnToggleLocationServices
                }

                // Control is null only on this renderer's first pass. Later calls that already
                // have a control skip both creation and delegate binding.
                if (Control == null)
                {   //restore saved page
                    // On restore, the preserved state already holds a loaded WebView with the
                    // "PointMan" bridge attached. Only the bridge's back-reference and the native
                    // control need updating.
                    if (Element.PreservedSettingsState != null)
                    {
                        this.m_oState = Element.PreservedSettingsState as WebSettingsStateRenderer;
                        // The bridge reaches the element and EvaluateJavaScriptAsync through
                        // m_oWebViewRenderer. Without this line, page calls would still go to the
                        // renderer that was disposed.
                        this.m_oState.m_oBridge.m_oWebViewRenderer = this;
                        this.SetNativeControl(this.m_oState.m_oWebView);
                    }
                    else
                    {   //first load, create everything
                        // onInit runs on the fresh state before any of its fields are assigned
                        // below.
                        this.m_oState.onInit();

                        // The workspace ID and project are taken from the element here, and the
                        // workspace ID is read again after the page loads. runXHR passes both
                        // values to AppData.
                        this.m_oState.m_szWorkspaceID = Element.Project?.m_szWorkspaceID;
                        this.m_oState.m_oProject = Element.Project;
                        // getXHR queues every runXHR call on this pool. This keeps URL routing and
                        // data access off both the bridge thread and the UI thread.
                        this.m_oState.m_oPool = new DedicatedThreadPool(new DedicatedThreadPoolSettings(3));
                        this.m_oState.m_oWebView = new Droid.ui.WebViewEx(this.Context, "SettingsA");
                        this.m_oState.m_oWebView.LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Views.ViewGroup.LayoutParams.MatchParent, Android.Views.ViewGroup.LayoutParams.MatchParent);
                        // JavaScript is needed both by settings.html itself and for the page to
                        // call the "PointMan" interface added below.
                        this.m_oState.m_oWebView.Settings.JavaScriptEnabled = true;//istruthy for run user callback from javascript
                        this.m_oState.m_oWebView.Settings.DomStorageEnabled = true;
                        this.m_oState.m_oWebView.Settings.SetSupportZoom(false);
                        this.m_oState.m_oWebView.Settings.BuiltInZoomControls = false;
                        this.m_oState.m_oWebView.Settings.DisplayZoomControls = false;
                        // ClearCache(true) also removes disk-cached files, so the page and its
                        // assets are read from the cache directory rather than from an earlier
                        // cached copy.
                        this.m_oState.m_oWebView.ClearCache(true);
                        this.m_oState.m_oWebView.ClearHistory();

                        // Both clients are set before any page loads, so every navigation and
                        // chrome event of settings.html goes through these handlers.
                        this.m_oState.m_oClient = new Droid.ui.WebViewClientEx();
                        this.m_oState.m_oChrome = new Droid.ui.WebChromeClientEx();
                        this.m_oState.m_oWebView.SetWebViewClient(this.m_oState.m_oClient);
                        this.m_oState.m_oWebView.SetWebChromeClient(this.m_oState.m_oChrome);

                        this.m_oState.m_oBridge = new JSBridge(this);
                        // The page sees the bridge as window.PointMan. Only methods marked with
                        // both JavascriptInterface and Export are visible there, under their
                        // Export names.
                        this.m_oState.m_oWebView.AddJavascriptInterface(this.m_oState.m_oBridge, "PointMan"); //must be after creating bridge

                        base.SetNativeControl(this.m_oState.m_oWebView);
                    }

                    //bind events
                    Element.OnSave = this.m_oState.m_oBridge.onSave;
                    // These delegates let shared Forms code push work into the page. OnSave and
                    // OnUpdateSettings run page functions, OnWebCallback runs any script string,
                    // and the two GPS delegates forward location data. Binding happens for both
                    // new and restored states, so the element always talks to the current bridge.
                    Element.OnUpdateSettings = this.m_oState.m_oBridge.onUpdateSettings;
                    Element.OnWebCallback = this.EvaluateJavaScriptAsync;
                    Element.OnUpdateFormGPS = this.m_oState.m_oBridge.onUpdateFormGPS;
                    Element.OnToggleLocationServices = this.m_oState.m_oBridge.onToggleLocationServices;
                }

                // m_bInit is already true for a restored state. A preserved page is therefore not
                // reloaded and keeps its DOM and script state.
                if (e.NewElement != null && !m_oState.m_bInit)
                {
                    //load everything
                    string szBaseFolder = AppData.get().getTopCacheDir();
                    // Without a project, the web folder is unpacked into the cache directory
                    // before loading. With a project, this step is skipped.
                    if(Element.Project == null)
                    {
                        App.unpackWebFolder(szBaseFolder);
                    }

                    string szFile = System.IO.Path.Combine(szBaseFolder, "settings.html");
                    Control.LoadUrl("file://" + szFile);

                    // m_bInit is set only after LoadUrl. If anything above throws first, the flag
                    // stays false and the next OnElementChanged tries the load again.
                    this.m_oState.m_bInit = true;
                    // Read again after loading, so the state holds the workspace of the element
                    // that triggered this load.
                    this.m_oState.m_szWorkspaceID = Element.Project?.m_szWorkspaceID;
                    // The state is stored on the element only when the element asks for
                    // preservation. Dispose reads m_bPreserved to decide whether to keep or
                    // dispose the WebView.
                    if(Element.PreserveState)
                    {
                        this.m_oState.m_bPreserved = true;
                        Element.PreservedSettingsState = this.m_oState;
                    }
                }
            }
            catch(Exception oEx)
            {
                App.e("WebSettingsViewRenderer.OnElementChanged", oEx);
            }
        }

        /// <summary>
        /// How disposal proceeds depends on m_bPreserved. A preserved state keeps its WebView for
        /// the next renderer; any other state is disposed together with this renderer.
        /// </summary>
        protected override void Dispose(bool bDisposing)
        {
            try
            {
                if(this.m_oState.m_bPreserved)
                {   //dont dispose, but replace with different control
                    // Swapping in a throwaway WebViewEx detaches the preserved WebView from this
                    // renderer. The base disposal below then acts on the placeholder, not on the
                    // control kept in m_oState.
                    SetNativeControl(new Droid.ui.WebViewEx(this.Context, "SettingsB"));
                }
                else
                {
                    // The state was not preserved, so it is disposed together with this renderer
                    // and none of its objects are reused.
                    this.m_oState.Dispose();
                }

                base.Dispose(bDisposing);
            }
            catch(Exception oEx)
            {
                App.e("WebSettingsViewRenderer.Dispose", oEx);
            }
        }

        /// <summary>
        /// Also bound to Element.OnWebCallback, so shared code can run script too. Posting to the
        /// main thread lets callers on pool or bridge threads use it. The script runs later, and
        /// nothing happens if the control is gone by then.
        /// </summary>
        public void EvaluateJavaScriptAsync(string sz)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // The null result callback discards whatever value the script returns.
                    this.Control?.EvaluateJavascript(sz, null);
                }
                catch (Exception oEx)
                {
                    App.e("WebSettingsViewRenderer.EvaluateJavaScriptAsync", oEx);
                }
            });
        }


        /// <summary>
        /// Exposed to the page as the "PointMan" object. It derives from Java.Lang.Object so
        /// Android can hold it as a JavaScript interface. Its only field is the renderer reference;
        /// all other state is read through Main and State.
        /// </summary>
        public class JSBridge : Java.Lang.Object
        {
            /// <summary>
            /// Public so that a restored state can point the bridge at the new renderer. The
            /// properties below read through this field on every call.
            /// </summary>
            public WebSettingsViewRenderer m_oWebViewRenderer;

            public JSBridge(WebSettingsViewRenderer oRenderer)
            {
                this.m_oWebViewRenderer = oRenderer;
            }

            /// <summary>
            /// Each property follows m_oWebViewRenderer at call time, so after a restore they
            /// return the new renderer's objects. State, Project and Pool yield null when the chain
            /// is broken; Main returns the raw reference.
            /// </summary>
            public WebSettingsViewRenderer Main { get => this.m_oWebViewRenderer; }
            public WebSettingsStateRenderer State { get => this.m_oWebViewRenderer?.m_oState; }
            public ProjectData Project { get => this.m_oWebViewRenderer?.m_oState?.m_oProject; }
            public DedicatedThreadPool Pool { get => this.m_oWebViewRenderer?.m_oState?.m_oPool; }

            
            /// <summary>
            /// Not exported to JavaScript; it is reached through Element.OnSave. It only asks the
            /// page to run its own SettingsPane.onSave handler.
            /// </summary>
            public void onSave() //from user clicking save settings btn on webview
            {
                try
                {
                    string szCmd = "QuataToAPI.SettingsPane.onSave();";
                    this.Main.EvaluateJavaScriptAsync(szCmd);
                }
                catch (Exception oEx)
                {
                    App.e("WebSettingsViewRenderer.onSave", oEx);
                }
            }

            /// <summary>
            /// Reached through Element.OnUpdateSettings. buildSettingsEx adds to the same
            /// JSONObject that buildSettings returns, and the combined object is written into the
            /// script as a literal argument.
            /// </summary>
            public void onUpdateSettings() //from on init control, display settings in HTML form, called from webviewRenderer
            {
                try
                {   //called from OnElementChanged to send the form current values to update
                    JSONObject oSettings = this.Main.Element.buildSettings();
                    this.Main.Element.buildSettingsEx(oSettings);
                    string szCmd = "QuataToAPI.SettingsPane.updateSettings(" + oSettings.ToString() + ");";
                    this.Main.EvaluateJavaScriptAsync(szCmd);

                    // In local mode, onLicenseCheck(false) runs only on devices that have ever
                    // held a local license. onPageLoaded repeats the same test, while onRefresh
                    // passes true.
                    LicenseMgr oLicenseMgr = App.get().getLicenseMgr();
                    if(AppData.get().isLocalMode() && oLicenseMgr.hasEverHadLocalLicense())
                    {
                        this.Main.Element.onLicenseCheck(false);
                    }
                }
                catch(Exception oEx)
                {
                    App.e("WebSettingsViewRenderer.onSave", oEx);
                }
            }

            /// <summary>
            /// Called by the page to get its start configuration. Like every exported method, it
            /// runs on a thread the WebView chooses, not the UI thread. Here only script is built,
            /// and running it is posted to the main thread.
            /// </summary>
            [JavascriptInterface, Export("onLoad")]
            public void onLoad()
            {   //test method
                try
                {
                    AppData oData = AppData.get();
                    System.Uri oURL = new System.Uri(oData.GetAPIUrl());
                    this.Main.Element.UrlFolderCount = oURL.Segments.Length - 2; //count of segments before "QuataTo/API..."

                    //move everything to build on
                    JSONObject oSettings = this.Main.Element.buildSettings();
                    this.Main.Element.buildSettingsEx(oSettings);
                    // Without a project, the map ID is sent as an empty string.
                    string szMapID = (Main.Element.Project == null) ? "" : Main.Element.Project.m_szID;

                    // Defines a global ConfigPM object holding the map ID, API URL and settings,
                    // then calls onInitEx in the same script so the object exists when it runs.
                    // The ID and URL go inside single quotes; the settings go in as a JSON
                    // literal.
                    string szCmd = @"var ConfigPM = { 
                        ""m_szMapID"": '" + szMapID + @"', 
                        ""m_oApiUrl"": '" + oData.GetAPIUrl() + @"', 
                        ""m_oSettings"": " + oSettings.ToString() + @" }; 
                        QuataToAPI.Settings.onInitEx( );";

                    this.Main.EvaluateJavaScriptAsync(szCmd);
                }
                catch(Exception oEx)
                {
                    App.e("WebSettingsViewRenderer.onLoad", oEx);
                }
            }

            /// <summary>
            /// The page reports that it finished loading. This repeats the local-mode license check
            /// from onUpdateSettings.
            /// </summary>
            [JavascriptInterface, Export("onPageLoaded")]
            public void onPageLoaded()
            {
                try
                {
                    LicenseMgr oLicenseMgr = App.get().getLicenseMgr();
                    if(AppData.get().isLocalMode() && oLicenseMgr.hasEverHadLocalLicense())
                    {
                        // The null checks matter because the page can report loading after the
                        // renderer has lost its element.
                        this.Main?.Element?.onLicenseCheck(false);
                    }
                }
                catch(Exception oEx)
                {
                    App.e("WebSettingsViewRenderer.onPageLoaded", oEx);
                }
            }

            /// <summary>
            /// Dialog open and close notices go to the element on the main thread. Nothing runs if
            /// the renderer has no element.
            /// </summary>
            [JavascriptInterface, Export("onOpenDlg")]
            public void onOpenDlg()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.Main?.Element?.onOpenDlg();
                });
            }

            [JavascriptInterface, Export("onCloseDlg")]
            public void onCloseDlg()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.Main?.Element?.onCloseDlg();
                });
            }

            /// <summary>
            /// The page's save payload is passed to the element as a raw JSON string; parsing is
            /// left to onPageSave.
            /// </summary>
            [JavascriptInterface, Export("onPageSave")]
            public void onPageSave(string szJSON)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.Main?.Element?.onPageSave(szJSON);
                });
            }

            /// <summary>
            /// The clear-cache request goes to the element on the main thread; this WebView's own
            /// cache is not touched here.
            /// </summary>
            [JavascriptInterface, Export("onClearCache")]
            public void onClearCache()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.Main?.Element?.onClearCache();
                });
            }

            /// <summary>
            /// The sound ID is passed through unchanged; onLoadBrimetoIDComplete uses it with
            /// "ERROR".
            /// </summary>
            [JavascriptInterface, Export("playSound")]
            public void playSound(string szSoundID)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.Main?.Element?.playSound(szSoundID);
                });
            }

            
            /// <summary>
            /// Entry point for page web requests. nID identifies the request so the page can match
            /// the reply from getXHRCallback. The call only queues work and returns at once; the
            /// answer arrives later as script.
            /// </summary>
            [JavascriptInterface, Export("getXHR")]
            public void getXHR(int nID, string szInUrl, string szData)
            {
                try
                { 
                    //dispatch thread
                    JSBridgeMethod oMethod = new JSBridgeMethod();
                    oMethod.m_nID = nID;
                    oMethod.m_szInUrl = szInUrl;
                    oMethod.m_szData = szData;
                    // runXHR belongs to the bridge, so on the worker thread it reads Main and
                    // State as they are when it runs, not as they were when queued.
                    this.Pool.QueueUserWorkItem(() => {
                        this.runXHR(oMethod); 
                    });
                }
                catch(Exception oEx)
                {
                    App.e("JSBridge.getXHR", oEx);
                }
            }

            /// <summary>
            /// Sends a request URL to an AppData method chosen by the path segments after the API
            /// base path, then posts the result to getXHR_onRawComplete on the main thread.
            /// Uri.Segments keeps each trailing slash, so a middle segment compares as "rest/"
            /// while the last segment, such as "Features", has none.
            /// </summary>
            protected void runXHR(object o)
            {
                try
                {
                    // The only caller, getXHR, always passes the JSBridgeMethod it built.
                    JSBridgeMethod oMethod = o as JSBridgeMethod;
                    AppData oData = AppData.get();
                    App.e("getXHR", oMethod.m_szInUrl);

                    // Index1 (count+2) is the resource group, index2 (count+3) the action and
                    // index3 (count+4) the sub-action. With a count of 1, these are 3, 4 and 5.
                    int nRouteIndex = this.Main.Element.UrlFolderCount;
                    int nRouteIndex1 = this.Main.Element.UrlFolderCount + 2;
                    int nRouteIndex2 = this.Main.Element.UrlFolderCount + 3;
                    int nRouteIndex3 = this.Main.Element.UrlFolderCount + 4;

                    AppDataRawResult oResult = null;
                    System.Uri oURL = new System.Uri(oMethod.m_szInUrl);
                    string[] route = oURL.Segments;
                    // If a path ends at or before the group segment, or matches no branch below,
                    // oResult stays null and no callback is posted for that ID.
                    if (route != null && route.Length > nRouteIndex1)
                    {

                        // StartsWith accepts the group segment with or without its trailing slash,
                        // as "MapConfig" when last or "MapConfig/" when more follows. A length
                        // equal to index2 means the group is the last segment, which is the plain
                        // request form.
                        if (route.Length >= nRouteIndex2 && route[nRouteIndex1].StartsWith("MapConfig"))
                        {   //MapConfig

                            if (route.Length == nRouteIndex2)
                            {   //request
                                oResult = oData.GetMapConfigRaw(oMethod.m_nID, oURL);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if (route.Length > nRouteIndex2 && "Update".Equals(route[nRouteIndex2]))
                            {   //update
                                // An update needs a segment after "MapConfig/". The body in
                                // m_szData is saved with the current workspace ID and project.
                                App.e("MapConfig Update", oMethod.m_szInUrl);
                                App.e("MapConfig Update", oMethod.m_szData);
                                oResult = oData.UpdateMapConfigRaw(oMethod.m_nID, State.m_szWorkspaceID, oURL, oMethod.m_szData, State.m_oProject);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }

                        }
                        else if (route.Length >= nRouteIndex2 && route[nRouteIndex1].StartsWith("Search"))
                        {   //search

                            // A bare "Search" runs a query using the request body. Otherwise the
                            // action segment selects the report list, one report, or record
                            // create, update or delete.
                            if (route.Length == nRouteIndex2)
                            {   //request
                                App.e("GetSearch", oMethod.m_szInUrl);
                                oResult = oData.GetSearchRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("Reports" == route[nRouteIndex2])
                            {   //Reports
                                App.e("GetReport", oMethod.m_szInUrl);
                                // Report reads use the state's workspace ID; record changes pass
                                // only the URL and the body.
                                oResult = oData.GetSearchReportsRaw(oMethod.m_nID, State.m_szWorkspaceID, oURL);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("Report" == route[nRouteIndex2])
                            {   //Report
                                oResult = oData.GetSearchReportRaw(oMethod.m_nID, State.m_szWorkspaceID, oURL);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });

                            }
                            else if ("CreateRecord" == route[nRouteIndex2])
                            {   //CreateRecord
                                oResult = oData.NewSearchReportRecordRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("UpdateRecord" == route[nRouteIndex2])
                            {   //UpdateRecord
                                oResult = oData.UpdateSearchReportRecordRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("DeleteRecord" == route[nRouteIndex2])
                            {   //DeleteRecord
                                oResult = oData.DeleteSearchReportRecordRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }

                        }
                        else if (route.Length >= nRouteIndex2 && route[nRouteIndex1].StartsWith("UsrLayer"))
                        {   //user layers

                            // User layers follow the same pattern. A bare group lists layers using
                            // the workspace and project, and an action segment creates, updates or
                            // deletes one layer.
                            if (route.Length == nRouteIndex2)
                            {   //request
                                App.e("Get User Layers", oMethod.m_szInUrl);
                                oResult = oData.GetUserLayersRaw(oMethod.m_nID, State.m_szWorkspaceID, oURL, oMethod.m_szData, State.m_oProject);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("CreateLayer" == route[nRouteIndex2])
                            {   //create
                                App.e("Create Layer", oMethod.m_szInUrl);
                                oResult = oData.CreateUserLayerRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("UpdateLayer" == route[nRouteIndex2])
                            {   //update
                                App.e("Update Layer", oMethod.m_szInUrl);
                                oResult = oData.UpdateUserLayerRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("DeleteLayer" == route[nRouteIndex2])
                            {   //delete
                                App.e("Delete Layer", oMethod.m_szInUrl);
                                oResult = oData.DeleteUserLayerRaw(oMethod.m_nID, oURL);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }

                        }
                        else if (route.Length > nRouteIndex2 && "geo/" == route[nRouteIndex1])
                        {   //geo

                            // The "geo/" group must have an action segment. Features and
                            // FeatureGet read with a timestamp taken just before the call, while
                            // insert, update and delete write using the workspace and project.
                            if ("Features" == route[nRouteIndex2])
                            {   //Features
                                long nTimestamp = StrUtils.getTimeMillisLong(); //use the same timestamp for feature.dataTimestamp, Map.addlayer/Host.OnTimer, and Host.OnAddedLayer to catch all tis scenario:
                                                                                //first set of feature dataTimestamps = 22.171162E+13, second set of feature dataTimestamps = 22.171188E+13, map.dataTimestamp = 22.171175E+13
                                oResult = oData.GetTableFeaturesRaw(this.Project, oMethod.m_nID, State.m_szWorkspaceID, oURL, nTimestamp);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("FeatureGet" == route[nRouteIndex2])
                            {   //GetFeature
                                long nTimestamp = StrUtils.getTimeMillisLong(); //use the same timestamp for feature.dataTimestamp, Map.addlayer/Host.OnTimer, and Host.OnAddedLayer to catch all tis scenario:
                                                                                //first set of feature dataTimestamps = 22.171162E+13, second set of feature dataTimestamps = 22.171188E+13, map.dataTimestamp = 22.171175E+13
                                oResult = oData.GetTableFeatureRaw(this.Project, oMethod.m_nID, State.m_szWorkspaceID,  oURL, nTimestamp);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("FeaturesInsert" == route[nRouteIndex2])
                            {   //FeaturesInsert
                                App.e("FeaturesInsert", oMethod.m_szInUrl);
                                App.e("FeaturesInsert", oMethod.m_szData);
                                oResult = oData.NewTableFeatureRaw(oMethod.m_nID, State.m_szWorkspaceID, oURL, oMethod.m_szData, State.m_oProject);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("FeaturesUpdate" == route[nRouteIndex2])
                            {   //FeaturesUpdate
                                App.e("FeaturesUpdate", oMethod.m_szInUrl);
                                App.e("FeaturesUpdate", oMethod.m_szData);
                                oResult = oData.UpdateTableFeatureRaw(oMethod.m_nID, State.m_szWorkspaceID, oURL, oMethod.m_szData, State.m_oProject);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("FeaturesDelete" == route[nRouteIndex2])
                            {   //FeaturesDelete
                                App.e("FeaturesDelete", oMethod.m_szInUrl);
                                App.e("FeaturesDelete", oMethod.m_szData);
                                oResult = oData.DeleteTableFeatureRaw(oMethod.m_nID, State.m_szWorkspaceID, oURL, oMethod.m_szData, State.m_oProject);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("Maps" == route[nRouteIndex2])
                            {   //Maps
                                // Map reads need only the request ID and the URL.
                                oResult = oData.GetMapRaw(oMethod.m_nID, oURL);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }

                        }
                        else if (route.Length > nRouteIndex2 && "rest/" == route[nRouteIndex1])
                        {   //rest
                            
                            // "dictionaries" without a slash is the last segment, so it lists
                            // every dictionary. "dictionaries/" with a segment after it addresses
                            // a single one.
                            if ("dictionaries" == route[nRouteIndex2])
                            {   //dictionaries
                                oResult = oData.GetDictionariesRaw(oMethod.m_nID);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("dictionaries/" == route[nRouteIndex2])
                            {   //dictionary
                                // The segment after "dictionaries/" is either a verb ("copy/" or
                                // "update/") or, in any other case, passed to GetDictionaryRaw
                                // exactly as it is, including a trailing slash if more segments
                                // follow.
                                if ("copy/" == route[nRouteIndex3])
                                {   //copy
                                    oResult = oData.NewDictionaryRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }
                                else if ("update/" == route[nRouteIndex3])
                                {   //update
                                    oResult = oData.UpdateDictionaryRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }
                                else
                                {   //get
                                    oResult = oData.GetDictionaryRaw(oMethod.m_nID, route[nRouteIndex3]);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }
                            }
                            else if ("systems/" == route[nRouteIndex2])
                            {   //system

                                // "create" has no slash, so it must be the last segment.
                                // "update/", "delete/" and "reorder/" carry one, and delete passes
                                // the next segment to GetDictionaryRaw's counterpart to name the
                                // item.
                                if ("create" == route[nRouteIndex3])
                                {   //create
                                    oResult = oData.NewSystemRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }
                                else if ("update/" == route[nRouteIndex3])
                                {   //update
                                    oResult = oData.UpdateSystemRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }
                                else if ("delete/" == route[nRouteIndex3])
                                {   //delete
                                    // Example: ".../rest/systems/delete/12" passes route[index3+1]
                                    // = "12" to DeleteSystemRaw.
                                    oResult = oData.DeleteSystemRaw(oMethod.m_nID, oURL, route[nRouteIndex3 + 1]);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }
                                else if ("reorder/" == route[nRouteIndex3])
                                {   //reorder
                                    oResult = oData.UpdateSystemOrderRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }

                            }
                            else if ("components/" == route[nRouteIndex2])
                            {   //component

                                // Components use the same create, update, delete and reorder
                                // layout as systems.
                                if ("create" == route[nRouteIndex3])
                                {   //create
                                    oResult = oData.NewComponentRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }
                                else if ("update/" == route[nRouteIndex3])
                                {   //update
                                    oResult = oData.UpdateComponentRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }
                                else if ("delete/" == route[nRouteIndex3])
                                {   //delete
                                    oResult = oData.DeleteComponentRaw(oMethod.m_nID, oURL, route[nRouteIndex3 + 1]);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }
                                else if ("reorder/" == route[nRouteIndex3])
                                {   //reorder
                                    oResult = oData.UpdateComponentOrderRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }

                            }
                            else if ("component-attributes/" == route[nRouteIndex2])
                            {   //attribute

                                // Component attributes use the same layout again, with their own
                                // AppData methods.
                                if ("create" == route[nRouteIndex3])
                                {   //create
                                    oResult = oData.NewAttributeRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }
                                else if ("update/" == route[nRouteIndex3])
                                {   //update
                                    oResult = oData.UpdateAttributeRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }
                                else if ("delete/" == route[nRouteIndex3])
                                {   //delete
                                    oResult = oData.DeleteAttributeRaw(oMethod.m_nID, oURL, route[nRouteIndex3 + 1]);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }
                                else if ("reorder/" == route[nRouteIndex3])
                                {   //reorder
                                    oResult = oData.UpdateAttributeOrderRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }

                            }
                            else if ("pick-lists/" == route[nRouteIndex2])
                            {   //attribute-pick-lists

                                // Pick lists support create, update and delete, but have no
                                // reorder action.
                                if ("create" == route[nRouteIndex3])
                                {   //create
                                    oResult = oData.NewAttributePickListRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }
                                else if ("update/" == route[nRouteIndex3])
                                {   //update
                                    oResult = oData.UpdateAttributePickListRaw(oMethod.m_nID, oURL, oMethod.m_szData);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }
                                else if ("delete/" == route[nRouteIndex3])
                                {   //delete
                                    oResult = oData.DeleteAttributePickListRaw(oMethod.m_nID, oURL, route[nRouteIndex3 + 1]);
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        this.getXHR_onRawComplete(oResult);
                                    });
                                }
                            }
                        }
                    }
                }
                catch(Exception oEx)
                {
                    App.e("WebSettingsViewRenderer.runXHR", oEx);
                }
            }

            /// <summary>
            /// Turns one raw result into a single getXHRCallback(id, data, status) call on the
            /// page. Every branch in runXHR posts here on the main thread.
            /// </summary>
            public void getXHR_onRawComplete(AppDataRawResult oResult)
            {
                try
                {
                    string szData = oResult.m_szData;
                    // Null or empty data becomes "{}" so the page always receives a JavaScript
                    // value.
                    if(szData == null || szData.Length == 0) { szData = "{}"; }
                    // Text that does not start like a JSON object or array is quoted with
                    // quoteStr. For example, data abc with ID 7 and status 0 gives
                    // getXHRCallback(7, quoted abc, 200).
                    if(!szData.StartsWith('{') && !szData.StartsWith('[')) { szData = JSONTokener.quoteStr(szData); }
                    if(oResult.m_szFile != null && oResult.m_szFile.Length > 0)
                    { szData = "'file://" + oResult.m_szFile + "'"; }
                    // Status 0 is treated as success and sent as 200.
                    if(oResult.m_nStatus == 0) { oResult.m_nStatus = 200; }

                    string szCmd = "QuataToAPI.Settings.getXHRCallback(" + oResult.m_nID.ToString() + ", " + szData + ", " + oResult.m_nStatus.ToString() + ");";
                    this.Main.EvaluateJavaScriptAsync(szCmd);
                    
                }
                catch(Exception oEx) { App.e("WebSettingsViewRenderer.getXHR_onRawComplete", oEx); }
            }

            /// <summary>
            /// Stores which page field has focus, with its type, subtype and decimal places, on the
            /// WebViewEx. Null arguments are stored as empty strings.
            /// </summary>
            [JavascriptInterface, Export("onKeyboardFocus")]
            public void onKeyboardFocus(string szField, string szType, string szSubType, string szDecimalPlaces)
            {   //keep this -- not sure if needed, but prolly
                try
                {
                    App.e("JSBridge.onKeyboardFocus", szField);
                    this.State.m_oWebView.m_szKeyboardFieldID = (szField == null) ? "" : szField;
                    this.State.m_oWebView.m_szKeyboardFieldType = (szType == null) ? "" : szType;
                    this.State.m_oWebView.m_szKeyboardFieldSubType = (szSubType == null) ? "" : szSubType;
                    this.State.m_oWebView.m_szKeyboardFieldDecimal = (szDecimalPlaces == null) ? "" : szDecimalPlaces;
                }
                catch(Exception oEx)
                {
                    App.e("JSBridge.onKeyboardFocus", oEx);
                }
            }

            /// <summary>
            /// Writes one app setting by ID and saves. Only the exact text "true" sets a flag, so
            /// "True" or "1" store false. An unknown ID changes nothing but still triggers Save.
            /// </summary>
            [JavascriptInterface, Export("setSetting")]
            public void setSetting(string szID, string szValue)
            {
                try
                {
                    AppSettings oSettings = App.get().getAppSettings();
                    if("bFeatureLockEnabled" == szID) {
                        oSettings.bFeatureLockEnabled = (szValue == "true");
                    }
                    else if("szFeatureLockSystem" == szID) {
                        oSettings.szFeatureLockSystem = szValue;
                    }
                    else if("szFeatureLockComponent" == szID) {
                        oSettings.szFeatureLockComponent = szValue;
                    }
                    else if("bBrimetoCatalystTransformToLocal" == szID) {
                        oSettings.m_bBrimetoCatalystTransformToLocal = (szValue == "true");
                    }
                    else if("bBrimetoCatalystTransformToCurrentEpoch" == szID) {
                        oSettings.m_bBrimetoCatalystTransformToCurrentEpoch = (szValue == "true");
                    }
                    else if("bBrimetoRTXTransformToLocal" == szID) {
                        oSettings.m_bBrimetoRTXTransformToLocal = (szValue == "true");
                    }
                    else if("bBrimetoRTXTransformToCurrentEpoch" == szID) {
                        oSettings.m_bBrimetoRTXTransformToCurrentEpoch = (szValue == "true");
                    }

                    oSettings.Save();
                }
                catch(Exception oEx)
                {
                    App.e("JSBridge.setSetting", oEx);
                }
            }

            /// <summary>
            /// Every answer is a string: flags as "true" or "false", OpenMapLocation as JSON array
            /// text, and "" for unknown IDs or on error.
            /// </summary>
            [JavascriptInterface, Export("getSetting")]
            public string getSetting(string szID)
            {   //called from javascript to get a value for a setting by ID
                string szValue = "";
                try
                {
                    AppSettings oSettings = App.get().getAppSettings();
                    if("OpenMapLocation" == szID)
                    {   //location to open
                        if(oSettings.m_bSetLocationToLastOnOpen)
                        {   //load from file
                            // When the app is set to reopen at the last location, the stored text
                            // for the project is returned as it is.
                            szValue = AppSettings.LoadMapLocation(this.State.m_oProject);
                        }
                        else
                        {   //project setting
                            // Builds "[lon, lat, zoom]" from the project's start point and zoom,
                            // for example "[-122.5, 45.5, 12]".
                            szValue = "[" + this.State.m_oProject.m_oStart.getLon().ToString() + ", " + this.State.m_oProject.m_oStart.getLat().ToString() + ", " + this.State.m_oProject.m_nStartZoomLevel.ToString() + "]";
                        }
                    }
                    else if("bSetLocationViaGPSOnOpen" == szID) { szValue = (oSettings.m_bSetLocationViaGPSOnOpen) ? "true" : "false"; }
                    else if("bIsLocatorMode" == szID) { szValue = "false"; }
                    else if("bGPSModeOnNewPlaceMark" == szID) { szValue = (oSettings.m_bGPSModeOnNewPlaceMark) ? "true" : "false"; }
                    else if("bShowPedigreeOptions" == szID) { szValue = (oSettings.bShowPedigreeOptions) ? "true" : "false"; }
                    else if("bShowStakeMenu" == szID) { szValue = (oSettings.bShowStakeMenu) ? "true" : "false"; }
                    else if("bShowSnapMenu" == szID) { szValue = (oSettings.bShowSnapMenu) ? "true" : "false"; }
                    else if("bShowDirectionsMenu" == szID) { szValue = (oSettings.bShowDirectionsMenu) ? "true" : "false"; }
                    else if("bShowFeatureLockMenu" == szID) { szValue = (oSettings.bShowFeatureLockMenu) ? "true" : "false"; }
                    else if("bFeatureLockEnabled" == szID) { szValue = (oSettings.bFeatureLockEnabled) ? "true" : "false"; }
                    else if("bShowSplitJoinMenu" == szID) { szValue = (oSettings.bShowSplitJoinMenu) ? "true" : "false"; }
                    else if("bShowFeatureVertices" == szID) { szValue = (oSettings.bShowFeatureVertices) ? "true" : "false"; }
                    else if("bBrimetoCatalystTransformToLocal" == szID) { szValue = (oSettings.m_bBrimetoCatalystTransformToLocal) ? "true" : "false"; }
                    else if("bBrimetoCatalystTransformToCurrentEpoch" == szID) { szValue = (oSettings.m_bBrimetoCatalystTransformToCurrentEpoch) ? "true" : "false"; }
                    else if("bBrimetoRTXTransformToLocal" == szID) { szValue = (oSettings.m_bBrimetoRTXTransformToLocal) ? "true" : "false"; }
                    else if("bBrimetoRTXTransformToCurrentEpoch" == szID) { szValue = (oSettings.m_bBrimetoRTXTransformToCurrentEpoch) ? "true" : "false"; }
                }
                catch(Exception oEx)
                {
                    App.e("JSBridge.getSetting", oEx);
                }
                return szValue;
            }

            /// <summary>
            /// Only the two listed IDs are looked up with App.r; any other ID returns "".
            /// </summary>
            [JavascriptInterface, Export("getText")]
            public string getText(string szID)
            {   //called from javascript to get a text for this ID (for localization)
                string szText = "";
                try
                {
                    if("txt_valid_line_2_points" == szID) { szText = App.r(szID); }
                    else if("txt_valid_poly_3_points" == szID) { szText = App.r(szID); }
                }
                catch(Exception oEx)
                {
                    App.e("JSBridge.getText", oEx);
                }
                return szText;
            }

            /// <summary>
            /// Converts using the unit system chosen in settings. If the conversion throws, the
            /// value is returned unchanged.
            /// </summary>
            [JavascriptInterface, Export("getDisplayUoMTxt")]
            public string getDisplayUoMTxt(string szField, string szValue)
            {   //called from map.js to convert a value to display format (accounting for system selected in settings)
                string szDisplay = szValue;
                try
                {
                    szDisplay = PlaceMarkData.getDisplayUoMTxt(App.get().getAppSettings().m_nUnitOfMeasure, szField, szValue);
                }
                catch(Exception oEx)
                {
                    App.e("JSBridge.getDisplayUoMTxt", oEx);
                }
                return szDisplay;
            }

            /// <summary>
            /// Returns the flag as text for the page, or "false" if the lookup throws.
            /// </summary>
            [JavascriptInterface, Export("isLocalMode")]
            public string isLocalMode()
            {   //called from javascript to get if called in Local (offline) mode
                string isLocalMode = "false";
                try
                {   //'use local settings'  we don't need offline mode, calling GetAPIUrl will return switch to local mode automatically if device is in offline mode
                    isLocalMode = AppData.get().isLocalMode() ? "true" : "false";
                }
                catch(Exception oEx)
                {
                    App.e("JSBridge.isLocalMode", oEx);
                }
                return isLocalMode;
            }

            /// <summary>
            /// Two overloads share the Export name "showToast"; the second adds a vertical offset.
            /// </summary>
            [JavascriptInterface, Export("showToast")]
            public void showToast(string szText)
            {   //called from javascript to show toast
                Device.BeginInvokeOnMainThread(() =>
                {   //on UI thread (needed for native dialogs)
                    try { Toast.Show(szText); }
                    catch(Exception oEx) { App.e("JSBridge.showToast", oEx); }
                });
            }

            [JavascriptInterface, Export("showToast")]
            public void showToast(string szText, int nOffset)
            {   //called from javascript to show toast with vertical offset
                Device.BeginInvokeOnMainThread(() =>
                {   //on UI thread (needed for native dialogs)
                    try { Toast.Show(szText, nOffset); }
                    catch(Exception oEx) { App.e("JSBridge.showToast", oEx); }
                });
            }

            /// <summary>
            /// Any progress dialog already tracked in State is hidden first, so at most one is
            /// referenced at a time. hideProgress and the license methods use the same field.
            /// </summary>
            [JavascriptInterface, Export("showProgress")]
            public void showProgress(string szText)
            {   //called from javascript to show progress
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {   //on UI thread (needed for native dialogs)
                        if(this.State.m_oProgDlg != null) { this.State.m_oProgDlg.Hide(); this.State.m_oProgDlg = null; }
                        this.State.m_oProgDlg = new PointManVS.ui.ProgressDlg();
                        this.State.m_oProgDlg.Show(szText);
                    }
                    catch(Exception oEx)
                    {
                        App.e("JSBridge.showProgress", oEx);
                    }
                });
            }

            [JavascriptInterface, Export("hideProgress")]
            public void hideProgress()
            {   //called from javascript to close progress
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {   //on UI thread (needed for native dialogs)
                        if(this.State.m_oProgDlg != null) { this.State.m_oProgDlg.Hide(); this.State.m_oProgDlg = null; }
                    }
                    catch(Exception oEx)
                    {
                        App.e("JSBridge.hideProgress", oEx);
                    }
                });
            }

            /// <summary>
            /// The close button calls onCloseDlg, which tells the element on the main thread that
            /// the dialog closed.
            /// </summary>
            [JavascriptInterface, Export("showAlert")]
            public void showAlert(string szTitle, string szText, string szOK)
            {   //called from javascript to show alert with text and close button, szTitle may be null
                Device.BeginInvokeOnMainThread(() =>
                {   //on UI thread (needed for native dialogs)
                    try
                    {   //not detecting back btn press, no memory leak issue, just keeps dialogs open
                        AppDlg oDlg = new AppDlg(szTitle, szText);
                        oDlg.SetCloseBtn(szOK, (object sender, EventArgs e) =>
                        {
                            this.onCloseDlg();
                        });
                        oDlg.Show();
                    }
                    catch(Exception oEx)
                    {
                        App.e("JSBridge.showProgress", oEx);
                    }
                });
            }

            /// <summary>
            /// szCallback names a page function, called with true for the positive button and false
            /// for the negative one. For example, "Foo.onDlg" yields "Foo.onDlg(true);". With a
            /// null or empty name, the buttons run no script.
            /// </summary>
            [JavascriptInterface, Export("showDialog")]
            public void showDialog(string szTitle, string szText, string szOK, string szCancel, string szCallback)
            {   //called from javascript to show alert with text and close button, szTitle may be null
                Device.BeginInvokeOnMainThread(() =>
                {   //on UI thread (needed for native dialogs)
                    try
                    {   //not detecting back btn press, no memory leak issue, just keeps dialogs open
                        AppDlg oDlg = new AppDlg(szTitle, szText);
                        oDlg.SetPositiveBtn(szOK, (object sender, EventArgs e) =>
                        {
                            if(szCallback != null && szCallback.Length > 0)
                            {
                                Device.BeginInvokeOnMainThread(() => {
                                    this.Main.EvaluateJavaScriptAsync(szCallback + "(true);"); //open
                                });
                            }
                        });
                        oDlg.SetNegativeBtn(szCancel, (object sender, EventArgs e) =>
                        {
                            if(szCallback != null && szCallback.Length > 0)
                            {
                                Device.BeginInvokeOnMainThread(() => {
                                    this.Main.EvaluateJavaScriptAsync(szCallback + "(false);"); //closed
                                });
                            }
                        });
                        oDlg.Show();
                    }
                    catch(Exception oEx)
                    {
                        App.e("JSBridge.showDialog", oEx);
                    }
                });
            }

            /// <summary>
            /// Returns UidUtils.globalUid() directly; generateLocalUID below does the same with
            /// localUid.
            /// </summary>
            [JavascriptInterface, Export("generateUUID")]
            public string generateUUID()
            {   //called from UID.js to generate a unique ID
                return UidUtils.globalUid();
            }

            [JavascriptInterface, Export("generateLocalUID")]
            public string generateLocalUID()
            {
                return UidUtils.localUid();
            }

            /// <summary>
            /// Divides the feet value by 3.2808399 feet per metre, then rounds with 4 decimals; for
            /// example, "10" gives 3.048. Empty text is returned as it is. A parse error is logged
            /// and the input is returned unchanged, and null input comes back as null.
            /// </summary>
            [JavascriptInterface, Export("toMeters")]
            public string toMeters(string szFeet)
            {
                string szMeters = szFeet;
                try
                {
                    double oFromFeetToMeters = 3.2808399;
                    if( szMeters.Length > 0 )
                    {
                        double oData = double.Parse( szMeters ) / oFromFeetToMeters;
                        int nDecimals = 4;
                        oData = StrUtils.round( oData, nDecimals );
                        szMeters = Convert.ToString(oData);
                    }
                }
                catch(Exception oEx)
                {
                    App.e("JSBridge.toMeters", oEx);
                }
                return szMeters;
            }

            /// <summary>
            /// The reverse of toMeters: it multiplies by 3.2808399, so "1" becomes 3.2808399 before
            /// rounding with 4 decimals, with the same handling of empty and bad input.
            /// </summary>
            [JavascriptInterface, Export("toFeet")]
            public string toFeet(string szMeters)
            {
                string szFeet = szMeters;
                try
                {
                    double oFromFeetToMeters = 3.2808399;
                    if(szFeet.Length > 0)
                    {
                        double oData = double.Parse(szFeet) * oFromFeetToMeters;
                        int nDecimals = 4;
                        oData = StrUtils.round(oData, nDecimals);
                        szFeet = Convert.ToString(oData);
                    }
                }
                catch(Exception oEx)
                {
                    App.e("JSBridge.toFeet", oEx);
                }
                return szFeet;
            }

            

            /// <summary>
            /// Title-cases both parts and joins them as model, then manufacturer, separated by a
            /// space.
            /// </summary>
            [JavascriptInterface, Export("getDeviceName")]
            public string getDeviceName()
            {   //called from javascript to get device model name
                return StrUtils.toTitleCase(Android.OS.Build.Model) + " " + StrUtils.toTitleCase(Android.OS.Build.Manufacturer);
            }
            
            /// <summary>
            /// Each call is written to the app log under the label "weblog".
            /// </summary>
            [JavascriptInterface, Export("log")]
            public void log(string szData)
            {   //from web code to output data with console.log, data MUST be passed in a single param so its easy to output via navtive code
                App.e("weblog", szData);
            }

            /// <summary>
            /// Always false here. It is returned as a bool, unlike most flags in this bridge, which
            /// are strings.
            /// </summary>
            [JavascriptInterface, Export("isIOS")]
            public bool isIOS()
            {
                return false;
            }

            /// <summary>
            /// Returns the flag as the text "true" or "false".
            /// </summary>
            [JavascriptInterface, Export("isAWS")]
            public string isAWS()
            {
                if (!AppData.get().isAWS())
                {
                    return "false";
                }
                return "true";
            }

            /// <summary>
            /// An empty string means the lookup threw, which the page can tell apart from "false".
            /// </summary>
            [JavascriptInterface, Export("getIsFeatureEnabled")]
            public string getIsFeatureEnabled(string szFeatureName)
            {
                string szRes = "";
                try
                {
                    szRes = App.get().getProductFeaturesMgr().isFeatureEnabled(szFeatureName) ? "true" : "false";
                }
                catch(Exception oEx)
                {
                    App.e("JSBridge.getIsFeatureEnabled", oEx);
                }
                return szRes;
            }

            /// <summary>
            /// CopyLog decides whether a log can be sent. If it can, the file is offered through a
            /// share chooser as an email-type message.
            /// </summary>
            [JavascriptInterface, Export("onSendLog")]
            public void onSendLog()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        App oApp = App.get();
                        string szLog = AppData.getSaveLogFile();
                        if(oApp.CopyLog(szLog) == false)
                        {
                            // Goes through the bridge's showToast, which posts once more to the
                            // main thread.
                            this.showToast("No Log File");
                        }
                        else
                        {   //Report
                            AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_SEND_LOG_FILE);

                            Intent intent = new Intent(Intent.ActionSend);
                            intent.SetType("message/rfc822");
                            intent.PutExtra(Intent.ExtraSubject, "PointMan Log File");
                            intent.PutExtra(Intent.ExtraText, "Please find attached PointMan log file.");
                            // The file is shared as a content URI from SendFileContentProvider,
                            // and the flag below lets the chosen app read it.
                            var oFilePath = Droid.db.SendFileContentProvider.fromFileToUri(new Java.IO.File(szLog));
                            intent.PutExtra(Intent.ExtraStream, oFilePath);
                            intent.SetFlags(ActivityFlags.GrantReadUriPermission);
                            MainActivity.get().StartActivity(Intent.CreateChooser(intent, "Send Log File"));
                        }
                    }
                    catch(Exception oEx) { App.e("JSBridge.onSendLog", oEx); }
                });
            }


            /// <summary>
            /// Blocks the calling bridge thread until verifyBrimetoLogin returns, and returns its
            /// result, or false on error.
            /// </summary>
            [JavascriptInterface, Export("isBrimetoUserIDLoaded")]
            public bool isBrimetoUserIDLoaded()
            {
                bool aReturn = false;
                try
                {
                    bool bInited = BrimetoSensorReader.get().isLicenseConnectorInitialized();
                    // The progress dialog is shown only when the licence connector still needs
                    // initialising. The show and hide are posted to the UI thread, while
                    // verifyBrimetoLogin blocks this bridge thread.
                    if (!bInited) { this.showProgress("Loading"); }
                    aReturn = BrimetoSensorReader.get().verifyBrimetoLogin();
                    if (!bInited) {this.hideProgress();}
                }
                catch(Exception oEx) { App.e("WebSettingsViewRenderer.isBrimetoUserIDLoaded", oEx); }
                return aReturn;
            }


            /// <summary>
            /// Starts an external login activity by intent action, passing this app's ID, and waits
            /// for onLoadBrimetoIDComplete. The progress shown here stays up until that callback.
            /// </summary>
            [JavascriptInterface, Export("onGetCatalystSubscription")]
            public void onGetCatalystSubscription()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        this.showProgress("Loading");

                        MainActivity oActivity = MainActivity.get();
                        Intent oIntent2 = new Intent("com.brimeto.tmm.LOGIN");
                        oIntent2.PutExtra("applicationID", BrimetoSensorReader.get().getBrimetoAppGUID());
                        oIntent2.PutExtra("noInstall", false);
                        // Request code 1 is checked again in onLoadBrimetoIDComplete. The progress
                        // shown above is hidden there too, on every path.
                        oActivity.startActivityForResult(oIntent2, 1, new MainActivity.MainActivity_OnGetActivityResult(this.onLoadBrimetoIDComplete));
                    }
                    catch(Exception oEx)
                    {
                        App.e("WebSettingsViewRenderer.onGetCatalystSubscription", oEx);
                    }
                });
            }

            /// <summary>
            /// Result callback for request code 1. A success with an account ID stores the ID,
            /// username and refresh time, then loads the EPSG list. A success without an ID, or a
            /// cancel without success, tells the page to reset its GPS device choice. Any other
            /// outcome only hides the progress.
            /// </summary>
            public void onLoadBrimetoIDComplete(bool bSuccess, int nRequestCode, Result oResultCode, Intent oData)
            {
                try
                {   //https://support.brimeto.com/doc/esri-catalyst-documentation-hub/en/DevMobileModule/DSLicensing/GettingStarted/ConnectToCatalystFree.html
                    //https://support.tekla.com/esri-catalyst/subscribing-esri-catalyst-developers-section#esri-catalyst-subscribe-with-epos
                    this.hideProgress();
                    if(bSuccess)
                    {
                        // The account ID is saved first, because the username that is stored next
                        // is read back from the reader after setBrimetoID.
                        if(nRequestCode == 1 && oResultCode == Result.Ok && oData != null)
                        {
                            String szBrimetoID = oData.GetStringExtra("accountTID");
                            if(string.IsNullOrEmpty(szBrimetoID) == false)
                            {
                                App.get().getAppSettings().SaveBrimetoUserID(szBrimetoID);
                                BrimetoSensorReader.get().setBrimetoID(szBrimetoID);
                                App.get().getAppSettings().SaveBrimetoUsername(BrimetoSensorReader.get().getBrimetoUsername());

                                // The current UTC time, as a Unix timestamp, records when the
                                // login was refreshed.
                                long nNow = StrUtils.ToUnixTimestamp(DateTime.UtcNow);
                                App.get().getAppSettings().SaveBrimetoLoginRefreshTimestamp(nNow);

                                Toast.Show(App.r("txt_brimeto_id_load_success"));

                                if (BrimetoSensorReader.get().fetchBrimetoEPSGList() == false)
                                {
                                    Toast.Show(App.r("txt_brimeto_epsg_load_fail"));
                                }
                            }
                            else
                            {
                                Toast.Show(App.r("txt_brimeto_id_load_fail"));
                                string szCmd = "QuataToAPI.SettingsPane.resetGPSDevice();";
                                this.Main.EvaluateJavaScriptAsync(szCmd);
                            }
                        }
                    }
                    else if(!bSuccess && oResultCode == Result.Canceled) //!bSuccess should be resourceNotFound -- not installed
                    {
                        this.playSound("ERROR");
                        Toast.Show(App.r("txt_install_brimeto_mobile_manager"));
                        string szCmd = "QuataToAPI.SettingsPane.resetGPSDevice();";
                        this.Main.EvaluateJavaScriptAsync(szCmd);
                    }
                }
                catch(Exception oEx)
                {
                    App.e("WebSettingsViewRenderer.onLoadBrimetoIDComplete", oEx);
                }
            }

            /// <summary>
            /// Opens the system Bluetooth settings screen; the page is not told when the user
            /// returns.
            /// </summary>
            [JavascriptInterface, Export("onConfigBluetooth")]
            public void onConfigBluetooth()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        App.e("JSBridge.onConfigBluetooth", "open");
                        Intent intent = new Intent();
                        intent.SetAction(Android.Provider.Settings.ActionBluetoothSettings);
                        MainActivity.get().StartActivity(intent);
                    }
                    catch(Exception oEx) { App.e("JSBridge.onConfigBluetooth", oEx); }
                });
            }

            /// <summary>
            /// Page buttons are forwarded to the element on the main thread. Refresh runs a license
            /// check with true, while onPageLoaded and onUpdateSettings pass false.
            /// </summary>
            [JavascriptInterface, Export("onRefresh")]
            public void onRefresh()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        this.Main?.Element?.onLicenseCheck(true);
                    }
                    catch(Exception oEx) { App.e("JSBridge.onRefresh", oEx); }
                });
            }

            /// <summary>
            /// Renew, reload project and cancel each forward to one element method on the main
            /// thread; reload maps to onReboot.
            /// </summary>
            [JavascriptInterface, Export("onRenew")]
            public void onRenew()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        this.Main?.Element?.onLicenseRenew();
                    }
                    catch(Exception oEx) { App.e("JSBridge.onRenew", oEx); }
                });
            }

            [JavascriptInterface, Export("onReloadProject")]
            public void onReloadProject()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        this.Main?.Element?.onReboot();
                    }
                    catch(Exception oEx) { App.e("JSBridge.onReloadProject", oEx); }
                });
            }

            [JavascriptInterface, Export("onCancel")]
            public void onCancel()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        this.Main?.Element?.onCancel();
                    }
                    catch(Exception oEx) { App.e("JSBridge.onCancel", oEx); }
                });
            }

            /// <summary>
            /// Parses the profile, asks an NtripClient for its sources, and calls
            /// szCallback(profileJSON, '') with the profile's streams replaced by the source's. On
            /// failure it calls szCallback(null, errorText).
            /// </summary>
            [JavascriptInterface, Export("getNtripMountPoints")]
            public void getNtripMountPoints(string szProfile, string szCallback)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // The profile must parse to a JSON object. Anything else throws and is
                        // only logged, and the page then gets no callback.
                        JSONTokener oTokener = new JSONTokener(szProfile);
                        JSONObject oData = (JSONObject)oTokener.NextValue();
                        DiffProfile oProfile = DiffProfile.fromJSON(oData);
                        NtripClient oNtrip = new NtripClient();
                        // The handler receives either a source with its data streams, or null
                        // together with an error code.
                        oNtrip.startGetSources(oProfile, (oSource, nError) => {
                            if(oSource == null)
                            {
                                string szErr = "Unkown Error";
                                // Code 2 becomes "Network Error", 1 becomes "Access Denied", and
                                // any other code "Unkown Error".
                                if(nError == 2) { szErr = "Network Error"; }
                                else if(nError == 1) {
                                    szErr = "Access Denied"; }
                                
                                string szCmd = szCallback + "(null, '"+szErr+"');";
                                this.Main.EvaluateJavaScriptAsync(szCmd);
                            }
                            else
                            {
                                // The profile's stream list is cleared and refilled in the
                                // source's order, so streams that the source lacks are dropped.
                                oProfile.m_aDataStreams.Clear();
                                for(int nCnt = 0; nCnt < oSource.m_aDataStreams.Count; nCnt += 1) { oProfile.m_aDataStreams.Add(oSource.m_aDataStreams[nCnt]); }
                                JSONObject oResult = oProfile.toJSON();
                                string szCmd = szCallback + "(" + oResult.ToString() + ", '');";
                                this.Main.EvaluateJavaScriptAsync(szCmd);
                            }
                        });
                    }
                    catch(Exception oEx) { App.e("JSBridge.getNtripMountPoints", oEx); }
                });
            }

            

            /// <summary>
            /// Starts a connection for the profile with true as the second argument; DIP profiles
            /// use startDIP and all others use start. szCallback gets a text only when the handler
            /// reports a nonzero code, so a zero code sends nothing from here.
            /// </summary>
            [JavascriptInterface, Export("getNtripTestConnection")]
            public void getNtripTestConnection(string szProfile, string szCallback)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        JSONTokener oTokener = new JSONTokener(szProfile);
                        JSONObject oData = (JSONObject)oTokener.NextValue();
                        DiffProfile oProfile = DiffProfile.fromJSON(oData);
                        NtripClient oNtrip = new NtripClient();
                        if(oProfile.m_nType == DiffProfile.DIFF_TYPE_DIP)
                        {
                            oNtrip.startDIP(oProfile, true, (aData, szFormat, nError) => {
                                if(nError != 0)
                                {
                                    string szErr = "OK";
                                    // Codes 2 and 1 map as in getNtripMountPoints, and 4 means "No
                                    // Data" on the DIP path only. Other nonzero codes send "OK".
                                    if(nError == 2) { szErr = "Network Error"; }
                                    else if(nError == 1) {
                                        szErr = "Access Denied"; }
                                    else if(nError == 4) {
                                        szErr = "No Data"; }
                                    
                                    string szCmd = szCallback + "('"+szErr+"');";
                                    this.Main.EvaluateJavaScriptAsync(szCmd);
                                }
                            });
                        }
                        else
                        {
                            oNtrip.start(oProfile, true, (aData, szFormat, nError) => {
                                if(nError != 0)
                                {
                                    string szErr = "OK";
                                    if(nError == 2) { szErr = "Network Error"; }
                                    else if(nError == 1) { szErr = "Access Denied"; }
                                    string szCmd = szCallback + "('"+szErr+"');";
                                    this.Main.EvaluateJavaScriptAsync(szCmd);
                                }
                            });
                        }
                    }
                    catch(Exception oEx) { App.e("JSBridge.getNtripTestConnection", oEx); }
                });
            }

            /// <summary>
            /// Opens a FilePage filtered to .prj files. The page is kept in State so that
            /// browseFileSelect and browseFileCancel, called from the page script, can reach it. It
            /// is cleared in the result callback before browseEpsgFileComplete runs.
            /// </summary>
            [JavascriptInterface, Export("browseEpsgFile")]
            public void browseEpsgFile(string szCallback)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // Replaces any FilePage left in State, so select and cancel calls go to
                        // the newest browse.
                        this.State.m_oFilePage = new FilePage();
                        this.State.m_oFilePage.BrowseFile(new string[] { ".prj" }, (bOK, szFileName, szFilePath) => {
                            this.State.m_oFilePage = null;
                            this.browseEpsgFileComplete(szCallback, bOK, szFileName, szFilePath);
                        }, this.Main.EvaluateJavaScriptAsync);
                    }
                    catch(Exception oEx)
                    {
                        App.e("WebImageViewRenderer.browseEpsgFile", oEx);
                    }
                });
            }

            /// <summary>
            /// szDir arrives as text, and only "true" marks a directory. Nothing happens when no
            /// browse is active.
            /// </summary>
            [JavascriptInterface, Export("browseFileSelect")]
            public void browseFileSelect(string szFile, string szDir)
            {   //called from FilePage via JS on page
                try 
                {
                    this.State.m_oFilePage?.OnSelect(szFile, szDir == "true"); 
                }
                catch(Exception oEx)
                { 
                    App.e("WebSettingsViewRenderer.browseFileSelect", oEx);
                }
            }

            [JavascriptInterface, Export("browseFileCancel")]
            public void browseFileCancel()
            {   //called from FilePage via JS on page
                try
                {
                    this.State.m_oFilePage?.OnCancel();
                }
                catch(Exception oEx)
                {
                    App.e("WebSettingsViewRenderer.browseFileCancel", oEx);
                }
            }
            
            /// <summary>
            /// Calls szCallback(ok, name, text). On success, the name is the file name without
            /// extension and the text is the file content, both quoted with quoteStr; for example,
            /// "zone.prj" gives the name zone. Otherwise both are ''.
            /// </summary>
            public void browseEpsgFileComplete(string szCallback, bool bOK, string szFileName, string szFilePath)
            {
                try
                {
                    string aName = "''";
                    string aFile = "''";
                    if(bOK)
                    {
                        string aData = PointManVS.utils.FileUtils.FileToUTF8(szFilePath);
                        // A null or empty read shows a toast and reports false to the page.
                        if(aData == null || aData.Length == 0) { Toast.Show("Failed To Read File"); bOK = false; }
                        else 
                        { 
                            App.e("WebSettingsViewRenderer.browseEpsgFileComplete", szFileName);
                            App.e("WebSettingsViewRenderer.browseEpsgFileComplete", aData);
                            aFile = JSONTokener.quoteStr(aData);
                            aName = JSONTokener.quoteStr(Path.GetFileNameWithoutExtension(szFileName));
                        }
                    }

                    string aOK = (bOK) ? "true" : "false";
                    this.Main.EvaluateJavaScriptAsync(szCallback + "(" + aOK + ", " + aName + ", " + aFile + ");");
                }
                catch(Exception oEx)
                {
                    App.e("WebSettingsViewRenderer.browseEpsgFileComplete", oEx);
                }
            }

            /// <summary>
            /// Same flow as browseEpsgFile, but filtered to .csv files.
            /// </summary>
            [JavascriptInterface, Export("browseCsvFile")]
            public void browseCsvFile(string szCallback)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        this.State.m_oFilePage = new FilePage();
                        this.State.m_oFilePage.BrowseFile(new string[] { ".csv" }, (bOK, szFileName, szFilePath) => {
                            this.State.m_oFilePage = null;
                            this.browseCsvFileComplete(szCallback, bOK, szFileName, szFilePath);
                        }, this.Main.EvaluateJavaScriptAsync);
                    }
                    catch(Exception oEx)
                    {
                        App.e("WebImageViewRenderer.browseCsvFile", oEx);
                    }
                });
            }

            /// <summary>
            /// Mirrors browseEpsgFileComplete for CSV files, with the same callback arguments and
            /// the same handling of an empty read.
            /// </summary>
            public void browseCsvFileComplete(string szCallback, bool bOK, string szFileName, string szFilePath)
            {
                try
                {
                    string aName = "''";
                    string aFile = "''";
                    if(bOK)
                    {
                        string aData = PointManVS.utils.FileUtils.FileToUTF8(szFilePath);
                        if(aData == null || aData.Length == 0) { Toast.Show("Failed To Read File"); bOK = false; }
                        else 
                        { 
                            App.e("WebSettingsViewRenderer.browseCsvFileComplete", szFileName);
                            App.e("WebSettingsViewRenderer.browseCsvFileComplete", aData);
                            aFile = JSONTokener.quoteStr(aData);
                            aName = JSONTokener.quoteStr(Path.GetFileNameWithoutExtension(szFileName));
                        }
                    }

                    string aOK = (bOK) ? "true" : "false";
                    this.Main.EvaluateJavaScriptAsync(szCallback + "(" + aOK + ", " + aName + ", " + aFile + ");");
                }
                catch(Exception oEx)
                {
                    App.e("WebSettingsViewRenderer.browseCsvFileComplete", oEx);
                }
            }

            /// <summary>
            /// Returns "" if the version lookup throws.
            /// </summary>
            [JavascriptInterface, Export("getPMVersion")]
            public string getPMVersion()
            {
                string szVersion = "";
                try
                {
                    szVersion = App.GetAppVersion();
                }
                catch(Exception oEx)
                {
                    App.e("JSBridge.getPMVersion", oEx);
                }
                return szVersion;
            }

            /// <summary>
            /// The geoid download task is created and started on the main thread. Only its boolean
            /// result is passed on, through OnGeoidDownloadComplete.
            /// </summary>
            [JavascriptInterface, Export("downloadGeoid")]
            public void downloadGeoid(string szGeoidID, string szGeoidMapFileID)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // Only bResult is used from the completion callback; the task argument is
                        // not read.
                        SettingsPage.DownloadGeoidFileAsync oDlg = new SettingsPage.DownloadGeoidFileAsync(szGeoidID, szGeoidMapFileID, (oTask, bResult) =>
                        {
                            this.OnGeoidDownloadComplete(bResult);
                        });
                        oDlg.Execute();
                    }
                    catch(Exception oEx)
                    {
                        App.e("WebSettingsViewRenderer.downloadGeoid", oEx);
                    }
                });
            }

            /// <summary>
            /// Deletes the folder named by szGeoidID only if it resolves to an existing directory
            /// inside the top-level geoid directory, and returns whether it did.
            /// </summary>
            [JavascriptInterface, Export("removeGeoid")]
            public bool removeGeoid(string szGeoidID, string szProjectID)
            {
                
                bool bSuccess = false;
                try
                {
                    string szGeoidTop = AppData.getTopLevelGeoidDir();
                    // Without a top-level directory, the current directory "." serves as the base.
                    string szGeoidBase = System.IO.Path.GetFullPath(string.IsNullOrEmpty(szGeoidTop) ? "." : szGeoidTop);
                    string szGeoidDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(szGeoidBase, szGeoidID));
                    // The prefix ends with a separator, so a sibling such as "/g/geoid2" does not
                    // pass for base "/g/geoid". An ID of "" resolves to the base itself and ".."
                    // resolves above it, so neither deletes anything. Example: base "/g" with ID
                    // "../x" gives "/x", which fails the check.
                    string szGeoidPrefix = szGeoidBase.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) ? szGeoidBase : szGeoidBase + System.IO.Path.DirectorySeparatorChar;
                    if (szGeoidDir.StartsWith(szGeoidPrefix, StringComparison.Ordinal) && Directory.Exists(szGeoidDir))
                    {
                        PointManVS.utils.FileUtils.DeleteDir(szGeoidDir);
                        bSuccess = true;
                    }
                }
                catch(Exception oEx) { App.e("WebSettingsViewRenderer.removeGeoid", oEx); }
                return bSuccess;
            }

            /// <summary>
            /// Reports a finished geoid download to the page's GeoidDlg as true or false.
            /// </summary>
            public void OnGeoidDownloadComplete(bool bResult)
            {
                try
                {
                    string aOK = (bResult) ? "true" : "false";
                    string szCmd = "QuataToAPI.GeoidDlg.onGeoidDownloadComplete(" + aOK + ");";
                    this.Main.EvaluateJavaScriptAsync(szCmd);
                }
                catch(Exception oEx)
                {
                    App.e("WebSettingsViewRenderer.OnGeoidDownloadComplete", oEx);
                }
            }

            /// <summary>
            /// The element computes the calibration. If it throws, the input JSON is returned
            /// unchanged.
            /// </summary>
            [JavascriptInterface, Export("getSiteCalibration")]
            public string getSiteCalibration(string szFeatureJSON, string szEpsgWKT)
            {
                try
                {
                    szFeatureJSON = this.Main.Element.getSiteCalibration(szFeatureJSON, szEpsgWKT);
                }
                catch(Exception oEx)
                {
                    App.e("WebSettingsViewRenderer.getSiteCalibration", oEx);
                }
                return szFeatureJSON;
            }

            /// <summary>
            /// Passes the edited calibration JSON to the element; errors are only logged.
            /// </summary>
            [JavascriptInterface, Export("updateSiteCalibration")]
            public void updateSiteCalibration(string szFeatureJSON)
            {
                try
                {
                    this.Main.Element.updateSiteCalibration(szFeatureJSON);
                }
                catch(Exception oEx)
                {
                    App.e("WebSettingsViewRenderer.updateSiteCalibration", oEx);
                }
            }

            /// <summary>
            /// Starting and stopping GPS listening are forwarded to the element on the main thread.
            /// onUpdateFormGPS, bound to the element's OnUpdateFormGPS delegate, is the path that
            /// sends positions to the page.
            /// </summary>
            [JavascriptInterface, Export("onStartListenGPS")]
            public void onStartListenGPS()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.Main?.Element?.onStartListenGPS();
                });
            }

            [JavascriptInterface, Export("onStopListenGPS")]
            public void onStopListenGPS()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.Main?.Element?.onStopListenGPS();
                });
            }

            /// <summary>
            /// Called synchronously from the page. It returns the element's text, or null when the
            /// renderer has no element.
            /// </summary>
            [JavascriptInterface, Export("getGpsPoint")]
            public string getGpsPoint(string szIsLocate)
            {
                return this.Main?.Element?.getGpsPoint();
            }

            //IGpsListener
            public void onUpdateFormGPS( LocationEx oLocation, string szStatus )
            {   //tell the WebView to execute a function with this data
                // The status is quoted with quoteStr. The numbers use the invariant culture, so a
                // comma decimal separator cannot split the arguments.
                string szCmd = "QuataToAPI.FormFieldGPSDlg.onUpdateGPS("+Convert.ToString(oLocation.getGpsLatitude(), System.Globalization.CultureInfo.InvariantCulture)+", "+Convert.ToString(oLocation.getGpsLongitude(), System.Globalization.CultureInfo.InvariantCulture)+", "+Convert.ToString(oLocation.getAccuracy(), System.Globalization.CultureInfo.InvariantCulture)+", " + JSONTokener.quoteStr(szStatus) + ");";
                // Example: latitude 45.5, longitude -122.25 and accuracy 3 give onUpdateGPS(45.5,
                // -122.25, 3, quoted status).
                this.Main.EvaluateJavaScriptAsync(szCmd);
            }

            /// <summary>
            /// Bound to Element.OnToggleLocationServices; it calls MapTE.onZoomGps in the page with
            /// true or false.
            /// </summary>
            public void onToggleLocationServices(bool bStart)
            {
                try 
                { 
                    string aStart = (bStart) ? "true" : "false";
                    string szCmd = "MapTE.onZoomGps(" + aStart + ");";
                    this.Main.EvaluateJavaScriptAsync(szCmd);
                    
                }
                catch(Exception oEx) { App.e("WebSetttingsViewRenderer.OnToggleLocationServices", oEx); }
            }

            /// <summary>
            /// The text "undefined" is treated like an empty parameter name or value. In that case
            /// the event is logged without a parameter.
            /// </summary>
            [JavascriptInterface, Export("logAnalyticsEvent")]
            public void logAnalyticsEvent(string szEventID, string szParamName, string szParamValue)
            {
                try
                {
                    if(!string.IsNullOrEmpty(szParamName) && !string.IsNullOrEmpty(szParamValue) && szParamName != "undefined" && szParamValue != "undefined")
                    {
                        AnalyticsManager.get().logEvent(szEventID, szParamName, szParamValue);
                    }
                    else
                    {
                        AnalyticsManager.get().logEvent(szEventID);
                    }
                }
                catch (Exception oEx) { App.e("WebSettingsViewRenderer.logAnalyticsEvent", oEx); }
            }
            

        }



    }
}
