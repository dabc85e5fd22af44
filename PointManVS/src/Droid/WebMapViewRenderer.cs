/*
 * Hosts the map web page in an Android WebView for the Forms WebMapView element and connects the
 * two in both directions. OnElementChanged builds or restores a shared WebMapStateRenderer that
 * holds the web view, project, worker pool and JSBridge. It registers the bridge with the page
 * under the name "PointMan" and points the element's delegates at bridge methods that push script
 * into the page. Calls from the page land on the bridge: UI work is posted to the main thread,
 * while data and tile requests run on the worker pool and answer through MapTE callback functions
 * keyed by the request ID. Every script reaches the page through EvaluateJavaScriptAsync, which
 * marshals to the main thread.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Webkit;
using Android.Text;
using Java.Interop;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.App;
using Android.Views;
using Android.Text.Method;
using PointManVS;
using System.Net;
using System.IO;
using Android.Runtime;
using MathNet.Numerics.Statistics;
using PointManVS.db;


[assembly: ExportRenderer(typeof(PointManVS.ui.WebMapView), typeof(PointManVS.Droid.WebMapViewRenderer))]

namespace PointManVS.Droid
{
    /// <summary>
    /// Renderer whose native control is a WebViewEx. All live state sits in m_oState rather than in
    /// fields of the renderer. That lets the element keep the state and hand it to a later renderer
    /// instance when the element asks for its map to be preserved.
    /// </summary>
    public class WebMapViewRenderer : Xamarin.Forms.Platform.Android.ViewRenderer<PointManVS.ui.WebMapView, PointManVS.Droid.ui.WebViewEx>
    {
        /// <summary>
        /// Object exposed to the page's JavaScript. Members marked JavascriptInterface and Export
        /// can be called from the page; Android invokes them on a background thread owned by the
        /// WebView, which is why most of them post their work with BeginInvokeOnMainThread. The
        /// unmarked public methods are targets of the element's delegates and talk to the page by
        /// evaluating script. The bridge is also the PixelCopy listener used by onCaptureScreen.
        /// </summary>
        public class JSBridge : Java.Lang.Object, Android.Views.PixelCopy.IOnPixelCopyFinishedListener
        {
            /// <summary>
            /// Back reference to the owning renderer. It is public so OnElementChanged can repoint
            /// a restored bridge at the new renderer instance. Every helper property below reads
            /// through it, so after that rebinding, calls from the page reach the new renderer and
            /// its element.
            /// </summary>
            public WebMapViewRenderer m_oWebMapViewRenderer;

            /// <summary>
            /// Starts unsignaled. onCaptureScreen resets it before each PixelCopy request and
            /// blocks on it; OnPixelCopyFinished sets it from the handler thread.
            /// </summary>
            private System.Threading.ManualResetEventSlim m_oPixelCopyDone = new System.Threading.ManualResetEventSlim(false);

            public JSBridge(WebMapViewRenderer oRenderer)
            {
                this.m_oWebMapViewRenderer = oRenderer;
            }

            /// <summary>
            /// Unlike the properties below this one has no null check, so members that use
            /// Main.Element or Main.EvaluateJavaScriptAsync throw inside their try blocks if the
            /// renderer reference is null, and the error is only logged.
            /// </summary>
            public WebMapViewRenderer Main { get { return this.m_oWebMapViewRenderer; } }

            /// <summary>
            /// Reaches into the renderer's private m_oState, which a nested class may do. This
            /// property and the two after it yield null when the renderer or its state is missing.
            /// </summary>
            public WebMapStateRenderer State { get { return m_oWebMapViewRenderer?.m_oState; } }

            public PointManVS.model.ProjectData Project { get { return m_oWebMapViewRenderer?.m_oState?.m_oProject; } }

            /// <summary>
            /// Worker pool created in OnElementChanged. getXHR, getMTile and getOsmTile queue their
            /// slow reads on it so the WebView's bridge thread is not held while data is loaded.
            /// </summary>
            public PointManVS.utils.DedicatedThreadPool Pool { get { return m_oWebMapViewRenderer?.m_oState?.m_oPool; } }

            /// <summary>
            /// Called by the page once it has loaded. It derives UrlFolderCount from the API URL,
            /// then injects a ConfigPM object with the map ID, the API URL and the capture flag,
            /// and calls MapTE.onInitEx so the page starts with that configuration. Any failure,
            /// such as an unparseable API URL, is only logged and the page is left uninitialised.
            /// </summary>
            [JavascriptInterface]
            [Export("onLoad")]
            public void onLoad()
            {
                try
                {
                    PointManVS.db.AppData oAppData = PointManVS.db.AppData.get();

                    Uri oApiUri = new Uri(oAppData.GetAPIUrl());
                    // Uri.Segments counts the root "/" as a segment. For an API URL ending in
                    // "/api/v1/" the segments are "/", "api/" and "v1/", giving 3 - 2 = 1. runXHR
                    // then looks for the request type at index 1 + 2 = 3, which is the first
                    // segment after the API path.
                    Main.Element.UrlFolderCount = oApiUri.Segments.Length - 2;

                    // Written into the script as a bare JavaScript boolean literal, unlike the map
                    // ID and API URL, which are wrapped in single quotes.
                    String szIsImageCaptureMode = Main.Element.ImageCaptureMode ? "true" : "false";
                    // The script defines a global ConfigPM with the keys m_szMapID, m_oApiUrl and
                    // m_bImageCaptureMode before it calls MapTE.onInitEx, so the page's init code
                    // can read ConfigPM when it runs.
                    String szScript = "var ConfigPM = {  \"m_szMapID\": '" + Main.Element.Project.m_szID + "',  " +
                                      "\"m_oApiUrl\": '" + oAppData.GetAPIUrl() + "',  " +
                                      "\"m_bImageCaptureMode\": " + szIsImageCaptureMode + " }; \n" + 
                                      "  MapTE.onInitEx( );";

                    Main.EvaluateJavaScriptAsync(szScript);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.onLoad", oErr);
                }
            }

            /// <summary>
            /// The page passes booleans as strings. Only the exact text "true" enables edit mode;
            /// anything else, including null, counts as false. The element call is posted to the
            /// main thread because this method runs on the WebView's bridge thread.
            /// </summary>
            [JavascriptInterface]
            [Export("onStartZoomLocation")]
            public void onStartZoomLocation(string szIsEditMode)
            {

                {
                    bool bIsEditMode = szIsEditMode == "true";
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        this.Main?.Element?.onStartZoomLocation(bIsEditMode);
                    });
                }
            }

            /// <summary>
            /// Forwards to the element on the main thread. The null-conditional chain turns the
            /// call into a no-op if the renderer or element is gone by the time the post runs.
            /// </summary>
            [JavascriptInterface]
            [Export("onStopZoomLocation")]
            public void onStopZoomLocation()
            {

                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        this.Main?.Element?.onStopZoomLocation();
                    });
                }
            }

            /// <summary>
            /// The four stake-out values arrive as strings from the page and are handed to the
            /// element unparsed, on the main thread.
            /// </summary>
            [JavascriptInterface]
            [Export("onUpdateStakeMode")]
            public void onUpdateStakeMode(String szDistance, String szEastWest, String szNorthSouth, String szFeatureAlt)
            {

                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        this.Main?.Element?.onUpdateStakeMode(szDistance, szEastWest, szNorthSouth, szFeatureAlt);
                    });
                }
            }

            /// <summary>
            /// Tells the element that a page dialog opened. Methods such as onNewFeature,
            /// onSendProject and onGoTo read Element.m_nDialogCount before they open another page
            /// dialog.
            /// </summary>
            [JavascriptInterface]
            [Export("onOpenDlg")]
            public void onOpenDlg()
            {

                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        this.Main?.Element?.onOpenDlg();
                    });
                }
            }

            /// <summary>
            /// Also used as the close action of showAlert, so closing a native alert is reported to
            /// the element the same way as closing a page dialog.
            /// </summary>
            [JavascriptInterface]
            [Export("onCloseDlg")]
            public void onCloseDlg()
            {

                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        this.Main?.Element?.onCloseDlg();
                    });
                }
            }

            /// <summary>
            /// The sound ID is passed through unchanged to the element on the main thread.
            /// </summary>
            [JavascriptInterface]
            [Export("playSound")]
            public void playSound(String szSoundID)
            {

                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    this.Main?.Element?.playSound(szSoundID);
                });
            }

            /// <summary>
            /// All five arguments are forwarded as strings, including szCallback, the name of the
            /// page function to call later.
            /// </summary>
            [JavascriptInterface]
            [Export("onNewForm")]
            public void onNewForm(String szCallback, String szTitle, String szInitList, String szIndex, String szFeatureJSON)
            {

                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        this.Main?.Element?.onNewForm(szCallback, szTitle, szInitList, szIndex, szFeatureJSON);
                    });
                }
            }

            /// <summary>
            /// Unlike its neighbours, this does not go to the element directly. It starts the PDF
            /// picker through browseFile, whose completion eventually calls the element's onNewFile
            /// with the copied file.
            /// </summary>
            [JavascriptInterface]
            [Export("onNewFile")]
            public void onNewFile(String szCallback, String szTitle, String szIndex, String szFeatureJSON)
            {

                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    this.browseFile(szCallback, szTitle, szIndex, szFeatureJSON);
                });
            }

            /// <summary>
            /// Photo attachment request. It is forwarded unchanged to the element on the main
            /// thread, with the callback name, title, index and feature JSON.
            /// </summary>
            [JavascriptInterface]
            [Export("onNewPhoto")]
            public void onNewPhoto(String szCallback, String szTitle, String szIndex, String szFeatureJSON)
            {

                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    this.Main?.Element?.onNewPhoto(szCallback, szTitle, szIndex, szFeatureJSON);
                });
            }

            /// <summary>
            /// Sketch attachment request. Same forwarding pattern as onNewPhoto.
            /// </summary>
            [JavascriptInterface]
            [Export("onNewSketch")]
            public void onNewSketch(String szCallback, String szTitle, String szIndex, String szFeatureJSON)
            {

                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        this.Main?.Element?.onNewSketch(szCallback, szTitle, szIndex, szFeatureJSON);
                    });
                }
            }

            /// <summary>
            /// Decides how an attached file is opened. It parses the feature JSON into placemark
            /// data and picks the file either from the feature's file list or from its own
            /// properties. Plain files are then opened in an external app through OpenFileEx;
            /// everything else is left to the element. All work runs on the main thread, and any
            /// failure is only logged.
            /// </summary>
            [JavascriptInterface]
            [Export("onOpenFile")]
            public void onOpenFile(String szCallback, String szReadOnly, String szIndex, String szFeatureJSON)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // Logs the raw feature JSON through App.e before parsing, so a failure
                        // further down can be matched with its input.
                        App.e("JSBridge.onOpenFile", szFeatureJSON);

                        var oApp = App.get();
                        var oReader = PointManVS.db.AppData.get().getAppDataReader();
                        // int.Parse throws on a missing or non-numeric index. The catch below logs
                        // it and nothing is opened.
                        int nIndex = int.Parse(szIndex);
                        var oData = oReader.ParsePlacemark(this.State.m_oProject, szFeatureJSON);


                        String szFileType, szFileID, szFileName;

                        // A non-negative index selects an entry in the placemark's file list; for
                        // example, "0" is the first attachment. A negative index such as "-1"
                        // means the feature itself describes one file through its "File ID",
                        // "File" and "File Type" properties.
                        if (nIndex >= 0)
                        {
                            PointManVS.model.PlaceMarkFile oFile = oData.m_oFileList.get(nIndex);
                            szFileID = oFile.m_szFileID;
                            szFileName = oFile.m_szFileName;
                            szFileType = oFile.m_szFileType;
                        }
                        else
                        {
                            szFileID = oData.getProperty("File ID");
                            szFileName = oData.getProperty("File");
                            szFileType = oData.getProperty("File Type");
                        }


                        // Only entries of type "File" whose name is not a PDF go to OpenFileEx,
                        // which downloads them and offers them to other apps. PDFs and every other
                        // type are opened by the element, which receives the parsed placemark
                        // rather than the raw JSON.
                        if (szFileType == "File" && !JdfForm.IsPdf(szFileName))
                        {
                            OpenFileEx oExecute = new OpenFileEx(this.State.m_oProject, oData, szCallback, szFileID, szFileName);
                            oExecute.Execute();
                        }
                        else
                        {
                            this.Main?.Element?.onOpenFile(szCallback, szReadOnly, szIndex, oData);
                        }

                    }
                    catch (System.Exception oErr)
                    {
                        App.e("WebMapViewRenderer.onOpenFile", oErr);
                    }

                });
            }

            /// <summary>
            /// The OK flag and new row JSON are forwarded verbatim to the element on the main
            /// thread.
            /// </summary>
            [JavascriptInterface]
            [Export("onNewReportPlaceMarkComplete")]
            public void onNewReportPlaceMarkComplete(String szOK, String szNewRowJSON)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    this.Main?.Element?.onNewReportPlaceMarkComplete(szOK, szNewRowJSON);
                });
            }

            /// <summary>
            /// Page-initiated variant that carries the offline settings JSON to the element. The
            /// parameterless onGoOffline further down goes the other way and opens the page's
            /// offline dialog.
            /// </summary>
            [JavascriptInterface]
            [Export("onGoOffline")]
            public void onGoOffline(String szSettingsJSON)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    this.Main?.Element?.onGoOffline(szSettingsJSON);
                });
            }


            /// <summary>
            /// Returns synchronously to the page, so unlike the void calls it does not post to the
            /// main thread; the element is read on the WebView's bridge thread. Only the string
            /// "true" requests locate mode. The result is null when there is no renderer or
            /// element.
            /// </summary>
            [JavascriptInterface]
            [Export("getGpsPoint")]
            public String getGpsPoint(String szIsLocate)
            {
                return this.Main?.Element?.getGpsPoint(szIsLocate == "true");
            }

            /// <summary>
            /// Also synchronous. The page passes map coordinates as doubles in lon, lat order and
            /// gets the element's string back, or null if there is no element.
            /// </summary>
            [JavascriptInterface]
            [Export("getManualPoint")]
            public String getManualPoint(Double dMapLon, Double dMapLat)
            {
                return this.Main?.Element?.getManualPoint(dMapLon, dMapLat);
            }

            // Java Private 

            public void onNewFeature()
            {
                try
                {
                    if (this.Main.Element.m_nDialogCount > 0)
                    {
                        return;
                    }

                    String sz = "MapTE.onNewPlaceMark();";
                    Main.EvaluateJavaScriptAsync(sz);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.onNewFeature", oErr);
                }
            }

            /// <summary>
            /// Called through Element.OnHideControls. It asks the page to hide its map controls;
            /// failures are logged with the tag "hideControls".
            /// </summary>
            public void onHideControls()
            {
                try
                {
                    String sz = "MapTE.hideControls( );";
                    Main.EvaluateJavaScriptAsync(sz);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.hideControls", oErr);
                }
            }

            /// <summary>
            /// Writes a JPEG of the map area to szFile and returns true, or returns false after
            /// logging any failure. szMapType selects the mode: "grid" draws only a grid on white,
            /// "grid_map" copies the screen and lays a translucent white wash and grid over it, and
            /// any other value copies the screen unchanged.
            /// </summary>
            public bool onCaptureScreen(String szFile, String szMapType)
            {
                try
                {
                    PointManVS.Droid.ui.WebViewEx oWebView = Main.Control;

                    // The bitmap size follows the web view's current on-screen size. A view that
                    // has not been laid out yet has zero width or height, so Bitmap.CreateBitmap
                    // throws; the catch then logs it and the method returns false.
                    int nWidth = oWebView.Width;
                    int nHeight = oWebView.Height;

                    Bitmap oBitmap = null;
                    Android.Graphics.Canvas oCanvas = null;

                    // In grid mode there is nothing to copy. A blank ARGB bitmap is created, and
                    // the grid block below paints all of it.
                    if (szMapType == "grid")
                    {
                        oBitmap = Bitmap.CreateBitmap(nWidth, nHeight, Bitmap.Config.Argb8888);
                        oCanvas = new Android.Graphics.Canvas(oBitmap);
                    }
                    else 
                    {
                        // The activity window is the PixelCopy source. The copy therefore reads
                        // whatever is drawn on screen over the web view's rectangle, not the web
                        // view alone.
                        Android.Views.Window oWindow = MainActivity.get().Window;



                        oBitmap = Bitmap.CreateBitmap(nWidth, nHeight, Bitmap.Config.Argb8888);

                        // GetLocationInWindow fills the array with the view's x and y offset
                        // inside the window. The source rectangle is that offset plus the view
                        // size, so the copy covers just the web view. For example, a 1080 by 1500
                        // view at (0, 210) copies the rectangle 0,210 to 1080,1710.
                        int[] aLocationInWindow = {0,0};
                        oWebView.GetLocationInWindow(aLocationInWindow);
                        var oSourceRect = new Android.Graphics.Rect(aLocationInWindow[0], aLocationInWindow[1],
                                                   aLocationInWindow[0] + nWidth, aLocationInWindow[1] + nHeight);

                        // PixelCopy needs API 26. This bridge is passed as the finished listener,
                        // and the callback is posted on a separate handler thread, which is
                        // waited on before the bitmap is used.
                        if ((int)global::Android.OS.Build.VERSION.SdkInt >= 26)
                        {
                            Android.OS.HandlerThread oCopyThread = new Android.OS.HandlerThread("PixelCopy");
                            oCopyThread.Start();
                            // Reset before the request, so that a signal left over from an earlier
                            // capture cannot release the wait early.
                            m_oPixelCopyDone.Reset();
                            Android.Views.PixelCopy.Request(oWindow, oSourceRect, oBitmap, this,
                                                 new Android.OS.Handler(oCopyThread.Looper));
                            // Blocks the caller until OnPixelCopyFinished runs on the handler
                            // thread. QuitSafely then lets the handler thread finish what is
                            // already queued and stop.
                            m_oPixelCopyDone.Wait();
                            oCopyThread.QuitSafely();
                        }
                        else
                        {
                            // Below API 26 the view is re-measured with unspecified size, laid out
                            // at its measured size and rendered through the legacy drawing cache.
                            // Bitmap.CreateBitmap copies the cache into a new bitmap, so the cache
                            // can be switched off again right after.
                            oWebView.DrawingCacheEnabled = true;
                            oWebView.Measure(Android.Views.View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified),
                                             Android.Views.View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified));
                            oWebView.Layout(0, 0, oWebView.MeasuredWidth, oWebView.MeasuredHeight);
                            oWebView.BuildDrawingCache(true);


                            oBitmap = Bitmap.CreateBitmap(oWebView.DrawingCache);
                            oWebView.DrawingCacheEnabled = false;
                        }








                        // The screen-copy modes create the canvas only here, because the drawing
                        // cache branch may have replaced the bitmap variable.
                        oCanvas = new Android.Graphics.Canvas(oBitmap);
                    }


                    // Only the two grid modes get the overlay. For "grid" the white wash has alpha
                    // 255 and covers everything. For "grid_map" it has alpha 100 out of 255, so
                    // the copied map shows through.
                    if (szMapType == "grid_map" || szMapType == "grid")
                    {
                        int nAphla = szMapType == "grid_map" ? 100 : 255;

                        Paint oPaint = new Paint();
                        oPaint.AntiAlias = true;
                        oPaint.Color = Android.Graphics.Color.White;
                        oPaint.Alpha = nAphla;
                        oPaint.SetStyle(Paint.Style.Fill);
                        oCanvas.DrawRect(0, 0, nWidth, nHeight, oPaint);


                        // The same Paint is reused, switched to a thin dark grey stroke at full
                        // alpha so the lines are not dimmed by the wash alpha set above.
                        Android.Graphics.Path oPath = new Android.Graphics.Path();
                        oPaint.SetStyle(Paint.Style.Stroke);
                        oPaint.StrokeWidth = 0.5f;
                        oPaint.Color = new Android.Graphics.Color(80,80,80);
                        oPaint.Alpha = 255;


                        // Lines are 40 pixels apart in both directions. They start 40 pixels in
                        // from the left and top edges and stop before the far edge. For a
                        // 1080-pixel-wide view the vertical lines sit at x = 40, 80, … 1040, which
                        // is 26 lines.
                        float f28mm = 40.0f;
                        for (float x = f28mm; x < nWidth; x += f28mm)
                        {
                            oPath.MoveTo(x, 0);
                            oPath.LineTo(x, nHeight);
                        }
                        // The second loop reuses x as the y coordinate for horizontal lines that
                        // run across the full width.
                        for (float x = f28mm; x < nHeight; x += f28mm)
                        {
                            oPath.MoveTo(0, x);
                            oPath.LineTo(nWidth, x);
                        }

                        oCanvas.DrawPath(oPath, oPaint);
                    }

                    // FileMode.Create overwrites an existing file. JPEG has no alpha channel, so
                    // the saved image is opaque even where the bitmap was not.
                    using (FileStream oStream = new FileStream(szFile, FileMode.Create, FileAccess.Write))
                    {
                        oBitmap.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 100, oStream);
                    }
                    // Recycle frees the pixel memory at once, so the bitmap must not be used after
                    // this line.
                    oBitmap.Recycle();

                    return true;
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.onCaptureScreen", oErr);
                }
                return false;
            }

            /// <summary>
            /// PixelCopy listener callback, delivered on the handler thread created in
            /// onCaptureScreen. Any result other than 0, PixelCopy's success code, is only logged.
            /// The event is set in every case, so the waiting capture always resumes and then saves
            /// whatever the bitmap holds.
            /// </summary>
            public void OnPixelCopyFinished(int nCopyResult)
            {
                if (nCopyResult != 0)
                {
                    App.e("WebMapViewRenderer.OnPixelCopyFinished", "Pixel Copy Unsuccessful");
                }
                m_oPixelCopyDone.Set();
            }

            /// <summary>
            /// Called through Element.OnSendProject. It opens the page's send dialog with an empty
            /// feature list and true as the second argument, and is skipped while a dialog is
            /// counted as open.
            /// </summary>
            public void onSendProject()
            {
                try
                {
                    if (this.Main.Element.m_nDialogCount > 0)
                    {
                        return;
                    }

                    String sz = "QuataToAPI.SendFilesDlg.show([], true);";
                    Main.EvaluateJavaScriptAsync(sz);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.onSendProject", oErr);
                }
            }

            /// <summary>
            /// Turns the flag into a JavaScript literal; for example, true produces
            /// MapTE.onZoomGps(true);.
            /// </summary>
            public void onToggleLocationServices(bool bStart)
            {
                try
                {
                    String szStart = bStart ? "true" : "false";
                    String sz = "MapTE.onZoomGps(" + szStart + ");";
                    Main.EvaluateJavaScriptAsync(sz);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.OnToggleLocationServices", oErr);
                }
            }

            /// <summary>
            /// Parameterless overload, wired to Element.OnGoOffline in OnElementChanged. It opens
            /// the page's offline dialog unless a dialog is already counted as open.
            /// </summary>
            [JavascriptInterface]
            [Export("onGoOffline")]
            public void onGoOffline()
            {
                try
                {
                    if (this.Main.Element.m_nDialogCount > 0)
                    {
                        return;
                    }

                    String sz = "QuataToAPI.GoOfflineDlg.show();";
                    Main.EvaluateJavaScriptAsync(sz);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.onGoOffline", oErr);
                }
            }

            /// <summary>
            /// Wired to Element.OnGoTo. It opens the page's go-to dialog under the same open-dialog
            /// check as onNewFeature.
            /// </summary>
            [JavascriptInterface]
            [Export("onGoTo")]
            public void onGoTo()
            {
                try
                {
                    if (this.Main.Element.m_nDialogCount > 0)
                    {
                        return;
                    }

                    String sz = "QuataToAPI.GoToDlg.show();";
                    Main.EvaluateJavaScriptAsync(sz);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.onGoTo", oErr);
                }
            }

            /// <summary>
            /// Feature location and type are forwarded as strings to the element on the main
            /// thread.
            /// </summary>
            [JavascriptInterface]
            [Export("onStartDirections")]
            public void onStartDirections(string szFeatureLoc, String szFeatureType)
            {

                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        this.Main?.Element?.onStartDirections(szFeatureLoc, szFeatureType);
                    });
                }
            }
			
			/// <summary>
			/// Builds a maps directions URL from the "lat" and "lon" strings and targets only the
			/// maps app package set below. Null JSON, a null value for either key, or no installed
			/// handler all leave the method doing nothing.
			/// </summary>
			public void onLaunchDirectionsApp(PointManVS.json.JSONObject oLatLonJSON)
			{
				try
				{
					if (oLatLonJSON != null) {
						String szLat = oLatLonJSON.GetString("lat");
						String szLon = oLatLonJSON.GetString("lon");
						
						if (szLat != null && szLon != null) {
							var oGmmIntentUri = Android.Net.Uri.Parse("https://www.google.com/maps/dir/?api=1&destination=" + szLon + "," + szLat);
							
							var oNavMapIntent = new Android.Content.Intent(Intent.ActionView, oGmmIntentUri);
							oNavMapIntent.SetPackage("com.google.android.apps.maps");
							
							// ResolveActivity returns null when no installed activity can handle
							// the intent. Nothing is started in that case, so StartActivity is
							// never asked to launch a missing app.
							if (oNavMapIntent.ResolveActivity(MainActivity.get().PackageManager) != null)
							{
								MainActivity.get().StartActivity(oNavMapIntent);
							}
						}
					}
				}
				catch (System.Exception oErr)
				{
					App.e("WebMapViewRenderer.onLaunchDirectionsApp", oErr);
				}
			}

            /// <summary>
            /// Reports an image page's result to the page's callback. When the result is OK and the
            /// data was saved, the placemark is serialised with the writer for its table's source
            /// and sent as callback(true, featureJSON). Every other case sends (false, null). The
            /// form and non-form branches build the same script.
            /// </summary>
            public void onImagePageComplete(ImagePageResult oResult)
            {

                try
                {
                    String sz;

                    ImagePageArgs oArgs = oResult.Data;
                    if (oResult.Result == BasePageResult.PageResult.OK && oArgs.m_bWasSaved)
                    {
                        if (oArgs.m_bIsForm)
                        {
                            PointManVS.db.AppDataWriter oAppDataWriter = PointManVS.db.AppData.get().getAppDataWriter();
                            var oSource = oResult.Data.m_oProject.getSource(oArgs.m_oData.m_szTableID);
                            // WriteFeature gets the source looked up by the placemark's table ID.
                            // Its output is inlined as a JavaScript literal, so the callback
                            // receives an object rather than a string.
                            String szJSON = oAppDataWriter.WriteFeature(oSource, oArgs.m_oData).ToString();

                            sz = oArgs.m_szCallback + "(true, " + szJSON + ");";

                            Main.EvaluateJavaScriptAsync(sz);
                        }
                        else
                        {
                            PointManVS.db.AppData oAppData = PointManVS.db.AppData.get();
                            PointManVS.db.AppDataWriter oAppDataWriter = oAppData.getAppDataWriter();
                            var oSource = oResult.Data.m_oProject.getSource(oArgs.m_oData.m_szTableID);
                            String szJSON = oAppDataWriter.WriteFeature(oSource, oArgs.m_oData).ToString();

                            sz = oArgs.m_szCallback + "(true, " + szJSON + ");";

                            Main.EvaluateJavaScriptAsync(sz);
                        }
                    }
                    else if (oResult.Data.m_bIsForm)
                    {
                        sz = oArgs.m_szCallback + "(false, null);";
                        Main.EvaluateJavaScriptAsync(sz);
                    }
                    else
                    {
                        sz = oArgs.m_szCallback + "(false, null);";
                        Main.EvaluateJavaScriptAsync(sz);
                    }
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.onImagePageComplete", oErr);
                }
            }


            /// <summary>
            /// Opens the page's map-it dialog for one feature. The layer and feature IDs are placed
            /// inside single-quoted literals as they stand.
            /// </summary>
            public void onMapIt(String szLayerID, String szFID)
            {
                try
                {
                    String sz = "QuataToAPI.MapItDlg.show('" + szLayerID + "', '" + szFID + "');";
                    Main.EvaluateJavaScriptAsync(sz);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.onMapIt", oErr);
                }

            }

            /// <summary>
            /// The page's completion flag is only written to the log; nothing else reacts to it
            /// here.
            /// </summary>
            [JavascriptInterface]
            [Export("onMapItComplete")]
            public void onMapItComplete(String szOK)
            {
                try
                {
                    App.e("WebMapViewRenderer.onMapItComplete", szOK);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.onMapItComplete", oErr);
                }

            }

            /// <summary>
            /// Both JSON strings from the search page arguments are inlined as literals, so
            /// MapTE.onNewReportPlaceMark receives parsed objects rather than strings.
            /// </summary>
            public void onNewReportFeature(SearchPageArgs oArgs)
            {
                try
                {
                    String sz = "MapTE.onNewReportPlaceMark(" +
                        oArgs.m_szReportJSON + ", " + oArgs.m_szSearchTermsJSON + ");";
                    Main.EvaluateJavaScriptAsync(sz);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.onNewReportFeature", oErr);
                }
            }

            /// <summary>
            /// Serialises both arrays with ToString, passes them as two array literals, and logs
            /// the finished script before running it.
            /// </summary>
            public void onReportFeaturesDeleted(PointManVS.json.JSONArray aLayerIDs, PointManVS.json.JSONArray aFeatures)
            {
                try
                {
                    String sz = "MapTE.onReportFeaturesDeleted(" + aLayerIDs.ToString() + ", " + aFeatures.ToString() + ");";
                    App.e("WebMapViewRenderer.onReportFeaturesDeleted", sz);

                    Main.EvaluateJavaScriptAsync(sz);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.onReportFeaturesDeleted", oErr);
                }
            }

            /// <summary>
            /// Bound to Element.OnPageResize. Its body is empty, so a resize sends nothing to the
            /// page.
            /// </summary>
            public void onPageResize()
            {
            }

            /// <summary>
            /// Called through Element.OnLocate. It asks the page to run MapTE.onLocate.
            /// </summary>
            public void onLocate()
            {
                try
                {
                    String sz = "MapTE.onLocate( );";
                    Main.EvaluateJavaScriptAsync(sz);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.onLocate", oErr);
                }
            }

            /// <summary>
            /// Every single quote is removed before the text goes into a single-quoted literal, so
            /// a quote cannot end the literal early; "it's done" is shown as "its done". A null
            /// text throws on Replace, and the error is only logged.
            /// </summary>
            public void onSetStatus(String szText)
            {

                try
                {
                    szText = szText.Replace("'", "");
                    String sz = "QuataToAPI.StatusDlg.show('" + szText + "');";
                    Main.EvaluateJavaScriptAsync(sz);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.onSetStatus", oErr);
                }
            }

            /// <summary>
            /// Sends the fix to the page as a [lon, lat] array, or as null when there is no fix.
            /// </summary>
            public void onGpsLocation(PointManVS.model.GeoPointEx p1)
            {
                try
                {
                    String sz = "MapTE.onGpsLocation(null);";
                    if (p1 != null)
                    {
                        sz = "MapTE.onGpsLocation([" + p1.getLon() + ", " + p1.getLat() + "]);";
                    }

                    Main.EvaluateJavaScriptAsync(sz);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapView.onGpsLocation", oErr);
                }
            }

            // 3. API 

            [JavascriptInterface]
            [Export("getXHR")]
            public void getXHR(int nID, String szInUrl, String szData)
            {
                try
                {
                    PointManVS.Droid.ui.JSBridgeMethod oMethod = new PointManVS.Droid.ui.JSBridgeMethod();
                    oMethod.m_nID = nID;
                    oMethod.m_szInUrl = szInUrl;
                    oMethod.m_szData = szData;

                    this.Pool.QueueUserWorkItem(() =>
                    {
                        this.runXHR(oMethod);
                    });
                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.getXHR", oErr);
                }
            }

            /// <summary>
            /// Routes a request by the path segments that follow the API path prefix. Each
            /// recognised route calls one AppData ...Raw method on the pool thread and posts the
            /// result to the main thread for getXHR_onRawComplete. A URL that matches no route
            /// produces no callback at all. Errors are only logged, and the page's request also
            /// gets no answer.
            /// </summary>
            protected void runXHR(Object o)
            {
                try
                {
                    PointManVS.Droid.ui.JSBridgeMethod oMethod = o as PointManVS.Droid.ui.JSBridgeMethod;

                    PointManVS.db.AppData oAppData = PointManVS.db.AppData.get();

                    int nUrlFolderCount = Main.Element.UrlFolderCount;

                    // nIndex_GetType equals the number of segments in the API URL; nIndex_Name is
                    // the segment after it. With UrlFolderCount 1, a request URL ending in
                    // "/api/v1/geo/Features" has the segments "/", "api/", "v1/", "geo/" and
                    // "Features", so index 3 is "geo/" and index 4 is "Features".
                    int nIndex_GetType = nUrlFolderCount + 2;
                    int nIndex_Name = nUrlFolderCount + 3;

                    Uri oUri = new Uri(oMethod.m_szInUrl);
                    string[] aSegments = oUri.Segments;
                    // Every segment except the last keeps its trailing slash. That is why some
                    // routes compare against "geo/" or "FormData/" (a folder followed by more
                    // segments) and others against "MapConfig" or "Features" (the final segment).
                    // A URL with too few segments skips every route.
                    if (aSegments != null && aSegments.Length > nIndex_GetType)
                    {
                        // MapConfig must be the final segment; any segment after it would make
                        // this text "MapConfig/" and the comparison would fail.
                        if ("MapConfig" == aSegments[nIndex_GetType])
                        {
                            PointManVS.model.AppDataRawResult oResult = oAppData.GetMapConfigRaw(oMethod.m_nID, oUri);
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                            {
                                this.getXHR_onRawComplete(oResult);
                            });
                        }
                        else if (aSegments.Length >= nIndex_Name && aSegments[nIndex_GetType].StartsWith("UsrLayer"))
                        {
                            // StartsWith accepts both a final "UsrLayer" and "UsrLayer/" followed
                            // by an action name. When the type segment is the last one (length
                            // equal to nIndex_Name) the request lists layers; otherwise the next
                            // segment selects create, update or delete.
                            if (aSegments.Length == nIndex_Name)
                            {
                                App.e("Get User Layers", oMethod.m_szInUrl);
                                // Listing also passes the workspace ID, the request body and the
                                // project. The create, update and delete calls below pass only the
                                // ID, the URI and, where they have one, the body.
                                PointManVS.model.AppDataRawResult oResult = oAppData.GetUserLayersRaw(oMethod.m_nID, State.m_szWorkspaceID, oUri, oMethod.m_szData, this.State.m_oProject);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("CreateLayer" == aSegments[nIndex_Name])
                            {
                                App.e("Create Layer", oMethod.m_szInUrl);
                                PointManVS.model.AppDataRawResult oResult = oAppData.CreateUserLayerRaw(oMethod.m_nID, oUri, oMethod.m_szData);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("UpdateLayer" == aSegments[nIndex_Name])
                            {
                                App.e("Update Layer", oMethod.m_szInUrl);
                                PointManVS.model.AppDataRawResult oResult = oAppData.UpdateUserLayerRaw(oMethod.m_nID, oUri, oMethod.m_szData);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("DeleteLayer" == aSegments[nIndex_Name])
                            {
                                App.e("Delete Layer", oMethod.m_szInUrl);
                                PointManVS.model.AppDataRawResult oResult = oAppData.DeleteUserLayerRaw(oMethod.m_nID, oUri);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                        }
                        else if (aSegments.Length > nIndex_Name && "geo/" == aSegments[nIndex_GetType])
                        {
                            // The geo routes need a segment after "geo/". Feature reads are
                            // stamped with the current time in milliseconds from
                            // StrUtils.getTimeMillisLong and receive the project. Insert, update
                            // and delete pass the raw request body and log the URL and body first.
                            if ("Features" == aSegments[nIndex_Name])
                            {
                                long lMillis = PointManVS.utils.StrUtils.getTimeMillisLong();
                                PointManVS.model.AppDataRawResult oResult = oAppData.GetTableFeaturesRaw(this.Project, oMethod.m_nID, State.m_szWorkspaceID, oUri, lMillis);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("FeatureGet" == aSegments[nIndex_Name])
                            {
                                long lMillis = PointManVS.utils.StrUtils.getTimeMillisLong();
                                PointManVS.model.AppDataRawResult oResult = oAppData.GetTableFeatureRaw(this.Project, oMethod.m_nID, State.m_szWorkspaceID, oUri, lMillis);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("FeaturesInsert" == aSegments[nIndex_Name])
                            {
                                App.e("FeaturesInsert", oMethod.m_szInUrl);
                                App.e("FeaturesInsert", oMethod.m_szData);

                                PointManVS.model.AppDataRawResult oResult = oAppData.NewTableFeatureRaw(oMethod.m_nID, State.m_szWorkspaceID, oUri, oMethod.m_szData, this.State.m_oProject);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("FeaturesUpdate" == aSegments[nIndex_Name])
                            {
                                App.e("FeaturesUpdate", oMethod.m_szInUrl);
                                App.e("FeaturesUpdate", oMethod.m_szData);

                                PointManVS.model.AppDataRawResult oResult = oAppData.UpdateTableFeatureRaw(oMethod.m_nID, State.m_szWorkspaceID, oUri, oMethod.m_szData, this.State.m_oProject);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("FeaturesDelete" == aSegments[nIndex_Name])
                            {
                                App.e("FeaturesDelete", oMethod.m_szInUrl);
                                App.e("FeaturesDelete", oMethod.m_szData);

                                PointManVS.model.AppDataRawResult oResult = oAppData.DeleteTableFeatureRaw(oMethod.m_nID, State.m_szWorkspaceID, oUri, oMethod.m_szData, this.State.m_oProject);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("Maps" == aSegments[nIndex_Name])
                            {
                                // "Maps" under geo/ reads map data by ID and URI only, without
                                // workspace or project.
                                PointManVS.model.AppDataRawResult oResult = oAppData.GetMapRaw(oMethod.m_nID, oUri);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                        }

                        // Search 
                        else if (aSegments.Length >= nIndex_Name && aSegments[nIndex_GetType].StartsWith("Search"))
                        {
                            // As with user layers, a bare Search type segment runs a search with
                            // the request body. A following name selects the report reads or the
                            // record create, update and delete calls.
                            if (aSegments.Length == nIndex_Name)
                            {
                                App.e("GetSearch", oMethod.m_szInUrl);
                                PointManVS.model.AppDataRawResult oResult = oAppData.GetSearchRaw(oMethod.m_nID, oUri, oMethod.m_szData);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("Reports" == aSegments[nIndex_Name])
                            {
                                // The report list and single-report reads use the workspace ID.
                                // The record operations below pass the request body instead.
                                PointManVS.model.AppDataRawResult oResult = oAppData.GetSearchReportsRaw(oMethod.m_nID, this.State.m_szWorkspaceID, oUri);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("Report" == aSegments[nIndex_Name])
                            {
                                PointManVS.model.AppDataRawResult oResult = oAppData.GetSearchReportRaw(oMethod.m_nID, this.State.m_szWorkspaceID, oUri);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("CreateRecord" == aSegments[nIndex_Name])
                            {
                                PointManVS.model.AppDataRawResult oResult = oAppData.NewSearchReportRecordRaw(oMethod.m_nID, oUri, oMethod.m_szData);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("UpdateRecord" == aSegments[nIndex_Name])
                            {
                                PointManVS.model.AppDataRawResult oResult = oAppData.UpdateSearchReportRecordRaw(oMethod.m_nID, oUri, oMethod.m_szData);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("DeleteRecord" == aSegments[nIndex_Name])
                            {
                                PointManVS.model.AppDataRawResult oResult = oAppData.DeleteSearchReportRecordRaw(oMethod.m_nID, oUri, oMethod.m_szData);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                        }

                        // Forms 
                        else if ("MasterForm" == aSegments[nIndex_GetType])
                        {
                            // Matched only when MasterForm is the final segment. No extra length
                            // check is needed, because the outer test already guaranteed that the
                            // type segment exists.
                            PointManVS.model.AppDataRawResult oResult = oAppData.GetFormsRaw(oMethod.m_nID, oUri);
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                            {
                                this.getXHR_onRawComplete(oResult);
                            });
                        }
                        else if (aSegments.Length > nIndex_Name && "FormData/" == aSegments[nIndex_GetType])
                        {
                            // FormData needs a following segment. "Features/" must itself be
                            // followed by more segments, because of its slash, while "Delete" must
                            // be final.
                            if ("Features/" == aSegments[nIndex_Name])
                            {
                                long lMillis = PointManVS.utils.StrUtils.getTimeMillisLong();
                                PointManVS.model.AppDataRawResult oResult = oAppData.GetFormFeaturesRaw(oMethod.m_nID, State.m_szWorkspaceID, oUri, lMillis);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                            else if ("Delete" == aSegments[nIndex_Name])
                            {
                                PointManVS.model.AppDataRawResult oResult = oAppData.DeleteFormDataRaw(oMethod.m_nID, State.m_szWorkspaceID, oUri);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                        }

                        // MapFile
                        else if (aSegments.Length > nIndex_Name && "MapFile/" == aSegments[nIndex_GetType])
                        {
                            // The file ID is read from the segment after "Delete/", at
                            // UrlFolderCount + 4. With UrlFolderCount 1, a URL ending
                            // "/MapFile/Delete/abc" yields "abc". If that segment is absent, the
                            // index throws and the request is only logged.
                            if ("Delete/" == aSegments[nIndex_Name])
                            {
                                String szFileID = aSegments[nUrlFolderCount + 4];
                                PointManVS.model.AppDataRawResult oResult = oAppData.DeleteMapFileRaw(oMethod.m_nID, this.State.m_szWorkspaceID, oUri, szFileID);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                        }

                        // PDF 
                        else if (aSegments.Length > nIndex_Name && "pdf/" == aSegments[nIndex_GetType])
                        {
                            // Reads a fixed file, viewer0.html in the top cache directory, rather
                            // than a file named in the URL.
                            if ("ToHtml" == aSegments[nIndex_Name])
                            {
                                String szFile = System.IO.Path.Combine(oAppData.getTopCacheDir(), "viewer0.html");
                                PointManVS.model.AppDataRawResult oResult = oAppData.ReadMasterFormHtmlFileRaw(oMethod.m_nID, oUri, szFile);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.getXHR_onRawComplete(oResult);
                                });
                            }
                        }
                    }

                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.runXHR", oErr);
                }
            }

            /// <summary>
            /// Turns a raw result into the arguments of MapTE.getXHRCallback(id, data, status). The
            /// ID is the one the page sent to getXHR.
            /// </summary>
            public void getXHR_onRawComplete(PointManVS.model.AppDataRawResult oResult)
            {
                try
                {
                    String sz = oResult.m_szData;
                    // A null or empty body becomes "{}". A body that does not start with { or [ is
                    // quoted into a JavaScript string literal, while JSON objects and arrays are
                    // inlined unchanged and arrive in the page already parsed.
                    if (sz == null || sz.Length == 0)
                    {
                        sz = "{}";
                    }
                    else if (!(sz.StartsWith('{') || sz.StartsWith('[')))
                    {
                        sz = PointManVS.json.JSONTokener.quoteStr(sz);
                    }

                    if (oResult.m_szFile != null && oResult.m_szFile.Length > 0)
                    {
                        sz = "'file://" + oResult.m_szFile + "'";
                    }


                    if (oResult.m_nStatus == 0)
                    {
                        oResult.m_nStatus = (int)HttpStatusCode.OK;
                    }

                    String sz2 = "MapTE.getXHRCallback(" + oResult.m_nID + ", " + sz + ", " + oResult.m_nStatus + ");";
                    Main.EvaluateJavaScriptAsync(sz2);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.getXHR_onRawComplete", oErr);
                }
            }

            [JavascriptInterface]
            [Export("getMTile")]
            public void getMTile(int nID, String szInUrl)
            {
                try
                {
                    PointManVS.Droid.ui.JSBridgeMethod oMethod = new PointManVS.Droid.ui.JSBridgeMethod();
                    oMethod.m_nID = nID;
                    oMethod.m_szInUrl = szInUrl;

                    this.Pool.QueueUserWorkItem(() =>
                    {
                        this.runMTile(oMethod);
                    });
                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.getMTile", oErr);
                }
            }

            /// <summary>
            /// Serves only URLs whose type segment is "geo/" followed by a final "MTile" segment,
            /// reading the tile for the current project. Anything else produces no callback.
            /// </summary>
            protected void runMTile(Object o)
            {
                try
                {
                    PointManVS.Droid.ui.JSBridgeMethod oMethod = o as PointManVS.Droid.ui.JSBridgeMethod;
                    PointManVS.db.AppData oAppData = PointManVS.db.AppData.get();

                    int nUrlFolderCount = Main.Element.UrlFolderCount;

                    int nIndex_GetType = nUrlFolderCount + 2;
                    int nIndex_Name = nUrlFolderCount + 3;

                    Uri oUri = new Uri(oMethod.m_szInUrl);
                    string[] aSegments = oUri.Segments;
                    // aSegments.Length > nIndex_Name already implies the first length test;
                    // together they keep both indexed reads in range before the texts are
                    // compared.
                    if (aSegments != null && aSegments.Length > nIndex_GetType && aSegments.Length > nIndex_Name &&
                        aSegments[nIndex_GetType] == "geo/" && aSegments[nIndex_Name] == "MTile")
                    {
                        PointManVS.model.AppDataRawResult oResult = oAppData.ReadLayerMTileRaw(oMethod.m_nID, oUri, this.Project);
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                        {
                            this.getMTile_onRawComplete(oResult);
                        });
                    }

                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.runMTile", oErr);
                }
            }

            public void getMTile_onRawComplete(PointManVS.model.AppDataRawResult oResult)
            {
                try
                {
                    String sz = "MapTE.getMTileCallback(" + oResult.m_nID + ", 'file://" + oResult.m_szFile + "');";
                    Main.EvaluateJavaScriptAsync(sz);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.getMTile_onRawComplete", oErr);
                }
            }

            [JavascriptInterface]
            [Export("getOsmTile")]
            public void getOsmTile(int nID, String szInUrl)
            {
                try
                {
                    PointManVS.Droid.ui.JSBridgeMethod oMethod = new PointManVS.Droid.ui.JSBridgeMethod();
                    oMethod.m_nID = nID;
                    oMethod.m_szInUrl = szInUrl;

                    this.Pool.QueueUserWorkItem(() =>
                    {
                        this.runOsmTile(oMethod);
                    });
                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.getOsmTile", oErr);
                }
            }

            /// <summary>
            /// Unlike the API routes, the tile coordinates come from fixed positions: segments 1, 2
            /// and 3, with their trailing slash removed, are zoom, x and y. The check needs more
            /// than four segments, so another segment must follow y. For example, a path
            /// /12/654/1583/tile.png gives z 12, x 654 and y 1583. Non-numeric values make
            /// int.Parse throw, and the request is only logged.
            /// </summary>
            protected void runOsmTile(Object o)
            {
                try
                {
                    PointManVS.Droid.ui.JSBridgeMethod oMethod = o as PointManVS.Droid.ui.JSBridgeMethod;

                    PointManVS.db.AppData oAppData = PointManVS.db.AppData.get();
                    Uri oUri = new Uri(oMethod.m_szInUrl);
                    string[] aSegments = oUri.Segments;


                    if (aSegments != null && aSegments.Length > 4)
                    {
                        int z = int.Parse(aSegments[1].TrimEnd('/'));
                        int x = int.Parse(aSegments[2].TrimEnd('/'));
                        int y = int.Parse(aSegments[3].TrimEnd('/'));

                        // Tiles are read through the project's source with ID "open-street-maps".
                        // The reader receives the coordinates in x, y, z order, followed by the
                        // request ID.
                        PointManVS.model.GeoSource oSource = this.State.m_oProject.getSource("open-street-maps");

                        PointManVS.model.AppDataRawResult oResult = oAppData.ReadLayerOsmTileRaw(oSource, x, y, z, oMethod.m_nID);
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                        {
                            this.getOsmTile_onRawComplete(oResult);
                        });
                    }

                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.runOsmTile", oErr);
                }
            }

            public void getOsmTile_onRawComplete(PointManVS.model.AppDataRawResult oResult)
            {
                try
                {
                    // Same reply shape as getMTile_onRawComplete, but it calls
                    // MapTE.getOsmTileCallback.
                    String sz = "MapTE.getOsmTileCallback(" + oResult.m_nID + ", 'file://" + oResult.m_szFile + "');";
                    Main.EvaluateJavaScriptAsync(sz);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.getOsmTile_onRawComplete", oErr);
                }
            }

            // 4. HTML5 Utils
            [JavascriptInterface]
            [Export("onKeyboardFocus")]
            public void onKeyboardFocus(string szField, string szType, String szSubType, String szDecimalPlaces)
            {
                try
                {
                    App.e("JSBridge.onKeyboardFocus", szField);
                    State.m_oWebView.m_szKeyboardFieldID = (szField == null) ? "" : szField;
                    State.m_oWebView.m_szKeyboardFieldType = (szType == null) ? "" : szType;
                    State.m_oWebView.m_szKeyboardFieldSubType = (szSubType == null) ? "" : szSubType;
                    State.m_oWebView.m_szKeyboardFieldDecimal = (szDecimalPlaces == null) ? "" : szDecimalPlaces;
                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.onKeyboardFocus", oErr);
                }
            }

            // 5. JSBridge 
            [JavascriptInterface]
            [Export("setSetting")]
            public void setSetting(String szID, String szValue)
            {
                try
                {
                    PointManVS.db.AppSettings oSettings = App.get().getAppSettings();
                    if ("bFeatureLockEnabled" == szID)
                    {
                        oSettings.bFeatureLockEnabled = szValue.Equals("true");
                    }
                    else if ("szFeatureLockSystem" == szID)
                    {
                        oSettings.szFeatureLockSystem = szValue;
                    }
                    else if ("szFeatureLockComponent" == szID)
                    {
                        oSettings.szFeatureLockComponent = szValue;
                    }
                    else if ("szPedigreeMethod" == szID)
                    {
                        oSettings.szPedigreeMethod = szValue;
                    }
                    else if ("szPedigreeQualityLevel" == szID)
                    {
                        oSettings.szPedigreeQualityLevel = szValue;
                    }
                    else if ("szAntennaHeight" == szID)
                    {
                        oSettings.m_szAntennaHeight = szValue;
                    }


                    oSettings.Save();
                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.setSetting", oErr);
                }
            }

            [JavascriptInterface]
            [Export("getSetting")]
            public String getSetting(String szID)
            {
                String sz = "";
                try
                {
                    PointManVS.db.AppSettings oSettings = App.get().getAppSettings();
                    // OpenMapLocation is either the last saved view for this project or, when that
                    // option is off, a [lon, lat, zoom] array built from the project's start point
                    // and start zoom, for example [-1.5, 52.4, 12].
                    if ("OpenMapLocation" == szID)
                    {
                        if (oSettings.m_bSetLocationToLastOnOpen)
                        {
                            sz = PointManVS.db.AppSettings.LoadMapLocation(this.State.m_oProject);
                        }
                        else
                        {
                            sz = "[" + this.State.m_oProject.m_oStart.getLon() + ", " + this.State.m_oProject.m_oStart.getLat() + ", "
                                     + this.State.m_oProject.m_nStartZoomLevel + "]";
                        }
                    }
                    else if ("bSetLocationViaGPSOnOpen" == szID)
                    {
                        sz = oSettings.m_bSetLocationViaGPSOnOpen ? "true" : "false";
                    }
                    else if ("bIsLocatorMode" == szID)
                    {
                        // Always "false" on this platform, whatever the stored settings.
                        sz = "false";
                    }
                    else if ("bGPSModeOnNewPlaceMark" == szID)
                    {
                        sz = oSettings.m_bGPSModeOnNewPlaceMark ? "true" : "false";
                    }
                    else if ("bShowPedigreeOptions" == szID)
                    {
                        sz = oSettings.bShowPedigreeOptions ? "true" : "false";
                    }
                    else if ("bShowStakeMenu" == szID)
                    {
                        sz = oSettings.bShowStakeMenu ? "true" : "false";
                    }
                    else if ("bShowSnapMenu" == szID)
                    {
                        sz = oSettings.bShowSnapMenu ? "true" : "false";
                    }
                    else if ("bShowDirectionsMenu" == szID)
                    {
                        sz = oSettings.bShowDirectionsMenu ? "true" : "false";
                    }
                    else if ("bShowFeatureLockMenu" == szID)
                    {
                        sz = oSettings.bShowFeatureLockMenu ? "true" : "false";
                    }
                    else if ("bFeatureLockEnabled" == szID)
                    {
                        sz = oSettings.bFeatureLockEnabled ? "true" : "false";
                    }
                    else if ("szFeatureLockSystem" == szID)
                    {
                        sz = oSettings.szFeatureLockSystem;
                    }
                    else if ("szFeatureLockComponent" == szID)
                    {
                        sz = oSettings.szFeatureLockComponent;
                    }
                    else if ("bShowSplitJoinMenu" == szID)
                    {
                        sz = oSettings.bShowSplitJoinMenu ? "true" : "false";
                    }
                    else if ("bShowFeatureVertices" == szID)
                    {
                        sz = oSettings.bShowFeatureVertices ? "true" : "false";
                    }
                    else if ("szPedigreeMethod" == szID)
                    {
                        sz = oSettings.szPedigreeMethod;
                    }
                    else if ("szPedigreeQualityLevel" == szID)
                    {
                        sz = oSettings.szPedigreeQualityLevel;
                    }
                    else if ("szAntennaHeight" == szID)
                    {
                        sz = oSettings.m_szAntennaHeight;
                    }
                    else if ("szUnits" == szID)
                    {
                        // m_nUnitOfMeasure indexes this array: 0 gives "Metric" and 1 gives
                        // "Imperial". Any other value throws, and the method returns "".
                        var aList = new [] { "Metric", "Imperial" };
                        sz = aList[oSettings.m_nUnitOfMeasure];
                    }
                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.getSetting", oErr);
                }

                return sz;
            }
            [JavascriptInterface]
            [Export("getText")]
            public String getText(String szID)
            {
                String sz = "";
                try
                {
                    if ("txt_valid_line_2_points" == szID)
                    {
                        sz = PointManVS.App.r(szID);
                    }
                    else if ("txt_valid_poly_3_points" == szID)
                    {
                        sz = PointManVS.App.r(szID);
                    }
                }
                catch (System.Exception oErr)
                {
                    PointManVS.App.e("JSBridge.getText", oErr);
                }

                return sz;
            }
            [JavascriptInterface]
            [Export("getDisplayUoMTxt")]
            public String getDisplayUoMTxt(String szField, String szValue)
            {
                String sz = szValue;
                try
                {
                    sz = PointManVS.model.PlaceMarkData.getDisplayUoMTxt(PointManVS.App.get().getAppSettings().m_nUnitOfMeasure, szField, szValue);
                }
                catch (System.Exception oErr)
                {
                    PointManVS.App.e("JSBridge.getDisplayUoMTxt", oErr);
                }

                return sz;
            }
            [JavascriptInterface]
            [Export("getPMVersion")]
            public String getPMVersion()
            {
                String sz = "";
                try
                {
                    sz = PointManVS.App.GetAppVersion();
                }
                catch (System.Exception oErr)
                {
                    PointManVS.App.e("JSBridge.getPMVersion", oErr);
                }

                return sz;
            }
            [JavascriptInterface]
            [Export("isLocalMode")]
            public String isLocalMode()
            {
                String sz = "false";
                try
                {
                    sz = PointManVS.db.AppData.get().isLocalMode() ? "true" : "false";
                }
                catch (System.Exception oErr)
                {
                    PointManVS.App.e("JSBridge.isLocalMode", oErr);
                }

                return sz;
            }

            [JavascriptInterface]
            [Export("showToast")]
            public void showToast(String szText)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        PointManVS.ui.Toast.Show(szText);
                    }
                    catch (System.Exception oErr)
                    {
                        PointManVS.App.e("JSBridge.showToast", oErr);
                    }
                });
            }
            [JavascriptInterface]
            [Export("showToast")]
            public void showToast(String szText, int nOffset)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        PointManVS.ui.Toast.Show(szText, nOffset);
                    }
                    catch (System.Exception oErr)
                    {
                        PointManVS.App.e("JSBridge.showToast", oErr);
                    }
                });
            }
            [JavascriptInterface]
            [Export("showProgress")]
            public void showProgress(String szText)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (State.m_oProgDlg != null)
                        {
                            State.m_oProgDlg.Hide();
                            State.m_oProgDlg = null;
                        }

                        State.m_oProgDlg = new PointManVS.ui.ProgressDlg();
                        State.m_oProgDlg.Show(szText);
                    }
                    catch (System.Exception oErr)
                    {
                        PointManVS.App.e("JSBridge.showProgress", oErr);
                    }
                });

            }
            [JavascriptInterface]
            [Export("hideProgress")]
            public void hideProgress()
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (State.m_oProgDlg != null)
                        {
                            State.m_oProgDlg.Hide();
                            State.m_oProgDlg = null;
                        }
                    }
                    catch (System.Exception oErr)
                    {
                        PointManVS.App.e("JSBridge.hideProgress", oErr);
                    }
                });
            }

            [JavascriptInterface]
            [Export("showAlert")]
            public void showAlert(String szTitle, String szText, String szOK)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {

                        PointManVS.ui.AppDlg oAlert = new PointManVS.ui.AppDlg(szTitle, szText);
                        oAlert.SetCloseBtn(szOK, (object sender, EventArgs e) =>
                        {
                            onCloseDlg();
                        });
                        oAlert.Show();

                    }
                    catch (System.Exception oErr)
                    {
                        PointManVS.App.e("JSBridge.showProgress", oErr);
                    }
                });
            }

            [JavascriptInterface]
            [Export("showDialog")]
            public void showDialog(String szTitle, String szText, String szOK, String szCancel, String szCallback)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {

                        PointManVS.ui.AppDlg oDialog = new PointManVS.ui.AppDlg(szTitle, szText);
                        oDialog.SetPositiveBtn(szOK, (object sender, EventArgs e) =>
                        {
                            if (szCallback != null && szCallback.Length > 0)
                            {
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    Main.EvaluateJavaScriptAsync(szCallback + "(true);");
                                });
                            }
                        });

                        oDialog.SetNegativeBtn(szCancel, (object sender, EventArgs e) =>
                        {
                            if (szCallback != null && szCallback.Length > 0)
                            {
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    Main.EvaluateJavaScriptAsync(szCallback + "(false);");
                                });
                            }
                        });

                        oDialog.Show();

                    }
                    catch (System.Exception oErr)
                    {
                        PointManVS.App.e("JSBridge.showDialog", oErr);
                    }
                });
            }

            [JavascriptInterface]
            [Export("showUpgradeDialog")]
            public void showUpgradeDialog(String szText, String szProductFeatureName)
            {
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            PointManVS.ui.AppDlg oDialog = new PointManVS.ui.AppDlg("License Expired", szText);
                            oDialog.SetPositiveBtn(PointManVS.App.r("menu_renew"), (object sender, EventArgs e) =>
                            {
                                PointManVS.analytics.AnalyticsManager.get().logEvent(PointManVS.analytics.AnalyticsManager.AppEvents.EVENT_UPGRADE_PLUS_BTN_PRESSED,
                                               PointManVS.analytics.AnalyticsManager.AppEvents.PARAM_NAME_PRODUCT_FEATURE_NAME,
                                               szProductFeatureName);
                                PointManVS.App.get().getLicenseMgr().RenewLicense(PointManVS.App.get());
                            });

                            oDialog.m_oPositiveBtn.ImageRC = "dialog_btn_blue.9.png";
                            oDialog.m_oPositiveBtn.TextColor = Xamarin.Forms.Color.FromRgb(255, 255, 255);
                            oDialog.Show();

                        }
                        catch (System.Exception oErr)
                        {
                            PointManVS.App.e("JSBridge.showUpgradeDialog", oErr);
                        }
                    });
                }
            }

            [JavascriptInterface]
            [Export("takePhoto")]
            public void takePhoto(String szCallback)
            {
                try
                {
                    String szFile = System.IO.Path.Combine(PointManVS.db.AppData.get().getTopCacheDir(), "photo.jpg");

                    State.m_oPhotoPage = new PointManVS.Droid.ui.PhotoPage();
                    State.m_oPhotoPage.TakePhoto(szFile, (bool bOK, double dCompass, PointManVS.model.GeoPointPedigree oLocation) =>
                    {
                        State.m_oPhotoPage = null;
                        takePhotoComplete(szCallback, bOK, dCompass, oLocation);
                    });
                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.takePicture", oErr);
                }
            }

            /// <summary>
            /// Calls szCallback(ok, compass, location) in the page. A NaN compass is sent as null.
            /// A location is sent as an object whose geometry is a Point with [lon, lat]
            /// coordinates and whose properties are renamed through ToFieldName; with no location,
            /// null is sent.
            /// </summary>
            public void takePhotoComplete(String szCallback, bool bOK, double dCompass, PointManVS.model.GeoPointPedigree oPoint)
            {
                try
                {
                    String szOK = bOK ? "true" : "false";
                    String szCompass = "null";
                    String szLoc = "null";

                    // NaN is the only value treated as missing. Any other value, for example
                    // 271.5, is written as its default string form.
                    if (!double.IsNaN(dCompass))
                    {
                        szCompass = "" + dCompass;
                    }

                    if (oPoint != null)
                    {
                        PointManVS.json.JSONObject oGeom = new PointManVS.json.JSONObject();
                        PointManVS.json.JSONObject oProperties = new PointManVS.json.JSONObject();
                        PointManVS.json.JSONObject oGeomInner = new PointManVS.json.JSONObject();
                        oGeom.Put("geometry", oGeomInner);
                        oGeom.Put("properties", oProperties);

                        PointManVS.json.JSONArray oArr = new PointManVS.json.JSONArray();
                        oArr.Put(oPoint.getLon());
                        oArr.Put(oPoint.getLat());
                        oGeomInner.Put("coordinates", oArr);
                        oGeomInner.Put("type", "Point");

                        // Properties are copied in index order. The value is read with its
                        // original key, then stored under the name returned by
                        // PlaceMarkData.ToFieldName.
                        for (int ii = 0; ii < oPoint.m_oProperties.size(); ++ii)
                        {
                            String szKey = oPoint.m_oProperties.getKey(ii);
                            String szValue = oPoint.m_oProperties.get(szKey);
                            String szField = PointManVS.model.PlaceMarkData.ToFieldName(szKey);
                            oProperties.Put(szField, szValue);
                        }

                        szLoc = oGeom.ToString();
                    }

                    this.Main.EvaluateJavaScriptAsync(szCallback + "(" + szOK + ", " + szCompass + ", " + szLoc + ");");
                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.takePhotoComplete", oErr);
                }
            }

            [JavascriptInterface]
            [Export("browseFile")]
            public void browseFile(String szCallback, String szTitle, String szIndex, String szFeatureJSON)
            {
                try
                {
                    State.m_oFilePage = new PointManVS.Droid.ui.FilePage();
                    State.m_oFilePage.BrowseFile(new String[] { ".pdf" },
                        new PointManVS.Droid.ui.FilePage.FilePage_OnComplete((bool bOK, String szFileName, String szFilePath) =>
                        {
                            State.m_oFilePage = null;
                            browseFileComplete(szCallback, bOK, szFileName, szFilePath, szTitle, szIndex, szFeatureJSON);
                        }), 
                        new PointManVS.Droid.ui.FilePage.FilePage_EvaluateJavaScriptAsync(Main.EvaluateJavaScriptAsync));
                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.browseFile", oErr);
                }
            }
		   
			/// <summary>
			/// Only the string "true" marks the selection as a directory. If no picker is open, the
			/// null-conditional turns the call into a no-op.
			/// </summary>
			[JavascriptInterface]
			[Export("browseFileSelect")]
			public void browseFileSelect(String szFile, String szDir)
			{
				try
				{
					State.m_oFilePage?.OnSelect(szFile, szDir == "true");
				}
				catch (System.Exception oErr)
				{
					App.e("JSBridge.browseFileSelect", oErr);
				}
			}
			
			/// <summary>
			/// Passes a cancel from the page to the open picker; a no-op when none is open.
			/// </summary>
			[JavascriptInterface]
			[Export("browseFileCancel")]
			public void browseFileCancel()
			{
				try
				{
					State.m_oFilePage?.OnCancel();
				}
				catch (System.Exception oErr)
				{
					App.e("JSBridge.browseFileCancel", oErr);
				}
			}
            
            /// <summary>
            /// On success the chosen file is copied over viewer.pdf in the top cache directory,
            /// replacing any earlier copy, and the element is given that path and the display name.
            /// On cancel the page callback receives (false, null). A failed copy is only logged.
            /// </summary>
            public void browseFileComplete(String szCallback, bool bOK, String szFileName, String szFile, String szTitle, 
                                           String szIndex, String szFeatureJSON)
            {
                try
                {
                    if (bOK)
                    {
                        String szOutPath = System.IO.Path.Combine(PointManVS.db.AppData.get().getTopCacheDir(), "viewer.pdf");
                        File.Copy(szFile, szOutPath, true);

                        this.Main.Element?.onNewFile(szCallback, szTitle, szFileName, szOutPath, szIndex, szFeatureJSON);
                    }
                    else
                    {
                        this.Main.EvaluateJavaScriptAsync(szCallback + "(false, null);");
                    }

                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.browseFileComplete", oErr);
                }
            }

            [JavascriptInterface]
            [Export("onBuildSendHeaders")]
            public void onBuildSendHeaders(String szFeaturesJson, String szSendProject, String szCallback)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {

                        String szIncludeProjectFile = szSendProject;

                        var oApp = App.get();
                        var oReader = (PointManVS.db.GeoReader) PointManVS.db.AppData.get().getAppDataReader();


                        PointManVS.model.ProjectData oProject = this.State.m_oProject;

                        List<PointManVS.model.PlaceMarkData> aData = new List<PointManVS.model.PlaceMarkData>();
                        List<String> aTypes = new List<string>();
                        bool bDryRun = true;
                        // CompareTo returns 0 only for an exact match, so only "true" includes the
                        // project file. A null szSendProject compares as greater and gives false.
                        bool bIncludeProjectFile = "true".CompareTo(szIncludeProjectFile) == 0;
                        PointManVS.utils.ListHash<bool> oIgnoreColumns = new PointManVS.utils.ListHash<bool>();
                        bool bShpIncludePrj = false;


                        // The JSON must be an array; otherwise the cast throws and the request is
                        // only logged, with no callback to the page.
                        PointManVS.json.JSONArray aFeatures = (PointManVS.json.JSONArray) new PointManVS.json.JSONTokener(szFeaturesJson).NextValue();
                        for (int ii = 0; ii < aFeatures.Count; ++ii)
                        {
                            PointManVS.json.JSONObject oFeatureJSON = aFeatures.GetJSONObject(ii);
                            var oData = oReader.ParsePlacemark(oProject, oFeatureJSON);
                            aData.Add(oData);
                        }


                        aTypes.Add("csv");

                        // The completion is posted to the main thread before the header list is
                        // read and the script is run.
                        PointManVS.ui.SendAsync.SendAsync_OnSendAsyncComplete oCallback = (bool bOK, PointManVS.ui.SendAsyncData oData) =>
                        {
                            {
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    try
                                    {
                                        if (bOK)
                                        {
                                            PointManVS.json.JSONArray aHeaderList = new PointManVS.json.JSONArray();
                                            for (int ii = 0; ii < oData.m_aCsvHeaderList.Count; ++ii)
                                            {
                                                aHeaderList.Add(oData.m_aCsvHeaderList[ii]);
                                            }

                                            PointManVS.json.JSONArray aProjectList = new PointManVS.json.JSONArray();
                                            aProjectList.Add(this.State.m_oProject.m_szName);


                                            this.Main.EvaluateJavaScriptAsync(szCallback + "(" + aHeaderList.ToString() + ", " + aProjectList.ToString() + ");");
                                        }
                                        else
                                        {
                                            this.Main.EvaluateJavaScriptAsync(szCallback + "([], '');");
                                        }

                                    }
                                    catch (System.Exception oErr)
                                    {
                                        App.e("JSBridge.onBuildSendHeaders", oErr);
                                    }

                                });
                            }
                        };

                        // Passes the project name as the base file name, an empty EPSG string, no
                        // ignored columns and no .prj option.
                        new PointManVS.ui.SendAsync(oProject, aData, aTypes, bDryRun, bIncludeProjectFile, oProject.m_szName, oIgnoreColumns, bShpIncludePrj, "", oCallback).Execute();



                    }
                    catch (System.Exception oErr)
                    {
                        App.e("JSBridge.onBuildSendHeaders", oErr);
                    }

                });
            }

            [JavascriptInterface]
            [Export("onSendFiles")]
            public void onSendFiles(String szFeaturesJson, String szTypesJson, String szBaseFileName, String szIgnoreColumnsJson, 
                                    String szShpIncludePrj, String szEpsgWKT, String szSendProject)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {

                        var oApp = App.get();
                        var oReader = (PointManVS.db.GeoReader) PointManVS.db.AppData.get().getAppDataReader();


                        PointManVS.model.ProjectData oProject = this.State.m_oProject;

                        List<PointManVS.model.PlaceMarkData> aData = new List<PointManVS.model.PlaceMarkData>();
                        List<String> aTypes = new List<string>();
                        bool bDryRun = false;
                        // These two flags use direct string equality, so only the exact text
                        // "true" turns them on; null or "True" leaves them off.
                        bool bIncludeProjectFile = szSendProject == "true";
                        PointManVS.utils.ListHash<bool> oIgnoreColumns = new PointManVS.utils.ListHash<bool>();
                        bool bShpIncludePrj = szShpIncludePrj == "true";


                        PointManVS.json.JSONArray aFeatures = (PointManVS.json.JSONArray) new PointManVS.json.JSONTokener(szFeaturesJson).NextValue();
                        for (int ii = 0; ii < aFeatures.Count; ++ii)
                        {
                            PointManVS.json.JSONObject oFeatureJSON = aFeatures.GetJSONObject(ii);
                            var oData = oReader.ParsePlacemark(oProject, oFeatureJSON);
                            aData.Add(oData);
                        }

                        PointManVS.json.JSONArray aTypeList = (PointManVS.json.JSONArray) new PointManVS.json.JSONTokener(szTypesJson).NextValue();
                        for (int ii = 0; ii < aTypeList.Count; ++ii)
                        {
                            String szType = aTypeList.GetString(ii);
                            aTypes.Add(szType);
                        }

                        // Each entry is a [fieldName, flag] pair. Only pairs whose flag is the
                        // string "true" go into oIgnoreColumns; for example,
                        // [["Notes","true"],["ID","false"]] yields just Notes.
                        PointManVS.json.JSONArray aIgnoreColumns = (PointManVS.json.JSONArray) new PointManVS.json.JSONTokener(szIgnoreColumnsJson).NextValue();
                        for (int ii = 0; ii < aIgnoreColumns.Count; ++ii)
                        {
                            PointManVS.json.JSONArray aSetting = aIgnoreColumns.GetJSONArray(ii);

                            { 
                                String szFieldName = aSetting.GetString(0);
                                String szIncluded = aSetting.GetString(1);

                                if (szIncluded != null && szIncluded == "true")
                                {
                                    oIgnoreColumns.put(szFieldName, true);
                                }
                            }
                        }

                        PointManVS.ui.SendAsync.SendAsync_OnSendAsyncComplete oCallback = (bool bOK, PointManVS.ui.SendAsyncData oData) =>
                        {
                            {
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    try
                                    {
                                        if (bOK)
                                        {
                                            // SEND_MULTIPLE is used for more than one file and
                                            // SEND otherwise. With no files, the email carries a
                                            // subject and body but no attachment.
                                            Android.Content.Intent email = new Intent(oData.m_aFiles.Count > 1 ? "android.intent.action.SEND_MULTIPLE" : "android.intent.action.SEND");

                                            email.SetType("message/rfc822");
                                            email.PutExtra(Intent.ExtraSubject, oData.m_szSubject);
                                            // The body is converted from HTML with fromHtml and
                                            // then flattened to plain text by ToString.
                                            email.PutExtra(Intent.ExtraText, fromHtml(oData.m_szBody).ToString());

                                            if (oData.m_aFiles.Count == 1)
                                            {
                                                // Files are shared as SendFileContentProvider URIs,
                                                // and read permission for them is added to the flags
                                                // already set, so the receiving app can open them.
                                                var oFileUri = PointManVS.Droid.db.SendFileContentProvider.fromFileToUri(new Java.IO.File(oData.m_aFiles[0]));


                                                email.PutExtra(Intent.ExtraStream, oFileUri);
                                                email.SetFlags(ActivityFlags.GrantReadUriPermission | email.Flags);
                                            }
                                            else if (oData.m_aFiles.Count > 1)
                                            {
                                                List<IParcelable> oFileURIs = new List<IParcelable>();
                                                for (int ii = 0; ii < oData.m_aFiles.Count; ++ii)
                                                {
                                                    var oFileUri = PointManVS.Droid.db.SendFileContentProvider.fromFileToUri(new Java.IO.File(oData.m_aFiles[ii]));

                                                    oFileURIs.Add(oFileUri);
                                                }
                                                email.PutParcelableArrayListExtra(Intent.ExtraStream, oFileURIs);
                                                email.SetFlags(ActivityFlags.GrantReadUriPermission | email.Flags);
                                            }

                                            // The chooser title is "Send " followed by the subject
                                            // the send produced.
                                            MainActivity.get().StartActivity(Intent.CreateChooser(email, "Send " + oData.m_szSubject));
                                        }

                                    }
                                    catch (System.Exception oErr)
                                    {
                                        App.e("JSBridge.onSendFiles", oErr);
                                    }

                                });
                            }
                        };

                        PointManVS.ui.SendAsync oSendAsync = new PointManVS.ui.SendAsync(oProject, aData, aTypes, bDryRun, bIncludeProjectFile, szBaseFileName, oIgnoreColumns, bShpIncludePrj, szEpsgWKT, oCallback);
                        oSendAsync.Execute();
                    }
                    catch (System.Exception oErr)
                    {
                        App.e("JSBridge.onSendFiles", oErr);
                    }

                });
            }

            /// <summary>
            /// Stores the map centre on the element directly on the bridge thread, without posting
            /// to the main thread.
            /// </summary>
            [JavascriptInterface]
            [Export("onMapMove")]
            public void onMapMove(Double dLon, Double dLat)
            {
                try
                {
                    Main.Element.m_dCenterLon = dLon;
                    Main.Element.m_dCenterLat = dLat;
                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.onMapMove", oErr);
                }
            }

            /// <summary>
            /// Stores the visible span and zoom level on the element, also directly on the bridge
            /// thread.
            /// </summary>
            [JavascriptInterface]
            [Export("onMapMoveZoom")]
            public void onMapMoveZoom(double dMapSpanLon, double dMapSpanLat, int nZoom)
            {
                try
                {
                    Main.Element.m_dViewSpanLon = dMapSpanLon;
                    Main.Element.m_dViewSpanLat = dMapSpanLat;
                    Main.Element.m_nZoom = nZoom;
                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.onMapMoveZoom", oErr);
                }
            }

            /// <summary>
            /// Returns an ID from UidUtils.globalUid; generateLocalUID below uses UidUtils.localUid
            /// instead.
            /// </summary>
            [JavascriptInterface]
            [Export("generateUUID")]
            public String generateUUID()
            {
                return PointManVS.utils.UidUtils.globalUid();
            }

            [JavascriptInterface]
            [Export("generateLocalUID")]
            public String generateLocalUID()
            {
                return PointManVS.utils.UidUtils.localUid();
            }

            [JavascriptInterface]
            [Export("toMeters")]
            public String toMeters(String szFeet)
            {
                String sz = szFeet;
                try
                {
                    const double dMétersToFeet = 3.2808399d;
                    if (sz.Length > 0)
                    {
                        double dFeet = double.Parse(sz) / dMétersToFeet;
                        int nPrecision = 4;
                        dFeet = PointManVS.utils.StrUtils.round(dFeet, nPrecision);
                        sz = "" + dFeet;
                    }
                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.toMeters", oErr);
                }

                return sz;
            }

            [JavascriptInterface]
            [Export("toFeet")]
            public String toFeet(String szMeters)
            {
                String sz = szMeters;
                try
                {
                    const double dMétersToFeet = 3.2808399d;
                    if (sz.Length > 0)
                    {
                        double dFeet = double.Parse(sz) * dMétersToFeet;
                        int nPrecision = 4;
                        dFeet = PointManVS.utils.StrUtils.round(dFeet, nPrecision);
                        sz = "" + dFeet;
                    }
                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.toFeet", oErr);
                }

                return sz;
            }

            [JavascriptInterface]
            [Export("getDeviceName")]
            public String getDeviceName()
            {
                return (PointManVS.utils.StrUtils.toTitleCase(Build.Model) + " " + PointManVS.utils.StrUtils.toTitleCase(Build.Manufacturer));
            }

            [JavascriptInterface]
            [Export("log")]
            public void log(String szData)
            {
                App.e("weblog", szData);
            }

            [JavascriptInterface]
            [Export("isIOS")]
            public bool isIOS()
            {
                return false;
            }




            // Product Feature Manager
            [JavascriptInterface]
            [Export("getIsFeatureEnabled")]
            public String getIsFeatureEnabled(String szFeatureName)
            {
                String sz = "";
                try
                {
                    sz = PointManVS.App.get().getProductFeaturesMgr().isFeatureEnabled(szFeatureName) ? "true" : "false";
                }
                catch (System.Exception oErr)
                {
                    PointManVS.App.e("JSBridge.getIsFeatureEnabled", oErr);
                }

                return sz;
            }

            [JavascriptInterface]
            [Export("onRenew")]
            public void onRenew()
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        this.Main?.Element?.onLicenseRenew();
                    }
                    catch (System.Exception oErr)
                    {
                        PointManVS.App.e("JSBridge.onRenew", oErr);
                    }
                });
            }



            [JavascriptInterface]
            [Export("onShowFileDlg")]
            public void onShowFileDlg(String szID, String szAccept, String szCallback)
            {
                try
                {
                    String[] aAccepts = szAccept.Split(',');

                    State.m_oFilePage = new PointManVS.Droid.ui.FilePage();
                    State.m_oFilePage.BrowseFile(aAccepts,
                        new PointManVS.Droid.ui.FilePage.FilePage_OnComplete((bool bOK, String szFileName, String szFilePath) =>
                        {
                            State.m_oFilePage = null;
                            onShowFileDlgComplete(szCallback, bOK, szFileName, szFilePath, szID);                            
                        }),
                        new PointManVS.Droid.ui.FilePage.FilePage_EvaluateJavaScriptAsync(this.Main.EvaluateJavaScriptAsync));
                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.onShowFileDlg", oErr);
                }
            }

            /// <summary>
            /// On success, copies the file to "import" plus its lower-cased extension in the top
            /// cache directory, so Roads.KMZ becomes import.kmz and replaces an earlier import. It
            /// then calls szCallback(id, path, name) with each value quoted as a JavaScript string.
            /// A cancelled pick sends nothing to the page.
            /// </summary>
            public void onShowFileDlgComplete(String szCallback, bool bOK, String szFileName, String szFile, String szID)
            {
                try
                {
                    if (bOK)
                    {
                        String szExt = System.IO.Path.GetExtension(szFile).ToLower();

                        String szOutPath = System.IO.Path.Combine(PointManVS.db.AppData.get().getTopCacheDir(), "import" + szExt);
                        File.Copy(szFile, szOutPath, true);

                        this.Main.EvaluateJavaScriptAsync(szCallback + "(" + PointManVS.json.JSONTokener.quoteStr(szID) + ", " +
                                              PointManVS.json.JSONTokener.quoteStr(szOutPath) + ", " +
                                              PointManVS.json.JSONTokener.quoteStr(szFileName) + ");");
                    }

                }
                catch (System.Exception oErr)
                {
                    App.e("JSBridge.onShowFileDlgComplete", oErr);
                }
            }

            [JavascriptInterface]
            [Export("onRebootMap")]
            public void onRebootMap()
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        this.Main?.Element?.onRebootMap();
                    }
                    catch (System.Exception oErr)
                    {
                        PointManVS.App.e("JSBridge.onRebootMap", oErr);
                    }
                });
            }

            [JavascriptInterface]
            [Export("isAWS")]
            public String isAWS()
            {
                if (PointManVS.db.AppData.get().isAWS())
                {
                    return "true";
                }
                else
                {
                    return "false";
                }
            }

            [JavascriptInterface]
            [Export("logAnalyticsEvent")]
            public void logAnalyticsEvent(String szEventID, String szParamName, String szParamValue)
            {
                try
                {
                    if (!String.IsNullOrEmpty(szParamName) && !String.IsNullOrEmpty(szParamValue))
                    {
                        PointManVS.analytics.AnalyticsManager.get().logEvent(szEventID, szParamName, szParamValue);
                    }
                    else
                    {
                        PointManVS.analytics.AnalyticsManager.get().logEvent(szEventID);
                    }

                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.logAnalyticsEvent", oErr);
                }
            }

            [JavascriptInterface]
            [Export("onQuickSearch")]
            public void onQuickSearch(String szTerm)
            {

                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            this.Main?.Element?.onQuickSearch(szTerm);
                        }
                        catch (System.Exception oErr)
                        {
                            PointManVS.App.e("JSBridge.onQuickSearch", oErr);
                        }
                    });
                }
            }

            /// <summary>
            /// Converts HTML to a spanned string. On API 24 and later the overload with the legacy
            /// mode flag is used; older versions use the single-argument form.
            /// </summary>
            public static ISpanned fromHtml(string source)
            {
                if ((int)global::Android.OS.Build.VERSION.SdkInt >= 24)
                    return Html.FromHtml(source, FromHtmlOptions.ModeLegacy);

                return Html.FromHtml(source);
            }

            /// <summary>
            /// Background task that downloads one map file into the open-file directory and offers
            /// it to other apps. OnPreExecute shows a progress dialog and RunInBackground fetches
            /// the file. OnPostExecute launches a chooser on success and hides the dialog in every
            /// case.
            /// </summary>
            private class OpenFileEx : PointManVS.utils.AsyncTask
            {
                protected PointManVS.model.ProjectData m_oProject;
                protected PointManVS.model.PlaceMarkData m_oData;
                protected String m_szCallback;
                protected String m_szFileName;
                protected String m_szFileID;

                protected String m_szDataFile = "";
                /// <summary>
                /// Created together with the task, so the dialog hidden in OnPostExecute is the
                /// same one shown in OnPreExecute.
                /// </summary>
                protected PointManVS.ui.ProgressDlg m_oProgDlg = new PointManVS.ui.ProgressDlg();

                public OpenFileEx(PointManVS.model.ProjectData oProject,
                                    PointManVS.model.PlaceMarkData oData,
                                    String szCallback, String szFileID, String szFileName)
                {
                    this.m_oProject = oProject;
                    this.m_oData = oData;
                    this.m_szCallback = szCallback;
                    this.m_szFileID = szFileID;
                    this.m_szFileName = szFileName;
                }

                protected override void OnPreExecute()
                {
                    try
                    {
                        m_oProgDlg.Show(PointManVS.App.r("txt_read_file"));
                    }
                    catch (System.Exception oErr)
                    {
                        PointManVS.App.e("WebMapViewRenderer.OpenFileEx.OnPreExecute", oErr);
                    }
                }

                protected override bool RunInBackground()
                {
                    try
                    {
                        PointManVS.db.AppData oAppData = PointManVS.db.AppData.get();
                        String szDir = oAppData.getOpenFileDir();

                        // The open-file directory is deleted and recreated on every open, so only
                        // the latest downloaded file remains in it.
                        PointManVS.utils.FileUtils.DeleteDir(szDir);
                        Directory.CreateDirectory(szDir);

                        // Falls back to the project's own source when the feature's table has no
                        // source of its own.
                        PointManVS.model.GeoSource oSource = this.m_oProject.getSource(this.m_oData.m_szTableID);
                        if (oSource == null)
                        {
                            oSource = this.m_oProject.getProjectSource();
                        }

                        // Resolves the target path and accepts it only if it stays inside the
                        // open-file directory. A file name such as ../x.txt resolves outside the
                        // prefix, and the task returns false without downloading. The prefix
                        // carries a trailing separator, so a sibling folder whose name only begins
                        // with the directory's name is not accepted.
                        String szBaseDir = System.IO.Path.GetFullPath(szDir);
                        String szBasePrefix = szBaseDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())
                                              ? szBaseDir
                                              : szBaseDir + System.IO.Path.DirectorySeparatorChar;
                        String szTargetFile = System.IO.Path.GetFullPath(System.IO.Path.Combine(szBaseDir, this.m_szFileName ?? ""));
                        if (!szTargetFile.StartsWith(szBasePrefix, StringComparison.Ordinal))
                        {
                            return false;
                        }

                        this.m_szDataFile = szTargetFile;
                        // The download URL is derived from the file ID and the source's map ID. A
                        // null bundle from ReadMapFile counts as failure, and so does any
                        // exception, which is logged.
                        String szUrl = PointManVS.db.AppDataLogin.GetMapFileUrlFromID(this.m_szFileID, oSource.m_szMapID);
                        var oBundle = oAppData.ReadMapFile(oSource, szUrl, null, this.m_szDataFile, false);
                        if (oBundle == null)
                        {
                            return false;
                        }
                        return true;
                    }
                    catch (System.Exception oErr)
                    {
                        App.e("WebMapViewRenderer.OpenFileEx.doInBackground", oErr);
                    }

                    return false;
                }

                /// <summary>
                /// The inner finally hides the progress dialog whether or not the chooser could be
                /// started. The outer catch logs an error from either part.
                /// </summary>
                protected override void OnPostExecute(bool bResult)
                {
                    try
                    {
                        try
                        {
                            if (bResult)
                            {
                                Intent oIntent = new Intent(Intent.ActionView);

                                var oURI = PointManVS.Droid.db.SendFileContentProvider.fromFileToUri(new Java.IO.File(m_szDataFile));
                                // The MIME type is looked up from the extension of the content
                                // URI's text. An extension the map does not know yields a null
                                // type for the intent.
                                string mimeType = Android.Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension(Android.Webkit.MimeTypeMap.GetFileExtensionFromUrl(oURI.ToString()));
                                oIntent.SetDataAndType(oURI, mimeType);


                                // NewTask and a read grant on the content URI let the app picked
                                // in the chooser open the file.
                                oIntent.AddFlags(ActivityFlags.NewTask);
                                oIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
                                MainActivity.get().StartActivity(Intent.CreateChooser(oIntent, PointManVS.App.r("txt_open")));
                            }
                        }
                        finally
                        {
                            m_oProgDlg.Hide();
                        }
                    }
                    catch (System.Exception oErr)
                    {
                        App.e("WebMapViewRenderer.OpenFileEx.onPostExecute", oErr);
                    }
                }
            }
        }

        /// <summary>
        /// All state that must outlive a renderer: the web view, clients, bridge, project, pool and
        /// flags. It is replaced by the element's PreservedMapState when one exists, so successive
        /// renderer instances can share one web view.
        /// </summary>
        private WebMapStateRenderer m_oState = new WebMapStateRenderer();

        public WebMapViewRenderer(Android.Content.Context o) : base(o)
        {
        }

        /// <summary>
        /// Runs when the renderer is attached to or detached from an element. It clears the old
        /// element's delegates. If no native control exists yet, it either adopts preserved state
        /// or builds a new web view with JavaScript and DOM storage on, zoom controls off, and
        /// cache and history cleared. It then wires the element's delegates to the bridge, and on
        /// first initialisation loads the page and may store the state on the element.
        /// </summary>
        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<PointManVS.ui.WebMapView> oENewOld)
        {

            try
            {
                base.OnElementChanged(oENewOld);

                // Clean Up Old Control 
                if (oENewOld.OldElement != null)
                {
                    // Clearing every delegate stops a detached element from calling into this
                    // renderer's bridge.
                    oENewOld.OldElement.OnGpsLocation = null;
                    oENewOld.OldElement.OnNewFeature = null;
                    oENewOld.OldElement.OnSetStatus = null;
                    oENewOld.OldElement.OnGoOffline = null;
                    oENewOld.OldElement.OnGoTo = null;
                    oENewOld.OldElement.OnHideControls = null;
                    oENewOld.OldElement.OnCaptureScreen = null;
                    oENewOld.OldElement.OnImagePageComplete = null;
                    oENewOld.OldElement.OnMapIt = null;
                    oENewOld.OldElement.OnNewReportFeature = null;
                    oENewOld.OldElement.OnReportFeaturesDeleted = null;
                    oENewOld.OldElement.OnPageResize = null;
                    oENewOld.OldElement.OnLocate = null;
                    oENewOld.OldElement.OnLaunchDirectionsApp = null;
                    oENewOld.OldElement.OnSendProject = null;
                    oENewOld.OldElement.OnToggleLocationServices = null;
                }


                if (this.Control == null)
                {
                    // Restored state already holds a loaded page and a bridge registered as
                    // "PointMan". Only the bridge's renderer reference is repointed before the
                    // same web view becomes the native control again.
                    if (Element.PreservedMapState != null)
                    {
                        // Restore Previous Map State
                        m_oState = Element.PreservedMapState as WebMapStateRenderer;
                        m_oState.m_oBridge.m_oWebMapViewRenderer = this;

                        SetNativeControl(m_oState.m_oWebView);
                    }
                    else
                    {
                        // Create New Control 
                        m_oState.m_szWorkspaceID = Element.Project.m_szWorkspaceID;
                        m_oState.m_oProject = this.Element.Project;
                        // The pool is created only with new state; restored state keeps its
                        // existing pool, so queued work continues across renderers.
                        m_oState.m_oPool = new PointManVS.utils.DedicatedThreadPool(new PointManVS.utils.DedicatedThreadPoolSettings(3));

                        m_oState.m_oWebView = new PointManVS.Droid.ui.WebViewEx(Context, "MapA");
                        m_oState.m_oWebView.LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Views.ViewGroup.LayoutParams.MatchParent,
                                                                                        Android.Views.ViewGroup.LayoutParams.MatchParent);

                        // Enable the JS
                        m_oState.m_oWebView.Settings.JavaScriptEnabled = true;
                        m_oState.m_oWebView.Settings.DomStorageEnabled = true;
                        m_oState.m_oWebView.Settings.SetSupportZoom(false);
                        m_oState.m_oWebView.Settings.BuiltInZoomControls = false;
                        m_oState.m_oWebView.Settings.DisplayZoomControls = false;
                        // A newly built view drops any cached resources and history before it
                        // loads the page.
                        m_oState.m_oWebView.ClearCache(true);
                        m_oState.m_oWebView.ClearHistory();

                        m_oState.m_oClient = new PointManVS.Droid.ui.WebViewClientEx();
                        m_oState.m_oChrome = new PointManVS.Droid.ui.WebChromeClientEx();
                        m_oState.m_oWebView.SetWebViewClient(m_oState.m_oClient);
                        m_oState.m_oWebView.SetWebChromeClient(m_oState.m_oChrome);

                        // Create The Bridge 
                        m_oState.m_oBridge = new JSBridge(this);
                        // The page reaches the bridge as window.PointMan, and only members marked
                        // JavascriptInterface are visible to it.
                        m_oState.m_oWebView.AddJavascriptInterface(m_oState.m_oBridge, "PointMan");

                        SetNativeControl(m_oState.m_oWebView);
                    }

                    // These assignments run for both new and restored state, so the new element's
                    // calls always reach the current bridge.
                    Element.OnGpsLocation = m_oState.m_oBridge.onGpsLocation;
                    Element.OnNewFeature = m_oState.m_oBridge.onNewFeature;
                    Element.OnSetStatus = m_oState.m_oBridge.onSetStatus;
                    Element.OnGoOffline = m_oState.m_oBridge.onGoOffline;
                    Element.OnGoTo = m_oState.m_oBridge.onGoTo;
                    Element.OnHideControls = m_oState.m_oBridge.onHideControls;
                    Element.OnCaptureScreen = m_oState.m_oBridge.onCaptureScreen;
                    Element.OnImagePageComplete = m_oState.m_oBridge.onImagePageComplete;
                    Element.OnMapIt = m_oState.m_oBridge.onMapIt;
                    Element.OnNewReportFeature = m_oState.m_oBridge.onNewReportFeature;
                    Element.OnReportFeaturesDeleted = m_oState.m_oBridge.onReportFeaturesDeleted;
                    Element.OnPageResize = m_oState.m_oBridge.onPageResize;
                    Element.OnLocate = m_oState.m_oBridge.onLocate;
                    Element.OnLaunchDirectionsApp = m_oState.m_oBridge.onLaunchDirectionsApp;
                    Element.OnSendProject = m_oState.m_oBridge.onSendProject;
                    Element.OnToggleLocationServices = m_oState.m_oBridge.onToggleLocationServices;

                }

                // Actual Map Drawing
                if (oENewOld.NewElement != null && !m_oState.m_bInit)
                {
                    // In grid-burn mode no page is loaded, yet the state is still marked as
                    // initialised.
                    if (!Element.IsGridBurn)
                    {
                        // In image capture mode the web folder is not unpacked again, and the
                        // index.html already in the top cache directory is loaded.
                        if (!oENewOld.NewElement.ImageCaptureMode)
                        {
                            CopyWebsite();
                        }
                        String szFile = System.IO.Path.Combine(PointManVS.db.AppData.get().getTopCacheDir(), "index.html");
                        this.Control.LoadUrl("file://" + szFile);
                    }

                    m_oState.m_bInit = true;
                    m_oState.m_szWorkspaceID = Element.Project.m_szWorkspaceID;


                    // PreserveState marks the state so that Dispose keeps the web view, and hands
                    // the state to the element for the next renderer to adopt.
                    if (Element.PreserveState)
                    {
                        m_oState.m_bPreserved = true;
                        Element.PreservedMapState = m_oState;
                    }
                }
            }
            catch (System.Exception oErr)
            {
                App.e("WebMapViewRenderer.OnElementChanged", oErr);
            }

        }

        /// <summary>
        /// Preserved state must survive disposal. Before base disposal runs, the preserved web view
        /// is swapped out for a new WebViewEx created as "MapB", so the preserved one is no longer
        /// the native control. Without preservation the whole state, including the web view and
        /// pool, is disposed.
        /// </summary>
        protected override void Dispose(bool bDisposing)
        {
            try
            {
                if (m_oState.m_bPreserved)
                {
                    SetNativeControl(new PointManVS.Droid.ui.WebViewEx(Context, "MapB"));
                }
                else
                {
                    m_oState.Dispose();
                }

                base.Dispose(bDisposing);
            }
            catch (System.Exception oErr)
            {
                App.e("WebMapViewRenderer.Dispose", oErr);
            }
        }

        /// <summary>
        /// Unpacks the bundled web folder into the top cache directory, the same directory
        /// index.html is loaded from. Failures are only logged, leaving whatever files were already
        /// there.
        /// </summary>
        private void CopyWebsite()
        {
            try
            {
                String szExtractDir = PointManVS.db.AppData.get().getTopCacheDir();
                App.unpackWebFolder(szExtractDir);
            }
            catch (System.Exception oErr)
            {
                App.e("WebMapViewRenderer.CopyWebsite", oErr);
            }
        }

        /// <summary>
        /// Single path for all script sent to the page. The call is posted to the main thread
        /// because Android requires WebView calls on the UI thread, and bridge and pool threads
        /// call this too. A null control skips the script, and the result callback is null, so any
        /// return value is discarded.
        /// </summary>
        public void EvaluateJavaScriptAsync(String sz)
        {

            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    Control?.EvaluateJavascript(sz, null);
                }
                catch (System.Exception oErr)
                {
                    App.e("WebMapViewRenderer.EvaluateJavaScriptAsync", oErr);
                }
            });
        }
    }
}
