/*
 * Handles sign-in, service endpoint setup and opening a map's local databases. A login either gets
 * a token for an Android device account through a background task, or checks a server, user and
 * password. It then saves or reads the principal and services JSON for that server and user,
 * rebuilds the static service URLs from it, and fetches the map list. The stored callback gets
 * success and network-error flags and is then cleared, so it fires at most once per login. When a
 * token expires, OnRefreshToken reruns the account login, blocks on a shared semaphore and returns
 * the reply from resending the failed request. OpenMap and CloseMap open or close the per-map
 * databases and tell registered listeners on the main thread.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;

using Android.OS;
using Android.Content;
using Android.Accounts;

using PointManVS.utils;
using PointManVS.model;
using PointManVS.json;
using PointManVS.auth;

namespace PointManVS.db
{
    public class AppDataLogin : AppDataCore
    {
        /// <summary>
        /// Base server URL set by setApiUrl. onGetServicesComplete copies it into every service URL
        /// below as the default, so setApiUrl has to run before a login applies services. These
        /// URLs are static, so every instance shares them.
        /// </summary>
        protected static string QUATATO_API_URL = "";
        protected static string TE_API_URL = "";
        protected static string MAPFILE_SERVICE_URL = "";
        protected static string SEARCHREPORT_SERVICE_URL = "";
        protected static string EFORM_SERVICE_URL = "";
        protected static string HTMLFORM_SERVICE_URL = "";
        protected static string NOTIFICATION_SERVICE_URL = "";
        protected static string PROJECT_SERVICE_URL = "";
        protected static string SEARCH_SERVICE_URL = "";
        protected static string DICTIONARY_SERVICE_URL = "";
        protected const string ACCOUNT_TYPE = "com.google";
        protected const string AUTHTOKEN_TYPE = "oauth2:https://www.googleapis.com/auth/mapsengine https://www.googleapis.com/auth/mapsengine.readonly";
        protected const string GME_API_URL = "https://www.googleapis.com/mapsengine/exp1/";
        protected const string EB_API_URL = "https://earthbuilder.googleapis.com/";
        protected const string OPENMAP_API_URL = "http://a.tile.openstreetmap.org/";
        protected const string MAPQUEST_API_URL = "http://otile1.mqcdn.com/tiles/1.0.0/map/";
        protected const string APP_ID = "projectId=YOUR_PROJECT_ID&key=YOUR_API_KEY";
        protected const string CLIENT_ID = "YOUR_CLIENT_ID.apps.googleusercontent.com";
        protected const string CLIENT_SECRET = "YOUR_CLIENT_SECRET";
        public const string TE_ACCOUNT_TYPE = "com.zenletix.auth.te";
        public const string TE_AUTHTOKEN_TYPE = "com.zenletix.auth.te";
        protected const string MAP_TILE_USER_AGENT = "PointManVS";
        /// <summary>
        /// True once a non-empty services JSON has been applied. isAWS returns it, and it selects
        /// both the HTML form URL and the Authorization header format.
        /// </summary>
        protected bool m_bServices;
        /// <summary>
        /// Completion for the current login attempt. Each finishing path calls it only if it is
        /// still set and then nulls it; a new Login call overwrites it.
        /// </summary>
        public OnLoginListener_onLoginComplete m_fnLoginCallback;
        public UserAccount m_oLoginAccount;
        /// <summary>
        /// Defaults to true, which makes getAuthTokenType and getAccountType return the TE values.
        /// </summary>
        protected bool m_bIsUsingTransparentEarth = true;
        /// <summary>
        /// Set by OnRefreshToken so that a successful account login reports straight to the
        /// callback instead of reloading the map list. GetAuthAsync clears it.
        /// </summary>
        public bool m_bLoginRefreshToken;
        /// <summary>
        /// Starts with zero permits and a maximum of three, so WaitOne in OnRefreshToken blocks
        /// until a completion handler releases. A Release past three permits throws
        /// SemaphoreFullException. Being static, it is shared by all instances.
        /// </summary>
        protected static Semaphore m_oRefreshTokenMutex = new Semaphore(0, 3);
        protected bool m_bIsMapOpen;
        /// <summary>
        /// Request that failed on an expired token, kept for the resend after a refresh. The result
        /// field below holds the resend's reply, or null when the refresh fails.
        /// </summary>
        protected AppDataRequest m_oPostRefreshTokenRequest;
        protected Object m_oPostRefreshTokenResult;

        public interface IMapEventListener
        {
            void onMapEvent(bool bOpen);
        }
        /// <summary>
        /// Listeners told on the main thread when a map opens or closes. AddMapEventListener keeps
        /// duplicates out.
        /// </summary>
        private List<IMapEventListener> m_aFnOpenMapCallback = new List<IMapEventListener>();

		protected AppDataLogin()
        {
		}

        public static void setApiUrl(String szUrl)
        {
            QUATATO_API_URL = szUrl;
            TE_API_URL = szUrl + "geo/";
        }

        /// <summary>
        /// Returns the last path segment of an absolute URL when it is exactly 36 characters long,
        /// otherwise null. A relative or malformed URL makes new Uri throw, which is logged and
        /// yields null. Segments keep trailing slashes, so a URL ending in "/&lt;id&gt;/" gives a
        /// 37-character segment and null.
        /// </summary>
        public static String GetMapFileID(String szURL)
        {
            try
            {
                Uri uri = new Uri(szURL);
                String[] aPath = uri.Segments;
                String szMapFileID = aPath[aPath.Length - 1];
                if (szMapFileID != null && szMapFileID.Length == 36)
                {
                    return szMapFileID;
                }
            }
            catch (Exception e)
            {
                App.e("AppDataLogin.GetMapFileID", e);
            }
            return null;
        }

        /// <summary>
        /// Neither ID is URL-encoded. MAPFILE_SERVICE_URL is the services "mapfile" entry, or the
        /// base URL when there is none.
        /// </summary>
        public static String GetMapFileUrlFromID(String szMapFileID, String szMapID)
        {
            return MAPFILE_SERVICE_URL + "MapFile/GetFile/" + szMapFileID + "?MapID=" + szMapID;
        }

        public static String GetLocalMapFileUrlFromID(String szMapFileID)
        {
			return QUATATO_API_URL + "Local/GetFile/" + szMapFileID;
        }

        /// <summary>
        /// With services applied, the HTML form service renders the form from the encoded master
        /// form ID alone. Otherwise the eform endpoint converts the PDF using the map, form and
        /// file IDs, unencoded. This is an instance method because isAWS is virtual.
        /// </summary>
        public String GetMasterFormHtmlUrl(String szMapID, String szMasterFormID, String szMapFileID)
        {
            if (isAWS())
            {
                return HTMLFORM_SERVICE_URL + "rest/forms/rendered/" + StrUtils.encodeUrl(szMasterFormID) + "?css=false&libs=false";
            }
            return EFORM_SERVICE_URL + "pdf/ToHtml?MapID=" + szMapID + "&MasterFormID=" + szMasterFormID + "&FileID=" + szMapFileID;
        }

        public static String GetPdfToJdfFormlUrl(String szMapID, String szMasterFormID, String szMapFileID)
        {
			return EFORM_SERVICE_URL + "pdf/ToJdf?MapID=" + szMapID + "&MasterFormID=" + szMasterFormID + "&FileID=" + szMapFileID;
        }

        /// <summary>
        /// Only FeatureMeta is URL-encoded; the IDs are appended as given.
        /// </summary>
        public static String GetPdfToJdfFormLocalUrl(String szMapID, String szMasterFormID, String szMapFileID, String szFeatureMeta)
        {
			return EFORM_SERVICE_URL + "pdf/ToJdfFromFile?MapID=" + szMapID + "&MasterFormID=" + szMasterFormID + "&FileID=" + szMapFileID + "&FeatureMeta=" + StrUtils.encodeUrl(szFeatureMeta);
        }

        public bool isLocalMode()
        {
            return m_oCache.isAppLocalMode();
        }

        public override bool isAWS()
        {
            return m_bServices;
        }

        public void setLocalMode(bool bLocalMode)
        {
            m_oCache.setAppLocalMode(bLocalMode);
        }

		public String getAuthTokenType()
		{
			if (m_bIsUsingTransparentEarth)
			{
				return AppDataLogin.TE_AUTHTOKEN_TYPE;
			}
			return AppDataLogin.AUTHTOKEN_TYPE;
		}

		public String getAccountType()
		{
			if (m_bIsUsingTransparentEarth)
			{
				return AppDataLogin.TE_ACCOUNT_TYPE;
			}
			return AppDataLogin.ACCOUNT_TYPE;
		}

        /// <summary>
        /// Account-based login. Offline mode skips authentication and goes straight to fetching the
        /// map list. Online mode starts GetAuthAsync, whose OnPostExecute continues the chain. Any
        /// exception here reports failure with the network-error flag set.
        /// </summary>
        public void Login(UserAccount oUser, OnLoginListener_onLoginComplete fnCallback, bool bOffline)
        {
            try
            {
                m_fnLoginCallback = fnCallback;
                m_oCache.setUserID(oUser.m_szName);
                m_oLoginAccount = oUser;
                if (bOffline)
                {
                    onGetMaps();
                }
                else
                {
                    m_oRunAuth = new GetAuthAsync(this, null);
                    m_oRunAuth.Execute();
                }
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.Login", e);
                if (m_fnLoginCallback != null)
                {
                    m_fnLoginCallback(false, true);
                    m_fnLoginCallback = null;
                }
            }
        }

        /// <summary>
        /// Fetches an auth token for the chosen device account off the calling thread, because
        /// AccountManagerFuture.Result blocks until the account manager answers. The token is
        /// applied in OnPostExecute.
        /// </summary>
        private class GetAuthAsync : PointManVS.utils.AsyncTask
        {
            public AppDataLogin m_oDB;
            public Bundle m_oBundle;
            public bool m_bNetworkError;

            public GetAuthAsync(AppDataLogin oDB, PointManVS.utils.AsyncTask.AsyncTask_onComplete fnCallback)
                : base(fnCallback)
            {
                m_oDB = oDB;
            }

            protected override bool RunInBackground()
            {
                try
                {
                    Android.App.Activity activity = (Android.App.Activity)App.get().getActivity();

                    AccountManager accMgr = AccountManager.Get(App.get().getContext());
                    if (accMgr == null)
                    {
                        throw new Exception("Failed to get Account Manager object.");
                    }
                    Account account = null;
                    // Accounts are always looked up under TE_ACCOUNT_TYPE and matched by name. If
                    // no account matches, the throw is caught below and reported as a network
                    // error.
                    Account[] accounts = accMgr.GetAccountsByType(AppDataLogin.TE_ACCOUNT_TYPE);
                    for (int i = 0; i < accounts.Length; i++)
                    {
                        if (m_oDB.m_oLoginAccount.m_szName.CompareTo(accounts[i].Name) == 0)
                        {
                            account = accounts[i];
                            break;
                        }
                    }
                    if (account == null)
                    {
                        throw new Exception("Failed to get Account object.");
                    }
                    String szToken = m_oDB.getAuthTokenType();
                    String szAuthToken = "";
                    // The first fetch gets the current, possibly cached token only so it can be
                    // invalidated below; the second fetch then yields a fresh one. An error code
                    // of "404" in either bundle counts as a network error.
                    Bundle oReturnBundle = (Bundle)accMgr.GetAuthToken(account, szToken, null, activity, null, null).Result;
                    if (oReturnBundle != null)
                    {
                        String szErrorCode = oReturnBundle.GetString("errorCode");
                        if (szErrorCode == "404")
                        {
                            m_bNetworkError = true;
                            return false;
                        }
                        szAuthToken = oReturnBundle.GetString("authtoken");
                    }
                    accMgr.InvalidateAuthToken(szToken, szAuthToken);
                    var amfAuthToken = accMgr.GetAuthToken(account, szToken, (Bundle)null, activity, null, null);
                    m_oBundle = (Bundle)amfAuthToken.Result;
                    if (m_oBundle != null)
                    {                        
                        String szErrorCode = m_oBundle.GetString("errorCode");
                        if (szErrorCode == "404")
                        {
                            m_bNetworkError = true;
                            return false;
                        }
                    }
                    // A null second bundle counts as failure without setting the network-error
                    // flag.
                    return m_oBundle != null;
                }
                catch (Exception e)
                {
                    App.e("GetAuthAsync.doInBackground", e);
                    m_bNetworkError = true;
                }
                return false;
            }

            /// <summary>
            /// On success this stores the token, restores the principal and services saved by an
            /// earlier password login for the same server and user, and rebuilds the service URLs.
            /// In refresh mode it reports to the callback directly; otherwise it continues to
            /// onGetMaps, whose completion reports. A failure or exception reports false with the
            /// network-error flag.
            /// </summary>
            protected override void OnPostExecute(bool bResult)
            {
                try
                {
                    if (bResult)
                    {
						m_oDB.m_szAuthToken = m_oBundle.GetString("authtoken");
						IsolatedStorageSettings AppSettings = IsolatedStorageSettings.ApplicationSettings;
						lock (AppSettings)
						{
                            // The server and user derived from the account name must match the
                            // keys written in onAuthComplete. Otherwise both lookups fall back to
                            // empty strings, and every service uses the base URL.
                            String szServer = ZalbeZoAuthData.getServerName(m_oDB.m_oLoginAccount.m_szName);
                            String szUser = ZalbeZoAuthData.getUserName(m_oDB.m_oLoginAccount.m_szName);
                            String szPrinciple = AppSettings.GetString("Auth_Principle_" + szServer + "_" + szUser, "");
                            String szServices = AppSettings.GetString("Auth_Services_" + szServer + "_" + szUser, "");

                            m_oDB.m_szPrinciple = szPrinciple;
                            m_oDB.onGetServicesComplete(szServices);
                        }
						if (m_oDB.m_bLoginRefreshToken)
						{
							m_oDB.m_bLoginRefreshToken = false;
							if (m_oDB.m_fnLoginCallback != null)
							{
								m_oDB.m_fnLoginCallback(bResult, m_bNetworkError);
								m_oDB.m_fnLoginCallback = null;
							}
						}
						else
						{
							m_oDB.onGetMaps();
						}
						return;
                    }
                }
                catch (Exception e)
                {
                    App.e("GetAuthAsync.OnPostExecute", e);
                }
				if (m_oDB.m_fnLoginCallback != null)
				{
					m_oDB.m_fnLoginCallback(false, m_bNetworkError);
					m_oDB.m_fnLoginCallback = null;
				}
            }
        }
        private GetAuthAsync m_oRunAuth;

        /// <summary>
        /// Password login. runAuthenticate answers through the delegate, which passes the server,
        /// user and reply to onAuthComplete. Only a throw while starting the call is reported here,
        /// with the network-error flag set.
        /// </summary>
        public void Login(String szServer, String szUser, String szPassword, OnLoginListener_onLoginComplete fnCallback)
        {
            try
            {
                m_fnLoginCallback = fnCallback;
                ZalbeZoAuthData.runAuthenticate(szServer, szUser, szPassword, delegate(JSONObject oReturn, bool bNetworkError)
                                   {
                                       onAuthComplete(szServer, szUser, oReturn, bNetworkError);
                                   });
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.Login", e);
                if (m_fnLoginCallback != null)
                {
                    m_fnLoginCallback(false, true);
                    m_fnLoginCallback = null;
                }
            }
        }

        /// <summary>
        /// The null-reply and missing-session paths post the failure callback to the main thread.
        /// On success, the principal and services are saved under per-server, per-user keys so a
        /// later account login can restore them. For example, server "srv" and user "u1" give
        /// "Auth_Principle_srv_u1". Then the token is set, the URLs are rebuilt and the map list is
        /// fetched.
        /// </summary>
        public void onAuthComplete(String szServer, String szUser, JSONObject oReturn, bool bNetworkError)
        {
            try
            {
                if (oReturn == null)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        if (m_fnLoginCallback != null)
                        {
                            m_fnLoginCallback(false, bNetworkError);
                            m_fnLoginCallback = null;
                        }
                    });
                    return;
                }

                // A reply without sessionId fails the login even when principal and services are
                // present. Those two default to empty strings.
                String szAuthToken = oReturn.OptString("sessionId", null);
                String szPrinciple = oReturn.OptString("principal", "");
                String szServices = oReturn.OptString("services", "");
                if (szAuthToken == null)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        if (m_fnLoginCallback != null)
                        {
                            m_fnLoginCallback(false, bNetworkError);
                            m_fnLoginCallback = null;
                        }
                    });
                    return;
                }

                IsolatedStorageSettings AppSettings = IsolatedStorageSettings.ApplicationSettings;
                lock (AppSettings)
                {
                    if (AppSettings != null)
                    {
                        AppSettings.PutString("Auth_Principle_" + szServer + "_" + szUser, szPrinciple);
                        AppSettings.PutString("Auth_Services_" + szServer + "_" + szUser, szServices);
                        AppSettings.Commit();
                    }
                }

				// The token, principal and service URLs are all in place before onGetMaps sends
				// the map list request.
				m_szAuthToken = szAuthToken;
                m_szPrinciple = szPrinciple;
                onGetServicesComplete(szServices);
                onGetMaps();
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.Login", e);
                if (m_fnLoginCallback != null)
                {
                    m_fnLoginCallback(false, bNetworkError);
                    m_fnLoginCallback = null;
                }
            }
        }

        /// <summary>
        /// Sends the map list request asynchronously; onGetMapsComplete finishes the login. If
        /// building the request fails, failure is reported without the network-error flag. One
        /// example is new Uri throwing on the empty string from the base GetMapsUrl.
        /// </summary>
        public void onGetMaps()
        {
            try
            {
                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(new Uri(GetMapsUrl()));
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_MAP, httpRequest, null);
                oRequest.m_fnCallback = new AppDataListener_onComplete(onGetMapsComplete);
                oRequest.m_bLocalModeServerRequest = true;
                SendRequestAsync(oRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.Login", e);
                if (m_fnLoginCallback != null)
                {
                    m_fnLoginCallback(false, false);
                    m_fnLoginCallback = null;
                }
            }
        }

        /// <summary>
        /// Unlike onGetMaps, this blocks on SendRequest and never calls the login callback. When
        /// SendRequest returns null, the previous map list and ACL stay as they were.
        /// </summary>
        public void reloadMaps()
        {
            try
            {
                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(new Uri(GetMapsUrl()));
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_MAP, httpRequest, null);
                oRequest.m_bLocalModeServerRequest = true;
                oRequest.m_nUseCache = 2;
                JSONObject oReturn = SendRequest(oRequest);
				if (oReturn != null)
				{
					m_oMaps = JsonUtils.getArray(oReturn, "maps");
					m_szMapsAcl = JsonUtils.getString(oReturn, "acl");
				}
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.Login", e);
            }
        }

        /// <summary>
        /// First resets m_bServices and every service URL to the base, so a login without services
        /// keeps no URLs from an earlier one. A non-empty JSON object then overrides each URL by
        /// its key, falling back to the base. EFORM_SERVICE_URL has no key and stays at the base.
        /// m_bServices becomes true only after all assignments, so a parse exception leaves it
        /// false.
        /// </summary>
        public void onGetServicesComplete(String szServices)
        {
            try
            {
                m_bServices = false;
                MAPFILE_SERVICE_URL = QUATATO_API_URL;
                SEARCHREPORT_SERVICE_URL = QUATATO_API_URL;
                EFORM_SERVICE_URL = QUATATO_API_URL;
                HTMLFORM_SERVICE_URL = QUATATO_API_URL;
                NOTIFICATION_SERVICE_URL = QUATATO_API_URL;
                PROJECT_SERVICE_URL = QUATATO_API_URL;
                SEARCH_SERVICE_URL = QUATATO_API_URL;
                DICTIONARY_SERVICE_URL = QUATATO_API_URL;
                if (szServices != null && szServices.Length > 0)
                {
                    JSONTokener oTokener = new JSONTokener(szServices);
                    JSONObject oJSONObjectServices = (JSONObject)oTokener.NextValue();
                    MAPFILE_SERVICE_URL = oJSONObjectServices.OptString("mapfile", QUATATO_API_URL);
                    SEARCHREPORT_SERVICE_URL = oJSONObjectServices.OptString("searchreport", QUATATO_API_URL);
                    HTMLFORM_SERVICE_URL = oJSONObjectServices.OptString("htmlform", QUATATO_API_URL);
                    NOTIFICATION_SERVICE_URL = oJSONObjectServices.OptString("notification", QUATATO_API_URL);

                    PROJECT_SERVICE_URL = oJSONObjectServices.OptString("project", QUATATO_API_URL) + "/";
                    SEARCH_SERVICE_URL = oJSONObjectServices.OptString("search", QUATATO_API_URL) + "/";
                    DICTIONARY_SERVICE_URL = oJSONObjectServices.OptString("dictionary", QUATATO_API_URL);
                    m_bServices = true;
                }
            }
            catch (Exception e)
            {
                App.e("AppData.onGetServicesComplete", e);
            }
        }

        /// <summary>
        /// bSuccess is true when the map list loaded or, in refresh mode, the token was renewed.
        /// The map list paths always pass false for bNetworkError.
        /// </summary>
        public delegate void OnLoginListener_onLoginComplete(bool bSuccess, bool bNetworkError);

        /// <summary>
        /// A null reply means the map list request failed, and the callback runs on the main thread
        /// with success false. Otherwise the maps and ACL are stored before the success callback is
        /// posted, so the callback can read them.
        /// </summary>
        public void onGetMapsComplete(JSONObject oReturn)
        {
            try
            {
                if (oReturn == null)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        if (m_fnLoginCallback != null)
                        {
                            m_fnLoginCallback(false, false);
                            m_fnLoginCallback = null;
                        }
                    });
                    return;
                }

                m_oMaps = JsonUtils.getArray(oReturn, "maps");
                m_szMapsAcl = JsonUtils.getString(oReturn, "acl");

                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    if (m_fnLoginCallback != null)
                    {
                        m_fnLoginCallback(true, false);
                        m_fnLoginCallback = null;
                    }
                });
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.Login", e);
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    if (m_fnLoginCallback != null)
                    {
                        m_fnLoginCallback(false, false);
                        m_fnLoginCallback = null;
                    }
                });
            }
        }

        /// <summary>
        /// The transaction log and session are reset first. Then the geo cache, notification and
        /// search report databases for the map are opened, and listeners are notified and the flag
        /// set only after all three opens return. If an open throws, the flag stays false, no
        /// listeners are told, and any databases already opened stay open.
        /// </summary>
        public void OpenMap(String szMapID)
        {
            try
            {
                App.e("AppData.OpenMap", "MapID: " + szMapID);
                App.e("AppData.OpenMap", "isAWS: " + isAWS().ToString());

                m_oCache.InitTxLog(szMapID);
                m_oCache.restartSession();

                    String szDbFile = m_oCache.getGeoCacheDbFile(szMapID);
                    m_oCache.getGeoCacheDB().open(szDbFile);

                    String szDbFile2 = m_oCache.getMapNotificationDbFile(szMapID);
                    getNotificationDB().open(szDbFile2);

                    String szDbFile3 = m_oCache.getMapSearchReportDbFile(szMapID);
                    getSearchReportDB().open(szDbFile3);
                notifyMapEventListeners(true);
                m_bIsMapOpen = true;
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.OpenMap", e);
            }
        }

        /// <summary>
        /// Does nothing unless the app is in local mode.
        /// </summary>
        public void UpgradeMap(String szMapID)
        {
            try
            {
                if (m_oCache.isAppLocalMode())
                {
                    App.e("AppData.UpgradeMap", "MapID: " + szMapID);
                    m_oCache.upgradeGeoCacheDb(szMapID);
                }
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpgradeMap", e);
            }
        }

        public bool isMapOpen()
        {
            return m_bIsMapOpen;
        }

        /// <summary>
        /// Closes the three map databases, then notifies listeners and clears the flag. A throw
        /// from any close skips the remaining steps, including clearing the flag.
        /// </summary>
        public void CloseMap()
        {
            try
            {
                getNotificationDB().close();
                getSearchReportDB().close();
                m_oCache.getGeoCacheDB().close();
                notifyMapEventListeners(false);
                m_bIsMapOpen = false;
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.CloseMap", e);
            }
        }

        /// <summary>
        /// The base bodies return an empty URL and null databases. With these, the map list request
        /// fails and OpenMap and CloseMap throw into their catch blocks.
        /// </summary>
        protected virtual String GetMapsUrl()
        {
            return "";
        }

        public virtual NotificationDB getNotificationDB()
        {
            return null;
        }

        public virtual SearchReportDB getSearchReportDB()
        {
            return null;
        }

        public virtual SearchReportDB getLocalSearchReportDB()
        {
            return null;
        }

        /// <summary>
        /// With services applied, the token is sent bare; otherwise it is prefixed with "XAuth ".
        /// Example: token "abc" gives "abc" or "XAuth abc".
        /// </summary>
        protected override void AddAuthorization(HttpWebRequest oRequest)
        {
            if (oRequest != null)
            {
                if (m_bServices)
                {
                    oRequest.Headers.Set("Authorization", m_szAuthToken);
                }
                else
                {
                    oRequest.Headers.Set("Authorization", "XAuth " + m_szAuthToken);
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread until the refresh, and the resend if there is one, has
        /// completed. It reruns the account login in refresh mode with OnRefreshTokenComplete as
        /// the callback, then waits for one permit. It returns the resend's reply, or null when the
        /// refresh fails. Only the two completion handlers release the wait, so they must be able
        /// to run while this thread is blocked.
        /// </summary>
        protected override Object OnRefreshToken(AppDataRequest oRequest)
        {
            try
            {
                m_oPostRefreshTokenResult = null;

                App.e("AppData.OnRefreshToken", "Start");
                m_bLoginRefreshToken = true;
                m_oPostRefreshTokenResult = null;
                m_oPostRefreshTokenRequest = oRequest;
                // A throw inside Login is caught there and reports failure to
                // OnRefreshTokenComplete, which still releases the wait.
                Login(m_oLoginAccount, OnRefreshTokenComplete, false);
            }
            catch (Exception e)
            {
                App.e("AppData.OnRefreshToken", e);
            }

            try
            {
                App.e("AppData.OnRefreshToken", "Wait");
                m_oRefreshTokenMutex.WaitOne();
                App.e("AppData.OnRefreshToken", "Done Wait");
            }
            catch (Exception e)
            {
                App.e("AppData.OnRefreshToken2", e);
            }

            return m_oPostRefreshTokenResult;
        }

        /// <summary>
        /// This releases only when no resend was started. When a resend starts,
        /// OnRefreshTokenReSendComplete releases once it finishes, so each refresh adds one
        /// permit.
        /// </summary>
        private void OnRefreshTokenComplete(bool bOK, bool bNetworkError)
        {
            // Set only after SendNestedRequestAsync returns. A throw while starting the resend
            // therefore falls through to the release below rather than leaving the waiter blocked.
            bool bResent = false;
            try
            {
                if (bOK)
                {
                    // Resend post that failed last time.
                    App.e("AppData.OnRefreshTokenComplete", "Resend");
                    SendNestedRequestAsync(m_oPostRefreshTokenRequest, OnRefreshTokenReSendComplete);
                    bResent = true;
                    App.e("AppData.OnRefreshTokenComplete", "Resend Done");
                }
                else
                {
                    // Example: a network failure gives "Session time out: refresh token failed,
                    // network error."
                    m_szLastError = "Session time out: refresh token failed";
                    if (bNetworkError)
                        m_szLastError += ", network error.";
                    App.e("AppData.OnRefreshTokenComplete", m_szLastError);
                }
            }
            catch (Exception e)
            {
                App.e("AppData.OnRefreshTokenComplete", e);
            }

            if (!bResent)
            {
                App.e("AppData.OnRefreshTokenComplete", "Release A");
                m_oRefreshTokenMutex.Release();
            }
        }

        private void OnRefreshTokenReSendComplete(JSONObject o)
        {
            try
            {
                App.e("AppData.OnRefreshTokenComplete", "Release B");
                // The reply is stored before Release, so the thread woken in OnRefreshToken reads
                // it as its return value.
                m_oPostRefreshTokenResult = o;
                m_oRefreshTokenMutex.Release();
            }
            catch (Exception e)
            {
                App.e("AppData.OnRefreshTokenReSendComplete", e);
            }
        }

        /// <summary>
        /// A listener already in the list is not added again. Returns false only when the list
        /// operation throws.
        /// </summary>
        public bool AddMapEventListener(IMapEventListener oCallbackFn)
        {
            try
            {
                if (!m_aFnOpenMapCallback.Contains(oCallbackFn))
                {
                    m_aFnOpenMapCallback.Add(oCallbackFn);
                }
            }
            catch (Exception e)
            {
                App.e("AppDataLogin.AddMapEventListener", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true even when the listener was not registered, because the result of
        /// List.Remove is not used.
        /// </summary>
        public bool RemoveMapEventListener(IMapEventListener oCallbackFn)
        {
            try
            {
                m_aFnOpenMapCallback.Remove(oCallbackFn);
            }
            catch (Exception e)
            {
                App.e("AppDataLogin.RemoveMapEventListener", e);
                return false;
            }
            return true;
        }

        public bool ClearMapEventListeners()
        {
            try
            {
                m_aFnOpenMapCallback.Clear();
            }
            catch (Exception e)
            {
                App.e("AppDataLogin.ClearMapEventListeners", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Posts the loop to the main thread, so listeners may run after OpenMap or CloseMap has
        /// returned. The list is read at that later time, so adds or removes in between change who
        /// is told. Null entries are skipped.
        /// </summary>
        private void notifyMapEventListeners(bool bOpen)
        {
            try
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        for (int i = 0; i < m_aFnOpenMapCallback.Count; i++)
                        {
                            if (m_aFnOpenMapCallback[i] != null)
                            {
                                m_aFnOpenMapCallback[i].onMapEvent(bOpen);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        App.e("AppDataLogin.notifyMapEventListeners.notifyOnMainThread", e);
                    }
                });
            }
            catch (Exception e)
            {
                App.e("AppDataLogin.notifyMapEventListeners", e);
            }
        }
    }
}
