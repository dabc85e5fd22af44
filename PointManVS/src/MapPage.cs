/*
 * Runs the project map screen: a web map view under an action bar, a left slide-out main menu, and
 * handlers that send menu and button actions to the map view, the search and notification pages,
 * settings and logout. The constructor builds every menu item and the layout. The first OnResume
 * registers for offline changes and starts LoadProjectAsync; its completion adds the map and
 * footer and sets m_bLoaded, and from then on resizing and notification refresh take effect. The
 * visible menu is m_aListMenu, rebuilt from m_aMainMenu whenever offline state, local mode or the
 * unread count changes. A threading timer animates the menu open and closed by posting each step
 * to the main thread, and a chosen item's action runs only once the close animation has finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Xamarin.Forms;

using PointManVS.model;
using PointManVS.ui;
using PointManVS.db;
using PointManVS.utils;
using PointManVS.json;
using PointManVS.analytics;

namespace PointManVS
{
	/// <summary>
	/// Implements the status and license timer listener interfaces, so App can report unread
	/// notification counts, offline-time warnings and license checks to this page.
	/// </summary>
	public class MapPage : BasePage, App.IGetStatusListener, App.ILicenseTimerListener
	{
	/// <summary>
	/// Variables.
	/// </summary>
		protected long				m_nLastOnBackPressedTime = 1;

		/// <summary>
		/// Created in BuildLayout but added to m_oPage only by OnLoadComplete, after a successful
		/// project load.
		/// </summary>
		protected WebMapView		m_oWebMapView;
		protected Image				m_oOfflineIcon;

		protected App				m_oApp;

		protected ProjectData		m_oProject;
		/// <summary>
		/// Cached offline flag set by onOfflineStatusChanged; it decides which of Go Offline and Go
		/// Online is listed and whether Help opens.
		/// </summary>
		protected bool				m_bIsOffline;

		/// <summary>
		/// Becomes true only after a successful load; while false, OnResize skips sizing the map
		/// and OnResume loads instead of refreshing.
		/// </summary>
		protected bool				m_bLoaded = false;
		/// <summary>
		/// Set while a load is scheduled or running, so OnResume does not start a second one.
		/// </summary>
		protected bool				m_bLoading = false;

		protected StackLayout		m_oPage;

		/// <summary>
		/// Slider button whose IconCount shows the unread notification count.
		/// </summary>
		protected ButtonCounterEx	m_oIconBtn;

		protected RelativeLayout	m_oSliderMenuBg;
		protected RelativeLayout	m_oSliderMenuContent;
		/// <summary>
		/// Every menu item in display order; m_aListMenu holds the filtered subset bound to the
		/// slider ListView.
		/// </summary>
		protected List<MainMenuItemEx>	m_aMainMenu;

		/// <summary>
		/// Animation direction: true while opening, false while closing.
		/// </summary>
		protected bool				m_bAnnMenuOpen = true;
		/// <summary>
		/// Current slide offset, from 0 when closed to SliderWidth when fully open.
		/// </summary>
		protected double			m_dAnnMenuX;
		/// <summary>
		/// Offset change per 16 ms tick, derived from SliderWidth and the open or close duration.
		/// </summary>
		protected double			m_dAnnMenuStep;
		/// <summary>
		/// Timer driving AnimateMenu; null whenever no animation is running.
		/// </summary>
		protected System.Threading.Timer m_oAnnMenuTimer;

		protected ObservableCollection<MainMenuItemEx>	m_aListMenu;
		protected ListView			m_oMenuListView;

		protected StackLayoutEx		m_oFooter;

		/// <summary>
		/// Created only on iOS, where the page background is wrapped in a ScrollView; it stays null
		/// elsewhere, and OnResize checks for that.
		/// </summary>
		protected ScrollView		m_oSoftKeyboard;

		protected ButtonEx			m_oNewBtn;
		protected Image				m_oNewSeperator;

		protected ButtonEx			m_oSeachBtn;
		/// <summary>
		/// Search page kept alive while the map is shown, so OnSearch and OnQuickSearch can swap
		/// back to it instead of creating a new one.
		/// </summary>
		protected SearchPage		m_oActiveSearch;
		protected Image				m_oSearchSeperator;

		protected ButtonEx			m_oMsgBtn;
		/// <summary>
		/// Notification page kept alive in the same way, for OnNotify to swap back to.
		/// </summary>
		protected NotifyPage		m_oActiveNotify;
		protected Image				m_oMsgSeperator;

		/// <summary>
		/// Offline warning dialog currently open, or null; its close handler clears this so the
		/// next warning creates a new dialog.
		/// </summary>
		protected AppDlg			m_oWarnOfflineDlg;

		protected int				m_nUnreadNotifications;

		/// <summary>
		/// Menu item chosen in the slider, held until the close animation ends and then run and
		/// cleared by AnimateMenu.
		/// </summary>
		protected MainMenuItemEx	m_oMenuSel;
		/// <summary>
		/// Slider width in layout units; the durations below are in milliseconds and are split into
		/// 16 ms animation ticks.
		/// </summary>
		protected const double		SliderWidth = 275;
		protected const double		SliderDurationOpen = 250;
		protected const double		SliderDurationClose = 150;

		/// <summary>
		/// IDs that BuildMainMenuList matches to filter items; display order comes from the order
		/// of the adds in the constructor, not from these values.
		/// </summary>
		protected const int			MENU_OPEN_PROJECT	= 1;
		protected const int			MENU_SEND_PROJECT	= 2;
		protected const int			MENU_SEARCH			= 3;
		protected const int			MENU_NOTIFY			= 4;
		protected const int			MENU_SETTINGS		= 5;
		protected const int			MENU_GO_OFFLINE		= 6;
		protected const int			MENU_GO_ONLINE		= 7;
		protected const int			MENU_GOTO			= 8;
		protected const int			MENU_ABOUT			= 9;
		protected const int			MENU_LOGOUT			= 10;
		protected const int			MENU_HELP			= 11;


	/// <summary>
	/// Constructors.
	/// </summary>
		public MapPage(App oApp, ProjectData oProject)
		{
			try
			{
				m_oApp = oApp;
				m_oProject = oProject;

				m_aMainMenu = new List<MainMenuItemEx>();

				// Each item pairs an ID, a localized label, its action and an icon asset; all are
				// created once here and reused by every rebuild.
				m_aMainMenu.Add(new MainMenuItemEx(MENU_OPEN_PROJECT, App.r("menu_open_project"), new MainMenuItemEx.MainMenu_OnSelect(OnOpenProject), "ic_open_project.png"));
				m_aMainMenu.Add(new MainMenuItemEx(MENU_SEND_PROJECT, App.r("menu_send_project"), new MainMenuItemEx.MainMenu_OnSelect(OnSendProject), "ic_send.png"));
				m_aMainMenu.Add(new MainMenuItemEx(MENU_SEARCH, App.r("menu_search_reports"), new MainMenuItemEx.MainMenu_OnSelect(OnSearch), "ic_search.png"));
				m_aMainMenu.Add(new MainMenuItemEx(MENU_NOTIFY, App.r("menu_notify"), new MainMenuItemEx.MainMenu_OnSelect(OnNotify), "ic_notifications_menu.png"));
				m_aMainMenu.Add(new MainMenuItemEx(MENU_SETTINGS, App.r("menu_settings"), new MainMenuItemEx.MainMenu_OnSelect(OnSettings), "ic_settings_menu.png"));
				m_aMainMenu.Add(new MainMenuItemEx(MENU_GO_OFFLINE, App.r("menu_goffline"), new MainMenuItemEx.MainMenu_OnSelect(OnGoOffline), "ic_offline.png"));
				m_aMainMenu.Add(new MainMenuItemEx(MENU_GO_ONLINE, App.r("menu_goonline"), new MainMenuItemEx.MainMenu_OnSelect(OnGoOnline), "ic_online.png"));
				m_aMainMenu.Add(new MainMenuItemEx(MENU_GOTO, App.r("menu_goto"), new MainMenuItemEx.MainMenu_OnSelect(OnGoTo), "ic_goto.png"));
				m_aMainMenu.Add(new MainMenuItemEx(MENU_ABOUT, App.r("menu_about"), new MainMenuItemEx.MainMenu_OnSelect(OnAbout), "ic_about.png"));
				m_aMainMenu.Add(new MainMenuItemEx(MENU_HELP, App.r("menu_help"), new MainMenuItemEx.MainMenu_OnSelect(OnHelp), "ic_help.png"));
				m_aMainMenu.Add(new MainMenuItemEx(MENU_LOGOUT, App.r("menu_logout"), new MainMenuItemEx.MainMenu_OnSelect(OnLogout), "ic_logout.png"));

				m_aListMenu = new ObservableCollection<MainMenuItemEx>();
				// Filled before the layout exists, so the slider ListView is bound to a populated
				// collection. At this point m_bIsOffline is false and the unread count is 0;
				// OnResume rebuilds with the real values.
				BuildMainMenuList();

				RelativeLayout oLayout = BuildLayout();
				// The slider is added to oLayout after the page content, so it is layered above
				// the map.
				BuildSliderMenu(oLayout);

				// Top padding leaves room for the status bar; OnResize recomputes it.
				Padding = new Thickness(0, GetStatusPadding(), 0, 0);
				Content = oLayout;
			}
			catch(System.Exception e)
			{
				// Failures are logged and swallowed, so the page can be left partly built.
				App.e("MapPage.MapPage", e);
			}
		}

		public void BuildMainMenuList()
        {
			try
			{
				// Clearing and re-adding raises collection change events, which refresh the bound
				// slider ListView.
				m_aListMenu.Clear();

				bool bIsLocalMode = AppData.get().isLocalMode();
				for(int i = 0; i < m_aMainMenu.Count; i++)
				{
					//Data requiring connection
					int nMenuID = m_aMainMenu[i].ID;
					// In local mode, items that need a server connection are dropped.
					if (bIsLocalMode && (nMenuID == MENU_GO_OFFLINE || nMenuID == MENU_GO_ONLINE || nMenuID == MENU_SEARCH || nMenuID == MENU_NOTIFY))
                    {
						continue;
					}

					if (bIsLocalMode && nMenuID == MENU_SEND_PROJECT)
                    {
						continue;
					}

					// Offline hides Go Offline and online hides Go Online, so outside local mode
					// exactly one of the two is listed.
					if (m_bIsOffline && nMenuID == MENU_GO_OFFLINE)
                    {
						continue;
					}

					if (!m_bIsOffline && nMenuID == MENU_GO_ONLINE)
					{
						continue;
					}


					//Modify menus

					//Modify notification menu
					if (nMenuID == MENU_NOTIFY)
					{
						// The label is rebuilt from the resource every time so the count suffix
						// never piles up; 3 unread gives the label followed by " (3)", and 0 gives
						// the plain label. The name is written onto the shared item in
						// m_aMainMenu.
						string szName = App.r("menu_notify");
						if (m_nUnreadNotifications > 0)
						{
							szName += " (" + m_nUnreadNotifications.ToString() + ")";
						}
						m_aMainMenu[i].Name = szName;
					}

					m_aListMenu.Add(m_aMainMenu[i]);
				}
			}
			catch (System.Exception e)
			{
				App.e("MapPage.BuildMainMenuList", e);
			}
		}

		public RelativeLayout BuildLayout()
		{
			try
			{
			//Map
				m_oWebMapView = new WebMapView
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Project = m_oProject,

					PreserveState = true,
					ImageCaptureMode = false,
					OnNewReportFeatureComplete = new WebMapView.WebMapViewRenderer_OnNewReportFeatureComplete(OnNewReportFeatureComplete),
					OnQuickSearch = new WebMapView.WebMapViewRenderer_OnQuickSearch(OnQuickSearch)
				};

			//Offline icon
				m_oOfflineIcon = new Image
				{
					Source = ImageSource.FromStream(() => { return App.getAssetStream("offline.png"); }),
					Aspect = Aspect.AspectFit,
					WidthRequest = 26,
					HeightRequest = 32,
				};

			//Icon button
				m_oIconBtn = new ButtonCounterEx()
				{
					ImageRC = "ic_slider_btn.png",
					ImagePressedRC = "ic_slider_btn_pressed.png"
				};
				// Opens the slider unless the map has a dialog open.
				m_oIconBtn.Clicked += OnSliderButtonClicked;

			//New Button
				m_oNewBtn = new ButtonEx()
				{
					Text = App.r("menu_new")
				};
				m_oNewBtn.Clicked += OnNewButtonClicked;
				// New, Search and Back start hidden. OnLoadComplete shows New for writable
				// projects, and OnResume shows Search or Back while a search or notification page
				// is kept alive.
				m_oNewBtn.IsVisible = false;

			//Search Button
				m_oSeachBtn = new ButtonEx()
				{
					Text = App.r("menu_search")
				};
				m_oSeachBtn.Clicked += OnSearchButtonClicked;
				m_oSeachBtn.IsVisible = false;

			//Msg Button
				m_oMsgBtn = new ButtonEx()
				{
					Text = "Back"
				};
				m_oMsgBtn.Clicked += OnMsgButtonClicked;
				m_oMsgBtn.IsVisible = false;

			//Action Bar
				string szActionName = m_oApp.getServerName() + "\\" + m_oProject.m_szName;

				// The title is the server name and the project name joined by a backslash; the
				// command buttons go to the action bar in this order.
				StackLayoutEx oActionBar = BuildActionBar(
					oIcon: m_oIconBtn,
					szTitle: szActionName,
					aStatusIcons: new Image[] { m_oOfflineIcon },
					aCommands: new ButtonEx[] { m_oMsgBtn, m_oSeachBtn, m_oNewBtn } );

				// Each command button has its own separator image, fetched from the built bar and
				// hidden together with its button.
				m_oNewSeperator = GetSeperator(oActionBar, m_oNewBtn);
				m_oNewSeperator.IsVisible = false;

				m_oSearchSeperator = GetSeperator(oActionBar, m_oSeachBtn);
				m_oSearchSeperator.IsVisible = false;

				m_oMsgSeperator = GetSeperator(oActionBar, m_oMsgBtn);
				m_oMsgSeperator.IsVisible = false;

			//Page
				m_oPage = new StackLayout
				{
					Spacing = 1,
					Children =
					{
						oActionBar
					}
				};

			//Page BG for soft keyboard
				RelativeLayout oMapPageBg = new RelativeLayoutEx
				{
					BackgroundImageRC = "base_bg.png"
				};
				// The page fills its background layout; the map and footer are appended to m_oPage
				// only after loading.
				oMapPageBg.Children.Add(m_oPage,
					Constraint.Constant (0),
					Constraint.Constant (0),
					Constraint.RelativeToParent ((oParent) => {
						return oParent.Width;
					}),
					Constraint.RelativeToParent ((oParent) => {
						return oParent.Height;
					})
				);

			//Soft Keyboard
				RelativeLayout oLayout = new RelativeLayout();
				// On iOS the background sits inside a ScrollView kept in m_oSoftKeyboard; on other
				// platforms it is added directly.
				if (!App.isIOS())
				{
					oLayout.Children.Add(oMapPageBg,
						Constraint.Constant (0),
						Constraint.Constant (0),
						Constraint.RelativeToParent ((oParent) => {
							return oParent.Width;
						}),
						Constraint.RelativeToParent ((oParent) => {
							return oParent.Height;
						})
					);
				}
				else
				{
					m_oSoftKeyboard = new ScrollView();
					m_oSoftKeyboard.Content = oMapPageBg;

					oLayout.Children.Add(m_oSoftKeyboard,
						Constraint.Constant (0),
						Constraint.Constant (0),
						Constraint.RelativeToParent ((oParent) => {
							return oParent.Width;
						}),
						Constraint.RelativeToParent ((oParent) => {
							return oParent.Height;
						})
					);
				}
				oLayout.BackgroundColor = Color.Black;

				return oLayout;
			}
			catch(System.Exception exception)
			{
				App.e("MapPage.BuildLayout", exception);
			}
			// Reached only when an exception was logged above.
			return null;
		}

	/// <summary>
	/// Callbacks
	/// </summary>
		public override void OnResume(BasePageResult oPrevPageResult = null)
		{
			try
			{
				AppData oAppData = AppData.get();

				// Re-registers the listener that OnPause clears, then applies the current state at
				// once, which also rebuilds the menu, so a change made while paused is picked up.
				oAppData.setAppDataOfflineListener(new AppDataCore.AppDataOfflineListener_onOfflineStatusChanged(onOfflineStatusChanged));
				onOfflineStatusChanged(oAppData.isOffline());

				OnResize();

				if (m_bLoading)
				{
					// A load already scheduled or running finishes through OnLoadComplete, so
					// nothing more is done here.
					return;
				}

				// Runs on the first resume, and again after a failed load, because OnLoadComplete
				// leaves m_bLoaded false on failure.
				if (!m_bLoaded)
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						m_bLoading = true;

						LoadProjectAsync oProj = new LoadProjectAsync(m_oProject, (PointManVS.utils.AsyncTask oTask, bool bResult) => {
							OnLoadComplete(bResult);
						});
						oProj.Execute();
					});
				}
				else
				{
					//Update the icon counter
					int nUnreadNotifications = AppData.get().getNotificationDB().CountUnread();
					// Reported as a manual change, so a count that changed while the page was away
					// updates the badge and menu without a sound.
					if (m_nUnreadNotifications != nUnreadNotifications)
					{
						onNotificationsChanged(nUnreadNotifications, true);
					}

					//Reset button visibility
					if (oPrevPageResult != null)
					{
						if (oPrevPageResult is SearchPageResult)
						{
							//Give reference back to the current search page
							SearchPageResult oSearchPageResult = oPrevPageResult as SearchPageResult;
							// A returning SearchPageResult carries the live search page, or null,
							// which also hides the Search button and its separator.
							m_oActiveSearch = oSearchPageResult.ActiveSearch;
							m_oSearchSeperator.IsVisible = m_oActiveSearch != null;
							m_oSeachBtn.IsVisible = m_oActiveSearch != null;

							if (oPrevPageResult is NotifyPageResult)
							{
								//Give reference back to the current notification page
								NotifyPageResult oNotifyPageResult = oPrevPageResult as NotifyPageResult;
								m_oActiveNotify = oNotifyPageResult.ActiveNotify;
								m_oMsgSeperator.IsVisible = m_oActiveNotify != null;
								m_oMsgBtn.IsVisible = m_oActiveNotify != null;
							}
						}
					}

					//Update the map
					m_oWebMapView?.OnResume(oPrevPageResult);
				}
			}
			catch (System.Exception e)
			{
				App.e("MapPage.OnResume", e);
			}
		}

		public override void OnPause()
		{
			try
			{
				AppData oAppData = AppData.get();
				// Clears the listener registered in OnResume; OnResume re-registers it and
				// re-reads the status.
				oAppData.setAppDataOfflineListener(null);

				m_oWebMapView?.OnPause();

				// An animation still running is stopped, and the slider is snapped to its closed,
				// hidden position.
				if (m_oAnnMenuTimer != null)
				{
					m_oAnnMenuTimer.Dispose();
					m_oAnnMenuTimer = null;

					m_oPage.TranslationX = 0;
					m_oSliderMenuContent.TranslationX = -SliderWidth;
					m_oSliderMenuBg.IsVisible = false;
					m_oSliderMenuContent.IsVisible = false;
				}
			}
			catch(System.Exception e)
			{
				App.e("MapPage.OnPause", e);
			}
		}

		public override void OnDestroy()
		{
			try
			{
				m_oActiveSearch = null;
				m_oWebMapView?.OnDestroy();
			}
			catch(System.Exception e)
			{
				App.e("MapPage.OnDestroy", e);
			}
		}

		protected override void OnAppearing() 
		{
			try
			{
				base.OnAppearing();
			}
			catch(System.Exception e)
			{
				App.e("MapPage.OnAppearing", e);
			}
		}

		protected override void OnResize()
		{
			try
			{
				base.OnResize();

				float fWidth = GetFullWidth();

				float fStatusPadding = GetStatusPadding();
				float fLeftPadding = GetLeftPadding();
				float fRightPadding = GetRightPadding();

				Padding = new Thickness(0, fStatusPadding, 0, 0);
				// m_oSoftKeyboard exists only on iOS; there the side padding goes on the
				// ScrollView.
				if (m_oSoftKeyboard != null)
				{
					m_oSoftKeyboard.Padding = new Thickness(fLeftPadding, 0, fRightPadding, 0);
				}
				if (m_oSliderMenuBg != null)
				{
					m_oSliderMenuBg.Padding = new Thickness(GetLeftPadding(), 0, 0, 0);
				}


				// The map and footer are in the page only after loading, so their sizes are set
				// only then.
				if (m_bLoaded)
				{
					// The map height is the page height minus the status padding, this 51-unit
					// strip and the footer; for example m_dHeight 800, status 20 and footer 34
					// give 800 − 20 − 51 − 34 = 695.
					int nLegendHeight = 51;
					float fFooterPadding = GetFooterPadding();

					m_oWebMapView.WidthRequest = fWidth - fLeftPadding - fRightPadding;
					m_oWebMapView.HeightRequest = m_dHeight - fStatusPadding - nLegendHeight - fFooterPadding;

					m_oFooter.HeightRequest = fFooterPadding;
					// Re-lays out the page with the new size requests before the map view is told
					// about the resize.
					m_oPage.ForceLayout();
					m_oWebMapView?.OnPageResize?.Invoke();
				}
			}
			catch(System.Exception e)
			{
				App.e("MapPage.OnResize", e);
			}
		}


	/// <summary>
	/// App.ILicenseTimerListener interface
	/// </summary>
		public void onNotificationsChanged(int nUnread, bool bManual)
		{
			try
			{
				// Only a changed count does anything. Going from 2 to 5 unread on an automatic
				// update plays a sound; 5 to 2, or any manual refresh, only updates the badge and
				// the menu.
				bool bChanged = m_nUnreadNotifications != nUnread;
				bool bIncrease = m_nUnreadNotifications < nUnread;

				if (bChanged)
				{
					//Only play new notification if count incresed and auto-update notificaions
					//Do not play notification if manually refreshed
					if (bIncrease && !bManual)
					{
						App.PlaySound(4);
					}

					m_nUnreadNotifications = nUnread;
					m_oIconBtn.IconCount = nUnread;

					// In local mode the notification item is filtered out, so the menu is not
					// rebuilt.
					if (AppData.get().isLocalMode())
                    {
						return;
                    }

					//Rebuild the menu to update the notification count
					BuildMainMenuList();
				}
			}
			catch(System.Exception e)
			{
				App.e("MapPage.onNotificationsChanged", e);
			}
		}

		public void onWarnOfflineTime(long n)
		{
			try
			{
				AppData oAppData = AppData.get();
				long nCurTime = StrUtils.ToUnixTimestamp( DateTime.UtcNow );
				long nWentOfflineTime = oAppData.getWentOfflineTime(m_oProject.m_szID);
				// A went-offline time of 0 shows no warning.
				if (nWentOfflineTime == 0)
				{
					return;
				}
				long nOffline = (nCurTime - nWentOfflineTime) * 1000;
				// Both times are in seconds, so the difference is turned into milliseconds and shown
				// in the largest whole unit.
				// For example, 90,000,000 gives 1 day; 5,400,000 gives 1 hour.
				long nDays = nOffline / (24l * 3600l * 1000l);
				long nHours = nOffline / (3600l * 1000l);
				long nMins = nOffline / (60l * 1000l);
				long nSecs = nOffline / 1000l;

				// Only the largest non-zero unit is shown and the value is truncated, so 1 day 23
				// hours reads "1 day"; "s" is added only above 1.
				string szTime = "";
				if (nDays > 0)
				{
					szTime = nDays.ToString() + " day";
					if (nDays > 1)
					{
						szTime = szTime + "s";
					}
				}
				else if (nHours > 0)
				{
					szTime = nHours.ToString() + " hour";
					if (nHours > 1)
					{
						szTime = szTime + "s";
					}
				}
				else if (nMins > 0)
				{
					szTime = nMins.ToString() + " minute";
					if (nMins > 1)
					{
						szTime = szTime + "s";
					}
				}
				else
				{
					szTime = nSecs.ToString() + " second";
					if (nSecs > 1)
					{
						szTime = szTime + "s";
					}
				}

				string szMsg = "The project has been offline for " + szTime + ".\n\nIt is important to periodically save your data to the server. Please use the main menu to go online and sync your data with Transparent Earth.\n\n";

				// A dialog still open only has its text updated, so repeated timer calls never
				// stack dialogs.
				if (m_oWarnOfflineDlg == null)
				{
					m_oWarnOfflineDlg = new AppDlg("Go Online", szMsg);
					m_oWarnOfflineDlg.SetCloseBtn("Close", (object o1, EventArgs e1) => {
						m_oWarnOfflineDlg = null;
					});
					m_oWarnOfflineDlg.Show();
				}
				else
				{
					m_oWarnOfflineDlg.SetDlgText(szMsg);
				}
			}
			catch(System.Exception e)
			{
				App.e("MapPage.onWarnOfflineTime", e);
			}
		}

	/// <summary>
	/// Events.
	/// </summary>
		public void AnimateMenu()
		{
			try
			{
				// A tick already posted to the main thread can arrive after the timer was disposed
				// and nulled; this check drops it.
				if (m_oAnnMenuTimer == null)
					return;

				if (m_bAnnMenuOpen)
				{
					// Opening adds one step per tick and clamps at SliderWidth. With a step of
					// 17.6 the menu is fully open after 16 ticks, about 256 ms.
					if((m_dAnnMenuX += m_dAnnMenuStep)>SliderWidth)
						m_dAnnMenuX = SliderWidth;

					m_oPage.TranslationX = m_dAnnMenuX;
					// The slider sits SliderWidth to the left of the page, so its right edge
					// follows the page's left edge as both move.
					m_oSliderMenuContent.TranslationX = m_dAnnMenuX - SliderWidth;

					// The exact comparison works because the offset was clamped to SliderWidth
					// just above.
					if ( m_dAnnMenuX == SliderWidth)
					{
						m_oAnnMenuTimer.Dispose();
						m_oAnnMenuTimer = null;
					}
				}
				else
				{
					// Closing subtracts the close step and clamps at 0; a step of about 29.3
					// reaches 0 after 10 ticks.
					if((m_dAnnMenuX -= m_dAnnMenuStep)<0)
						m_dAnnMenuX = 0;

					m_oPage.TranslationX = m_dAnnMenuX;
					m_oSliderMenuContent.TranslationX = m_dAnnMenuX - SliderWidth;

					if ( m_dAnnMenuX == 0)
					{
						m_oAnnMenuTimer.Dispose();
						m_oAnnMenuTimer = null;

						// Once closed, the background and slider are hidden so they no longer
						// cover the map.
						m_oSliderMenuBg.IsVisible = false;
						m_oSliderMenuContent.IsVisible = false;

						// The saved selection runs only now, after the menu has fully closed, and
						// is cleared so it runs once.
						if (m_oMenuSel != null)
						{
							//Executing this on the main thread prevents the error:
							// dispatch_semaphore_signal) on unknown thread 0x16a907000 on iOS 16.4
							Device.BeginInvokeOnMainThread(() =>
							{
								m_oMenuSel.OnSelect();
								m_oMenuSel = null;
							});
						}
					}
				}
			}
			catch (System.Exception e)
			{
				App.e("MapPage.AnimateMenu", e);
			}
		}

		protected void OnLoadComplete(bool bResult)
		{
			try
			{
				// Logs the app version through the error log on every completion, whether or not
				// the load succeeded.
				App.e("MapPage.OnLoadComplete", "PointMan " + App.GetAppVersion());
				// On failure m_bLoaded stays false, so clearing this flag lets the next OnResume
				// retry the load.
				m_bLoading = false;

				if (bResult)
				{
					AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_MAP_LOADED,
						AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, AnalyticsManager.get().getLicenseParamValue());

					//New button only with write rights
					bool bCanWrite = m_oProject != null && m_oProject.m_bWriteSecRight;
					// Without a project or without the write right, New and its separator stay
					// hidden.
					m_oNewBtn.IsVisible = bCanWrite;
					m_oNewSeperator.IsVisible = bCanWrite;

				//Map
					m_oPage.Children.Add(m_oWebMapView);

				//Footer
					float fFooterPadding = GetFooterPadding();
					// Added after the map, giving action bar, map and footer from top to bottom;
					// OnResize sets its height again later.
					m_oFooter = new StackLayoutEx
					{
						Padding = new Thickness(0, -1, 0, 0),
						Orientation = StackOrientation.Horizontal,
						HeightRequest = fFooterPadding,
						BackgroundColor = Color.FromRgb(10, 57, 95)
					};
					m_oPage.Children.Add(m_oFooter);

					// From here OnResize sizes the map and footer, and OnResume takes the refresh
					// path instead of loading.
					m_bLoaded = true;
				}
			}
			catch (System.Exception e)
			{
				App.e("MapPage.OnLoadComplete", e);
			}
		}

	/// <summary>
	/// Loading Tasks
	/// </summary>
		public class LoadProjectAsync : AsyncTask
		{
			/// <summary>
			/// Progress dialog shown in OnPreExecute and hidden in OnPostExecute.
			/// </summary>
			protected ProgressDlg		m_oProgDlg;
			protected ProjectData		m_oProject;

			/// <summary>
			/// The callback is kept by the base class and invoked at the end of OnPostExecute.
			/// </summary>
			public LoadProjectAsync(ProjectData oProject, AsyncTask_onComplete fnCallback) : base(fnCallback)
			{
				m_oProject = oProject;
			}

			protected override void OnPreExecute()
			{
				try
				{
					m_oProgDlg = new ProgressDlg();
					m_oProgDlg.Show("Loading Map");
				}
				catch(System.Exception e)
				{
					App.e("LoadProjectAsync.OnPreExecute", e);
				}
			}

			protected override bool RunInBackground()
			{
				try
				{
					App oApp = App.get();

					ProjectReader oReader = AppData.get().getProjectReader();
					AppSettings oSettings = oApp.getAppSettings();
					// Takes the active page as a MapPage; if another page is active, the cast
					// throws, and the catch logs it and returns false.
					MapPage oMapPage = (MapPage)App.get().getActivePage();

				//Load the sources from the server
					if(!oReader.getProjectSources(m_oProject, null))
					{
						// Each failed step returns false, which skips every later step, including
						// starting the timers.
						return false;
					}

				//Load Project Settings
					oSettings.LoadProjectSettings(m_oProject);

					if (!oReader.getOpenStreetMapsSource(m_oProject, oSettings))
                    {
						return false;
                    }

				//Load App Settings
					if(!oReader.getProjectSettings(m_oProject, null))
					{
						return false;
					}

					Proj4 oProj4 = Proj4.get();
					// Gets the Proj4 context while holding a lock on the shared Proj4 instance.
					lock (oProj4)
                    {
						oProj4.GetContext();
					}

					// The collecting EPSG is empty when the setting is "None" or the app's
					// free-mode check is true; otherwise the configured name is used with its WKT.
					string szCollectingEpsg = oSettings.szEpsgName == "None" || oApp.isPointManFree() ? "" : oSettings.szEpsgName;			
					LocationManager.get().setCollectingEpsg(szCollectingEpsg, oSettings.szEpsgWKT);

					LocationManager.get().setCalibrationSite(m_oProject, oSettings);

				//Geoids
					string szGeoidModel = oSettings.szGeoidModel;

					JSONArray oGeoidList = AppData.getGeoidList();
					// A model setting of "None" clears the geoid manager's model.
					if (szGeoidModel == "None")
					{
						GeoidManager.get().setManagerGeoid("", "None", "");
					}
					if (oGeoidList != null)
                    {
						for (int i = 0; i < oGeoidList.Length(); i++)
						{
							JSONObject oJSON = oGeoidList.GetJSONObject(i);
							GeoidModel oGeo = GeoidModel.fromJSON(oJSON);
							// Only the first list entry whose name matches is applied; if none
							// matches, the manager is left as it was, apart from the "None" case
							// above.
							if (oGeo.m_szGeoidName == szGeoidModel)
							{
								GeoidModel oCurGeoid = GeoidModel.fromJSON(oJSON);

								//Validate custom model
								//Clear the active model if this model is in use for a different project
								string szModelID = oCurGeoid.m_szGeoidID;
								string szModelName = oCurGeoid.m_szGeoidName;
								string szEPSG = oCurGeoid.m_szEPSG;
								// A custom model whose map ID belongs to another project is not
								// used; the manager gets an empty ID, name and EPSG instead.
								if (oCurGeoid.m_bIsCustom && oCurGeoid.m_szMapID != m_oProject.m_szID)
								{
									szModelID = "";
									szModelName = "";
									szEPSG = "";
								}

								GeoidManager oGeoidMgr = GeoidManager.get();
								oGeoidMgr.setManagerGeoid(szModelID, szModelName, szEPSG);
								oGeoidMgr.setSrcEPSG(oSettings.szEpsgWKT);

								break;
							}
						}
					}

					// The page is registered for license timer callbacks, and the project timers
					// are started, only after every load step succeeded.
					oApp.AddLicenseTimerListener(oMapPage);
					oApp.StartTimmers(m_oProject.m_szID, m_oProject.m_nWarnOffline, oMapPage);

					return true;
				}
				catch (System.Exception e)
				{
					App.e("LoadProjectAsync.doInBackground", e);
				}

				return false;
			}

			protected override void OnPostExecute(bool bResult)
			{
				try
				{
					m_oProgDlg?.Hide();
					m_oProgDlg = null;

					MapPage oMapPage = (MapPage)App.get().getActivePage();

					// The unread count is pushed as a manual change, so a count present at load
					// updates the badge and menu without a sound; 0 is skipped because the page
					// already starts at 0.
					int nUnreadNotifications = AppData.get().getNotificationDB().CountUnread();
					if (nUnreadNotifications > 0)
					{
						oMapPage.onNotificationsChanged(nUnreadNotifications, true);
					}

					// Runs last; for MapPage this calls OnLoadComplete with the background result.
					if (m_oCallbackFn != null)
					{
						m_oCallbackFn(this, bResult);
					}
				}
				catch (System.Exception e)
				{
					App.e("LoadProjectAsync.OnPostExecute", e);
				}
			}
		}


	/// <summary>
	/// Widget Events.
	/// </summary>
		public void OnSearchButtonClicked(object oSender, EventArgs oEvent)
		{
			try
			{
				if (m_oWebMapView.m_nDialogCount > 0)
				{
					//Prevent blocking map dialog behind search page
					return;
				}
				OnSearch();
			}
			catch (System.Exception e)
			{
				App.e("MapPage.OnSearchButtonClicked", e);
			}
		}

		public void OnMsgButtonClicked(object oSender, EventArgs oEvent)
		{
			try
			{
				if (m_oWebMapView.m_nDialogCount > 0)
				{
					//Prevent blocking map dialog behind notification page
					return;
				}
				OnNotify();
			}
			catch (System.Exception e)
			{
				App.e("MapPage.OnMsgButtonClicked", e);
			}
		}

		public void OnNewButtonClicked(object oSender, EventArgs oEvent)
		{
			try
			{
				if (m_oWebMapView.m_nDialogCount > 0)
				{
					//Prevent blocking map dialog behind new page
					return;
				}

				// The map view's new-feature delegate can be unset; the click is then only logged.
				if (m_oWebMapView.OnNewFeature == null)
				{
					App.e("MapPage.OnNewButtonClicked", "is null");
					return;
				}

				m_oWebMapView.OnNewFeature();
			}
			catch (System.Exception e)
			{
				App.e("MapPage.OnNewButtonClicked", e);
			}
		}

		public void onOfflineStatusChanged(bool bOffline)
		{
			try
			{
				m_bIsOffline = bOffline;
				// Rebuilding the menu swaps Go Offline and Go Online.
				m_oOfflineIcon.IsVisible = bOffline;

				BuildMainMenuList();
			}
			catch(System.Exception e)
			{
	           	App.e("MapPage.onOfflineStatusChanged", e);
			}
		}

		//Called from the timer thread. DO NOT MODIFY UI RESOURCES FROM THIS THREAD
		public void onLicenseTimerEvent()
		{
			try
			{
				LicenseMgr oLicenseMgr = App.get().getLicenseMgr();
				int nState = oLicenseMgr.getState();
				long nDaysLeft = oLicenseMgr.getDaysLeft();

				// States 0, 6 and 10 keep the session; any other state is logged and the user is
				// logged out.
				switch (nState)
				{
					case 0:
					case 6:
					case 10:
					{
						// The expiry warning appears only in state 0, once the days left fall to
						// the warning threshold: 1 reads "in 1 day", 0 reads "at midnight", 5
						// reads "in 5 days". Each such timer event opens a new dialog.
						if (nState == 0 && nDaysLeft <= oLicenseMgr.getWarningDays())
						{
							string szMsg = "";
							if (nDaysLeft == 1)
							{
								szMsg = "PointMan Plus licensing for this device will expire in " + nDaysLeft.ToString() + " day.";
							}
							else if (nDaysLeft == 0)
							{
								szMsg = "PointMan Plus licensing for this device will expire at midnight.";
							}
							else
							{
								szMsg = "PointMan Plus licensing for this device will expire in " + nDaysLeft.ToString() + " days.";
							}

							AppDlg oDlg = new AppDlg ("License", szMsg);
							// Renew passes the App to the license manager; the negative button
							// only closes the dialog.
							oDlg.SetPositiveBtn (App.r ("menu_renew"), delegate (object sender, EventArgs e) {
								App.get().getLicenseMgr().RenewLicense(App.get());
							});
							oDlg.SetNegativeBtn (App.r ("menu_close"), delegate (object sender, EventArgs e) {
							});
							oDlg.Show ();
						}
						break;
					}
					default:
						App.e("MapPage.onLicenseEvent", "Forced license logout: " + nState.ToString());
						OnLogout();
					break;
				}
			}
			catch(System.Exception e)
			{
	           	App.e("MapPage.onLicenseTimerEvent", e);
			}
		}

		public void OnSliderButtonClicked(object oSender, EventArgs oEvent)
		{
			try
			{
				// Unlike the other buttons, this guard also allows for a null map view.
				if (m_oWebMapView != null && m_oWebMapView.m_nDialogCount > 0)
				{
					//Prevent blocking map dialog behind settings
					return;
				}

				OnSliderMenu();
			}
			catch (System.Exception e)
			{
				App.e("ProjectPage.OnSliderButtonClicked", e);
			}
		}

		public void OnMainMenuSelected(object oSender, SelectedItemChangedEventArgs oEvent)
		{
			try
			{
				// Clearing SelectedItem below raises ItemSelected again with no item, and this
				// return ignores that second event; clearing also lets the same item be chosen
				// next time.
				if (((ListView)oSender).SelectedItem == null)
				{
					return;
				}

				//Save selection
				m_oMenuSel = (MainMenuItemEx)oEvent.SelectedItem;
				((ListView)oSender).SelectedItem = null;

				//Closing animation
				m_bAnnMenuOpen = false;
				// Closing starts from fully open: 275 × 16 / 150 ≈ 29.3 units per 16 ms tick.
				m_dAnnMenuX = SliderWidth;
				m_dAnnMenuStep = SliderWidth * 16 / SliderDurationClose;
				// Any running animation is disposed first, so only one timer drives AnimateMenu.
				m_oAnnMenuTimer?.Dispose();
				// The timer first fires after 16 ms and then every 16 ms on a pool thread; each
				// tick is posted to the main thread because AnimateMenu changes views.
				m_oAnnMenuTimer = new System.Threading.Timer (o => 
					{
						// Invoke UI thread again
						Device.BeginInvokeOnMainThread(()=> {
							AnimateMenu();
						});
					}, this, 16, 16); // Starts the Timer
			}
			catch (System.Exception e)
			{
				App.e("MapPage.OnMainMenuSelected", e);
			}
		}

	/// <summary>
	/// Widget Actions.
	/// </summary>
		public void OnOpenProject()
		{
			try
			{
				m_oApp.push(new ProjectPage(m_oApp));
			}
			catch(System.Exception e)
			{
	           	App.e("MapPage.OnOpenProject", e);
			}
		}

		public void OnSendProject()
		{
			try
			{
				m_oWebMapView.OnSendProject();
			}
			catch(System.Exception e)
			{
	           	App.e("MapPage.OnSendProject", e);
			}
		}

		public void OnSearch()
		{
			try
			{
				//Go back to the active search
				if (m_oActiveSearch != null)
				{
					// The live search page receives an empty OK result and comes back with its
					// state intact.
					MapPageResult oResult = new MapPageResult(new MapPageArgs(), BasePageResult.PageResult.OK);
					m_oApp.swap(oResult, (BasePage)m_oActiveSearch);
				}
				//Or open a new search
				else
				{
					SearchPageArgs oArgs = new SearchPageArgs();
					// A new search page is given this page as its caller, together with the
					// project.
					oArgs.m_oCallingPage = this;
					oArgs.m_oProject = m_oProject;
					m_oApp.push(new SearchPage(m_oApp, oArgs));
				}
			}
			catch(System.Exception e)
			{
	           	App.e("MapPage.OnSearch", e);
			}
		}

		public void OnNotify()
		{
			try
			{
				//Go back to the active notification page
				if (m_oActiveNotify != null)
				{
					// The live notification page is brought back with an empty OK result, in the
					// same way as search.
					MapPageResult oResult = new MapPageResult(new MapPageArgs(), BasePageResult.PageResult.OK);
					m_oApp.swap(oResult, (BasePage)m_oActiveNotify);
				}
				//Or open a new notification page
				else
				{
					NotifyPageArgs oArgs = new NotifyPageArgs();
					oArgs.m_oCallingPage = this;
					oArgs.m_oProject = m_oProject;
					m_oApp.push(new NotifyPage(m_oApp, oArgs));
				}
			}
			catch(System.Exception e)
			{
	           	App.e("MapPage.OnNotify", e);
			}
		}

		//From search page new report feature callback
		public void OnNewReportFeatureComplete(bool bOK, SearchPageArgs oArgs)
		{
			try
			{
				// Only acts while a search page is kept alive; otherwise the call does nothing.
				if (m_oActiveSearch != null)
				{
					MapPageArgs oMapArgs = new MapPageArgs();
					oMapArgs.m_bNewReportFeature = true;
					oMapArgs.m_szNewReportRowJSON = oArgs.m_szNewRowJSON;

					// The new-feature fields on the search args are reset after the row JSON is
					// copied, so the row reaches the search page only through the MapPageResult.
					oArgs.m_bNewReportFeature = false;
					oArgs.m_szReportJSON = null;
					oArgs.m_szNewRowJSON = null;

					// bOK chooses between an OK and a Cancel result.
					MapPageResult oResult = new MapPageResult(oMapArgs, bOK ? BasePageResult.PageResult.OK : BasePageResult.PageResult.Cancel);
					m_oApp.swap(oResult, (BasePage)m_oActiveSearch);
				}
			}
			catch (System.Exception e)
			{
				App.e("MapPage.OnSearchButtonClicked", e);
			}
		}

		public void OnQuickSearch(string szTerm)
		{
			try
			{
				//Go back to the active search
				if (m_oActiveSearch != null)
                {
					// A live search page gets the term through the result args; a new search page
					// gets it through its SearchPageArgs.
					MapPageResult oResult = new MapPageResult(new MapPageArgs() { m_szQuickSearch = szTerm}, BasePageResult.PageResult.OK);
					m_oApp.swap(oResult, (BasePage)m_oActiveSearch);
				}
				//Or open a new search
				else
				{
					SearchPageArgs oArgs = new SearchPageArgs();
					oArgs.m_oCallingPage = this;
					oArgs.m_oProject = m_oProject;
					oArgs.m_szQuickSearch = szTerm;
					m_oApp.push(new SearchPage(m_oApp, oArgs));
				}
			}
			catch (System.Exception e)
			{
				App.e("MapPage.OnQuickSearch", e);
			}
		}


		public void OnGoOffline()
		{
			try
			{
				if (m_oWebMapView.m_nDialogCount > 0)
				{
					//Prevent blocking map dialog behind go to page
					return;
				}

				// Going offline is done by the map view; an unset delegate is only logged.
				if (m_oWebMapView.OnGoOffline == null)
				{
					App.e("MapPage.OnGoOffline", "is null");
					return;
				}

				m_oWebMapView.OnGoOffline();
			}
			catch (System.Exception e)
			{
				App.e("MapPage.OnGoOffline", e);
			}
		}

		public void OnGoOnline()
		{
			try
			{
				if (m_oWebMapView.m_nDialogCount > 0)
				{
					//Prevent blocking map dialog behind go to page
					return;
				}

				// Nothing to do when already online.
				if (!m_bIsOffline)
				{
					return;
				}

				// The callback receives null on failure, and each outcome only shows a toast here.
				AppData.get().GoOnline(true, (JSONObject oReturn) => {
					if (oReturn == null)
					{
						Toast.Show("Failed to go online");
					}
					else
					{
						Toast.Show("Online Mode");
					}
				});
			}
			catch (System.Exception e)
			{
				App.e("MapPage.OnGoOffline", e);
			}
		}

		public void OnGoTo()
		{
			try
			{
				if (m_oWebMapView.m_nDialogCount > 0)
				{
					//Prevent blocking map dialog behind go to page
					return;
				}

				if (m_oWebMapView.OnGoTo == null)
				{
					App.e("MapPage.OnGoTo", "is null");
					return;
				}

				m_oWebMapView.OnGoTo();
			}
			catch (System.Exception e)
			{
				App.e("MapPage.OnGoTo", e);
			}
		}

		public void OnSettings()
		{
			try
			{
				m_oApp.push(new SettingsPage(m_oApp, m_oProject, false));
			}
			catch (System.Exception e)
			{
				App.e("MapPage.OnSettings", e);
			}
		}

		public void OnAbout()
		{
			try
			{
				AboutDlg oDlg = new AboutDlg();
				oDlg.Show();

			}
			catch (System.Exception e)
			{
				App.e("MapPage.OnAbout", e);
			}
		}

		public void OnLogout()
		{
			try
			{
				AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_LOGOUT,
					AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, AnalyticsManager.get().getLicenseParamValue());

				// Kept-alive pages are dropped before popping, so they cannot be swapped back to.
				m_oActiveSearch = null;
				m_oActiveNotify = null;
				m_oApp.pop(null, null, null, false, true);
			}
			catch(System.Exception e)
			{
	           	App.e("MapPage.OnLogout", e);
			}
		}

		public void OnHelp()
		{
			try
			{
				// Help opens in the browser only while online; offline it shows a toast instead.
				if (!m_bIsOffline)
				{
					Device.OpenUri (new Uri ("https://support.example/index.php?title=PointMan"));
				}
				else
				{
					Toast.Show ("Must be online to access Help");
				}
			}
			catch(System.Exception e)
			{
	           	App.e("MapPage.OnHelp", e);
			}
		}

	/// <summary>
	/// Device Events.
	/// </summary>
		public override bool OnBackPressed()
		{
			try
			{
				// TickCount is masked to a non-negative value. Presses at 10,000 and 10,300 ms
				// differ by 300, under 500, so the second one logs out.
				long nCurrentBackPressedTime = System.Environment.TickCount & Int32.MaxValue;
				if((nCurrentBackPressedTime - m_nLastOnBackPressedTime) < 500)
				{
					OnLogout();
				}
				else
				{
					// Only the first press of a pair is recorded, so a slow second press starts a
					// new window.
					m_nLastOnBackPressedTime = nCurrentBackPressedTime;
					Toast.Show("Double-click to logout");
				}
			}
			catch (System.Exception e)
			{
				App.e("MapPage.OnBackPressed", e);
			}

			// Returns true on every path, including after an exception.
			return true;
		}


	/// <summary>
	/// Slider menu
	/// </summary>
		public class MainMenuItemEx
		{
			/// <summary>
			/// Fixed at creation and matched by BuildMainMenuList when filtering.
			/// </summary>
			public int				ID	{ get; private set; }
			/// <summary>
			/// Settable because BuildMainMenuList appends the unread count to the notification
			/// item.
			/// </summary>
			public string			Name { get; set; }
			/// <summary>
			/// Action that AnimateMenu runs after the slider has closed.
			/// </summary>
			public MainMenu_OnSelect OnSelect { get; private set; }
			public ImageSource		Icon { get; private set; }

			public delegate void	MainMenu_OnSelect();

			public MainMenuItemEx(int nID, string szName, MainMenu_OnSelect fnOnSelect, string szIconSource)
			{
				ID = nID;
				Name = szName;
				OnSelect = fnOnSelect;
				// The asset stream is opened by this factory when the image loads, not here.
				Icon = ImageSource.FromStream(() => { return App.getAssetStream(szIconSource); });
			}

			public override string ToString()
			{
				// Returns the label, for places that show the item as plain text.
				return Name;
			}
		}

		public void BuildSliderMenu(RelativeLayout oView)
		{
			try
			{
				m_oSliderMenuContent = BuildSliderMenuLayout();

			//Slider menu background (must be opaque for close action listener)
				m_oSliderMenuBg = new RelativeLayout
				{
					Padding = new Thickness(GetLeftPadding(), 0, 0, 0),
					BackgroundColor = Color.FromRgba(0,0,0,0.01)
				};

				// Tapping the dimmed area outside the slider starts the close animation without
				// setting m_oMenuSel, so no new action is queued.
				TapGestureRecognizer oTapGestureRecognizer = new TapGestureRecognizer();
				oTapGestureRecognizer.Tapped += (s, e) => {

					//Closing animation
					m_bAnnMenuOpen = false;
					m_dAnnMenuX = SliderWidth;
					m_dAnnMenuStep = SliderWidth * 16 / SliderDurationClose;
					m_oAnnMenuTimer?.Dispose();
					m_oAnnMenuTimer = new System.Threading.Timer (o => 
					{
						// Invoke UI thread again
						Device.BeginInvokeOnMainThread(()=> {
							AnimateMenu();
						});
					}, this, 16, 16); // Starts the Timer
				};
				m_oSliderMenuBg.GestureRecognizers.Add(oTapGestureRecognizer);

				// The background covers the whole layout and is added before the slider content,
				// so the content sits above it and only taps outside the slider reach it.
				oView.Children.Add(m_oSliderMenuBg,
					Constraint.Constant (0),
					Constraint.Constant (0),
					Constraint.RelativeToParent ((oParent) => {
						return oParent.Width;
					}),
					Constraint.RelativeToParent ((oParent) => {
						return oParent.Height;
					})
				);

			//Main menu
				oView.Children.Add(m_oSliderMenuContent,
					Constraint.Constant(0),
					Constraint.Constant(0),
					Constraint.RelativeToParent((oParent) => {
						// The slider is SliderWidth wide and full height, at the left edge.
						return SliderWidth;
					}),
					Constraint.RelativeToParent((oParent) => {
						return oParent.Height;
					})
				);

			//Start position
				m_oSliderMenuContent.TranslationX = -SliderWidth;
				// Starts fully off-screen to the left and hidden, matching offset 0 in
				// AnimateMenu.
				m_oSliderMenuContent.TranslationY = 0;
				m_oSliderMenuBg.IsVisible = false;
				m_oSliderMenuContent.IsVisible = false;
			}
			catch(System.Exception e)
			{
				App.e("MapPage.OnSliderMenu", e);
			}
		}

		public void OnSliderMenu() {
			try
			{
				// Both are made visible before the timer starts so the slide-in can be seen; the
				// open step is 275 × 16 / 250 = 17.6 per tick.
				m_oSliderMenuBg.IsVisible = true;
				m_oSliderMenuContent.IsVisible = true;

				//Opening animation
				m_dAnnMenuX = 0;
				m_bAnnMenuOpen = true;
				m_dAnnMenuStep = SliderWidth * 16 / SliderDurationOpen;
				m_oAnnMenuTimer = new System.Threading.Timer (o => 
					{
						// Invoke UI thread again
						Device.BeginInvokeOnMainThread(()=> {
							AnimateMenu();
						});
					}, this, 16, 16); // Starts the Timer

			}
			catch(System.Exception e)
			{
				App.e("MapPage.OnSliderMenu", e);
			}
		}

		public RelativeLayout BuildSliderMenuLayout()
		{
			try
			{
			//List View
				m_oMenuListView = new ListView()
				{
					BackgroundColor = Color.Transparent,
					SeparatorColor = Color.FromRgba(255, 255, 255, 30),
					RowHeight = 50
				};

				// Selecting an item queues its action and starts the close animation.
				m_oMenuListView.ItemSelected += OnMainMenuSelected;

			//Menu list item
				BuildSliderMenuListItemsLayout(m_oMenuListView);
			
			//Menu
				m_oMenuListView.ItemsSource = m_aListMenu;
				m_oMenuListView.Footer = new Label();

			//Menu Header
				string szName = App.get().getUserName();
				// Only the part before the first '@' is shown; a name without '@' is shown whole.
				szName = szName.Split ('@')[0];
				StackLayoutEx oMenuHeader = new StackLayoutEx()
				{
					BackgroundImageRC = "action_bar_slider.png",
					Orientation = StackOrientation.Vertical,
					HeightRequest = 50,
					Spacing = 0,
					Children =
					{
						new Image
						{
							Source				= ImageSource.FromStream(() => { return App.getAssetStream("login_bg_pinstripe.png"); }),
							Aspect				= Aspect.AspectFill,
							WidthRequest		= 320,
							HeightRequest		= 1
						},

						new StackLayoutEx()
						{
							Padding = new Thickness(10, 0, 10, 0),
							Orientation = StackOrientation.Horizontal,
							Children =
							{
								new Label()
								{
									Text				= szName,
									TextColor			= Color.FromRgb(255, 255, 255),
									FontSize			= 18,
									HorizontalOptions	= LayoutOptions.StartAndExpand,
									VerticalOptions		= LayoutOptions.Center,
									VerticalTextAlignment = TextAlignment.Center,
									HeightRequest		= 50
								}
							}
						}
					}
				};

			//Bottom logo
				Image oLogo = new Image
				{
					Source				= ImageSource.FromStream(() => { return App.getAssetStream("pm_logo_translucent_xlarge.png"); }),
					Aspect				= Aspect.AspectFill,
					WidthRequest		= 235,
					HeightRequest		= 297
				};

				RelativeLayoutEx oLogoHolder = new RelativeLayoutEx
				{
					BackgroundImageRC = "slide_menu_bg.png",
				};
				// The logo is anchored to the bottom-right corner by placing it at the parent size
				// minus 235 × 297, with no size constraints.
				oLogoHolder.Children.Add(oLogo,
					Constraint.RelativeToParent((oParent)=>{ return oParent.Width-235; }),
					Constraint.RelativeToParent((oParent)=>{ return oParent.Height-297; }),
					null, null
				);

				// The list spans the slider width and the holder height minus 51.
				oLogoHolder.Children.Add(m_oMenuListView,
					Constraint.Constant(0),
					Constraint.Constant(0),
					Constraint.RelativeToParent((oParent)=>
						{ return SliderWidth;}), 
					Constraint.RelativeToParent((oParent)=>
					{ return oParent.Height-51;})			
				);

			//Full screen
				StackLayout oLayout = new StackLayout
				{
					BackgroundColor = Color.FromRgb(10, 57, 95),
					Spacing = 1,

					Children =
					{
						oMenuHeader,
						oLogoHolder
					}
				};

				RelativeLayout oFullLayout = new RelativeLayout
				{
				};
				// The wrapped layout is fixed at SliderWidth whatever the parent width.
				oFullLayout.Children.Add(oLayout,
					Constraint.Constant(0),
					Constraint.Constant(0),
					Constraint.RelativeToParent((oParent)=> { return SliderWidth; }),
					Constraint.RelativeToParent((oParent)=>{ return oParent.Height; })
				);

				return oFullLayout;
			}
			catch(System.Exception e)
			{
				App.e("MapPage.BuildSliderMenuLayout", e);
			}
			return null;
		}

		public void BuildSliderMenuListItemsLayout(ListView oListView)
		{
			try
			{
				// Each row has a 32-wide icon column and a 230-wide label column, bound to the
				// Icon and Name of MainMenuItemEx.
				oListView.ItemTemplate = new DataTemplate(() =>
				{
					ViewCellEx oCell = new ViewCellEx
					{
						Height = 50
					};

					Grid oViewHolder = new Grid
					{
						BackgroundColor			= Color.Transparent,
						VerticalOptions			= LayoutOptions.Center,
						RowDefinitions			= {
							new RowDefinition {Height = GridLength.Auto}
						},
						ColumnDefinitions		= {
							new ColumnDefinition (){ Width = 32 },
							new ColumnDefinition (){ Width = 230 }
						},
						Padding = new Thickness(5),
						ColumnSpacing = 10
					};

					Image oIcon = new Image
					{
						WidthRequest			= 40,
						HeightRequest			= 40,
						Aspect					= Aspect.AspectFit,
						VerticalOptions			= LayoutOptions.Center
					};
					oIcon.SetBinding(Image.SourceProperty, "Icon");

					Label oLabel = new Label
					{
						TextColor				= Color.White,
						FontSize				= 16,
						VerticalOptions			= LayoutOptions.Center,
						VerticalTextAlignment	= TextAlignment.Center,
						HeightRequest			= 50
					};
					oLabel.SetBinding(Label.TextProperty, "Name");

					oViewHolder.Children.Add(oIcon, 0, 0);
					oViewHolder.Children.Add(oLabel, 1, 0);

					oCell.View = oViewHolder;

					return oCell;
				});
			}
			catch(System.Exception e)
			{
				App.e("MapPage.BuildSliderMenuListItemsLayout", e);
			}
		}
	}
}
