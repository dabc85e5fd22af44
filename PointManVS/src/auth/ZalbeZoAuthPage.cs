/*
 * Builds a Xamarin.Forms page that signs a user in to a remote server, adds a local account, or
 * registers a new local account. The flags in ZalbeZoAuthPageArgs decide which fields show and
 * which path a click takes. The constructor pre-fills saved registration values, then BuildLayout
 * creates the widgets. OnResume disables the button and requests the server list;
 * onGetServersComplete fills the server picker and re-enables the button. OnLoginButtonClicked
 * validates input, then authenticates remotely, sends an email confirmation, or builds a local
 * session; the auth paths end in onAuthComplete, which stores credentials and settings and hands
 * control back. The m_sz fields carry the values captured at click time into those callbacks.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Globalization;
using System.Text.RegularExpressions;
using PointManVS.ui;
using PointManVS.db;
using PointManVS.json;
using PointManVS.utils;
using PointManVS.Droid.auth;

namespace PointManVS.auth
{
    public class ZalbeZoAuthPage : BasePage
    {
        /// <summary>
        /// Server picker. onGetServersComplete adds the same names in the same order here and to
        /// m_aServers, so a picker index can be used directly on m_aServers.
        /// </summary>
        protected PickerEx m_oServerDD;
        protected PickerEx m_oReferralDD;
        protected Label m_oHeaderTxt;
        protected EntryEx m_oUserTxt;
        protected EntryEx m_oEmailTxt;
        protected EntryEx m_oPassTxt;
        protected EntryEx m_oFirstNameTxt;
        protected EntryEx m_oLastNameTxt;
        protected EntryEx m_oCompanyTxt;
        protected EntryEx m_oPhoneTxt;
        protected Button m_oLoginBtn;
        protected ProgressDlg m_oProgDlg;
        protected ScrollView m_oSoftKeyboard;
        protected App m_oApp;
        /// <summary>
        /// Server names from the last server-list response, with the "Local" entry left out. This
        /// stays null until onGetServersComplete has run with a non-null result.
        /// </summary>
        protected List<string> m_aServers;
        /// <summary>
        /// Referral options in the same order as the m_oReferralDD items, so OnLoginButtonClicked
        /// can map the picked index back to its text.
        /// </summary>
        protected List<string> m_aReferralList;
        /// <summary>
        /// Supplies the mode flags, the pre-filled username and email, and where the result goes:
        /// m_oActivity when set, otherwise the page stack through m_oApp. BuildLayout and
        /// OnLoginButtonClicked read it without a null check, so it must be set for those to work.
        /// </summary>
        protected ZalbeZoAuthPageArgs m_oArgs;

        /// <summary>
        /// 	Settings key for the last server name used in the login screen.
        /// </summary>
        public const string AUTH_LAST_SERVER = "Auth_LastServer";

        /// <summary>
        /// 	Settings key for the username of local accounts
        /// </summary>
        public const string AUTH_LOCAL_USER = "Auth_Local_UserName";

        /// <summary>
        /// Settings key for the email of a local account; onAuthComplete writes it together with
        /// AUTH_LOCAL_USER.
        /// </summary>
        public const string AUTH_LOCAL_EMAIL = "Auth_Local_Email";

        /// <summary>
        /// Key prefixes. onAuthComplete appends the server and user parts of m_szID as returned by
        /// ZalbeZoAuthData, joined by "_", so each server and user pair gets its own principal and
        /// services entries.
        /// </summary>
        public const string AUTH_PRINCIPLE = "Auth_Principle_";
        public const string AUTH_SERVICES = "Auth_Services_";

        /// <summary>
        /// Account id in the form server name, one backslash, user name, for example Local\bob for
        /// a local account. OnLoginButtonClicked sets it and onAuthComplete uses it as the
        /// secure-storage key.
        /// </summary>
        protected string m_szID = "";
        protected string m_szEmail = "";
        /// <summary>
        /// Password captured at click time. For local accounts the password box is hidden and
        /// starts empty, so this is normally empty in those modes.
        /// </summary>
        protected string m_szPass = "";
        protected string m_szUsername = "";
        protected string m_szFirstName = "";
        protected string m_szLastName = "";
        protected string m_szPhone = "";
        protected string m_szCompany = "";
        /// <summary>
        /// Referral text. After a click it is null when no valid option is picked, and
        /// saveRegistrationJSON writes that as "".
        /// </summary>
        protected string m_szReferral = "";


        /// <summary>
        /// Fills the m_sz fields before calling BuildLayout, because BuildLayout reads them as the
        /// initial text of the entries. Any failure is logged and the page may be left without
        /// content.
        /// </summary>
        public ZalbeZoAuthPage( App oApp, ZalbeZoAuthPageArgs oArgs ) 
        {
            try 
            {
                m_oApp = oApp;
                m_oArgs = oArgs;
                // One dialog per page. OnLoginButtonClicked shows it and each completion callback
                // hides it.
                m_oProgDlg = new ProgressDlg();

                // Only local registration pre-fills from the stored registration file. Other modes
                // start with empty fields or with the pre-values carried in m_oArgs.
                if (m_oArgs != null && m_oArgs.m_bIsLocalAccount && m_oArgs.m_bIsLocalRegistration)
                {
                    PointManVS.json.JSONObject oData = AppData.getPMRegistrationData();
                    if (oData != null)
                    {
                        m_szUsername = JsonUtils.getString(oData, "username");
                        m_szFirstName = JsonUtils.getString(oData, "firstname");
                        m_szLastName = JsonUtils.getString(oData, "lastname");
                        m_szEmail = JsonUtils.getString(oData, "email");
                        m_szPhone = JsonUtils.getString(oData, "phone");
                        m_szCompany = JsonUtils.getString(oData, "company");
                        m_szReferral = JsonUtils.getString(oData, "referral");
                    }
                }

                //assemble aggregate layout
                RelativeLayout oContent = BuildLayout();
                // BuildLayout returns null after a logged failure, in which case Content is set to
                // null.
                this.Content = oContent;
            }
            catch (Exception e) 
            { 
                // Exceptions are logged through App.e and not rethrown, so the caller still gets a
                // page object.
                App.e("ZalbeZoAuthPage.ZalbeZoAuthPage", e); 
            }
        }

        /// <summary>
        /// Creates every widget and shows or hides it by mode. Remote sign-in shows the header,
        /// server picker, user name and password. Local modes show user name and email. First and
        /// last name, phone, company and referral show whenever m_bIsLocalRegistration is set. All
        /// widgets go into a fixed-width 285 stack placed in a RelativeLayout, which is wrapped
        /// once more per platform. On any exception it logs and returns null.
        /// </summary>
        public RelativeLayout BuildLayout()
        {
            try 
            {
                // Both flags are read once here and captured by the layout lambdas below, so later
                // changes to m_oArgs do not move the stack.
                bool bLocal = m_oArgs.m_bIsLocalAccount;
                bool bIsLocalRegistration = m_oArgs.m_bIsLocalRegistration;

                //Background gradient for top logo panel
                Image oTopGradient = new Image {
					Source = ImageSource.FromStream(() => App.getAssetStream ("login_bg_pinstripe.png")),
                    Aspect = Aspect.AspectFill,
                    WidthRequest = 320,
                    HeightRequest = 1
                };

                //Brimeto earth logo
                string szLogoSrc = bLocal ? "header_logo.png" : "te_auth_header.png";
                // The logo image differs by mode, and local mode adds a 40-unit bottom margin to
                // space it from the fields.
                Image oTopLogo = new Image {
					Source = ImageSource.FromStream (() => App.getAssetStream (szLogoSrc)),
                    Aspect = Aspect.AspectFit,
                    WidthRequest = 285,
                    HeightRequest = bLocal ? 65: 60,
                    Margin = bLocal ? 
						new Thickness(0, 0, 0, 40) : new Thickness(0, 0, 0, 0)
                };

                //Descriptive head text
                m_oHeaderTxt = new Label {
                    Text = App.r("label_add_existing_account"),
                    BackgroundColor = Color.Transparent,
                    TextColor = Color.FromRgb(0, 0, 0),
                    FontSize = 16,
                    WidthRequest = 285,
                    HeightRequest = 45
                };
				m_oHeaderTxt.IsVisible = !bLocal;
                
                //Server combo box
                m_oServerDD = new PickerEx
                {
                    Title = App.r("hint_server"),
                    FontSize = 16,
                    HeightRequest = 45,
                    WidthRequest = 285,
                    BackgroundColor = Color.Transparent,
                    TextColor = Color.FromRgb(0, 0, 0),
                    ImageRC = "ddfield.png"
                };
				m_oServerDD.SelectedIndexChanged += Server_SelectedIndexChanged;
				m_oServerDD.IsVisible = !bLocal;

                //user name textbox
                m_oUserTxt = new EntryEx {
                    Text = (String.IsNullOrEmpty(m_oArgs.m_szPreUsername)) ? m_szUsername : m_oArgs.m_szPreUsername,
                    Placeholder = App.r("hint_user_name") + (bIsLocalRegistration ? " " + App.r("hint_required") : ""),
                    PlaceholderColor = Color.FromRgba (0, 0, 0, 100),
                    BackgroundColor = Color.Transparent,
                    TextColor = Color.FromRgb(0, 0, 0),
                    HeightRequest = 45,
                    WidthRequest = 285,
                    FontSize = 16,
					Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeNone),
                    ImageRC = "textfield.png"
                };
                // The autofill hints on the entries pair with the CrossAutofillManager.Commit call
                // in the finally block of OnLoginButtonClicked.
                m_oUserTxt.Effects.Add(new AutofillEffect{ ContentType = AutofillContentType.Username });

                //first name textbox
                m_oFirstNameTxt = new EntryEx {
                    Text = m_szFirstName,
                    Placeholder = App.r("hint_first_name") + " " + App.r("hint_required"),
                    PlaceholderColor = Color.FromRgba(0, 0, 0, 100),
                    BackgroundColor = Color.Transparent,
                    TextColor = Color.FromRgb(0, 0, 0),
                    HeightRequest = 45,
                    WidthRequest = 285,
                    FontSize = 16,
					Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeWord| KeyboardFlags.Suggestions),
                    ImageRC = "textfield.png"
                };
                m_oFirstNameTxt.Effects.Add(new AutofillEffect{ ContentType = AutofillContentType.FirstName });
				m_oFirstNameTxt.IsVisible = bIsLocalRegistration;
                
                //last name textbox
                m_oLastNameTxt = new EntryEx {
                    Text = m_szLastName,
                    Placeholder = App.r("hint_last_name") + " " + App.r("hint_required"),
                    PlaceholderColor = Color.FromRgba(0, 0, 0, 100),
                    BackgroundColor = Color.Transparent,
                    TextColor = Color.FromRgb(0, 0, 0),
                    HeightRequest = 45,
                    WidthRequest = 285,
                    FontSize = 16,
					Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeWord| KeyboardFlags.Suggestions),
                    ImageRC = "textfield.png"
                };
                m_oLastNameTxt.Effects.Add(new AutofillEffect{ ContentType = AutofillContentType.LastName });
				m_oLastNameTxt.IsVisible = bIsLocalRegistration;
				
				//email address textbox
                m_oEmailTxt = new EntryEx
				{
                    Text = (String.IsNullOrEmpty(m_oArgs.m_szPreEmail)) ? m_szEmail: m_oArgs.m_szPreEmail,
					Placeholder = "Email" + (bIsLocalRegistration ? " " + App.r("hint_required") : ""),
					PlaceholderColor = Color.FromRgba(0, 0, 0, 100),
					BackgroundColor = Color.Transparent,
					TextColor = Color.FromRgb(0, 0, 0),
					HeightRequest = 45,
					WidthRequest = 285,
					FontSize = 16,
					Keyboard = Keyboard.Email,
					ImageRC = "textfield.png"
				};
				m_oEmailTxt.Effects.Add(new AutofillEffect{ ContentType = AutofillContentType.EmailAddress });
                m_oEmailTxt.IsVisible = bLocal;
				
				//phone number textbox
				m_oPhoneTxt = new EntryEx
				{
					Text = m_szPhone,
					Placeholder = App.r("hint_phone") + " " + App.r("hint_required"),
					PlaceholderColor = Color.FromRgba(0, 0, 0, 100),
					BackgroundColor = Color.Transparent,
					TextColor = Color.FromRgb(0, 0, 0),
					HeightRequest = 45,
					WidthRequest = 285,
					FontSize = 16,
					Keyboard = Keyboard.Telephone,
					ImageRC = "textfield.png"
				};
				// The mask fixes the phone text to the "(XXX) XXX-XXXX" shape, which is the shape
				// isPhoneValid checks for. m_szPhone is therefore taken untrimmed.
				m_oPhoneTxt.Behaviors.Add(new MaskedEntryBehavior("(XXX) XXX-XXXX"));
				m_oPhoneTxt.Effects.Add(new AutofillEffect{ ContentType = AutofillContentType.PhoneNumber });
				m_oPhoneTxt.IsVisible = bIsLocalRegistration;
				
				//company textbox
				m_oCompanyTxt = new EntryEx
				{
					Text = m_szCompany,
					Placeholder = App.r("hint_company"),
					PlaceholderColor = Color.FromRgba(0, 0, 0, 100),
					BackgroundColor = Color.Transparent,
					TextColor = Color.FromRgb(0, 0, 0),
					HeightRequest = 45,
					WidthRequest = 285,
					FontSize = 16,
					Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeWord| KeyboardFlags.Suggestions),
					ImageRC = "textfield.png"
				};
				m_oCompanyTxt.Effects.Add(new AutofillEffect{ ContentType = AutofillContentType.Company });
				m_oCompanyTxt.IsVisible = bIsLocalRegistration;
				
				//how hear about us selection box
				m_oReferralDD = new PickerEx
				{
					Title = App.r("hint_how_hear_about_us"),
					FontSize = 16,
					HeightRequest = 45,
					WidthRequest = 285,
					BackgroundColor = Color.Transparent,
					TextColor = Color.FromRgba (0, 0, 0, 100),
					ImageRC = "ddfield.png"
				};
				m_oReferralDD.IsVisible = bIsLocalRegistration;
				// The title is drawn with a translucent color. ReferralIndexChanged switches it to
				// solid black once the user picks an option.
				m_oReferralDD.SelectedIndexChanged += ReferralIndexChanged;
				// Must run after m_oReferralDD is created, because it fills the picker items and
				// reselects a saved m_szReferral.
				PopulateReferralList();
				
				//password textbox
                m_oPassTxt = new EntryEx {
                    Text = "",
                    Placeholder = App.r("hint_password"),
                    PlaceholderColor = Color.FromRgba (0, 0, 0, 100),
                    IsPassword = true,
                    HeightRequest = 45,
                    WidthRequest = 285,
                    BackgroundColor = Color.Transparent,
                    TextColor = Color.FromRgb (0, 0, 0),
                    FontSize = 16,
                    ImageRC = "textfield.png"
                };
                m_oPassTxt.Effects.Add(new AutofillEffect{ ContentType = AutofillContentType.Password });
                // A password is only asked for remote servers; in local modes m_szPass stays
                // empty.
                m_oPassTxt.IsVisible = !bLocal;

                //login button
                m_oLoginBtn = new ButtonEx {
                    Text = bLocal ? 
                        (bIsLocalRegistration ? App.r("menu_sign_up") : "Add") : App.r("menu_sign_in"),
                    TextColor = Color.FromRgb (255, 255, 255),
                    BackgroundColor = Color.FromRgb (19, 137, 202),
                    WidthRequest = 285,
                    HeightRequest = 45,
                    FontSize = 20,
                    BorderWidth = 1
                };
                // The remote mode uses image backgrounds for the button. Local modes use a
                // transparent button with a colored border and rounded corners instead.
                if (!bLocal) {
                    ((ButtonEx)m_oLoginBtn).ImageRC = "auth_btn.png";
                    ((ButtonEx)m_oLoginBtn).ImagePressedRC = "btn_pressed.png";
                }
                else {
                    m_oLoginBtn.BackgroundColor = Color.Transparent;
                    m_oLoginBtn.BorderColor = Color.FromRgb (219, 152, 32);
                    m_oLoginBtn.CornerRadius = 8;
                }
                // This single handler serves all three modes; OnLoginButtonClicked branches on the
                // m_oArgs flags.
                m_oLoginBtn.Clicked += OnLoginButtonClicked;

                //Assemble above widgets together into vertical layout
                StackLayout oLogin = new StackLayout {
                    Children = {oTopLogo, m_oHeaderTxt, m_oServerDD, m_oUserTxt, m_oFirstNameTxt, m_oLastNameTxt, m_oEmailTxt, m_oPhoneTxt,
                        //company, referral
                        m_oCompanyTxt, m_oReferralDD, m_oPassTxt, m_oLoginBtn },
                    Spacing = 10,
                    Orientation = StackOrientation.Vertical
                };
                // Forces a measure pass on the stack before it is placed in the RelativeLayout.
                oLogin.ForceLayout();

                //Add blue curve cutout image
                Image oBg = new Image {
                    Source = ImageSource.FromStream (() => App.getAssetStream ("te_auth_bg.png")),
                    Aspect = Aspect.AspectFill,
                    WidthRequest = 86,
                    HeightRequest = 89
                };
                oBg.IsVisible = !bLocal;
				
				//add back button
                ButtonEx oBack = new ButtonEx {
                    BackgroundColor = Color.Transparent,
                    Text = " ",
                    HeightRequest = 40,
                    WidthRequest = 40,
                    ImageRC = bLocal ? "btn_back_yellow.png" : "btn_back.png",
                    ImagePressedRC = bLocal ? "btn_back_yellow_pressed.png" : "btn_back_pressed.png"
                };
                oBack.Clicked += OnBackClicked;

                // The translucent logo is 410 by 518 on large screens and 270 by 341 otherwise.
                // These sizes set the image size and also pin it to the bottom-right corner below.
                bool bLargeScreen = m_oApp.isLargeScreen();
                double dBackgroundLogoWidth = bLargeScreen ? 410 : 270;
                double dBackgroundLogoHeight = bLargeScreen ? 518 : 341;
                string szBackgroundImageSrc = "pm_logo_translucent_xlarge.png";
                Image oBackgroundImage = new Image {
                    Source = ImageSource.FromStream (() => App.getAssetStream (szBackgroundImageSrc)),
                    Aspect = Aspect.AspectFit,
                    WidthRequest = dBackgroundLogoWidth,
                    HeightRequest = dBackgroundLogoHeight,
				};
				// This logo shows only when a local account is added without registration.
				oBackgroundImage.IsVisible = bLocal && !bIsLocalRegistration;

                RelativeLayout oTemplate;
                // Local modes use RelativeLayoutEx so that a background image can be set. The
                // remote mode uses a plain white RelativeLayout.
                if (bLocal) {
                    oTemplate = new RelativeLayoutEx {
                        BackgroundImageRC = "login_bg.png",
                    };
                }
                else {
                    oTemplate = new RelativeLayout() {
                        BackgroundColor = Color.White,
                    };
                }

                if (bLocal) {
                    // The gradient is a 1-unit strip across the top whose width follows the
                    // parent's width.
                    oTemplate.Children.Add (oTopGradient,
                        Constraint.Constant (0),
                        Constraint.Constant (0),
                        Constraint.RelativeToParent ((RelativeLayout oParent) => {
                            return oParent.Width;
                        }),
                        Constraint.Constant(1));
                }
				//add login image
				oTemplate.Children.Add (oBackgroundImage,
                    Constraint.RelativeToParent ((RelativeLayout oParent) => {
                        // Subtracting the logo width aligns the image's right edge with the
                        // parent's right edge. For example, a parent 400 wide on a small screen
                        // gives x = 400 - 270 = 130.
                        return oParent.Width - dBackgroundLogoWidth;
                    }),
                    Constraint.RelativeToParent ((RelativeLayout oParent) => {
                        return oParent.Height - dBackgroundLogoHeight;
                    }),
                    Constraint.Constant(dBackgroundLogoWidth),
                    Constraint.Constant(dBackgroundLogoHeight));

                oTemplate.Children.Add (oBg, 
                    Constraint.Constant (0), 
                    Constraint.RelativeToParent ((RelativeLayout oParent) => {
                        // The curve image sits at the left edge, 90 units above the bottom, at a
                        // fixed 86 by 89 size.
                        return oParent.Height - 90;
                    }),
                    Constraint.RelativeToParent ((RelativeLayout oParent) => { 
                        return (86);
                    }),
                    Constraint.RelativeToParent ((RelativeLayout oParent) => {
                        return (89);
                    }));

				oTemplate.Children.Add (oLogin,
					Constraint.RelativeToParent ((RelativeLayout oParent) => {
                        // Centers the 285-wide stack. 285/2 is integer division and gives 142, so
                        // a parent width of 360 gives x = 180 - 142 = 38.
                        return oParent.Width/2 - 285/2;
                    }),
					Constraint.RelativeToParent ((RelativeLayout oParent) => {
                        // The vertical offset from center depends on mode. Registration has the
                        // most fields and moves up 325, local add moves up 205, and remote moves
                        // up 200. For example, a height of 800 in registration mode gives y = 400
                        // - 325 = 75.
                        return bIsLocalRegistration ? oParent.Height/2 - 100 - 225 : (bLocal ? oParent.Height/2 - 100 - 105 : oParent.Height/2 - 100 - 100);
                    }));

                // The back button is pinned near the top-left at (0, 2). Its width and height are
                // left to the button's own requested size.
                oTemplate.Children.Add (oBack, 
                    Constraint.Constant (0), 
                    Constraint.Constant (2), null, null);

                // Outer wrapper. On Android the template fills it directly. On iOS the template
                // sits inside a ScrollView whose side and bottom padding OnResize sets.
                RelativeLayout oScrollViewTemplate = new RelativeLayout();
                if (!App.isIOS())
                {
                    oScrollViewTemplate.Children.Add(oTemplate,
						Constraint.Constant(0),
						Constraint.Constant(0),
						Constraint.RelativeToParent((RelativeLayout oParent) => { return oParent.Width; }),
						Constraint.RelativeToParent((RelativeLayout oParent) => { return oParent.Height; })
					);
                } else {
					//******* iOS software keyboard is handled slightly differently from the android version ************
					//******* Both platforms still use the scrollview (offstage for Android) to handle padding ***
                    m_oSoftKeyboard = new ScrollView();
                    // m_oSoftKeyboard is only assigned on iOS, and OnResize uses its null-ness to
                    // tell the platforms apart.
                    m_oSoftKeyboard.Content = oTemplate;
                    oScrollViewTemplate.Children.Add(m_oSoftKeyboard,
						Constraint.Constant(0),
						Constraint.Constant(0),
						Constraint.RelativeToParent((RelativeLayout oParent) => { return oParent.Width; }),
						Constraint.RelativeToParent((RelativeLayout oParent) => { return oParent.Height; }));
                }
                // The black background shows wherever the template does not cover the wrapper.
                oScrollViewTemplate.BackgroundColor = Color.Black;
                return oScrollViewTemplate;

			} catch (Exception e) { App.e("ZalbeZoAuthPage.BuildContent", e); }
            // Reached only after a logged exception; the constructor then sets Content to null.
            return null;
        }


        /// <summary>
        /// Called when Page is completely attached to Activity views
        /// Called on first time creation and each back return/ orientation changed
        /// </summary>
        public override void OnResume(BasePageResult oPrevPageResult = null )
        {
            // Runs OnResize first so the padding is right before anything else happens. It then
            // resets the app server name to "Local" and marks the app open only for local
            // registration. Last, it requests the server list asynchronously; the button stays
            // disabled until onGetServersComplete finds at least one remote server.
            try 
            {
                OnResize();
                //disable login button until servers list populated by website
                m_oLoginBtn.IsEnabled = false;
                // Server_SelectedIndexChanged later replaces this with the picked server name, but
                // only in remote mode.
                m_oApp.setServerName("Local");
                
                if (m_oArgs != null && m_oArgs.m_bIsLocalAccount && m_oArgs.m_bIsLocalRegistration)
                     m_oApp.setOpen(true);
                else m_oApp.setOpen(false);

                //request updated server list from web services
                AppData.get().GetServers( new AppDataCore.AppDataListener_onComplete (onGetServersComplete) );
            } 
            catch (Exception e) { App.e("ZalbeZoAuthPage.OnResume", e); }
        }


        /// <summary>
        /// Nothing to release or save on pause.
        /// </summary>
        public override void OnPause() { }

        /// <summary>
        /// Nothing to release on destroy.
        /// </summary>
        public override void OnDestroy() { }


		protected override void OnAppearing()
        {
            try
            {
                // The base call is wrapped only so that an exception is logged rather than
                // propagated.
                base.OnAppearing();
            }
            catch (Exception e) { App.e("ZalbeZoAuthPage.OnAppearing", e); }
        }


        /// <summary>
        /// Called each time layout has changed dimensions and the page elements need to be reinitialized
        /// </summary>
		protected override void OnResize()
        {
            // Applies padding from the base page's measurements: the status-bar height always goes
            // at the top. Only on iOS, where m_oSoftKeyboard exists, do the left, right and footer
            // values go onto the ScrollView.
            try
            {
				//very small chance that you are reopening page with same exact orientation when its was closed
				if (m_dWidth == 0 || m_dHeight == 0) 
					return;

                //height of menu button area determined by device size 
                base.OnResize();

                //find dynamically alloted pixel heights of adjacent widgets surrounding screen
                float fStatusPadding = GetStatusPadding();
                // These measurements are only used when m_oSoftKeyboard is not null.
                float fLeftPadding = GetLeftPadding();
                float fRightPadding = GetRightPadding();
                float fFooterPadding = GetFooterPadding();

                // The top padding is applied on both platforms, so content starts below the status
                // area.
                this.Padding = new Thickness(0, fStatusPadding, 0, 0);

                // Android has no ScrollView here, so only the page's top padding changes there.
                if (m_oSoftKeyboard != null) 
                    m_oSoftKeyboard.Padding = new Thickness(fLeftPadding, 0, fRightPadding, fFooterPadding);

            }
			catch (Exception e) { App.e("ZalbeZoAuthPage.OnResize", e); }
        }
        #region Buttons

        /// <summary>
        /// When the page was opened from ZalbeZoAuthActivity, reports cancellation through
        /// OnResult(false, m_oArgs). Otherwise it pops this page from the app's stack.
        /// </summary>
        public void OnBackClicked(object oSender, EventArgs oEvent)
		{
			try
			{
                if (m_oArgs != null && m_oArgs.m_oActivity != null) 
                {
                    (m_oArgs.m_oActivity as ZalbeZoAuthActivity).OnResult(false, m_oArgs);
                }
                else
                {
                    m_oApp.pop();
                }
			}
			catch (Exception e) { App.e("ZalbeZoAuthPage.OnBackClicked", e); }
		}

		/// <summary>
		/// Copies the field values into the m_sz fields, then validates them in a fixed order. The
		/// username comes first. For local modes the email follows, and for registration the phone,
		/// first name and last name; the remote mode checks only the password. Only the first
		/// failing check shows a toast, and the button stays enabled in that case. After validation
		/// it shows the progress dialog, disables the button and starts the path for the mode. The
		/// finally block always commits autofill data.
		/// </summary>
		public void OnLoginButtonClicked (object oSender, EventArgs oEvent)
		{
            try
            {
                bool bLocal = m_oArgs.m_bIsLocalAccount;
                bool bIsLocalRegistration = m_oArgs.m_bIsLocalRegistration;

                // In remote mode this indexes m_aServers with the picker selection. It relies on
                // onGetServersComplete having filled both, which is also the only place the button
                // is enabled.
                string szServerName = (bLocal ? 
                    "Local" : m_aServers[m_oServerDD.SelectedIndex]);
                m_szUsername = m_oUserTxt.Text.Trim();
                m_szFirstName = m_oFirstNameTxt.Text.Trim();
                m_szLastName = m_oLastNameTxt.Text.Trim();
                // The phone is not trimmed, because isPhoneValid expects the exact masked text.
                m_szPhone = m_oPhoneTxt.Text;
                m_szCompany = m_oCompanyTxt.Text.Trim();
				// Only indices from 1 up to Count-1 produce a referral string. An index of 0, or
				// -1 when nothing is picked, leaves m_szReferral null.
				m_szReferral = (m_oReferralDD.SelectedIndex < m_aReferralList.Count && m_oReferralDD.SelectedIndex > 0) ? m_aReferralList[m_oReferralDD.SelectedIndex] : null;
                m_szEmail = m_oEmailTxt.Text.Trim();
                m_szPass = m_oPassTxt.Text;
                // The server and user are joined with one backslash. For example, a local add of
                // user bob gives Local\bob, which onAuthComplete later splits again on that
                // character.
                m_szID = szServerName + "\\" + m_szUsername;

                // Checked in every mode before any mode-specific rule.
                if (m_szUsername.Length == 0) {
                    Toast.Show( App.r("txt_no_user_name") );
                    return;
                }

                if (bLocal) {
                    if (!isEmailValid(m_szEmail)) {
                        Toast.Show(App.r("txt_invalid_email"));
                        return;
                    }

                    if (bIsLocalRegistration) {
						if (!isPhoneValid(m_szPhone)) {
							Toast.Show(App.r("txt_invalid_phone"));
							return;
						}

                        if (m_szFirstName.Length == 0) {
                            Toast.Show(App.r("txt_no_first_name"));
                            return;
                        }

                        if (m_szLastName.Length == 0) {
                            Toast.Show(App.r("txt_no_last_name"));
                            return;
                        }
                    } //add local account
                } //local (brimeto te)
                else if (m_szPass.Length == 0) {
                    Toast.Show( App.r("txt_no_password") );
                    return;
                }

                //show progress dialog display
                String szProgMsg = (m_oArgs != null && m_oArgs.m_bIsLocalRegistration) ? 
                    App.r("label_register_prog") : App.r("label_auth_prog");
                // The message depends on the mode: registration or authentication.
                m_oProgDlg.Show(szProgMsg);

                //prevent multiple request submissions
                m_oLoginBtn.IsEnabled = false;

                //submit authentication request to web service
                if (bLocal) {

                    // Registration first asks the service to send a confirmation email.
                    // onSendEmailConfirmationComplete then saves the data and moves to the
                    // confirmation page.
                    if (bIsLocalRegistration) {
                        ZalbeZoAuthData.runSendEmailConfirmation (m_szEmail, 
                            new ZalbeZoAuthData.OnAuthListener_onAuthComplete (onSendEmailConfirmationComplete));
                    } else {
                        // Adding a local account does not touch the network. It syncs the
                        // registration file, then feeds onAuthComplete a result whose only content
                        // is a "local" session id, so the normal completion path runs.
                        updateRegistrationJSON ();
                        JSONObject oReturn = new JSONObject ();
                        oReturn.Put("sessionId", "local");
                        onAuthComplete (oReturn, false);
                    }
                } else 
                    ZalbeZoAuthData.runAuthenticate(szServerName, m_szUsername, m_szPass, new ZalbeZoAuthData.OnAuthListener_onAuthComplete (onAuthComplete));
            }
            catch (Exception e) { App.e("ZalbeZoAuthPage.OnLoginButtonClicked", e); }
            finally { DependencyService.Get<CrossAutofillManager>().Commit(); }
        }

        /// <summary>
        /// Hides the progress dialog and re-enables the button first, so every outcome leaves the
        /// page usable. A null result means no response, and the bNetworkError flag picks between
        /// the no-server and failure messages. If "ok" is true, it writes the registration file
        /// with emailconfirmed "false" and pushes ConfirmAccountPage. The new page receives a list
        /// holding this page and, when known, the previous page.
        /// </summary>
        protected void onSendEmailConfirmationComplete( JSONObject oReturn, bool bNetworkError )
        {
            try
            {
                if (m_oProgDlg != null) m_oProgDlg.Hide();
                m_oLoginBtn.IsEnabled = true;
                if (oReturn == null) {
                    if (bNetworkError) Toast.Show( App.r("txt_auth_no_server") );
                    else Toast.Show( App.r("txt_user_registration_failed") );
                    return;
                }

                if (oReturn.GetBoolean("ok")) {
                    saveRegistrationJSON();

                    ConfirmAccountPageArgs oConfirmArgs = new ConfirmAccountPageArgs() {
                        m_aPrevPages = new List<BasePage>(),
                    };
                    // The active page at this point is taken to be this auth page, as the inline
                    // note says.
                    oConfirmArgs.m_aPrevPages.Add( m_oApp.getActivePage() ); // ZalbezoAuth
                    if (m_oArgs != null && m_oArgs.m_oPrevPage != null)
                        oConfirmArgs.m_aPrevPages.Add( m_oArgs.m_oPrevPage ); //Login
                    m_oApp.push(new ConfirmAccountPage(m_oApp, oConfirmArgs));
                }
                else Toast.Show( App.r("txt_user_reg_failed") );
            }
            catch (Exception e) { App.e("ZalbeZoAuthPage.onSendEmailConfirmationComplete", e); }
        }

        /// <summary>
        /// Handles a registration result in the same way as the other callbacks. On "ok" it saves
        /// the registration file and then runs onAuthComplete with a "local" session id, as a
        /// non-registration local add does.
        /// </summary>
        protected void onRegisterLocalUserComplete( JSONObject oReturn, bool bNetworkError )
        {
            try 
            {
                if(m_oProgDlg != null) m_oProgDlg.Hide();
                m_oLoginBtn.IsEnabled = true;
                if (oReturn == null) {
                    if (bNetworkError) Toast.Show( App.r("txt_auth_no_server") );
                    else Toast.Show( App.r("txt_user_reg_failed") );
                    return;
                }

                if (oReturn.GetBoolean("ok")) {
                    saveRegistrationJSON();
					JSONObject oReturn1 = new JSONObject();
					oReturn1.Put("sessionId", "local");
					onAuthComplete(oReturn1, false);
                } else 
                    Toast.Show( App.r("txt_user_reg_failed") );
            } 
            catch (Exception e) { App.e("ZalbeZoAuthPage.onRegisterLocalUserComplete", e); }
        }

		/// <summary>
		/// Writes all captured registration fields to the registration file, turning null into "".
		/// It also sets emailconfirmed to the string "false". Any existing file content is replaced
		/// as a whole.
		/// </summary>
		public void saveRegistrationJSON()
		{
			try
			{
				//add these to registrationfile as first try since we know they worked
				JSONObject oJson = new JSONObject ();
				oJson.Put ("username", 	(m_szUsername == null) ? "" : m_szUsername );
				oJson.Put ("firstname", 	(m_szFirstName == null) ? "" : m_szFirstName);
				oJson.Put ("lastname", 	(m_szLastName == null) ? "" : m_szLastName);
				oJson.Put ("email", 		(m_szEmail == null) ? "" : m_szEmail);
				oJson.Put ("phone", 		(m_szPhone == null) ? "" : m_szPhone);
				oJson.Put ("company", 	(m_szCompany == null) ? "" : m_szCompany);
				oJson.Put ("referral", 	(m_szReferral == null) ? "" : m_szReferral);
				oJson.Put ("emailconfirmed", "false");

				JsonUtils.WriteToFile(oJson, AppData.getRegistrationFile());
			}
			catch (Exception e) { App.e("ZalbeZoAuthPage.saveRegistrationJSON", e); }
		}

		public void updateRegistrationJSON()
		{
			try
			{
				PointManVS.json.JSONObject oRegData = AppData.getPMRegistrationData();
				if (oRegData != null)
				{
					//only valid data for local 
					string szUsername = JsonUtils.getString(oRegData, "username");
					string szEmail = JsonUtils.getString(oRegData, "email");
					if (m_szUsername != szUsername || m_szEmail != szEmail)
					{
						string szFirstName 		= JsonUtils.getString(oRegData, "firstname");
						string szLastName 		= JsonUtils.getString(oRegData, "lastname");
						string szPhone 			= JsonUtils.getString(oRegData, "phone");
						string szCompany 		= JsonUtils.getString(oRegData, "company");
						string szReferral 		= JsonUtils.getString(oRegData, "referral");
						string szEmailConfirmed = JsonUtils.getString(oRegData, "emailconfirmed");

						PointManVS.json.JSONObject oNewRegData = new PointManVS.json.JSONObject();
						oNewRegData.Put("username", 		m_szUsername);
						oNewRegData.Put("firstname", 		szFirstName);
						oNewRegData.Put("lastname", 		szLastName);
						oNewRegData.Put("email", 			m_szEmail);
						oNewRegData.Put("phone", 			szPhone);
						oNewRegData.Put("company", 		szCompany);
						oNewRegData.Put("referral", 		szReferral);
						oNewRegData.Put("emailconfirmed", szEmailConfirmed);

						//overwrite old version with revised one
						JsonUtils.WriteToFile(oNewRegData, AppData.getRegistrationFile());
					}
				}
			}
			catch (Exception e) { App.e("ZalbeZoAuthPage.updateRegistrationJSON", e); }
		}

		private bool isEmailValid(string szEmail) {
			bool bMatch = false;
			try
			{
				if(szEmail != null && !String.IsNullOrWhiteSpace(szEmail)) {
					szEmail = Regex.Replace(szEmail,
						@"(@)(.+)$", delegate (Match oMatch) {
							// idn encodes domain names
							var szDomainMapping = new System.Globalization.IdnMapping();
							// get original domain name from matched groups
							var szDomainName = oMatch.Groups [2].Value;
							szDomainName = szDomainMapping.GetAscii(szDomainName);
							return oMatch.Groups [1].Value + szDomainName;
						},
						RegexOptions.None, TimeSpan.FromMilliseconds(200));
					bMatch = Regex.IsMatch (szEmail,
						@"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" +
						@"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-0-9a-z]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$",
						RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds (250));

				}
			}
			catch (Exception e) { App.e("ZalbeZoAuthPage.isEmailValid", e); }
			return bMatch;
		}

		/// <summary>
		/// Null or whitespace input returns false. Otherwise the text must begin with the masked
		/// shape, so (555) 123-4567 passes and 555-123-4567 fails. A regex timeout is caught and
		/// also returns false.
		/// </summary>
		private bool isPhoneValid(string szPhone) {
			bool bMatch = false;
			try
			{
				if(szPhone != null && !String.IsNullOrWhiteSpace(szPhone)) 
					bMatch = Regex.IsMatch (szPhone,
						@"^\([0-9]{3}\) [0-9]{3}-[0-9]{4}",
						RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds (250));
			}
			catch (Exception e) { App.e("ZalbeZoAuthPage.isPhoneValid", e); }
			return bMatch;
		}
        #endregion
        #region Callbacks

        /// <summary>
        /// Shared completion for remote authentication, local add and local registration. It stops
        /// on a null result, a missing sessionId, or a failed secure-storage write, showing a toast
        /// in each case. It then records the last server, the last login id, and the per-account
        /// principal and services strings, plus the local username and email for local modes.
        /// Finally it hands back either to the calling activity or to the page stack, logging an
        /// analytics event in the page-stack case.
        /// </summary>
        public void onAuthComplete (JSONObject oReturn, bool bNetworkError)
        {
            try
            {
                m_oProgDlg.Hide();
                m_oLoginBtn.IsEnabled = true;
                if(oReturn == null) { 
                    if (bNetworkError) Toast.Show( App.r("txt_auth_no_server") );
                    else Toast.Show( App.r("txt_auth_fail") );
                    return; 
                }

                string szSessionId = oReturn.OptString("sessionId", null);
                if (szSessionId == null)
                {
                    Toast.Show( App.r("txt_auth_fail") );
                    App.e("ZalbeZoAuthPage.onAuthComplete", "No session id");
                    return;
                }

                //save authentication username and password to local device encrypted secure storage
                if (ZalbeZoAuthData.putSecAccount(m_szID, m_szPass) == false)
                {
                    Toast.Show( App.r("txt_account_save_fail") );
                    return;
                }

                //supplementary authentication data used to redisplay username previously typed
                IsolatedStorageSettings oStore = IsolatedStorageSettings.ApplicationSettings ;
                // Settings are changed and committed under a lock on the shared settings object,
                // and onGetServersComplete reads them under the same lock.
                lock(oStore)
                {
                    if (oStore != null)
                    {
                        // Saves the server picker's current name, which onGetServersComplete later
                        // reads back as the default selection.
                        oStore.PutString (AUTH_LAST_SERVER, m_aServers[m_oServerDD.SelectedIndex]);
                        oStore.PutString ("Login_Last", m_szID);
                        // Kept per server and user, as AppDataLogin reads them at login.
                        oStore.PutString (AUTH_PRINCIPLE + ZalbeZoAuthData.getServerName(m_szID) + "_" + ZalbeZoAuthData.getUserName(m_szID), oReturn.OptString("principal", ""));
                        oStore.PutString (AUTH_SERVICES + ZalbeZoAuthData.getServerName(m_szID) + "_" + ZalbeZoAuthData.getUserName(m_szID), oReturn.OptString("services", ""));
                        if (m_oArgs.m_bIsLocalAccount) {//need username for local accounts
                            // Splits the id on the backslash. For example, Local\bob gives "bob",
                            // which is stored as the local user name.
                            string[] aID = m_szID.Split('\\');
                            string szServerName = aID [0];
                            string szName = aID [1];
                            oStore.PutString (AUTH_LOCAL_USER, szName);
                            oStore.PutString (AUTH_LOCAL_EMAIL, m_szEmail);
                        }
                        // Commit persists all the PutString calls made above in one step.
                        oStore.Commit ();
                    }
                }

                //calling page will handle another view like Menu in galaxy
                if (m_oArgs != null && m_oArgs.m_oActivity != null)
                {
                    // The activity receives the full server and user id in m_szUsername, together
                    // with a success result.
                    m_oArgs.m_szUsername = m_szID;
                    (m_oArgs.m_oActivity as ZalbeZoAuthActivity).OnResult(true, m_oArgs);
                }
                else //calling page will handle it's own view reset
                {
                    // Picks the analytics event from the mode: register local user, add local
                    // account, or add remote user.
                    if (m_oArgs.m_bIsLocalAccount) {
                        if (m_oArgs.m_bIsLocalRegistration) 
                        { analytics.AnalyticsManager.get().logEvent( analytics.AnalyticsManager.AppEvents.EVENT_REGISTER_LOCAL_USER ); }
                        else { analytics.AnalyticsManager.get().logEvent( analytics.AnalyticsManager.AppEvents.EVENT_ADD_LOCAL_ACCOUNT ); }
                    } else { analytics.AnalyticsManager.get().logEvent( analytics.AnalyticsManager.AppEvents.EVENT_ADD_TE_USER ); }


                    // Calls m_oApp.pop with a result carrying OK and m_szID, a list holding the
                    // previous page, and a new LoginPage.
                    List<BasePage> aPagesToPop = new List<BasePage>();
                    aPagesToPop.Add(m_oArgs.m_oPrevPage);

                    BasePageResult oResult = new ZalbeZoAuthPageResult(BasePageResult.PageResult.OK, m_szID);
                    m_oApp.pop(oResult, aPagesToPop, new LoginPage(m_oApp), true);
                }
            }
            catch (Exception e) { App.e("ZalbeZoAuthPage.onAuthComplete", e); }
        }

        /// <summary>
        /// A null result returns at once and leaves the login button disabled. Otherwise it stores
        /// the servers in app settings and updates the app mode. It then picks a default server,
        /// either from the account being confirmed or from the last saved server, and rebuilds
        /// m_aServers and the picker together. The button is enabled only if at least one non-Local
        /// server exists; this applies in local modes too.
        /// </summary>
        public void onGetServersComplete( JSONObject oResult )
        {
            try 
            {
                // The two log lines before and after the null check mark how far the callback got.
                App.e("ZalbeZoAuthPage.onGetServersComplete", "servers1");
                if(oResult == null) return;
                App.e("ZalbeZoAuthPage.onGetServersComplete", "servers2");

                AppSettings oSettings = m_oApp.getAppSettings();
                oSettings.SetServers(oResult);
                App.get().setAppMode();

                String szLastServerName = "";
                // True when credentials are being confirmed, or when no new account is requested.
                // In that case m_szUsername in the arguments holds an existing id, for example
                // Main\bob. The server part Main becomes the default and the user part bob is
                // shown locked.
                bool bUpdateServer = m_oArgs != null && (m_oArgs.m_bConfirmCredentials || !m_oArgs.m_bRequestNewAccount);
                if(bUpdateServer) { //if this is first time user is adding a new account ...
                    String[] aID = m_oArgs.m_szUsername.Split('\\');//... pick the last active server as default ... 
                    szLastServerName = aID [0];
                    string szName = aID [1];
                    m_oUserTxt.Text = szName;
                    m_oUserTxt.IsEnabled = false;
                }

                // Without a forced server, the last server saved by onAuthComplete is used. If
                // none was saved, "" matches nothing and index 0 is selected.
                if(szLastServerName == "") { //if default not forced above ...
                    IsolatedStorageSettings oStore = IsolatedStorageSettings.ApplicationSettings ;
                    lock(oStore) {
                        szLastServerName = oStore.GetString (AUTH_LAST_SERVER, "");
                    }
                }

                int iDefaultIndex = 0, iIndex = 0;
                m_aServers = new List<string> ();
                m_oServerDD.Items.Clear();
                // iIndex counts only the names actually added, so iDefaultIndex lines up with
                // picker positions. For example, keys Local, A, B with B as the last server give
                // iDefaultIndex 1.
                for (int i = 0; i < oSettings.m_oServersHash.size (); i++) {
                    string szName = oSettings.m_oServersHash.getKey (i);
                    if(szName == "Local") continue;

                    if(szName == szLastServerName) 
                        iDefaultIndex = iIndex;
                    m_aServers.Add(szName);
                    m_oServerDD.Items.Add(szName);
					iIndex++;
				}
                // An empty list of remote servers leaves the picker without a selection and the
                // button disabled.
                if(m_aServers.Count > 0)
                {
                    m_oServerDD.SelectedIndex = iDefaultIndex;
                    m_oLoginBtn.IsEnabled = true;
                    m_oLoginBtn.Opacity = 1;
                }

                if (bUpdateServer) {
                    // When an existing account is confirmed, the header changes and the server
                    // picker is locked, in addition to the locked username.
                    m_oHeaderTxt.Text = App.r("label_reset_password");
                    m_oServerDD.IsEnabled = false;
                }
            }
            catch (Exception e) { App.e("ZalbeZoAuthPage.onGetServersComplete", e); }
        }

		/// <summary>
		/// Looks up the chosen name in m_aServers by picker index. Only the remote mode passes it
		/// to m_oApp.setServerName, so local modes keep the "Local" name set in OnResume. An index
		/// outside the list throws, and the exception is only logged.
		/// </summary>
		void Server_SelectedIndexChanged(object sender, System.EventArgs e1)
		{
			try
			{
				string szName = m_aServers[m_oServerDD.SelectedIndex];
				if(!(m_oArgs != null && m_oArgs.m_bIsLocalAccount))
					m_oApp.setServerName(szName);
				App.e("ZalbeZoAuthPage.SetServer", szName);
			}
			catch (Exception e) { App.e("ZalbeZoAuthPage.Server_SelectedIndexChanged", e); }
		}
		
		/// <summary>
		/// The referral picker title starts translucent. The first pick switches its text to solid
		/// black, and nothing switches it back.
		/// </summary>
		void ReferralIndexChanged(object sender, System.EventArgs e1)
		{
			try
			{
				if(m_oReferralDD != null)
				{
					m_oReferralDD.TextColor = Color.FromRgb (0, 0, 0);
				}
			}
			catch (Exception e) { App.e("ZalbeZoAuthPage.ReferralIndexChanged", e); }
		}
		
		/// <summary>
		/// Fills m_aReferralList with five fixed options and copies them into the picker in the
		/// same order, which OnLoginButtonClicked relies on when it maps an index back to text. A
		/// non-empty saved m_szReferral is reselected only if it matches an option exactly.
		/// </summary>
		private void PopulateReferralList()
		{
			try
			{
				m_aReferralList = new List<string>();
				m_aReferralList.Add("Brimeto");
				m_aReferralList.Add("Referral");
				m_aReferralList.Add("Conference");
				m_aReferralList.Add("Webinar");
				m_aReferralList.Add("Other");

				if(m_oReferralDD != null)
				{
					m_oReferralDD.Items.Clear();
					foreach(string szEntry in m_aReferralList)
						m_oReferralDD.Items.Add(szEntry);

					if (!String.IsNullOrEmpty(m_szReferral)) {
						if (m_oReferralDD.Items.IndexOf(m_szReferral) != -1)
							m_oReferralDD.SelectedIndex = m_oReferralDD.Items.IndexOf(m_szReferral);
					}
				}
			}
			catch (Exception e) { App.e("ZalbeZoAuthPage.PopulateReferralList", e); }
		}
        #endregion
    }
}
