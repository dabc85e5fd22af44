/*
 * Decides whether the app holds a valid, unexpired license and keeps the outcome in m_nState,
 * m_nSubState and m_nDaysLeft for the UI to read. CheckLicense drives the work. It reads the local
 * user from shared settings and tries the license fields stored there through GetLocalLicense. It
 * asks the server through GetRemoteLicense when there is no usable local copy, when a refresh is
 * requested, or when few days remain. Both paths end in VerifyLicense, which checks an RSA SHA-256
 * signature over the device id and expiry date and computes the whole days left. Server replies
 * are written back to settings, and registered listeners are told the result on the main thread.
 */
using Android.Net;
using Android.Util;
using PointManVS.json;
using PointManVS.utils;
using PointManVS.ui;
using Javax.Net.Ssl;
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.Content;
using System.Security.Cryptography;
using System.Text;
using PointManVS.analytics;

namespace PointManVS.db
{
    public class LicenseMgr
    {
        /// <summary>
        /// User name and email are loaded from settings by readLocalUser and sent with server
        /// requests; they are not part of the signed data checked in VerifyLicense.
        /// </summary>
        private string m_szUserName = "";
        private string m_szEmail = "";
        /// <summary>
        /// The current device id and the expiry date, joined with m_szSalt, are the bytes that
        /// m_szSignature must sign for VerifyLicense to accept the license.
        /// </summary>
        private string m_szDeviceID = "";
        private string m_szExpiresDate = "";
        private string m_szSignature = "";
        /// <summary>
        /// Install id is read from stored settings, or taken from UidUtils.globalUid when still
        /// empty before a server request; it is stored but not signed.
        /// </summary>
        private string m_szInstallID = "";

        /// <summary>
        /// Only a successful VerifyLicense sets this; CheckLicense clears it before a new lookup
        /// and uses it to choose between a full lookup and a quick re-verify.
        /// </summary>
        private bool m_bHaveLicense = false;
        /// <summary>
        /// Outcome of the last check as a STATE_ constant, reset to STATE_UNKNOWN at the start of
        /// each CheckLicense.
        /// </summary>
        private int m_nState = STATE_UNKNOWN;
        /// <summary>
        /// Extra detail that accompanies STATE_OK: a new license, a new trial, or a near-expiry
        /// local license that could not be refreshed from the server.
        /// </summary>
        private int m_nSubState = SUBSTATE_NONE;
        /// <summary>
        /// Whole days to expiry from the last successful VerifyLicense, or NO_DAYS (-1) while
        /// unknown; CheckLicense resets it first.
        /// </summary>
        private long m_nDaysLeft = NO_DAYS;
        
        /// <summary>
        /// A local license with this many days or fewer left makes CheckLicense ask the server even
        /// without a refresh, and sets how early the OS reminder fires.
        /// </summary>
        private const int WARNING_DAYS = 5;
        public const int NO_DAYS = -1;

        /// <summary>
        /// Values of getState; getErrorMsg turns each failure value into a localized message.
        /// </summary>
        public const int STATE_OK = 0;
        public const int STATE_UNKNOWN = 1;
        public const int STATE_NO_LOCAL = 2;
        public const int STATE_NO_DEVICEID = 3;
        public const int STATE_DEVICEID_CHANGED = 4;
        public const int STATE_BAD_SIGNATURE = 5;
        public const int STATE_DATE_EXPIRED = 6;
        public const int STATE_NO_SERVER = 7;
        public const int STATE_BAD_SERVER_RESULT = 8;
        public const int STATE_LOCAL_EXPIRED_NO_SERVER = 9;
        public const int STATE_LOCAL_USERNAME_BLANK = 10;

        /// <summary>
        /// Values of getSubState, read by getStatusMsg and getShortStatusMsg and by the reminder
        /// title.
        /// </summary>
        public const int SUBSTATE_NONE = 0;
        public const int SUBSTATE_NEW_TRIAL = 1;
        public const int SUBSTATE_NEW = 2;
        public const int SUBSTATE_LOCAL_WARN_NO_SERVER = 3;

        /// <summary>
        /// Inserted between device id and expiry date in the verified string, so the signed bytes
        /// must contain exactly this separator.
        /// </summary>
        private const string m_szSalt = "###";

        /// <summary>
        /// A fixed culture makes the stored expiry date parse the same way whatever the device
        /// locale is.
        /// </summary>
        private static readonly CultureInfo m_oEnUS = new CultureInfo("en-US");

        const string APP_LICENSE_STORE = "License";

        /// <summary>
        /// RSA public key in .NET XML form, holding only modulus and exponent, so VerifyLicense can
        /// check signatures but cannot create them.
        /// </summary>
        const string PUB_KEY = "<RSAKeyValue><Modulus>vwbHEirryDtaaUebnK/nGF2bx2R4aqo7qk188FPKGqpdtbH/EmX/8vRAdbGGMZU0D0WjRNzfaM3qJ76mvgf7T4bjlhMaJuo3E6d1v/SpZnI1gcBRsFdvjpoATqmu6n+1EtwedPbgN/OGEk7jf0CEHJgwRB2NJsE2ERQIeDIFfF8v0DlhYAQgcvQFMXGOd8BGimAUU94jrS/pQohdJkH6XkNsxrPlEkY7PVWmCsG4qY8b0bz37Gz5fJgBCfTbT2Hwqe1DLKxlEQDCFNY4Xlr1/hEcSPlJjF+xODO8Y+WUjPtUV7X5e01lUWuBlWcFDu3J+BK7apS9uZvFw0ATx1dfJQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Implemented by code that reacts after CheckLicense; bRefresh passes on the argument
        /// CheckLicense received.
        /// </summary>
        public interface IGetLicenseStatus
        {
            void onLicenseEvent(bool bRefresh);
        };

        public int getState()
        {
            return m_nState;
        }

        public int getSubState()
        {
            return m_nSubState;
        }

        public long getDaysLeft()
        {
            return m_nDaysLeft;
        }

        /// <summary>
        /// Listeners are kept in registration order without duplicates and are read on the main
        /// thread by notifyLicenseStatusListeners.
        /// </summary>
        private List<IGetLicenseStatus> m_aFnLicenseStatusCallback = new List<IGetLicenseStatus>();

        public LicenseMgr()
        {
        }

        /// <summary>
        /// Days before expiry at which the OS reminder fires: 0 with auto-renew, otherwise
        /// WARNING_DAYS.
        /// </summary>
        public int getWarningDays()
        {
            return isAutoRenew() ? 0 : WARNING_DAYS;
        }

        /// <summary>
        /// Reads the LicenseAutoRenew flag under the settings lock; a missing flag or any exception
        /// gives false.
        /// </summary>
        public bool isAutoRenew()
        {
            try
            {
                var sharedSettings = IsolatedStorageSettings.ApplicationSettings;
                lock (sharedSettings)
                {
                    if (sharedSettings.GetBoolean("LicenseAutoRenew", false))
                    {
                        return true;
                    }
                }
            }
            catch (Exception oEx)
            {
                App.e("LicenseMgr.getWarningDays", oEx);
            }

            return false;
        }

        /// <summary>
        /// On an exception, the fields keep their previous values and the error is logged.
        /// </summary>
        protected void readLocalUser()
        {
            try
            {
                var sharedSettings = IsolatedStorageSettings.ApplicationSettings;
                lock (sharedSettings)
                {
                    m_szUserName = sharedSettings.GetString("Auth_Local_UserName", "");
                    m_szEmail = sharedSettings.GetString("Auth_Local_Email", "");
                }
            }
            catch (Exception oEx)
            {
                App.e("LicenseMgr.readLocalUser", oEx);
            }
        }


        /// <summary>
        /// Returns true when a server license was stored, when a near-expiry local license was kept
        /// after a failed server call, or when an already held license re-verifies. Example: a
        /// valid local license with 30 days left and bRefresh false returns true straight away
        /// without notifying listeners; with 3 days left, the server is asked for a newer one.
        /// </summary>
        public bool CheckLicense(bool bRefresh)
        {
            bool bChanged = false;

            

            try
            {
                // Clearing the days first means a failed check never reports the days of an
                // earlier license.
                m_nDaysLeft = NO_DAYS;

                //Reset state for retry or refresh
                m_nState = STATE_UNKNOWN;
                m_nSubState = SUBSTATE_NONE;

                readLocalUser();

                // A blank local user stops the check before any lookup; m_bHaveLicense keeps its
                // previous value in this case.
                if ((m_szUserName == null) || (m_szUserName.Length == 0))
                {
                    m_nState = STATE_LOCAL_USERNAME_BLANK;
                }
                else if ((!m_bHaveLicense) || bRefresh)
                {
                    // Cleared so only a VerifyLicense success during this lookup can set it again.
                    m_bHaveLicense = false;

                    //try local

                    var bGotLocal = GetLocalLicense();
                    // bNeedWarning uses the fixed WARNING_DAYS, not getWarningDays, so auto-renew
                    // users are also refreshed when close to expiry.
                    var bNeedWarning = bGotLocal && (m_nDaysLeft <= WARNING_DAYS);

                    if (bGotLocal && !bRefresh && !bNeedWarning)
                    {
                        return true;
                    }

                    // Captured before GetRemoteLicense overwrites m_nState, so an expired local
                    // copy can still be told apart from a missing one.
                    var bWasExpired = m_nState == STATE_DATE_EXPIRED;

                    //try remote

                    if (GetRemoteLicense())
                    {
                        // The new days left and substate are used to replace the pending OS expiry
                        // reminder.
                        SetLicenseOSNotification();
                        bChanged = true;
                    }
                    else
                    {
                        // An expired local license with no reachable server gets its own state, so
                        // the message covers both facts.
                        if (bWasExpired && (m_nState == STATE_NO_SERVER))
                        {
                            m_nState = STATE_LOCAL_EXPIRED_NO_SERVER;
                        }

                        // A still-valid local license near expiry stays usable when the server
                        // cannot be reached or replies without a license: the state returns to OK
                        // with a warning substate, and m_nDaysLeft keeps the local value.
                        if (bNeedWarning && ((m_nState == STATE_NO_SERVER) || m_nState == (STATE_BAD_SERVER_RESULT)))
                        {
                            m_nState = STATE_OK;
                            m_nSubState = SUBSTATE_LOCAL_WARN_NO_SERVER;
                            bChanged = true;
                        }
                    }
                }
                else //m_bHaveLicense && !bRefresh
                {
                    // With a license already held and no refresh, only the in-memory fields are
                    // checked again, which catches expiry since the last check without reading
                    // settings or calling the server.
                    m_bHaveLicense = false;
                    bChanged = VerifyLicense();
                }
            }
            catch (Exception oEx)
            {
                App.e("LicenseMgr.CheckLicense", oEx);
            }

            // Reached on every path except the early local return above, including failures and
            // the blank-user case.
            notifyLicenseStatusListeners(bRefresh);

            return bChanged;
        }
        
        /// <summary>
        /// STATE_OK, STATE_UNKNOWN and any unlisted value keep the fixed English fallback text.
        /// </summary>
        public String getErrorMsg(int nState)
        {
            var szMsg = "Unknown licensing error.";

            switch (nState)
            {
                case STATE_NO_LOCAL:
                    szMsg = App.r("txt_license_not_found");
                    break;
                case STATE_NO_DEVICEID:
                    szMsg = App.r("txt_license_no_id");
                    break;
                case STATE_DEVICEID_CHANGED:
                    szMsg = App.r("txt_license_id_change");
                    break;
                case STATE_BAD_SIGNATURE:
                    szMsg = App.r("txt_license_bad_sig");
                    break;
                case STATE_DATE_EXPIRED:
                    szMsg = App.r("txt_license_expired");
                    break;
                case STATE_NO_SERVER:
                    szMsg = App.r("txt_license_no_server");
                    break;
                case STATE_BAD_SERVER_RESULT:
                    szMsg = App.r("txt_license_bad_result");
                    break;
                case STATE_LOCAL_EXPIRED_NO_SERVER:
                    szMsg = App.r("txt_license_expired_no_server");
                    break;
                case STATE_LOCAL_USERNAME_BLANK:
                    szMsg = App.r("txt_revalidate_local_login");
                    break;
            }

            return szMsg;
        }

        /// <summary>
        /// Picks renew texts for a new license, the trial text for a new trial, or, only when bWarn
        /// is set, the expiry texts; for nDays 1 and 0 separate singular and zero-day resources are
        /// used. Example: SUBSTATE_NEW with nDays 12 formats txt_license_renew_x with 12; no
        /// matching case returns an empty string.
        /// </summary>
        public String getStatusMsg(int nSubState, long nDays, bool bWarn)
        {
            var szMsg = "";

            if (nSubState == SUBSTATE_NEW)
            {
                if (nDays == 1)
                {
                    szMsg = string.Format(App.r("txt_license_renew_1"), nDays);
                }
                else if (nDays == 0)
                {
                    szMsg = App.r("txt_license_renew_0");
                }
                else
                {
                    szMsg = string.Format(App.r("txt_license_renew_x"), nDays);
                }
            }
            else if (nSubState == SUBSTATE_NEW_TRIAL)
            {
                szMsg = string.Format(App.r("txt_license_trial"), nDays);
            }
            else if (bWarn)
            {
                if (nDays == 1)
                {
                    szMsg = string.Format(App.r("txt_license_expire_1"), nDays);
                }
                else if (nDays == 0)
                {
                    szMsg = App.r("txt_license_expire_0");
                }
                else
                {
                    szMsg = string.Format(App.r("txt_license_expire_x"), nDays);
                }
            }

            return szMsg;            
        }

        /// <summary>
        /// Same selection as getStatusMsg, using the _short resource variants.
        /// </summary>
        public String getShortStatusMsg(int nSubState, long nDays, bool bWarn)
        {
            var szMsg = "";

            if (nSubState == SUBSTATE_NEW)
            {
                if (nDays == 1)
                {
                    szMsg = string.Format(App.r("txt_license_renew_1_short"), nDays);
                }
                else if (nDays == 0)
                {
                    szMsg = App.r("txt_license_renew_0_short");
                }
                else
                {
                    szMsg = string.Format(App.r("txt_license_renew_x_short"), nDays);
                }
            }
            else if (nSubState == SUBSTATE_NEW_TRIAL)
            {
                szMsg = string.Format(App.r("txt_license_trial_short"), nDays);
            }
            else if (bWarn)
            {
                if (nDays == 1)
                {
                    szMsg = string.Format(App.r("txt_license_expire_1_short"), nDays);
                }
                else if (nDays == 0)
                {
                    szMsg = App.r("txt_license_expire_0_short");
                }
                else
                {
                    szMsg = string.Format(App.r("txt_license_expire_x_short"), nDays);
                }
            }

            return szMsg;
        }

        /// <summary>
        /// Sends a purchase transaction with the user and device identifiers and stores the license
        /// in the reply. It returns true when that license verifies. When verification fails, the
        /// fields are still saved and the result is true only if the failure was expiry.
        /// </summary>
        public bool MakeApplePurchase(string szTransactionRaw)
        {
            try
            {
                // Runs first so the user name, email and any stored install id are loaded into the
                // fields sent below.
                CheckLicense(false);

                m_szDeviceID = UidUtils.deviceUid();

                if ((m_szDeviceID == null) || (m_szDeviceID.CompareTo(UidUtils.ZERO_UID) == 0))
                {
                    App.e("LicenseMgr.GetRemoteLicense", "DeviceID not found");
                    m_nState = STATE_NO_DEVICEID;
                    return false;
                }

                // An install id missing from settings is replaced by a new global id before the
                // request.
                if (m_szInstallID.Length == 0)
                {
                    m_szInstallID = UidUtils.globalUid();
                }

                var szDevice = AppData.getDeviceName();
                var oJsonRes = AppData.get().MakeApplePurchase(m_szUserName, m_szEmail, m_szDeviceID, m_szInstallID, szDevice, szTransactionRaw, null);

                if (oJsonRes == null)
                {
                    m_nState = STATE_NO_SERVER;
                    return false;
                }

                // A reply without a license object is logged in full and treated as a bad server
                // result.
                var oJsonLicence = JsonUtils.getChild(oJsonRes, "license");
                if (oJsonLicence == null)
                {
                    App.e("LicenseMgr.MakeApplePurchase.Bad", oJsonRes.ToString());
                    m_nState = STATE_BAD_SERVER_RESULT;
                    return false;
                }

                var szType = JsonUtils.getString(oJsonLicence, "type");
                m_szExpiresDate = JsonUtils.getString(oJsonLicence, "expires");
                m_szSignature = JsonUtils.getString(oJsonLicence, "signature");

                var sharedSettings = IsolatedStorageSettings.ApplicationSettings;
                lock (sharedSettings)
                {
                    // VerifyLicense sets state, days left and m_bHaveLicense from the fields just
                    // received.
                    if (!VerifyLicense())
                    {
                        sharedSettings.PutString("DeviceID", m_szDeviceID);
                        sharedSettings.PutString("ExpiresDate", m_szExpiresDate);
                        sharedSettings.PutString("Signature", m_szSignature);
                        sharedSettings.PutString("InstallID", m_szInstallID);

                        sharedSettings.Commit();

                        return m_nState == (STATE_DATE_EXPIRED);
                    }
                    else
                    {
                        // The stored signature is read before it is overwritten, so SUBSTATE_NEW
                        // marks a license that differs from the saved one; a trial type then
                        // replaces it with SUBSTATE_NEW_TRIAL.
                        var szPrevSignature = sharedSettings.GetString("Signature", "");
                        if (m_szSignature.CompareTo(szPrevSignature) != 0)
                        {
                            m_nSubState = SUBSTATE_NEW;
                        }

                        if ((szType != null) && (szType.CompareTo("trial") == 0))
                        {
                            m_nSubState = SUBSTATE_NEW_TRIAL;
                        }

                        sharedSettings.PutString("DeviceID", m_szDeviceID);
                        sharedSettings.PutString("ExpiresDate", m_szExpiresDate);
                        sharedSettings.PutString("Signature", m_szSignature);
                        sharedSettings.PutString("InstallID", m_szInstallID);

                        sharedSettings.Commit();
                    }
                }
                
                return true;
            }
            catch (Exception oEx)
            {
                App.e("LicenseMgr.MakeApplePurchase", oEx);
            }

            return false;
        }

        /// <summary>
        /// Checks only that a device id exists, logs an analytics event and pushes the shop page;
        /// true means the page was shown, not that a license was bought.
        /// </summary>
        public bool RenewLicense(App oApp)
        {
            try
            {
                var szDeviceId = UidUtils.deviceUid();

                if ((szDeviceId == null) || (szDeviceId.CompareTo(UidUtils.ZERO_UID) == 0))
                {
                    App.e("LicenseMgr.RenewLicense", "DeviceID not found");
                    return false;
                }

                AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_LOCAL_LICENSE_RENEW);   
                oApp.push(new ShopPage(oApp));
                return true;
            }
            catch (Exception oEx)
            {
                App.e("LicenseMgr.RenewLicense", oEx);
            }

            return false;
        }

        /// <summary>
        /// True only when all four stored license fields are non-empty; neither the signature nor
        /// the date is checked.
        /// </summary>
        public bool hasEverHadLocalLicense()
        {
            try
            {
                var sharedSettings = IsolatedStorageSettings.ApplicationSettings;

                if (sharedSettings == null)
                {
                    return false;
                }

                lock (sharedSettings)
                {
                    var szDeviceID = sharedSettings.GetString("DeviceID", "");
                    var szExpiresDate = sharedSettings.GetString("ExpiresDate", "");
                    var szSignature = sharedSettings.GetString("Signature", "");
                    var szInstallID = sharedSettings.GetString("InstallID", "");

                    if ((szDeviceID.Length == 0) ||
                        (szExpiresDate.Length == 0) ||
                        (szSignature.Length == 0) ||
                        (szInstallID.Length == 0)
                        )
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception oEx)
            {
                App.e("LicenseMgr.hasEverHadLocalLicense", oEx);
            }

            return false;
        }

        /// <summary>
        /// Loads the stored license into the fields and accepts it only when all four values are
        /// present and the stored device id equals the current one; VerifyLicense then checks
        /// signature and date. Missing fields, a missing device id and a changed device id each set
        /// their own STATE_ value.
        /// </summary>
        private bool GetLocalLicense()
        {
            try
            {
                var sharedSettings = IsolatedStorageSettings.ApplicationSettings;

                if (sharedSettings == null)
                {
                    return false;
                }

                lock (sharedSettings)
                {
                    var szDeviceID = sharedSettings.GetString("DeviceID", "");
                    m_szExpiresDate = sharedSettings.GetString("ExpiresDate", "");
                    m_szSignature = sharedSettings.GetString("Signature", "");
                    m_szInstallID = sharedSettings.GetString("InstallID", "");

                    if (szDeviceID.Length == 0 || 
                        m_szExpiresDate.Length == 0 || 
                        m_szSignature.Length == 0 || 
                        m_szInstallID.Length == 0)
                    {
                        m_nState = STATE_NO_LOCAL;
                        return false;
                    }

                    m_szDeviceID = UidUtils.deviceUid();

                    if ((m_szDeviceID == null) || (m_szDeviceID.CompareTo(UidUtils.ZERO_UID) == 0))
                    {
                        App.e("LicenseMgr.GetLocalLicense", "DeviceID not found");
                        m_nState = STATE_NO_DEVICEID;
                        return false;
                    }

                    // Checking the stored id first gives the specific STATE_DEVICEID_CHANGED
                    // instead of the signature failure VerifyLicense would report for another
                    // device.
                    if (m_szDeviceID.CompareTo(szDeviceID) != 0)
                    {
                        m_nState = STATE_DEVICEID_CHANGED;
                        return false;
                    }
                }

                return VerifyLicense();
            }
            catch (Exception oEx)
            {
                App.e("LicenseMgr.GetLocalLicense", oEx);
            }

            return false;
        }

        /// <summary>
        /// Requests this user's license for the current device, verifies it and writes the reply to
        /// settings. It fails with STATE_NO_DEVICEID, STATE_NO_SERVER or STATE_BAD_SERVER_RESULT
        /// before verifying, or with the state VerifyLicense sets. A reply that fails verification
        /// is still saved.
        /// </summary>
        private bool GetRemoteLicense()
        {
            try
            {
                m_szDeviceID = UidUtils.deviceUid();

                if ((m_szDeviceID == null) || (m_szDeviceID.CompareTo(UidUtils.ZERO_UID) == 0))
                {
                    App.e("LicenseMgr.GetRemoteLicense", "DeviceID not found");
                    m_nState = STATE_NO_DEVICEID;
                    return false;
                }

                if (m_szInstallID.Length == 0)
                {
                    m_szInstallID = UidUtils.globalUid();
                }

                var szDevice = AppData.getDeviceName();
                // A null result is taken to mean the server could not be reached.
                var oJsonRes = AppData.get().GetLicense(m_szUserName, m_szEmail, m_szDeviceID, m_szInstallID, szDevice, null);
                
                if (oJsonRes == null)
                {
                    m_nState = STATE_NO_SERVER;
                    return false;
                }

                var oJsonLicence = JsonUtils.getChild(oJsonRes, "license");
                if (oJsonLicence == null)
                {
                    m_nState = STATE_BAD_SERVER_RESULT;
                    return false;
                }

                var szType = JsonUtils.getString(oJsonLicence, "type");
                m_szExpiresDate = JsonUtils.getString(oJsonLicence, "expires");
                m_szSignature = JsonUtils.getString(oJsonLicence, "signature");

                var sharedSettings = IsolatedStorageSettings.ApplicationSettings;
                if (sharedSettings != null)
                {
                    lock (sharedSettings)
                    {
                        if (!VerifyLicense())
                        {
                            sharedSettings.PutString("DeviceID", m_szDeviceID);
                            sharedSettings.PutString("ExpiresDate", m_szExpiresDate);
                            sharedSettings.PutString("Signature", m_szSignature);
                            sharedSettings.PutString("InstallID", m_szInstallID);

                            sharedSettings.Commit();

                            return false;
                        }
                        
                        // Compared before saving, so only a signature different from the stored
                        // one marks the license as new; a trial type overrides this.
                        var szPrevSignature = sharedSettings.GetString("Signature", "");
                        if (m_szSignature.CompareTo(szPrevSignature) != 0)
                        {
                            m_nSubState = SUBSTATE_NEW;
                        }

                        if ((szType != null) && (szType.CompareTo("trial") == 0))
                        {
                            m_nSubState = SUBSTATE_NEW_TRIAL;
                        }

                        sharedSettings.PutString("DeviceID", m_szDeviceID);
                        sharedSettings.PutString("ExpiresDate", m_szExpiresDate);
                        sharedSettings.PutString("Signature", m_szSignature);
                        sharedSettings.PutString("InstallID", m_szInstallID);
                        
                        sharedSettings.Commit();

                        return true;
                    }
                }
            }
            catch (Exception oEx)
            {
                App.e("LicenseMgr.GetRemoteLicense", oEx);
            }

            return false;
        }

        /// <summary>
        /// Verifies the RSA signature over the UTF-8 bytes of device id + m_szSalt + expiry date
        /// with SHA-256, then checks the date against the current local time. A wrong signature
        /// gives STATE_BAD_SIGNATURE and a past date STATE_DATE_EXPIRED. Signature text that is not
        /// Base64, or a date that will not parse, throws, is logged, and leaves the state
        /// unchanged.
        /// </summary>
        private bool VerifyLicense()
        {
            try
            {
                var csp = new CspParameters
                {
                    KeyContainerName = "PM_RSAKey02"
                };

                var rsa = new RSACryptoServiceProvider(csp);
                rsa.FromXmlString(PUB_KEY);
                // With persistence off, the public key imported into the named container is not
                // kept after Clear.
                rsa.PersistKeyInCsp = false;  

                var szData = (m_szDeviceID + m_szSalt + m_szExpiresDate);
                var oBytes = System.Text.Encoding.UTF8.GetBytes(szData);
                
                var sigBytes = Convert.FromBase64String(m_szSignature);

                string sigAlg = CryptoConfig.MapNameToOID("SHA256");
                bool valid = rsa.VerifyData(oBytes, sigAlg, sigBytes);

                rsa.Clear();

                if (!valid)
                {
                    m_nState = STATE_BAD_SIGNATURE;
                    return false;
                }

                var nSecNow = StrUtils.ToUnixTimestamp(System.DateTime.Now);                
                var nSecExpires = StrUtils.ToUnixTimestamp(DateTime.Parse(m_szExpiresDate, m_oEnUS)) - nSecNow;

                if (nSecExpires < 0)
                {
                    m_nState = STATE_DATE_EXPIRED;
                    return false;
                }

                // Integer division truncates to whole days. Example: expiry 2.5 days ahead is
                // 216000 seconds, and 216000 / 3600 / 24 = 2. An expiry later today counts as 0
                // days, not expired.
                m_nDaysLeft = nSecExpires / 3600 / 24;

                m_nState = STATE_OK;
                m_bHaveLicense = true;

                return true;
            }
            catch (Exception oEx)
            {
                App.e("LicenseMgr.VerifyLicense", oEx);
            }

            return false;
        }

        /// <summary>
        /// Always cancels the pending license reminder first, then schedules a new one unless
        /// auto-renew is on or the warning point has passed.
        /// </summary>
        public void SetLicenseOSNotification()
        {
            try
            {
                var mainApp = App.get();

                var osNotifyMgr = mainApp.getOSNotificationMgr();
                var appSettings = mainApp.getAppSettings();

                osNotifyMgr.CancelNotification(OSNotificationTags.LICENSE_NOTIFICATION_TAG);

                var nWarningDays = getWarningDays();

                if (isAutoRenew())
                {
                    return;
                }

                // Example: 12 days left with 5 warning days gives 7, scheduled 7 * 24 * 3600 =
                // 604800 seconds ahead. With 5 or fewer days left, or NO_DAYS, nothing is
                // scheduled.
                var nDaysUntilExpire = getDaysLeft() - nWarningDays;

                if (nDaysUntilExpire <= 0)
                {
                    return;
                }

                long nSecs = nDaysUntilExpire * 24 * 3600;

                // Test mode uses the day count directly as seconds, and marketing mode fires after
                // one second.
                if (appSettings.m_nAppMode == AppMode.APP_MODE_TEST)
                {
                    nSecs = nDaysUntilExpire;
                }
                else if (appSettings.m_nAppMode == AppMode.APP_MODE_MARKETING)
                {
                    nSecs = 1;
                }

                // The title depends on whether the latest license was marked as a trial.
                var szType = (m_nSubState == SUBSTATE_NEW_TRIAL) ? App.r("txt_trial_license_expiring") : App.r("txt_plus_license_expiring");
                var szMessage = App.r("txt_license_expiring_msg");

                var szIdType = OSNotificationTags.LICENSE_NOTIFICATION_TAG;

                osNotifyMgr.ScheduleNotification(nSecs, szIdType, szType, szMessage);
            }
            catch (Exception oEx)
            {
                App.e("App.SetLicenseNotification", oEx);
            }
        }

        public void CancelLicenseOSNotification()
        {
            try
            {
                var mainApp = App.get();
                var osNotifyMgr = mainApp.getOSNotificationMgr();

                osNotifyMgr.CancelNotification(OSNotificationTags.LICENSE_NOTIFICATION_TAG);
            }
            catch (Exception oEx)
            {
                App.e("LixenseMgr.CancelLicenseNotification", oEx);
            }
        }

        /// <summary>
        /// A listener already in the list is not added again, so it is called once per
        /// notification.
        /// </summary>
        public bool AddLicenseListener(IGetLicenseStatus oCallbackFn)
        {
            try
            {
                if (!m_aFnLicenseStatusCallback.Contains(oCallbackFn))
                {
                    m_aFnLicenseStatusCallback.Add(oCallbackFn);
                }
            }
            catch (Exception ex)
            {
                App.e("LicenseMgr.AddLicenseListener", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removing a listener that was never added changes nothing and still returns true.
        /// </summary>
        public bool RemoveLicenseListener(IGetLicenseStatus oCallbackFn)
        {
            try
            {
                m_aFnLicenseStatusCallback.Remove(oCallbackFn);
            }
            catch (Exception ex)
            {
                App.e("LicenseMgr.RemoveLicenseListener", ex);
                return false;
            }

            return true;
        }

        public void ClearLicenseStatusListeners()
        {
            try
            {
                m_aFnLicenseStatusCallback.Clear();
            }
            catch (Exception ex)
            {
                App.e("LicenseMgr.ClearLicenseStatusListeners", ex);
            }
        }

        /// <summary>
        /// Callbacks run later on the main thread, and the list is read when the queued action
        /// runs. An exception from one listener ends the loop for the listeners after it.
        /// </summary>
        private void notifyLicenseStatusListeners(bool bRefresh)
        {
            try
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        for (int i = 0; i < m_aFnLicenseStatusCallback.Count; i++)
                        {
                            var status = m_aFnLicenseStatusCallback[i];
                            status?.onLicenseEvent(bRefresh);
                        }
                    }
                    catch (Exception ex)
                    {
                        App.e("LicenseMgr.notifyLicenseStatusListeners.notifyOnMainThread", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                App.e("LicenseMgr.notifyLicenseStatusListeners", ex);
            }
        }
    }
}
