/*
 * Shows the shop page of a Xamarin.Forms WebShopView in an Android web view whose settings,
 * clients and JavaScript bridge live in a separate state object. When the element asks to preserve
 * state, that object is stored on the element, and later renderers adopt its web view instead of
 * building a new one. An adopting renderer repoints the clients' and bridge's back-references to
 * itself. On first initialisation the shop URL is built from the "Local" server setting plus the
 * device id and loaded. Page script reaches the renderer through the bridge named "PointMan", the
 * web client reacts to checkout URLs and load errors, and the chrome client drives the element's
 * progress indicator.
 */
using System;
using System.Text;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Webkit;
using HtmlAgilityPack;
using Java.Interop;
using PointManVS.Droid.ui;
using PointManVS.ui;
using PointManVS.utils;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Math = System.Math;
using Object = Java.Lang.Object;
using String = System.String;
using View = Android.Views.View;
using WebView = Android.Webkit.WebView;

[assembly: ExportRenderer(typeof(PointManVS.ui.WebShopView), typeof(PointManVS.Droid.WebShopViewRenderer))]

namespace PointManVS.Droid
{
    /// <summary>
    /// Keeps the web view and its helpers outside any renderer so they can be handed from one
    /// renderer instance to the next while m_bPreserved is set.
    /// </summary>
    public class WebShopStateRenderer : WebShopView.WebShopState
    {
        public bool m_bInit = false;
        public bool m_bPreserved = false;
        public WebViewEx m_oWebView;
        public WebViewClientEx m_oClient;
        public WebChromeClientEx m_oChrome;
        public WebShopViewRenderer.JSBridge m_oBridge;
        /// <summary>
        /// Full shop URL built once in OnElementChanged and reused by the bridge's onReload.
        /// </summary>
        public string m_szBaseUrl = "";
        public ProgressDlg m_oProgDlg;
        
        /// <summary>
        /// Dropping the flag makes the next renderer Dispose call Dispose on this state instead of
        /// swapping in a spare view.
        /// </summary>
        public override void OnDestroy()
        {
            try
            {
                m_bPreserved = false;
            } 
            catch (System.Exception e) {
                App.e("WebShopStateRenderer.OnDestroy", e);
            }
        }
        
        /// <summary>
        /// The null check and nulling make a repeated call do nothing beyond clearing the flag.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (m_oWebView != null)
                {
                    m_oWebView.RemoveJavascriptInterface("PointMan");
                    m_oWebView.Destroy();
                    m_oWebView = null;
                }

                m_bPreserved = false;
            } 
            catch (System.Exception e) {
                App.e("WebShopStateRenderer.Dispose", e);
            }
        }
    }

    public class
        WebShopViewRenderer : ViewRenderer<WebShopView, WebViewEx> {

        /// <summary>
        /// Replaced by the element's preserved state when one exists, so this fresh instance may go
        /// unused.
        /// </summary>
        WebShopStateRenderer m_oState = new WebShopStateRenderer();
        public WebShopViewRenderer(Context o) : base(o) { }
        
        protected override void OnElementChanged(ElementChangedEventArgs<WebShopView> e)
        {
            try
            {
                base.OnElementChanged(e);
                // Detaching the old element's callback stops it from running script through this
                // renderer.
                if (e.OldElement != null)
                {
                    e.OldElement.OnWebCallback = null;
                }

                if (Control == null)
                {
                    // Reuse the preserved web view between instances.
                    if (Element.PreservedSettingsState != null)
                    {
                        // The bridge and both clients still point at the renderer that created
                        // them, so they are repointed here. The casts assume the preserved object
                        // was built by this renderer's else branch; if the as-cast yields null,
                        // the next line throws and the catch logs it.
                        m_oState = Element.PreservedSettingsState as WebShopStateRenderer;
                        m_oState.m_oBridge.m_oWebViewRenderer = this;
                        ((WebShopViewClientEx)m_oState.m_oClient).m_oWebViewRenderer = this;
                        ((WebShopChromeClientEx)m_oState.m_oChrome).m_oWebViewRenderer = this;
                        SetNativeControl(m_oState.m_oWebView);
                    }
                    else
                    {
                        // A new view gets JavaScript and DOM storage for the shop, no zoom
                        // controls, and an empty cache and history before its first load.
                        m_oState.m_oWebView = new WebViewEx(Context, "ShopA");
                        m_oState.m_oWebView.LayoutParameters =
                            new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.MatchParent,
                                Android.Widget.LinearLayout.LayoutParams.MatchParent);

                        m_oState.m_oWebView.Settings.JavaScriptEnabled = true;
                        m_oState.m_oWebView.Settings.DomStorageEnabled = true;
                        m_oState.m_oWebView.Settings.SetSupportZoom(false);
                        m_oState.m_oWebView.Settings.BuiltInZoomControls = false;
                        m_oState.m_oWebView.Settings.DisplayZoomControls = false;
                        m_oState.m_oWebView.ClearCache(true);
                        m_oState.m_oWebView.ClearHistory();

                        m_oState.m_oClient = new WebShopViewClientEx(this);
                        m_oState.m_oChrome = new WebShopChromeClientEx(this);
                        m_oState.m_oWebView.SetWebViewClient(m_oState.m_oClient);
                        m_oState.m_oWebView.SetWebChromeClient(m_oState.m_oChrome);
                        m_oState.m_oBridge = new JSBridge(this);
                        // Page script can then call PointMan.onDoneClick() and
                        // PointMan.onReloadClick().
                        m_oState.m_oWebView.AddJavascriptInterface(m_oState.m_oBridge, "PointMan");
                        SetNativeControl(m_oState.m_oWebView);
                    }

                    // Lets shared code run script in the page through this renderer.
                    Element.OnWebCallback = EvaluateJavaScriptAsync;
                }

                // An adopted preserved state already has m_bInit true, so its view keeps its
                // current page instead of reloading.
                if (e.NewElement != null && !m_oState.m_bInit)
                {
                    App oApp = App.get();
                    string szDeviceID = utils.UidUtils.deviceUid();
                    string szBaseUrl = oApp.getAppSettings().m_oServersHash.get("Local");
                    string szUrl = szBaseUrl.Replace(@"/" + new System.Uri(szBaseUrl).Segments[1], "/shop/?deviceid=") + szDeviceID;
                    m_oState.m_szBaseUrl = szUrl;
                    Control.LoadUrl(m_oState.m_szBaseUrl);
                    m_oState.m_bInit = true;

                    // Only here is the state stored on the element; a state that is not preserved
                    // is disposed with its renderer.
                    if(Element.PreserveState)
                    {
                        m_oState.m_bPreserved = true;
                        Element.PreservedSettingsState = m_oState;
                    }
                }
            } 
            catch (System.Exception ex) {
                App.e("WebShopViewRenderer.OnElementChanged", ex);
            }
        }

        /// <summary>
        /// In the preserved case the state keeps its web view, bridge and clients, still pointing
        /// at this renderer until the next OnElementChanged repoints them.
        /// </summary>
        protected override void Dispose(bool bDisposing)
        {
            try
            {
                // Create a new web view for the next instance. Otherwise, the preserved owebview
                // will break.
                if (m_oState.m_bPreserved)
                    SetNativeControl(new WebViewEx(Context, "ShopB"));
                else
                    m_oState.Dispose();

                base.Dispose(bDisposing);
            }
            catch (System.Exception e) {
                App.e("WebShopViewRenderer.Dispose", e);
            }
        }

        /// <summary>
        /// Web view calls must happen on the UI thread, so the script is posted there. The null
        /// callback discards the result, and Control? skips the call once the control is gone.
        /// </summary>
        public void EvaluateJavaScriptAsync(string sz)
        {
            Device.BeginInvokeOnMainThread(() => {
                try
                {
                    Control?.EvaluateJavascript(sz, null);
                }
                catch (Exception e) {
                    App.e("WebShopViewRenderer.EvaluateJavaScriptAsync", e);
                }
            });
        }
        
        /// <summary>
        /// Derives from Java.Lang.Object so it can be registered as a JavaScript interface. Main
        /// and State follow m_oWebViewRenderer, which OnElementChanged repoints when a preserved
        /// state is adopted.
        /// </summary>
        public class JSBridge : Object {
            public WebShopViewRenderer m_oWebViewRenderer = null;
            
            public JSBridge(WebShopViewRenderer oRenderer) {
                m_oWebViewRenderer = oRenderer;
            }

            public WebShopViewRenderer Main { get { return m_oWebViewRenderer; } }
            public WebShopStateRenderer State { get { return m_oWebViewRenderer?.m_oState; } }
            
            /// <summary>
            /// The WebView invokes JavascriptInterface methods on a background thread, so each
            /// export posts its work to the main thread.
            /// </summary>
            [Android.Webkit.JavascriptInterface]
            [Export("onDoneClick")]
            public void onDoneClick() { Device.BeginInvokeOnMainThread(() => { onClose(); }); }
            
            [Android.Webkit.JavascriptInterface]
            [Export("onReloadClick")]
            public void onReloadClick() { Device.BeginInvokeOnMainThread(() => { onReload(); }); }
            
            /// <summary>
            /// The null-conditionals make this do nothing once the renderer has no element.
            /// </summary>
            public void onClose() {
                try
                {
                    Main?.Element?.onClose();
                }
                catch (Exception e) {
                    App.e("WebShopViewRenderer.onClose", e);
                }
            }

            public void onReload()
            {
                try
                {
                    // Clearing the cache first makes the reload fetch the shop page again rather
                    // than serve it from cache.
                    State?.m_oWebView?.ClearCache(true);
                    Main?.Control?.LoadUrl(State.m_szBaseUrl);
                }
                catch (Exception e) {
                    App.e("WebShopViewRenderer.onReload", e);
                }
            }
        }
        
        
        public class WebShopViewClientEx : WebViewClientEx {
            public WebShopViewRenderer m_oWebViewRenderer = null;
            
            public WebShopViewClientEx(
                WebShopViewRenderer oRenderer
            ) {
                m_oWebViewRenderer = oRenderer;
            }

            public WebShopViewRenderer Main { get { return m_oWebViewRenderer; } }
            
            /// <summary>
            /// Returning false lets the web view load every URL itself. A URL containing both
            /// "complete" and "checkout" (e.g. .../checkout/complete) also notifies the element,
            /// and does so on every such navigation.
            /// </summary>
            public override bool ShouldOverrideUrlLoading(WebView oView, string szUrl) {
                try
                {
                    if (szUrl.Contains("complete") && szUrl.Contains("checkout"))
                    {
                        Main?.Element?.onCheckOutComplete();
                    }
                }
                catch (Exception e) {
                    App.e("WebShopViewRenderer.onReload", e);
                }

                return false;
            }
            
            public override void
            OnPageFinished(
                WebView oView, 
                String szUrl
            ) {
                try
                {
                    // Click through the PayPal return links automatically
                    if (szUrl.Contains("paypal.com"))
                    {
                        // On pages whose URL contains that host, the script hides the body and
                        // clicks each of three known return controls that exists, so the user is
                        // sent back without seeing the page.
                        string s = "if (document.getElementsByName(\"merchant_return_link\").length > 0){ " +
                                   "document.body.style.visibility = \"hidden\"; " +
                                   "document.getElementsByName(\"merchant_return_link\")[0].click();} " +
                                   "if (document.getElementById('merchantReturnBtn') != null){ " +
                                   "document.body.style.visibility = \"hidden\"; " +
                                   "document.getElementById('merchantReturnBtn').click();}" +
                                   "if (document.getElementById('notNow') != null){ " +
                                   "document.body.style.visibility = \"hidden\"; " +
                                   "document.getElementById('notNow').click();}";
                        Main?.EvaluateJavaScriptAsync(s);
                    }
                }
                catch (Exception e) {
                    App.e("WebShopViewRenderer.onReload", e);
                }
            }
            
            public override void
            OnReceivedError(
                WebView oView,
                ClientError errorCode,
                String szDescription,
                String szFailingUrl
            ) {
                try
                {
                    // System.Uri throws on a malformed failing URL. The catch then only logs, and
                    // no replacement page is loaded.
                    var oUri = new System.Uri(szFailingUrl);

                    var sbHtml = new StringBuilder();
                    sbHtml.Append("<html><body style=\"background-color: #f7f7f7; color: #646464;\">");
                    sbHtml.Append("<div style=\"margin:100px; font-family: 'Segoe UI', Tahoma, sans-serif;\">");
                    sbHtml.Append("");
                    sbHtml.Append("<div><img src=\"data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAEgAAABIAQMAAABvIyEEAAAABlBMVEUAAABTU1OoaSf/AAAAAXRSTlMAQObYZgAAAENJREFUeF7tzbEJACEQRNGBLeAasBCza2lLEGx0CxFGG9hBMDDxRy/72O9FMnIFapGylsu1fgoBdkXfUHLrQgdfrlJN1BdYBjQQm3UAAAAASUVORK5CYII=\" /></div>");
                    sbHtml.Append("<h1 style=\"color: #333; font-size: 1.6em; font-weight: normal; line-height: 1.25em;\">This site can't be reached</h1>");
                    sbHtml.Append("<p><strong>");
                    // Only the host of the failing URL is shown, not its path or query.
                    sbHtml.Append(oUri.Host);
                    sbHtml.Append("</strong></p>");
                    sbHtml.Append("<div style=\"font-size: 1em; line-height: 1.6em;\">");
                    sbHtml.Append("<p style=\"-webkit-margin-after: 0\">Try:</p>");
                    sbHtml.Append("<ul style=\"-webkit-margin-before: 0\">");
                    sbHtml.Append("<li>Checking the connection</li>");
                    sbHtml.Append("<li>Reloading the page</li>");
                    sbHtml.Append("</ul>");
                    sbHtml.Append("</div>");
                    sbHtml.Append("<div style=\"font-size: .8em;color: #696969;opacity: .5;\">");
                    sbHtml.Append(szDescription);
                    sbHtml.Append("</div>");
                    sbHtml.Append("<div style=\"margin-top: 51px;\">");
                    // The button calls the bridge's onReloadClick, which clears the cache and
                    // reloads m_szBaseUrl.
                    sbHtml.Append("<button style=\"background: rgb(66, 133, 244);color: #fff;font-size: .875em;padding-top: 10px;padding-right: 24px;padding-bottom: 10px;padding-left: 24px;border: 0;border-radius: 2px;\" onclick=\"PointMan.onReloadClick();\">Reload</button>");
                    sbHtml.Append("</div>");
                    sbHtml.Append("</body></html>");

                    // With a null base URL and history URL, the page is loaded as inline data with
                    // no origin of its own.
                    oView.LoadDataWithBaseURL(null, sbHtml.ToString(), "text/html", "UTF-8", null);
                }
                catch (Exception e) {
                    App.e("WebShopViewRenderer.onReload", e);
                }
            }	
        }
        
        /// <summary>
        /// Forwards page-load progress to the element so it can show and hide its progress
        /// indicator.
        /// </summary>
        public class WebShopChromeClientEx  : WebChromeClientEx {
            public WebShopViewRenderer m_oWebViewRenderer = null;
            
            public WebShopChromeClientEx(
                WebShopViewRenderer oRenderer
            ) {
                m_oWebViewRenderer = oRenderer;
            }

            public WebShopViewRenderer Main { get { return m_oWebViewRenderer; } }
            
            public override
            void
            OnProgressChanged(
                WebView oView,
                int nProgress
            ) {
                try
                {
                    // Values under 100 start progress only while m_bRunProg is false, so repeated
                    // partial updates do not restart it. Exactly 100 ends it.
                    if (nProgress < 100) {
                        if (!Main.Element.m_bRunProg) {
                            Main?.Element?.onStartProg();
                        }
                    }
                    else if (nProgress == 100) {
                        Main?.Element?.onEndProg();
                    }
                }
                catch (Exception e) {
                    App.e("WebShopViewRenderer.onReload", e);
                }
            }	
        }
    }
}
