using System;

using Android.Accounts;
using Android.Content;
using Android.OS;

using PointManVS.auth;
using PointManVS.json;

namespace PointManVS.Droid.auth
{
    /// <summary>
    /// Account authenticator for ZalbeZoAuthData.ACCOUNT_TYPE ("server\user" accounts whose
    /// password ZalbeZoAuthCrypto encrypted). AccountManager.GetAuthToken reaches GetAuthToken,
    /// which signs in as the auth pages do and answers with the session id as "authtoken";
    /// "errorCode" "404" means the server could not be reached.
    /// </summary>
    public class ZalbeZoAuthenticator : AbstractAccountAuthenticator
    {
        protected Context m_oContext;

        public ZalbeZoAuthenticator(Context oContext) : base(oContext)
        {
            m_oContext = oContext;
        }

        public override Bundle GetAuthToken(AccountAuthenticatorResponse oResponse, Account oAccount, string szAuthTokenType, Bundle oOptions)
        {
            Bundle oResult = new Bundle();
            oResult.PutString(ZalbeZoAuthActivity.EXTRA_ACCOUNT_NAME, oAccount.Name);
            oResult.PutString(ZalbeZoAuthActivity.EXTRA_ACCOUNT_TYPE, ZalbeZoAuthData.ACCOUNT_TYPE);
            try
            {
                string szServer = ZalbeZoAuthData.getServerName(oAccount.Name);
                string szUser = ZalbeZoAuthData.getUserName(oAccount.Name);
                // Local accounts never sign in to a server; their session is "local", as on the
                // auth page.
                if (ZalbeZoAuthData.isLocalServer(szServer))
                {
                    oResult.PutString("authtoken", "local");
                    return oResult;
                }
                // Without a stored password the account cannot sign in, as with a wrong one.
                string szStored = AccountManager.Get(m_oContext).GetPassword(oAccount);
                JSONObject oReturn = null;
                if (szStored != null)
                    oReturn = ZalbeZoAuthData.Authenticate(ZalbeZoAuthData.getAuthenticate(szServer, szUser, ZalbeZoAuthCrypto.decrypt(szStored)));
                string szSessionId = (oReturn != null) ? oReturn.OptString("sessionId", null) : null;
                if (szSessionId == null)
                {
                    // Rejected user name or password (the account store's bad-authentication code).
                    oResult.PutString("errorCode", "9");
                    oResult.PutString("errorMessage", "Invalid user name or password");
                    return oResult;
                }
                oResult.PutString("authtoken", szSessionId);
            }
            catch (Exception e)
            {
                App.e("ZalbeZoAuthenticator.GetAuthToken", e);
                oResult.PutString("errorCode", "404");
                oResult.PutString("errorMessage", e.Message);
            }
            return oResult;
        }

        /// <summary>
        /// A new account is signed in on ZalbeZoAuthActivity.
        /// </summary>
        public override Bundle AddAccount(AccountAuthenticatorResponse oResponse, string szAccountType, string szAuthTokenType, string[] aRequiredFeatures, Bundle oOptions)
        {
            Bundle oResult = new Bundle();
            oResult.PutParcelable("intent", new Intent(m_oContext, typeof(ZalbeZoAuthActivity)));
            return oResult;
        }

        public override Bundle ConfirmCredentials(AccountAuthenticatorResponse oResponse, Account oAccount, Bundle oOptions)
        {
            return null;
        }

        public override Bundle EditProperties(AccountAuthenticatorResponse oResponse, string szAccountType)
        {
            throw new Java.Lang.UnsupportedOperationException("EditProperties");
        }

        public override string GetAuthTokenLabel(string szAuthTokenType)
        {
            return szAuthTokenType;
        }

        public override Bundle HasFeatures(AccountAuthenticatorResponse oResponse, Account oAccount, string[] aFeatures)
        {
            return null;
        }

        public override Bundle UpdateCredentials(AccountAuthenticatorResponse oResponse, Account oAccount, string szAuthTokenType, Bundle oOptions)
        {
            return null;
        }
    }
}
