/*
 * Decides whether a named product feature is enabled for the running edition. Feature flags come
 * from the features.txt asset and are accepted only when its RSA signature over every feature's
 * name and versions verifies against the embedded public key. Otherwise the table stays empty and
 * every feature reads as disabled. isFeatureEnabled reloads the table when the open project's map
 * changes, and the license, license-timer and map callbacks reload it as well. All of them share
 * the one cached table, while only isFeatureEnabled tracks the map id.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PointManVS.json;
using PointManVS.utils;

namespace PointManVS.db
{
    public class ProductFeaturesManager : LicenseMgr.IGetLicenseStatus, App.ILicenseTimerListener, AppDataLogin.IMapEventListener
    {
        /// <summary>
        /// The public key in RSA XML form, used only to verify the signature of the features file.
        /// </summary>
        private const string m_szPublicKey = @"<RSAKeyValue><Modulus>9zVbFZhAYDQ5+csKxeVybCz/wPdtdJ6YF2AcAKqsVeNITNMos5wr8CC/jGM+1gMxa8JuoCz8aBC2Y9raiERSXfMUxCJ57ETvhco/Txi6d/aZMfyM6Y4f7e9+ITPVgn0tBepvdRyfRLMlGG3x1dUghSJeJY+UX7LxM8Q4O1PbIZ0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Appended after each feature's name and versions when the signed message is rebuilt, so
        /// it has to match what the signer used.
        /// </summary>
        private const string m_szSalt = "###";

        /// <summary>
        /// The map id the cached table was last loaded for; while it is null or empty, every
        /// isFeatureEnabled call reloads the file.
        /// </summary>
        private string m_szCurrentMapID;
        /// <summary>
        /// Maps each feature name to its flags string; it is empty when the file failed to load or
        /// verify.
        /// </summary>
        private ListHash<string> m_aProductFeatureHash;

        public const string PRODUCT_FEATURE_EXTERNAL_LOCATOR = "external_locator";
        public const string PRODUCT_FEATURE_EXTERNAL_RECEIVER = "external_receiver";
        public const string PRODUCT_FEATURE_EXTERNAL_TAG_READER = "external_tag_reader";
        public const string PRODUCT_FEATURE_COLLECTING_EPSG = "collecting_epsg";
        public const string PRODUCT_FEATURE_GEOID = "geoid";
        public const string PRODUCT_FEATURE_DIFFERENTIAL_PROFILE = "differential_profile";
        public const string PRODUCT_FEATURE_AS_BUILT = "as_built";
        public const string PRODUCT_FEATURE_STAKING = "staking";
        public const string PRODUCT_FEATURE_DIRECTIONS_TO_FEATURE = "directions_to_feature";
        public const string PRODUCT_FEATURE_FEATURE_LOCK = "feature_lock";
        public const string PRODUCT_FEATURE_LINE_SPLIT_JOIN = "line_split_join";
        public const string PRODUCT_FEATURE_SNAP_TO_POINT = "snap_to_point";
        public const string PRODUCT_FEATURE_SHOW_FEATURE_VERTICES = "show_feature_vertices";
        public const string PRODUCT_FEATURE_DATA_DICTIONARY = "data_dictionary";
        public const string PRODUCT_FEATURE_USER_LAYER_IMPORT = "user_layer_import";
        public const string PRODUCT_FEATURE_DETAILED_PEDIGREE = "detailed_pedigree";
        public const string PRODUCT_FEATURE_EFORMS = "eforms";
        public const string PRODUCT_FEATURE_EXPORT_CSV_OPTIONS = "export_csv_options";
        public const string PRODUCT_FEATURE_EXPORT_SHP_OPTIONS = "export_shp_options";
        public const string PRODUCT_FEATURE_EXPORT_TYPE_EMAIL_SUMMARY = "export_file_type_email_summary";
        public const string PRODUCT_FEATURE_EXPORT_TYPE_PHOTO_PDF = "export_file_type_photo_pdf";
        public const string PRODUCT_FEATURE_EXPORT_TYPE_KMZ = "export_file_type_kmz";
        public const string PRODUCT_FEATURE_EXPORT_TYPE_KML = "export_file_type_kml";
        public const string PRODUCT_FEATURE_EXPORT_TYPE_SHP = "export_file_type_shp";
        public const string PRODUCT_FEATURE_EXPORT_TYPE_CSV = "export_file_type_csv";
        public const string PRODUCT_FEATURE_MULTI_FEATURE_COLLECT = "multi_feature_collect";

        public ProductFeaturesManager()
        {
        }

        /// <summary>
        /// Gives false for a name absent from the table, for a flags string shorter than three
        /// characters, or on any exception. The free edition reads the first flag character and
        /// other editions read the second. So flags '101' enable the feature in the free edition
        /// and disable it elsewhere.
        /// </summary>
        public bool isFeatureEnabled(string szFeatureName)
        {
            bool bReturn = false;
            try
            {
                ProjectReader oProjectReader = AppData.get().getProjectReader();
                string szMapID = oProjectReader != null ? oProjectReader.getCurrentProjectMapID() : null;
                // With no project reader, the map id is null, so m_szCurrentMapID stays null and
                // the file is parsed again on every call.
                if (string.IsNullOrEmpty(m_szCurrentMapID) || szMapID != m_szCurrentMapID)
                {
                    m_aProductFeatureHash = parseProductFeatureFile();
                    m_szCurrentMapID = szMapID;
                }
                if (m_aProductFeatureHash != null && m_aProductFeatureHash.containsKey(szFeatureName) == true)
                {
                    string szFlags = m_aProductFeatureHash.get(szFeatureName);
                    if(!string.IsNullOrEmpty(szFlags) && szFlags.Length >= 3)
                    {
                        if(App.get().isPointManFree())
                        {
                            bReturn = szFlags[0] == '1';
                        }
                        else
                        {
                            bReturn = szFlags[1] == '1';
                        }
                    }
                }
            }
            catch (Exception oException)
            {
                App.e("ProductFeaturesManager.isFeatureEnabled", oException);
            }
            return bReturn;
        }

        public void onLicenseEvent(bool bRefresh)
        {
            try
            {
                // Reloads only when bRefresh is true. The stored map id is left as it is, so
                // isFeatureEnabled does not reload again unless the map changes.
                if (bRefresh == true)
                {
                    m_aProductFeatureHash = parseProductFeatureFile();
                }
            }
            catch (Exception oException)
            {
                App.e("ProductFeaturesManager.onLicenseEvent", oException);
            }
        }

        public void onLicenseTimerEvent()
        {
            try
            {
                m_aProductFeatureHash = parseProductFeatureFile();
            }
            catch (Exception oException)
            {
                App.e("ProductFeaturesManager.onLicenseTimerEvent", oException);
            }
        }

        public void onMapEvent(bool bOpen)
        {
            try
            {
                // Reloads on every map event, whether bOpen is true or false.
                m_aProductFeatureHash = parseProductFeatureFile();
            }
            catch (Exception oException)
            {
                App.e("ProductFeaturesManager.onMapOpen", oException);
            }
        }

        private ListHash<string> parseProductFeatureFile()
        {
            // Never null: the table returned holds whatever was loaded before any exception, and
            // it stays empty unless the signature verified.
            ListHash<string> aHash = new ListHash<string>();
            try
            {
                using(Stream stream = App.getAssetStream("features.txt"))
                {
                    JSONObject oTempPack = JsonUtils.ParseStream(stream);
                    //Features start
                    JSONArray oTempArray = oTempPack.GetJSONArray("features");

                    //Get the new signature val to validate
                    string signature = JsonUtils.getString(oTempPack, "signature");
                    // The message concatenates name, versions and salt for each entry in file
                    // order. For example, entries a/110 and b/011 give 'a110' + salt + 'b011' +
                    // salt, so reordering or editing any entry makes the check fail.
                    string message = "";
                    foreach (JSONObject obj in oTempArray)
                    {
                        message += obj.GetString("name") + obj.GetString("versions") + m_szSalt;
                    }

                    if (!string.IsNullOrEmpty(signature) && validateSignature(signature, message))
                    {
                        foreach (JSONObject setObj in oTempArray)
                        {
                            string szFeatureName = setObj.GetString("name");
                            string szFeatureVersions = setObj.GetString("versions");
                            // Entries whose versions string is shorter than three characters still
                            // count toward the signed message, but they are not loaded.
                            if (!string.IsNullOrEmpty(szFeatureVersions) && szFeatureVersions.Length >= 3)
                            {
                                aHash.put(szFeatureName, szFeatureVersions);
                            }
                        }
                    }
                }
            }
            catch (Exception oException)
            {
                App.e("ProductFeaturesManager.parseProductFeatureFile", oException);
            }
            return aHash;
        }

        /// <summary>
        /// Verifies a Base64 signature over the UTF-8 bytes of the message, using SHA-256 with
        /// PKCS#1 v1.5 padding. Malformed Base64 or any other error is logged and reported as not
        /// valid.
        /// </summary>
        private bool validateSignature(string szSignature, string szMessage)
        {            
            bool isValid = false;
            try
            {
                using(RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider())
                {
                    RSAalg.FromXmlString(m_szPublicKey);
                    // Keeps the imported key out of the machine's persistent key container store.
                    RSAalg.PersistKeyInCsp = false;

                    byte[] databyte = Encoding.UTF8.GetBytes(szMessage);
                    byte[] signbyte = Convert.FromBase64String(szSignature);
                    object oid2 = CryptoConfig.MapNameToOID("SHA256");

                    isValid = RSAalg.VerifyData(databyte, oid2, signbyte);

                    RSAalg.Clear();
                }
            }
            catch (Exception oException)
            {
                App.e("ProductFeaturesManager.validateSignature", oException);
            }
            return isValid;
        }
    }
}
