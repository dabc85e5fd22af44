/*
 * Sends named app events with optional string parameters to a shared analytics instance, and works
 * out which license tier to report. Callers use the static get() accessor, which builds the
 * instance on first use as an AnalyticsManagerDroid. Every convenience overload of logEvent
 * funnels into the virtual dictionary overload, wrapping its arguments as it goes. Each overload
 * catches its own exceptions and reports them through App.e, so a failed event never reaches the
 * caller. The AppEvents constants give the event and parameter names that callers pass in.
 */
using PointManVS.db;
using System;
using System.Collections.Generic;

namespace PointManVS.analytics
{
    /// <summary>
    /// Base type for the value returned by get(). Its dictionary overload of logEvent has an empty
    /// body here, so whatever is recorded comes from the instance get() builds.
    /// </summary>
    class AnalyticsManager
    {
        // All Events must meet the following criteria:
        //   - Event names and parameter names must contain 40 characters or less, start with an alphabetic character, and contain only alphanumeric characters and underscores
        //   - Parameter values can be up to 100 characters long
        public class AppEvents
        {
            // User authentication events
            public static string EVENT_START_CREATE_LOCAL_ACCOUNT = "start_create_local_account";

            /// <summary>
            /// No length or character checks are made anywhere in this class, so every name added
            /// here must keep to the rules above by itself.
            /// </summary>
            public static string EVENT_ADD_LOCAL_ACCOUNT = "add_local_account";

            public static string EVENT_REGISTER_LOCAL_USER = "register_local_user";

            public static string EVENT_START_ADD_TE_USER = "start_add_te_user";

            public static string EVENT_ADD_USER_CANCEL = "add_user_cancel";

            public static string EVENT_ADD_TE_USER = "add_te_user";



            // settings page events
            public static string EVENT_SETTINGS_PAGE_OPEN = "settings_page_open";

            public static string EVENT_UPGRADE_PLUS_BTN_PRESSED = "upgrade_plus_btn_pressed";

            public static string EVENT_LOCAL_LICENSE_REFRESH = "local_license_refresh";

            public static string EVENT_LOCAL_LICENSE_RENEW = "local_license_renew";

            public static string EVENT_LOCAL_LICENSE_PURCHASE_SUCCESS = "local_license_purchase_success";

            public static string EVENT_LOCAL_LICENSE_PURCHASE_CANCEL = "local_license_purchase_cancel";



            public static string EVENT_OPEN_PROJECT = "open_project";

            public static string EVENT_CREATE_PROJECT = "create_project";

            public static string EVENT_MAP_LOADED = "map_loaded";

            public static string EVENT_APP_CLOSE = "app_close";

            public static string EVENT_LOGOUT = "logout";

            public static string EVENT_GPS_RECEIVER_SELECTED = "gps_receiver_selected";

            public static string EVENT_LOCATOR_SELECTED = "locator_selected";

            public static string EVENT_TAG_READER_SELECTED = "tag_reader_selected";

            public static string EVENT_UOM_SELECTED = "uom_selected";

            public static string EVENT_EPSG_ENABLED = "epsg_selected";

            public static string EVENT_EPSG_DISABLED = "epsg_disabled";

            public static string EVENT_GEOID_ENABLED = "geoid_enabled";

            public static string EVENT_GEOID_DISABLED = "geoid_disabled";

            public static string EVENT_DIFF_PROFILE_ENABLED = "diff_profile_enabled";

            public static string EVENT_DIFF_PROFILE_DISABLED = "diff_profile_disabled";

            public static string EVENT_AS_BUILT_SETTING_TOGGLED = "as_built_setting_toggled";

            public static string EVENT_STAKE_SETTING_TOGGLED = "stake_setting_toggled";

            public static string EVENT_DIRECTIONS_SETTING_TOGGLED = "directions_setting_toggled";

            public static string EVENT_FEATURE_LOCK_SETTING_TOGGLED = "feature_lock_setting_toggled";

            public static string EVENT_SPLIT_JOIN_SETTING_TOGGLED = "split_join_setting_toggled";

            public static string EVENT_SNAP_SETTING_TOGGLED = "snap_setting_toggled";

            public static string EVENT_SHOW_FEATURE_VERTICES_TOGGLED = "show_feature_vertices_toggled";

            public static string EVENT_MAP_CACHE_CLEARED = "map_cache_cleared";

            public static string EVENT_SEND_LOG_FILE = "send_log_file";

            // Events that uses the following param names (custom events for PointMan)
            public static string PARAM_NAME_USER_LICENSE_TYPE = "user_license_type"; // enterprise OR pointman_plus OR pointman_base

            public static string PARAM_NAME_PRODUCT_FEATURE_NAME = "product_feature_name"; 

            public static string PARAM_VALUE_LICENSE_TYPE_ENTERPRISE = "enterprise";
            public static string PARAM_VALUE_LICENSE_TYPE_PM_PLUS = "pointman_plus";
            public static string PARAM_VALUE_LICENSE_TYPE_PM_BASE = "pointman_base";


            // Custom Firebase Events
            public static string FIREBASE_EVENT_LOGIN = "login";

            public static string FIREBASE_EVENT_SIGNUP = "sign_up";

            public static string FIREBASE_EVENT_APP_OPEN = "app_open";

            public static string FIREBASE_EVENT_SEARCH = "search";

            public static string FIREBASE_EVENT_VIEW_SEARCH_RESULTS = "view_search_results";
        }


        // manage event logs across all variants
        private static AnalyticsManager g_oAnalyticsMgr;
        /// <summary>
        /// The first call creates an AnalyticsManagerDroid and later calls return that same object.
        /// The field is declared with the base type, so callers see only AnalyticsManager members.
        /// </summary>
        public static AnalyticsManager get()
        {
            if(g_oAnalyticsMgr == null)
            {
                g_oAnalyticsMgr = new Droid.analytics.AnalyticsManagerDroid();
            }
            return g_oAnalyticsMgr;
        }

        public AnalyticsManager()
        {
        }

        /// <summary>
        /// The null dictionary picks the four-argument-free dictionary overload and stands for an
        /// event that has no parameters.
        /// </summary>
        public void logEvent(string szEventID)
        {
            try
            {
                logEvent(szEventID, (IDictionary<string, string>)null);
            }
            catch (Exception e)
            {
                App.e("AnalyticsManager.logEvent", e);
            }
        }

        /// <summary>
        /// The bool is turned into text with bool.ToString(), so true is sent as "True" and false
        /// as "False", not as lower-case words.
        /// </summary>
        public void logEvent(string szEventID, string szParamName, bool bValue)
        {
            try
            {
                logEvent(szEventID, szParamName, bValue.ToString());
            }
            catch (Exception e)
            {
                App.e("AnalyticsManager.logEvent", e);
            }
        }

        /// <summary>
        /// Wraps the one name/value pair in a new single-entry dictionary. A null szParamName would
        /// make the dictionary initializer throw, and the catch below would log that instead.
        /// </summary>
        public void logEvent(string szEventID, string szParamName, string szValue)
        {
            try
            {
                logEvent(szEventID, new Dictionary<string, string>() { { szParamName, szValue } });
            }
            catch (Exception e)
            {
                App.e("AnalyticsManager.logEvent", e);
            }
        }

        /// <summary>
        /// Every other logEvent overload ends here. Its body is empty, so nothing is sent unless
        /// the instance returned by get() does the work.
        /// </summary>
        public virtual void logEvent(string szEventID, IDictionary<string, string> aParams)
        {
            
        }

        /// <summary>
        /// Starts from enterprise and only changes the answer in local mode: a free PointMan
        /// install gives pointman_base, and any other install gives pointman_plus. If AppData or
        /// App throws before a value is assigned, the exception is logged and enterprise is
        /// returned.
        /// </summary>
        public string getLicenseParamValue()
        {
            string sLicenseType = AppEvents.PARAM_VALUE_LICENSE_TYPE_ENTERPRISE;
            try
            {
                if (AppData.get().isLocalMode())
                {
                    if (App.get().isPointManFree())
                    {
                        sLicenseType = AppEvents.PARAM_VALUE_LICENSE_TYPE_PM_BASE;
                    }
                    else
                    {
                        sLicenseType = AppEvents.PARAM_VALUE_LICENSE_TYPE_PM_PLUS;
                    }
                }
            }
            catch (Exception e)
            {
                App.e("AnalyticsManager.getLicenseParamValue", e);
            }
            return sLicenseType;
        }
    }
}
