using System;

using Android.App;
using Android.Content;
using Android.OS;

using PointManVS.auth;

namespace PointManVS.Droid.auth
{
    /// <summary>
    /// The account store's sign-in screen for ZalbeZoAuthData.ACCOUNT_TYPE: the authenticator
    /// starts it to add a server account. It shows ZalbeZoAuthPage in the app, and the page calls
    /// OnResult when the user signed in (the account is then stored) or went back.
    /// </summary>
    [Activity(Label = "PointMan")]
    public class ZalbeZoAuthActivity : Activity
    {
        /// <summary>
        /// Intent extras, as the Android account store names them.
        /// </summary>
        public const string EXTRA_ACCOUNT_NAME = "authAccount";
        public const string EXTRA_ACCOUNT_TYPE = "accountType";

        protected override void OnCreate(Bundle oBundle)
        {
            base.OnCreate(oBundle);
            try
            {
                ZalbeZoAuthPageArgs oArgs = new ZalbeZoAuthPageArgs();
                oArgs.m_oActivity = this;
                oArgs.m_bRequestNewAccount = true;
                oArgs.m_bIsLocalAccount = false;
                App.get().push(new ZalbeZoAuthPage(App.get(), oArgs));
            }
            catch (Exception e)
            {
                App.e("ZalbeZoAuthActivity.OnCreate", e);
                SetResult(Result.Canceled);
                Finish();
            }
        }

        /// <summary>
        /// Called by ZalbeZoAuthPage. bOK: the account oArgs.m_szUsername ("server\user") was
        /// signed in and stored. The page is closed and the result handed to the caller.
        /// </summary>
        public void OnResult(bool bOK, ZalbeZoAuthPageArgs oArgs)
        {
            try
            {
                App.get().pop();
                if (bOK)
                {
                    Intent oData = new Intent();
                    oData.PutExtra(EXTRA_ACCOUNT_NAME, oArgs.m_szUsername);
                    oData.PutExtra(EXTRA_ACCOUNT_TYPE, ZalbeZoAuthData.ACCOUNT_TYPE);
                    SetResult(Result.Ok, oData);
                }
                else
                {
                    SetResult(Result.Canceled);
                }
            }
            catch (Exception e)
            {
                App.e("ZalbeZoAuthActivity.OnResult", e);
            }
            Finish();
        }
    }
}
