/*
 * Builds a settings screen that hosts a WebSettingsView between an action bar with a close button
 * and a footer strip, inside a RelativeLayout sized to its parent (inside a ScrollView on iOS).
 * The lifecycle overrides forward pause, destroy and resume to the web view. The first resume only
 * sets m_bInit, and later resumes ask the view to refresh its settings. Closing, by button or back
 * key, goes through WebSettingsView.OnClose, whose callback either reopens the map for the project
 * or pops the page. The file also holds a background geoid download task and the argument and
 * result types for the map page.
 */
using Xamarin.Forms;
using System;
using System.IO;
using PointManVS.analytics;
using PointManVS.utils;
using PointManVS.ui;
using PointManVS.model;
using PointManVS.db;

namespace PointManVS
{
	public class SettingsPage : BasePage
	{
		protected WebSettingsView m_oWebSettingsView;

		protected App m_oApp;
		protected ProjectData m_oProject;
		protected StackLayout m_oPage;
		protected StackLayoutEx m_oFooter;
		/// <summary>
		/// Created only on iOS and null on other platforms, so OnResize checks it before setting
		/// its side padding.
		/// </summary>
		protected ScrollView m_oSoftKeyboard;
		/// <summary>
		/// False until the first OnResume, which tells the first showing of the page apart from
		/// later returns to it.
		/// </summary>
		protected bool m_bInit;
		protected bool m_bOpenDictionaries;

		//-------------------------------------------------------------------
		public SettingsPage(App oApp, ProjectData oProject, bool bOpenDictionaries = false) : base()
		{
			try
			{
				m_oApp = oApp;
				m_oProject = oProject;
				m_bInit = false;
				m_bOpenDictionaries = bOpenDictionaries;

				// BuildLayout reads m_oProject and m_bOpenDictionaries, so the fields must be
				// assigned before this call.
				var oRelativeLayout = BuildLayout();
				Padding = new Thickness(0, GetStatusPadding(), 0, 0);
				Content = oRelativeLayout;
			}
			catch (Exception e)
			{
				App.e("SettingsPage.SettingsPage", e);
			}
		}

		//-------------------------------------------------------------------
		public RelativeLayout BuildLayout()
		{
			try
			{
				m_oWebSettingsView = new WebSettingsView()
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Project = m_oProject,
					OpenDictionaries = m_bOpenDictionaries,
					PreserveState = true
				};

				ButtonEx oCloseButton = new ButtonEx() { Text = App.r("menu_close") };
				oCloseButton.Clicked += OnCloseButtonClicked;

				ButtonEx oSettingsButton = new ButtonEx()
				{
					ImageRC = "ic_settings_btn_yellow.png",
					ImagePressedRC = "ic_settings_btn_yellow.png"
				};

				string szTitle = "Settings";
				// The close button goes in the button array, while the settings button carries
				// only images and gets no click handler here.
				StackLayoutEx oActionBar = BuildActionBar(oSettingsButton, szTitle, null, new ButtonEx[] { oCloseButton });

				m_oPage = new StackLayout()
				{
					BackgroundColor = Color.FromRgb(10, 57, 95),
					Spacing = 1
				};
				m_oPage.Children.Add(oActionBar);
				m_oPage.Children.Add(m_oWebSettingsView);

				float fFooterPadding = GetFooterPadding();
				// The footer's height comes from GetFooterPadding and is set again on every
				// OnResize.
				m_oFooter = new StackLayoutEx()
				{
					Padding = new Thickness(0, -1, 0, 0),
					Orientation = StackOrientation.Horizontal,
					HeightRequest = fFooterPadding,
					BackgroundColor = Color.FromRgb(10, 57, 95),
				};
				m_oPage.Children.Add(m_oFooter);

				RelativeLayout oLayout = new RelativeLayout();
				// On other platforms the page is added directly at the parent's full size, while
				// iOS places it inside a ScrollView of the same size.
				if (!App.isIOS())
				{
					oLayout.Children.Add(m_oPage,
						Constraint.Constant(0), Constraint.Constant(0),
						Constraint.RelativeToParent((oParent) => { return oParent.Width; }),
						Constraint.RelativeToParent((oParent) => { return oParent.Height; })
						);
				}
				else
				{
					//-- iOS toolbar hack for keyboard show/slide up display
					m_oSoftKeyboard = new ScrollView();
					m_oSoftKeyboard.Content = m_oPage;

					oLayout.Children.Add(m_oSoftKeyboard,
						Constraint.Constant(0), Constraint.Constant(0),
						Constraint.RelativeToParent((oParent) => { return oParent.Width; }),
						Constraint.RelativeToParent((oParent) => { return oParent.Height; })
						);
				}
				oLayout.BackgroundColor = Color.Black;
		     
				return oLayout;
			}
			catch (Exception e)
			{
				App.e("SettingsPage.BuildLayout", e);
			}
			return null;
		}

		//-------------------------------------------------------------------
		public override void OnResume(BasePageResult oPrevPageResult = null)
		{
			try
			{
				AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_SETTINGS_PAGE_OPEN);
				OnResize();
				// Later resumes call OnUpdateSettings only if both the view and the delegate
				// exist, and the first resume just records that it happened.
				if (m_bInit)
				{
					m_oWebSettingsView?.OnUpdateSettings?.Invoke();
				}
				else
				{
					m_bInit = true;
				}
			}
			catch (Exception e)
			{
				App.e("SettingsPage.OnResume", e);
			}
		}

		//-------------------------------------------------------------------
		public override void OnPause()
		{
			try
			{
				m_oWebSettingsView.OnPause();
			}
			catch (Exception e)
			{
				App.e("SettingsPage.OnPause", e);
			}
		}

		//-------------------------------------------------------------------
		public override void OnDestroy()
		{
			try
			{
				m_oWebSettingsView?.OnDestroy();
			}
			catch (Exception e)
			{
				App.e("SettingsPage.OnDestroy", e);
			}
		}

		//-------------------------------------------------------------------
		protected override void OnAppearing()
		{
			try
			{
				base.OnAppearing();
			}
			catch (Exception e)
			{
				App.e("SettingsPage.OnAppearing", e);
			}
		}

		//-------------------------------------------------------------------
		protected override void OnResize()
		{
			try
			{
				base.OnResize();

				float fFullWidth = GetFullWidth();
				float fPadding = GetStatusPadding();
				float fLeftPadding = GetLeftPadding();
				float fRightPadding = GetRightPadding();
				Padding = new Thickness(0, fPadding, 0, 0);

				if (m_oSoftKeyboard != null)
				{
					m_oSoftKeyboard.Padding = new Thickness(fLeftPadding, 0, fRightPadding, 0);
				}

				// The fixed action bar height is taken from the space left for the web view: with
				// m_dHeight 800, status padding 20 and footer 30, the view asks for 800 - 20 - 51
				// - 30 = 699.
				int nAppBarHeight = 51;
				float fFooterPadding = GetFooterPadding();

				// The width leaves out the left and right insets, which on iOS are applied as
				// padding on the scroll view.
				m_oWebSettingsView.WidthRequest = fFullWidth - fLeftPadding - fRightPadding;
				m_oWebSettingsView.HeightRequest = m_dHeight - fPadding - nAppBarHeight - fFooterPadding;
				m_oFooter.HeightRequest = fFooterPadding;

				// The parent stack is laid out again so the new size requests take effect at once.
				m_oPage.ForceLayout();
			}
			catch (Exception e)
			{
				App.e("SettingsPage.OnResize", e);
			}
		}

		//-------------------------------------------------------------------
		public void OnCloseButtonClicked(object oSender, EventArgs oEvent)
		{
			try
			{
				// Closing is handed to the web view, which calls OnCloseComplete with a flag
				// saying whether the map must be reopened.
				m_oWebSettingsView.OnClose(OnCloseComplete);
			}
			catch (Exception e)
			{
				App.e("SettingsPage.OnCloseButtonClicked", e);
			}
		}

		//-------------------------------------------------------------------
		public override bool OnBackPressed()
		{
			try
			{
				m_oWebSettingsView.OnClose(OnCloseComplete);
			}
			catch (Exception e)
			{
				App.e("SettingsPage.OnBackPressed", e);
			}
			// Returns true even when OnClose throws, so the back press is treated as handled in
			// every case.
			return true;
		}

		//-------------------------------------------------------------------
		public void OnCloseComplete(bool bRebootMapOnClose)
		{
			try
			{
				// When the flag is set, the project's map data is opened by its ID before a new
				// MapPage is passed to pop. Otherwise the page is simply popped.
				if (bRebootMapOnClose)
				{
					var oApp = App.get();
					AppData.get().OpenMap(m_oProject.m_szID);
					oApp.pop(null, null, new MapPage(oApp, m_oProject), true, false);
				}
				else
				{
					m_oApp.pop(null, null, null, false, false);
				}
			}
			catch (Exception e)
			{
				App.e("SettingsPage.OnCloseComplete", e);
			}
		}

		//-------------------------------------------------------------------
		public class DownloadGeoidFileAsync : AsyncTask
		{
			/// <summary>
			/// Downloads a geoid zip in the background, unpacks it into a folder named after the
			/// geoid ID and removes that folder if any step fails.
			/// </summary>
			protected string m_szGeoidMapFileID;
			protected string m_szGeoidID;
			protected string m_szGeoidFolder;
			protected AsyncTask_onComplete m_fnCallback;

			public DownloadGeoidFileAsync(string szGeoidID, string szGeoidMapFileID, AsyncTask_onComplete fnCallback) : base(fnCallback)
			{
				m_szGeoidID = szGeoidID;
				m_szGeoidMapFileID = szGeoidMapFileID;
				m_fnCallback = fnCallback;
			}

			protected override void OnPreExecute()
			{
			}

			protected override bool RunInBackground()
			{
				try
				{
					AppData oAppData = AppData.get();
					ProjectData oProject = AppData.get().getProjectReader().getCurrentProject();
					GeoSource oSource = oProject.getProjectSource();
					bool bLocal = oAppData.isLocalMode();
					// In local mode the project ID used is the literal "Local", and the URL comes
					// from the local-file builder instead.
					string szMapProjectID = bLocal ? "Local" : oProject.m_szID;

					string szHREF = 
						bLocal 
						? AppDataLogin.GetLocalMapFileUrlFromID(m_szGeoidMapFileID) 
						: AppDataLogin.GetMapFileUrlFromID(m_szGeoidMapFileID, szMapProjectID);

					// For geoid ID "g1" the folder is <geoid dir>/g1 and the download target is
					// <geoid dir>/g1/g1.zip.
					m_szGeoidFolder = Path.Combine(AppData.getTopLevelGeoidDir(), m_szGeoidID);
					string szFilename = Path.Combine(m_szGeoidFolder, m_szGeoidID + ".zip");
					if (!Directory.Exists(m_szGeoidFolder))
					{
						Directory.CreateDirectory(m_szGeoidFolder);
					}

					var oMapFile = oAppData.ReadGeoidFile(oSource, szHREF, szFilename, bLocal);
					// A null result means nothing usable was read. The folder is left for
					// OnPostExecute to delete.
					if (oMapFile == null)
					{
						return false;
					}
					FileUtils.UnpackZipFile(szFilename, m_szGeoidFolder);
					// The zip is deleted after unpacking, so only its extracted contents stay in
					// the folder.
					File.Delete(szFilename);
					
					return true;
				}
				catch (Exception e)
				{
					App.e("DownloadGeoidAsync.RunInBackground", e);
				}
				// Exceptions are logged and reported as a false result, which triggers the folder
				// cleanup.
				return false;
			}

			protected override void OnPostExecute(bool bResult)
			{
				try
				{
					// m_szGeoidFolder is still null if the background step failed before assigning
					// it, so there is nothing to delete then.
					if (!bResult && m_szGeoidFolder != null && Directory.Exists(m_szGeoidFolder))
					{
						//-- Delete the geoid directory only if an error happened	
						FileUtils.DeleteDir(m_szGeoidFolder);
					}

					// The callback runs on both success and failure and receives the task and its
					// result.
					if (m_oCallbackFn != null)
					{
						m_oCallbackFn(this, bResult);
					}
				}
				catch (Exception e)
				{
					App.e("DownloadGeoidAsync.OnPostExecute", e);
				}
			}
		}
	}

	//-------------------------------------------------------------------
	public class MapPageArgs
	{
		public bool m_bNewReportFeature;
		public string m_szNewReportRowJSON;
		public string m_szQuickSearch;
		public string m_szCallback = "";
	}

	//-------------------------------------------------------------------
	public class MapPageResult : BasePageResult
	{
		public MapPageArgs Data { get; set; }

		/// <summary>
		/// Pairs the map page arguments with the PageResult that is handed to the base result
		/// class.
		/// </summary>
		public MapPageResult(MapPageArgs oData, PageResult oResult) : base(oResult)
		{
			Data = oData;
		}
	}
}
