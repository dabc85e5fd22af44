/*
 * Keeps the app's user preferences in memory and moves them to and from the persistent key-value
 * store behind IsolatedStorageSettings.ApplicationSettings. Load first fills the server list from
 * a JSON settings file or a bundled asset, then imports the older Android shared-preferences store
 * once (guarded by an upgrade flag), and then overlays the current store, using each in-memory
 * value as the default. Save writes the fields back and commits once. Many public properties check
 * a product feature flag on every read and hide the stored value behind a fixed fallback while
 * that feature is off. Separate helpers keep map position, layer visibility, search columns,
 * calibration site and login details under keys built from project or item IDs, and each method
 * that touches storage catches and logs its own exceptions through App.e instead of throwing.
 */
using System;
using System.Collections.Generic;
using PointManVS.json;
using PointManVS.utils;
using PointManVS.model;
using System.IO;

namespace PointManVS.db
{
	/// <summary>
	/// One instance holds all preferences; the public m_ fields are read and written directly by
	/// callers, while the protected ones are reached through the feature-gated properties declared
	/// first.
	/// </summary>
	public class AppSettings
	{
		/// <summary>
		/// Like each gated property below, the getter asks the product features manager on every
		/// read and returns a fixed fallback when the feature is off, while the setter always
		/// stores into the backing field. Save writes the backing field rather than the property,
		/// so a user's choice is kept while the feature is off and shows again once it is turned
		/// back on.
		/// </summary>
		public bool bShowStakeMenu
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("staking"))
					return false;

				return this.m_bShowStakeMenu;
			}
			set
			{
				this.m_bShowStakeMenu = value;
			}
		}

		public bool bShowSnapMenu
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("snap_to_point"))
					return false;

				return this.m_bShowSnapMenu;
			}
			set
			{
				this.m_bShowSnapMenu = value;
			}
		}

		public bool bShowDirectionsMenu
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("directions_to_feature"))
					return false;

				return this.m_bShowDirectionsMenu;
			}
			set
			{
				this.m_bShowDirectionsMenu = value;
			}
		}

		/// <summary>
		/// The "feature_lock" flag gates four members, this menu, bFeatureLockEnabled and both lock
		/// strings, so turning it off hides all of them together.
		/// </summary>
		public bool bShowFeatureLockMenu
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("feature_lock"))
					return false;

				return this.m_bShowFeatureLockMenu;
			}
			set
			{
				this.m_bShowFeatureLockMenu = value;
			}
		}

		public bool bShowSplitJoinMenu
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("line_split_join"))
					return false;

				return this.m_bShowSplitJoinMenu;
			}
			set
			{
				this.m_bShowSplitJoinMenu = value;
			}
		}

		public bool bShowFeatureVertices
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("show_feature_vertices"))
					return false;

				return this.m_bShowFeatureVertices;
			}
			set
			{
				this.m_bShowFeatureVertices = value;
			}
		}

		public bool bFeatureLockEnabled
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("feature_lock"))
					return false;

				return this.m_bFeatureLockEnabled;
			}
			set
			{
				this.m_bFeatureLockEnabled = value;
			}
		}

		/// <summary>
		/// When disabled this returns "", which is also the backing field's default, so a caller
		/// cannot tell a disabled feature from an unset value.
		/// </summary>
		public string szFeatureLockSystem
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("feature_lock"))
					return "";

				return this.m_szFeatureLockSystem;
			}
			set
			{
				this.m_szFeatureLockSystem = value;
			}
		}

		public string szFeatureLockComponent
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("feature_lock"))
					return "";

				return this.m_szFeatureLockComponent;
			}
			set
			{
				this.m_szFeatureLockComponent = value;
			}
		}

		/// <summary>
		/// The getter ignores m_bShowPedigreeOptions and always returns false; the setter still
		/// stores the value, and Load and Save still round-trip the field directly.
		/// </summary>
		public bool bShowPedigreeOptions
		{
			get
			{
				return false;
			}
			set
			{
				this.m_bShowPedigreeOptions = value;
			}
		}

		/// <summary>
		/// Always reads as "" no matter what was set; the method and quality-level fields are still
		/// persisted under APP_PED_METHOD and APP_PED_QUALITYLEVEL.
		/// </summary>
		public string szPedigreeMethod
		{
			get
			{
				return "";
			}
			set
			{
				this.m_szPedigreeMethod = value;
			}
		}

		public string szPedigreeQualityLevel
		{
			get
			{
				return "";
			}
			set
			{
				this.m_szPedigreeQualityLevel = value;
			}
		}
	

		/// <summary>
		/// The three EPSG properties share the "collecting_epsg" flag and are persisted under the
		/// APP_PROJECT_EPSG_* keys, not the APP_SEND_EPSG_* ones.
		/// </summary>
		public string szEpsgID
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("collecting_epsg"))
					return "";
			
				return this.m_szEpsgID;
			}
			set
			{
				this.m_szEpsgID = value;
			}
		}


		/// <summary>
		/// The fallback here is APP_DIFFPROFILE_NONE, the same constant the backing field starts
		/// with, so with the feature off the name looks like a fresh default.
		/// </summary>
		public string szEpsgName
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("collecting_epsg"))
					return APP_DIFFPROFILE_NONE;
			
				return this.m_szEpsgName;
			}
			set
			{
				this.m_szEpsgName = value;
			}
		}


		public string szEpsgWKT
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("collecting_epsg"))
					return "";
			
				return this.m_szEpsgWKT;
			}
			set
			{
				this.m_szEpsgWKT = value;
			}
		}

		/// <summary>
		/// Both the device and its type fall back to APP_BLUETOOTH_INTERNAL, matching the defaults
		/// of m_szBluetoothGPS and m_szBluetoothGPSType.
		/// </summary>
		public string szBluetoothGPS
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("external_receiver"))
					return APP_BLUETOOTH_INTERNAL;

				return this.m_szBluetoothGPS;
			}
			set
			{
				this.m_szBluetoothGPS = value;
			}
		}

		public string szBluetoothGPSType
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("external_receiver"))
					return APP_BLUETOOTH_INTERNAL;

				return this.m_szBluetoothGPSType;
			}
			set
			{
				this.m_szBluetoothGPSType = value;
			}
		}

		/// <summary>
		/// The locator pair is gated by "external_locator"; the device falls back to
		/// APP_BLUETOOTH_NONE and its type to APP_BLUETOOTH_LOCTYPE_NONE.
		/// </summary>
		public string szBluetoothLocator
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("external_locator"))
					return APP_BLUETOOTH_NONE;

				return this.m_szBluetoothLocator;
			}
			set
			{
				this.m_szBluetoothLocator = value;
			}
		}

		public string szBluetoothLocatorType
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("external_locator"))
					return AppSettings.APP_BLUETOOTH_LOCTYPE_NONE;
				
				return this.m_szBluetoothLocatorType;
			}
			set
			{
				this.m_szBluetoothLocatorType = value;
			}
		}

		/// <summary>
		/// The tag reader device falls back to APP_BLUETOOTH_NONE, but its type falls back to
		/// APP_BLUETOOTH_READERTYPE_TSL rather than a "none" value, matching the field defaults.
		/// </summary>
		public string szBluetoothTagReader
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("external_tag_reader"))
					return APP_BLUETOOTH_NONE;

				return this.m_szBluetoothTagReader;
			}
			set
			{
				this.m_szBluetoothTagReader = value;
			}
		}

		public string szBluetoothTagReaderType
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("external_tag_reader"))
					return APP_BLUETOOTH_READERTYPE_TSL;
				
				return this.m_szBluetoothTagReaderType;
			}
			set
			{
				this.m_szBluetoothTagReaderType = value;
			}
		}
	

		/// <summary>
		/// Reads as APP_DIFFPROFILE_NONE unless "differential_profile" is enabled; the list of
		/// available profiles in m_oDiffProfileHash is not gated.
		/// </summary>
		public string szDiffProfile
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("differential_profile"))
					return APP_DIFFPROFILE_NONE;
				
				return this.m_szDiffProfile;
			}
			set
			{
				this.m_szDiffProfile = value;
			}
		}

		/// <summary>
		/// Reads as APP_GEOIDMODEL_NONE unless "geoid" is enabled; m_oGeoidModelHash stays readable
		/// either way.
		/// </summary>
		public string szGeoidModel
		{
			get
			{
				if (!App.get().getProductFeaturesMgr().isFeatureEnabled("geoid"))
					return APP_GEOIDMODEL_NONE;

				return this.m_szGeoidModel;
			}
			set
			{
				this.m_szGeoidModel = value;
			}
		}

		/// <summary>
		/// Values for m_nAppMode, which starts at APP_MODE_PROD. They are stored with PutInt as
		/// plain ints, and Load takes whatever int is stored without checking it against this
		/// range.
		/// </summary>
		public const int APP_MODE_PROD = 0;
		public const int APP_MODE_QA = 1;
		public const int APP_MODE_DEV = 2;

		/// <summary>
		/// Values for m_nUnitOfMeasure, whose default is UOM_TYPE_IMPERIAL.
		/// </summary>
		public const int UOM_TYPE_METRIC = 0;
		public const int UOM_TYPE_IMPERIAL = 1;

		// IsolatedStorageSettings/UserSettings keys
		public const string APP_STORE = "UserInfo";
		/// <summary>
		/// APP_STORE above is the name of the Android shared-preferences file that LoadLegacy
		/// opens, not a key inside the store.
		/// </summary>
		public const string APP_LAYER_STORE = "Layers";
		public const string APP_PLAYSOUND = "App_PlaySound";
		/// <summary>
		/// Upgrade marker: Load reads it with a default of true, so on a store that has never been
		/// written LoadLegacy runs once and the marker is then committed as false.
		/// </summary>
		public const string APP_UPGRADE_AS = "App_UpgradeAS";
		public const string APP_FORCE_CELL_NETWORK = "App_ForceCellNetwork";
		/// <summary>
		/// Key under which LoadLegacy finds the force-cell setting in the old store; the current
		/// store uses APP_FORCE_CELL_NETWORK for the same field.
		/// </summary>
		public const string APP_FORCE_CELL_DATA_LEGACY = "App_ForceCellData";
		public const string APP_GPSMODE_ON_NEW = "App_GPSModeOnNewPlaceMark";
		public const string APP_SET_LOCATION_VIA_GPS_ON_OPEN = "App_SetLocationViaGPSOnOpen";
		public const string APP_SET_LOCATION_TO_LAST_ON_OPEN = "App_SetLocationToLastOnOpen";
		public const string APP_DRAWLINE_WIDTH = "App_DrawLineWidth";
		public const string APP_ALLWAYS_ACCEPT_LEGAL = "App_AlwaysAcceptLegalX";
		public const string APP_AUTOMATIC_LOGIN = "App_AutomaticLogin";
		public const string APP_PEDIGREE_BUFFER_ZONE = "App_PedigreeBufferZone";
		public const string APP_PEDIGREE_BUFFER_ZONE_POINT = "App_PedigreeBufferZonePoint";
		public const string APP_SCALE_MAP = "App_ScaleMapX";
		public const string APP_ANNOTATION_ALPHA = "App_AnnotationAlpha";
		public const string APP_SATELLITE_LAYER = "App_SatelliteLayer";
		public const string APP_OPENSTREETMAP_LAYER = "App_OpenStreetMapLayer";
		public const string APP_OPENSTREETMAP_LAYER_OFFLINE = "App_OpenStreetMapLayerOffline";
		public const string APP_SHOWDROPTOOL_CHILDREN_ALWAYS = "App_ShowDropToolChildrenAlways";
		public const string APP_UPDATE_LOCATION_WITH_SERVER = "App_UpdateLocationWithServer";
		public const string APP_SHOW_SELECTION_PANEL = "App_ShowSelectionPanel";
		public const string APP_ANTENNA_HEIGHT = "App_AntennaHeight";
		public const string APP_PED_METHOD = "App_PedMethod";
		public const string APP_PED_QUALITYLEVEL = "App_QualityLevel";
		public const string APP_SHOW_PED_OPTIONS = "App_ShowPedigreeOptions";
		public const string APP_SHOW_STAKE_MENU = "App_ShowStakeMenu";
		public const string APP_SHOW_SNAP_MENU = "App_ShowSnapMenu";
		public const string APP_SHOW_DIRECTIONS_MENU = "App_ShowDirectionsMenu";
		public const string APP_SHOW_FEATURELOCK_MENU = "App_ShowFeatureLockMenu";
		public const string APP_FEATURELOCK_ENABLED = "App_FeatureLockEnabled";
		public const string APP_FEATURELOCK_SYSTEM = "App_FeatureLockSystem";
		public const string APP_FEATURELOCK_COMPONENT = "App_FeatureLockComponent";
		public const string APP_SHOW_SPLIT_JOIN_MENU = "App_ShowSplitJoinMenu";
		public const string APP_SHOW_FEATURE_VERTICES = "App_ShowFeatureVertices";
		public const string APP_APPMODE = "App_AppMode";
		/// <summary>
		/// SaveMapLocation writes the last saved project key under APP_MAP_ID.
		/// </summary>
		public const string APP_MAP_ID = "App_MapID";
		public const string APP_MAP_ZOOM = "App_MapZoom";
		/// <summary>
		/// LoadMapLocation and SaveMapLocation spell these key names as literals and append "_" and
		/// the project key, so each project keeps its own map position.
		/// </summary>
		public const string APP_MAP_LOCATION_LON = "App_MapLocationLon";
		public const string APP_MAP_LOCATION_LAT = "App_MapLocationLat";
		public const string APP_BLUETOOTH_DEVICES = "App_BluetoothDevices";
		public const string APP_BLUETOOTH_GPS = "App_BluetoothGPS";
		public const string APP_BLUETOOTH_GPS_TYPE = "App_BluetoothGPSType";
		public const string APP_BLUETOOTH_LOCATOR = "App_BluetoothLocator";
		public const string APP_BLUETOOTH_LOCATOR_TYPE = "App_BluetoothLocatorType";
		public const string APP_BLUETOOTH_READER = "App_BluetoothReader";
		public const string APP_BLUETOOTH_READER_TYPE = "App_BluetoothReaderType";
		/// <summary>
		/// From here on, several constants are stored values (defaults and fallbacks for the device
		/// fields) rather than key names.
		/// </summary>
		public const string APP_BLUETOOTH_NONE = "None";
		public const string APP_BLUETOOTH_INTERNAL = "Internal";
		public const string APP_BLUETOOTH_LOCTYPE_NONE = "No Type";
		public const string APP_BLUETOOTH_LOCTYPE_VIVAX = "Vivax";
		public const string APP_BLUETOOTH_LOCTYPE_FUJI = "Fuji";
		public const string APP_BLUETOOTH_LOCTYPE_RD = "Radiodetection";
		public const string APP_BLUETOOTH_LOCTYPE_3MD = "Dynatel";
		public const string APP_BLUETOOTH_LOCTYPE_SUBSITE = "Subsite";
		public const string APP_BLUETOOTH_LOCTYPE_LASERTECH = "Laser Tech";
		public const string APP_BLUETOOTH_EXTERN_LOC_SUBSITE = "Subsite";
		public const string APP_BLUETOOTH_EXTERN_LOC_VIVAX = "Vivax";
		public const string APP_BLUETOOTH_GPSTYPE_INTERNAL = "Internal";
		public const string APP_BLUETOOTH_GPSTYPE_INTERNAL_LINKED = "Internal Linked";
		public const string APP_BLUETOOTH_GPSTYPE_BAD_ELF = "Bad Elf";
		public const string APP_BLUETOOTH_GPSTYPE_INTERNAL_BLUESTAR = "BlueStar GPS";
		public const string APP_BLUETOOTH_GPSTYPE_MOCK_LOCATION = "Mock Location";
		public const string APP_BLUETOOTH_GPSTYPE_BRIMETO_DA1 = "Brimeto DA1";
		public const string APP_BLUETOOTH_GPSTYPE_BRIMETO_RSERIES = "Brimeto R-Series";
		public const string APP_BLUETOOTH_GPSTYPE_BRIMETO_SPS = "Brimeto SPS";
		public const string APP_BLUETOOTH_GPSTYPE_SPECTRA_PRECISION = "Spectra Precision";
		public const string APP_BLUETOOTH_GPSTYPE_EMLID = "Emlid";
		public const string APP_BLUETOOTH_GPSTYPE_BRIMETO1 = "Brimeto 1";
		public const string APP_BLUETOOTH_GPSTYPE_BRIMETO2 = "Brimeto 2";
		public const string APP_BLUETOOTH_GPSTYPE_JUNIPER1 = "Juniper Geode";
		public const string APP_BLUETOOTH_GPSTYPE_OTHER = "Other";
		public const string APP_BLUETOOTH_READER_NONE = "None";
		public const string APP_BLUETOOTH_READERTYPE_TSL = "TSL";
		public const string APP_DIFFPROFILE_NONE = "None";
		public const string APP_DIFFPROFILE_BRIMETO_CATALYST = "Brimeto Catalyst";
		public const string APP_DIFFPROFILE_BRIMETO_RTX = "Brimeto RTX";
		/// <summary>
		/// APP_DIFF_PROFILE holds the selected profile name and APP_DIFF_PROFILE_LIST holds the
		/// whole profile list as a JSON array string.
		/// </summary>
		public const string APP_DIFF_PROFILE = "APP_DIFF_PROFILE";
		public const string APP_DIFF_PROFILE_LIST = "APP_DIFF_PROFILE_LIST";
		public const string APP_GEOIDMODEL_NONE = "None";
		/// <summary>
		/// Same pairing as the differential profile keys: the selected model name plus a JSON array
		/// string of all models.
		/// </summary>
		public const string APP_GEOID_MODEL = "APP_GEOID_MODEL";
		public const string APP_GEOID_MODEL_LIST = "APP_GEOID_MODEL_LIST";
		public const string APP_BRIMETO_USER_ID = "App_Brimeto_User_ID";
		public const string APP_BRIMETO_USERNAME ="App_Brimeto_Username";
		/// <summary>
		/// Stored as a long through PutLong; GetBrimetoLoginRefreshTimestamp reports Int64.MinValue
		/// when it is absent.
		/// </summary>
		public const string APP_BRIMETO_LOGIN_REFRESH_TIMESTAMP = "App_Brimeto_Login_Refresh_Timestamp";
		public const string APP_BRIMETO_EPSG_LIST = "App_Brimeto_EPSG_List";
		public const string APP_BRIMETO_CATALYST_TRANSFORM_TO_LOCAL = "App_Brimeto_Catalyst_Transform_To_Local";
		public const string APP_BRIMETO_CATALYST_TRANSFORM_TO_CURRENT_EPOCH = "App_Brimeto_Catalyst_Transform_To_Current_Epoch";
		public const string APP_BRIMETO_RTX_TRANSFORM_TO_LOCAL = "App_Brimeto_RTX_Transform_To_Local";
		public const string APP_BRIMETO_RTX_TRANSFORM_TO_CURRENT_EPOCH = "App_Brimeto_RTX_Transform_To_Current_Epoch";
		public const string APP_SERVER_NAME = "App_Server_Name";

		public const string APP_SEARCH_NAME = "App_Search_Name";
		public const string APP_SEARCH_RESULTS_PER_PAGE = "App_Search_Results_Per_Page";

		public const string APP_NOTIFICATIONS_PER_PAGE = "App_Notifications_Per_Page";

		public const string APP_UNITS_OF_MEASURE = "App_Units_Of_Measure";


		public const string APP_TIMECARD_ONTHECLOCK = "APP_TIMECARD_ONTHECLOCK";

		public const string APP_TIMECARD_REVIEWED = "APP_TIMECARD_REVIEWED";

		public const string APP_SUBMIT_REVIEWED_ = "APP_SUBMIT_REVIEWED_";

		public const string APP_SEND_PDF = "APP_SEND_PDF";
		public const string APP_SEND_KMZ = "APP_SEND_KMZ";
		public const string APP_SEND_KML = "APP_SEND_KML";
		public const string APP_SEND_SHP = "APP_SEND_SHP";
		public const string APP_SEND_CSV = "APP_SEND_CSV";
		public const string APP_SEND_CSV_COLUMN_ = "APP_SEND_CSV_COLUMN_";
		public const string APP_SEND_BASE_FILE_NAME = "APP_SEND_BASE_FILE_NAME";
		/// <summary>
		/// Unlike its neighbours, this is a bracketed token value, not a key name.
		/// </summary>
		public const string APP_SEND_BASE_FILE_NAME_PROJECT = "[project]";
		public const string APP_SEND_INCLUDE_PRJ = "APP_SEND_INCLUDE_PRJ";
		public const string APP_SEND_EPSG_ID = "APP_SEND_EPSG_ID";
		public const string APP_SEND_EPSG_NAME = "APP_SEND_EPSG_NAME";
		public const string APP_SEND_EPSG_WKT = "APP_SEND_EPSG_WKT";

		public const string APP_PROJECT_EPSG_ID = "APP_PROJECT_EPSG_ID";
		public const string APP_PROJECT_EPSG_NAME = "APP_PROJECT_EPSG_NAME";
		public const string APP_PROJECT_EPSG_WKT = "APP_PROJECT_EPSG_WKT";

		/// <summary>
		/// Prefix only: LoadProjectSettings and SaveProjectSettings append "workspaceID_projectID"
		/// to form the real key.
		/// </summary>
		public const string APP_CALIBRATION_SITE = "APP_CALIBRATION_SITE_";
		// END -- IsolatedStorageSettings/UserSettings keys

		// Show menus
		protected bool m_bShowStakeMenu = false;
		/// <summary>
		/// The menu and feature-lock backing fields are reached from outside only through the gated
		/// properties above; Load, LoadLegacy and Save read and write them directly.
		/// </summary>
		protected bool m_bShowSnapMenu = false;
		protected bool m_bShowDirectionsMenu = false;
		protected bool m_bShowSplitJoinMenu = false;
		protected bool m_bShowFeatureVertices = false;

		protected bool m_bShowFeatureLockMenu = false;
		protected bool m_bFeatureLockEnabled = false;
		protected string m_szFeatureLockSystem = "";
		protected string m_szFeatureLockComponent = "";

		/// <summary>
		/// These pedigree fields are persisted even though their properties always read as false or
		/// "".
		/// </summary>
		protected bool m_bShowPedigreeOptions = false;
		protected string m_szPedigreeMethod = "";
		protected string m_szPedigreeQualityLevel = "";

		/// <summary>
		/// From here on, public fields have no feature gate; their initial values serve as the
		/// defaults Load falls back to when a key is missing.
		/// </summary>
		public bool m_bPlaySound = true;

		public bool m_bGPSModeOnNewPlaceMark = true;
		public bool m_bSetLocationViaGPSOnOpen = false;
		public bool m_bSetLocationToLastOnOpen = true;

		public bool m_bAlwaysAcceptLegal = true;
		public bool m_bAutomaticLogin = true;

		public bool m_bPedigreeBufferZone = true;
		public bool m_bPedigreeBufferZonePoint = false;

		public bool m_bScaleMap = true;
		public bool m_bSatelliteLayer = true;
		public bool m_bOpenStreetMapLayer = false;
		public bool m_bOpenStreetMapLayerOffline = true;
		public bool m_bShowDropToolChildrenAlways = false;
		public bool m_bUpdateLocationWithServer = true;
		public bool m_bShowSelectionPanel = true;

		public bool m_bForceCellNetwork = false;

		protected string m_szEpsgID = "";
		/// <summary>
		/// Starts as APP_DIFFPROFILE_NONE rather than "", unlike the EPSG ID and WKT.
		/// </summary>
		protected string m_szEpsgName = APP_DIFFPROFILE_NONE;
		protected string m_szEpsgWKT = "";

		/// <summary>
		/// Per-project value; Load never touches it, and only LoadProjectSettings and
		/// SaveProjectSettings move it to and from storage.
		/// </summary>
		public string m_szCalibrationSite = "";

		public int m_nAppMode = APP_MODE_PROD;

		// External Receiver
		protected string m_szBluetoothGPS = APP_BLUETOOTH_INTERNAL;
		/// <summary>
		/// Device defaults match the fallbacks the gated properties return, so a disabled feature
		/// and a fresh install read the same.
		/// </summary>
		protected string m_szBluetoothGPSType = APP_BLUETOOTH_INTERNAL;

		protected string m_szBluetoothLocator = APP_BLUETOOTH_NONE;
		protected string m_szBluetoothLocatorType = APP_BLUETOOTH_LOCTYPE_NONE;
		protected string m_szBluetoothTagReader = APP_BLUETOOTH_NONE;
		protected string m_szBluetoothTagReaderType = APP_BLUETOOTH_READERTYPE_TSL;


		/// <summary>
		/// Selected server key into m_oServersHash; Load replaces it with the first key when it
		/// names no listed server.
		/// </summary>
		public string m_szServerName = "";
		/// <summary>
		/// Server name to URL, filled by SetServers from the settings JSON and never written by
		/// Save, so it is rebuilt on every Load.
		/// </summary>
		public ListHash<string> m_oServersHash = new ListHash<string>();

		/// <summary>
		/// Float because it is stored and read with PutFloat and GetFloat.
		/// </summary>
		public float m_nDrawLineWidth = 3;
		public int m_nAnnotationAlpha = 128;

		public string m_szSearchReportName = "";
		public int m_nSearchReportResultsPerPage = 15;

		public int m_nNotificationsPerPage = 15;

		public string m_szAntennaHeight = "";

		public int m_nUnitOfMeasure = UOM_TYPE_IMPERIAL;

		protected string m_szDiffProfile = APP_DIFFPROFILE_NONE;
		protected string m_szGeoidModel = APP_GEOIDMODEL_NONE;

		/// <summary>
		/// Both lists are keyed by item name when loaded, and Save serializes them by index order.
		/// </summary>
		public ListHash<DiffProfile> m_oDiffProfileHash = new ListHash<DiffProfile>();
		public ListHash<GeoidModel> m_oGeoidModelHash = new ListHash<GeoidModel>();

		/// <summary>
		/// All four transform flags default to true, so a missing key leaves the transform on.
		/// </summary>
		public bool m_bBrimetoCatalystTransformToLocal = true;
		public bool m_bBrimetoCatalystTransformToCurrentEpoch = true;
		public bool m_bBrimetoRTXTransformToLocal = true;
		public bool m_bBrimetoRTXTransformToCurrentEpoch = true;

		public AppSettings()
		{
		}

		/// <summary>
		/// Looks up the URL for m_szServerName; if the lookup throws, the error is logged and "" is
		/// returned.
		/// </summary>
		public string getServerUrl()
		{
			string szServerUrl = "";
			try
			{
				szServerUrl = m_oServersHash.get(this.m_szServerName);
			}
			catch (Exception e)
			{
				App.e("AppSettings.getServerUrl", e);
			}
			return szServerUrl;
		}
		/// <summary>
		/// Order matters: servers first, then the one-time legacy import, then the current store,
		/// each step using the fields left by the one before as defaults. All of it runs inside one
		/// try, so a failure partway through leaves the earlier fields updated and the later ones
		/// unchanged.
		/// </summary>
		public void Load()
		{
			try
			{
				// Runs before the store is opened so the server list is ready for the server-name
				// check below; it catches its own errors, so a bad settings file does not stop
				// Load.
				this.LoadUserSettings();

				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
				// With no store the method returns here, keeping the server list just loaded and
				// every other field at its current value.
				if (settings == null)
					return;

				// Every method here that uses the store locks the same ApplicationSettings
				// instance, so a Load cannot interleave with a Save or a per-item helper.
				lock (settings)
				{
					// Runs the import only while the marker is absent or true; LoadLegacy's values
					// then become the defaults for the reads that follow.
					if (settings.GetBoolean(APP_UPGRADE_AS, true))
					{
						this.LoadLegacy();

						// The marker is committed right away, so the import is not repeated even
						// if a later read in this method throws.
						settings.PutBoolean(APP_UPGRADE_AS, false);
						settings.Commit();
					}

					// Each read passes the current field as its default, so a key missing from the
					// new store keeps the legacy or built-in value instead of resetting it.
					m_bPlaySound = settings.GetBoolean(APP_PLAYSOUND, m_bPlaySound);
					m_bForceCellNetwork = settings.GetBoolean(APP_FORCE_CELL_NETWORK, m_bForceCellNetwork);

					m_bGPSModeOnNewPlaceMark = settings.GetBoolean(APP_GPSMODE_ON_NEW, m_bGPSModeOnNewPlaceMark);
					m_bSetLocationViaGPSOnOpen = settings.GetBoolean(APP_SET_LOCATION_VIA_GPS_ON_OPEN, m_bSetLocationViaGPSOnOpen);
					m_bSetLocationToLastOnOpen = settings.GetBoolean(APP_SET_LOCATION_TO_LAST_ON_OPEN, m_bSetLocationToLastOnOpen);

					m_bPedigreeBufferZone = settings.GetBoolean(APP_PEDIGREE_BUFFER_ZONE, m_bPedigreeBufferZone);
					m_bPedigreeBufferZonePoint = settings.GetBoolean(APP_PEDIGREE_BUFFER_ZONE_POINT, m_bPedigreeBufferZonePoint);

					m_bScaleMap = settings.GetBoolean(APP_SCALE_MAP, m_bScaleMap);
					m_bSatelliteLayer = settings.GetBoolean(APP_SATELLITE_LAYER, m_bSatelliteLayer);
					m_bOpenStreetMapLayer = settings.GetBoolean(APP_OPENSTREETMAP_LAYER, m_bOpenStreetMapLayer);
					m_bOpenStreetMapLayerOffline = settings.GetBoolean(APP_OPENSTREETMAP_LAYER_OFFLINE, m_bOpenStreetMapLayerOffline);
					m_bShowDropToolChildrenAlways = settings.GetBoolean(APP_SHOWDROPTOOL_CHILDREN_ALWAYS, m_bShowDropToolChildrenAlways);
					m_bUpdateLocationWithServer = settings.GetBoolean(APP_UPDATE_LOCATION_WITH_SERVER, m_bUpdateLocationWithServer);
					m_bShowSelectionPanel = settings.GetBoolean(APP_SHOW_SELECTION_PANEL, m_bShowSelectionPanel);

					m_bShowStakeMenu = settings.GetBoolean(APP_SHOW_STAKE_MENU, m_bShowStakeMenu);
					m_bShowSnapMenu = settings.GetBoolean(APP_SHOW_SNAP_MENU, m_bShowSnapMenu);
					m_bShowDirectionsMenu = settings.GetBoolean(APP_SHOW_DIRECTIONS_MENU, m_bShowDirectionsMenu);
					m_bShowSplitJoinMenu = settings.GetBoolean(APP_SHOW_SPLIT_JOIN_MENU, m_bShowSplitJoinMenu);
					m_bShowFeatureVertices = settings.GetBoolean(APP_SHOW_FEATURE_VERTICES, m_bShowFeatureVertices);

					m_bShowFeatureLockMenu = settings.GetBoolean(APP_SHOW_FEATURELOCK_MENU, m_bShowFeatureLockMenu);
					m_bFeatureLockEnabled = settings.GetBoolean(APP_FEATURELOCK_ENABLED, m_bFeatureLockEnabled);
					m_szFeatureLockSystem = settings.GetString(APP_FEATURELOCK_SYSTEM, m_szFeatureLockSystem);
					m_szFeatureLockComponent = settings.GetString(APP_FEATURELOCK_COMPONENT, m_szFeatureLockComponent);


					// Read as float and annotation alpha as int, matching the Put calls in Save; a
					// value stored under another type would be handled by GetFloat or GetInt, not
					// here.
					m_nDrawLineWidth = settings.GetFloat(APP_DRAWLINE_WIDTH, m_nDrawLineWidth);
					m_nAnnotationAlpha = settings.GetInt(APP_ANNOTATION_ALPHA, m_nAnnotationAlpha);
					m_bAlwaysAcceptLegal = settings.GetBoolean(APP_ALLWAYS_ACCEPT_LEGAL, m_bAlwaysAcceptLegal);
					m_bAutomaticLogin = settings.GetBoolean(APP_AUTOMATIC_LOGIN, m_bAutomaticLogin);

					m_szBluetoothGPS = settings.GetString(AppSettings.APP_BLUETOOTH_GPS, m_szBluetoothGPS);
					m_szBluetoothGPSType = settings.GetString(AppSettings.APP_BLUETOOTH_GPS_TYPE, m_szBluetoothGPSType);


					m_szBluetoothLocator = settings.GetString(AppSettings.APP_BLUETOOTH_LOCATOR, m_szBluetoothLocator);
					m_szBluetoothLocatorType = settings.GetString(AppSettings.APP_BLUETOOTH_LOCATOR_TYPE, m_szBluetoothLocatorType);
					m_szBluetoothTagReader = settings.GetString(AppSettings.APP_BLUETOOTH_READER, m_szBluetoothTagReader);
					m_szBluetoothTagReaderType = settings.GetString(AppSettings.APP_BLUETOOTH_READER_TYPE, m_szBluetoothTagReaderType);

					// Like its neighbours this falls back to the current field. A missing key
					// therefore keeps any name LoadLegacy brought in, and the check below then
					// validates it.
					m_szServerName = settings.GetString(AppSettings.APP_SERVER_NAME, m_szServerName);

					m_szSearchReportName = settings.GetString(AppSettings.APP_SEARCH_NAME, m_szSearchReportName);
					m_nSearchReportResultsPerPage = settings.GetInt(AppSettings.APP_SEARCH_RESULTS_PER_PAGE, m_nSearchReportResultsPerPage);
					m_nNotificationsPerPage = settings.GetInt(AppSettings.APP_NOTIFICATIONS_PER_PAGE, m_nNotificationsPerPage);

					m_szAntennaHeight = settings.GetString(AppSettings.APP_ANTENNA_HEIGHT, m_szAntennaHeight);

					m_nAppMode = settings.GetInt(AppSettings.APP_APPMODE, m_nAppMode);

					m_bShowPedigreeOptions = settings.GetBoolean(APP_SHOW_PED_OPTIONS, m_bShowPedigreeOptions);

					m_szPedigreeMethod = settings.GetString(APP_PED_METHOD, m_szPedigreeMethod);

					m_szPedigreeQualityLevel = settings.GetString(APP_PED_QUALITYLEVEL, m_szPedigreeQualityLevel);

					// With servers "Prod" and "QA" listed in that order and a stored name "Old",
					// the name becomes "Prod". With an empty list the name is kept as is.
					if (m_oServersHash.size() > 0 && !m_oServersHash.containsKey(m_szServerName))
					{
						this.m_szServerName = this.m_oServersHash.getKey(0);
					}
					
					// These fields have no LoadLegacy equivalent except unit of measure, so on
					// upgrade they start from their field defaults.
					m_nUnitOfMeasure = settings.GetInt(APP_UNITS_OF_MEASURE, m_nUnitOfMeasure);

					m_szEpsgID = settings.GetString(AppSettings.APP_PROJECT_EPSG_ID, m_szEpsgID);
					m_szEpsgName = settings.GetString(AppSettings.APP_PROJECT_EPSG_NAME, m_szEpsgName);
					m_szEpsgWKT = settings.GetString(AppSettings.APP_PROJECT_EPSG_WKT, m_szEpsgWKT);

					m_szGeoidModel = settings.GetString(APP_GEOID_MODEL, m_szGeoidModel);

					// A missing list defaults to "[]", which parses to an empty array and leaves
					// the hash empty. A stored value that is not a JSON array fails the cast and
					// ends Load through the catch below.
					string szJson = settings.GetString(APP_GEOID_MODEL_LIST, "[]");
					JSONTokener tokenId = new JSONTokener(szJson);
					JSONArray oGeoidModelList = (JSONArray) tokenId.NextValue();
					// The hash is cleared only after the parse and cast succeed, so a bad list
					// string keeps the models already in memory.
					this.m_oGeoidModelHash.clear();
					for (int n = 0; n < oGeoidModelList.Count; n++)
					{
						GeoidModel oGeoidModel = GeoidModel.fromJSON(oGeoidModelList.GetJSONObject(n));
						// Keyed by model name, which is what the selected m_szGeoidModel is meant
						// to match.
						this.m_oGeoidModelHash.put(oGeoidModel.m_szGeoidName, oGeoidModel);
					}

					m_szDiffProfile = settings.GetString(APP_DIFF_PROFILE, m_szDiffProfile);

					// Same parse, clear and fill sequence as the geoid list, keyed by profile
					// name.
					szJson = settings.GetString(APP_DIFF_PROFILE_LIST, "[]");
					tokenId = new JSONTokener(szJson);
					JSONArray oDiffProfileList = (JSONArray)tokenId.NextValue();
					this.m_oDiffProfileHash.clear();
					for (int n = 0; n < oDiffProfileList.Count; n++)
					{
						DiffProfile oDiffProfile = DiffProfile.fromJSON(oDiffProfileList.GetJSONObject(n));
						this.m_oDiffProfileHash.put(oDiffProfile.m_szName, oDiffProfile);
					}

					// These are read after both JSON lists, so a list that fails to parse leaves
					// the transform flags at their earlier values.
					this.m_bBrimetoCatalystTransformToLocal = settings.GetBoolean(APP_BRIMETO_CATALYST_TRANSFORM_TO_LOCAL, this.m_bBrimetoCatalystTransformToLocal);
					this.m_bBrimetoCatalystTransformToCurrentEpoch = settings.GetBoolean(APP_BRIMETO_CATALYST_TRANSFORM_TO_CURRENT_EPOCH, this.m_bBrimetoCatalystTransformToCurrentEpoch);
					this.m_bBrimetoRTXTransformToLocal = settings.GetBoolean(APP_BRIMETO_RTX_TRANSFORM_TO_LOCAL, this.m_bBrimetoRTXTransformToLocal);
					this.m_bBrimetoRTXTransformToCurrentEpoch = settings.GetBoolean(APP_BRIMETO_RTX_TRANSFORM_TO_CURRENT_EPOCH, this.m_bBrimetoRTXTransformToCurrentEpoch);

				}
			}
			catch (Exception e)
			{
				// Any exception in the steps above lands here; fields already assigned keep their
				// new values.
				App.e("AppSettings.Load", e);
			}
		}
		/// <summary>
		/// Loads the calibration site for one project; a null project or store leaves
		/// m_szCalibrationSite unchanged.
		/// </summary>
		public void LoadProjectSettings(ProjectData oProject)
		{
			try
			{
				if (oProject == null)
					return;

				// Workspace "W1" and project "42" give the key "W1_42", so the stored key is
				// APP_CALIBRATION_SITE + "W1_42".
				string szKey = oProject.m_szWorkspaceID + "_" + oProject.m_szID;
					
				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
				if (settings == null)
					return;

				lock (settings)
				{
					// The default is "" rather than the current field, so switching to a project
					// with no saved site clears the previous project's value.
					this.m_szCalibrationSite = settings.GetString(APP_CALIBRATION_SITE + szKey, "");
				}

			}
			catch (Exception e)
			{
				App.e("AppSettings.LoadProjectSettings", e);
			}
		}
		/// <summary>
		/// Writes m_szCalibrationSite under the same project key LoadProjectSettings reads, then
		/// commits.
		/// </summary>
		public void SaveProjectSettings(ProjectData oProject)
		{
			try
			{
				if (oProject == null)
					return;

				string szKey = oProject.m_szWorkspaceID + "_" + oProject.m_szID;

				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
				if (settings == null)
					return;

				lock(settings)
				{
					settings.PutString(APP_CALIBRATION_SITE + szKey, this.m_szCalibrationSite);
					
					settings.Commit();
				}
			}
			catch (Exception e)
			{
				App.e("AppSettings.SaveProjectSettings", e);
			}
		}

		/// <summary>
		/// Reads preferences from the older Android shared-preferences store named by APP_STORE,
		/// using the current fields as defaults; called from Load only while the upgrade marker is
		/// true.
		/// </summary>
		public void LoadLegacy()
		{
			try
			{
				// FileCreationMode.Private opens the file for this app only.
				Android.Content.ISharedPreferences settings = PointManVS.Droid.MainActivity.get().ApplicationContext.GetSharedPreferences(AppSettings.APP_STORE, Android.Content.FileCreationMode.Private);
				if (settings == null)
					return;

				m_bPlaySound = settings.GetBoolean(APP_PLAYSOUND, m_bPlaySound);
				m_bGPSModeOnNewPlaceMark = settings.GetBoolean(APP_GPSMODE_ON_NEW, m_bGPSModeOnNewPlaceMark);
				m_bSetLocationViaGPSOnOpen = settings.GetBoolean(APP_SET_LOCATION_VIA_GPS_ON_OPEN, m_bSetLocationViaGPSOnOpen);
				m_bSetLocationToLastOnOpen = settings.GetBoolean(APP_SET_LOCATION_TO_LAST_ON_OPEN, m_bSetLocationToLastOnOpen);

				m_bPedigreeBufferZone = settings.GetBoolean(APP_PEDIGREE_BUFFER_ZONE, m_bPedigreeBufferZone);
				m_bPedigreeBufferZonePoint = settings.GetBoolean(APP_PEDIGREE_BUFFER_ZONE_POINT, m_bPedigreeBufferZonePoint);
				m_bScaleMap = settings.GetBoolean(APP_SCALE_MAP, m_bScaleMap);
				m_bSatelliteLayer = settings.GetBoolean(APP_SATELLITE_LAYER, m_bSatelliteLayer);
				m_bOpenStreetMapLayer = settings.GetBoolean(APP_OPENSTREETMAP_LAYER, m_bOpenStreetMapLayer);
				m_bOpenStreetMapLayerOffline = settings.GetBoolean(APP_OPENSTREETMAP_LAYER_OFFLINE, m_bOpenStreetMapLayerOffline);
				m_bShowDropToolChildrenAlways = settings.GetBoolean(APP_SHOWDROPTOOL_CHILDREN_ALWAYS, m_bShowDropToolChildrenAlways);
				m_bUpdateLocationWithServer = settings.GetBoolean(APP_UPDATE_LOCATION_WITH_SERVER, m_bUpdateLocationWithServer);
				m_bShowSelectionPanel = settings.GetBoolean(APP_SHOW_SELECTION_PANEL, m_bShowSelectionPanel);

				m_bShowStakeMenu = settings.GetBoolean(APP_SHOW_STAKE_MENU, m_bShowStakeMenu);
				m_bShowSnapMenu = settings.GetBoolean(APP_SHOW_SNAP_MENU, m_bShowSnapMenu);
				m_bShowDirectionsMenu = settings.GetBoolean(APP_SHOW_DIRECTIONS_MENU, m_bShowDirectionsMenu);

				// The legacy store kept this setting under a different key name, mapped here into
				// the current field.
				m_bForceCellNetwork = settings.GetBoolean(APP_FORCE_CELL_DATA_LEGACY, m_bForceCellNetwork);

				m_bShowFeatureLockMenu = settings.GetBoolean(APP_SHOW_FEATURELOCK_MENU, m_bShowFeatureLockMenu);
				m_bFeatureLockEnabled = settings.GetBoolean(APP_FEATURELOCK_ENABLED, m_bFeatureLockEnabled);
				m_szFeatureLockSystem = settings.GetString(APP_FEATURELOCK_SYSTEM, m_szFeatureLockSystem);
				m_szFeatureLockComponent = settings.GetString(APP_FEATURELOCK_COMPONENT, m_szFeatureLockComponent);

				m_nDrawLineWidth = settings.GetFloat(APP_DRAWLINE_WIDTH, m_nDrawLineWidth);
				m_nAnnotationAlpha = settings.GetInt(APP_ANNOTATION_ALPHA, m_nAnnotationAlpha);
				m_bAlwaysAcceptLegal = settings.GetBoolean(APP_ALLWAYS_ACCEPT_LEGAL, m_bAlwaysAcceptLegal);
				m_bAutomaticLogin = settings.GetBoolean(APP_AUTOMATIC_LOGIN, m_bAutomaticLogin);

				m_szBluetoothGPS = settings.GetString(AppSettings.APP_BLUETOOTH_GPS, m_szBluetoothGPS);
				m_szBluetoothGPSType = settings.GetString(AppSettings.APP_BLUETOOTH_GPS_TYPE, m_szBluetoothGPSType);

				m_szBluetoothLocator = settings.GetString(AppSettings.APP_BLUETOOTH_LOCATOR, m_szBluetoothLocator);
				m_szBluetoothLocatorType = settings.GetString(AppSettings.APP_BLUETOOTH_LOCATOR_TYPE, m_szBluetoothLocatorType);
				m_szBluetoothTagReader = settings.GetString(AppSettings.APP_BLUETOOTH_READER, m_szBluetoothTagReader);
				m_szBluetoothTagReaderType = settings.GetString(AppSettings.APP_BLUETOOTH_READER_TYPE, m_szBluetoothTagReaderType);

				// Unlike the other reads, this defaults to "" instead of the current field, so a
				// legacy store without a server name clears it; Load then falls back to the first
				// listed server.
				m_szServerName = settings.GetString(AppSettings.APP_SERVER_NAME, "");

				m_szSearchReportName = settings.GetString(AppSettings.APP_SEARCH_NAME, m_szSearchReportName);
				m_nSearchReportResultsPerPage = settings.GetInt(AppSettings.APP_SEARCH_RESULTS_PER_PAGE, m_nSearchReportResultsPerPage);
				m_nNotificationsPerPage = settings.GetInt(AppSettings.APP_NOTIFICATIONS_PER_PAGE, m_nNotificationsPerPage);

				m_szAntennaHeight = settings.GetString(AppSettings.APP_ANTENNA_HEIGHT, m_szAntennaHeight);

				m_nAppMode = settings.GetInt(AppSettings.APP_APPMODE, m_nAppMode);

				m_bShowPedigreeOptions = settings.GetBoolean(APP_SHOW_PED_OPTIONS, m_bShowPedigreeOptions);

				m_szPedigreeMethod = settings.GetString(APP_PED_METHOD, m_szPedigreeMethod);

				m_szPedigreeQualityLevel = settings.GetString(APP_PED_QUALITYLEVEL, m_szPedigreeQualityLevel);

				// EPSG, geoid, differential profile, split/join, vertex and transform settings
				// have no legacy keys and are left untouched here.
				m_nUnitOfMeasure = settings.GetInt(APP_UNITS_OF_MEASURE, m_nUnitOfMeasure);
			}
			catch (Exception e)
			{
				App.e("AppSettings.LoadLegacy", e);
			}
		}
		/// <summary>
		/// Returns the saved map view for a project as "[lon, lat, zoom]", falling back to the
		/// project's start point and start zoom. It returns "" for a null project, a missing store
		/// or any exception, including a project whose m_oStart is null.
		/// </summary>
		public static string LoadMapLocation(ProjectData oProject)
		{
			try
			{
				if (oProject == null)
					return "";

				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
				if (settings == null)
					return "";

				lock (settings)
				{
					// The project start point only supplies defaults; a saved position overrides
					// it.
					GeoPointEx oStart = oProject.m_oStart;

					string szProjectID = oProject.m_szWorkspaceID + "_" + oProject.m_szID;
					double dLat = settings.GetDouble("App_MapLocationLat_" + szProjectID, oStart.getLat());
					double dLon = settings.GetDouble("App_MapLocationLon_" + szProjectID, oStart.getLon());
					// The saved zoom is written back into oProject.m_nStartZoomLevel, so this call
					// also changes the project object.
					oProject.m_nStartZoomLevel = settings.GetInt("App_MapZoom_" + szProjectID, oProject.m_nStartZoomLevel);
						
					GeoPointEx oCenterPoint = new GeoPointEx(dLat, dLon);
					// Longitude comes first: lat 45.5, lon -122.6 and zoom 14 give "[-122.6, 45.5,
					// 14]".
					return "[" + oCenterPoint.getLon().ToString() + ", " + oCenterPoint.getLat().ToString() + ", " + oProject.m_nStartZoomLevel.ToString() + "]";
				}

			}
			catch(Exception e)
			{
				App.e("AppSettings.LoadMapLocation", e);
			}
			return "";
		}
		/// <summary>
		/// Stores center and zoom for one project under keys suffixed with "workspaceID_projectID";
		/// a null project or point writes nothing.
		/// </summary>
		public static void SaveMapLocation(ProjectData oProject, GeoPointEx oCenterPoint, int nZoom)
		{
			try
			{
				if (oProject == null || oCenterPoint == null)
					return;

				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
				if (settings == null)
					return;

				string szProjectID = oProject.m_szWorkspaceID + "_" + oProject.m_szID;
				lock (settings)
				{
					// Records which project was saved last, alongside that project's own position
					// keys.
					settings.PutString(APP_MAP_ID, szProjectID);
					settings.PutDouble("App_MapLocationLat_" + szProjectID, oCenterPoint.getLat());
					settings.PutDouble("App_MapLocationLon_" + szProjectID, oCenterPoint.getLon());
					settings.PutInt("App_MapZoom_" + szProjectID, nZoom);
					settings.Commit();
				}

			}
			catch (Exception e)
			{
				App.e("AppSettings.SaveMapLocation", e);
			}
		}

		/// <summary>
		/// Stores the user ID and commits at once; the username, timestamp and this ID are written
		/// outside Save and are not read by Load.
		/// </summary>
		public void SaveBrimetoUserID(string szBrimetoUserID)
		{
			try
			{
				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
				if (settings == null)
					return;

				lock (settings)
				{
					settings.PutString(APP_BRIMETO_USER_ID, szBrimetoUserID);
					settings.Commit();
				}

			}
			catch (Exception e)
			{
				App.e("AppSettings.SaveBrimetoUserID", e);
			}
		}
		public void SaveBrimetoUsername(string szBrimetoUserName)
		{
			try
			{
				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
				if (settings == null)
					return;

				lock (settings)
				{
					settings.PutString(APP_BRIMETO_USERNAME, szBrimetoUserName);
					settings.Commit();
				}

			}
			catch (Exception e)
			{
				App.e("AppSettings.SaveBrimetoUsername", e);
			}
		}

		/// <summary>
		/// Returns null when the key is missing, the store is unavailable or the read throws, so
		/// callers must treat null as "no user stored".
		/// </summary>
		public string GetBrimetoUserID()
		{
			string szBrimetoUserID = null;
			try
			{
				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
				if (settings != null)
				{
					lock (settings)
					{
						szBrimetoUserID = settings.GetString(APP_BRIMETO_USER_ID, null);
					}
				}
			}
			catch(Exception e)
			{
				App.e("AppSettings.GetBrimetoUserID", e);
			}

			return szBrimetoUserID;
		}
		/// <summary>
		/// Same null result as GetBrimetoUserID when nothing is stored or the read fails.
		/// </summary>
		public string GetBrimetoUsername()
		{
			string szBrimetoUserName = null;
			try
			{
				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
				if (settings != null)
				{
					lock (settings)
					{
						szBrimetoUserName = settings.GetString(APP_BRIMETO_USERNAME, null);
					}
				}
			}
			catch (Exception e)
			{
				App.e("AppSettings.GetBrimetoUsername", e);
			}

			return szBrimetoUserName;
		}

		/// <summary>
		/// Stores the timestamp as a long and commits at once.
		/// </summary>
		public void SaveBrimetoLoginRefreshTimestamp(long nTimestamp)
		{
			try
			{
				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
				if (settings == null)
					return;

				lock (settings)
				{
					settings.PutLong(APP_BRIMETO_LOGIN_REFRESH_TIMESTAMP, nTimestamp);
					settings.Commit();
				}

			}
			catch (Exception e)
			{
				App.e("AppSettings.SaveBrimetoLoginRefreshTimestamp", e);
			}
		}
		public long GetBrimetoLoginRefreshTimestamp()
		{
			// Int64.MinValue is the sentinel for a missing key, a missing store or a failed read.
			long nRefreshTimestamp = Int64.MinValue;

			try
			{
				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
				if (settings != null)
				{
					lock (settings)
					{
						nRefreshTimestamp = settings.GetLong(APP_BRIMETO_LOGIN_REFRESH_TIMESTAMP, Int64.MinValue);
					}
				}
			}
			catch (Exception e)
			{
				App.e("AppSettings.GetBrimetoLoginRefreshTimestamp", e);
			}

			return nRefreshTimestamp;
		}

		/// <summary>
		/// Builds the server list from a JSON settings document. A file at the path from
		/// AppData.getSettingsFile wins; without it the bundled "settings.txt" asset is used.
		/// </summary>
		protected void LoadUserSettings()
		{
			try
			{
				JSONObject oSettings = null;

				string szSettingsFile = db.AppData.getSettingsFile();
				if (File.Exists(szSettingsFile))
				{
					oSettings = JsonUtils.ParseFile(szSettingsFile);
				}
				else
				{
					// The using block disposes the asset stream once it has been parsed.
					using (Stream oSettingsFile = App.getAssetStream("settings.txt"))
					{
						oSettings = utils.JsonUtils.ParseStream(oSettingsFile);
					}
				}
				// oSettings may still be null if parsing produced nothing; SetServers then returns
				// without touching the list.
				this.SetServers(oSettings);
			}
			catch (Exception e)
			{
				App.e("AppSettings.LoadUserSettings", e);
			}
		}
		/// <summary>
		/// Rebuilds m_oServersHash from the "servers" array, each element giving a "name" and a
		/// "url".
		/// </summary>
		public void SetServers(JSONObject oSettings)
		{
			try
			{
				if (oSettings == null)
					return;

				// The clear comes after the null check, so a null document keeps the old list, but
				// a document without "servers" leaves it empty.
				this.m_oServersHash.clear();
				JSONArray oServers = JsonUtils.getArray(oSettings, "servers");
				if (oServers == null)
					return;

				for (int n = 0; n < oServers.Length(); n++)
				{
					JSONObject oServer = JsonUtils.getChild(oServers, n);
					string szName = JsonUtils.getString(oServer, "name");
					string szUrl = JsonUtils.getString(oServer, "url");
					// Insertion order matters because Load falls back to the key at index 0 when
					// the saved server name is not listed.
					this.m_oServersHash.put(szName, szUrl);
				}
			}
			catch (Exception e)
			{
				App.e("AppSettings.SetServers", e);
			}
		}
		
		/// <summary>
		/// Sets each source's m_bDisplayLayer from the key "X_" plus its layer ID, keeping the
		/// current value when no key is stored.
		/// </summary>
		public void LoadLayerSetting(List<GeoSource> aList)
		{
			try
			{
				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
				if (settings == null)
					return;
				
				lock (settings)
				{
					foreach (GeoSource oSource in aList)
					{
						oSource.m_bDisplayLayer = settings.GetBoolean("X_" + oSource.m_szLayerID, oSource.m_bDisplayLayer);
					}
				}
			}
			catch (Exception e)
			{
				App.e("AppSettings.LoadLayerSetting", e);
			}
		}
		
		/// <summary>
		/// Writes every source's visibility under the same "X_" keys and commits once after the
		/// loop.
		/// </summary>
		public void SaveLayerSetting(List<GeoSource> aList)
		{
			try
			{
				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
				if (settings == null)
					return;
				
				lock (settings)
				{
					foreach (GeoSource oSource in aList)
					{
						settings.PutBoolean("X_" + oSource.m_szLayerID, oSource.m_bDisplayLayer);
					}
					settings.Commit();
				}
			}
			catch (Exception e)
			{
				App.e("AppSettings.SaveLayerSetting", e);
			}
		}
		
		/// <summary>
		/// Returns the stored value for one column of one search report, or "" when nothing is
		/// stored or the read fails.
		/// </summary>
		public string LoadSearchRecordSetting(string szSearchReportID, string szColumnID)
		{
			string szValue = "";
			try
			{
				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
					
				lock (settings)
				{
					// Report "R1" and column "C2" give the key "SR_R1_C2".
					szValue = settings.GetString("SR_" + szSearchReportID + "_" + szColumnID, "");
				}
			}
			catch (Exception e)
			{
				App.e("AppSettings.LoadLayerSetting", e);
			}
			return szValue;
		}
		
		/// <summary>
		/// Writes one column value under the same "SR_" key used by LoadSearchRecordSetting and
		/// commits at once.
		/// </summary>
		public void SaveSearchRecordSetting(string szSearchReportID, string szColumnID, string szValue)
		{
			try
			{
				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
				if (settings == null)
					return;
				
				lock (settings)
				{
					settings.PutString("SR_" + szSearchReportID + "_" + szColumnID, szValue);
					settings.Commit();
				}
			}
			catch (Exception e)
			{
				App.e("AppSettings.SaveSearchRecordSetting", e);
			}
		}
		
		/// <summary>
		/// Writes every preference field back to the store and commits once. It does not write the
		/// upgrade marker, the server list, the calibration site or map positions, which other
		/// methods handle.
		/// </summary>
		public void Save()
		{
			try
			{
				IsolatedStorageSettings settings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
				if (settings == null)
					return;

				lock (settings)
				{
					// Writes the backing fields rather than the gated properties, so values for
					// disabled features are kept as they are.
					settings.PutBoolean(APP_PLAYSOUND, m_bPlaySound);
					settings.PutBoolean(APP_FORCE_CELL_NETWORK, m_bForceCellNetwork);

					settings.PutBoolean(APP_GPSMODE_ON_NEW, m_bGPSModeOnNewPlaceMark);
					settings.PutBoolean(APP_SET_LOCATION_VIA_GPS_ON_OPEN, m_bSetLocationViaGPSOnOpen);
					settings.PutBoolean(APP_SET_LOCATION_TO_LAST_ON_OPEN, m_bSetLocationToLastOnOpen);
						
					settings.PutFloat(APP_DRAWLINE_WIDTH, m_nDrawLineWidth);
					settings.PutInt(APP_ANNOTATION_ALPHA, m_nAnnotationAlpha);
					settings.PutBoolean(APP_ALLWAYS_ACCEPT_LEGAL, m_bAlwaysAcceptLegal);
					settings.PutBoolean(APP_AUTOMATIC_LOGIN, m_bAutomaticLogin);

					settings.PutBoolean(APP_PEDIGREE_BUFFER_ZONE, m_bPedigreeBufferZone);
					settings.PutBoolean(APP_PEDIGREE_BUFFER_ZONE_POINT, m_bPedigreeBufferZonePoint);
						
					settings.PutBoolean(APP_SCALE_MAP, m_bScaleMap);
					settings.PutBoolean(APP_SATELLITE_LAYER, m_bSatelliteLayer);

					settings.PutBoolean(APP_OPENSTREETMAP_LAYER, m_bOpenStreetMapLayer);
					settings.PutBoolean(APP_OPENSTREETMAP_LAYER_OFFLINE, m_bOpenStreetMapLayerOffline);
					settings.PutBoolean(APP_SHOWDROPTOOL_CHILDREN_ALWAYS, m_bShowDropToolChildrenAlways);
					settings.PutBoolean(APP_UPDATE_LOCATION_WITH_SERVER, m_bUpdateLocationWithServer);
					settings.PutBoolean(APP_SHOW_SELECTION_PANEL, m_bShowSelectionPanel);

					settings.PutBoolean(APP_SHOW_STAKE_MENU, m_bShowStakeMenu);
					settings.PutBoolean(APP_SHOW_SNAP_MENU, m_bShowSnapMenu);
					settings.PutBoolean(APP_SHOW_DIRECTIONS_MENU, m_bShowDirectionsMenu);
					settings.PutBoolean(APP_SHOW_SPLIT_JOIN_MENU, m_bShowSplitJoinMenu);
					settings.PutBoolean(APP_SHOW_FEATURE_VERTICES, m_bShowFeatureVertices);

					settings.PutBoolean(APP_SHOW_FEATURELOCK_MENU, m_bShowFeatureLockMenu);
					settings.PutBoolean(APP_FEATURELOCK_ENABLED, m_bFeatureLockEnabled);
					settings.PutString(APP_FEATURELOCK_SYSTEM, m_szFeatureLockSystem);
					settings.PutString(APP_FEATURELOCK_COMPONENT, m_szFeatureLockComponent);

					settings.PutString(AppSettings.APP_BLUETOOTH_GPS, m_szBluetoothGPS);
					settings.PutString(AppSettings.APP_BLUETOOTH_GPS_TYPE, m_szBluetoothGPSType);

					settings.PutString(AppSettings.APP_BLUETOOTH_LOCATOR, m_szBluetoothLocator);
					settings.PutString(AppSettings.APP_BLUETOOTH_LOCATOR_TYPE, m_szBluetoothLocatorType);
					settings.PutString(AppSettings.APP_BLUETOOTH_READER, m_szBluetoothTagReader);
					settings.PutString(AppSettings.APP_BLUETOOTH_READER_TYPE, m_szBluetoothTagReaderType);

					settings.PutString(AppSettings.APP_SERVER_NAME, m_szServerName);

					settings.PutString(AppSettings.APP_SEARCH_NAME, m_szSearchReportName);
					settings.PutInt(AppSettings.APP_SEARCH_RESULTS_PER_PAGE, m_nSearchReportResultsPerPage);

					settings.PutInt(AppSettings.APP_NOTIFICATIONS_PER_PAGE, m_nNotificationsPerPage);

					settings.PutString(AppSettings.APP_ANTENNA_HEIGHT, m_szAntennaHeight);

					settings.PutInt(AppSettings.APP_APPMODE, m_nAppMode);

					settings.PutBoolean(APP_SHOW_PED_OPTIONS, m_bShowPedigreeOptions);

					settings.PutString(APP_PED_METHOD, m_szPedigreeMethod);

					settings.PutString(APP_PED_QUALITYLEVEL, m_szPedigreeQualityLevel);

					settings.PutInt(APP_UNITS_OF_MEASURE, m_nUnitOfMeasure);

					settings.PutString(AppSettings.APP_PROJECT_EPSG_ID, m_szEpsgID);
					settings.PutString(AppSettings.APP_PROJECT_EPSG_NAME, m_szEpsgName);
					settings.PutString(AppSettings.APP_PROJECT_EPSG_WKT, m_szEpsgWKT);

					// Each model is serialized in index order into a JSON array string; Load
					// parses it and rebuilds the hash keyed by name.
					JSONArray oGArray = new JSONArray();
					for (int n = 0; n < this.m_oGeoidModelHash.size(); n++)
					{
						JSONObject oChildGModel = this.m_oGeoidModelHash.get(n).toJSON();
						oGArray.Add((object)oChildGModel);
					}

					settings.PutString(APP_GEOID_MODEL, this.m_szGeoidModel);
					settings.PutString(APP_GEOID_MODEL_LIST, oGArray.ToString());

					JSONArray oDiffProfileArray = new JSONArray();
					for (int n = 0; n < this.m_oDiffProfileHash.size(); n++)
					{
						JSONObject oChildDiffProfile = this.m_oDiffProfileHash.get(n).toJSON();
						oDiffProfileArray.Add((object)oChildDiffProfile);
					}

					settings.PutString(APP_DIFF_PROFILE, this.m_szDiffProfile);
					settings.PutString(APP_DIFF_PROFILE_LIST, oDiffProfileArray.ToString());


					settings.PutBoolean(APP_BRIMETO_CATALYST_TRANSFORM_TO_LOCAL, this.m_bBrimetoCatalystTransformToLocal);
					settings.PutBoolean(APP_BRIMETO_CATALYST_TRANSFORM_TO_CURRENT_EPOCH, this.m_bBrimetoCatalystTransformToCurrentEpoch);
					settings.PutBoolean(APP_BRIMETO_RTX_TRANSFORM_TO_LOCAL, this.m_bBrimetoRTXTransformToLocal);
					settings.PutBoolean(APP_BRIMETO_RTX_TRANSFORM_TO_CURRENT_EPOCH, this.m_bBrimetoRTXTransformToCurrentEpoch);
						
					// A single commit covers all the Puts above, so nothing written by this call
					// is committed if an earlier Put throws.
					settings.Commit();
				}
			}
			catch (Exception e)
			{
				App.e("AppSettings.Save", e);
			}
		}
	}
}
