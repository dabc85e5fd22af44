/*
 * Renders the projects view on Android as a WebView that loads a local projects.html and talks to
 * it through a script bridge named PointMan. On first creation the renderer builds the web view,
 * clients, bridge and a three-thread pool into a state object. If the element already carries a
 * preserved state, that web view is reattached instead. Page script calls bridge methods; most
 * post their work to the main thread, and XHR requests run on the pool, are served from AppData
 * and are answered by evaluating a callback script. On dispose a preserved web view is kept;
 * otherwise the state is torn down.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Java.Interop;
using Java.Lang;
using PointManVS.db;
using PointManVS.Droid.ui;
using PointManVS.model;
using PointManVS.ui;
using PointManVS.utils;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using JavaObject = Java.Lang.Object;
using WebView = Android.Webkit.WebView;

[assembly: ExportRenderer(typeof(PointManVS.ui.WebProjectsView), typeof(PointManVS.Droid.WebProjectsViewRenderer))]

namespace PointManVS.Droid
{
	public class WebProjectsViewRenderer : ViewRenderer<WebProjectsView, WebViewEx>
	{
		/// <summary>
		/// Starts as a fresh state; OnElementChanged swaps in the element's preserved state when
		/// one exists, and the bridge reads state through this field.
		/// </summary>
		WebProjectsStateRenderer m_oState = new WebProjectsStateRenderer();

		public WebProjectsViewRenderer(Context o) : base(o) {}

		/// <summary>
		/// Can run more than once per renderer: the Control == null check builds or reattaches the
		/// web view once, and m_bInit keeps the page from loading twice.
		/// </summary>
		protected override void OnElementChanged( ElementChangedEventArgs<WebProjectsView> e )
		{
			try
			{
				base.OnElementChanged(e);

				if ( e.OldElement != null )
				{ 
					// Unsubscribe from event handlers and cleanup any resources
					e.OldElement.OnWebCallback = null;
				}

				if ( Control == null )
				{
					// A preserved state comes from an earlier renderer whose Dispose kept its web
					// view, so the loaded page and its script state carry over.
					if ( Element.PreservedSettingsState != null )
					{
						m_oState = (Element.PreservedSettingsState as WebProjectsStateRenderer);
						// The bridge still points at the earlier renderer; repointing it makes
						// Main, State and Pool resolve through this one.
						m_oState.m_oBridge.m_oWebViewRenderer = this;
						SetNativeControl(m_oState.m_oWebView);
					}
					else
					{
						// Three dedicated threads serve getXHR requests so the AppData lookups run
						// off the main thread.
						m_oState.m_oPool = new DedicatedThreadPool(new DedicatedThreadPoolSettings(3));

						m_oState.m_oWebView = new WebViewEx(Context, "ProjectsA");
						m_oState.m_oWebView.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
						m_oState.m_oWebView.SetBackgroundColor(Android.Graphics.Color.Transparent);
						m_oState.m_oWebView.Settings.JavaScriptEnabled = (true);
						m_oState.m_oWebView.Settings.DomStorageEnabled = (true);
						m_oState.m_oWebView.Settings.SetSupportZoom(false);
						m_oState.m_oWebView.Settings.BuiltInZoomControls = (false);
						m_oState.m_oWebView.Settings.DisplayZoomControls = (false);
						// Clears the cache, including disk files, and the history, so the page
						// loads from the freshly unpacked files and not from cached copies.
						m_oState.m_oWebView.ClearCache(true);
						m_oState.m_oWebView.ClearHistory();

						m_oState.m_oClient = new WebViewClientEx();
						m_oState.m_oChrome = new WebChromeClientEx();
						m_oState.m_oWebView.SetWebViewClient(m_oState.m_oClient);
						m_oState.m_oWebView.SetWebChromeClient(m_oState.m_oChrome);

						m_oState.m_oBridge = new JSBridge(this);
						// Exposes the bridge to page script as the global PointMan; only methods
						// marked JavascriptInterface are callable from the page.
						m_oState.m_oWebView.AddJavascriptInterface(m_oState.m_oBridge, "PointMan");

						// do not call after setting the renderer again.
						SetNativeControl(m_oState.m_oWebView);
					}

					// This callback is used by the custom control
					Element.OnWebCallback = new WebProjectsView.WebProjectsViewRenderer_OnWebCallback(EvaluateJavaScriptAsync);
				}

				// A reattached preserved state already has m_bInit set, so its page is kept rather
				// than reloaded.
				if ( e.NewElement != null && m_oState.m_bInit == false )
				{
					string szPath = AppData.get().getTopCacheDir();
					// The web folder is unpacked into the cache dir before projects.html is loaded
					// from that same dir.
					App.unpackWebFolder(szPath);

					string szFile = System.IO.Path.Combine(szPath, "projects.html");
					Control.LoadUrl("file://" + szFile );

					m_oState.m_bInit = true;

					// Only preserve this object if we are not just closing the app
					if ( Element.PreserveState == true )
					{
						// Marking the state preserved makes Dispose keep the web view, and storing
						// it on the element lets the next renderer find it.
						m_oState.m_bPreserved = true;
						Element.PreservedSettingsState = (m_oState);
					}
				}
			}
			catch( System.Exception ex )
			{
				App.e("WebProjectsViewRenderer.OnElementChanged", ex);
			}
		}

		/// <summary>
		/// Clean up native stuff here.
		/// </summary>
		/// <param name="bDisposing"></param>
		protected override void Dispose( bool bDisposing )
		{
			try
			{
				// A preserved web view must outlive this renderer, so a placeholder view is set as
				// the native control first and base.Dispose then works on that placeholder.
				if ( m_oState.m_bPreserved )
				{
					SetNativeControl(new WebViewEx(Context, "ProjectsB"));
				}
				else
				{
					// Not preserved: the state removes the bridge, stops the pool and drops its
					// web view.
					m_oState.Dispose();
				}

				base.Dispose(bDisposing);
			}
			catch( System.Exception ex )
			{
				App.e("WebProjectsViewRenderer.Dispose", ex);
			}
		}

		/// <summary>
		/// Posts the script to the main thread because the web view must be touched there, while
		/// bridge methods call this from other threads. The script's result is ignored, and nothing
		/// runs once Control is null.
		/// </summary>
		public void EvaluateJavaScriptAsync( string sz )
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				try
				{
					Control?.EvaluateJavascript(sz, null);
				}
				catch( System.Exception ex )
				{
					App.e("WebProjectsViewRenderer.EvaluateJavaScriptAsync", ex);
				}
			} );
		}

	    // Have to define an inner class to pass events to C#
	    public class JSBridge : JavaObject
	    {
		    /// <summary>
		    /// Reassigned when a preserved state is reattached, so later calls reach the current
		    /// renderer.
		    /// </summary>
		    public WebProjectsViewRenderer m_oWebViewRenderer;

		    public JSBridge(WebProjectsViewRenderer oRenderer)
		    {
				m_oWebViewRenderer = oRenderer;
			}

		    public WebProjectsViewRenderer Main
		    {
			    get { return m_oWebViewRenderer; }
		    }

		    /// <summary>
		    /// Resolves through the current renderer, so it follows a reattached state and yields
		    /// null if the renderer is gone.
		    /// </summary>
		    public WebProjectsStateRenderer State
		    {
			    get { return m_oWebViewRenderer?.m_oState; }
		    }

			public DedicatedThreadPool Pool
			{
				// Null once the state has been disposed; getXHR then fails and the request gets no
				// reply.
				get { return m_oWebViewRenderer?.m_oState?.m_oPool; }
			}

			// called when DOM is loaded.
			[JavascriptInterface]
			[Export("onLoad")]
		    public void onLoad()
		    {
				try
				{
					AppData oD = AppData.get();
					var oUri = new Uri(oD.GetAPIUrl());
					Main.Element.UrlFolderCount = oUri.Segments.Length - 2;

					// Defines ConfigPM for the page with an empty map ID and the API URL, then
					// calls the page's init function.
					string sz = "var ConfigPM = {"
					      + "  \"m_szMapID\": '',"
					      + "  \"m_oApiUrl\": '" + oD.GetAPIUrl() + "' }; \n"
					      + " QuataToAPI.Projects.onInitEx( );";
					Main.EvaluateJavaScriptAsync(sz);
				}
				catch(System.Exception ex)
				{
					App.e("WebProjectsViewRenderer.onLoad", ex);
				}
			}

			// Called from the javascript bridge.
			[JavascriptInterface]
			[Export("onOpenDlg")]
			public void onOpenDlg()
			{
				// Posted to the main thread because bridge calls arrive on another thread; the
				// null checks make a call after teardown do nothing.
				Device.BeginInvokeOnMainThread( () =>
				{
					Main?.Element?.onOpenDlg();
				} );
			}

			// Called from the javascript bridge.
			[JavascriptInterface]
			[Export("onCloseDlg")]
			public void onCloseDlg()
			{
				Device.BeginInvokeOnMainThread( () =>
				{
					Main?.Element?.onCloseDlg();
				} );
			}

			// Called from the javascript bridge.
			[JavascriptInterface]
			[Export("playSound")]
			public void playSound( string szSoundID )
			{
				Device.BeginInvokeOnMainThread( () =>
				{
					Main?.Element?.playSound(szSoundID);
				} );
			}

			// Called from the javascript bridge.
			[JavascriptInterface]
			[Export("getXHR")]
			public void getXHR( int nID, string szInUrl, string szData )
			{
				// Only copies the request and queues it. The reply comes later through
				// getXHR_onRawComplete, matched by nID. If queuing throws, the error is logged and
				// the page gets no reply.
				JSBridgeMethod oMethod = null;

				try
				{
					oMethod = new JSBridgeMethod();
					oMethod.m_nID = nID;
					oMethod.m_szInUrl = szInUrl;
					oMethod.m_szData = szData;

					Pool.QueueUserWorkItem(() =>
					{
						runXHR(oMethod);
					});
				}
				catch( System.Exception ex )
				{
					App.e("JSBridge.getXHR", ex);
				}
			}

			/// <summary>
			/// Run on background thread.
			/// </summary>
			/// <param name="o"></param>
			protected void runXHR(object o)
			{
				try
				{
					JSBridgeMethod oMethod = o as JSBridgeMethod;
					AppData       oData   = AppData.get();

					App.e("getXHR", oMethod.m_szInUrl);

					int    nFolderCount = Main.Element.UrlFolderCount;
					int    nCoreFolder  = nFolderCount + 2;
					int    nSubFolder   = nFolderCount + 3;

					Uri    oUri = new Uri(oMethod.m_szInUrl);
					string[] aSeg  = oUri.Segments;
					// A URL that matches none of the three routes gets no callback at all.
					if ( aSeg != null &&
					     aSeg.Length > nCoreFolder )
					{
						// Custom Config
						if ( "MapConfig" == aSeg[nCoreFolder] )
						{
							// The AppData lookup runs here on the pool thread; only the reply is
							// posted to the main thread.
							AppDataRawResult oResult = oData.GetMapConfigRaw(oMethod.m_nID, oUri);

							// Must get back onto the UI thread.
							Device.BeginInvokeOnMainThread(delegate
							{
								getXHR_onRawComplete(oResult);
							});
						}
						// Custom Map
						else if ( aSeg.Length > nSubFolder && "geo/" == aSeg[nCoreFolder] )
						{
							if ( "Maps" == aSeg[nSubFolder] )
							{
								AppDataRawResult oResult = oData.GetMapRaw(oMethod.m_nID, oUri);

								// Must get back onto the UI thread.
								Device.BeginInvokeOnMainThread(delegate
								{
									getXHR_onRawComplete(oResult);
								});
							}
						}
						else if ( aSeg.Length > nSubFolder && "rest/" == aSeg[nCoreFolder] )
						{
							if ( "dictionaries" == aSeg[nSubFolder] )
							{
								// The dictionaries lookup uses only the request ID, not the rest
								// of the URL.
								AppDataRawResult oResult = oData.GetDictionariesRaw(oMethod.m_nID);

								// Must get back onto the UI thread.
								Device.BeginInvokeOnMainThread(delegate
								{
									getXHR_onRawComplete(oResult);
								});
							}
						}
					}
				}
				catch( System.Exception ex )
				{
					App.e("WebProjectsViewRenderer.runXHR", ex);
				}
			}

			
			/// <summary>
			/// Builds a script call from the result. Empty or null data becomes {}, data not
			/// starting with { or [ is quoted, and object or array text is inserted as is. For
			/// example, ID 7 with data abc and status 0 gives getXHRCallback(7, quoted abc, 200).
			/// </summary>
			public void getXHR_onRawComplete( AppDataRawResult oResult )
			{
				try
				{
					string szData = oResult.m_szData;
					if ( szData == null || szData.Length == 0 )
					{
						szData = "{}";
					}

					// other wise we need to quote it.
					if ( !szData.StartsWith('{') && !szData.StartsWith('[') )
					{
						szData = json.JSONTokener.quoteStr(szData);
					}

					// replace with png file if one is available.
					if ( oResult.m_szFile != null && oResult.m_szFile.Length > 0 )
					{
						szData = "'file://" + oResult.m_szFile + "'";
					}

					// A zero status is sent as 200 so the page treats it as success.
					if ( oResult.m_nStatus == 0 )
					{
						oResult.m_nStatus = 200;
					}

					string sz = "QuataToAPI.Projects.getXHRCallback(" 
						+ oResult.m_nID.ToString() + ", " + szData + ", " 
						+ oResult.m_nStatus.ToString() + ");";
					Main.EvaluateJavaScriptAsync(sz);
				}
				catch( System.Exception ex )
				{
					App.e("WebProjectsViewRenderer.getXHR_onRawComplete", ex);
				}
			}

			// Called from the javascript bridge.
			[JavascriptInterface]
			[Export("onKeyboardFocus")]
			public void onKeyboardFocus( string szField, string szType, string szSubType, string szDecimalPlaces )
			{
				try
				{
					App.e("JSBridge.onKeyboardFocus", szField);

					// Records the focused field's details on the web view, turning nulls into
					// empty strings; these writes happen on the bridge's calling thread, not the
					// main thread.
					State.m_oWebView.m_szKeyboardFieldID       = (szField == null ? "" : szField);
					State.m_oWebView.m_szKeyboardFieldType     = (szType == null ? "" : szType);
					State.m_oWebView.m_szKeyboardFieldSubType  = (szSubType == null ? "" : szSubType);
					State.m_oWebView.m_szKeyboardFieldDecimal  = (szDecimalPlaces == null ? "" : szDecimalPlaces);
				}
				catch( System.Exception ex )
				{
					App.e("JSBridge.onKeyboardFocus", ex);
				}
			}

			[JavascriptInterface]
			[Export("getSetting")]
		    public string getSetting( string szID )
		    {
				string sz = "";

				try
				{
					AppSettings oSettings = App.get().getAppSettings();
				}
				catch( System.Exception ex )
				{
					App.e("JSBridge.getSetting", ex);
				}

				return sz;
			}

			[JavascriptInterface]
			[Export("getText")]
			public string getText( string szID )
		    {
				string sz = "";

				try
				{
					// Only these two IDs are looked up through App.r; any other ID returns an
					// empty string.
					if ( "txt_valid_line_2_points" == szID )
					{
						sz = App.r(szID);
					}
					else if ( "txt_valid_poly_3_points" == szID )
					{
						sz = App.r(szID);
					}
				}
				catch( System.Exception ex )
				{
					App.e("JSBridge.getText", ex);
				}

				return sz;
			}

			[JavascriptInterface]
			[Export("isLocalMode")]
			public string isLocalMode()
		    {
			    string sz = "false";

				try
				{
					// Returns the text true or false, and false when the lookup throws.
					sz = (AppData.get().isLocalMode() ? "true" : "false");
				}
				catch( System.Exception ex )
				{
					App.e("JSBridge.isLocalMode", ex);
				}
					
				return sz;
			}

			[JavascriptInterface]
			[Export("showToast")]
			public void showToast( string szText )
			{
				Device.BeginInvokeOnMainThread( () =>
				{
					try
					{
						PointManVS.ui.Toast.Show(szText);
					}
					catch( System.Exception ex )
					{
						App.e("JSBridge.showToast", ex);
					}
				} );
			}

			[JavascriptInterface]
			[Export("showToast")]
			public void showToast( string szText, int nOffset )
			{
				Device.BeginInvokeOnMainThread( () =>
				{
					try
					{
						PointManVS.ui.Toast.Show(szText, nOffset);
					}
					catch( System.Exception ex )
					{
						App.e("JSBridge.showToast", ex);
					}
				} );
			}

			[JavascriptInterface]
			[Export("showProgress")]
			public void showProgress( string szText )
			{
				Device.BeginInvokeOnMainThread( () =>
				{
					try
					{
						// Hides any open dialog first, so State tracks at most one progress
						// dialog.
						if ( State.m_oProgDlg != null )
						{
							State.m_oProgDlg.Hide();
							State.m_oProgDlg = null;
						}

						State.m_oProgDlg = new ProgressDlg();
						State.m_oProgDlg.Show(szText);
					}
					catch( System.Exception ex )
					{
						App.e("JSBridge.showProgress", ex);
					}
				} );
			}

			[JavascriptInterface]
			[Export("hideProgress")]
			public void hideProgress()
			{
				Device.BeginInvokeOnMainThread( () =>
				{
					try
					{
						// Does nothing when no dialog is open.
						if ( State.m_oProgDlg != null )
						{
							State.m_oProgDlg.Hide();
							State.m_oProgDlg = null;
						}
					}
					catch( System.Exception ex )
					{
						App.e("JSBridge.hideProgress", ex);
					}
				} );
			}

			[JavascriptInterface]
			[Export("showAlert")]
			public void showAlert(string szTitle, string szText, string szOK)
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					try
					{
						AppDlg oDlg = new AppDlg(szTitle, szText);
						// Closing the alert goes through onCloseDlg, so the element hears of it
						// the same way it would from the page.
						oDlg.SetCloseBtn(szOK, (sender, e) =>
						{
							onCloseDlg();
						} );
						oDlg.Show();
					}
					catch(System.Exception ex)
					{
						App.e("JSBridge.showProgress", ex);
					}
				});
			}

			[JavascriptInterface]
			[Export("showDialog")]
			public void showDialog(string szTitle, string szText, string szOK, string szCancel, string szCallback )
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					try
					{
						AppDlg oDlg = new AppDlg(szTitle, szText);
						oDlg.SetPositiveBtn(szOK, (sender, e) =>
						{
							// szCallback is a script function name; OK sends name(true); and
							// Cancel sends name(false);, so cb becomes cb(true);. With no name,
							// nothing is sent to the page.
							if ( szCallback != null && szCallback.Length > 0 )
							{
								Device.BeginInvokeOnMainThread(() =>
								{
									Main.EvaluateJavaScriptAsync(szCallback + "(true);");
								});
							}
						} );
						oDlg.SetNegativeBtn(szCancel, (sender, e) =>
						{
							if ( szCallback != null && szCallback.Length > 0 )
							{
								Device.BeginInvokeOnMainThread(() =>
								{
									Main.EvaluateJavaScriptAsync(szCallback + "(false);");
								});
							}
						} );
						oDlg.Show();
					}
					catch(System.Exception ex)
					{
						App.e("JSBridge.showDialog", ex);
					}
				});
			}

			[JavascriptInterface]
			[Export("generateUUID")]
			public string generateUUID( )
			{
				return UidUtils.globalUid();
			}

			[JavascriptInterface]
			[Export("generateLocalUID")]
			public string generateLocalUID( )
			{
				return UidUtils.localUid();
			}

			[JavascriptInterface]
			[Export("toMeters")]
			public string toMeters(string szFeet)
			{
				string sz = szFeet;

				try
				{
					// Divides by 3.2808399 feet per meter and rounds to 4 places, so 10 becomes
					// 3.048. Empty text comes back as is, and text that fails to parse is logged
					// and returned unchanged.
					double dFeetPerMeter = 3.2808399;

					if ( sz.Length > 0 )
					{
						double dVal = double.Parse(sz)/dFeetPerMeter;
						int nPlaces = 4;
						dVal = StrUtils.round(dVal, nPlaces);
						sz = dVal.ToString();
					}
				}
				catch(System.Exception ex)
				{
					App.e("JSBridge.toMeters", ex);
				}

				return sz;
			}

			[JavascriptInterface]
			[Export("toFeet")]
			public string toFeet(string szMeters)
			{
				string sz = szMeters;

				try
				{
					double dFeetPerMeter = 3.2808399;

					if ( sz.Length > 0 )
					{
						// Multiplies by the same factor and rounds to 4 places, so 1 becomes
						// 3.2808.
						double dVal = double.Parse(sz) * dFeetPerMeter;
						int nPlaces = 4;
						dVal = StrUtils.round(dVal, nPlaces);
						sz = dVal.ToString();
					}
				}
				catch(System.Exception ex)
				{
					App.e("JSBridge.toFeet", ex);
				}

				return sz;
			}

			[JavascriptInterface]
			[Export("getDeviceName")]
			public string getDeviceName( )
			{
				// Model first, then manufacturer, each title-cased and joined by a space.
				return StrUtils.toTitleCase(Android.OS.Build.Model) + " " + StrUtils.toTitleCase(Android.OS.Build.Manufacturer);
			}

			[JavascriptInterface]
			[Export("log")]
			public void log( string szData )
			{
				App.e("weblog", szData);
			}

            [JavascriptInterface]
			[Export("isIOS")]
			public bool isIOS( )
			{
				// The Android bridge always reports false here.
				return false;
			}

			[JavascriptInterface]
			[Export("getProjects")]
			public string getProjects( )
			{
				string sz = "";

				try
				{
					// The false flag here and true in getProjectTemplates select the two lists; a
					// failure returns an empty string.
					sz = Main.Element.buildList(false).ToString();
				}
				catch(System.Exception ex)
				{
					App.e("JSBridge.getProjects", ex);
				}

				return sz;
			}

			[JavascriptInterface]
			[Export("getProjectTemplates")]
			public string getProjectTemplates( )
			{
				string sz = "";

				try
				{
					sz = Main.Element.buildList(true).ToString();
				}
				catch(System.Exception ex)
				{
					App.e("JSBridge.getProjectTemplates", ex);
				}

				return sz;
			}

			[JavascriptInterface]
			[Export("onNewProject")]
			public void onNewProject( string szJSON, string szCallback )
			{
				Device.BeginInvokeOnMainThread( () =>
				{
					Main?.Element?.onNewProject(szJSON, szCallback);
				} );
			}

			[JavascriptInterface]
			[Export("onEditProject")]
			public void onEditProject( string szJSON, string szCallback )
			{
				Device.BeginInvokeOnMainThread( () =>
				{
					Main?.Element?.onEditProject(szJSON, szCallback);
				} );
			}

			[JavascriptInterface]
			[Export("onDeleteProject")]
			public void onDeleteProject( string szJSON, string szCallback )
			{
				Device.BeginInvokeOnMainThread( () =>
				{
					Main?.Element?.onDeleteProject(szJSON, szCallback);
				} );
			}

			[JavascriptInterface]
			[Export("onSelectProject")]
			public void onSelectProject( string szID )
			{
				Device.BeginInvokeOnMainThread( () =>
				{
					try
					{
						// Unlike the other project calls, this one catches and logs exceptions
						// thrown by the element.
						Main?.Element?.OnSelectProject(szID);
					}
					catch(System.Exception ex)
					{
						App.e("JSBridge.onSelectProject", ex);
					}
				} );
			}

			[JavascriptInterface]
			[Export("isAWS")]
			public string isAWS()
			{
				AppData oD = PointManVS.db.AppData.get();
				// Returned as the text true or false rather than as a bool.
				var bRet = oD.isAWS();
				if ( bRet == false )
				{
					return "false";
				}
				return "true";
			}
		}
	}
}
