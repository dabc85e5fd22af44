/*
 * Acts as the Xamarin.Forms application object on Android. It holds a single static instance and a
 * stack of BasePage objects, and it moves between pages by pushing, popping and swapping them
 * while calling each page's OnPause, OnResume and OnDestroy hooks. On start it loads settings,
 * sets the server API URLs, projection and geoid, and rebuilds the saved page stack from
 * IsolatedStorageSettings when the "OpenPM" flag is set. On sleep it writes the stack, user and
 * calibration site back, with every access to that store done under a lock on the settings object.
 * StartTimmers and EndTimmers manage thread-pool timers that poll server status, watch
 * connectivity, warn about offline time and check the license, and report to the registered
 * listener lists; static helpers write logs, read embedded assets and look up resource strings.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Threading;
using System.Linq;
using System.Xml;
using System.Net;

using PointManVS.model;
using PointManVS.utils;
using PointManVS.json;
using PointManVS.auth;
using PointManVS.db;
using PointManVS.ui;
using PointManVS.analytics;

using Xamarin.Forms;

namespace PointManVS
{
    /// <summary>
    /// The constructor stores the instance in g_oApp, and get() returns it. The static timer
    /// callbacks, PlaySound, r and the logging methods all reach the current instance through that
    /// field.
    /// </summary>
    public class App : Xamarin.Forms.Application
    {
        /// <summary>
        /// Listener for the status timers. OnUpdateNotificationStatus and OnOfflineWarningTimer
        /// post both callbacks through Device.BeginInvokeOnMainThread, so implementations run on
        /// the UI thread.
        /// </summary>
        public interface IGetStatusListener
        {
            /// <summary>
            /// nUnread is the "unread" value from the server status JSON. bManual is passed through
            /// unchanged from OnUpdateNotificationStatus, and the status timer always passes false.
            /// </summary>
            void onNotificationsChanged(int nUnread, bool bManual);
            /// <summary>
            /// nTimeOffline is in milliseconds: the current time minus the recorded went-offline
            /// time for the status map.
            /// </summary>
            void onWarnOfflineTime(long nTimeOffline);
        }
        /// <summary>
        /// Called from OnLicenseTimer when the license check fails or the days left are at or below
        /// the warning days. The call is made directly on the timer's thread-pool thread, not
        /// posted to the main thread.
        /// </summary>
        public interface ILicenseTimerListener
        {
            void onLicenseTimerEvent();
        }
        /// <summary>
        /// Receives the fixes requested by OnStartListenGPS. Only onLocationChanged does any work:
        /// it stores the fix in m_oLastLocGPS, and OnUpdateStatusTimer reads that field to send the
        /// position with the status request.
        /// </summary>
        public class AppLocationListener : LocationListener
        {
            public void onLocationChanged(LocationEx oLocation)                     {   App.get().m_oLastLocGPS = oLocation;    }
            public void onStatusChanged(string szProvider, int nStatus, object oExtras) {   }
            public void onProviderEnabled(string szProvider)                            {                   }
            public void onProviderDisabled(string szProvider)                           {                   }
        }
        /// <summary>
        /// Registered by SetForceCellularData with a request for a cellular network that has
        /// internet capability. Android calls OnAvailable when such a network comes up.
        /// </summary>
        private class NetCallback : ConnectivityManager.NetworkCallback
        {
            public override void OnAvailable(Network oNetwork)
            {
                ConnectivityManager oManager = (ConnectivityManager)Android.App.Application.Context.GetSystemService(Context.ConnectivityService);
                // Binding the process makes its later connections use this network until
                // SetForceCellularData(false) calls BindProcessToNetwork(null).
                oManager.BindProcessToNetwork(oNetwork);
                base.OnAvailable(oNetwork);
            }
        }
        /// <summary>
        /// Sound IDs passed to PlaySound, which forwards them to the OnPlaySound handler.
        /// </summary>
        public const int    SOUND_ERROR                     = 1;
        public const int    SOUND_NORMAL                    = 2;
        public const int    SOUND_SUCCESS                   = 3;
        public const int    SOUND_NOTIFY                    = 4;
        /// <summary>
        /// Assigned first in the constructor. The static logging, timer and asset methods
        /// dereference it through get().
        /// </summary>
        private static App                                  g_oApp                          = null;

        /// <summary>
        /// Kept as object. getContext and getPrivateFilesDir cast it to Android Context.
        /// </summary>
        private object                                      m_oContext                      = null;
        private object                                      m_oActivity                     = null;
        /// <summary>
        /// Stays null until the first call to r(), which fills it from AppResources.resw with
        /// resource name to text.
        /// </summary>
        private Dictionary<string, string>                  m_oResourceHash                 = null;
        private AppSettings                                 m_oAppSettings                  = new AppSettings();

        /// <summary>
        /// Page stack. The last element is the active page, and push, pop and swap set MainPage to
        /// it. start and RestoreBackStack also add pages directly, without pausing the previous
        /// top.
        /// </summary>
        private List<BasePage>                              m_aPages                        = new List<BasePage>();

        private LogFile                                     m_oLog                          = null;
        private LicenseMgr                                  m_oLicenseMgr                   = new LicenseMgr();
        private ProductFeaturesManager                      m_oFeaturesMgr                  = new ProductFeaturesManager();
        /// <summary>
        /// EndTimmers clears both listener lists, and StartTimmers calls EndTimmers first.
        /// Listeners therefore have to be added again after each StartTimmers.
        /// </summary>
        private List<IGetStatusListener>                    m_aFnStatusCallback             = new List<IGetStatusListener>();
        private List<ILicenseTimerListener>                 m_aFnLicenseTimerCallback       = new List<ILicenseTimerListener>();
        /// <summary>
        /// Can be null when no implementation is registered with DependencyService. The constructor
        /// checks for that, and getOSNotificationMgr returns the value as is.
        /// </summary>
        private OSNotificationManager                       m_oOSNotificationMgr            = DependencyService.Get<OSNotificationManager>();
        /// <summary>
        /// Map ID sent with each status request and used to look up the went-offline time.
        /// StartTimmers sets it and EndTimmers resets it.
        /// </summary>
        private string                                      m_szStatusMapID                 = "";
        /// <summary>
        /// onInitAppState sets m_szFullUserName from the stored "Username" value, then splits it on
        /// a backslash and keeps the second part here.
        /// </summary>
        private string                                      m_szUserName                    = "";
        private string                                      m_szFullUserName                = "";
        /// <summary>
        /// setAppMode stores this URL under the "Local" server key when m_nAppMode is 0.
        /// </summary>
        private string                                      m_szProdLocalServer             = "";
        private LocationEx                                  m_oLastLocGPS                   = null;
        private AppLocationListener                         m_oCallbackGPS                  = null;
        /// <summary>
        /// Set from the constructor argument or by onOSNotificationReceived. start and
        /// RestoreBackStack consume it by adding a ShopPage, then clear it.
        /// </summary>
        private bool                                        m_bOSNotificationReceived       = false;

        /// <summary>
        /// System.Threading.Timer instances, so their callbacks run on thread-pool threads, not on
        /// the UI thread.
        /// </summary>
        private Timer                                       m_oSendStatusTimer              = null; 
        private Timer                                       m_oOfflineWarningTimer          = null;
        private Timer                                       m_oLicenseTimer                 = null;
        private Timer                                       m_oConnectivityTimer            = null; 
        private int                                         m_nUnreadNotifications          = 0;
        /// <summary>
        /// Offline warning period in milliseconds. Zero means no offline warning timer is created,
        /// and OnOfflineWarningTimer returns at once.
        /// </summary>
        private long                                        m_nWarnOfflineTime              = 0;
        /// <summary>
        /// Time in milliseconds of the last token refresh request. The status timer asks for a
        /// refresh once REFRESH_TOKEN_INTERVAL (1800000 ms, 30 minutes) has passed since then.
        /// </summary>
        private long                                        m_nRefreshTokenTime             = 0;
        /// <summary>
        /// Minimum GPS update interval in milliseconds, passed to requestLocationUpdates. The
        /// status timer first fires after 5000 ms and then every 60000 ms (one minute).
        /// </summary>
        private const int                                   LONG_GPS_INTERVAL               = 1000;
        private const int                                   SEND_LOCATION_INTERVAL          = 60000;
        private const int                                   SEND_LOCATION_START             = 5000;
        /// <summary>
        /// The connectivity check first runs after 15 seconds and then every 30 seconds.
        /// </summary>
        private const int                                   CONNECTIVITY_START              = 15000;
        private const int                                   CONNECTIVITY_INTERVAL           = 30000;

        private const int                                   UPDATER_START                   = 10000;
        private const int                                   UPDATER_INTERVAL                = 86400000;
        private const int                                   REFRESH_TOKEN_INTERVAL          = 1800000;

        /// <summary>
        /// unpackWebFolder sets this after it has copied every file, so later calls return at once.
        /// </summary>
        private bool                                        m_bWebUnpacked                  = false;
        /// <summary>
        /// Static hooks set outside this class. push, pop and swap invoke OnStartTransition before
        /// they change the page.
        /// </summary>
        public static App_OnStartTransition                 OnStartTransition               = null;
        public static App_OnEndTransition                   OnEndTransition                 = null;
        public static App_OnDrawTransition                  OnDrawTransition                = null;
        /// <summary>
        /// PlaySound invokes this with one of the SOUND_ constants when sounds are enabled in the
        /// settings.
        /// </summary>
        public static App_OnPlaySound                       OnPlaySound;

        public delegate void App_OnStartTransition();
        public delegate void App_OnEndTransition();
        public delegate void App_OnDrawTransition();
        public delegate void App_OnPlaySound(int nSound);

        /// <summary>
        /// The order of these steps matters. g_oApp is set before anything else so that App.e and
        /// get() work for the rest of the constructor. The log file is created before any further
        /// logging and gets 2097152 bytes (2 MiB) as its first argument, in the public Documents
        /// directory.
        /// </summary>
        public App(object oContext, object oActivity, bool bNotificationReceived)
        {
            g_oApp = this;
            m_oContext = oContext;
            m_oActivity = oActivity;
            // Raises the thread pool's minimum to 20 worker and 20 I/O threads. Up to that count,
            // the pool creates threads on demand for timer callbacks and other background work
            // instead of adding them slowly.
            ThreadPool.SetMinThreads(20, 20);
            // Serialized threading mode lets one SQLite connection be used from several threads,
            // with SQLite serializing the calls. It has to be set before any connection is opened.
            Mono.Data.Sqlite.SqliteConnection.SetConfig(Mono.Data.Sqlite.SQLiteConfig.Serialized);
            m_oLog = new PointManVS.db.LogFile(
                2097152L,
                "PointMan_Log",
                App.getStandardDocumentDir()
            );

            // Fix CultureInfo issue for double.ToString() random exceptions in Xamarin Forms
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CreateSpecificCulture("en-US");
            // The splash page is shown as MainPage but not added to m_aPages. Pop never returns to
            // it, and it stays visible until a page is pushed or restored.
            MainPage = new SplashPage(this);
            m_bOSNotificationReceived = bNotificationReceived;

            // Notifications
            // The manager is set up and its event subscribed only when the service lookup returned
            // one.
            if (m_oOSNotificationMgr != null)                                                        
            {
                m_oOSNotificationMgr.Initialize();
                // Taps on OS notifications arrive in onOSNotificationReceived, which may start a
                // license renewal or leave m_bOSNotificationReceived set for start.
                m_oOSNotificationMgr.NotificationReceived += onOSNotificationReceived;
            }
        }
        /// <summary>
        /// Returns null until the constructor has run.
        /// </summary>
        public static App get()
        {
            return g_oApp;
        }
        /// <summary>
        /// Chooses the first page when no saved session is being restored. A notification launch
        /// opens ShopPage above LoginPage. Otherwise the login page is shown when accounts exist,
        /// or the add-user page for a first account.
        /// </summary>
        public void start()
        {
            try
            {
                IsolatedStorageSettings oSettings = IsolatedStorageSettings.ApplicationSettings;

                lock (oSettings)
                {
                    // When "OpenPM" is set, OnStart's onInitAppState has already rebuilt the saved
                    // stack, so start must not push another page on top of it.
                    if (oSettings.GetBoolean("OpenPM", false) == true)
                        return;
                    if (m_bOSNotificationReceived)
                    {
                        // ShopPage is opened only when a device UID is available and differs from
                        // the fixed UID string. Otherwise the error is logged and no page is shown
                        // beyond the current MainPage.
                        string szDeviceUid = UidUtils.deviceUid();
                        if (szDeviceUid == null || szDeviceUid.CompareTo("00000000-0000-4000-a000-000000000000") == 0)
                        {
                            e("App.RestoreBackStack => push ShopePage", "DeviceID not found");
                        } else {
                            // Both pages are added directly rather than through push, so no
                            // transition or OnPause runs. ShopPage is on top with LoginPage below
                            // it, so going back from the shop reaches login, and only the top page
                            // gets OnResume.
                            BasePage oLoginPage = new LoginPage(this);
                            BasePage oShopPage = new ShopPage(this);
                            m_aPages.Add(oLoginPage);
                            m_aPages.Add(oShopPage);
                            oLoginPage.m_bPush = true;
                            oShopPage.m_bPush = true;
                            BasePage oPage = m_aPages.Last();
                            MainPage = oPage;
                            oPage.OnResume(null);
                        }
                        // Cleared in both branches so that one notification is handled only once.
                        m_bOSNotificationReceived = false;
                        return;
                    }
                }
                
                // With at least one stored account the login page is shown. With none, AddUserPage
                // is opened as the first account with no local account.
                if (ZalbeZoAuthData.getAccounts().size() > 0)
                    push(new LoginPage(this));
                else
                {
                    AddUserPageArgs args = new AddUserPageArgs();
                    args.m_bIsFirstAccount = true;
                    args.m_bUserHasLocalAccount = false;
                    push(new AddUserPage(this, args));
                }
            }
            catch (System.Exception e) {
                App.e("App.start", e);
            }
        }
        /// <summary>
        /// Pauses the current top page, appends the new page, marks it as pushed, shows it and
        /// resumes it with a null result. An exception is only logged, which can leave the page
        /// added but not resumed.
        /// </summary>
        public void push(BasePage oPage)
        {
            try
            {            
                OnStartTransition?.Invoke();
                if (m_aPages.Count > 0)
                    m_aPages[m_aPages.Count - 1].OnPause();

                m_aPages.Add(oPage);
                oPage.m_bPush = true;
                MainPage = oPage;
                oPage.OnResume(null);                
            }
            catch (System.Exception e) {
                App.e("App.push", e);
            }
        }
        /// <summary>
        /// Always removes and destroys the top page. bLogout also removes the pages above the
        /// nearest LoginPage, aPopParents removes the listed pages, and a replacement page with
        /// bOnlyOne removes pages of its type. Then oReplacePage is shown, or else the new top page
        /// is resumed with oPageResult; an empty stack closes the app.
        /// </summary>
        public void pop(BasePageResult oPageResult = null, List<BasePage> aPopParents = null, BasePage oReplacePage = null, bool bOnlyOne = false, bool bLogout = false)
        {
            try
            {            
                if (m_aPages.Count > 0)
                {
                    OnStartTransition?.Invoke();
                    // nPage starts as the top index and is decremented for each extra page
                    // removed, so afterwards it equals the remaining count. Example: [Login, Map,
                    // Search, Detail] with bLogout removes Detail (nPage 3), Search (2) and Map
                    // (1), then stops at Login. nPage is 1, so Login at index 0 is resumed.
                    int nPage = m_aPages.Count - 1;
                    BasePage oPage = m_aPages[nPage];
                    oPage.OnPause();
                    oPage.OnDestroy();
                    m_aPages.RemoveAt(nPage);
                    if (bLogout == true)
                    {
                        // Walks down from the new top and stops at the first LoginPage, keeping it
                        // and everything below it. If the stack has no LoginPage, every page is
                        // removed and the app closes below.
                        for (int i = m_aPages.Count - 1; i >= 0 && i < m_aPages.Count; i--)
                        {
                            BasePage p = m_aPages[i];
                            if (p is LoginPage) //do not erase the Login/add accounts
                            {
                                ((LoginPage)p).m_bFirstLogin = false;
                                break;
                            }
                            p.OnPause();
                            p.OnDestroy();
                            m_aPages.RemoveAt(i);
                            nPage--;
                        }        
                    } 
                    else if (aPopParents != null)
                    {
                        // Checking i < Count keeps the index valid after RemoveAt. Listed pages
                        // are removed wherever they are in the stack, not only when they are next
                        // to the top.
                        for (int i = m_aPages.Count - 1; i >= 0 && i < m_aPages.Count; i--)
                        {
                            BasePage p = m_aPages[i];
                            if (aPopParents.Contains(p))
                            {
                                p.OnPause();
                                p.OnDestroy();
                                m_aPages.RemoveAt(i);
                                nPage--;
                            }
                        }        
                    }
                    // Removes every page of the replacement's runtime type, so after it is added
                    // the stack holds exactly one page of that type. nPage is not adjusted here
                    // because it is not read when a replacement is given.
                    if (oReplacePage != null && bOnlyOne == true)
                    {
                        for (int i = m_aPages.Count - 1; i >= 0 && i < m_aPages.Count; i--)
                        {
                            BasePage p = m_aPages[i];
                            if (p.GetType() == oReplacePage.GetType())
                            {
                                p.OnPause();
                                p.OnDestroy();
                                m_aPages.RemoveAt(i);
                            }
                        }        
                    }

                    // The replacement is marked as pushed and receives oPageResult. Without a
                    // replacement, the page below is shown with m_bPush set to false.
                    if (oReplacePage != null)
                    {
                        m_aPages.Add(oReplacePage);
                        oReplacePage.m_bPush = true;
                        MainPage = oReplacePage;
                        oReplacePage.OnResume(oPageResult);    
                    }
                    else if (nPage >= 1)
                    {
                        nPage--;
                        oPage = m_aPages[nPage];
                        oPage.m_bPush = false;
                        MainPage = oPage;
                        oPage.OnResume(oPageResult);                
                    }
                }

                // With no pages left, the activity is finished and the process window closed. This
                // also runs when pop is called on an already empty stack.
                if (m_aPages.Count == 0)
                {
                    PointManVS.Droid.MainActivity.get()?.Finish();
                    System.Diagnostics.Process.GetCurrentProcess().CloseMainWindow();
                    System.Diagnostics.Process.GetCurrentProcess().Close();
                }
            }
            catch (System.Exception e) {
                App.e("App.pop", e);
            }

        }
        /// <summary>
        /// Brings a page already on the stack to the top by exchanging it with the current top. The
        /// old top is paused, not destroyed, and moves to the replaced page's old slot. Example:
        /// [A, B, C] and swap(r, A) gives [C, B, A] with A resumed with r. Null arguments, or a
        /// page that is not on the stack, change nothing.
        /// </summary>
        public void swap(BasePageResult oPageResult, BasePage oReplacePage)
        {
            try
            {            
                if (oPageResult == null || oReplacePage == null)
                    return;

                int nReplace = -1;
                for (int i = m_aPages.Count - 1; i >= 0 && i < m_aPages.Count; i--)
                {
                    if (m_aPages[i] == oReplacePage)
                    {
                        nReplace = i;
                        break;
                    }
                }
                if (nReplace == -1)
                    return;

                OnStartTransition?.Invoke();
                int nPage = m_aPages.Count - 1;
                BasePage oPage = m_aPages[nPage];
                oPage.OnPause();

                m_aPages[nReplace] = oPage;
                m_aPages[nPage] = oReplacePage;
                oReplacePage.m_bPush = true;
                MainPage = oReplacePage;
                oReplacePage.OnResume(oPageResult);    
            }
            catch (System.Exception e) {
                App.e("App.swap", e);
            }

        }
        /// <summary>
        /// Returns the top of the stack, or null when the stack is empty.
        /// </summary>
        public BasePage getActivePage()
        {
            BasePage oBasePage = null;
            try
            {         
                if (m_aPages.Count > 0)
                    oBasePage = m_aPages[m_aPages.Count - 1];
            }
            catch (System.Exception e) {
                App.e("App.getActivePage", e);
            }
            return oBasePage;
        }
        /// <summary>
        /// The active page can handle back itself by returning true. Otherwise pop runs with no
        /// arguments, which closes the app when it removes the last page.
        /// </summary>
        public void OnBackPressed()
        {
            try
            {         
                BasePage oActivePage = getActivePage();
                if (oActivePage != null && oActivePage.OnBackPressed())
                    return;

                pop();
            }
            catch (System.Exception e) {
                App.e("App.OnBackPressed", e);
            }
        }

        /// <summary>
        /// The order of steps matters: settings are loaded before the server URL is read, and
        /// "OpenPM" may be cleared before onInitServerListState and onInitAppState read it. An
        /// exception in any step is logged and skips the remaining steps.
        /// </summary>
        protected override void OnStart()
        {
            try
            {
                App.e("App.OnStart", "PointMan " + (GetAppVersion()));
                App.e("App.OnStart", "Device: " + (AppData.getDeviceName()));
                App.e("App.OnStart", "OS Version: " + (Xamarin.Essentials.DeviceInfo.VersionString));
                string szDeviceUid = UidUtils.deviceUid();
                App.e("App.OnStart", "ID: " + ((szDeviceUid == null) ? "Null" : szDeviceUid));
                AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.FIREBASE_EVENT_APP_OPEN);

                // Load from disc
                getAppSettings().Load();

                IsolatedStorageSettings oSettings = IsolatedStorageSettings.ApplicationSettings;
                bool bOpenPM = false;
                lock (oSettings)
                {
                    if (oSettings != null)
                    {
                        PointManVS.Droid.MainActivity oMain = PointManVS.Droid.MainActivity.get();
                        // The server name is derived from the saved full user name, so it can be
                        // decided whether a local server is in use.
                        String szServerName = PointManVS.auth.ZalbeZoAuthData.getServerName(oSettings.GetString("Username", ""));
                        bool bLocalServ = ZalbeZoAuthData.isLocalServer(szServerName);

                        // Out of date permissions
                        if (!oMain.haveRequiredPermissions() || (bLocalServ == false && oMain.shouldShowBackgroundLocationDisclosure() == true))
                        {
                            oSettings.PutBoolean("OpenPM", false);
                            oSettings.Commit();
                        }
                        bOpenPM = oSettings.GetBoolean("OpenPM", false);
                    }
                }
                // The saved server list is loaded only when a session is resumed, before
                // getServerUrl reads it below.
                if (bOpenPM)
                    onInitServerListState();                

                // Set api url before starting app 
                string szServer = m_oAppSettings.getServerUrl();
                AppDataLogin.setApiUrl(szServer);
                ZalbeZoAuthData.setApiUrl(szServer);
                
                // Binds the process to a cellular network through NetCallback once one becomes
                // available.
                if (m_oAppSettings.m_bForceCellNetwork == true)
                    SetForceCellularData(true);
                    
                PointManVS.db.Proj4 oProj4 = PointManVS.db.Proj4.get();
                // The lock on the shared Proj4 instance keeps other threads from creating or using
                // its context while it is being set up.
                lock (oProj4) {
                    oProj4.GetContext(); // make sure proj4 context is created
                }

                // An empty EPSG name is passed when "None" is selected or in free mode, that is,
                // on a local server without an OK license.
                string szEPSGName = (m_oAppSettings.szEpsgName == "None" || isPointManFree()) ? "" : m_oAppSettings.szEpsgName;
                LocationManager.get().setCollectingEpsg(szEPSGName, m_oAppSettings.szEpsgWKT);

                string szGeoid = (m_oAppSettings.szGeoidModel == "None" || isPointManFree()) ? "" : m_oAppSettings.szGeoidModel;
                // Keeps the last geoid entry whose name matches, parsing each match twice. If none
                // matches, oGeoid stays null and the geoid manager gets empty ID and EPSG values.
                JSONArray aGeoids = AppData.getGeoidList();
                GeoidModel oGeoid = null;
                if (aGeoids != null)          
                {
                    for (int i = 0; i < aGeoids.Length(); i++)
                    {
                        JSONObject oGeoidObj = aGeoids.GetJSONObject(i);  
                        if (GeoidModel.fromJSON(oGeoidObj).m_szGeoidName == szGeoid)
                             oGeoid = GeoidModel.fromJSON(oGeoidObj);
                    }
                }     

                string szGeoidEpsg = (oGeoid != null) ? oGeoid.m_szEPSG : "";
                string szGeoidID = (oGeoid != null) ? oGeoid.m_szGeoidID : "";
                GeoidManager oGeoidMgr = GeoidManager.get();
                oGeoidMgr.setManagerGeoid(szGeoidID, szGeoid, szGeoidEpsg);
                oGeoidMgr.setSrcEPSG( m_oAppSettings.szEpsgWKT);
                
                // Listeners
                getLicenseMgr().AddLicenseListener(getProductFeaturesMgr());
                AppData.get().AddMapEventListener(getProductFeaturesMgr());
                AddLicenseTimerListener(getProductFeaturesMgr());
                
                // Runs last, so the settings, server URLs and coordinate setup are in place before
                // the saved pages are rebuilt.
                onInitAppState();
            }
            catch (System.Exception e) {
                App.e("App.OnStart", e);
            }
        }
        /// <summary>
        /// Pauses the active page before saving state. OnResume later resumes the same page.
        /// </summary>
        protected override void OnSleep()
        {
            try
            {
                App.e("App.OnSleep", "OnSleep");

                BasePage oActivePage = getActivePage();
                if (oActivePage != null)
                    oActivePage.OnPause();
                onSaveAppState();
                
                AppData.get().onSaveAppDataState();
            }
            catch (System.Exception e) {
                App.e("App.OnSleep", e);
            }
        }
        /// <summary>
        /// Reopens the local search report database before the active page resumes, since the page
        /// may use it.
        /// </summary>
        protected override void OnResume()
        { 
            try
            {
                App.e("App.OnResume", "OnResume");
                AppData.get().openLocalSearchReportDB();
                BasePage oActivePage = getActivePage();
                if (oActivePage != null)
                    oActivePage.OnResume(null);
            }
            catch (System.Exception e) {
                App.e("App.OnResume", e);
            }
        }

        /// <summary>
        /// When "OpenPM" is false, every session field is written as an empty string. A later
        /// onInitAppState then finds an empty BackStack and clears the flag.
        /// </summary>
        public void onSaveAppState()
        {
            try
            {
                IsolatedStorageSettings oSettings = IsolatedStorageSettings.ApplicationSettings;
                if (oSettings != null)
                {
                    // UserID is "u" followed by the hex form of the Java String hash of the full
                    // name. For example, "ab" hashes to 97*31+98 = 3105 = 0xc21, giving "uc21". A
                    // negative hash appears as eight hex digits in two's complement.
                    string szUserID = "u" + Java.Lang.Integer.ToHexString(new Java.Lang.String(m_szFullUserName).GetHashCode());
                    
                    lock (oSettings)
                    {
                        bool bOpenPM = oSettings.GetBoolean("OpenPM", false);
                        oSettings.PutString("Username", (bOpenPM == true) ? m_szFullUserName : "");
                        oSettings.PutString("UserID", (bOpenPM == true) ? szUserID : "");

                        if (bOpenPM == true)
                        {
                            // Called while this lock is held. C# locks are reentrant, so the
                            // nested lock on the same object in onSaveServerListState does not
                            // block.
                            onSaveServerListState();
                            oSettings.PutString("App_Server_Name", getServerName());
                        }

                        JSONObject oPagesJSON = new JSONObject(); // Settings save
                        JSONArray oPagesArray = new JSONArray();
                        // Each page is stored by its ToString() value. RestoreBackStack compares
                        // that value with Type.FullName, which the default object ToString
                        // returns.
                        foreach (BasePage oPage in m_aPages)
                        {
                            JSONObject oPageJSON = new JSONObject();
                            oPageJSON.Put("pageName", oPage.ToString());
                            oPagesArray.Put(oPageJSON);
                        }
                        oPagesJSON.Put("pages", oPagesArray);

                        oSettings.PutString("BackStack", (bOpenPM == true) ? oPagesJSON.ToString() : "");
                        // The calibration site name, Proj4 string and base EPSG WKT are read back
                        // by onInitAppState and passed to setCalibrationSite.
                        oSettings.PutString("ActiveSite", (bOpenPM == true) ? PointManVS.db.LocationManager.get().getCalibrationSiteName() : "");
                        oSettings.PutString("ActiveSiteProj4", (bOpenPM == true) ? PointManVS.db.LocationManager.get().getCalibrationSiteProj4() : "");
                        oSettings.PutString("ActiveSiteBaseEpsgWkt", (bOpenPM == true) ? PointManVS.db.LocationManager.get().getCalibrationSiteBaseEpsgWkt() : "");
                        oSettings.Commit();
                    }
                }
            }
            catch (System.Exception e) {
                App.e("App.onSaveAppState", e);
            }
        }
        /// <summary>
        /// Writes the server name to URL list as {"servers":[{"name":…,"url":…}]} under
        /// "ServersJSON". onInitServerListState reads it back and passes it to SetServers.
        /// </summary>
        public void onSaveServerListState()
        {
            try
            {
                IsolatedStorageSettings oSettings = IsolatedStorageSettings.ApplicationSettings;
                if (oSettings != null)
                {
                    lock (oSettings)
                    {
                        JSONObject oServersJSON = new JSONObject();
                        JSONArray oServersArray = new JSONArray();
                        for (int i = 0; i < m_oAppSettings.m_oServersHash.size(); i++)
                        {
                            JSONObject oServerJSON = new JSONObject();
                            oServerJSON.Put("name", m_oAppSettings.m_oServersHash.getKey(i));
                            oServerJSON.Put("url", m_oAppSettings.m_oServersHash.get(i));
                            oServersArray.Put(oServerJSON);
                        }
                        oServersJSON.Put("servers", oServersArray);

                        oSettings.PutString("ServersJSON", oServersJSON.ToString());
                        oSettings.Commit();
                    }
                }
                
            }
            catch (System.Exception e) {
                App.e("App.onSaveServerListState", e);
            }
        }

        /// <summary>
        /// Restores the saved session when "OpenPM" is set: user and server names, calibration site
        /// and page stack. It always runs the license check and writes the flag back, cleared if no
        /// stack was saved.
        /// </summary>
        public void onInitAppState() 
        {
            App.e("App.onInitAppState", "Start of onInitAppState");
            try
            {
                IsolatedStorageSettings oSettings = IsolatedStorageSettings.ApplicationSettings;
                if (oSettings != null)
                {
                    lock (oSettings)
                    {
                        bool bOpenPM = oSettings.GetBoolean("OpenPM", false);
                        // App data state is initialized whether or not a session is being
                        // restored.
                        AppData.get().onInitAppDataState();

                        if (bOpenPM == true)
                        {
                            String szFullUserName = oSettings.GetString("Username", "");
                            if (szFullUserName.Length > 0)
                            {
                                setFullUserName(szFullUserName);
                                string[] aszSplit = szFullUserName.Split('\\');
                                setUserName(aszSplit[1]);
                            }
                            // Uses m_szFullUserName, which keeps its previous value when the
                            // stored name is empty.
                            string szServerName = PointManVS.auth.ZalbeZoAuthData.getServerName(m_szFullUserName);
                            setServerName(szServerName);

                            // Calibration Site
                            String szActiveSite = oSettings.GetString("ActiveSite", "");
                            String szActiveSiteProj4 = oSettings.GetString("ActiveSiteProj4", "");
                            String szActiveSiteBaseWkt = oSettings.GetString("ActiveSiteBaseEpsgWkt", "");
                            PointManVS.db.LocationManager.get().setCalibrationSite(szActiveSite, szActiveSiteBaseWkt, szActiveSiteProj4);

                            // Pages Restore
                            try
                            {
                                // Any Android fragments still attached to MainActivity are
                                // detached before the pages are rebuilt. A failure here is logged
                                // and the restore continues.
                                PointManVS.Droid.MainActivity oActivity = PointManVS.Droid.MainActivity.get();
                                var oFragments = new List<Fragment>(oActivity.FragmentManager.Fragments);
                                if (oFragments != null && oFragments.Count > 0)
                                {
                                    App.e("App.RestoreBackStack", "Detaching Android fragments from MainActivity");
                                    oFragments.ForEach(delegate (Fragment oFragment)
                                    { // Detach android fragments from main activity
                                        oActivity.FragmentManager.BeginTransaction().Detach(oFragment).Commit();
                                    });
                                }
                            }
                            catch (System.Exception e){
                                App.e("App.RestoreBackStack.ClearFragments", e);
                            }

                            String szBackStack = oSettings.GetString("BackStack", "");
                            // An empty saved stack means there is nothing to restore. The flag is
                            // cleared, so start shows the login or add-user page.
                            if (szBackStack.Length > 0)
                            {
                                try
                                {
                                    JSONTokener oTokener = new JSONTokener(szBackStack);
                                    JSONObject oPagesJSON = (JSONObject)oTokener.NextValue();
                                    if (oPagesJSON != null)
                                        RestoreBackStack(oPagesJSON);

                                    App.e("App.onInitializeAppState -> oPagesJSON", oPagesJSON.ToString());
                                }
                                catch (System.Exception e)
                                {
                                    App.e("App.onInitializeAppState", e);
                                }
                            }
                            else
                                bOpenPM = false;
                        }
                        // The license check runs in every case before the final flag value is
                        // committed.
                        getLicenseMgr().CheckLicense(false);
                        oSettings.PutBoolean("OpenPM", bOpenPM);
                        oSettings.Commit();
                    }
                }
            }
            catch (System.Exception e) {
                App.e("App.onInitAppState", e);
            }
        }
        /// <summary>
        /// The lock is held only while the string is read. Parsing and SetServers run outside it.
        /// </summary>
        public void onInitServerListState()
        {
            try
            {
                IsolatedStorageSettings oSettings = IsolatedStorageSettings.ApplicationSettings;
                if (oSettings != null)
                {
                    // Block other calls from trying to modify the state
                    String szServersJSON = "";
                    lock (oSettings)
                    {
                        szServersJSON = oSettings.GetString("ServersJSON", "");
                    }
                    if (szServersJSON.Length > 0)
                    {
                        try
                        {
                            JSONTokener oTokener = new JSONTokener(szServersJSON);
                            JSONObject oServersJSON = (JSONObject)oTokener.NextValue();
                            if (oServersJSON != null)          
                                getAppSettings().SetServers(oServersJSON);
                        }
                        catch (System.Exception e) {
                            App.e("App.onInitAppState", e);
                        }
                    }
                }
            }
            catch (System.Exception e) {
                App.e("App.onInitServerListState", e);
            }
        }
        /// <summary>
        /// Rebuilds the page stack from the saved type names by reflection. Each page's first
        /// public constructor gets its arguments from GetBackStackArg by parameter type name. Pages
        /// are added directly with m_bPush set to true, and only the final top page is shown and
        /// resumed.
        /// </summary>
        void RestoreBackStack(JSONObject oPagesJSON)
        {
            try
            {
                App.e("App.RestoreBackStack", "Start restore Back Stack");

                // clear old pages
                m_aPages.Clear();
                // Collects every type in BasePage's assembly that derives from BasePage;
                // IsSubclassOf excludes BasePage itself. On failure FindSubClassesOf returns null,
                // ToList throws and the outer catch logs it.
                List<Type> types = FindSubClassesOf<BasePage>().ToList();
                if (oPagesJSON != null)
                {
                    JSONArray oPagesArray = oPagesJSON.GetJSONArray("pages");
                    // A missing or empty page array shows the login page instead.
                    if (oPagesArray == null || oPagesArray.Length() == 0) 
                        push(new LoginPage(this)); //default back to login page
                    else if (oPagesArray != null && oPagesArray.Length() > 0)
                    {
                        foreach (JSONObject oPageJSON in oPagesArray)
                        {
                            String szPageName = oPageJSON.GetString("pageName");
                            // SingleOrDefault gives null for an unknown name, and that page is
                            // skipped. It throws if more than one type matches the saved name. The
                            // outer catch then ends the whole restore, which may leave m_aPages
                            // partly filled.
                            Type curType = types.SingleOrDefault(t => t.FullName == szPageName);
                            // Type.ToString() equals FullName for these non-generic types, so the
                            // two checks use the same full names that were saved.
                            if (curType != null && curType.ToString().Equals("PointManVS.ImagePage") == false  //dont allow the image page
                                                && curType.ToString().Equals("PointManVS.BurnMapPage") == false)//dont allow the burn map page
                            {
                                // When a type has no public constructor, oArgs stays empty and
                                // CreateInstance is called with no arguments.
                                ConstructorInfo[] aoCtors = curType.GetConstructors();
                                List<Object> oArgs = new List<Object>();
                                if (aoCtors.Length > 0)
                                {
                                    foreach( ParameterInfo param in aoCtors[0].GetParameters())
                                    {
                                        // The parameter's full type name, such as
                                        // "PointManVS.App", selects the argument. Unrecognized
                                        // names get null.
                                        Object oObject = GetBackStackArg(param.ParameterType.ToString());
                                        oArgs.Add(oObject);                    
                                    }
                                }
                            
                                BasePage oPage = (BasePage)Activator.CreateInstance(curType, oArgs.ToArray());
                                m_aPages.Add(oPage);
                                oPage.m_bPush = true;
                            }
                        }
                    }
                    // After a notification, ShopPage goes on top of the restored pages, with the
                    // same device UID check as start.
                    if (m_bOSNotificationReceived)
                    {
                        string szDeviceUid = UidUtils.deviceUid();
                        if (szDeviceUid == null || szDeviceUid.CompareTo("00000000-0000-4000-a000-000000000000") == 0)
                            e("App.RestoreBackStack => push ShopePage", "DeviceID not found");
                        else {
                            BasePage oShopPage = new ShopPage(this);
                            m_aPages.Add(oShopPage);
                            oShopPage.m_bPush = true;
                        }
                        m_bOSNotificationReceived = false;
                    }
                
                    // If every saved page was skipped, the stack is empty and login is shown.
                    if (m_aPages.Count == 0)
                        push(new LoginPage(this)); //default back to login page
                    else
                    {
                        // Only the top page is shown and resumed. The pages below it are
                        // constructed but not resumed until the user returns to them.
                        BasePage oLastPage = m_aPages.Last();
                        MainPage = oLastPage;
                        oLastPage.OnResume(null);    
                    }
                }
            }
            catch (System.Exception e) {
                App.e("App.RestoreBackStack", e);
            }
        }
        /// <summary>
        /// The Where query runs lazily, so IsSubclassOf is evaluated when the caller enumerates the
        /// result.
        /// </summary>
        IEnumerable<Type> FindSubClassesOf<TBaseType>()
        {
            IEnumerable<Type> oTypes = null;
            try
            {
                var baseType = typeof(TBaseType);
                oTypes = baseType.Assembly.GetTypes().Where(t => t.IsSubclassOf(baseType));
            }
            catch (System.Exception e) {
                App.e("App.FindSubClassesOf", e);
            }
            return oTypes;
        }
        /// <summary>
        /// Builds a constructor argument for a restored page from its parameter's full type name.
        /// The result is null for unrecognized types, for project-based types when no project
        /// reader exists, and when an exception is logged.
        /// </summary>
        object GetBackStackArg(String szType)
        {
            object oResult = null;
            try
            {
                ProjectReader oPR = PointManVS.db.AppData.get().getProjectReader();
                if (szType.Equals("PointManVS.App")) 
                    oResult =  get();
                else if (szType.Equals("PointManVS.model.ProjectData")) {
                    if (oPR != null)
                        oResult = oPR.getCurrentProject();
                }
                else if (szType.Equals("PointManVS.SearchPageArgs")) {
                    if (oPR != null)
                    {
                        SearchPageArgs oArgs = new SearchPageArgs();
                        // Pages are scanned from the bottom of the stack to the top, so the last
                        // MapPage restored so far becomes the calling page.
                        foreach (BasePage oPage in m_aPages)
                        {
                            if (oPage is MapPage)
                                oArgs.m_oCallingPage = oPage;
                        }
                        oArgs.m_oProject = oPR.getCurrentProject();
                        oResult = oArgs;
                    }
                }
                else if (szType.Equals("PointManVS.NotifyPageArgs")) {
                    NotifyPageArgs oArgs = new NotifyPageArgs();
                    foreach (BasePage oPage in m_aPages)
                    {
                        if (oPage is MapPage)
                            oArgs.m_oCallingPage = oPage;
                    }
                    oArgs.m_oProject = oPR.getCurrentProject();
                    oResult = oArgs;
                }
                else if (szType.Equals("PointManVS.AddUserPageArgs"))
                {
                    AddUserPageArgs oArgs = new AddUserPageArgs();
                    
                    ListHash<UserAccount> oAccounts = ZalbeZoAuthData.getAccounts();
                    if (oAccounts.size() > 0)
                    {
                        // The account counts as the first one only when no page has been restored
                        // yet.
                        oArgs.m_bIsFirstAccount = (m_aPages.Count > 0) ? false : true;
                        for (int i = 0; i < oAccounts.size(); i++)
                        {
                            string szServer = ZalbeZoAuthData.getServerName(oAccounts.get(i).m_szName);
                            // An account is treated as local when its server name is exactly
                            // "Local".
                            if (szServer.Length > 0 && szServer.CompareTo("Local") == 0)
                            {
                                oArgs.m_bUserHasLocalAccount = true;
                                break;
                            }
                        }
                    }
                    else 
                    {
                        oArgs.m_bIsFirstAccount = true;
                        oArgs.m_bUserHasLocalAccount = false;
                    }
                    oResult = oArgs;
                }
                else if (szType.Equals("PointManVS.auth.ZalbeZoAuthPageArgs")) 
                {
                    // Restores the auth page as a new local account registration. Its previous
                    // page is the current top of the partly rebuilt stack, if there is one.
                    ZalbeZoAuthPageArgs oArgs = new ZalbeZoAuthPageArgs();
                    oArgs.m_bRequestNewAccount = true;
                    oArgs.m_bIsLocalAccount = true;
                    oArgs.m_bIsLocalRegistration = true;
                    if (m_aPages.Count > 0) 
                        oArgs.m_oPrevPage = m_aPages[m_aPages.Count - 1]; 
                    oResult = oArgs;
                } 
                else if (szType.Equals("PointManVS.auth.ConfirmAccountPageArgs"))
                {
                    // Gets a reference to m_aPages itself, not a copy, so it also sees pages added
                    // to the stack later.
                    oResult = new ConfirmAccountPageArgs() { m_aPrevPages = m_aPages }; 
                }
            }
            catch (System.Exception e) {
                App.e("App.GetBackStackArg", e);
            }
            return oResult;
        }

        public void setProdLocalServer(string szServer) {
            m_szProdLocalServer = szServer;
        }
        /// <summary>
        /// Points the "Local" server entry at the URL for the app mode: mode 0 uses
        /// m_szProdLocalServer, mode 1 the "QA" entry and mode 2 the "Dev" entry. Other values
        /// leave it unchanged. It then selects "Local" and saves the server list.
        /// </summary>
        public void setAppMode()
        {
            try
            {
                AppSettings oAppSett = getAppSettings();
                if (oAppSett.m_nAppMode == 0)
                {
                    oAppSett.m_oServersHash.put("Local", m_szProdLocalServer);
                    App.e("App.onSetAppMode", "Local Server: " + m_szProdLocalServer);
                }
                if (oAppSett.m_nAppMode == 2)
                {
                    string szL = oAppSett.m_oServersHash.get("Dev");
                    oAppSett.m_oServersHash.put("Local", szL);
                    App.e("App.onSetAppMode", "Local Server: " + szL);
                                    }
                else if (oAppSett.m_nAppMode == 1)
                {
                    string szL = oAppSett.m_oServersHash.get("QA");
                    oAppSett.m_oServersHash.put("Local", szL);
                    App.e("App.onSetAppMode", "Local Server: " + szL);
                }
                // setServerName takes effect only when the "Local" key exists, which it does after
                // any of the three modes above.
                setServerName("Local"); 
                onSaveServerListState();
            }
            catch (System.Exception e) {
                App.e("App.onSetAppMode", e);
            }
        }
        /// <summary>
        /// Writes the "OpenPM" flag, which decides whether the next OnStart restores the session
        /// and whether onSaveAppState saves it.
        /// </summary>
        public void setOpen(bool bOpen)
        {
            try
            {
                IsolatedStorageSettings oSettings = IsolatedStorageSettings.ApplicationSettings;
                if (oSettings != null)
                {
                    lock (oSettings)
                    {
                        oSettings.PutBoolean("OpenPM", bOpen);
                        oSettings.Commit();
                    }
                }
            }
            catch (System.Exception e) {
                App.e("App.setOpen", e);
            }
        }
        /// <summary>
        /// Reads the version name from the package info. It returns "?" if MainActivity or the
        /// package lookup fails.
        /// </summary>
        public static string GetAppVersion()
        {
            string szAppVersion = "?";
            try
            {
                Context oContext = PointManVS.Droid.MainActivity.get().ApplicationContext;
                szAppVersion = oContext.PackageManager.GetPackageInfo(oContext.PackageName, 0).VersionName;
            }
            catch (System.Exception e) {
                App.e("App.GetAppVersion", e);
            }
            return szAppVersion;
        }
        /// <summary>
        /// Returns true only when a log file exists and the copy does not throw.
        /// </summary>
        public bool CopyLog(string szOutFile)
        {
            try
            {
                if (m_oLog != null)
                {
                    m_oLog.CopyLog(szOutFile);
                    return true;
                }
            }
            catch (System.Exception e) {
                App.e("App.CopyLog", e);
            }
            return false;
        }
        /// <summary>
        /// Returns false if GPS listening has already started or the request throws. Fixes then
        /// arrive in AppLocationListener every LONG_GPS_INTERVAL ms at most, with a minimum
        /// distance of 0.
        /// </summary>
        public bool OnStartListenGPS()
        {
            try
            {
                if (m_oCallbackGPS != null)
                    return false;
                m_oCallbackGPS = new AppLocationListener();
                LocationManager.getAppMgr().requestLocationUpdates("gps", LONG_GPS_INTERVAL, 0f, m_oCallbackGPS);

                App.e("App.OnStartListenGPS", "Start App GPS");
            }
            catch (System.Exception e) {
                App.e("App.OnStartListenGPS", e);
                return false;
            }
            return true;
        }
        /// <summary>
        /// The last fix is cleared even when no listener is registered, so the status timer sends
        /// NaN coordinates after this.
        /// </summary>
        public bool OnStopListenGPS()
        {
            try
            {
                if (m_oCallbackGPS != null)
                {
                    LocationManager.getAppMgr().removeUpdates(m_oCallbackGPS);
                    m_oCallbackGPS = null;
                    App.e("App.OnStopListenGPS", "Stop App GPS");
                }
                m_oLastLocGPS = null;
            }
            catch (System.Exception e) {
                App.e("App.OnStopListenGPS", e);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Adding a listener that is already in the list does nothing, so each listener is called
        /// at most once per event.
        /// </summary>
        public bool AddLicenseTimerListener(ILicenseTimerListener oLicenseTimerCallbackFn)
        {
            try
            {
                if (!m_aFnLicenseTimerCallback.Contains(oLicenseTimerCallbackFn))
                    m_aFnLicenseTimerCallback.Add(oLicenseTimerCallbackFn);
            }
            catch (System.Exception e) {
                App.e("App.AddLicenseTimerListener", e);
                return false;
            }
            return true;
        }
        public bool RemoveLicenseTimerListener(ILicenseTimerListener oLicenseTimerCallbackFn)
        {
            try
            {
                m_aFnLicenseTimerCallback.Remove(oLicenseTimerCallbackFn);
            }
            catch (System.Exception e) {
                App.e("App.RemoveLicenseTimerListener", e);
                return false;
            }
            return true;
        }
        public bool AddStatusListener(IGetStatusListener oStatusCallbackFn)
        {
            try
            {
                if (!m_aFnStatusCallback.Contains(oStatusCallbackFn))
                    m_aFnStatusCallback.Add(oStatusCallbackFn);
            }
            catch (System.Exception e) {
                App.e("App.addStatusListener", e);
                return false;
            }
            return true;
        }
        public bool RemoveStatusListener(IGetStatusListener oStatusCallbackFn)
        {
            try
            {
                m_aFnStatusCallback.Remove(oStatusCallbackFn);
            }
            catch (System.Exception e) {
                App.e("App.removeStatusListener", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resets everything through EndTimmers first, so calling this again replaces all timers
        /// and both listener lists. It then starts the status and connectivity timers, an offline
        /// warning timer when nWarnOfflineTime is positive, and a daily license timer in local
        /// mode.
        /// </summary>
        public void StartTimmers(String szMapID, Int64 nWarnOfflineTime, IGetStatusListener oGetStatusListener)
        {
            try
            {
                EndTimmers();
                AppData oData = PointManVS.db.AppData.get();
                m_szStatusMapID = szMapID;
                m_nUnreadNotifications = 0;
                // This becomes the token refresh baseline, so the first refresh is requested 30
                // minutes after the timers start.
                m_nRefreshTokenTime = StrUtils.getTimeMillisLong();
                
                AddStatusListener(oGetStatusListener);
                AddLicenseTimerListener(getProductFeaturesMgr());
                m_oSendStatusTimer = new Timer(OnUpdateStatusTimer, this, SEND_LOCATION_START, SEND_LOCATION_INTERVAL);

                m_oConnectivityTimer = new Timer(OnConnectivityTimer, this, CONNECTIVITY_START, CONNECTIVITY_INTERVAL);

                m_nWarnOfflineTime = nWarnOfflineTime;
                // Example: with a period of 600000 ms (10 minutes) and an offline time 240000 ms
                // ago, the first check is due after 600000 - 240000 = 360000 ms.
                if (m_nWarnOfflineTime > 0)
                {
                    // ToUnixTimestamp and getWentOfflineTime are in seconds, so both are multiplied
                    // by 1000 to compare with m_nWarnOfflineTime, which is in milliseconds as
                    // Timer reads it.
                    long lUnixTime = StrUtils.ToUnixTimestamp(DateTime.UtcNow) * 1000;
                    long lWentOffline = oData.getWentOfflineTime(m_szStatusMapID) * 1000;
                    long lDueTime = 0;
                    // If no offline time is recorded, the first check waits a full warning period.
                    // If the device has been offline less than the period, the delay is the time
                    // left in the period. If the period has already passed,
                    // the delay stays 0 and the timer fires at once.
                    if (lWentOffline == 0)
                        lDueTime = m_nWarnOfflineTime;
                    else if ((lUnixTime - lWentOffline) < m_nWarnOfflineTime)
                        lDueTime = m_nWarnOfflineTime - (lUnixTime - lWentOffline);
                    m_oOfflineWarningTimer = new Timer(OnOfflineWarningTimer, this, lDueTime, m_nWarnOfflineTime);
                }
                // The license timer runs only in local mode; OnLicenseTimer checks local mode
                // again each time it fires.
                if (oData.isLocalMode() == true)
                {
                    DateTime dNow = DateTime.Now;
                    
                    long lNowMilliseconds = StrUtils.ToUnixTimestamp(dNow) * 1000;
                    // Formatting the current date without its time and parsing it back with en-US
                    // culture gives today's midnight. The due time is then midnight plus 25 hours
                    // minus now, which is 01:00 tomorrow. Example: at 22:30 it is 2.5 hours
                    // (9000000 ms), plus the random offset.
                    long lMidnightMilliseconds = StrUtils.ToUnixTimestamp(DateTime.Parse(string.Format("{0:MM/dd/yyyy}", dNow), new CultureInfo("en-US"))) * 1000;
                    long lDayMilliseconds = 86400000;
                    long lDueTime = lMidnightMilliseconds + lDayMilliseconds + 3600000 - lNowMilliseconds; //some time after client computer midnight
                    Random oRandom = new Random();
                    // Random.Next(900000) returns 0 to 899999 ms, just under 15 minutes.
                    lDueTime += (oRandom.Next(900000)); // add <= 15 minutes for a bunch of clients that hit at the same time
                    // After the first run the license check repeats every 86400000 ms (24 hours).
                    m_oLicenseTimer = new Timer(OnLicenseTimer, this, lDueTime, lDayMilliseconds);
                }
            }
            catch (System.Exception e) {
                App.e("App.StartTimmers", e);
            }
        }
        /// <summary>
        /// Clears both listener lists and the status map, then disposes all four timers. Dispose
        /// stops further callbacks, but a callback already running on a pool thread can still
        /// finish.
        /// </summary>
        public void EndTimmers()
        {
            try
            {
                m_aFnStatusCallback.Clear();
                m_aFnLicenseTimerCallback.Clear();
                m_szStatusMapID = "";
                m_nUnreadNotifications = 0;

                m_oSendStatusTimer?.Dispose();
                m_oSendStatusTimer = null;
                m_oConnectivityTimer?.Dispose();
                m_oConnectivityTimer = null;
                m_oOfflineWarningTimer?.Dispose();
                m_oOfflineWarningTimer = null;
                m_oLicenseTimer?.Dispose();
                m_oLicenseTimer = null;
            }
            catch (System.Exception e) {
                App.e("App.EndTimmers", e);
            }
        }
        private NetCallback m_oNetCallback = null;
        /// <summary>
        /// Any earlier callback is unregistered first, so at most one cellular request is active.
        /// Disabling also unbinds the process, so the system's default network is used again.
        /// </summary>
        public void SetForceCellularData(bool bEnable)
        {
            try
            {
                ConnectivityManager oConnectivityManager = (ConnectivityManager)Android.App.Application.Context.GetSystemService(Context.ConnectivityService);
                if (m_oNetCallback != null)
                {
                    oConnectivityManager.UnregisterNetworkCallback(m_oNetCallback);
                    m_oNetCallback = null;
                }
                if(bEnable)
                {
                    NetworkRequest.Builder oNetRequest = new NetworkRequest.Builder();
                    oNetRequest.AddCapability(NetCapability.Internet);
                    oNetRequest.AddTransportType(TransportType.Cellular);
                    m_oNetCallback = new App.NetCallback();
                    oConnectivityManager.RequestNetwork(oNetRequest.Build(), m_oNetCallback);
                } else {
                    oConnectivityManager.BindProcessToNetwork(null);
                }   
            }
            catch (System.Exception e) {
                App.e("App.setForceCellularData", e);
            }
        }
        /// <summary>
        /// Skips the poll when there is no internet, the app is offline or it is in local mode. On
        /// AWS it asks for a token refresh at most once every 30 minutes. The last GPS position is
        /// sent only when a fix exists and location updates are enabled; otherwise NaN is sent. The
        /// "unread" count goes to OnUpdateNotificationStatus.
        /// </summary>
        private static void OnUpdateStatusTimer(object oThis)
        {
            try
            {
                JSONObject oJSON = null;
                AppData oData = AppData.get();
                App oApp = App.get();
                
                if (!oData.isInternetConnected() || oData.isOffline() || oData.isLocalMode())
                    return;

                bool bRefreshToken = false;
                if (oData.isAWS())
                {
                    long lRefreshTokenTime = StrUtils.getTimeMillisLong();
                    if (lRefreshTokenTime - oApp.m_nRefreshTokenTime >= REFRESH_TOKEN_INTERVAL)
                    {
                        bRefreshToken = true;
                        oApp.m_nRefreshTokenTime = lRefreshTokenTime;
                    }
                }
                    
                if (oApp.m_oLastLocGPS != null && oApp.m_oAppSettings != null && oApp.m_oAppSettings.m_bUpdateLocationWithServer)
                    oJSON = oData.GetStatus(oApp.m_szStatusMapID, oApp.m_oLastLocGPS.getMapLongitude(), oApp.m_oLastLocGPS.getMapLatitude(), false, bRefreshToken, null);
                else
                    oJSON = oData.GetStatus(oApp.m_szStatusMapID, double.NaN, double.NaN, false, bRefreshToken, null);

                if (oJSON != null)
                {
                    int nUnread = JsonUtils.getInt(oJSON, "unread");
                    oApp.OnUpdateNotificationStatus(nUnread, false);
                }
            }
            catch (System.Exception e) {
                App.e("App.OnUpdateStatusTimer", e);
            }
        }
        /// <summary>
        /// Returns when warnings are off or no went-offline time is recorded. Once the period has
        /// passed, each status listener gets the offline duration on the main thread. The timer
        /// keeps its period, so the warning repeats every period while the device stays offline.
        /// </summary>
        private static void OnOfflineWarningTimer(object oThis)
        {
            try
            {
                App oApp = App.get();
                AppData oData = AppData.get();
                long lUnixTime = StrUtils.ToUnixTimestamp(DateTime.UtcNow) * 1000;
                long lWentOffline = oData.getWentOfflineTime(oApp.m_szStatusMapID) * 1000;
                if (oApp.m_nWarnOfflineTime == 0)
                    return;
                if (lWentOffline == 0)
                    return;
                if ((lUnixTime - lWentOffline) >= oApp.m_nWarnOfflineTime)
                {
                    long lAlertTime = (lUnixTime - lWentOffline);
                    for (int i = 0; i < oApp.m_aFnStatusCallback.Count; i++)
                    {
                        // The listener is copied into a loop-local variable so that each posted
                        // lambda calls its own listener.
                        IGetStatusListener oCallbackFn = oApp.m_aFnStatusCallback[i];
                        Device.BeginInvokeOnMainThread(() => { if (oCallbackFn != null) { oCallbackFn.onWarnOfflineTime(lAlertTime); } } );
                    }
                    return;
                }
                else {  
                    // If the period has not yet passed, the timer is replaced by a new one whose
                    // delay is the time left in the period. The old timer is disposed first, so
                    // only one offline timer is ever running.
                    long lDueTime = oApp.m_nWarnOfflineTime - (lUnixTime - lWentOffline);
                    if (oApp.m_oOfflineWarningTimer != null)
                        oApp.m_oOfflineWarningTimer.Dispose();
                    oApp.m_oOfflineWarningTimer = null;
                    oApp.m_oOfflineWarningTimer = new Timer(OnOfflineWarningTimer, oApp, lDueTime, oApp.m_nWarnOfflineTime);
                }
            }
            catch (System.Exception e) {
                App.e("App.OnOfflineWarningTimer", e);
            }
        }
        /// <summary>
        /// In local mode, runs a license check and tells each license timer listener when the check
        /// fails or the days left reach the warning threshold. The license OS notification is set
        /// afterwards in every local-mode run that does not throw.
        /// </summary>
        private static void OnLicenseTimer(object oThis)
        {
            try
            {
                App oApp = App.get();
                AppData oData = AppData.get();
                if (!oData.isLocalMode())
                    return;
                bool bCheck = oApp.m_oLicenseMgr.CheckLicense(false);
                long lTimeLeft = oApp.m_oLicenseMgr.getDaysLeft();
                if (bCheck == false || lTimeLeft <= oApp.m_oLicenseMgr.getWarningDays())
                {
                    for (int i = 0; i < oApp.m_aFnLicenseTimerCallback.Count; i++)
                        oApp.m_aFnLicenseTimerCallback[i].onLicenseTimerEvent();
                }
                oApp.m_oLicenseMgr.SetLicenseOSNotification(); // Set notification for after renew
            }
            catch (System.Exception e) {
                App.e("App.OnLicenseTimer", e);
            }
        }
        /// <summary>
        /// In server mode, when the database is soft offline but the internet is connected again,
        /// it calls onNetworkChange(true). Otherwise it does nothing.
        /// </summary>
        private static void OnConnectivityTimer(object oThis)
        {
            try
            {
                AppData oData = AppData.get();
                if (oData.isLocalMode())
                    return;

                if (oData.isDBSoftOffline() == true && oData.isInternetConnected() == true)
                {
                    App.e("App.OnConnectivityTimer", "call onNetworkChange");
                    oData.onNetworkChange(true);
                }
            }
            catch (System.Exception e) {
                App.e("App.OnConnectivityTimer", e);
            }
        }
        /// <summary>
        /// Listeners are notified only when the count changes. Example: 3 then 3 gives no call, and
        /// 3 then 0 posts one call per listener with nUnread 0.
        /// </summary>
        public void OnUpdateNotificationStatus(int nUnread, bool bManual)
        {
            try
            {
                if(m_nUnreadNotifications != nUnread)
                {
                    m_nUnreadNotifications = nUnread;
                    for (int i = 0; i < m_aFnStatusCallback.Count; i++)
                    {
                        IGetStatusListener oCallbackFn = m_aFnStatusCallback[i];
                        Device.BeginInvokeOnMainThread(() => { if (oCallbackFn != null) { oCallbackFn.onNotificationsChanged(nUnread, bManual); } } );
                    }
                }
            }
            catch (System.Exception e) {
                App.e("App.onUpdateNotificationStatus", e);
            }
        }

        /// <summary>
        /// Names not in the server list are ignored. For a known name, the selected name, both API
        /// URLs and local mode are updated together.
        /// </summary>
        public void setServerName(string szServerName)         {            
            try
            {
                if (m_oAppSettings.m_oServersHash.containsKey(szServerName))
                {
                    m_oAppSettings.m_szServerName = szServerName; 
                    bool bLocal = ZalbeZoAuthData.isLocalServer(szServerName);
                    string szServer = m_oAppSettings.getServerUrl();
                    AppDataLogin.setApiUrl(szServer);
                    ZalbeZoAuthData.setApiUrl(szServer);
                    AppData.get().setLocalMode(bLocal);
                }
            }
            catch (System.Exception e) {
                App.e("App.setServerName", e);
            }
        }
        public string getUserName()                         {   return m_szUserName;                }
        public void setUserName(string szUserName)          {   m_szUserName = szUserName;          }
        public void setFullUserName(string szFullUserName)  {   m_szFullUserName = szFullUserName;  }
        /// <summary>
        /// Returns the selected server name, or an empty string if reading it throws.
        /// </summary>
        public string getServerName()
        {            
            try
            {
                return m_oAppSettings.m_szServerName;
            }
            catch (System.Exception e) {
                App.e("App.getServerName", e);
            }
            return "";
        }

        public Context getContext()     {   return (Context)m_oContext; }
        public object getActivity()     {   return m_oActivity;         }

        public AppSettings getAppSettings()             {   return m_oAppSettings;      }
        public OSNotificationManager getOSNotificationMgr() {   return m_oOSNotificationMgr;    }
        /// <summary>
        /// Records that a notification was tapped. When a page is shown and it is not ShopPage, the
        /// license is renewed and the flag cleared at once. With an empty stack or ShopPage on top,
        /// the flag stays set for start or RestoreBackStack to handle.
        /// </summary>
        public void onOSNotificationReceived(object oSender, EventArgs oEventArgs)
        {
            try
            {
                var oData = (NotificationEventArgs)oEventArgs;
                App.e("App.onOSNotificationReceived", "Notification Tapped: Title: " + oData.Title + "; Message: " + oData.Message);
                m_bOSNotificationReceived = true;
                if (m_aPages.Count > 0)
                {
                    bool bCheckLic = true;
                    Type oBackStack = m_aPages[m_aPages.Count - 1].GetType();
                    if (oBackStack != null && oBackStack.ToString().Equals("PointManVS.ShopPage"))
                        bCheckLic = false;
                    if (bCheckLic == true)
                    {
                        getLicenseMgr().RenewLicense(this);
                        m_bOSNotificationReceived = false;
                    }
                }
            }
            catch (System.Exception e) {
                App.e("App.NotificationReceived", e);
            }
        }
        public LicenseMgr getLicenseMgr()                       {   return m_oLicenseMgr;                   }
        public ProductFeaturesManager getProductFeaturesMgr()   {   return m_oFeaturesMgr;                  }
        /// <summary>
        /// Always false when connected to a server. In local mode it is true unless the license
        /// state is STATE_OK, and it is also true if the check throws.
        /// </summary>
        public bool isPointManFree()
        {
            try
            {
                if (!AppData.get().isLocalMode()) //server restrictions on geoids and epsg
                    return false; 
                return (getLicenseMgr().getState() != LicenseMgr.STATE_OK);
            }
            catch (System.Exception e) {
                App.e("App.isPointManFree", e);
            }
            return true;
        }
        /// <summary>
        /// Converts pixels to dp by dividing by the density, and requires both sides to exceed 500
        /// dp. Example: 1080x1920 px at density 3 gives 360x640 dp, which is not large; 1600x2560
        /// px at density 2 gives 800x1280 dp, which is large.
        /// </summary>
        public bool isLargeScreen()
        {
            bool bLargeScreen = false;
            try
            {
                var oDim = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo;
                double dDensity = oDim.Density; // dp = dip = 1/160 inch
                double lWidthDP = oDim.Width/dDensity; // pixel = dp * (dpi/160) = dp * ppi
                double lHeightDP = oDim.Height/dDensity; //pixel = dp*(dpi/160) = (dp/160) * dpi
                bLargeScreen = (lWidthDP > 500 && lHeightDP > 500);
            }
            catch (System.Exception e) {
                App.e("App.isLargeScreen", e);
            }
            return bLargeScreen;
        }

        /// <summary>
        /// Does nothing when sounds are turned off in the settings or when no OnPlaySound handler
        /// is set.
        /// </summary>
        public static void PlaySound(int nSound)
        {
            try
            {
                if (!get().m_oAppSettings.m_bPlaySound)
                    return;    
                OnPlaySound?.Invoke(nSound);
            }
            catch (System.Exception e) {
                App.e("App.PlaySound", e);
            }
        }

        /// <summary>
        /// Creates the directories listed in webmap_dir.txt, then pairs webmap_files.txt with
        /// webmap_res.txt line by line and copies each embedded resource to its file. Copying stops
        /// at the end of the shorter list. Paths are joined by plain concatenation, so szUnpackDir
        /// and the listed names must supply the separators.
        /// </summary>
        public static void unpackWebFolder(string szUnpackDir)
        {
            App oApp = App.get();
            if (oApp.m_bWebUnpacked)
                return;

            string szDevice = "PointManVS.webmap";
            if (App.isIOS())
                szDevice = "PointManVS.iOS.webmap";
            else if (App.isAndroid())
                szDevice = "PointManVS.Droid.webmap";
            else if (App.isUWP())
                szDevice = "PointManVS.UWP.webmap";
            else if (App.isWPF())
                szDevice = "PointManVS.WPF.webmap";

            Assembly oAssembly = Assembly.GetExecutingAssembly();

            // Directories are created before any file, so File.Create finds every parent
            // directory.
            using (StreamReader oDirReader = new StreamReader(getAssetStream("webmap_dir.txt")))
            {
                string szDir = "";
                while ((szDir = oDirReader.ReadLine()) != null)
                    System.IO.Directory.CreateDirectory(szUnpackDir + szDir);
            }

            using (StreamReader oFilesReader = new StreamReader(getAssetStream("webmap_files.txt")))
            {
                using (StreamReader oResReader = new StreamReader(getAssetStream("webmap_res.txt")))
                {
                    string szFile;
                    string szRes;
                    while ((szFile = oFilesReader.ReadLine()) != null && (szRes = oResReader.ReadLine()) != null)
                    {
                        using(Stream oInStream = oAssembly.GetManifestResourceStream(szDevice + szRes))
                        using(FileStream oOutStream = System.IO.File.Create(szUnpackDir + szFile))
                        {
                            oInStream.CopyTo(oOutStream);
                        }
                    }
                }
            }
            // There is no try block here, so an exception reaches the caller and the flag stays
            // false; a later call unpacks again.
            oApp.m_bWebUnpacked = true;
        }

        /// <summary>
        /// Builds the embedded resource name from the platform prefix; on Android it is
        /// "PointManVS.Droid.Assets." plus the file name. GetManifestResourceStream returns null
        /// when no such resource exists.
        /// </summary>
        public static Stream getAssetStream(string szFileName)
        {
            string szLocation = "PointManVS.Assets.";
            if (App.isIOS())
                szLocation = "PointManVS.iOS.Assets.";
            else if (App.isAndroid())
                szLocation = "PointManVS.Droid.Assets.";
            else if (App.isUWP())
                szLocation = "PointManVS.UWP.Assets.";
            else if (App.isWPF())
                szLocation = "PointManVS.WPF.Assets.";
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(szLocation + szFileName);
        }
        public static string getStandardPhotoDir()
        {
            return Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures).AbsolutePath;       
        }
        public static string getStandardDocumentDir()
        {
            return Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDocuments).AbsolutePath;
        }
        /// <summary>
        /// Uses the stored context's application context, so it needs the constructor to have run.
        /// </summary>
        public static string getPrivateFilesDir()
        {
            return ((Context)get().m_oContext).ApplicationContext.FilesDir.AbsolutePath;
        }
        /// <summary>
        /// These platform checks are constants in this build: Android is true and the others are
        /// false, which selects the Droid resource prefixes.
        /// </summary>
        public static bool isAndroid()  { return (true); }
        public static bool isIOS()  { return (false); }
        public static bool isUWP()  { return (false); }
        public static bool isWPF()  { return (false); }
        /// <summary>
        /// Logs the stack trace, if there is one, and then the message under the same tag. The
        /// message falls back to the exception's Source when it is null. A null tag or exception is
        /// ignored, and failures are swallowed.
        /// </summary>
        public static void e(string szTag, Exception e) {
            try
            {
                if (szTag == null || e == null)
                    return;
                
                string szMsg = e.Message;
                if (szMsg == null)
                    szMsg = e.Source;
                string szStack = e.StackTrace;
                if (szStack != null)
                    App.e(szTag, szStack);
                App.e(szTag, szMsg);
            }
            catch (System.Exception) {
                // Nothing to do
            }

        }
	    /// <summary>
	    /// The lock on the app instance serializes writes, so lines to the Android error log and
	    /// the log file do not interleave between threads. Any exception, including one from the
	    /// lock, is swallowed, so logging never throws.
	    /// </summary>
	    public static void e(string szTag, string szMsg)
		{
            try
            {
                lock (App.g_oApp)
                {
                    if (szMsg == null)
                        szMsg = "";
                    Android.Util.Log.Error(szTag, szMsg);
                    App.get().m_oLog?.Log(
                        DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fff") + " PointManVS " + szTag + ":  " + szMsg
                    );
                }
            }
            catch (System.Exception) {
                // Nothing to do
            }
		}
        /// <summary>
        /// Returns the text for a resource name, or an empty string when there is no app, the name
        /// is missing (KeyNotFoundException) or loading fails. The table is built once, on the
        /// first call. A duplicate name makes Add throw, which leaves the table partly filled.
        /// </summary>
        public static string r(string szResID)
        {
            String szResult = "";
            try
            {
                App act = App.get();
                if (act == null) { return ""; }

                if (act.m_oResourceHash == null)
                { // init once
                    act.m_oResourceHash = new Dictionary<string, string>();
                    using (XmlReader oRead = XmlReader.Create(getAssetStream("AppResources.resw")))
                    {
                        string szKey = "";
                        string szVal = "";
                        bool bPrevDataNode = false;
                        while (oRead.Read())
                        {
                            // The reader reports "data" for both the start and end tags.
                            // bPrevDataNode flips on each one, so only the start tag reads a name
                            // and scans forward to its value.
                            if (oRead.Name == "data")
                            {
                                if (bPrevDataNode == true)
                                {
                                    bPrevDataNode = false;
                                } 
                                else 
                                {
                                    bPrevDataNode = true;
                                    szKey = oRead.GetAttribute("name");
                                    while (oRead.Read())
                                    {
                                        if (oRead.Name == "value")
                                        {
                                            // Moves from the value element to its text node, whose
                                            // Value is the resource text.
                                            oRead.Read(); 
                                            szVal = oRead.Value;
                                            act.m_oResourceHash.Add(szKey, szVal);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                szResult = act.m_oResourceHash[szResID];
            }
            catch (System.Exception e) {
                App.e("App.r", e);
            }
            return szResult;
        }
    }
}
