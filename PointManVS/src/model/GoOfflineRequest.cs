/*
 * Describes one unit of offline download work: a type from the TYPE_ constants, the project and
 * source it belongs to, the inputs that type needs, a callback, and slots for results. Four
 * constructors set the type: the first takes it from the caller together with a map tile, and the
 * others fix TYPE_MAPFILE, TYPE_MASTERFORM_HTML_FILE and TYPE_FEATURE_META. The type constants are
 * static fields rather than const, so they can be assigned elsewhere.
 */
using System.Collections.Generic;
using PointManVS.json;

namespace PointManVS.model
{
    public class GoOfflineRequest
    {
        public static int TYPE_TABLE_FEATURES           = 0;
        public static int TYPE_MAPTILE_IMAGE            = 1;
        public static int TYPE_MAPFILE                  = 2;
        public static int TYPE_FEATURE_META             = 3;
        public static int TYPE_MASTERFORM_HTML_FILE     = 4;

        public int                          m_nType;
        /// <summary>
        /// Priority starts at 1 for every constructor, since none of them sets it.
        /// </summary>
        public int                          m_nPriority     = 1;
        public int                          m_nPage;
        public long                         m_nAge;
        public bool                         m_bMoreData;
        public ProjectData                  m_oProject;
        public GeoSource                    m_oSource;
        public LayerMapTile                 m_oMapTile;
        public string                       m_szUrl;
        public string                       m_szReportID;
        public string                       m_szMasterFormID;
        public string                       m_szNewID;
        public GoOfflineRequestListener     m_oCallback;

        // results
        public string                       m_oResultFile;
        public List<PlaceMarkData>          m_aResultOverlays;
        public JSONObject                   m_aResultRows;

        public GoOfflineRequest(int nType, ProjectData oProject, GeoSource oSource, LayerMapTile oMapTile, long nAge, GoOfflineRequestListener oCallback)
        {
            m_nType         = nType;
            m_oProject      = oProject;
            m_oSource       = oSource;
            m_oMapTile      = oMapTile;
            m_oCallback     = oCallback;
            m_nAge          = nAge;
        }

        /// <summary>
        /// Takes one string, the URL, after the source; the master form constructor takes two
        /// strings, so the count of arguments picks between them.
        /// </summary>
        public GoOfflineRequest(ProjectData oProject, GeoSource oSource, string szUrl, long nAge, GoOfflineRequestListener oCallback)
        {
            m_nType = TYPE_MAPFILE;
            m_oProject          = oProject;
            m_oSource           = oSource;
            m_szUrl             = szUrl;
            m_oCallback         = oCallback;
            m_nAge              = nAge;
        }

        public GoOfflineRequest(ProjectData oProject, GeoSource oSource, string szMasterFormID, string szNewID, long nAge, GoOfflineRequestListener oCallback)
        {
            m_nType             = TYPE_MASTERFORM_HTML_FILE;
            m_oProject          = oProject;
            m_oSource           = oSource;
            m_szMasterFormID    = szMasterFormID;
            m_szNewID           = szNewID;
            m_oCallback         = oCallback;
            m_nAge              = nAge;
        }

        /// <summary>
        /// Here the report ID string is followed by a map tile, which separates this overload from
        /// the URL and master form ones.
        /// </summary>
        public GoOfflineRequest(ProjectData oProject, GeoSource oSource, string szReportID, LayerMapTile oMapTile, long nAge, GoOfflineRequestListener oCallback)
        {
            m_nType         = TYPE_FEATURE_META;
            m_oProject      = oProject;
            m_oSource       = oSource;
            m_szReportID    = szReportID;
            m_oMapTile      = oMapTile;
            m_oCallback     = oCallback;
            m_nAge          = nAge;
        }
    }
}
