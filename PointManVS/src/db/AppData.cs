/*
 * Holds a single shared application state object that owns the local databases, restores and saves
 * session settings, and builds the service URLs the client calls. onInitAppDataState reads saved
 * settings while holding a lock on the settings object. It opens the local search report database
 * and rebuilds the login account, and when the OpenPM flag is set it also restores map state;
 * afterwards it reopens the project reader's current map. onSaveAppDataState is its counterpart:
 * it closes the local search report database and writes back map state and the account name. The
 * database getters create their objects on first use and share them, while the reader and writer
 * getters return a new object on each call. The URL builders choose between the TransparentEarth,
 * GME, QUATATO and AWS roots, pass string arguments through StrUtils.encodeUrl, and return an
 * empty string for AWS-only operations when isAWS() is false.
 */
using PointManVS.auth;
using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;
using System;
using Android.OS;
using System.IO;

namespace PointManVS.db
{
    public partial class AppData : AppDataLogin
    {
        /// <summary>
        /// The shared instance, created on the first call to get() and returned by every later
        /// call; the private constructor keeps other code from creating another.
        /// </summary>
        private static AppData g_oThis = null;

        /// <summary>
        /// Created lazily by getProjectReader; onInitAppDataState asks it for the current project's
        /// map id so that map can be reopened at start-up.
        /// </summary>
        protected ProjectReader m_oProjectReader = null;
        /// <summary>
        /// Constructed on first request by getNotificationDB and kept for the life of the instance;
        /// nothing in this class closes or resets it.
        /// </summary>
        protected NotificationDB m_oNotificationDB = null;
        /// <summary>
        /// Shared search report database; this class only constructs it and never calls open on it.
        /// getDataDictionaryWriter and getUserLayerWriter pass this same object to every writer
        /// they build.
        /// </summary>
        protected SearchReportDB m_oSearchReportDB = null;
        protected SearchReportDB m_oLocalSearchReportDB = null; // Local at device _Local is as loaded from map yet to be modfied by user actions
        /// <summary>
        /// Opened once, with the cache's project database file and map directory, when first
        /// requested; closeLocalProjectDB sets it back to null so the next getLocalProjectDB builds
        /// and opens a new one.
        /// </summary>
        protected LocalProjectDB m_oLocalProjectDB = null;

        /// <summary>
        /// Content types, HTTP verbs and encoding names, shared as public constants for building
        /// requests.
        /// </summary>
        public const string MIME_JSON = "application/json";
        public const string MIME_JPEG = "image/jpeg";
        public const string MIME_PNG  = "image/png";
        public const string MIME_PDF  = "application/pdf";
        public const string MIME_XML  = "application/xml";
        public const string MIME_HTML = "text/html";
        public const string MIME_TEXT = "text/plain";
        public const string HTTP_POST   = "POST";
        public const string HTTP_PUT    = "PUT";
        public const string HTTP_DELETE = "DELETE";
        public const int MAX_AWS_PAYLOAD = 10000000;
        public const string ENCODING_UTF8 = "UTF-8";
        public const string ENCODING_BIN  = "binary";
        /// <summary>
        /// Page size constant for feature reads; GetSearchUrl takes its count as a parameter rather
        /// than reading this value.
        /// </summary>
        public const int FEATURES_PER_PAGE = 50;

        // URL methods for AppDataClient
        protected const string MAP_FN                 = "maps";
        /// <summary>
        /// Several builders below write segments such as "maps/", "layers/" and "tables/" as
        /// literals with a trailing slash instead of using these constants, so changing a constant
        /// here does not change GetMapUrl, GetLayerUrl or GetTableUrl.
        /// </summary>
        protected const string LAYER_FN               = "layers";
        protected const string TABLE_FN               = "tables";
        protected const string ASSET_FN               = "assets";
        protected const string LOCAL_FN               = "local";
        protected const string MAPFILE_FN             = "MapFile";
        protected const string MAPFILE_GET_FN         = "GetFile";
        protected const string MAPFILE_GETBUCKET_FN   = "GetFileBucket";
        protected const string MAPFILE_ROTATE_FN      = "Rotate";
        protected const string MAPFILE_NEW_FN         = "Create";
        protected const string MAPFILE_UPDATE_FN      = "Update";
        protected const string MAPFILE_DELETE_FN      = "Delete";
        protected const string MASTERFORM_FN          = "MasterForm";
        protected const string MAPCONFIG_FN           = "MapConfig";
        protected const string HELPFILE_FN            = "HelpFile";
        protected const string FORMDATA_FN            = "FormData";
        protected const string FORMDATA_UPDATE_FN     = "Update";
        protected const string FORMDATA_DELETE_FN     = "Delete";
        protected const string FORMDATA_FEATURES_FN   = "Features";            // project server reference by reference   
        protected const string FEATURE_FN             = "features";            // project server feature by feature
        protected const string FEATURE_NEW_FN         = "batchInsert";
        protected const string FEATURE_UPDATE_FN      = "batchPatch";
        protected const string FEATURE_DELETE_FN      = "batchDelete";
        protected const string FEATURE_GET_FN2        = "FeatureGet";          // project server reference by reference
        protected const string FEATURE_NEW_FN2        = "FeaturesInsert";
        protected const string FEATURE_UPDATE_FN2     = "FeaturesUpdate";
        protected const string FEATURE_DELETE_FN2     = "FeaturesDelete";
        protected const string LOCATION_FN            = "Location";
        protected const string STATUS_FN              = "Status";
        protected const string SEARCH_FN              = "Search";
        protected const string SEARCH_REPORT_FN       = "Report";
        protected const string SEARCH_REPORTS_FN      = "Reports";
        protected const string SEARCH_REPORTS_NEW_RECORD_FN   = "CreateRecord";
        protected const string SEARCH_REPORTS_UPDATE_RECORD_FN = "UpdateRecord";
        protected const string SEARCH_REPORTS_UPDATE_RECORD_LIST_FN = "UpdateRecords";
        protected const string SEARCH_REPORTS_DELETE_RECORD_FN = "DeleteRecord";

        protected const string GMAP_TILE_FN           = "GTile";
        protected const string NOTIFICATION_FN        = "Notification";
        protected const string NOTIFICATION_UPDATE_FN = "Update";
        protected const string NOTIFICATION_DELETE_FN = "Delete";
        /// <summary>
        /// Starts with '&amp;', so it can only follow a URL that already has a query string.
        /// </summary>
        protected const string AUTH                   = "&access_token=";

        // OpenSearch URL Methods
        protected const string RASTER_COLLECTION_FN   = "rasterCollections"; 
        protected const string RASTER_FN              = "rasters"; 

        public const int TILE_DATA_ZOOM_MAIN = 15; // 15 yields close to 1 M pixels with 4 maps
        /// <summary>
        /// Wide zoom paired with TILE_DATA_ZOOM_MAIN; each zoom level halves tile width, so a
        /// zoom-9 tile spans 2^(15-9) = 64 zoom-15 tiles across.
        /// </summary>
        public const int TILE_DATA_ZOOM_WIDE = 9;

        // AWS URL methods
        protected const string AWS_FEATURE_FN            = "rest/features/";
        protected const string AWS_DICTIONARY_FN         = "rest/dictionaries";
        protected const string AWS_DICTIONARY_SYSTEMS_FN = "rest/systems";
        protected const string AWS_DICTIONARY_COMPONENTS_FN = "rest/components";
        protected const string AWS_DICTIONARY_ATTRIBUTES_FN = "rest/component-attributes";
        protected const string AWS_DICTIONARY_ATTRIBUTE_PICKLISTS_FN = "rest/pick-lists";
        protected const string AWS_SEARCH_FN             = "search/features/agg/fields";
        protected const string AWS_SEARCH_PICK_FN        = "search/features/agg/suggestions";
        protected const string AWS_SEARCH_SUB_FN         = "search/features";
        protected const string AWS_SEARCH_FIELD_PICK_FN  = "search/features/agg/fieldvalues/";

        public const string AWS_SEARCH_REPORT_ID         = "5558165c-c558-4346-8b32-439eecacb90b"; // report UUIDs use are not stored in database
        /// <summary>
        /// GetAwsSearchUrl compares a report id with the first, second and fourth of these ids by
        /// string equality. AWS_SEARCH_SUB_REPORT_ID has no branch of its own and reaches
        /// AWS_SEARCH_SUB_FN through the fallback, like any unknown id.
        /// </summary>
        public const string AWS_SEARCH_PICK_REPORT_ID    = "6668165c-c558-4346-8b32-439eecacb90b";
        public const string AWS_SEARCH_SUB_REPORT_ID     = "7778165c-c558-4346-8b32-439eecacb90b";
        public const string AWS_SEARCH_FIELD_PICK_REPORT_ID = "8888165c-c558-4346-8b32-439eecacb90b";

        // GMAP tile URL methods
        protected const string AWS_MTILE_FN           = "/geo/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&format=image%2Fpng&CRS=EPSG%3A900913&TRANSPARENT=TRUE&TILED=true&&STYLES=&WIDTH=256&HEIGHT=256&BBOX=";
        /// <summary>
        /// Tile edge in pixels, the same 256 as the WIDTH and HEIGHT in AWS_MTILE_FN, whose BBOX
        /// value is left for the caller to append.
        /// </summary>
        public const double TILE_SIZE = 256;
        /// <summary>
        /// Spherical Mercator ground resolution at zoom 0, in metres per pixel of a 256-pixel tile,
        /// matching the EPSG:900913 CRS in AWS_MTILE_FN; each zoom level halves it, giving about
        /// 4.78 at TILE_DATA_ZOOM_MAIN (15).
        /// </summary>
        public const double INITIAL_RESOLUTION = 156543.03392804097;
        /// <summary>
        /// Half the projected world width in metres for that projection; projected x and y range
        /// from minus to plus this value.
        /// </summary>
        public const double ORIGIN_SHIFT       = 20037508.342789244;


        // =================== Instance Management Methods ===================
        private AppData() {}

		// AppData - Returns the only AppData object
		public static AppData get()
		{
			// Creation happens only when no instance exists, so every later caller receives the
			// object made by the first call.
			if (g_oThis == null)
			{
                g_oThis = new AppData();
			}
			return g_oThis;
		}

        /// <summary>
        /// Exposes the cache that supplies the user id, the cache directories and the local
        /// database file paths used below.
        /// </summary>
        public AppDataCacheTx getCache() { return m_oCache; }

        /// <summary>
        /// Restores the session at start-up. This method and onSaveAppDataState both lock the
        /// settings object they obtain before reading or writing it. OpenMap is called after the
        /// lock is released. Any exception is logged and ends the restore at the point where it was
        /// thrown.
        /// </summary>
        public void onInitAppDataState()
        {
            try
            {
                IsolatedStorageSettings oAppSettings = IsolatedStorageSettings.ApplicationSettings;
                if (oAppSettings != null)
                {
                    lock (oAppSettings)
                    {
                        // OpenPM is read first but checked only after the account is restored; the
                        // local search database and the account are restored whatever its value.
                        bool bOpenPM = oAppSettings.GetBoolean("OpenPM", false);

                        // A failure here is logged inside openLocalSearchReportDB and does not
                        // stop the rest of the restore.
                        openLocalSearchReportDB();

                        string szAcctName = oAppSettings.GetString("AccountName", "");
                        // An empty AccountName, which onSaveAppDataState writes when no account
                        // was logged in, skips the whole account restore and leaves
                        // m_oLoginAccount as it was.
                        if (szAcctName.Length != 0)
                        {
                            // An existing account object is reused, and only its name is
                            // overwritten.
                            if (m_oLoginAccount == null)
                            {
                                m_oLoginAccount = new UserAccount();
                            }
                            m_oLoginAccount.m_szName = szAcctName;
                            string szServerName = ZalbeZoAuthData.getServerName(szAcctName);
                            string szAcctUser = ZalbeZoAuthData.getUserName(szAcctName);
                            // Principal and services strings are stored per server and user: for
                            // server S and user U the keys are Auth_Principle_S_U and
                            // Auth_Services_S_U. A missing key yields an empty string, which is
                            // still passed to onGetServicesComplete.
                            string szPrinciple = oAppSettings.GetString("Auth_Principle_" + szServerName + "_" + szAcctUser, "");
                            string szAccounts = oAppSettings.GetString("Auth_Services_" + szServerName + "_" + szAcctUser, "");
                            m_szPrinciple = szPrinciple;
                            onGetServicesComplete(szAccounts);
                        }

                        // Map-related state is restored only when OpenPM is true; otherwise local
                        // mode, user id, ACL and the map list keep their current values.
                        if (bOpenPM)
                        {
                            bool bIsLocalMode = oAppSettings.GetBoolean("IsLocalMode", false);
                            setLocalMode(bIsLocalMode);

                            string szUserName = oAppSettings.GetString("Username", "");
                            // An empty Username leaves the cache's user id unchanged.
                            if (szUserName.Length != 0)
                            {
                                m_oCache.setUserID(szUserName);
                            }

                            m_szMapsAcl = oAppSettings.GetString("MapsAcl", "");
                            string szMaps = oAppSettings.GetString("Maps", "");
                            // The map list is stored as a single JSON array string; an empty
                            // string skips parsing.
                            if (szMaps.Length != 0)
                            {
                                try
                                {
                                    // A parse failure, or a first value that is not a JSONArray,
                                    // throws; the error is logged, m_oMaps is left unchanged and
                                    // the outer restore continues. A null result is also ignored.
                                    JSONTokener container = new JSONTokener(szMaps);
                                    JSONArray oMaps = (JSONArray)container.NextValue();
                                    if (oMaps != null)
                                    {
                                        m_oMaps = oMaps;
                                    }
                                }
                                catch (Exception oEx)
                                {
                                    App.e("AppData.onInitializeAppData", oEx);
                                }
                            }
                        }
                    }

                    // Runs whether or not OpenPM was set: if the project reader reports a current
                    // map id, that map is reopened, and a null or empty id skips this step.
                    ProjectReader oReader = getProjectReader();
                    if (oReader != null)
                    {
                        string szMapID = oReader.getCurrentProjectMapID();
                        if (szMapID != null && szMapID.Length > 0)
                        {
                            OpenMap(szMapID); // Performs open on map id and if successful the project id
                        }
                    }
                }
            }
            catch (Exception oEx)
            {
                App.e("AppData.onInitAppDataState", oEx);
            }
        }

        /// <summary>
        /// Saves the session for the next onInitAppDataState. Only IsLocalMode, Maps, MapsAcl and
        /// AccountName are written; OpenPM, Username and the Auth_ keys are read at start-up but
        /// not written here.
        /// </summary>
        public void onSaveAppDataState()
        {
            try
            {
                IsolatedStorageSettings oAppSettings = IsolatedStorageSettings.ApplicationSettings;
                if (oAppSettings != null)
                {
                    lock (oAppSettings)
                    {
                        bool bOpenPM = oAppSettings.GetBoolean("OpenPM", false);
                        // The local search report database is closed before any value is written,
                        // so it is closed even if a later step throws.
                        closeLocalSearchReportDB();
                        // With OpenPM false, map state is saved as false and empty strings, so the
                        // next start restores no maps even if OpenPM is turned on later. If
                        // m_oMaps were null while OpenPM is true, ToString would throw, the catch
                        // would log it and Commit would not be reached.
                        oAppSettings.PutBoolean("IsLocalMode", bOpenPM ? isLocalMode() : false);
                        oAppSettings.PutString("Maps", bOpenPM ? m_oMaps.ToString() : "");
                        oAppSettings.PutString("MapsAcl", bOpenPM ? m_szMapsAcl : "");
                        // Written whatever the value of OpenPM; with no account it stores an empty
                        // string, which makes the next start skip the account restore.
                        oAppSettings.PutString("AccountName", m_oLoginAccount != null ? m_oLoginAccount.m_szName : "");

                        oAppSettings.Commit(); // user will be prompted to log in after closed by user
                    }
                }
            }
            catch (Exception oEx)
            {
                App.e("AppData.onSaveAppDataState", oEx);
            }
        }

        /// <summary>
        /// Calls the getter only for its side effect of creating and opening the local database;
        /// the returned object is discarded and any failure is logged, not thrown.
        /// </summary>
        public void openLocalSearchReportDB()
        {
            try
            {
                getLocalSearchReportDB();
            }
            catch (Exception oEx)
            {
                App.e("AppData.openLocalSearchReportDB", oEx);
            }
        }

        /// <summary>
        /// Goes through getLocalSearchReportDB, so a database that is not open is opened first and
        /// then closed. The field keeps the object, so a later getLocalSearchReportDB reopens the
        /// same instance.
        /// </summary>
        public void closeLocalSearchReportDB()
        {
            try
            {
                getLocalSearchReportDB().close();
            }
            catch (Exception oEx)
            {
                App.e("AppDAta.closeLocalSearchReportDB", oEx);
            }
        }


        /// <summary>
        /// Creates one ProjectReader on the first call and returns that same reader on every later
        /// call.
        /// </summary>
        public ProjectReader getProjectReader()
        {
            if (m_oProjectReader == null)
            {
                m_oProjectReader = new ProjectReader();
            }
            return m_oProjectReader;
        }

        /// <summary>
        /// The notification and search report getters follow the same create-on-first-call pattern;
        /// neither of them calls open on the object it returns.
        /// </summary>
        public override NotificationDB getNotificationDB()
        {
            if (m_oNotificationDB == null)
            {
                m_oNotificationDB = new NotificationDB();
            }
            return m_oNotificationDB;
        }

        public override SearchReportDB getSearchReportDB()
        {
            if (m_oSearchReportDB == null)
            {
                m_oSearchReportDB = new SearchReportDB();
            }
            return m_oSearchReportDB;
        }

        /// <summary>
        /// Unlike getSearchReportDB, this getter also opens the database, using the cache's local
        /// search report file, whenever it finds it closed. Exceptions from construction or opening
        /// are not caught here; the open and close wrappers above catch them.
        /// </summary>
        public override SearchReportDB getLocalSearchReportDB()
        {
            if (m_oLocalSearchReportDB == null)
            {
                m_oLocalSearchReportDB = new SearchReportDB();
            }
            if (!m_oLocalSearchReportDB.isOpen())
            {
                m_oLocalSearchReportDB.open(m_oCache.getLocalSearchReportDbFile());
            }
            return m_oLocalSearchReportDB;
        }

        /// <summary>
        /// Opening happens only when the object is created; unlike getLocalSearchReportDB there is
        /// no isOpen check, so reopening depends on closeLocalProjectDB clearing the field.
        /// </summary>
        public LocalProjectDB getLocalProjectDB()
        {
            if (m_oLocalProjectDB == null)
            {
                m_oLocalProjectDB = new LocalProjectDB();
                string szDbFile = m_oCache.getLocalProjectDbFile();
                string szMapDir = m_oCache.getMapDir();
                m_oLocalProjectDB.open(szDbFile, szMapDir);
            }
            return m_oLocalProjectDB;
        }

        /// <summary>
        /// Does nothing if no database was created. If close throws, the null assignment is
        /// skipped, the failure is logged and the field still refers to the old object.
        /// </summary>
        public void closeLocalProjectDB()
        {
            try
            {
                if (m_oLocalProjectDB != null)
                {
                    m_oLocalProjectDB.close();
                    m_oLocalProjectDB = null;
                }
            }
            catch (Exception oEx)
            {
                App.e("AppData.closeLocalProjectDB", oEx);
            }
        }

        /// <summary>
        /// Returns a new reader on each call rather than a shared one; getAppDataWriter below does
        /// the same with a new writer.
        /// </summary>
        public AppDataReader getAppDataReader()
        {
            return new GeoReader();
        }

        public AppDataWriter getAppDataWriter()
        {
            return new GeoWriter();
        }

        /// <summary>
        /// Builds a writer from the shared cache, the shared search report database and a new
        /// reader; the cast to GeoReader holds because getAppDataReader constructs a GeoReader.
        /// Returns null if any step throws, so callers must check the result.
        /// </summary>
        public DataDictionaryWriter getDataDictionaryWriter()
        {
            DataDictionaryWriter oWriter = null;
            try
            {
                AppDataCacheTx oCache = m_oCache;
                SearchReportDB oSearchDB = getSearchReportDB();
                GeoReader oReader = (GeoReader)getAppDataReader();
                oWriter = new DataDictionaryWriter(oCache, oSearchDB, oReader);
            }
            catch (Exception oEx)
            {
                App.e("AppData.getDataDictionaryWriter", oEx);
            }
            return oWriter;
        }

        /// <summary>
        /// Built the same way as getDataDictionaryWriter, so both writer kinds share the one cache
        /// and search report database.
        /// </summary>
        public UserLayerWriter getUserLayerWriter()
        {
            UserLayerWriter oWriter = null;
            try
            {
                AppDataCacheTx oCache = m_oCache;
                SearchReportDB oSearchDB = getSearchReportDB();
                GeoReader oReader = (GeoReader)getAppDataReader();
                oWriter = new UserLayerWriter(oCache, oSearchDB, oReader);
            }
            catch (Exception oEx)
            {
                App.e("AppData.getUserLayerWriter", oEx);
            }
            return oWriter;
        }

        /// <summary>
        /// Title-cases the model and the manufacturer and joins them with a space; on failure the
        /// result is an empty string, not null.
        /// </summary>
        public static string getDeviceName()
        {
            string szName = "";
            try
            {
                szName = StrUtils.toTitleCase(Build.Model) + " " + StrUtils.toTitleCase(Build.Manufacturer);  // Model includes manufacturer, this is not good
            }
            catch (Exception oEx)
            {
                App.e("AppData.getDeviceName", oEx);
            }
            return szName;
        }

        /// <summary>
        /// Creates the platform photo directory and its PointMan subfolder as needed and returns
        /// the subfolder. If checking or creating the parent throws, the parent path is returned;
        /// if getStandardPhotoDir itself throws, null is returned.
        /// </summary>
        public static string getPhotosDir()
        {
            string szDir = null;
            try
            {
                szDir = App.getStandardPhotoDir();

                // Makes sure this directory exists
                if (!Directory.Exists(szDir))
                {
                    Directory.CreateDirectory(szDir);
                }

                szDir = Path.Combine(szDir, "PointMan");
                if (!Directory.Exists(szDir))
                {
                    Directory.CreateDirectory(szDir);
                }
            }
            catch (Exception oEx)
            {
                App.e("AppData.getPhotosDir", oEx);
            }
            return szDir;
        }

        /// <summary>
        /// Same pattern as getPhotosDir on the document directory; the geoid, help, settings and
        /// registration helpers all build on its result.
        /// </summary>
        public static string getDocumentsDir()
        {
            string szDir = null;
            try
            {
                szDir = App.getStandardDocumentDir();

                // Makes sure this directory exists
                if (!Directory.Exists(szDir))
                {
                    Directory.CreateDirectory(szDir);
                }

                szDir = Path.Combine(szDir, "PointMan"); // "Samsung Tab 2/Documents/PointMan"
                if (!Directory.Exists(szDir))
                {
                    Directory.CreateDirectory(szDir);
                }
            }
            catch (Exception oEx)
            {
                App.e("AppData.getDocumentsDir", oEx);
            }
            return szDir;
        }

        /// <summary>
        /// Geoid folder inside the PointMan documents folder, created on demand; a null documents
        /// path makes Path.Combine throw, which is logged, and null is returned.
        /// </summary>
        public static string getTopLevelGeoidDir()
        {
            string szDir = null;
            try
            {
                string szMyDocsDir = getDocumentsDir();
                szDir = Path.Combine(szMyDocsDir, "Geoid");
                if (!Directory.Exists(szDir))
                {
                    Directory.CreateDirectory(szDir);
                }
            }
            catch (Exception oEx)
            {
                App.e("AppData.getGeoidDir", oEx);
            }
            return szDir;
        }


        /// <summary>
        /// Reads only the first line of geoids.txt and parses it as one JSON array. A missing file
        /// or an empty first line returns the empty array created at the start. If the first value
        /// is not an array, the cast fails, the failure is logged and that empty array is returned.
        /// </summary>
        public static JSONArray getGeoidList()
        {
            JSONArray oList = new JSONArray();
            try
            {
                string szMyDocsDir = getTopLevelGeoidDir();  // Documents/PointMan/Geoid/geoids.txt
                string szFile = Path.Combine(szMyDocsDir, "geoids.txt");
                if (File.Exists(szFile))
                {
                    using (var oReader = new StreamReader(szFile))
                    {
                        string szText = oReader.ReadLine();
                        if (szText != null && szText.Length > 0)
                        {
                            JSONTokener container = new JSONTokener(szText);
                            oList = (JSONArray)container.NextValue();
                        }
                    }
                }
            }
            catch (Exception oEx)
            {
                App.e("AppData.getGeoidList", oEx);
            }
            return oList;
        }

        /// <summary>
        /// Parses registration.txt from the PointMan documents folder; any exception while parsing
        /// is logged and null is returned.
        /// </summary>
        public static JSONObject getPMRegistrationData()
        {
            try
            {
                string szRestored = getRegistrationFile();
                return JsonUtils.ParseFile(szRestored);
            }
            catch (Exception oEx)
            {
                App.e("AppData.getPMRegistrationData", oEx);
            }
            return null;
        }



        /// <summary>
        /// Help folder under the PointMan documents folder, created on demand; null if any step
        /// throws.
        /// </summary>
        public static string getHelpDir()
        {
            string szDir = null;
            try
            {
                string szMyDocsDir = getDocumentsDir();
                szDir = Path.Combine(szMyDocsDir, "Help");
                if (!Directory.Exists(szDir))
                {
                    Directory.CreateDirectory(szDir);
                }
            }
            catch (Exception oEx)
            {
                App.e("AppData.getHelpDir", oEx);
            }
            return szDir;
        }

        public string getTopCacheDir()
        {
            return m_oCache.getTopCacheDir();
        }

        /// <summary>
        /// OpenFile folder under the cache's top directory, created on demand; null if the cache
        /// lookup or directory creation throws.
        /// </summary>
        public string getOpenFileDir()
        {
            string szDir = null;
            try
            {
                string szCache = getTopCacheDir();
                szDir = Path.Combine(szCache, "OpenFile");
                if (!Directory.Exists(szDir))
                {
                    Directory.CreateDirectory(szDir);
                }
            }
            catch (Exception oEx)
            {
                App.e("AppData.getOpenFileDir", oEx);
            }
            return szDir;
        }

        /// <summary>
        /// Unlike the other file helpers, the log path sits directly in the platform document
        /// directory, not in the PointMan subfolder; the directory is created but the file is not.
        /// </summary>
        public static string getSaveLogFile()
        {
            string szFile = null;
            try
            {
                string szDir = App.getStandardDocumentDir();
                if (!Directory.Exists(szDir))
                {
                    Directory.CreateDirectory(szDir);
                }
                szFile = Path.Combine(szDir, "PointManLog.txt");
            }
            catch (Exception oEx)
            {
                App.e("AppData.getSaveLogFile", oEx);
            }
            return szFile;
        }

        /// <summary>
        /// Returns a path only; neither settings.txt here nor registration.txt below is checked or
        /// created.
        /// </summary>
        public static string getSettingsFile()
        {
            string szFile = null;
            try
            {
                szFile = Path.Combine(getDocumentsDir(), "settings.txt");
            }
            catch (Exception oEx)
            {
                App.e("AppData.getSettingsFile", oEx);
            }
            return szFile;
        }

        public static string getRegistrationFile()
        {
            string szFile = null;
            try
            {
                szFile = Path.Combine(getDocumentsDir(), "registration.txt");
            }
            catch (Exception oEx)
            {
                App.e("AppData.getRegistration", oEx);
            }
            return szFile;
        }

        /// <summary>
        /// The sketch image helpers use fixed file names in the photos folder, so each helper
        /// returns the same path on every call.
        /// </summary>
        public static string getViewerSketchMapFile()
        {
            string szFile = null;
            try
            {
                szFile = Path.Combine(getPhotosDir(), "viewer_skt_map.jpg");
            }
            catch (Exception oEx)
            {
                App.e("AppData.getViewerSketchMapFile", oEx);
            }
            return szFile;
        }

        public static string getViewerSketchGridMapFile()
        {
            string szFile = null;
            try
            {
                szFile = Path.Combine(getPhotosDir(), "viewer_skt_grid_map.jpg");
            }
            catch (Exception oEx)
            {
                App.e("AppData.getViewerSketchGridMapFile", oEx);
            }
            return szFile;
        }

        public static string getViewerSketchGridPaperFile()
        {
            string szFile = null;
            try
            {
                szFile = Path.Combine(getPhotosDir(), "viewer_skt_grid_paper.jpg");
            }
            catch (Exception oEx)
            {
                App.e("AppData.getViewerSketchGridPaperFile", oEx);
            }
            return szFile;
        }

        /// <summary>
        /// Returns the list that onInitAppDataState restores and that onSaveAppDataState
        /// serialises.
        /// </summary>
        public JSONArray GetMaps()
        {
            return m_oMaps;
        }

        public string GetMapsAcl()
        {
            return m_szMapsAcl;
        }

        // This url must match the account for the authToken and secret key
        protected string GetBaseUrl()
        {
            // Selects the TransparentEarth root when that flag is set and the GME root otherwise;
            // builders that append GetBaseUrlParam rely on both methods reading the same flag.
            if (m_bIsUsingTransparentEarth)
            {
                return TE_API_URL;
            }
            return GME_API_URL;
        }

        public string GetAPIUrl()
        {
            // Returns the QUATATO root whichever backend is selected.
            return QUATATO_API_URL;
         }

        // This url parameter must match the account for the authToken and secret key
        protected string GetBaseUrlParam()
        {
            // TransparentEarth gets no query suffix. Otherwise the string starts with '?' and
            // carries the project, the key and the current m_szAuthToken, so the path it follows
            // must not already contain a query. The token is appended without encoding.
            if (m_bIsUsingTransparentEarth)
            {
                return "";
            }
            return "?projectId=YOUR_GME_PROJECT_ID&key=" + "YOUR_GME_API_KEY" + "&" + "access_token=" + m_szAuthToken;
        }

        protected string GetServersUrl()
        {
            return QUATATO_API_URL + LOCAL_FN + "/GetServers";
        }
        /// <summary>
        /// License request on the QUATATO local path with five query parameters, each passed
        /// through StrUtils.encodeUrl; MakeApplePurchaseUrl below uses the same parameter set and
        /// differs only in the method name.
        /// </summary>
        protected string GetLicenseUrl(string szUserName, string szEmail, string szDeviceID, string szInstallID, string szDeviceName)
        {
            return QUATATO_API_URL + LOCAL_FN + "/GetLicense"
                + "?UserName=" + StrUtils.encodeUrl(szUserName)
                + "&Email=" + StrUtils.encodeUrl(szEmail)
                + "&DeviceID=" + StrUtils.encodeUrl(szDeviceID)
                + "&InstallID=" + StrUtils.encodeUrl(szInstallID)
                + "&DeviceName=" + StrUtils.encodeUrl(szDeviceName);
        }

        protected string MakeApplePurchaseUrl(string szUserName, string szEmail, string szDeviceID, string szInstallID, string szDeviceName)
        {
            return QUATATO_API_URL + LOCAL_FN + "/MakeApplePurchase"
                + "?UserName=" + StrUtils.encodeUrl(szUserName)
                + "&Email=" + StrUtils.encodeUrl(szEmail)
                + "&DeviceID=" + StrUtils.encodeUrl(szDeviceID)
                + "&InstallID=" + StrUtils.encodeUrl(szInstallID)
                + "&DeviceName=" + StrUtils.encodeUrl(szDeviceName);
        }

        protected string GetUpdateUrl(string szMapID)
        {
            // The map id is the only parameter: QUATATO_API_URL + "local/GetUpdate?MapID="
            // followed by the encoded id.
            return QUATATO_API_URL + LOCAL_FN + "/GetUpdate"
                + "?MapID=" + StrUtils.encodeUrl(szMapID);
        }

        protected string GetNewWorkspaceUrl()
        {
            // This builder and every project and dictionary builder below return an empty string
            // when isAWS() is false, so callers must treat an empty result as an operation the
            // current backend does not provide.
            if (isAWS())
            {
                return PROJECT_SERVICE_URL + "rest/projects/geo";
            }
            else
            {
                return "";
            }
        }
        protected string GetDeleteWorkspaceUrl(string szProjectUUID)
        {
            if (isAWS())
            {
                // Workspace delete appends "/geo" after the project id, so for project u this
                // gives rest/projects/u/geo, while GetDeleteProjectUrl gives rest/projects/u.
                return PROJECT_SERVICE_URL + "rest/projects/" + StrUtils.encodeUrl(szProjectUUID) + "/geo";
            }
            else
            {
                return "";
            }
        }

        protected string GetNewProjectUrl()
        {
            if (isAWS())
            {
                return PROJECT_SERVICE_URL + "rest/projects";
            }
            else
            {
                return "";
            }
        }

        protected string GetUpdateProjectUrl()
        {
            // Returns the same rest/projects address as GetNewProjectUrl; the URL does not
            // distinguish an update from a create.
            if (isAWS())
            {
                return PROJECT_SERVICE_URL + "rest/projects";
            }
            else
            {
                return "";
            }
        }

        protected string GetDeleteProjectUrl(string szProjectUUID)
        {
            if (isAWS())
            {
                return PROJECT_SERVICE_URL + "rest/projects/" + StrUtils.encodeUrl(szProjectUUID);
            }
            else
            {
                return "";
            }
        }

        //        The AWs apis work slightly differently (similar) since the dictionary includes rather than references underlying items
        protected string GetDictionariesUrl()
        {
            if (isAWS())
            {
                // The listing call is the only dictionary URL here that adds a query, asking for
                // the flat form.
                return DICTIONARY_SERVICE_URL + "rest/dictionaries?flat=true";
            }
            else
            {
                return "";
            }
        }

        protected string GetDictionaryUrl(string szDictionaryUUID)
        {
            if (isAWS())
            {
                return DICTIONARY_SERVICE_URL + "rest/dictionaries/" + StrUtils.encodeUrl(szDictionaryUUID);
            }
            else
            {
                return "";
            }
        }

        protected string GetNewDictionaryUrl(string szCopyDictionaryUUID)
        {
            if (isAWS())
            {
                // A new dictionary is made by copying an existing one, whose id goes in the path
                // after dictionaries/copy/.
                return DICTIONARY_SERVICE_URL + "rest/dictionaries/copy/" + StrUtils.encodeUrl(szCopyDictionaryUUID);
            }
            else
            {
                return "";
            }
        }

        protected string GetUpdateDictionaryUrl()
        {
            if (isAWS())
            {
                // Carries no id: the update goes to the collection address held in
                // AWS_DICTIONARY_FN.
                return DICTIONARY_SERVICE_URL + AWS_DICTIONARY_FN;
            }
            else
            {
                return "";
            }
        }

        protected string GetNewSystemUrl()
        {
            if (isAWS())
            {
                return DICTIONARY_SERVICE_URL + AWS_DICTIONARY_SYSTEMS_FN;
            }
            else
            {
                return "";
            }
        }

        protected string GetUpdateSystemUrl(string szSystemUUID)
        {
            if (isAWS())
            {
                // Update and delete for a system share the address rest/systems/<id>; components,
                // attributes and pick lists below follow the same pairing.
                return DICTIONARY_SERVICE_URL + "rest/systems/" + StrUtils.encodeUrl(szSystemUUID);
            }
            else
            {
                return "";
            }
        }

        protected string GetUpdateSystemOrderUrl(string szDictUUID)
        {
            if (isAWS())
            {
                // Reordering is addressed through the parent: systems are reordered through their
                // dictionary, components through their system and attributes through their
                // component.
                return DICTIONARY_SERVICE_URL + "rest/dictionaries/" + StrUtils.encodeUrl(szDictUUID) + "/reorderSystems";
            }
            else
            {
                return "";
            }
        }

        protected string GetDeleteSystemUrl(string szSystemUUID)
        {
            if (isAWS())
            {
                return DICTIONARY_SERVICE_URL + "rest/systems/" + StrUtils.encodeUrl(szSystemUUID);
            }
            else
            {
                return "";
            }
        }



        protected string GetNewComponentUrl()
        {
            if (isAWS())
            {
                // Create calls for systems, components, attributes and pick lists go to the bare
                // collection path in the matching AWS_DICTIONARY_ constant, with no id.
                return DICTIONARY_SERVICE_URL + AWS_DICTIONARY_COMPONENTS_FN;
            }
            else
            {
                return "";
            }
        }

        protected string GetUpdateComponentUrl(string szComponentUUID)
        {
            if (isAWS())
            {
                return DICTIONARY_SERVICE_URL + "rest/components/" + StrUtils.encodeUrl(szComponentUUID);
            }
            else
            {
                return "";
            }
        }

        protected string GetUpdateComponentOrderUrl(string szSystemUUID)
        {
            if (isAWS())
            {
                return DICTIONARY_SERVICE_URL + "rest/systems/" + StrUtils.encodeUrl(szSystemUUID) + "/reorderComponents";
            }
            else
            {
                return "";
            }
        }

        protected string GetDeleteComponentUrl(string szComponentUUID)
        {
            if (isAWS())
            {
                return DICTIONARY_SERVICE_URL + "rest/components/" + StrUtils.encodeUrl(szComponentUUID);
            }
            else
            {
                return "";
            }
        }



        protected string GetNewAttributeUrl()
        {
            if (isAWS())
            {
                return DICTIONARY_SERVICE_URL + AWS_DICTIONARY_ATTRIBUTES_FN;
            }
            else
            {
                return "";
            }
        }

        protected string GetUpdateAttributeUrl(string szAttributeUUID)
        {
            if (isAWS())
            {
                return DICTIONARY_SERVICE_URL + "rest/component-attributes/" + StrUtils.encodeUrl(szAttributeUUID);
            }
            else
            {
                return "";
            }
        }

        protected string GetUpdateAttributeOrderUrl(string szComponentUUID)
        {
            if (isAWS())
            {
                return DICTIONARY_SERVICE_URL + "rest/components/" + StrUtils.encodeUrl(szComponentUUID) + "/reorderAttributes";
            }
            else
            {
                return "";
            }
        }

        protected string GetDeleteAttributeUrl(string szAttributeUUID)
        {
            if (isAWS())
            {
                return DICTIONARY_SERVICE_URL + "rest/component-attributes/" + StrUtils.encodeUrl(szAttributeUUID);
            }
            else
            {
                return "";
            }
        }

        // New Attribute PickList
        protected string GetNewAttributePickListUrl()
        {
            if (isAWS())
            {
                return DICTIONARY_SERVICE_URL + AWS_DICTIONARY_ATTRIBUTE_PICKLISTS_FN;
            }
            else
            {
                return "";
            }
        }

        protected string GetUpdateAttributePickListUrl(string szPickListUUID)
        {
            if (isAWS())
            {
                return DICTIONARY_SERVICE_URL + "rest/pick-lists/" + StrUtils.encodeUrl(szPickListUUID);
            }
            else
            {
                return "";
            }
        }

        protected string GetDeleteAttributePickListUrl(string szPickListUUID)
        {
            if (isAWS())
            {
                return DICTIONARY_SERVICE_URL + "rest/pick-lists/" + StrUtils.encodeUrl(szPickListUUID);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Local mode always uses the QUATATO local endpoint, whichever base URL is selected.
        /// </summary>
        protected override string GetMapsUrl()
        {
            if (isLocalMode())
            {
                return QUATATO_API_URL + LOCAL_FN;
            }
            // Outside local mode, GME gets maps followed by its query, while TransparentEarth gets
            // only the base root plus maps.
            return GetBaseUrl() + MAP_FN + GetBaseUrlParam();
        }

        protected string GetMapUrl(string szMapID)
        {
            // Always appends GetBaseUrlParam, which is empty on TransparentEarth, so there the
            // result is the base root + maps/ + the encoded id.
            return GetBaseUrl() + "maps/" + StrUtils.encodeUrl(szMapID) + GetBaseUrlParam();
        }

        protected string GetMapZipUrl(string szMapID)
        {
            // The map zip is always fetched from the QUATATO API, whatever base URL is selected.
            return QUATATO_API_URL + "local/GetMapFile" 
                + "?MapID=" + StrUtils.encodeUrl(szMapID);
        }



        protected string GetLayerUrl(string szLayerID, string szLayerUUID, string szMapID)
        {
            // The id in the path depends on the backend: the UUID under AWS and the plain layer id
            // otherwise. TransparentEarth adds a MapID query in place of the base parameters;
            // layer 7 in map m gives the base root + layers/7?MapID=m, after encoding.
            string szLayerFilter = isAWS() ? szLayerUUID : szLayerID; // TE-PHP does not have layer uuid
            if (m_bIsUsingTransparentEarth)
            {
                return GetBaseUrl() + "layers/" + StrUtils.encodeUrl(szLayerFilter) + "?MapID=" + StrUtils.encodeUrl(szMapID);
            }
            return GetBaseUrl() + "layers/" + StrUtils.encodeUrl(szLayerFilter) + GetBaseUrlParam();
        }

        protected string GetTableUrl(string szTableID, string szLayerUUID, string szMapID)
        {
            // Makes the same choice of id as GetLayerUrl, but under AWS it uses the layer UUID
            // passed in, and the TransparentEarth query key is lower-case mapid.
            string szTableFilter = isAWS() ? szLayerUUID : szTableID;    // TE-PHP does not have layer uuid
            if (m_bIsUsingTransparentEarth)
            {
                return GetBaseUrl() + "tables/" + StrUtils.encodeUrl(szTableFilter) + "?mapid=" + StrUtils.encodeUrl(szMapID);
            }
            return GetBaseUrl() + "tables/" + StrUtils.encodeUrl(szTableFilter)  + GetBaseUrlParam();
        }

        protected string GetMapConfigUrl(string szMapID)
        {
            // The root is joined straight to MapConfig with no separator added here.
            return QUATATO_API_URL + "MapConfig" + "?MapID=" + StrUtils.encodeUrl(szMapID);
        }

        // Gets a searchreport that defines subsequent search calls
        protected string GetSearchReportsUrl(string szMapID)
        {
            // Every report list request carries the fixed flag BaseData=1 along with the encoded
            // map id.
            return SEARCHREPORT_SERVICE_URL + "Search/Reports" + "?MapID=" + StrUtils.encodeUrl(szMapID) + "&BaseData=1";
        }

        protected string GetSearchReportUrl(string szReportID, string szMapID)
        {
            return SEARCHREPORT_SERVICE_URL + "Search/Report" + "?id=" + StrUtils.encodeUrl(szReportID) + "&MapID=" + StrUtils.encodeUrl(szMapID);
        }

        protected string GetAwsSearchUrl(string szReportID, string szMapID, string szQueryJson, string szPickListID, int nStartIndex, int nCount, string szBBox)
        {
            // The checks run in order using string equality, and the report id, plus the pick list
            // id for the field-value search, is all that shapes the URL. A null id matches none of
            // the checks and falls through to the default path.
            if (szReportID == AWS_SEARCH_REPORT_ID)
            {
                return SEARCH_SERVICE_URL + AWS_SEARCH_FN;
            }
            if (szReportID == AWS_SEARCH_PICK_REPORT_ID)
            {
                return SEARCH_SERVICE_URL + AWS_SEARCH_PICK_FN;
            }
            if (szReportID == AWS_SEARCH_FIELD_PICK_REPORT_ID)
            {
                return SEARCH_SERVICE_URL + AWS_SEARCH_FIELD_PICK_FN + StrUtils.encodeUrl(szPickListID);
            }
            return SEARCH_SERVICE_URL + AWS_SEARCH_SUB_FN; // except this one
        }

        // Gets feature(s) in maps and/or layers matching a query within a given bounding for a map
        // id = Search report ID / unique query data source to resource
        // MapID = The master map to locate this search result
        // query - the search results to be returned
        // pick list id - to use the query as a pick list
        // startindex / count limiter on dataset being read
        // bbox  - restricts results to lower left and upper right coordinates
        protected string GetSearchUrl(string szReportID, string szMapID, string szQueryJson, string szPickListID, int nStartIndex, int nCount, string szBBox)
        {
            // The two branches build the same query and differ only in PickListID, which is added
            // when szPickListID is non-null. For report r, map m, query {}, start 0, count 50 and
            // no box, the result is SEARCHREPORT_SERVICE_URL + Search?id=r&MapID=m&Query=<encoded
            // {}>&StartIndex=0&Count=50.
            if (szPickListID != null)
            {
                string szUrl = SEARCHREPORT_SERVICE_URL + "Search" + "?id=" + StrUtils.encodeUrl(szReportID) + "&MapID=" + StrUtils.encodeUrl(szMapID) + "&Query=" + StrUtils.encodeUrl(szQueryJson)+ "&PickListID=" + StrUtils.encodeUrl(szPickListID) 
               + "&StartIndex=" + nStartIndex.ToString() + "&Count=" + nCount.ToString();
               // The bounding box is appended last, and only when one is supplied.
               if (szBBox != null) { szUrl += "&bbox=" + StrUtils.encodeUrl(szBBox); }
                return szUrl;
            }
             string szUrl2 = SEARCHREPORT_SERVICE_URL + "Search" + "?id=" + StrUtils.encodeUrl(szReportID) + "&MapID=" + StrUtils.encodeUrl(szMapID) + "&Query=" + StrUtils.encodeUrl(szQueryJson) 
               + "&StartIndex=" + nStartIndex.ToString() + "&Count=" + nCount.ToString();
             if (szBBox != null) { szUrl2 += "&bbox=" + StrUtils.encodeUrl(szBBox); }
            return szUrl2;
        }

        // Posts a singular search report record from a client to a server
        protected string GetSearchReportNewRecordUrl(string szReportID, string szMapID)
        {
            // Record create, update and list update share the same id and MapID query and differ
            // only in the method name: CreateRecord, UpdateRecord or UpdateRecords.
            return SEARCHREPORT_SERVICE_URL + "Search/CreateRecord" + "?id=" + StrUtils.encodeUrl(szReportID) + "&MapID=" + StrUtils.encodeUrl(szMapID);
        }

        // Posts a singular search report record from a client to a server
        protected string GetSearchReportUpdateRecordUrl(string szReportID, string szMapID)
        {
            return SEARCHREPORT_SERVICE_URL + "Search/UpdateRecord" + "?id=" + StrUtils.encodeUrl(szReportID) + "&MapID=" + StrUtils.encodeUrl(szMapID);
        }

        // Posts search report records from a client to a server
        protected string GetSearchReportUpdateRecordsUrl(string szReportID, string szMapID)
        {
            return SEARCHREPORT_SERVICE_URL + "Search/UpdateRecords" + "?id=" + StrUtils.encodeUrl(szReportID) + "&MapID=" + StrUtils.encodeUrl(szMapID);
        }
    }
}
