/*
 * Builds the sign-in screen and drives login from account choice through server lookup,
 * permissions, authentication, an optional license check and navigation to the project or map
 * page. Each resume resets app state. On the first resume the controls stay disabled until the
 * asynchronous server list arrives. After that, onNextResume fills the account picker and may
 * start an automatic login. Login completion calls back into onLoginComplete, which can retry
 * offline, run ReadLicenseAsync in local mode, or go straight to onFinishLogin. The picker index,
 * m_aAccounts and the LOGIN_LAST setting are shared state that every step reads again, so the
 * selection must stay put while a login is in flight.
 */
using System;
using System.IO;
using System.Text;
using Xamarin.Forms;

using PointManVS.json;
using PointManVS.db;
using PointManVS.model;
using PointManVS.auth;
using PointManVS.utils;
using PointManVS.analytics;
using PointManVS.ui;
using PointManVS.Droid;

namespace PointManVS
{
    /// <summary>
    /// Login screen page; its handlers are wired to the controls in BuildLayout, and the
    /// Resume/OnResize overrides come from BasePage.
    /// </summary>
    public class LoginPage : BasePage
    {
        /// <summary>
        /// Account picker. Its items mirror m_aAccounts index for index, plus one trailing "add
        /// user" entry at index m_aAccounts.size().
        /// </summary>
        protected PickerEx m_oUserDD = null;
        protected EntryEx m_oPassTxt = null;
        protected Button m_oLoginBtn = null;
        protected Button m_oQaBtn = null;
        protected ButtonEx m_oSettingsBtn = null;
        /// <summary>
        /// Only created on iOS, where it wraps the whole layout; OnResize sets its left and right
        /// padding, and it stays null on other platforms.
        /// </summary>
        protected ScrollView m_oSoftKeyboard = null;

        protected App m_oApp = null;
        protected ProjectData m_oProject = null;
        /// <summary>
        /// Accounts loaded on every onNextResume. The login and completion handlers index this list
        /// with the picker's SelectedIndex, so it must stay in step with the picker items.
        /// </summary>
        protected ListHash<UserAccount> m_aAccounts = null;
        protected ProgressDlg m_oProgDlg = null;
        protected AppDlg m_oDisclosureDlg;
        public const string LOGIN_LAST = "Login_Last";
        /// <summary>
        /// Cleared on the first login attempt, so auto-login only runs on later resumes when
        /// returning from the auth page with Result 0.
        /// </summary>
        public bool m_bFirstLogin = true;
        protected object m_oLocationMgr = null;
        /// <summary>
        /// Counts taps on the hidden QA button; the seventh tap switches app mode and resets it to
        /// zero.
        /// </summary>
        protected int m_nAppModeTapCount = 0;
        /// <summary>
        /// Set only once a server list has been read; until then each resume fetches servers again
        /// instead of filling the picker.
        /// </summary>
        protected bool m_bLoadedServerList = false;

        /// <summary>
        /// Result passed to the latest OnResume; onNextResume checks it to detect a successful
        /// return from the auth page.
        /// </summary>
        protected BasePageResult m_oPrevPageResult = null;

        /// <summary>
        /// Exceptions are only logged here, and BuildLayout returns null on failure, so Content can
        /// end up null.
        /// </summary>
        public LoginPage(App oApp) : base()
        {
            try
            {
                m_oApp = oApp;
                m_oProgDlg = new ProgressDlg();

                RelativeLayout oLayout = this.BuildLayout();
                Content = oLayout;
            }
            catch (Exception ex)
            {
                App.e("LoginPage.LoginPage", ex);
            }
        }//LoginPage

        /// <summary>
        /// Builds a logo-and-fields column centred above the middle, a settings button at top
        /// right, a hidden mode button at bottom left and a translucent logo in the bottom-right
        /// corner. All of it sits inside a black root layout that OnResize later pads. Returns null
        /// if any step throws.
        /// </summary>
        public RelativeLayout BuildLayout()
        {
            try
            {
                Image oTopBorder = new Image
                {
                    Source = ImageSource.FromStream(() =>
                    {
                        return App.getAssetStream("login_bg_pinstripe.png");
                    }),
                    Aspect = Aspect.Fill,
                    WidthRequest = 320,
                    HeightRequest = 1
                };

                Image oLogo = new Image
                {
                    Source = ImageSource.FromStream(() =>
                    {
                        return App.getAssetStream("header_logo.png");
                    }),
                    Aspect = Aspect.AspectFit,
                    WidthRequest = 65,
                    HeightRequest = 65,
                    Margin = new Thickness(0, 0, 0, 40)
                };

                m_oUserDD = new PickerEx();
                // Title text appears when nothing is selected. Selecting an entry goes through
                // Server_SelectedIndexChanged, which only acts on the trailing add-user entry.
                m_oUserDD.Title = App.r("hint_server_user");
                m_oUserDD.FontSize = 16;
                m_oUserDD.HeightRequest = 45;
                m_oUserDD.WidthRequest = 285;
                m_oUserDD.BackgroundColor = Color.Transparent;
                m_oUserDD.TextColor = Color.FromRgb(0, 0, 0);
                m_oUserDD.ImageRC = "ddfield.png";
                m_oUserDD.FontFamily = "Segoe UI";
                m_oUserDD.SelectedIndexChanged += Server_SelectedIndexChanged;

                // The password entry is disabled and prefilled with its hint text, so it is
                // display only. The login flow never reads it.
                m_oPassTxt = new EntryEx
                {
                    Text = App.r("hint_password"),
                    IsEnabled = false,
                    Placeholder = App.r("hint_password"),
                    PlaceholderColor = Color.FromRgba(0, 0, 0, 50),
                    IsPassword = true,
                    BackgroundColor = Color.Transparent,
                    TextColor = Color.FromRgb(0, 0, 0),
                    FontSize = 16,
                    HeightRequest = 45,
                    WidthRequest = 285,
                    ImageRC = "textfield.png",
                    DisabledOpacity = 1
                };

                m_oLoginBtn = new ButtonEx
                {
                    Text = App.r("menu_sign_in"),
                    TextColor = Color.FromRgb(255, 255, 255),
                    BackgroundColor = Color.Transparent,
                    WidthRequest = 285,
                    HeightRequest = 50,
                    FontSize = 20,
                    BorderWidth = 1,
                    BorderColor = Color.FromRgb(219, 152, 32),
                    CornerRadius = 8
                };
                // Manual taps and auto-login share this handler; auto-login calls it with null
                // sender and args.
                m_oLoginBtn.Clicked += OnLoginButtonClicked;

                StackLayout oBtnContainer = new StackLayout
                {
                    Children = { oLogo, m_oUserDD, m_oPassTxt, m_oLoginBtn },
                    Spacing = 10f,
                    Orientation = StackOrientation.Vertical,
                };
                // Asks the column to lay out at once so its size is ready before the relative
                // constraints place it.
                oBtnContainer.ForceLayout();

                m_oSettingsBtn = new ButtonEx();
                m_oSettingsBtn.ImageRC = "ic_settings_login_btn.png";
                m_oSettingsBtn.WidthRequest = 40;
                m_oSettingsBtn.HeightRequest = 40;
                m_oSettingsBtn.Clicked += new EventHandler(OnSettingsButtonClicked);

                // Nearly invisible button with translucent text; repeated taps cycle the app mode
                // in OnQaButtonClicked.
                m_oQaBtn = new ButtonEx
                {
                    Text = " ",
                    TextColor = Color.FromRgba(255, 255, 255, 63),
                    ImageRC = "ic_clear.png",
                    FontSize = 14,
                    HeightRequest = 40
                };
                m_oQaBtn.Clicked += new EventHandler(OnQaButtonClicked);
                // Must run after m_oQaBtn exists, since it writes the button's label for the
                // current app mode.
                setAppModeText();

                bool bIsLargeScreen = m_oApp.isLargeScreen();
                // The corner logo is sized 410x518 on large screens and 270x341 otherwise. The
                // same values later anchor it to the bottom-right corner.
                double dBackgroundLogoWidth = bIsLargeScreen ? 410 : 270;
                double dBackgroundLogoHeight = bIsLargeScreen ? 518 : 341;
                Image oBackgroundLogo = new Image
                {
                    Source = ImageSource.FromStream(() =>
                    {
                        return App.getAssetStream("pm_logo_translucent_xlarge.png");
                    }),
                    Aspect = Aspect.AspectFit,
                    WidthRequest = dBackgroundLogoWidth,
                    HeightRequest = dBackgroundLogoHeight
                };

                RelativeLayout oLayout = new RelativeLayoutEx
                {
                    BackgroundImageRC = "login_bg.png"
                };

                // A 1-unit strip across the full width at the very top.
                oLayout.Children.Add(oTopBorder,
                    xConstraint: Constraint.Constant(0),
                    yConstraint: Constraint.Constant(0),
                    widthConstraint: Constraint.RelativeToParent((RelativeLayout oParent) => { return oParent.Width; }),
                    heightConstraint: Constraint.Constant(1)
                );

                //Set z-order 2nd from bottom to prevent login fields from moving off screen
                oLayout.Children.Add(oBackgroundLogo,
                    xConstraint: Constraint.RelativeToParent((RelativeLayout oParent) =>
                    {
                        // Puts the logo's right edge on the parent's right edge; for example, a
                        // 360-wide parent with the 270-wide logo gives x = 90.
                        return oParent.Width - dBackgroundLogoWidth;
                    }),
                    yConstraint: Constraint.RelativeToParent((RelativeLayout oParent) =>
                    {
                        return oParent.Height - dBackgroundLogoHeight;
                    }),
                    widthConstraint: Constraint.Constant(dBackgroundLogoWidth),
                    heightConstraint: Constraint.Constant(dBackgroundLogoHeight)
                );

                // The column is 285 wide and roughly 210 tall. Integer division makes 285/2 equal
                // 142, so a 360x640 parent gives x = 180 - 142 = 38 and y = 320 - 105 - 105 = 110,
                // lifting the column above centre.
                oLayout.Children.Add(oBtnContainer,
                    xConstraint: Constraint.RelativeToParent((RelativeLayout oParent) => { return (oParent.Width / 2) - (285 / 2); }),
                    yConstraint: Constraint.RelativeToParent((RelativeLayout oParent) => { return (oParent.Height / 2) - (210 / 2) - (105); })
                );

                // Pinned to the top-right corner as a 40x40 square.
                oLayout.Children.Add(m_oSettingsBtn,
                    xConstraint: Constraint.RelativeToParent((RelativeLayout oParent) => { return oParent.Width - 40; }),
                    yConstraint: Constraint.Constant(0),
                    widthConstraint: Constraint.Constant(40),
                    heightConstraint: Constraint.Constant(40)
                );

                // Pinned to the bottom-left corner, 100 wide and 40 tall.
                oLayout.Children.Add(m_oQaBtn,
                    xConstraint: Constraint.Constant(0),
                    yConstraint: Constraint.RelativeToParent((RelativeLayout oParent) => { return oParent.Height - 40; }),
                    widthConstraint: Constraint.Constant(100),
                    heightConstraint: Constraint.Constant(40)
                );

                // Outer layout that fills the page and holds either the content layout directly
                // or, on iOS, a ScrollView around it.
                RelativeLayout oResizeLayout = new RelativeLayout();

                if (!App.isIOS())
                {
                    oResizeLayout.Children.Add(oLayout,
                        xConstraint: Constraint.Constant(0),
                        yConstraint: Constraint.Constant(0),
                        widthConstraint: Constraint.RelativeToParent((RelativeLayout oParent) => { return oParent.Width; }),
                        heightConstraint: Constraint.RelativeToParent((RelativeLayout oParent) => { return oParent.Height; })
                    );

                }
                else
                {
                    // On iOS the content layout goes inside a ScrollView kept in m_oSoftKeyboard,
                    // so OnResize can add side padding to it.
                    m_oSoftKeyboard = new ScrollView();
                    m_oSoftKeyboard.Content = oLayout;
                    oResizeLayout.Children.Add(m_oSoftKeyboard,
                        xConstraint: Constraint.Constant(0),
                        yConstraint: Constraint.Constant(0),
                        widthConstraint: Constraint.RelativeToParent((RelativeLayout oParent) => { return oParent.Width; }),
                        heightConstraint: Constraint.RelativeToParent((RelativeLayout oParent) => { return oParent.Height; })
                    );
                }

                oResizeLayout.BackgroundColor = Color.Black;
                return oResizeLayout;
            }
            catch (Exception ex)
            {
                App.e("LoginPage.BuildLayout", ex);
            }

            return null;
        }//BuildLayout

        /// <summary>
        /// Reacts only to the trailing add-user entry, whose index equals the account count. For
        /// example, with 3 accounts that entry is index 3. It opens AddUserPage and says whether
        /// any existing account belongs to the "Local" server.
        /// </summary>
        private void Server_SelectedIndexChanged(object sender, EventArgs e1)
        {
            try
            {
                if (m_oUserDD.SelectedIndex == m_aAccounts.size())
                {
                    AddUserPageArgs oArgs = new AddUserPageArgs();

                    for (int nIndex = 0; nIndex < m_aAccounts.size(); nIndex++)
                    {
                        string szServerName = ZalbeZoAuthData.getServerName(m_aAccounts.get(nIndex).m_szName);
                        if (szServerName.Length > 0 && szServerName.CompareTo("Local") == 0)
                        {
                            oArgs.m_bUserHasLocalAccount = true;
                            // One local account is enough to set the flag, so the scan stops at
                            // the first match.
                            break;
                        }
                    }

                    m_oApp.push(new AddUserPage(m_oApp, oArgs));
                }

            }
            catch (Exception ex)
            {
                App.e("LoginPage.Server_SelectedIndexChanged", ex);
            }

        }//Server_SelectedIndexChanged

        /// <summary>
        /// Opens ZalbeZoAuthPage to create a new account; nType 1 marks a local account, and any
        /// other value a non-local one. Called from the license dialog with 1.
        /// </summary>
        private void OnAddUser(int nType)
        {
            try
            {
                ZalbeZoAuthPageArgs oArgs = new ZalbeZoAuthPageArgs();
                oArgs.m_bRequestNewAccount = true;
                oArgs.m_bIsLocalAccount = nType == 1;

                IsolatedStorageSettings oSettings = IsolatedStorageSettings.ApplicationSettings;
                string szLastLogin = "";
                string szPreUsername = null;
                lock (oSettings)
                {
                    szLastLogin = oSettings.GetString(LOGIN_LAST, "");
                    if (szLastLogin != null && szLastLogin.Length > 0)
                    {
                        int nPrefixEnd = szLastLogin.IndexOf("\\");
                        if (nPrefixEnd >= 0)
                        {
                            szPreUsername = szLastLogin.Substring(nPrefixEnd + 1);
                        }
                    }
                }

                // Only local-account creation is prefilled with the last username; both branches
                // log a different analytics event before the auth page is pushed.
                if (oArgs.m_bIsLocalAccount)
                {
                    if (szPreUsername != null && szPreUsername.Length > 0)
                    {
                        oArgs.m_szPreUsername = szPreUsername;
                    }

                    AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_START_CREATE_LOCAL_ACCOUNT);
                }
                else
                {
                    AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_START_ADD_TE_USER);
                }

                m_oApp.push(new ZalbeZoAuthPage(m_oApp, oArgs));

            }
            catch (Exception ex)
            {
                App.e("LoginPage.OnAddUser", ex);
            }

        }//OnAddUser

        /// <summary>
        /// Makes sure an empty runonce.txt exists in the private files folder. The using block
        /// disposes the handle created by File.Create at once, so no stream stays open on the file.
        /// </summary>
        private void RunOnce()
        {
            try
            {
                string szFilename = Path.Combine(App.getPrivateFilesDir(), "runonce.txt");

                if (!File.Exists(szFilename))
                {
                    using (File.Create(szFilename))
                    {

                    }
                }
            }
            catch (Exception ex)
            {
                App.e("LoginPage.RunOnce", ex);
            }
        }//RunOnce

        /// <summary>
        /// Every return to this page resets app state: it marks nothing open, sets the server to
        /// "Local", stops GPS and timers, and closes any map. It then applies padding and starts
        /// the server-list or picker flow. The previous page result is stored first because
        /// onNextResume reads it.
        /// </summary>
        public override void OnResume(BasePageResult oPrevPageResult = null)
        {
            try
            {
                this.m_oPrevPageResult = oPrevPageResult;

                App oApp = App.get();
                RunOnce();
                oApp.setOpen(false);
                oApp.setServerName("Local");
                m_oApp.OnStopListenGPS();
                m_oApp.EndTimmers();
                AppData.get().CloseMap();

                OnResize();
                onStartResume();
            }
            catch (Exception ex)
            {
                App.e("LoginPage.OnResume", ex);
            }
        }//OnResume

        /// <summary>
        /// On the first resume, or after a failed fetch, all controls are disabled and servers are
        /// fetched asynchronously. onGetServersComplete re-enables the controls and continues with
        /// onNextResume. Once the list has loaded, later resumes go straight to onNextResume.
        /// </summary>
        protected void onStartResume()
        {
            try
            {
                if (!m_bLoadedServerList)
                {
                    //Disable buttons on launch
                    this.m_oUserDD.IsEnabled = false;
                    this.m_oQaBtn.IsEnabled = false;
                    this.m_oSettingsBtn.IsEnabled = false;
                    this.m_oLoginBtn.IsEnabled = false;

                    // The progress dialog is hidden by onGetServersComplete whether or not the
                    // result is null.
                    m_oProgDlg.Show("Finding Servers");
                    AppData.get().GetServers(this.onGetServersComplete);
                }
                else
                {
                    onNextResume();
                }
            }
            catch (Exception ex)
            {
                App.e("LoginPage.onStartResume", ex);
            }

        }//onStartResume

        /// <summary>
        /// Rebuilds the picker from the stored accounts, selects the last used one and decides on
        /// auto-login. It then ensures permissions are in place before any automatic sign-in.
        /// </summary>
        protected void onNextResume()
        {
            try
            {
                // The picker is cleared before the items are added again, so repeated resumes
                // never duplicate entries.
                m_oUserDD.Items.Clear();

                IsolatedStorageSettings oSettings = IsolatedStorageSettings.ApplicationSettings;
                string szLastLogin = "";
                lock (oSettings)
                {
                    szLastLogin = oSettings.GetString(LOGIN_LAST, "");
                }

                bool bAutoLogin = false;
                // A successful auth-page result both forces auto-login and replaces the saved last
                // login with the account just authenticated, so that account gets selected.
                if (m_oPrevPageResult != null &&
                    m_oPrevPageResult is ZalbeZoAuthPageResult &&
                    m_oPrevPageResult.Result == 0)
                {
                    //Came from the TE Auth Page
                    bAutoLogin = true;
                    szLastLogin = (m_oPrevPageResult as ZalbeZoAuthPageResult).Login;
                }
                else if (m_bFirstLogin)
                {
                    //Disable autologin when returning from project page
                    AppSettings oAppSettings = App.get().getAppSettings();
                    bAutoLogin = oAppSettings.m_bAutomaticLogin;
                }

                // Defaults to index 0 when no account matches the last login. If several match,
                // the last match wins. With no accounts, index 0 is the add-user entry.
                int nSelectedIndex = 0;
                int nCount = 0;
                bool bLocalAccountSelected = false;
                m_aAccounts = ZalbeZoAuthData.getAccounts();
                foreach (UserAccount oAccount in m_aAccounts)
                {
                    if (oAccount.m_szName == szLastLogin)
                    {
                        string szServer = ZalbeZoAuthData.getServerName(oAccount.m_szName);
                        nSelectedIndex = nCount;
                        // A selected account on a local server suppresses the background-location
                        // disclosure below.
                        if (ZalbeZoAuthData.isLocalServer(szServer))
                        {
                            bLocalAccountSelected = true;
                        }
                    }

                    m_oUserDD.Items.Add(oAccount.m_szName);

                    // nCount ends as the number of real accounts, and auto-login requires at least
                    // one.
                    nCount++;
                }
                // The add-user entry always goes last, which Server_SelectedIndexChanged relies on
                // by comparing against m_aAccounts.size().
                m_oUserDD.Items.Add(App.r("menu_add_user"));
                m_oUserDD.SelectedIndex = nSelectedIndex;

                //After the idle resume, get any permissions needed to run
                MainActivity oActivity = MainActivity.get();
                // When permissions are missing, the disclosure and auto-login checks run inside
                // the permission callback instead. The early return keeps them from also running
                // right away.
                if (!oActivity.havePermissions())
                {
                    oActivity.getPermissions((bool bGranted) =>
                    {
                        if (!bLocalAccountSelected && oActivity.shouldShowBackgroundLocationDisclosure())
                        {
                            this.showBackgroundLocationDisclosure();
                            return;
                        }

                        // Auto-login proceeds if the request was granted or the required subset is
                        // already held.
                        if ((bGranted || oActivity.haveRequiredPermissions()))
                        {
                            if (bAutoLogin && nCount > 0)
                            {
                                //Work around to complete UI render first
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.OnLoginButtonClicked(null, null);
                                });
                            }
                        }

                    });

                    return;
                }

                // Same order as in the permission callback: the disclosure takes precedence and
                // suppresses auto-login for this resume.
                if (!bLocalAccountSelected && oActivity.shouldShowBackgroundLocationDisclosure())
                {
                    this.showBackgroundLocationDisclosure();
                    return;
                }

                // Posting the click to the main thread lets the picker update finish before the
                // login starts.
                if (bAutoLogin && nCount > 0)
                {
                    //Work around to complete UI render first
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        this.OnLoginButtonClicked(null, null);
                    });
                }
            }
            catch (Exception ex)
            {
                App.e("LoginPage.onStartResume", ex);
            }

        }//onNextResume

        /// <summary>
        /// Shows at most one disclosure dialog at a time, since the null check blocks a second one.
        /// Closing it asks for background location permission and ignores the outcome. Clearing the
        /// field lets a later resume show the dialog again.
        /// </summary>
        private void showBackgroundLocationDisclosure()
        {
            try
            {
                if (m_oDisclosureDlg == null)
                {
                    m_oDisclosureDlg = new AppDlg(
                        szTitle: App.r("txt_background_location"),
                        szText: App.r("txt_background_location_disclosure")
                    );

                    m_oDisclosureDlg.SetCloseBtn(App.r("menu_close"), (object sender, EventArgs e) =>
                    {
                        try
                        {
                            MainActivity.get().getBackgroundLocationPermission((bool bGranted) =>
                            {
                            });
                            m_oDisclosureDlg = null;
                        }
                        catch (Exception ex)
                        {
                            App.e("LoginPage.showBackgroundLocationDisclosureComplete", ex);
                        }

                    });
                    m_oDisclosureDlg.Show();
                }
            }
            catch (Exception ex)
            {
                App.e("LoginPage.showBackgroundLocationDisclosure", ex);
            }

        }//showBackgroundLocationDisclosure

        public override void OnPause()
        {
        }//OnPause

        public override void OnDestroy()
        {
        }//OnDestroy

        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();
            }
            catch (Exception ex)
            {
                App.e("LoginPage.OnAppearing", ex);
            }

        }//OnAppearing

        /// <summary>
        /// Does nothing until the base class has a non-zero size. It then applies status and footer
        /// padding to the page and side padding to the iOS ScrollView.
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

                float fStatusPadding = this.GetStatusPadding();
                float fLeftPadding = this.GetLeftPadding();
                float fRightPadding = this.GetRightPadding();
                float fFooterPadding = this.GetFooterPadding();

                Padding = new Thickness(0, fStatusPadding, 0, fFooterPadding);
                if (m_oSoftKeyboard != null)
                {
                    m_oSoftKeyboard.Padding = new Thickness(fLeftPadding, 0, fRightPadding, 0);
                }
            }
            catch (Exception ex)
            {
                App.e("LoginPage.OnResize", ex);
            }

        }//OnResize

        /// <summary>
        /// Reads the selected account, splits its name at the backslash into server and username,
        /// and starts AppData.Login if that server is in the loaded server list. onLoginComplete
        /// receives the result. The login button stays disabled and the progress dialog stays up
        /// until that callback or an error re-enables them.
        /// </summary>
        public void OnLoginButtonClicked(object oSender, EventArgs oEvent)
        {
            try
            {

                if (m_oUserDD.SelectedIndex < 0)
                {
                    return;
                }

                // Disables auto-login on later resumes that don't come back from the auth page.
                m_bFirstLogin = false;

                this.m_oLoginBtn.IsEnabled = false;

                // Resets to "Local" first so an unknown server never leaves a previous server
                // selected.
                m_oApp.setServerName("Local");
                m_oProgDlg.Show(App.r("label_auth_prog"));

                UserAccount oAccount = (UserAccount)m_aAccounts.get(m_oUserDD.SelectedIndex);
                string[] aResults = oAccount.m_szName.Split('\\');
                string szServerName = aResults[0];
                string szUsername = aResults[1];

                // A server missing from the list, such as before servers are loaded, undoes the
                // busy state and shows a failure toast.
                if (m_oApp.getAppSettings().m_oServersHash.containsKey(szServerName))
                {
                    AppData oAppData = AppData.get();

                    m_oApp.setServerName(szServerName);

                    bool bOfflineMode = false;
                    // Outside local mode, the login is offline when the current project's map is
                    // marked offline; a null or empty map id keeps it online.
                    if (!oAppData.isLocalMode())
                    {
                        ProjectReader oProjReader = oAppData.getProjectReader();
                        string lastProjID = oProjReader.getCurrentProjectMapID();
                        if (lastProjID != null && lastProjID.Length > 0)
                        {
                            bOfflineMode = oAppData.isMapOffline(lastProjID);
                        }
                    }

                    oAppData.Login(
                        oUser: oAccount,
                        fnCallback: this.onLoginComplete,
                        bOffline: bOfflineMode
                    );
                }
                else
                {
                    m_oProgDlg.Hide();
                    this.m_oLoginBtn.IsEnabled = true;
                    Toast.Show(App.r("txt_get_servers_fail"));
                }

            }
            catch (Exception ex)
            {
                App.e("LoginPage.OnLoginButtonClicked", ex);
                m_oProgDlg?.Hide();
                if (this.m_oLoginBtn != null)
                {
                    this.m_oLoginBtn.IsEnabled = true;
                }
            }

        }//OnLoginButtonClicked

        public void OnSettingsButtonClicked(object oSender, EventArgs oEvent)
        {
            try
            {
                m_oApp.push(new SettingsPage(m_oApp, null));
            }
            catch (Exception ex)
            {
                App.e("LoginPage.OnSettingsButtonClicked", ex);
            }
        }//OnSettingsButtonClicked

        /// <summary>
        /// Hidden mode switch: taps 1 to 6 only count up, and the 7th cycles the mode 0 to 1 to 2
        /// and back to 0. It then saves the settings, relabels the button, applies the mode through
        /// setAppMode and resets the count.
        /// </summary>
        public void OnQaButtonClicked(object oSender, EventArgs oEvent)
        {
            try
            {

                m_nAppModeTapCount++;
                if (m_nAppModeTapCount > 6)
                {
                    App oApp = App.get();

                    AppSettings oAppSettings = oApp.getAppSettings();
                    switch (oAppSettings.m_nAppMode)
                    {
                        case 0: oAppSettings.m_nAppMode = 1; break;
                        case 1: oAppSettings.m_nAppMode = 2; break;
                        case 2: oAppSettings.m_nAppMode = 0; break;
                    }
                    oAppSettings.Save();
                    setAppModeText();

                    oApp.setAppMode();
                    m_nAppModeTapCount = 0;
                }

            }
            catch (Exception ex)
            {
                App.e("LoginPage.onQA", ex);
            }

        }//OnQaButtonClicked

        /// <summary>
        /// Labels the hidden button for the current mode: blank for 0, "QA Mode" for 1 and "Dev
        /// Mode" for 2, logging the mode each time. Any other value leaves the text unchanged.
        /// </summary>
        public void setAppModeText()
        {
            try
            {
                switch (App.get().getAppSettings().m_nAppMode)
                {
                    case 0:
                        m_oQaBtn.Text = "  ";
                        App.e("LoginPage", "AppMode Prod");
                        break;
                    case 1:
                        App.e("LoginPage", "AppMode QA");
                        m_oQaBtn.Text = "QA Mode";
                        break;
                    case 2:
                        App.e("LoginPage", "AppMode Dev");
                        m_oQaBtn.Text = "Dev Mode";
                        break;
                }
            }
            catch (Exception ex)
            {
                App.e("LoginPage.setAppModeText", ex);
            }
        }//setAppModeText

        /// <summary>
        /// Callback for AppData.GetServers. A null result shows a toast and returns early.
        /// m_bLoadedServerList then stays false and the controls stay disabled until the next
        /// resume fetches again.
        /// </summary>
        public void onGetServersComplete(JSONObject oResult)
        {
            try
            {
                m_oProgDlg.Hide();

                if (oResult == null)
                {
                    Toast.Show(App.r("txt_get_servers_read_fail"));
                    return;
                }

                AppSettings oAppSettings = m_oApp.getAppSettings();
                // Stores the servers in the settings first, because the "Local" lookup on the next
                // line reads from the refreshed m_oServersHash.
                oAppSettings.SetServers(oResult);

                App oApp = App.get();
                oApp.setProdLocalServer(oAppSettings.m_oServersHash.get("Local"));
                oApp.setAppMode();

                this.m_bLoadedServerList = true;

                //Enable buttons after server list loaded
                this.m_oUserDD.IsEnabled = true;
                this.m_oQaBtn.IsEnabled = true;
                this.m_oSettingsBtn.IsEnabled = true;
                this.m_oLoginBtn.IsEnabled = true;

                // Fills the picker and may auto-login now that server names can be resolved.
                onNextResume();

            }
            catch (Exception ex)
            {
                App.e("LoginPage.onGetServersComplete", ex);
            }

        }//onGetServersComplete

        /// <summary>
        /// Login callback. It re-reads the account from the picker's current index, so the
        /// selection must not change while login runs. On failure it tries up to two offline
        /// recoveries before showing a toast. On success it goes to the license check in local mode
        /// or finishes directly.
        /// </summary>
        public void onLoginComplete(bool bSuccess, bool bNetworkError)
        {
            try
            {
                m_oProgDlg.Hide();

                this.m_oLoginBtn.IsEnabled = true;

                AppData oAppData = AppData.get();
                ProjectReader oProjReader = oAppData.getProjectReader();

                UserAccount oAccount = (UserAccount)m_aAccounts.get(m_oUserDD.SelectedIndex);
                string szServerUsername = oAccount.m_szName;
                string[] aResults = szServerUsername.Split('\\');

                string szUsername = aResults[1];
                App.get().setFullUserName(szServerUsername);

                if (!bSuccess)
                {
                    // With no internet outside local mode, a map that was opened but isn't offline
                    // is marked soft-offline and the whole click handler runs again, recomputing
                    // the offline flag for that map.
                    if (!oAppData.isLocalMode() && !oAppData.isInternetConnected())
                    {
                        string lastProjID = oProjReader.getCurrentProjectMapID();
                        if (lastProjID != null && lastProjID.Length > 0 && oAppData.wasMapOpened(lastProjID) && !oAppData.isMapOffline(lastProjID))
                        {
                            oAppData.setMapSoftOfflineToLogin(lastProjID);
                            OnLoginButtonClicked(null, null);
                            return;
                        }
                    }

                    // After a network error, a previously opened map allows an immediate offline
                    // retry with the same callback. Otherwise it reports that no server was
                    // reached.
                    if (bNetworkError)
                    {
                        string lastProjID = oProjReader.getCurrentProjectMapID();
                        if (lastProjID != null && lastProjID.Length > 0 && oAppData.wasMapOpened(lastProjID))
                        {
                            oAppData.Login(
                                oUser: oAccount,
                                fnCallback: this.onLoginComplete,
                                bOffline: true
                            );
                            return;
                        }

                        Toast.Show(App.r("txt_auth_no_server"));
                        return;
                    }

                    Toast.Show(App.r("txt_auth_fail"));
                    return;
                }

                App oApp = App.get();
                IsolatedStorageSettings oSettings = IsolatedStorageSettings.ApplicationSettings;
                oApp.setUserName(szUsername);

                // Only local mode runs the asynchronous license read. Its result reaches
                // onLicenseCheckComplete, which in turn decides when onFinishLogin runs.
                if (AppData.get().isLocalMode())
                {
                    ReadLicenseAsync oReadLicenseAsync = new ReadLicenseAsync((AsyncTask oTask, bool bResult) =>
                    {
                        onLicenseCheckComplete(bResult);
                    });
                    oReadLicenseAsync.Execute();
                }
                else
                {
                    onFinishLogin();
                }

            }
            catch (Exception ex)
            {
                App.e("LoginPage.onLoginComplete", ex);
            }
        }//onLoginComplete

        /// <summary>
        /// Completes a successful login. It logs the login event and saves the account as
        /// LOGIN_LAST for the next resume. It then starts GPS and opens the current project's map,
        /// or the project list when there is no current project, marking the app open either way.
        /// </summary>
        public void onFinishLogin()
        {
            try
            {
                AppData oAppData = AppData.get();
                ProjectReader oProjReader = oAppData.getProjectReader();

                var oAccount = (UserAccount)m_aAccounts.get(m_oUserDD.SelectedIndex);
                string szServerUsername = oAccount.m_szName;
                string[] aResults = szServerUsername.Split('\\');

                string szServerName = aResults[0];
                string szUsername = aResults[1];

                AnalyticsManager.get().logEvent(
                    AnalyticsManager.AppEvents.FIREBASE_EVENT_LOGIN,
                    AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE,
                    AnalyticsManager.get().getLicenseParamValue()
                );

                IsolatedStorageSettings oSettings = IsolatedStorageSettings.ApplicationSettings;
                // The save is locked the same way as the reads in onNextResume and OnAddUser, so
                // the value they pick up is written as a whole.
                lock (oSettings)
                {
                    oSettings?.PutString(LOGIN_LAST, szServerUsername);
                    oSettings?.Commit();
                }

                m_oProject = oProjReader.getCurrentProject();

                // When the app is offline, the current project's map is marked soft-offline unless
                // it is already offline.
                if (m_oProject != null && oAppData.isOffline() && !oAppData.isMapOffline(m_oProject.m_szID))
                {
                    oAppData.setMapSoftOfflineToLogin(m_oProject.m_szID);
                }

                m_oApp.OnStartListenGPS();

                //Just go to the project selection screen Android
                if (m_oProject == null)
                {
                    m_oApp.push(new ProjectPage(m_oApp));
                    m_oApp.setOpen(true);
                    return;
                }

                App.e("LoginPage.onLoginComplete", "Open Project: " + m_oProject.m_szName);

                //Auto open the project selected Android
                oAppData.OpenMap(m_oProject.m_szID);
                m_oApp.push(new MapPage(m_oApp, m_oProject));
                m_oApp.setOpen(true);

            }
            catch (Exception ex)
            {
                App.e("LoginPage.onFinishLogin", ex);
            }

        }//onFinishLogin

        /// <summary>
        /// Shows any license dialog needed after ReadLicenseAsync. Each Close path calls
        /// onFinishLogin. The renew and add-account buttons do not, so those choices leave the user
        /// on the login page.
        /// </summary>
        public void onLicenseCheckComplete(bool bSuccess)
        {
            try
            {
                LicenseMgr oLicenseMgr = App.get().getLicenseMgr();
                if (!bSuccess)
                {
                    App.PlaySound(1);
                    bool bPurchaseExpiredNotification = false;

                    int nState = oLicenseMgr.getState();
                    string szMessage = oLicenseMgr.getErrorMsg(nState);
                    // States 6 and 9 switch to the renewal dialog; every other failure state uses
                    // the generic license message.
                    switch (nState)
                    {
                        case 6:
                            {
                                bPurchaseExpiredNotification = true;
                            }
                            break;
                        case 9:
                            {
                                bPurchaseExpiredNotification = true;
                            }
                            break;
                    }

                    AppDlg oAppDlg = new AppDlg(App.r("txt_license"), szMessage);
                    if (!bPurchaseExpiredNotification)
                    {
                        // State 10 offers an OK button that starts local account creation through
                        // OnAddUser(1), plus a Close button that finishes login anyway.
                        if (nState == 10)
                        {
                            oAppDlg.SetPositiveBtn(App.r("menu_ok"), (object sender, EventArgs e) =>
                            {
                                OnAddUser(1); //Local account
                            });
                            oAppDlg.SetNegativeBtn(App.r("menu_close"), (object sender, EventArgs e) =>
                            {
                                this.onFinishLogin();
                            });
                        }
                        else
                        {
                            oAppDlg.SetCloseBtn(App.r("menu_close"), (object sender, EventArgs e) =>
                            {
                                this.onFinishLogin();
                            });
                        }
                    }
                    else
                    {
                        string szMessage1 = "Renew now to keep the following features:\n";
                        string szMessage2 = "- Connect to external Bluetooth GPS\n\n" +
                                            "- Import custom map layers from KML files\n\n" +
                                            "- Create and edit custom Data Dictionaries\n\n" +
                                            "- Connect to external GNSS correction services\n\n" +
                                            "- View and export full GPS metadata for collected map features\n\n";
                        // Both messages are measured at the dialog's 290 width and font size 14.
                        // The content box height is then set to their sum plus 10, so the added
                        // label fits under the title text.
                        Size szMessage1Size = PointManVS.ui.TextMeter.MeasureTextSize(szMessage1, 290, 14);
                        Size szMessage2Size = PointManVS.ui.TextMeter.MeasureTextSize(szMessage2, 290, 14);

                        oAppDlg = new AppDlg(App.r("txt_license_expired_title"), szMessage1);
                        Label oMessageLabel = new Label
                        {
                            Text = szMessage2,
                            TextColor = Color.FromRgb(70, 70, 70),
                            WidthRequest = 290,
                            FontSize = 14,
                            HorizontalOptions = LayoutOptions.StartAndExpand,
                            VerticalOptions = LayoutOptions.StartAndExpand
                        };

                        // The feature list goes into row 1 of the dialog's content grid, below the
                        // first message.
                        oAppDlg.m_oContentBox.Children.Add(oMessageLabel, 0, 1);
                        oAppDlg.m_oContentBox.HeightRequest = szMessage1Size.Height + szMessage2Size.Height + 10;
                        oAppDlg.SetPositiveBtn(App.r("menu_renew"), (object sender, EventArgs e) =>
                        {
                            AnalyticsManager.get().logEvent(
                                AnalyticsManager.AppEvents.EVENT_UPGRADE_PLUS_BTN_PRESSED,
                                AnalyticsManager.AppEvents.PARAM_NAME_PRODUCT_FEATURE_NAME,
                                "login_expiration_dlg");
                            App.get().getLicenseMgr().RenewLicense(App.get());
                        });
                        oAppDlg.SetNegativeBtn(App.r("menu_close"), (object sender, EventArgs e) =>
                        {
                            this.onFinishLogin();
                        });
                        oAppDlg.m_oPositiveBtn.ImageRC = "dialog_btn_blue.9.png";
                        oAppDlg.m_oPositiveBtn.TextColor = Color.FromRgb(255, 255, 255);
                    }
                    oAppDlg.Show();
                }
                else
                {
                    // Warns when the days left are at or below the warning threshold; for example,
                    // 5 days left against a threshold of 14 sets bWarning. An empty status message
                    // skips the dialog and finishes login directly.
                    long lDaysLeft = oLicenseMgr.getDaysLeft();
                    bool bWarning = lDaysLeft <= oLicenseMgr.getWarningDays();
                    int nState = oLicenseMgr.getSubState();
                    string szMessage = oLicenseMgr.getStatusMsg(nState, lDaysLeft, bWarning);
                    if (szMessage.Length > 0)
                    {
                        AppDlg oAppDlg = new AppDlg(App.r("txt_license"), szMessage);
                        oAppDlg.SetPositiveBtn(App.r("menu_renew"), (object sender, EventArgs e) =>
                        {
                            App.get().getLicenseMgr().RenewLicense(App.get());
                        });
                        oAppDlg.SetNegativeBtn(App.r("menu_close"), (object sender, EventArgs e) =>
                        {
                            this.onFinishLogin();
                        });
                        oAppDlg.Show();
                    }
                    else
                    {
                        onFinishLogin();
                    }
                }
            }
            catch (Exception ex)
            {
                App.e("LoginPage.onLicenseCheckComplete", ex);
            }

        }//onLicenseCheckComplete

        /// <summary>
        /// Background license read. OnPreExecute shows a progress dialog, RunInBackground returns
        /// the result of CheckLicense(false), and OnPostExecute hides the dialog and passes the
        /// result to the callback given to the constructor.
        /// </summary>
        public class ReadLicenseAsync : AsyncTask
        {
            protected ProgressDlg m_oProgDlg = null;

            public ReadLicenseAsync(AsyncTask_onComplete fnCallback) : base(fnCallback)
            {

            }//ReadLicenseAsync

            protected override void OnPreExecute()
            {
                try
                {
                    m_oProgDlg = new ProgressDlg();
                    m_oProgDlg.Show("Reading License");
                }
                catch (Exception ex)
                {
                    App.e("ReadLicenseAsync.OnPreExecute", ex);
                }

            }//OnPreExecute

            protected override bool RunInBackground()
            {
                try
                {
                    // An exception here is logged and reported as false, so the caller takes the
                    // license-failure branch.
                    return App.get().getLicenseMgr().CheckLicense(false);
                }
                catch (Exception ex)
                {
                    App.e("ReadLicenseAsync.doInBackground", ex);
                }

                return false;
            }//RunInBackground

            protected override void OnPostExecute(bool bResult)
            {
                try
                {
                    m_oProgDlg?.Hide();
                    // The dialog field is cleared after hiding, so a repeated post-execute call
                    // does not hide it a second time.
                    m_oProgDlg = null;

                    m_oCallbackFn(this, bResult);
                }
                catch (Exception ex)
                {
                    App.e("ReadLicenseAsync.OnPostExecute", ex);
                }

            }//OnPostExecute

        }//ReadLicenseAsync
    }//LoginPage
}
