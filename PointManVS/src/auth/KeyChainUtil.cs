using System;

using PointManVS.utils;
using PointManVS.model;

namespace PointManVS.auth
{
    /// <summary>
    /// Base type for stored account access. Every virtual here is a no-op default: no accounts
    /// listed, none found, saves and deletes report false.
    /// </summary>
    public class NtripAuth
    {
        static NtripAuth g_oMgr;

        /// <summary>
        /// Lazily creates the single Droid manager on first call. The null check is unguarded, so
        /// concurrent first calls can each construct one.
        /// </summary>
        public static NtripAuth get()
        {
            if (g_oMgr == null)
            {
                //keychain mgr for droid
                g_oMgr = new Droid.auth.NtripAuthDroid();
            }
            return g_oMgr;
        }

        //get all accounts for me
        public virtual ListHash<UserAccount> GetAccounts()
        {
            return new ListHash<UserAccount>();
        }

        //get account name to be used on system level
        public virtual string GetAccountName(DiffProfile oProfile)
        {
            // Stays null if building the name throws, so callers must handle a null name.
            string szAccountName = null;
            try
            {
                // System name is "NTRIP\" plus the profile name, e.g. profile "Base1" gives
                // "NTRIP\Base1".
                szAccountName = "NTRIP\\" + oProfile.m_szName;
            }
            catch (Exception e)
            {
                App.e("KeyChainUtil.GetAccountName", e);
            }
            return szAccountName;
        }

        //get account using account name used on system
        public virtual UserAccount GetAccount(string szAccountName)
        {
            // Default finds nothing for any name.
            return null;
        }

        //Save account to the system
        public virtual bool SaveAccount(UserAccount oUser)
        {
            return false;
        }

        public virtual bool DeleteAccount(UserAccount oUser)
        {
            return false;
        }

        public NtripAuth()
        {
        }

    }

    //Define args type to send data to authentiation page
    /* Parameter definition used by the login screen to communicate with the setting screen.
   */
    public class ZalbeZoAuthPageArgs
    {
        // The Activity context that this login screen will run in
        public object m_oActivity;

        //True if the setting screen is requesting a new account
        public bool m_bRequestNewAccount;

        // Disallow the user from changing the username of the account
        public bool m_bConfirmCredentials;

        public bool m_bIsLocalAccount;

        public bool m_bIsLocalRegistration;
        public string m_szUsername;

        // Username of the account to authenticate
        public string m_szPreUsername;
        public string m_szPreEmail;

        //Page from which this page has our previous page
        public BasePage m_oPrevPage;

    }
}
