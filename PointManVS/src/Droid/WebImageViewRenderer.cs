/*
 * Shows a local HTML image, form or document viewer inside an Android WebView for a Xamarin.Forms
 * WebImageView, and links page script and native code in both directions. OnElementChanged either
 * reattaches a preserved WebImageStateRenderer (view, bridge, pool, project) or builds a new one.
 * It then wires the element's action callbacks to the nested JSBridge and loads the HTML file
 * once. Script calls the JSBridge methods exported under the name PointMan; most of them move to
 * the main thread and reply by building JavaScript text that EvaluateJavaScriptAsync runs in the
 * same view. Form setup is a chain of these round trips, and document files are rendered page by
 * page to JPEG by LoadPdfAsync on a background thread.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using PointManVS.ui;
using Android.Content;
using Android.Webkit;
using Android.OS;
using PointManVS.Droid.ui;
using PointManVS.utils;
using PointManVS.model;
using PointManVS.db;
using PointManVS.json;
using Android.Graphics;
using Path = System.IO.Path;
using RectF = PointManVS.utils.RectF;
using AsyncTask = PointManVS.utils.AsyncTask;

[assembly: ExportRenderer(typeof(PointManVS.ui.WebImageView), typeof(PointManVS.Droid.WebImageViewRenderer))]

namespace PointManVS.Droid
{

	/// <summary>
	/// The native control is a WebViewEx. Every long-lived object is kept in m_oState rather than
	/// in the renderer, so it can outlive this renderer when the element asks for its state to be
	/// preserved.
	/// </summary>
	public class WebImageViewRenderer : ViewRenderer<WebImageView, WebViewEx>
	{
        /// <summary>
        /// Starts as a fresh state object. It is replaced by the element's preserved state when one
        /// exists, and then this first instance is not used.
        /// </summary>
        private WebImageStateRenderer m_oState = new WebImageStateRenderer();

        public WebImageViewRenderer(Context o) : base(o)
		{
		}
        
        protected override void OnElementChanged( ElementChangedEventArgs<WebImageView> e )
        {
            try
            {
                base.OnElementChanged(e);

                // Handlers on an old element point at this renderer's bridge. Clearing them stops
                // the detached element from driving a view it no longer owns.
                if (e.OldElement !=  null)
                {
                    e.OldElement.OnSave = null;
                    e.OldElement.OnBurnMapPageComplete = null;
                    e.OldElement.OnPageResize = null;
                    e.OldElement.OnUpdateFormGPS = null;
                    e.OldElement.OnToolsButton = null;
                }

                // The native view is built or reattached only while no control is set yet; later
                // element changes keep the control that is already in place.
                if (base.Control == null )
                {
                    // A preserved state already holds a configured and loaded WebView. Its bridge
                    // is pointed at this renderer so script callbacks reach the live renderer and
                    // its element rather than the previous one.
                    if (Element.PreservedSettingsState != null)
                    {
                        m_oState = Element.PreservedSettingsState as  WebImageStateRenderer;

                        m_oState.m_oBridge.m_oWebViewRenderer = this;

                        // The preserved WebView becomes this renderer's control as it is, with its
                        // current page.
                        SetNativeControl(m_oState.m_oWebView);
                    }
                    else
                    {
                        // onInit takes in the page arguments, and the later m_oState.m_oArgs
                        // checks in this method depend on it having run first.
                        m_oState.onInit(Element.Args);

                        m_oState.m_szWorkspaceID = Element.Project.m_szWorkspaceID;

                        m_oState.m_oProject = Element.Project;

                        m_oState.m_oPool = new DedicatedThreadPool(new DedicatedThreadPoolSettings(3));

                        m_oState.m_oWebView = new WebViewEx(this.Context, "ImageA");

                        m_oState.m_oWebView.LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Views.ViewGroup.LayoutParams.MatchParent, Android.Views.ViewGroup.LayoutParams.MatchParent);

                        // The viewer page needs script and DOM storage. Zoom is turned off at the
                        // WebView level, and cache and history are cleared before anything is
                        // loaded into this new view.
                        m_oState.m_oWebView.Settings.JavaScriptEnabled = true;
                        m_oState.m_oWebView.Settings.DomStorageEnabled = true;
                        m_oState.m_oWebView.Settings.SetSupportZoom(false);
                        m_oState.m_oWebView.Settings.BuiltInZoomControls = false;
                        m_oState.m_oWebView.Settings.DisplayZoomControls = false;
                        m_oState.m_oWebView.ClearCache(true);
                        m_oState.m_oWebView.ClearHistory();

                        m_oState.m_oClient = new WebViewClientEx();
                        m_oState.m_oChrome = new WebChromeClientEx();

                        m_oState.m_oWebView.SetWebViewClient(m_oState.m_oClient);
                        m_oState.m_oWebView.SetWebChromeClient(m_oState.m_oChrome);

                        // The bridge is registered under the script name PointMan, so page script
                        // reaches every exported JSBridge method through that object.
                        m_oState.m_oBridge = new JSBridge(this);
                        m_oState.m_oWebView.AddJavascriptInterface(m_oState.m_oBridge, "PointMan");

                        SetNativeControl(m_oState.m_oWebView);
                    }

                    // These assignments come after both branches, so the bridge of a preserved
                    // state is wired to the new element in the same way as a freshly built bridge.
                    Element.OnSave = m_oState.m_oBridge.onSave;
                    Element.OnBurnMapPageComplete = m_oState.m_oBridge.onBurnMapPageComplete;
                    Element.OnPageResize = m_oState.m_oBridge.onPageResize;
                    Element.OnUpdateFormGPS = m_oState.m_oBridge.onUpdateFormGPS;
                    Element.OnToolsButton = m_oState.m_oBridge.onToolsButton;
                }

                // m_bInit guards the load. A preserved state already has its page loaded, so
                // reattaching it does not load the HTML again.
                if ((e.NewElement != null) && ( ! m_oState.m_bInit ))
                {
                    string szTopCacheDir = AppData.get().getTopCacheDir();
                    string szHtmlFile = e.NewElement.Args.m_szHtmlFile;

                    // Forms are built from the given file. BuildFile writes viewer0.html into the
                    // top cache directory, and the path it returns replaces the original file name
                    // as the page to load.
                    if (m_oState.m_oArgs.m_bIsForm)
                    {
                        string szDstFile = Path.Combine(szTopCacheDir, "viewer0.html");
                        szHtmlFile = e.NewElement.BuildFile(szHtmlFile, szDstFile);
                    }

                    // Create Compass Bmp
                    if (m_oState.m_oArgs.m_szCompass != null && m_oState.m_oArgs.m_szCompass.Length > 0)
                    {
                        // The compass image always goes to compass.png in the same cache
                        // directory, and FileMode.Create in BuildCompassFile overwrites any
                        // earlier one.
                        string szCompassFile = Path.Combine(szTopCacheDir, "compass.png");

                        BuildCompassFile(szCompassFile, m_oState.m_oArgs.m_szCompass);
                    }

                    Control.LoadUrl("file://" + szHtmlFile);

                    m_oState.m_bInit = true;
                    m_oState.m_szWorkspaceID = Element.Project.m_szWorkspaceID;

                    // When PreserveState is set, the element keeps this state object, and
                    // m_bPreserved tells Dispose to leave the WebView and the rest of the state
                    // alive for the next renderer.
                    if (Element.PreserveState)
                    {
                        m_oState.m_bPreserved = true;
                        Element.PreservedSettingsState = m_oState;
                    }
                }
            }
            catch (System.Exception err)
            {
                // Any failure is logged and swallowed, and the renderer keeps whatever part of the
                // state was built before the exception.
                App.e("WebImageViewRenderer.OnElementChanged", err);
            }
        }

        protected override void Dispose(bool bDisposing)
        {
            try
            {
                // A preserved state must outlive this renderer. A fresh, empty WebViewEx is
                // therefore made the native control first, so the preserved view is no longer this
                // renderer's Control when base.Dispose runs.
                if ( m_oState.m_bPreserved )
                {
                    SetNativeControl(new WebViewEx(Context, "ImageB"));
                }
                else
                {
                    // Without preservation the state owns its view and helpers and releases them
                    // itself.
                    m_oState.Dispose();
                }

                base.Dispose(bDisposing);
            }
            catch (System.Exception e)
            {
                App.e("WebImageViewRenderer.Dispose", e);
            }
        }
        
        /// <summary>
        /// Java object handed to the WebView. Methods marked JavascriptInterface and Export can be
        /// called from page script, which Android runs off the UI thread; that is why so many of
        /// them post their work with BeginInvokeOnMainThread. The public methods without those
        /// attributes are the element-facing actions wired in OnElementChanged.
        /// </summary>
        public class JSBridge : Java.Lang.Object
        {
            /// <summary>
            /// Public so that OnElementChanged can point a preserved state's bridge at a new
            /// renderer.
            /// </summary>
            public WebImageViewRenderer m_oWebViewRenderer;

            public JSBridge(WebImageViewRenderer oRenderer)
            {
                m_oWebViewRenderer = oRenderer;
            }

            public WebImageViewRenderer Main
            {
                get { return m_oWebViewRenderer; }
            }

            /// <summary>
            /// State, Project and Pool read through the renderer with null-conditional access. They
            /// give null when the renderer or its state is missing instead of throwing.
            /// </summary>
            public WebImageStateRenderer State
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

            
            /// <summary>
            /// Runs from the element's OnSave action. The save itself is carried out by the toolbar
            /// dialog in page script.
            /// </summary>
            public void onSave()
            {
                try
                {
                    string szJS = "QuataToAPI.FormToolbarDlg.onSave();";

                    Main.EvaluateJavaScriptAsync(szJS);
                }
                catch (System.Exception err)
                {
                    App.e("WebImageViewRenderer.onSave", err);
                }
            }

            /// <summary>
            /// For forms, the JdfForm is created from the state's data file before PM_Init is sent,
            /// so the later steps of the setup can use State.m_oJdfForm.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("onLoad")]
            public void onLoad()
            {
                try
                {
                    if (State.m_bIsForm)
                    {
                        State.m_oJdfForm = new JdfForm(State.m_szDataFile);
                    }

                    // PM_Init receives the negation of m_bEditMode: "false" when edit mode is set
                    // and "true" when it is not. The same mapping feeds the first argument of
                    // FormToolbarDlg.show in onInitComplete.
                    string szEditMode = Main.Element.Args.m_bEditMode ? "false" : "true";

                    string szJS = "PM_Init(" + szEditMode + ");";

                    Main.EvaluateJavaScriptAsync(szJS);
                }
                catch (System.Exception err)
                {
                    App.e("WebImageViewRenderer.onLoad", err);
                }
            }

            /// <summary>
            /// This method reads Element and runs script, so its work is posted to the main thread
            /// and the bridge call itself returns at once.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("onInitComplete")]
            public void onInitComplete()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // Must Call on Main Thread!

                        ImagePageArgs oArgs = Main.Element.Args;

                        string szEditMode = oArgs.m_bEditMode ? "false" : "true";
                        string szNewAlwaysSave = oArgs.m_bImageIsNewAlwaysSave ? "true" : "false";
                        // Has-compass is true only for a non-empty m_szCompass, which is the same
                        // test OnElementChanged uses before writing compass.png.
                        string szHasCompass = (oArgs.m_szCompass != null && oArgs.m_szCompass.Length > 0) ? "true" : "false";
                        string szIsForm = oArgs.m_bIsForm ? "true" : "false";
                        string szIsDoc = oArgs.m_bIsDoc ? "true" : "false";
                        string szDrawStylesJson = Main.Element.getDrawStyles().ToString();
                        string szMetaJson = Main.Element.getMetaData().ToString();

                        App.e("WebImageViewRenderer.onInitComplete", "Meta: " + szMetaJson);

                        // Builds one call with seven arguments. The booleans are bare JavaScript
                        // literals, and the two JSON texts are spliced in unquoted as object
                        // literals, so their ToString output must be valid JSON.
                        string szJS = "QuataToAPI.FormToolbarDlg.show(" + szEditMode + ", " + szNewAlwaysSave + ", " + szDrawStylesJson + ", " + szHasCompass + ", " + szMetaJson
                            + ", " + szIsForm + ", " + szIsDoc + ");";

                        Main.EvaluateJavaScriptAsync(szJS);

                        // State filled by onInit completion
                        // setup Form Data
                        if (State.m_bIsForm)
                        {
                            // Forms continue with the field and annotation setup, and documents
                            // start page rendering instead. Any other kind of image gets neither.
                            onSetupJdfData();
                        }
                        else if (State.m_bIsDoc)
                        {
                            // Start Async to write Document to JSON Images and then parse into JSON
                            State.m_oLoadPdf = new LoadPdfAsync(State, (szRunJS) =>
                            {
                                // Each PM_AddPage call produced by the task goes through the
                                // renderer. Main may be null by then, and the null-conditional
                                // then drops the script instead of throwing.
                                Main?.EvaluateJavaScriptAsync(szRunJS);
                            }, (oTask, bResult) =>
                            {
                                // The reference is cleared when the task reports completion,
                                // whatever the result.
                                State.m_oLoadPdf = null;
                            });

                            // Execute returns before rendering ends, so pages reach the viewer one
                            // at a time.
                            State.m_oLoadPdf.Execute();
                        }
                    }
                    catch (System.Exception err)
                    {
                        App.e("WebImageViewRenderer.onInitComplete", err);
                    }
                });

                // hideProgress makes its own main-thread hop, so it can be called here, outside
                // the posted block.
                hideProgress();
            }

            /// <summary>
            /// Page script reports a form save here. The four strings are passed unchanged,
            /// together with the current state, to the element's onFormSave on the main thread.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("onFormSaveComplete")]
            public void onFormSaveComplete(string szOK, string szFormData, string szAnnotationsJson, string szNote)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Main?.Element?.onFormSave(State, szOK, szFormData, szAnnotationsJson, szNote);
                });
            }

            /// <summary>
            /// Relays a sketch request to the element along with the state's temp directory. If
            /// State is null at that point, null is passed instead.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("onNewFormSketch")]
            public void onNewFormSketch(string szCallback, string szAnnID, string szFieldID, double dWidth, double dHeight, string szMapType)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Main?.Element?.onNewFormSketch(szCallback, szAnnID, szFieldID, dWidth, dHeight, szMapType, State?.m_oTempDir);
                });
            }
			

            /// <summary>
            /// Notices that a page-side dialog has opened are relayed to the element on the main
            /// thread; onCloseDlg does the same for closing.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("onOpenDlg")]
            public void onOpenDlg()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Main?.Element?.onOpenDlg();
                });
            }

            [Android.Webkit.JavascriptInterface, Java.Interop.Export("onCloseDlg")]
            public void onCloseDlg()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Main?.Element?.onCloseDlg();
                });
            }

            /// <summary>
            /// Only two string IDs are looked up through App.r. Any other ID, or a failed lookup,
            /// yields an empty string.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("getText")]
            public string getText(string szID)
            {
                string szRtn = "";

                try
                {
                    if ("txt_valid_line_2_points" == szID)
                    {
                        szRtn = App.r(szID);
                    }
                    else if ( "txt_valid_poly_3_points" == szID)
                    {
                        szRtn = App.r(szID);
                    }
                }
                catch (System.Exception err)
                {
                    App.e("JSBridge.getText", err);
                }

                return szRtn;
            }
			
            /// <summary>
            /// Toasts must be shown on the main thread, while bridge calls arrive on a script
            /// thread.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("showToast")]
            public void showToast(string szText)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // Must be called on Main Thread!!!
                        Toast.Show(szText);
                    }
                    catch (System.Exception err)
                    {
                        App.e("JSBridge.showToast", err);
                    }
                });
            }
			
            /// <summary>
            /// Works like the single-argument version but passes the offset through to Toast.Show.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("showToast")]
            public void showToast(string szText, int nOffset)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        Toast.Show(szText, nOffset);
                    }
                    catch (System.Exception err)
                    {
                         App.e("JSBridge.showToast", err);
                    }
                });
            }

            /// <summary>
            /// Any dialog already showing is hidden before a new one is made, so State.m_oProgDlg
            /// tracks at most one dialog.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("showProgress")]
            public void showProgress(string szText)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (State.m_oProgDlg != null)
                        {
                            State.m_oProgDlg.Hide();
                            State.m_oProgDlg = null;
                        }

                        State.m_oProgDlg = new ProgressDlg();
                        State.m_oProgDlg.Show(szText);
                    }
                    catch (System.Exception err)
                    {
                        App.e("JSBridge.showProgress", err);
                    }
                });
            }

            /// <summary>
            /// Does nothing when no dialog is tracked. onInitComplete calls it unconditionally, so
            /// it can run when no progress was shown.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("hideProgress")]
            public void hideProgress()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (State.m_oProgDlg != null)
                        {
                            State.m_oProgDlg.Hide();
                            State.m_oProgDlg = null;
                        }
                    }
                    catch (System.Exception err)
                    {
                        App.e("JSBridge.hideProgress", err);
                    }
                });
            }

            /// <summary>
            /// Identifiers are made on the native side, so page script and native code share one
            /// source of IDs; getNextAnnID does the same for annotation IDs.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("generateUUID")]
            public string generateUUID()
            {
                return UidUtils.globalUid();
            }

            [Android.Webkit.JavascriptInterface, Java.Interop.Export("getNextAnnID")]
            public string getNextAnnID()
            {
                return Annotation.getNextID();
            }

            /// <summary>
            /// Script log lines go to the app log under the tag weblog.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("log")]
            public void log(string szData)
            {
                App.e("weblog", szData);
            }

            /// <summary>
            /// Always false on this platform.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("isIOS")]
            public bool isIOS()
            {
                return false;
            }

            /// <summary>
            /// Formats a value for display using the app's unit-of-measure setting. On any
            /// exception the raw szValue is returned unchanged.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("getDisplayUoMTxt")]
            public string getDisplayUoMTxt(string szField, string szValue)
            {
                string szRtn = szValue;

                try
                {
                    szRtn = PlaceMarkData.getDisplayUoMTxt(App.get().getAppSettings().m_nUnitOfMeasure, szField, szValue);
                }
                catch (System.Exception err)
                {
                    App.e("JSBridge.getDisplayUoMTxt", err);
                }

                return szRtn;
            }

            /// <summary>
            /// Opens the GPS field dialog in page script for GPS-typed fields, using the field
            /// description in szJSON. Fields with no subtype, or with another subtype, cause no
            /// call.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("onSelectField")]
            public void onSelectField(string szJSON, string szValue)
            {
                // BeginInvoke
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        JSONTokener oJson = new JSONTokener(szJSON);
                        JSONObject oFieldInfo = (JSONObject)oJson.NextValue();

                        if (oFieldInfo != null)
                        {
                            string szSubType = oFieldInfo.GetString("subtype");
                            if (szSubType != null && szSubType.Length > 0)
                            {
                                // A gpslatlong field stores both coordinates in one field, so the
                                // dialog gets that field's ID followed by two nulls.
                                if (szSubType.Equals("gpslatlong"))
                                {
                                    string szFieldID = oFieldInfo.GetString("id");

                                    string szJS = "QuataToAPI.FormFieldGPSDlg.show(" + JSONTokener.quoteStr(szFieldID) + ", null, null);";

                                    Main.EvaluateJavaScriptAsync(szJS);

                                }
                                else if (szSubType.Equals("gpslat") || szSubType.Equals("gpslong"))
                                {
                                    // Separate latitude and longitude fields name each other
                                    // through latfieldid and longfieldid. The dialog opens only
                                    // when both IDs are present, with null in the first argument.
                                    string szFieldIDLat = oFieldInfo.GetString("latfieldid");
                                    string szFieldIDLong = oFieldInfo.GetString("longfieldid");

                                    if (szFieldIDLat != null && szFieldIDLong != null)
                                    {
                                        string szJS = "QuataToAPI.FormFieldGPSDlg.show(null, " + JSONTokener.quoteStr(szFieldIDLat) + ", " + JSONTokener.quoteStr(szFieldIDLong) + ");";

                                        Main.EvaluateJavaScriptAsync(szJS);
                                    }
                                }
                            }

                        }
                    }
                    catch (System.Exception err)
                    {
                        App.e("WebImageViewRenderer.onSelectField", err);
                    }
                });
            }

            [Android.Webkit.JavascriptInterface, Java.Interop.Export("onStartListenGPS")]
            public void onStartListenGPS()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Main?.Element?.onStartListenGPS();
                });
            }

            [Android.Webkit.JavascriptInterface, Java.Interop.Export("onStopListenGPS")]
            public void onStopListenGPS()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Main?.Element?.onStopListenGPS();
                });
            }

            /// <summary>
            /// Stores both coordinates as one value in a one-element array. For example, lat "51.5"
            /// and lon "-0.1" give PM_SetFieldValue with the quoted field ID and ["51.5,-0.1"].
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("onGPSSelectedSingle")]
            public void onGPSSelectedSingle(string szFieldID, string szLat, string szLon)
            {
                try
                {
                    JSONArray oList = new JSONArray();
                    oList.Put(szLat + "," + szLon);

                    string szJS = "PM_SetFieldValue(" + JSONTokener.quoteStr(szFieldID) + ", " + oList.ToString() + ");";

                    Main.EvaluateJavaScriptAsync(szJS);
                }
                catch (System.Exception err)
                {
                    App.e("WebImageViewRenderer.onGPSSelectedSingle", err);
                }
            }

            /// <summary>
            /// Sets the two fields with two separate PM_SetFieldValue calls, each taking a
            /// one-element array. For example, lat "51.5" goes to the latitude field as ["51.5"].
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("onGPSSelectedMultiple")]
            public void onGPSSelectedMultiple(string szLatFieldID, string szLongFieldID, string szLat, string szLon)
            {
                try
                {
                    JSONArray oListLat = new JSONArray();
                    JSONArray oListLon = new JSONArray();

                    oListLat.Put(szLat);
                    oListLon.Put(szLon);

                    string szJSLat = "PM_SetFieldValue(" + JSONTokener.quoteStr(szLatFieldID) + ", " + oListLat.ToString() + ");";
                    string szJSLon = "PM_SetFieldValue(" + JSONTokener.quoteStr(szLongFieldID) + ", " + oListLon.ToString() + ");";

                    Main.EvaluateJavaScriptAsync(szJSLat);
                    Main.EvaluateJavaScriptAsync(szJSLon);
                }
                catch (System.Exception err)
                {
                    App.e("WebImageViewRenderer.onGPSSelectedMultiple", err);
                }

            }

            // Forms Activity Implementation!
            public void onUpdateFormGPS(LocationEx oLocation)
            {
                // Invariant culture keeps a dot as the decimal separator whatever the device
                // locale. A latitude of 51.5 is therefore written 51.5 and not 51,5, which script
                // would read as two arguments.
                string szJS = "QuataToAPI.FormFieldGPSDlg.onUpdateGPS(" + Convert.ToString(oLocation.getGpsLatitude(), System.Globalization.CultureInfo.InvariantCulture) + ", " + Convert.ToString(oLocation.getGpsLongitude(), System.Globalization.CultureInfo.InvariantCulture) + ", " + Convert.ToString(oLocation.getAccuracy(), System.Globalization.CultureInfo.InvariantCulture)    + ");";

                Main.EvaluateJavaScriptAsync(szJS);
            }

            /// <summary>
            /// Returns the text "true" or "false", not a bool, following the AppData flag.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("isAWS")]
            public string isAWS()
            {
                if (!AppData.get().isAWS())
                {
                    return "false";
                }
                else
                {
                    return "true";
                }
            }

            /// <summary>
            /// Only the exact text "true" enables the button. Anything else, including "True" or
            /// null, disables it.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("onEnableToolsButton")]
            public void onEnableToolsButton(string szEnable)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        Main.Element.EnableToolsButton.Invoke((szEnable == "true") );
                    }
                    catch (System.Exception err)
                    {
                        App.e("WebImageViewRenderer.onEnableToolsButton", err);
                    }
                });
            }

            /// <summary>
            /// Relays the element's tools button press to the page toolbar.
            /// </summary>
            public void onToolsButton()
            {
                string szJS = "QuataToAPI.FormToolbarDlg.onToolsButton();";

                Main.EvaluateJavaScriptAsync(szJS);
            }



            // Callback made once JS is ready to read and write Jdf Form!
            protected void onSetupJdfData()
            {
                try
                {
                    // Pre-data is applied only to a new file. For an existing file, the field
                    // values come from the saved form in onSetupJdfDataNext.
                    if (State.m_bIsNewFile)
                    {
                        // EvaluateJavaScript to Create default field data!
                        // pre fill Field Data with PreData

                        string szPreData = State.m_oArgs.m_szFormPreData;

                        if (szPreData != null && szPreData.Length > 0)
                        {
                            App.e("WebImageViewRenderer.onSetupJdfData.PreData", szPreData);

                            // szPreData is spliced in unquoted, so it must already be a JavaScript
                            // expression such as a JSON object.
                            Main.EvaluateJavaScriptAsync("PdfJS.setPdfImport(" + szPreData + ");");
                        }
                    }

                    // Make Callback to Android with
                    // Pages[]
                    // Fields[]
                    Main.EvaluateJavaScriptAsync("PM_GetFileLists( );");
                }
                catch (System.Exception err)
                {
                    App.e("WebImageViewRenderer.onSetupJdfData", err);
                }
            }

            /// <summary>
            /// Receives two JSON arrays: pages as [width, height] pairs, and fields as objects with
            /// name, type and value. The work runs on the main thread.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("onGetFileLists")]
            public void onGetFileLists(string szPagesJson, string szFieldJson)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Called on Main Thread

                    try
                    {
                        // Cleared first so that a repeated call does not append a second set of
                        // page sizes.
                        State.m_oNativePageLocs.Clear();

                        JSONTokener oTok = new JSONTokener(szPagesJson);
                        JSONArray oList = (JSONArray)oTok.NextValue();

                        // Each page size is kept twice: multiplied by 0.75 for the rectangles
                        // given to BuildNew, and unscaled in m_oNativePageLocs. For a page [800,
                        // 1000], oJSLocs gets 600 x 750 and m_oNativePageLocs gets 800 x 1000.
                        float fScaleDownFactor = 0.75f;

                        List<RectF> oJSLocs = new List<RectF>();

                        for ( int i = 0; i < oList.Length(); i++)
                        {
                            RectF oRect = new RectF();
                            RectF oRect2 = new RectF();
                            JSONArray oPage = oList.GetJSONArray(i);

                            oRect.Left = 0;
                            oRect.Top = 0;
                            oRect.Right = (float)JsonUtils.getDouble(oPage, 0) * fScaleDownFactor;
                            oRect.Bottom = (float)JsonUtils.getDouble(oPage, 1) * fScaleDownFactor; 

                            oJSLocs.Add(oRect);

                            // Keep Native Page Locs
                            // Need to return these to WebView once it has loaded!
                            oRect2.Left = 0;
                            oRect2.Top = 0;
                            oRect2.Right = (float)JsonUtils.getDouble(oPage, 0); 
                            oRect2.Bottom = (float)JsonUtils.getDouble(oPage, 1); 

                            State.m_oNativePageLocs.Add(oRect2);

                            App.e("WebImageViewRenderer.onGetNewFileFieldList", "Page: " + oRect.Right + ", " + oRect.Bottom + " | " + oRect2.Right + ", " + oRect2.Bottom);
                        }

                        // Build Fields
                        JSONTokener oTok2 = new JSONTokener(szFieldJson);
                        JSONArray oList2 = (JSONArray)oTok2.NextValue();
                        ListHash<JdfFormField> oJdfFieldList = new ListHash<JdfFormField>();

                        for (int i=0; i < oList2.Length(); i++)
                        {
                            JdfFormField oField = new JdfFormField();
                            JSONObject oObj = oList2.GetJSONObject(i);

                            // Each field is keyed in the ListHash by its name, which also becomes
                            // JdfFormField.m_szID.
                            oField.m_szID = JsonUtils.getString(oObj, "name");
                            oField.m_szType = JsonUtils.getString(oObj, "type");
                            oField.m_szValue = JsonUtils.getString(oObj, "value");

                            App.e("WebImageViewRenderer.onGetFileLists", "Field: " + oField.m_szID + ", " + oField.m_szType + " " + oField.m_szValue);

                            oJdfFieldList.put(oField.m_szID, oField);
                        }


                        // Build Files
                        if (State.m_bIsNewFile)
                        {
                            // A new form needs a file ID and a master form ID. They come from the
                            // file list entry at m_nFileIndex when that index is 0 or more, and
                            // otherwise from the "File ID" and "MasterFormID" properties of the
                            // data.
                            string szFileID;
                            string szMasterFormID;

                            if (State.m_oArgs.m_nFileIndex >= 0)
                            {
                                // From Form Select opened!
                                PlaceMarkFile oFile = State.m_oArgs.m_oData.m_oFileList.get(State.m_oArgs.m_nFileIndex);

                                szFileID = oFile.m_szFileID;
                                szMasterFormID = oFile.m_szMasterFormID;
                            }
                            else
                            {
                                // From Map User Added Field Opened!
                                szFileID = State.m_oArgs.m_oData.getProperty("File ID");
                                szMasterFormID = State.m_oArgs.m_oData.getProperty("MasterFormID");
                            }

                            // BuildNew receives the scaled page rectangles, not the native ones.
                            State.m_oJdfForm.BuildNew(szFileID, szMasterFormID, oJSLocs, oJdfFieldList);
                        }

                        // Runs for new and existing files alike; the split between them happens
                        // inside onSetupJdfDataNext.
                        onSetupJdfDataNext();
                    }
                    catch (System.Exception err)
                    {
                        App.e("WebImageViewRenderer.onGetFileLists", err);
                    }
                });
            }

            /// <summary>
            /// For an existing file, loads the saved form from the temp directory and sends its
            /// field values and annotations to the page in one PM_InitFormData call. New files go
            /// straight to enabling change events.
            /// </summary>
            protected void onSetupJdfDataNext()
            {
                try
                {
                    if (!State.m_bIsNewFile)
                    {
         
                        // Convert all Annotatins to Page Space  PointsList using State.m_oNativePageLocs;

                        State.m_oJdfForm.Load(State.m_oTempDir);

                        // ParGen Field Data
                        //[ [Field, Value]... ]

                        ListHash<JdfFormField> oFieldList = State.m_oJdfForm.getFields();

                        // Field data becomes an array of [id, value] pairs in ListHash order, for
                        // example [["Site","North"],["Count","3"]].
                        JSONArray oFieldList2 = new JSONArray();
                        for (int i=0; i < oFieldList.size(); i++)
                        {
                            string j = oFieldList.getKey(i);
                            string k = oFieldList.get(i).m_szValue;

                            JSONArray oField = new JSONArray();

                            oField.Put(j);      
                            oField.Put( k );

                            oFieldList2.Put(oField);
                        }

                        string szFieldDataJson = oFieldList2.ToString();

                        // ANNOTAIONS
                        JSONArray oPageList = GeoWriter.GetMetaAnotData(State.m_oJdfForm.getAnnotations(State.m_oNativePageLocs, -1), true);

                        // Annotations are fetched against the unscaled native page locations, with
                        // -1 as the second argument. A null result from GetMetaAnotData becomes an
                        // empty array.
                        string szAnnDataJson = (oPageList != null) ? oPageList.ToString() : "[]";


                        string szTempDir = "file://" + State.m_oTempDir;

                        if (!szTempDir.EndsWith("/"))
                        {
                            szTempDir += "/";
                        }
                    

                        // The directory is wrapped in single quotes, while the two JSON texts are
                        // inserted raw as literals.
                        string szJS = "PM_InitFormData(" + szFieldDataJson + ", " + szAnnDataJson + ", '" + szTempDir + "');";

                        Main.EvaluateJavaScriptAsync(szJS);
                    }

                    

                    // Queued after any PM_InitFormData call, so the saved values are sent to the
                    // page before change events are switched on.
                    Main.EvaluateJavaScriptAsync("PM_InitFormChangeEvents( );");
                }
                catch (System.Exception err)
                {
                    App.e("WebImageViewRenderer.onSetupJdfDataNext", err);
                }
            }
		
            /// <summary>
            /// Handles the element's sketch result. It copies the result's data file into the temp
            /// directory as the annotation ID plus .jpg, then calls the script function named in
            /// the arguments with the success flag, both IDs and the local file URL.
            /// </summary>
            public void onBurnMapPageComplete(BurnMapPageResult oResult)
            {
                try
                {
                    // Copy Data File to Local Dir

                    BurnMapPageArgs oArgs = oResult.Data;
                    // Success needs both an OK page result and m_bWasSaved, so an OK page that did
                    // not save reports false.
                    string szOK = (oResult.Result == BasePageResult.PageResult.OK && oArgs.m_bWasSaved) ? "true" : "false";
                    string szAnnID = oArgs.m_szAnnID;
                    string szRemoteFileName = szAnnID + ".jpg";

                    // Copy to Local Cache
                    string szLocalFile = Path.Combine( State.m_oTempDir, szRemoteFileName);
                    // A file with this annotation ID that was already copied is overwritten, so a
                    // redone sketch replaces the earlier image.
                    File.Copy(oArgs.m_szDataFile, szLocalFile, true);

                    string szUri2 = "file://" + szLocalFile;
                    // m_szCallback names a script function and is inserted as code. Only the URI
                    // goes through quoteStr, while the two IDs are wrapped in single quotes.
                    string szJS = oArgs.m_szCallback + "(" + szOK + ", '" + szAnnID + "', '" + oArgs.m_szFieldID + "', " + JSONTokener.quoteStr(szUri2) + ");";

                    Main.EvaluateJavaScriptAsync(szJS);

                }
                catch (System.Exception err)
                {
                    App.e("WebImageViewRenderer.onBurnMapPageComplete", err);
                }
            }

            public void onPageResize()
            {
            }

            /// <summary>
            /// Opens the photo page with the annotation ID plus .jpg in the temp directory as its
            /// target, passing the size as floats. When the page finishes, its reference is cleared
            /// and the result is sent back to script through takeFormPhotoComplete.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("takeFormPhoto")]
            public void takeFormPhoto(string szCallback, string szAnnID, string szFieldID, double dWidth, double dHeight)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        string szUID = UidUtils.localUid();

                        string szRemoteFileName = szAnnID + ".jpg";
                        string szLocalFile = Path.Combine(State.m_oTempDir, szRemoteFileName);

                        State.m_oPhotoPage = new PhotoPage();
                        State.m_oPhotoPage.TakeFormPhoto(szLocalFile, (float)dWidth, (float)dHeight, (bOK, dCompass, oLocation) =>
                        {
                            State.m_oPhotoPage = null;

                            takeFormPhotoComplete(szCallback, szAnnID, bOK, szFieldID, szLocalFile);
                        });
                    }
                    catch (System.Exception err)
                    {
                        App.e("WebImageViewRenderer.takeFormPhoto", err);
                    }
                });
            }

            /// <summary>
            /// Calls the named script function with the success flag, both IDs and the file URL;
            /// the IDs and the URL are each wrapped in single quotes.
            /// </summary>
            public void takeFormPhotoComplete(string szCallback, string szAnnID, bool bOK, string szFieldID, string szFile)
            {
                try
                {
                    string szOK = bOK ? "true" : "false";
                    string szLocalFile = "file://" + szFile;         

                    string szJS = szCallback + "(" + szOK + ", '" + szAnnID + "', '" + szFieldID + "', '" + szLocalFile + "');";

                    Main.EvaluateJavaScriptAsync(szJS);
                }
                catch (System.Exception err)
                {
                    App.e("WebImageViewRenderer.takeFormPhotoComplete", err);
                }
            }

            /// <summary>
            /// Offers only .jpg files. Main.EvaluateJavaScriptAsync is handed to the file page as
            /// its way to run script in this WebView.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("browseFormPhoto")]
            public void browseFormPhoto(string szCallback, string szAnnID, string szFieldID, double dWidth, double dHeight)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        State.m_oFilePage = new FilePage();
                        State.m_oFilePage.BrowseFile(new string[] { ".jpg" }, (bOK, szFileName, szFilePath) =>
                        {
                            State.m_oFilePage = null;

                            browseFormPhotoComplete(szCallback, szAnnID, bOK, szFieldID, szFilePath, dWidth, dHeight);
                        }, Main.EvaluateJavaScriptAsync);
                    }
                    catch (System.Exception err)
                    {
                        App.e("WebImageViewRenderer.browseFormPhoto", err);
                    }
                });
            }

            // File Dialog Processing
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("browseFileSelect")]
            public void browseFileSelect(string szFile, string szDir )
            {
                // Forwarded to the active file page, if there is one. szDir arrives as text, and
                // only "true" marks the selection as a directory.
                try
                {
                    State.m_oFilePage?.OnSelect(szFile, (szDir == "true") ? true : false);
                }
                catch (System.Exception err)
                {
                    App.e("JSBridge.browseFileSelect", err);
                }
            }
            /// <summary>
            /// Ignored when no file page is active, because of the null-conditional call.
            /// </summary>
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("browseFileCancel")]
            public void browseFileCancel()
            {
                try
                {
                    State.m_oFilePage?.OnCancel();
                }
                catch (System.Exception err)
                {
                    App.e("JSBridge.browseFileCancel", err);
                }
            }

			
			/// <summary>
			/// The chosen file is cropped and copied into the temp directory as the annotation ID
			/// plus .jpg at the requested width and height. The script callback then receives the
			/// URL of that local copy, not the original path.
			/// </summary>
			public void browseFormPhotoComplete(string szCallback, string szAnnID, bool bOK, string szFieldID, string szFile, double dWidth, double dHeight)
			{
                try
                {
                    // Copy Data File to Local Dir

                    string szUID = UidUtils.localUid();

                    // Copy to Local Cache
                    string szRemoteFileName = szAnnID + ".jpg";
                    string szLocalFile = Path.Combine(State.m_oTempDir, szRemoteFileName);
                    FilePage.CropCopyImageFile(szFile, szLocalFile, dWidth, dHeight);


                    string szOK = bOK ? "true" : "false";
                    string szLocalFile2 = "file://" + szLocalFile;

                    string szJS = szCallback + "(" + szOK + ", '" + szAnnID + "', '" + szFieldID + "', '" + szLocalFile2 + "');";

                    Main.EvaluateJavaScriptAsync(szJS);
                }
                catch (System.Exception err)
                {
                    App.e("WebImageViewRenderer.browseFormPhotoComplete", err);
                }
			}



            // Catch Keyboard 
            // szKeyboardFieldID
            // szKeyboardFieldType
            // szKeyboardFieldSubType
            // szKeyboardFieldDecPlaces
            [Android.Webkit.JavascriptInterface, Java.Interop.Export("onKeyboardFocus")]
            public void onKeyboardFocus(string szField, string szType, string szSubType, string szDecimalPlaces)
            {
                // Stores the focused field's details on the WebViewEx, turning null into empty
                // strings so that code reading these fields sees text.
                try
                {
                    App.e("JSBridge.onKeyboardFocus", szField);

                    State.m_oWebView.m_szKeyboardFieldID = (szField == null) ? "" : szField;
                    State.m_oWebView.m_szKeyboardFieldType = (szType == null) ? "" : szType;
                    State.m_oWebView.m_szKeyboardFieldSubType = (szSubType == null) ? "" : szSubType;
                    State.m_oWebView.m_szKeyboardFieldDecimal = (szDecimalPlaces == null) ? "" : szDecimalPlaces;
                }
                catch (Exception err)
                {
                    App.e("JSBridge.onKeyboardFocus", err);
                }
            }

        }

        // Java Bridge JS Calls
        //-------------------------------------------
        public void EvaluateJavaScriptAsync(string sz)
        {
            // Every script call is posted to the main thread, where the WebView is used, so bridge
            // methods can call this from any thread. Control is read when the posted action runs,
            // and if it is null then, the script is dropped.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // No result callback is given, so script return values are discarded.
                    Control?.EvaluateJavascript(sz, null);
                }
                catch (System.Exception err)
                {
                    App.e("WebImageViewRenderer.EvaluateJavaScriptAsync", err);
                }
            });
		}

        //---------------------------
        // Build Compass
        //---------------------------
        protected void BuildCompassFile(string szCompassFile, string szCompass)
        {
            // Parses szCompass as a bearing and draws a CompassView at that direction with the
            // default size 855 by 430. It writes the result to szCompassFile as a full-quality
            // PNG. The file is created or truncated before parsing, so a bearing that fails to
            // parse leaves an empty file.
            try
            {
                using (FileStream oFileOut = new FileStream(szCompassFile, FileMode.Create))
                {
                    float fBearing = System.Single.Parse(szCompass);
                    CompassView oCompass = new CompassView((MainActivity.get()).BaseContext);

                    oCompass.setDefaultSizeByPhoto(855, 430);
                    oCompass.setDirection(fBearing);

                    Bitmap oBitmap = oCompass.getCompassBmp();

                    oBitmap.Compress(Bitmap.CompressFormat.Png, 100, oFileOut);
                    oBitmap.Recycle();    
                                     
                }
            }
            catch (System.Exception err)
            {
                App.e("WebImageViewRenderer.BuildCompassFile", err);
            }
        }

        //-------------------------------------
        // PDF Async Helper
        //-------------------------------------
        public class LoadPdfAsync : AsyncTask
        {
            /// <summary>
            /// Supplies the PDF path (m_szDataFile) and the output directory (m_oTempDir).
            /// </summary>
            protected WebImageState m_oState;
            /// <summary>
            /// Receives each PM_AddPage call on the main thread.
            /// </summary>
            protected LoadPdfAsync_Run m_fnRunCallback;
            /// <summary>
            /// Set by OpenRenderer and cleared again by CloseRenderer.
            /// </summary>
            protected Android.Graphics.Pdf.PdfRenderer m_oRenderer;
            public delegate void LoadPdfAsync_Run(string szJavaScript);

            /// <summary>
            /// fnCallback is passed to the AsyncTask base and is later invoked through
            /// m_oCallbackFn in OnPostExecute.
            /// </summary>
            public LoadPdfAsync(WebImageState oState, LoadPdfAsync_Run fnRunCallback, AsyncTask_onComplete fnCallback) : base(fnCallback)
            {
                m_oState = oState;
                m_fnRunCallback = fnRunCallback;
            }

            protected override void OnPreExecute()
            {
            }

            /// <summary>
            /// Renders each page to page_&lt;n&gt;.jpg in the temp directory and, after each one,
            /// queues PM_AddPage(n, width, height, url) on the main thread; a three-page PDF gives
            /// page_0.jpg to page_2.jpg and three calls. Returns true when the loop ends and the
            /// renderer closes, including after a cancel. Any thrown failure is logged and gives
            /// false.
            /// </summary>
            protected override bool RunInBackground()
            {
                try
                {
                    App.e("LoadPdfAsync.OnPreExecute", m_oState.m_szDataFile);

                    if (!OpenRenderer(m_oState.m_szDataFile))
                    {
                        throw new System.Exception("Failed to open pdf to write");
                    }

                    App.e("LoadPdfAsync.OnPreExecute", "Start");

                    int nPages = m_oRenderer.PageCount;
                    for (int i=0; i < nPages; i++)
                    {
                        // Cancellation is checked before opening a page and again after writing
                        // it, so a cancel during rendering skips that page's PM_AddPage.
                        if (IsCancelled)
                        {
                            break;
                        }

                        Android.Graphics.Pdf.PdfRenderer.Page oPage = m_oRenderer.OpenPage(i);
                        // The page size in PDF points is used both for the bitmap and for the
                        // PM_AddPage arguments, so script gets the same pixel size as the JPEG.
                        int nWidth = oPage.Width;
                        int nHeight = oPage.Height;
                        string szFile = "page_" + i + ".jpg";
                        string szFile2 = System.IO.Path.Combine(m_oState.m_oTempDir, szFile);
                        string szURL =  "file://" + szFile2;


                        if (!RendererPage(oPage, nWidth, nHeight, szFile2))
                        {
                            throw new System.Exception("Failed to write pdf page " + i);
                        }

                        if (IsCancelled)
                        {
                            break;
                        }

                        // AddPage(nPage, nWidth, nHeight, szUrl)
                        string szJS = "PM_AddPage(" + i + ", " + nWidth + ", " + nHeight + ", '" + szURL + "');";

                        App.e("LoadPdfAsync.doInBackground", szJS);

                        // szJS is declared inside the loop, so each posted lambda captures the
                        // call for its own page rather than the last one.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // Is on Main Thread so no need to Run Async
                            m_fnRunCallback?.Invoke(szJS);
                        });
                    }

                    // Also reached after a cancel break, so the renderer is closed in that case
                    // too.
                    if (!CloseRenderer())
                    {
                        throw new System.Exception("Failed to close pdf");
                    }

                    return true;
                }
                catch (System.Exception err)
                {
                    App.e("LoadPdfAsync.doInBackground", err);
                }

                return false;
            }

            /// <summary>
            /// Opens the file read-only through a ParcelFileDescriptor. Any exception, such as a
            /// missing file, is logged and reported as false, which RunInBackground turns into a
            /// thrown error.
            /// </summary>
            public bool OpenRenderer ( string szFile )
            {
                try
                {
                    m_oRenderer = new Android.Graphics.Pdf.PdfRenderer(ParcelFileDescriptor.Open(new Java.IO.File(szFile), ParcelFileMode.ReadOnly));

                    return true;
                }
                catch (System.Exception err)
                {
                    App.e("LoadPdfAsync.OpenRenderer", err);
                }

                return false;
            }

            /// <summary>
            /// Renders one page into a bitmap of the given size and writes it to szOutFile. Errors
            /// while drawing or writing are logged by the inner catch, yet the page is still closed
            /// and true returned; only a failure in Close gives false.
            /// </summary>
            public bool RendererPage(Android.Graphics.Pdf.PdfRenderer.Page oRenderPage, int nWidth, int nHeight, string szOutFile)
            {
                try
                {
                    try
                    {
                        // The bitmap is filled with white first, so transparent areas of the PDF
                        // come out white in the JPEG, which has no alpha channel.
                        Bitmap oBitmap = Bitmap.CreateBitmap(nWidth, nHeight, Bitmap.Config.Argb8888);
                        oBitmap.EraseColor((int)Android.Graphics.Color.White);

                        oRenderPage.Render(oBitmap, null, null, Android.Graphics.Pdf.PdfRenderMode.ForDisplay);
                    
                        using (FileStream oFileOut = new FileStream(szOutFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                        {
                            // The format is chosen by extension: a name ending in png gives a
                            // lossless PNG, and anything else gives JPEG at quality 95.
                            // RunInBackground always passes .jpg names.
                            if (szOutFile.EndsWith("png"))
                            {
                                oBitmap.Compress( Bitmap.CompressFormat.Png, 100, oFileOut);
                            }
                            else
                            {
                                oBitmap.Compress(Bitmap.CompressFormat.Jpeg, 95, oFileOut);
                            }
                        }

                        oBitmap.Recycle();
                    }
                    catch (System.Exception err)
                    {
                        App.e("AsposeLib.RendererPage", err);
                    }

                    // Each page must be closed before the next one is opened from the same
                    // renderer.
                    oRenderPage.Close();

                    return true;
                }
                catch (System.Exception err)
                {
                    App.e("AsposeLib.RendererPage", err);
                }

                return false;
            }


            /// <summary>
            /// Treats a renderer that was never opened or is already closed as success. It nulls
            /// the field after closing, so a second call does nothing.
            /// </summary>
            public bool CloseRenderer ( )
            {

                try
                {
                    if (m_oRenderer == null)
                    {
                        return true;
                    }

                    m_oRenderer.Close();
                    m_oRenderer = null;

                    return true;
                }
                catch (System.Exception err)
                {
                    App.e("LoadPdfAsync.CloseRenderer", err);
                }

                return false;
            }

            /// <summary>
            /// Hands the result to the completion callback given at construction; in onInitComplete
            /// that callback clears State.m_oLoadPdf.
            /// </summary>
            protected override void OnPostExecute(bool bResult)
            {
                try
                {
                    m_oCallbackFn?.Invoke(this, bResult);
                }
                catch (System.Exception err)
                {
                    App.e("LoadPdfAsync.OnPostExecute", err);
                }
            }
        }

    }
}
