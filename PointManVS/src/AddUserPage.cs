/*
 * Builds a sign-in landing page with two account buttons, a settings button, a back button and a
 * nearly invisible mode button, laid over background images. On every resume it makes sure a
 * marker file exists, sets the app's server to "Local" and resizes. On the first resume it then
 * disables the buttons and fetches the server list. The fetch callback stores the servers,
 * re-enables the buttons and moves on to loading registration data, asking for permissions first
 * when they are missing. The account-creation button later uses that registration data to decide
 * whether the auth page gets a pre-filled username and email.
 */
using Android.App;
using Android.Content;
using PointManVS.utils;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using Xamarin.Forms;

using PointManVS.db;
using PointManVS.json;
using PointManVS.auth;
using PointManVS.Droid;
using PointManVS.ui;

namespace PointManVS {
	/// <summary>
	/// Most state is held in fields because the resume path is asynchronous: the server fetch
	/// callback and the permission callback write them after OnResume has returned.
	/// </summary>
	class AddUserPage : BasePage
	{
		protected Button m_oPMSignInBtn;
		protected Button m_oTESignInBtn;
		protected ButtonEx m_oSettingsBtn;
		protected Button m_oQaBtn;


		protected ScrollView m_oSoftKeyboard;

		protected App m_oApp;
		protected ProgressDlg m_oProgDlg;
		protected object m_oLocationMgr;
		protected BasePageResult m_oPrevPageResult;

		/// <summary>
		/// Stays null until onNextResume loads it; OnPMSignInButtonClicked only pre-fills the auth
		/// page when it is set.
		/// </summary>
		protected JSONObject m_oRegistrationJSON;
		/// <summary>
		/// Counts taps on m_oQaBtn and is reset to zero after each mode change, so every seventh
		/// tap advances the mode.
		/// </summary>
		protected int m_nAppModeTapCount;
		/// <summary>
		/// Set only after a successful server fetch; while it is false, each resume fetches again
		/// and keeps the buttons disabled.
		/// </summary>
		protected bool m_bLoadedServerList;

		/// <summary>
		/// May be null; BuildLayout checks it before reading either flag.
		/// </summary>
		protected AddUserPageArgs m_oArgs;

		public AddUserPage(App oApp, AddUserPageArgs oArgs)
		{
			try {
				m_oApp = oApp;
				m_oArgs = oArgs;
				m_oProgDlg = new ProgressDlg();


				// BuildLayout returns null on failure, so Content can end up null here.
				RelativeLayout oLayout = BuildLayout();
				Content = oLayout;

			}
			catch (Exception oErr)
			{
				App.e("AddUserPage.AddUserPage", oErr);
			}
		}

		public RelativeLayout BuildLayout()
		{
			try {
				// Placed at the top of the layout as a one-unit-high strip stretched to the parent
				// width.
				Image oBackgroundPatternImg = new Image() {
					Source = ImageSource.FromStream(() => App.getAssetStream("login_bg_pinstripe.png")),
					Aspect = Aspect.AspectFill,
					WidthRequest=320,
					HeightRequest=1
				};

				Image oLogo = new Image() {
					Source = ImageSource.FromStream(() => App.getAssetStream("header_logo.png")),
					Aspect = Aspect.AspectFit,
					WidthRequest = 65,
					HeightRequest = 65,
					Margin=new Thickness(0,0,0,40)
				};


				m_oPMSignInBtn = new Button
				{
					Text = App.r("menu_create_account"),
					BackgroundColor = Color.White,
					TextColor = Color.FromRgb(10, 57, 95),
					WidthRequest = 285,
					HeightRequest = 50,
					FontSize = 16,
					BorderColor = Color.White,
					BorderWidth = 2,
					CornerRadius = 8
				};
				m_oPMSignInBtn.Clicked += this.OnPMSignInButtonClicked;
				// InputTransparent is separate from IsEnabled, so re-enabling the buttons in
				// onGetServersComplete leaves this button dimmed and unresponsive.
				if (m_oArgs != null && m_oArgs.m_bUserHasLocalAccount) {
					m_oPMSignInBtn.InputTransparent = true;
					m_oPMSignInBtn.Opacity = .45;
				}


				m_oTESignInBtn = new Button
				{
					Text = App.r("menu_sign_in_te"),
					BackgroundColor = Color.Transparent,
					TextColor = Color.White,
					WidthRequest = 285,
					HeightRequest = 50,
					FontSize = 16,
					BorderWidth = 1,
					BorderColor = Color.FromRgb(219, 152, 32),
					CornerRadius = 8
				};
				m_oTESignInBtn.Clicked += this.OnTESignInButtonClicked;

				StackLayout oSignInBtnStack = new StackLayout();
				oSignInBtnStack.Children.Add(oLogo);
				oSignInBtnStack.Children.Add(m_oPMSignInBtn);
				oSignInBtnStack.Children.Add(m_oTESignInBtn);
				oSignInBtnStack.Spacing = 10;
				oSignInBtnStack.Orientation = StackOrientation.Vertical;

				oSignInBtnStack.ForceLayout();

				m_oSettingsBtn = new ButtonEx() {
					ImageRC = "ic_settings_login_btn.png",
					WidthRequest = 40,
					HeightRequest = 40
				};
				m_oSettingsBtn.Clicked += this.OnSettingsButtonClicked;

				// The text is white at alpha 63 of 255, so the mode label is faint.
				m_oQaBtn = new ButtonEx()
				{
					Text = " ",
					TextColor = Color.FromRgba(255,255,255,63),
					ImageRC = "ic_clear.png",
					FontSize = 14,
					HeightRequest = 40
				};
				m_oQaBtn.Clicked += this.OnQaButtonClicked;
				// Must run after m_oQaBtn exists, since setAppModeText writes its Text.
				setAppModeText();

				ButtonEx oBackBtn = new ButtonEx() {
					BackgroundColor = Color.Transparent,
					Text = " ",
					HeightRequest = 40,
					WidthRequest = 40,
					ImageRC = "btn_back_yellow.png",
					ImagePressedRC = "btn_back_yellow_pressed.png"
				};
				oBackBtn.Clicked += this.OnBackClicked;
				// A null m_oArgs hides the back button, just as a first account does.
				oBackBtn.IsVisible = m_oArgs!=null && !m_oArgs.m_bIsFirstAccount;


				bool bIsLargeScreen = m_oApp.isLargeScreen();

				double dBackgroundLogoWidth = bIsLargeScreen ? 410 : 270;
				double dBackgroundLogoHeight = bIsLargeScreen ? 518 : 341;

				Image oBackgroundImg = new Image()
				{
					Source = ImageSource.FromStream(() => App.getAssetStream("pm_logo_translucent_xlarge.png")),
					Aspect = Aspect.AspectFit,
					WidthRequest = dBackgroundLogoWidth,
					HeightRequest = dBackgroundLogoHeight
				};

				RelativeLayout oSuperLayout = new RelativeLayoutEx()
				{
					BackgroundImageRC = "login_bg.png"
				};

				oSuperLayout.Children.Add(oBackgroundPatternImg,
				   Constraint.Constant(0),
				   Constraint.Constant(0),
				   Constraint.RelativeToParent((RelativeLayout oParent) => {
					   return oParent.Width;
				   }),
				   Constraint.Constant(1)
				);

				oSuperLayout.Children.Add(oBackgroundImg,
					Constraint.RelativeToParent((RelativeLayout oParent) => {
						// Anchors the logo to the bottom-right corner; for a 360x640 parent on a
						// small screen the logo sits at x=90, y=299.
						return oParent.Width - dBackgroundLogoWidth;
					}),
					Constraint.RelativeToParent((RelativeLayout oParent) => {
						return oParent.Height - dBackgroundLogoHeight;
					}),
					Constraint.Constant(dBackgroundLogoWidth),
					Constraint.Constant(dBackgroundLogoHeight)
				);


				oSuperLayout.Children.Add(oSignInBtnStack,
					Constraint.RelativeToParent((RelativeLayout oParent) => {
						// Centres the 285-wide button stack; 142 is roughly half its width, so a
						// 360-wide parent puts it at x=38.
						return oParent.Width / 2 - 142;
					}),
					Constraint.RelativeToParent((RelativeLayout oParent) => {
						// Lifts the stack 210 above the vertical centre; a 640-high parent gives
						// y=110.
						return oParent.Height / 2 - 105 - 105;
					}),
					null, null
				);

				oSuperLayout.Children.Add(m_oSettingsBtn,
					Constraint.RelativeToParent((RelativeLayout oParent) => {
						// Pins the 40x40 settings button to the top-right corner.
						return oParent.Width - 40;
					}),
					Constraint.Constant(0),
					Constraint.Constant(40),
					Constraint.Constant(40)
				);

				oSuperLayout.Children.Add(oBackBtn,
					Constraint.Constant(0),
					Constraint.Constant(2),
					null,null
				);




				oSuperLayout.Children.Add(m_oQaBtn,
					Constraint.Constant(0),
					Constraint.RelativeToParent((RelativeLayout oParent) => {
						// Pins the mode button to the bottom-left corner, 100 wide and 40 high.
						return oParent.Height - 40;
					}),
					Constraint.Constant(100),
					Constraint.Constant(40)
				);

				RelativeLayout oLayout = new RelativeLayout();

				// Only iOS wraps the content in a ScrollView. m_oSoftKeyboard stays null on other
				// platforms, and OnResize checks for that before padding it.
				if (!App.isIOS())
				{
					oLayout.Children.Add(oSuperLayout,
				   Constraint.Constant(0),
				   Constraint.Constant(0),
				   Constraint.RelativeToParent((RelativeLayout oParent) => {
					   return oParent.Width;
				   }),
				   Constraint.RelativeToParent((RelativeLayout oParent) => {
					   return oParent.Height;
				   })
				   );
				}
				else
				{
					m_oSoftKeyboard = new ScrollView();
					m_oSoftKeyboard.Content = oSuperLayout;

					oLayout.Children.Add(m_oSoftKeyboard,
					   Constraint.Constant(0),
					   Constraint.Constant(0),
					   Constraint.RelativeToParent((RelativeLayout oParent) => {
						   return oParent.Width;
					   }),
					   Constraint.RelativeToParent((RelativeLayout oParent) => {
						   return oParent.Height;
					   })
					 );
				}

				oLayout.BackgroundColor = Color.Black;
				return oLayout;
			}
			catch (Exception oErr) {
				App.e("AddUserPage.BuildLayout", oErr);
			}
			return null;
		}


		/// <summary>
		/// Order matters: the marker file and the server and open state are set first.
		/// onStartResume then either starts the server fetch or goes straight on to registration
		/// data.
		/// </summary>
		public override void OnResume(BasePageResult oPrevPageResult = null)
		{
			try {
				m_oPrevPageResult = oPrevPageResult;
				RunOnce();

				App oApp = App.get();
				oApp.setServerName("Local");	// start app in local mode
				oApp.setOpen(false);

				OnResize();
				onStartResume();
			}
			catch (Exception oErr)
			{
				App.e("AddUserPage.OnResume", oErr);
			}
		}
		/// <summary>
		/// Only the first successful pass fetches servers. All four buttons stay disabled and the
		/// progress dialog stays up until onGetServersComplete runs.
		/// </summary>
		protected void onStartResume() {
			try {

				if (!m_bLoadedServerList){

					m_oPMSignInBtn.IsEnabled = false ;
					m_oTESignInBtn.IsEnabled = false ;
					m_oQaBtn.IsEnabled = false;
					m_oSettingsBtn.IsEnabled = false ;

					m_oProgDlg.Show("Finding Servers");
					AppData.get().GetServers(onGetServersComplete);
				}
				else {
					onNextResume();
				}

			}
			catch (Exception oErr)
			{
				App.e("AddUserPage.onStartResume", oErr);
			}

		}
		/// <summary>
		/// When permissions are missing, the registration data is read inside the permission
		/// callback whatever bGranted holds, and again on each such resume. When permissions are
		/// present, it is read only if it is not cached yet.
		/// </summary>
		protected void onNextResume()
		{
			try
			{
				MainActivity oActivity = MainActivity.get();
				if (!oActivity.havePermissions())
				{
					oActivity.getPermissions((bool bGranted) => {
						m_oRegistrationJSON = AppData.getPMRegistrationData();
					});
				}								
				else {
					if (m_oRegistrationJSON == null)
					{
						m_oRegistrationJSON = AppData.getPMRegistrationData();
					}
				}
			}
			catch (Exception oErr)
			{
				App.e("AddUserPage.onStartResume", oErr);
			}

		}
		/// <summary>
		/// Creates an empty runonce.txt in the private files directory if it is missing and leaves
		/// an existing file alone; the empty using closes the created stream at once.
		/// </summary>
		void RunOnce()
		{
			try
			{
				string szFile = System.IO.Path.Combine(App.getPrivateFilesDir(), "runonce.txt");
				if (!File.Exists(szFile))
				{
					// Create our file.
					using (File.Create(szFile)) { }
				}
			}
			catch (Exception oErr)
			{
				App.e("AddUserPage.RunOnce", oErr);
			}
		}

		public override void OnPause()
		{
		}
		public override void OnDestroy()
		{
		}

		protected override void OnAppearing()
		{
			try
			{
				base.OnAppearing();
			}
			catch (Exception oErr)
			{
				App.e("AddUserPage.OnAppearing", oErr);
			}
		}
		/// <summary>
		/// Does nothing until the page has a non-zero size. Top and bottom padding apply to the
		/// page, and the side padding only to the iOS scroll view.
		/// </summary>
		protected override void OnResize()
		{
			try
			{
				base.OnResize();

				if (m_dWidth == 0 || m_dHeight == 0)
				{
					return;
				}

				float nStatusPad = GetStatusPadding();
				float nLeftPad = GetLeftPadding();
				float nRightPad = GetRightPadding();
				float nFooterPad = GetFooterPadding();

				Padding = new Thickness
				(
					0,
					nStatusPad,
					0,
					nFooterPad
				);

				if (m_oSoftKeyboard != null)
				{
					m_oSoftKeyboard.Padding = new Thickness(nLeftPad, 0, nRightPad, 0);
				}

			}
			catch (Exception oErr)
			{
				App.e("AddUserPage.OnResize", oErr);
			}
		}

		public void OnSettingsButtonClicked(object oSender, EventArgs oEvent)
		{
			try
			{
				m_oApp.push(new SettingsPage(m_oApp, null, false));
			}
			catch (Exception oErr)
			{
				App.e("AddUserPage.OnSettingsButtonClicked", oErr);
			}
		}
		/// <summary>
		/// Taps one to six only count. The seventh moves the mode 0→1→2→0, saves it, updates the
		/// label and applies it, then resets the count. A mode outside 0–2 is left unchanged but
		/// still saved.
		/// </summary>
		public void OnQaButtonClicked(object oSender, EventArgs oEvent)
		{
			try
			{
				m_nAppModeTapCount++;

				if (m_nAppModeTapCount > 6)
				{
					App oApp = App.get();
					AppSettings oSettings = oApp.getAppSettings();
					switch (oSettings.m_nAppMode)
					{
						case 0: { oSettings.m_nAppMode = 1; } break;
						case 1: { oSettings.m_nAppMode = 2; } break;
						case 2: { oSettings.m_nAppMode = 0; } break;
					}

					oSettings.Save();
					setAppModeText();
					oApp.setAppMode();
					m_nAppModeTapCount = 0;
				}


			}
			catch (Exception oErr)
			{
				App.e("AddUserPage.onQAButtonClicked", oErr);
			}
		}


		/// <summary>
		/// Mode 0 shows two spaces, so the button looks blank. Values outside 0–2 leave the text as
		/// it was.
		/// </summary>
		public void setAppModeText()
		{
			try
			{
				switch (App.get().getAppSettings().m_nAppMode)
				{
					case 0:
						{
							m_oQaBtn.Text = "  ";
							App.e("AddUserPage", "AppMode Prod");
							break;
						}
					case 1:
						{
							App.e("AddUserPage", "AppMode QA");
							m_oQaBtn.Text = "QA Mode";
							break;
						}
					case 2:
						{
							App.e("AddUserPage", "AppMode Dev");
							m_oQaBtn.Text = "Dev Mode";
							break;
						}
				}
			}
			catch (Exception oErr)
			{
				App.e("AddUserPage.setAppModeText", oErr);
			}
		}


		/// <summary>
		/// Runs when GetServers completes, started from onStartResume.
		/// </summary>
		public void onGetServersComplete(JSONObject oResult) {
			try {

				// Hidden before the null check, so the dialog also closes when the fetch fails.
				m_oProgDlg.Hide();

				// On failure the buttons stay disabled and m_bLoadedServerList stays false, so the
				// next resume fetches again.
				if (oResult == null)
				{
					Toast.Show(App.r("txt_get_servers_read_fail"));
					return;
				}

				

				AppSettings oSettings = m_oApp.getAppSettings();
				oSettings.SetServers(oResult);

				// Reset local server to prod in case user logged out of a local TE server to go back to production.
                App oApp = App.get();
				oApp.setProdLocalServer(oSettings.m_oServersHash.get("Local"));
				oApp.setAppMode();

				// Set before onNextResume so that later resumes skip the fetch.
				m_bLoadedServerList = true;
				m_oPMSignInBtn.IsEnabled = true;
				m_oTESignInBtn.IsEnabled = true;
				m_oQaBtn.IsEnabled = true;
				m_oSettingsBtn.IsEnabled = true;

				onNextResume();
			}
			catch (Exception oErr)
			{
				App.e("AddUserPage.onGetServersComplete", oErr);
			}
		}

		public void OnBackClicked(object oSender, EventArgs oEvent)
		{
			try
			{
				m_oApp.pop();
			}
			catch (Exception oErr)
			{
				App.e("AddUserPage.OnBackClicked", oErr);
			}
		}

		/// <summary>
		/// Opens the auth page to request a new account that is not local, recording the current
		/// page as the previous page.
		/// </summary>
		public void OnTESignInButtonClicked(object oSender, EventArgs oEvent) {
			try {

				ZalbeZoAuthPageArgs oArgs = new ZalbeZoAuthPageArgs();
				oArgs.m_bRequestNewAccount = true;
				oArgs.m_bIsLocalAccount = false;
				oArgs.m_oPrevPage = m_oApp.getActivePage();
				var user = IsolatedStorageSettings.ApplicationSettings;
				m_oApp.push(new ZalbeZoAuthPage(m_oApp, oArgs));

			}
			catch (Exception oErr)
			{
				App.e("AddUserPage.OnTESignInButtonClicked", oErr);
			}
		}

		/// <summary>
		/// Starts as a local registration. The values from onNextResume switch it to a pre-filled
		/// sign-up only when all five text fields are non-empty and emailconfirmed equals "true"
		/// exactly; "True" would not match, because Equals is case-sensitive.
		/// </summary>
		public void OnPMSignInButtonClicked(object oSender, EventArgs oEvent)
		{
			try
			{

				ZalbeZoAuthPageArgs oArgs = new ZalbeZoAuthPageArgs();
				oArgs.m_bRequestNewAccount = true;
				oArgs.m_bIsLocalAccount = true;
				oArgs.m_bIsLocalRegistration = true;
				oArgs.m_oPrevPage = m_oApp.getActivePage();

				if (m_oRegistrationJSON != null)
				{
					string szUsername		= JsonUtils.getString(m_oRegistrationJSON, "username");
					string szFirstName		= JsonUtils.getString(m_oRegistrationJSON, "firstname");
					string szLastName		= JsonUtils.getString(m_oRegistrationJSON, "lastname");
					string szEmail			= JsonUtils.getString(m_oRegistrationJSON, "email");
					string szPhone			= JsonUtils.getString(m_oRegistrationJSON, "phone");
					string szEmailConfirmed = JsonUtils.getString(m_oRegistrationJSON, "emailconfirmed");

					if (!string.IsNullOrEmpty(szUsername) &&
						!string.IsNullOrEmpty(szFirstName) &&
						!string.IsNullOrEmpty(szLastName) &&
						!string.IsNullOrEmpty(szEmail) &&
						!string.IsNullOrEmpty(szPhone) &&
						szEmailConfirmed.Equals("true"))
					{
						oArgs.m_bIsLocalRegistration = false;
						oArgs.m_szPreUsername = szUsername;
						oArgs.m_szPreEmail = szEmail;
					}
				}
				m_oApp.push(new ZalbeZoAuthPage(m_oApp, oArgs));
			}
			catch (Exception oErr)
			{
				App.e("AddUserPage.OnPMSignInButtonClicked", oErr);
			}
		}

	}
}
