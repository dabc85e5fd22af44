/*
 * Confirmation-code screen for creating a local account, shown after the user has entered their
 * details. The constructor loads those details from the registration file, and BuildLayout then
 * builds the form. Pressing Confirm checks the code through ZalbeZoAuthData and then chains two
 * async callbacks: OnVerifyEmailConfirmationComplete starts local registration, and
 * OnLocalRegistrationComplete saves the registration file again with emailconfirmed set. A
 * synthetic "Local" session then goes to OnAuthComplete, which stores the account in secure
 * storage and in app settings, logs an analytics event and pops back to a LoginPage. The Confirm
 * button is disabled while each request is in flight and is re-enabled by each callback.
 */
using System;
using Android.Telephony;
using HtmlAgilityPack;
using PointManVS.db;
using PointManVS.json;
using PointManVS.ui;
using PointManVS.utils;
using Xamarin.Forms;
using System.IO;
using PointManVS.analytics;
using PointManVS.Droid;

namespace PointManVS.auth
{
    class ConfirmAccountPage : BasePage
    {
        protected EntryEx m_oConfirmationTxt;

        protected Button m_oConfirmBtn;

        protected ProgressDlg m_oProgDlg;

        protected ScrollView m_oSoftKeyboard;

        protected App m_oApp;

        protected ConfirmAccountPageArgs m_oArgs;

        /// <summary>
        /// Holds the parsed registration file. The m_sz fields below are copied from it once in the
        /// constructor, and every later step reads those fields rather than the JSON.
        /// </summary>
        protected JSONObject m_oRegistrationJSON;

        protected string m_szUsername;
        protected string m_szEmail;
        protected string m_szFirstName;
        protected string m_szLastName;
        protected string m_szPhone;
        protected string m_szCompany;
        protected string m_szReferral;

        /// <summary>
        /// Keys in IsolatedStorageSettings that OnAuthComplete writes once a local account has been
        /// added.
        /// </summary>
        public const string AUTH_LAST_SERVER = "Auth_LastServer";
        public const string AUTH_LOCAL_USER = "Auth_Local_UserName";
        public const string AUTH_LOCAL_EMAIL = "Auth_Local_Email";

        public ConfirmAccountPage(App oApp, ConfirmAccountPageArgs oArgs)
        {
			try
			{
				m_oApp = oApp;
				m_oArgs = oArgs;

				m_oProgDlg = new ProgressDlg();

				// If the registration file is missing or cannot be parsed, the result is null and
				// the detail fields stay null. Confirm then does nothing, because it needs
				// m_szEmail.
				m_oRegistrationJSON = JsonUtils.ParseFile(AppData.getRegistrationFile());
				if (m_oRegistrationJSON != null)
				{
					m_szUsername = JsonUtils.getString(m_oRegistrationJSON, "username");
					m_szFirstName = JsonUtils.getString(m_oRegistrationJSON, "firstname");
					m_szLastName = JsonUtils.getString(m_oRegistrationJSON, "lastname");
					m_szEmail = JsonUtils.getString(m_oRegistrationJSON, "email");
					m_szPhone = JsonUtils.getString(m_oRegistrationJSON, "phone");
					m_szCompany = JsonUtils.getString(m_oRegistrationJSON, "company");
					m_szReferral = JsonUtils.getString(m_oRegistrationJSON, "referral");
				}

                RelativeLayout oLayout = BuildLayout();
                this.Content = oLayout;
            }
			catch (Exception e)
			{
				App.e("ConfirmAccountPage.ConfirmAccountPage", e);
			}
		}

		/// <summary>
		/// Returns the page root, or null if building fails. On iOS the form sits inside a
		/// ScrollView, which OnResize pads for the screen insets.
		/// </summary>
		public RelativeLayout BuildLayout()
		{
			try
			{
				// Background
				var oBackground = new Image
				{
					Source = ImageSource.FromStream(() => { return App.getAssetStream("login_bg_pinstripe.png"); }),
					Aspect = Aspect.AspectFill,
					WidthRequest = 320,
					HeightRequest = 1,
				};

				var oConfirmationTitle = new Label
				{
					Text = App.r("txt_confirmation_code"),
					TextColor = Color.FromRgb(255, 255, 255),
					HorizontalTextAlignment = TextAlignment.Center,
					FontSize = 25,
					FontAttributes = FontAttributes.Bold,
					HeightRequest = 45,
					WidthRequest = 300,
				};

				// The email address is shown only when page arguments were passed in. Without them
				// the sentence ends with no address.
				string szConErrorText = "Please enter the confirmation code sent to " + (m_oArgs == null ? "" : m_szEmail);
				var oConErrorLbl = new Label
				{
					Text = szConErrorText,
					TextColor = Color.FromRgb(255, 255, 255),
					FontSize = 18,
					HorizontalTextAlignment = TextAlignment.Center,
					HeightRequest = 65,
					WidthRequest = 300
				};

				// MaxLength of 6 limits input to a six-character code. The keyboard flag asks the
				// platform to capitalise the characters as they are typed.
				m_oConfirmationTxt = new EntryEx
				{
					Placeholder = App.r("txt_confirmation_code"),
					PlaceholderColor = Color.FromRgba(0, 0, 0, 100),
					BackgroundColor = Color.Transparent,
					TextColor = Color.FromRgb(0, 0, 0),
					HeightRequest = 50,
					WidthRequest = 285,
					FontSize = 18,
					Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeCharacter),
					ImageRC = "textfield.png",
					ImagePressedRC = "textfield.png",
					MaxLength = 6
				};

				m_oConfirmBtn = new ButtonEx
				{
					Text = App.r("txt_confirm"),
					TextColor = Color.FromRgb(255, 255, 255),
					BackgroundColor = Color.Transparent,
					BorderColor = Color.FromRgb(219, 152, 32),
					CornerRadius = 8,
					BorderWidth = 1,
					FontSize = 20,
					WidthRequest = 285,
					HeightRequest = 50
				};
				m_oConfirmBtn.Clicked += OnConfirmButtonClicked;

				var oResendLabel = new Label
				{
					Text = App.r("txt_resend_code"),
					HorizontalTextAlignment = TextAlignment.Center,
					TextColor = Color.FromRgb(255, 255, 255),
					FontSize = 17,
					WidthRequest = 300,
					HeightRequest = 45
				};

				var oResendSignupTapRecognizer = new TapGestureRecognizer();
				oResendSignupTapRecognizer.Tapped += (s, e) =>
				{
					OnResendLabelClicked(s, e);
				};
				oResendLabel.GestureRecognizers.Add(oResendSignupTapRecognizer);

				var oUserDetailStackLayout = new StackLayout
				{
					Children = { oConfirmationTitle, oConErrorLbl, m_oConfirmationTxt, m_oConfirmBtn, oResendLabel },
					Spacing = 10,
					Orientation = StackOrientation.Vertical
				};

				oUserDetailStackLayout.ForceLayout();

				var oBackBtn = new ButtonEx
				{
					BackgroundColor = Color.Transparent,
					Text = " ",
					HeightRequest = 40,
					WidthRequest = 40,
					ImageRC = "btn_back_yellow.png",
					ImagePressedRC = "btn_back_yellow_pressed.png",
				};
				oBackBtn.Clicked += OnBackClicked;

				// Background image
				bool bIsTablet = m_oApp.isLargeScreen();
				// Tablets get the larger logo, 410x518, and phones get 270x341. The constraints
				// below anchor it to the bottom-right corner by subtracting these sizes from the
				// parent size.
				double dBackgroundLogoWidth = bIsTablet ? 410 : 270;
				double dBackgroundLogoHeight = bIsTablet ? 518 : 341;
				var oBackgroundLogo = new Image
				{
					Source = ImageSource.FromStream(() => { return App.getAssetStream("pm_logo_translucent_xlarge.png"); }),
					WidthRequest = dBackgroundLogoWidth,
					HeightRequest = dBackgroundLogoHeight,
					Aspect = Aspect.AspectFit
				};

				RelativeLayoutEx oLayout = new RelativeLayoutEx
				{
					BackgroundImageRC = "login_bg.png"
				};
				oLayout.Children.Add(oBackground, Constraint.Constant(0), Constraint.Constant(0),
					Constraint.RelativeToParent((oParent) => { return oParent.Width; }), Constraint.Constant(1));
				oLayout.Children.Add(oBackgroundLogo,
					Constraint.RelativeToParent((oParent) => { return oParent.Width - dBackgroundLogoWidth; }),
					Constraint.RelativeToParent((oParent) => { return oParent.Height - dBackgroundLogoHeight; }),
					Constraint.Constant(dBackgroundLogoWidth), Constraint.Constant(dBackgroundLogoHeight));
				// Centres the form roughly: width/2 - 142 is about half of the 285-wide controls,
				// and the top sits 255 above the vertical midpoint. For example, a 400x800 parent
				// gives x = 58 and y = 145.
				oLayout.Children.Add(oUserDetailStackLayout,
					Constraint.RelativeToParent((oParent) => { return oParent.Width / 2 - 142; }),
					Constraint.RelativeToParent((oParent) => { return oParent.Height / 2 - 105 - 150; }));
				oLayout.Children.Add(oBackBtn, Constraint.Constant(0), Constraint.Constant(2));

				RelativeLayout oPageLayout = new RelativeLayout();
				// Only iOS wraps the layout in a ScrollView, so m_oSoftKeyboard stays null on
				// other platforms. OnResize relies on that null check.
				if (App.isIOS() == false)
				{
					oPageLayout.Children.Add(oLayout, Constraint.Constant(0), Constraint.Constant(0),
						Constraint.RelativeToParent((oParent) => { return oParent.Width; }),
						Constraint.RelativeToParent((oParent) => { return oParent.Height; }));
				}
				else
				{
					m_oSoftKeyboard = new ScrollView();
					m_oSoftKeyboard.Content = oLayout;
					oPageLayout.Children.Add(m_oSoftKeyboard, Constraint.Constant(0), Constraint.Constant(0),
						Constraint.RelativeToParent((oParent) => { return oParent.Width; }),
						Constraint.RelativeToParent((oParent) => { return oParent.Height; }));
				}
				oPageLayout.BackgroundColor = Color.Black;

				return oPageLayout;

			}
			catch (Exception e)
			{
				App.e("ConfirmAccountPage.BuildLayout", e);
			}
			return null;
		}

		public override void OnResume(BasePageResult oPrevPageResult = null)
		{
            try
            {
                OnResize();

                App.get().setOpen(true);
            }
            catch (Exception e)
            {
                App.e("ConfirmAccountPage.OnResume", e);
            }
		}

		public override void OnPause()
		{
		}

		public override void OnDestroy()
		{

		}

		protected override void OnResize()
		{
			try
			{
				// Returns early until the page has a real size. This skips the first calls, which
				// can come before layout, for example from OnResume.
				if (m_dWidth == 0 ||
					m_dHeight == 0)
				{
					return;
				}

				base.OnResize();

				float fStatusPadding = GetStatusPadding();
				float fLeftPadding = GetLeftPadding();
				float fRightPadding = GetRightPadding();
				float fFooterPadding = GetFooterPadding();

				// The status bar inset goes on the page itself, while the side and footer insets
				// go only on the iOS ScrollView.
				Padding = new Thickness(0, fStatusPadding, 0, 0);

				if (m_oSoftKeyboard != null)
				{
					m_oSoftKeyboard.Padding = new Thickness(fLeftPadding, 0, fRightPadding, fFooterPadding);
				}
			}
			catch (Exception e)
			{
				App.e("ConfirmAccountPage.OnResize", e);
			}
		}


		public void OnConfirmButtonClicked(object oSender, EventArgs oEvent)
		{
			try
			{
                string szConfirmationCode = m_oConfirmationTxt.Text;
                // If the email or the code is empty, nothing happens and no message is shown.
                if (string.IsNullOrEmpty(m_szEmail) == false &&
					string.IsNullOrEmpty(szConfirmationCode) == false) 
				{
					m_oProgDlg.Show(App.r("txt_confirming_email"));

					// Disabling the button stops a second verification request while the first is
					// pending. Each completion callback turns it back on.
					m_oConfirmBtn.IsEnabled = false;
					ZalbeZoAuthData.runVerifyEmailConfirmation(m_szEmail, szConfirmationCode, OnVerifyEmailConfirmationComplete);
				}
			}
			catch (Exception e)
			{
				App.e("ConfirmAccountPage.OnVerifyButtonClicked", e);
			}
		}

		public void OnResendLabelClicked(object oSender, EventArgs oEvent)
		{
			try
			{
				AppDlg oDlg = new AppDlg("Resend Confirmation Email", "Would you like to send another confirmation email to " + m_szEmail + "?");
				// Resend is placed on the negative button and Edit Email on the positive one. Edit
				// Email pops this page so the user can go back to the previous one and change the
				// address.
				oDlg.SetNegativeBtn("Resend", (s, e) =>
				{
					try
					{
						m_oProgDlg.Show(App.r("txt_sending_confirmation"));

						// Disabled here for the same reason as in OnConfirmButtonClicked.
						// OnResendEmailConfirmationComplete re-enables it.
						m_oConfirmBtn.IsEnabled = false;
						ZalbeZoAuthData.runSendEmailConfirmation(m_szEmail, OnResendEmailConfirmationComplete);
					}
					catch (Exception f)
					{
						App.e("ConfirmAccountPage.ResendDlg.ResendClicked", f);
					}
				});

				oDlg.SetPositiveBtn("Edit Email", (s, e) =>
				{
					try
					{
						m_oApp.pop();
					}
					catch (Exception f)
					{
						App.e("ConfirmAccountPage.ResendDlg.EditClicked", f);
					}
				});

				oDlg.Show();
			}
			catch (Exception e)
			{
				App.e("ConfirmAccountPage.OnResendLabelClicked", e);
			}
		}

		public void OnBackClicked(object oSender, EventArgs oEvent)
		{
			try
			{
				m_oApp.pop();
			}
			catch (Exception e)
			{
				App.e("ConfirmAccountPage.OnBackClicked", e);
			}
		}


		public void OnVerifyEmailConfirmationComplete(JSONObject oReturn, bool bNetworkError)
		{
			try
			{
				if (m_oProgDlg != null)
				{
					m_oProgDlg.Hide();
				}

				m_oConfirmBtn.IsEnabled = true;
				// A null reply means the request failed. bNetworkError decides whether the user is
				// told the server could not be reached or that confirmation failed.
				if (oReturn == null)
				{
					if (bNetworkError)
					{
						Toast.Show(App.r("txt_auth_no_server"));
					}
					else
					{
						Toast.Show(App.r("txt_email_confirmation_failed"));
					}
					return;
				}

				if (oReturn.GetBoolean("ok") == true)
				{
					// Shows the progress dialog again and disables the button again, because a
					// second request, local registration, now starts before the user can act.
					m_oProgDlg.Show(App.r("txt_completing_registration"));

					m_oConfirmBtn.IsEnabled = false;

					// Company and referral are optional; the other five must all be present,
					// otherwise registration fails, the progress dialog is hidden and the button enabled.
					if (string.IsNullOrEmpty(m_szUsername) == false &&
						string.IsNullOrEmpty(m_szFirstName) == false &&
						string.IsNullOrEmpty(m_szLastName) == false &&
						string.IsNullOrEmpty(m_szEmail) == false &&
						string.IsNullOrEmpty(m_szPhone) == false) 
					{
						ZalbeZoAuthData.runLocalRegistration(m_szUsername, m_szFirstName, m_szLastName,
							m_szEmail, m_szPhone, m_szCompany, m_szReferral, OnLocalRegistrationComplete);
					}
					else
					{
						m_oProgDlg.Hide();
						m_oConfirmBtn.IsEnabled = true;
						Toast.Show(App.r("txt_user_reg_failed"));
					}
				}
				else
				{
					// The reply was readable but "ok" was false, so the code is treated as wrong
					// and the user may try again.
					Toast.Show(App.r("txt_invalid_confirmation_code"));
				}
			}
			catch (Exception e)
			{
				App.e("ConfirmAccountPage.OnVerifyEmailConfirmationComplete", e);
			}
		}

		/// <summary>
		/// Only reports the outcome of a resend. The button was already re-enabled above, whatever
		/// the result.
		/// </summary>
		public void OnResendEmailConfirmationComplete(JSONObject oReturn, bool bNetworkError)
		{
			try
			{			
				if (m_oProgDlg != null)
				{
					m_oProgDlg.Hide();
				}

				m_oConfirmBtn.IsEnabled = true;
				if (oReturn == null)
				{
					if (bNetworkError)
					{
						Toast.Show(App.r("txt_auth_no_server"));
					}
					else
					{
						Toast.Show(App.r("txt_confirmation_failed_to_send"));
					}
					return;
				}

				if (oReturn.GetBoolean("ok") == true)
				{
					Toast.Show(App.r("txt_confirmation_sent"));
				}
				else
				{
					Toast.Show(App.r("txt_confirmation_failed_to_send"));
				}
			}
			catch (Exception e)
			{
				App.e("ConfirmAccountPage.OnResendEmailConfirmationComplete", e);
			}
		}

		/// <summary>
		/// On success this is the end of the chain. The registration file is rewritten as
		/// confirmed, and a session object holding only sessionId "Local" stands in for a server
		/// session when calling OnAuthComplete.
		/// </summary>
		public void OnLocalRegistrationComplete(JSONObject oReturn, bool bNetworkError)
		{
			try
			{
				if (m_oProgDlg != null)
				{
					m_oProgDlg.Hide();
				}

				m_oConfirmBtn.IsEnabled = true;
				if (oReturn == null)
				{
					if (bNetworkError)
					{
						Toast.Show(App.r("txt_no_auth_server"));
					}
					else
					{
						Toast.Show(App.r("txt_user_reg_failed"));
					}
				}
				else if (oReturn.GetBoolean("ok") == true)
				{
					saveRegistrationJSON();

					JSONObject oSession = new JSONObject();
					oSession.Put("sessionId", "Local");
					OnAuthComplete(oSession);
				}
				else
				{
					Toast.Show(App.r("txt_user_reg_failed"));
				}
			}
			catch (Exception e)
			{
				App.e("ConfirmAccountPage.OnLocalRegistrationComplete", e);
			}
		}

		/// <summary>
		/// Null fields are written as "", so all seven detail keys and "emailconfirmed" are always
		/// present. This overwrites the same file the constructor read.
		/// </summary>
		public void saveRegistrationJSON()
		{
			try
			{
				JSONObject oSettings = new JSONObject();
				oSettings.Put("username", m_szUsername == null ? "" : m_szUsername);
				oSettings.Put("firstname", m_szFirstName == null ? "" : m_szFirstName);
				oSettings.Put("lastname", m_szLastName == null ? "" : m_szLastName);
				oSettings.Put("email", m_szEmail == null ? "" : m_szEmail);
				oSettings.Put("phone", m_szPhone == null ? "" : m_szPhone);
				oSettings.Put("company", m_szCompany == null ? "" : m_szCompany);
				oSettings.Put("referral", m_szReferral == null ? "" : m_szReferral);
				oSettings.Put("emailconfirmed", "true");

				JsonUtils.WriteToFile(oSettings, AppData.getRegistrationFile());
			}
			catch (Exception e)
			{
				App.e("ConfirmAccountPage.saveRegistrationJSON", e);
			}
		}

		/// <summary>
		/// Needs a non-null sessionId. If the reply is null, nothing happens beyond re-enabling the
		/// button.
		/// </summary>
		public void OnAuthComplete(JSONObject oReturn)
		{
			try
			{
				m_oConfirmBtn.IsEnabled = true;
				if (oReturn != null)
				{
					string szSessionId = oReturn.OptString("sessionId", null);
					if (szSessionId == null) {
						Toast.Show(App.r("txt_auth_fail"));
						App.e("ConfirmAccountPage.onAuthComplete", "No session id");
						return;
					}

                    // Store username in secure storage
                    string szAccount = "Local" + @"\" + m_szUsername;
					// Settings and the analytics event are written only if the account was stored
					// in secure storage. Otherwise the user sees a save-failure toast and stays on
					// this page.
					if (ZalbeZoAuthData.putSecAccount(szAccount, "") == true)
					{
						IsolatedStorageSettings oSettings = IsolatedStorageSettings.ApplicationSettings;
						// The shared settings object is locked while the five entries are written
						// and committed together.
						lock (oSettings)
						{
							oSettings?.PutString(AUTH_LAST_SERVER, "Local");
							oSettings?.PutString("Login_Last", szAccount);

							string[] aParts = szAccount.Split('\\');
							string szIdentityTenant = aParts[0];
							string szUserName = aParts[1];

							oSettings?.PutString(AUTH_LOCAL_USER, szUserName);
							oSettings?.PutString(AUTH_LOCAL_EMAIL, m_szEmail);
							oSettings?.Commit();
						}

						AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_ADD_LOCAL_ACCOUNT);

						// Go back to login page
						var aPrevPages = m_oArgs == null ? null : m_oArgs.m_aPrevPages;
						m_oApp.pop(new ZalbeZoAuthPageResult(BasePageResult.PageResult.OK, szAccount), aPrevPages,
							new LoginPage(m_oApp),
							true, false);
					}
					else
					{
						Toast.Show(App.r("txt_account_save_fail"));
					}
				}
			}
			catch (Exception e)
			{
				App.e("ConfirmAccountPage.onAuthComplete", e);
			}
		}
	}
}
