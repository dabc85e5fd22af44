/*
 * Describes one data request as an action code paired with an object code. It also carries a cache
 * read and save policy, string arguments, an optional payload object and POST bytes, the HTTP
 * request, a completion callback and a retry counter. The constants below are the only values
 * given meaning for m_nAction, m_nObject, m_nUseCache and m_nSaveCache.
 */
using System.Net;

using PointManVS.utils;
using PointManVS.db;

namespace PointManVS.model
{
	public class AppDataRequest
	{
		public const int ACTION_ERROR = 0;
		public const int ACTION_CREATE = 1;
		public const int ACTION_READ = 2;
		public const int ACTION_READ_LIST = 3;
		public const int ACTION_UPDATE = 4;
		public const int ACTION_UPDATE_ROTATE = 5;
		public const int ACTION_DELETE = 6;
		public const int ACTION_UPDATE_LIST = 7;
		public const int OBJECT_ERROR = 0;
		public const int OBJECT_MAP = 1;
		public const int OBJECT_LAYER = 2;
		public const int OBJECT_TABLE = 3;
		public const int OBJECT_FEATURE = 4;
		public const int OBJECT_MAPFILE = 5;
		public const int OBJECT_ASSET = 6;
		public const int OBJECT_RASTER = 7;
		public const int OBJECT_LAYER_TILE = 8;
		public const int OBJECT_MASTERFORM = 9;
		public const int OBJECT_MASTERFORM_FILE = 10;
		public const int OBJECT_FORM_DATA = 11;
		public const int OBJECT_MAPCONFIG = 12;
		/// <summary>
		/// No object code 13 is defined.
		/// </summary>
		public const int OBJECT_LOCATION = 14;
		public const int OBJECT_SEARCHREPORT = 15;
		public const int OBJECT_SEARCH = 16;
		public const int OBJECT_NOTIFICATION = 17;
		public const int OBJECT_HELPFILE = 18;
		public const int OBJECT_SEARCHREPORT_RECORD = 19;
		public const int OBJECT_LOCALMAPZIPFILE = 20;
		public const int OBJECT_SERVER = 21;
		public const int OBJECT_LICENSE = 22;
		public const int OBJECT_APKUPDATE = 23;
		public const int OBJECT_MASTERFORM_HTML_FILE = 24;
		public const int OBJECT_UPGRADE_PDF_TO_JDF_FILE = 25;
		public const int OBJECT_WORKSPACE = 26;
		public const int OBJECT_PROJECT = 27;
		public const int OBJECT_DICTIONARY = 28;
		public const int OBJECT_SYSTEM = 29;
		public const int OBJECT_COMPONENT = 30;
		public const int OBJECT_ATTRIBUTE = 31;
		public const int OBJECT_ATTRIBUTE_PICKLIST = 32;
		public const int OBJECT_SYSTEM_ORDER = 33;
		public const int OBJECT_COMPONENT_ORDER = 34;
		public const int OBJECT_ATTRIBUTE_ORDER = 35;
		public const int USE_CACHE_ALWAYS = 0;
		public const int USE_CACHE_SESSION = 1;
		public const int USE_CACHE_NEVER = 2;
		public const int SAVE_CACHE = 0;
		public const int SAVE_CACHE_NEVER = 1;
		/// <summary>
		/// Limit for m_nRequestAttempts.
		/// </summary>
		public const int MAX_REQUEST_ATTEMPTS = 2;
		public int m_nAction;
		public int m_nObject;
		/// <summary>
		/// Defaults to session caching unless the caller sets another policy.
		/// </summary>
		public int m_nUseCache = USE_CACHE_SESSION;
		public ListHash<string> m_oArgs = new ListHash<string>();
		public object m_oData;
		public HttpWebRequest m_oRequest;
		public AppDataCore.AppDataListener_onComplete m_fnCallback;
		/// <summary>
		/// Starts at 0 for each new request; compared against MAX_REQUEST_ATTEMPTS.
		/// </summary>
		public int m_nRequestAttempts = 0;
		public bool m_bTransaction = false;
		public bool m_bForceSynchronousCache = false;
		/// <summary>
		/// Defaults to SAVE_CACHE (0), so results are saved unless SAVE_CACHE_NEVER is set.
		/// </summary>
		public int m_nSaveCache = SAVE_CACHE;
		public AppDataRawResult m_oRawResult;
		public bool m_bLocalModeServerRequest = false;
		public byte[] m_aPostData = null;
		public AppDataRequest m_oBucketRequest = null;
		public AppDataRequest(int nAction, int nObject, HttpWebRequest oRequest, AppDataCore.AppDataListener_onComplete fnCallback)
		{
			m_nAction = nAction;
			m_nObject = nObject;
			m_oRequest = oRequest;
			m_fnCallback = fnCallback;
		}
		/// <summary>
		/// Leaves action and object at 0, which equal ACTION_ERROR and OBJECT_ERROR until the
		/// fields are assigned.
		/// </summary>
		public AppDataRequest()
		{
		}
	};
}
