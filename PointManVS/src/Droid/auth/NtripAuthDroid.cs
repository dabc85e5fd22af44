using System;

using Android.Accounts;
using Android.Content;

using PointManVS.auth;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.Droid.auth
{
    /// <summary>
    /// NTRIP profile passwords in the Android account store: accounts of ZalbeZoAuthData.ACCOUNT_TYPE
    /// named "NTRIP\" + profile, their password encrypted by ZalbeZoAuthCrypto.
    /// </summary>
    public class NtripAuthDroid : NtripAuth
    {
        public NtripAuthDroid()
        {
        }

        /// <summary>
        /// Returns the first account of the type whose name compares equal to szAccountName, or
        /// null when there is none. A null name throws.
        /// </summary>
        protected Account findAccount(AccountManager oMgr, string szAccountName)
        {
            Account[] aAccounts = oMgr.GetAccountsByType(ZalbeZoAuthData.ACCOUNT_TYPE);
            for (int i = 0; i < aAccounts.Length; i++)
            {
                if (szAccountName.CompareTo(aAccounts[i].Name) == 0)
                    return aAccounts[i];
            }
            return null;
        }

        /// <summary>
        /// Results are keyed by the full account name, with its "NTRIP\" prefix. If the store
        /// fails, the accounts read so far are returned, possibly none, and never null.
        /// </summary>
        public override ListHash<UserAccount> GetAccounts()
        {
            ListHash<UserAccount> oAccounts = new ListHash<UserAccount>();
            try
            {
                AccountManager oMgr = AccountManager.Get((Context)App.get().getContext());
                Account[] aAccounts = oMgr.GetAccountsByType(ZalbeZoAuthData.ACCOUNT_TYPE);
                for (int i = 0; i < aAccounts.Length; i++)
                {
                    // Only the NTRIP accounts; the sign-in accounts of the same type are left out.
                    if (aAccounts[i].Name.StartsWith("NTRIP\\"))
                    {
                        UserAccount oAccount = new UserAccount();
                        oAccount.m_szName = aAccounts[i].Name;
                        oAccounts.put(oAccount.m_szName, oAccount);
                    }
                }
            }
            catch (Exception e)
            {
                App.e("NtripAuthDroid.GetAccounts", e);
            }
            return oAccounts;
        }

        /// <summary>
        /// The account with its decrypted password, or null when there is none.
        /// </summary>
        public override UserAccount GetAccount(string szAccountName)
        {
            try
            {
                AccountManager oMgr = AccountManager.Get((Context)App.get().getContext());
                Account oAccount = findAccount(oMgr, szAccountName);
                if (oAccount != null)
                {
                    UserAccount oUser = new UserAccount();
                    oUser.m_szName = oAccount.Name;
                    string szPass = oMgr.GetPassword(oAccount);
                    // An account with no stored password is still returned, with a null m_szPwd. A
                    // password that does not decrypt throws, and the account then reads as
                    // missing.
                    oUser.m_szPwd = (szPass != null) ? ZalbeZoAuthCrypto.decrypt(szPass) : null;
                    return oUser;
                }
            }
            catch (Exception e)
            {
                App.e("NtripAuthDroid.GetAccount", e);
            }
            return null;
        }

        public override bool SaveAccount(UserAccount oUser)
        {
            // Adds the account or replaces its password, encrypted, as for sign-in accounts.
            return ZalbeZoAuthData.putSecAccount(oUser.m_szName, oUser.m_szPwd);
        }

        /// <summary>
        /// Returns false when there is no such account, when removal fails, or on an exception,
        /// which is logged.
        /// </summary>
        public override bool DeleteAccount(UserAccount oUser)
        {
            try
            {
                AccountManager oMgr = AccountManager.Get((Context)App.get().getContext());
                Account oAccount = findAccount(oMgr, oUser.m_szName);
                if (oAccount != null)
                    return oMgr.RemoveAccountExplicitly(oAccount);
            }
            catch (Exception e)
            {
                App.e("NtripAuthDroid.DeleteAccount", e);
            }
            return false;
        }
    }
}
