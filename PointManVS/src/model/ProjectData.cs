/*
 * Holds one project's settings: identity, security flags, start view, data sources, master forms,
 * menu hashes and patrol options. The style hashes, property configuration hashes and system list
 * are private and stay null until setProjectSettings supplies them, so the property helpers depend
 * on that call having happened. Each property helper turns a placemark's geometry type into one of
 * the new_point, new_line or new_poly keys through getTypeID, looks that key up in a configuration
 * hash, and returns a fresh hash built from the configured names. Every getSource variant scans
 * m_oGeoSources in order and returns the first match, or null.
 */
using System;
using System.Collections.Generic;
using PointManVS.utils;

namespace PointManVS.model
{
    public class ProjectData
    {
        /// <summary>
        /// All three security flags start as true and are never changed by this class.
        /// </summary>
        public bool m_bReadSecRight = true;
        public bool m_bWriteSecRight = true;
        public bool m_bAdminSecRight = true;
        public bool m_bAWS;
        public String m_szWorkspaceID;
        public String m_szID;
        public String m_szUUID;
        public String m_szName;
        public String m_szDesc;
        public String m_szServerTimeZone;
        public double m_dPatrolThresholdKM = 3.2;
        public List<GeoSource> m_oGeoSources;
        public GeoSource m_oFormDataSource;
        public GeoSource m_oHelpDataSource;

        public GeoPointEx m_oStart;
        public int m_nStartZoomLevel;
        public long m_nWarnOffline;
        public bool m_bCheckApkUpdates = true;
        public bool m_bLogout;
        public String m_szSiteCalibrationLayer;
        public PlaceMarkData m_oSiteCalibrationData;
        public bool m_bShowTimeCard;
        public bool m_bShowPatrols;
        public String m_szPatrolsReportID;
        public GeoSource m_oPatrolRegions;
        public GeoSource m_oPatrolPath;
        public GeoSource m_oPatrolRespAreas;
        public GeoSource m_oPatrolObservations;
        public List<GeoSource> m_aPatrolMarkers;

        public List<MasterForm> m_oMasterForms;

        public ListHash<String> m_oSliderMenuHash;
        public const String SLIDER_MENU_OPEN_PROJECT = "Open Project";
        public const String SLIDER_MENU_SEND_PROJECT = "Send Project";
        public const String SLIDER_MENU_SEARCH = "Search";
        public const String SLIDER_MENU_LAYERS = "Layers";
        public const String SLIDER_MENU_PATROLS = "Patrols";
        public const String SLIDER_MENU_TIME_CARD = "Time Card";
        public const String SLIDER_MENU_NOTIFICATIONS = "Notifications";
        public const String SLIDER_MENU_SETTINGS = "Settings";
        public const String SLIDER_MENU_GO_OFFLINE = "Go Offline";
        public const String SLIDER_MENU_GOTO = "Go To";
        public const String SLIDER_MENU_ABOUT = "About";
        public const String SLIDER_MENU_HELP = "Help";
        public const String SLIDER_MENU_LOGOUT = "Logout";

        public ListHash<String> m_oMapMenuHash;
        public const String MAP_MENU_NEW = "New";
        public const String MAP_MENU_TIME_CARD = "Time Card";

        public ListHash<SearchReport> m_oAwsReportDD;

        /// <summary>
        /// m_oGeoSources and the other source fields are left null here. The getSource lookups
        /// check for a null list and return null.
        /// </summary>
        public ProjectData(bool bAWS, String szWorkspaceID, String szID, String szUUID, String szName, 
            String szDesc, GeoPointEx oStart, int nStartZoomLevel)
        {
            m_bAWS = bAWS;
            m_szWorkspaceID = szWorkspaceID;
            m_szID = szID;
            m_szUUID = szUUID;
            m_szName = szName;
            m_szDesc = szDesc;
            m_oStart = oStart;
            m_nStartZoomLevel = nStartZoomLevel;

            m_oMasterForms = new List<MasterForm>();
            m_szServerTimeZone = "US/Central";
        }

        /// <summary>
        /// Builds a local default project with empty id, name and description, a fixed start point,
        /// zoom level 14, and the same time zone default as the other constructor.
        /// </summary>
        public ProjectData()
        {
            m_szWorkspaceID = "Local";
            m_szID = "";
            m_szName = "";
            m_szDesc = "";
            m_oStart = new GeoPointEx(39.720312, -104.960664);
            m_nStartZoomLevel = 14;

            m_oMasterForms = new List<MasterForm>();
            m_szServerTimeZone = "US/Central";
        }

        /// <summary>
        /// Stores the references as given, replacing any earlier settings. Until this runs, the
        /// property helpers below hit null hashes, log the exception and return an empty hash.
        /// </summary>
        public void setProjectSettings(
            ListHash<GeoStyle> oGeoStyleHash,
            ListHash<GeoStyle> oDrawStyleHash,
            ListHash<String[]> oPropConfigHashDefault,
            ListHash<String[]> oPropConfigHashHidden,
            ListHash<String[]> oPropConfigHashEdit,
            List<PlaceMarkSystem> aSystems)
        {
            m_oGeoStyleHash = oGeoStyleHash;
            m_oDrawStyleHash = oDrawStyleHash;

            m_oPropConfigHashDefault = oPropConfigHashDefault;
            m_oPropConfigHashHidden = oPropConfigHashHidden;
            m_oPropConfigHashEdit = oPropConfigHashEdit;
            m_aSystems = aSystems;
        }

        /// <summary>
        /// Set only by setProjectSettings and read by the getters and property helpers below.
        /// </summary>
        private ListHash<GeoStyle> m_oGeoStyleHash;
        private ListHash<GeoStyle> m_oDrawStyleHash;
        private ListHash<String[]> m_oPropConfigHashDefault;
        private ListHash<String[]> m_oPropConfigHashHidden;
        private ListHash<String[]> m_oPropConfigHashEdit;
        private List<PlaceMarkSystem> m_aSystems;


        public List<PlaceMarkSystem> getSystems()
        {
            return m_aSystems;
        }

        public ListHash<GeoStyle> getGeoStyleHash() { return m_oGeoStyleHash; }
        public ListHash<GeoStyle> getDrawStyleHash() { return m_oDrawStyleHash; }

        /// <summary>
        /// Matches the system by m_szSystemName, not by its UUID, and returns the first component
        /// in that system whose name equals szComponent. Any null argument, a missing system list
        /// or no match gives null, and exceptions are logged before null is returned.
        /// </summary>
        public PlaceMarkComponent getComponent(String szSystem, String szComponent)
        {
            try
            {
                if (szSystem == null || szComponent == null || m_aSystems == null) return null;
                for (int i = 0; i < m_aSystems.Count; i++)
                {
                    PlaceMarkSystem oSystem = m_aSystems[i];
                    // A case-sensitive comparison, so the names must match exactly. Systems
                    // without a component list are skipped.
                    if (!szSystem.Equals(oSystem.m_szSystemName)) continue;
                    if (oSystem.m_aComponents == null) continue;
                    for (int j = 0; j < oSystem.m_aComponents.Count; j++)
                    {
                        PlaceMarkComponent comp = oSystem.m_aComponents[j];
                        if (szComponent.Equals(comp.m_szComponentName)) return comp;
                    }
                }
            }
            catch (Exception e) { App.e("ProjectData.getComponent", e); }
            return null;
        }

        /// <summary>
        /// Keys into the property configuration hashes. getTypeID yields only the first three, and
        /// getPedigreePropHash uses the pedigree key directly.
        /// </summary>
        public const String PROP_CONFIG_ID_NEW_POINT = "new_point";
        public const String PROP_CONFIG_ID_NEW_LINE = "new_line";
        public const String PROP_CONFIG_ID_NEW_POLY = "new_poly";
        public const String PROP_CONFIG_ID_NEW_PEDIGREE = "new_pedigree";
        public const String PROP_CONFIG_ID_NEW_FILE = "new_file";

        /// <summary>
        /// Looks up the names listed for the object's type key in the edit configuration and puts
        /// each one into a new hash with "" as its value. Any failure leaves the hash empty.
        /// </summary>
        public ListHash<String> getEditPropHash(PlaceMarkData oData)
        {
            ListHash<String> oHash = new ListHash<string>();
            try
            {
                String szID = getTypeID(oData);
                oHash.putKeys(m_oPropConfigHashEdit.get(szID), "");
            }
            catch (Exception e) { App.e("ProjectData.getEditPropHash", e); }
            return oHash;
        }

        /// <summary>
        /// Works like getEditPropHash but reads the hidden configuration.
        /// </summary>
        public ListHash<String> getHiddenPropHash(PlaceMarkData oData)
        {
            ListHash<String> oHash = new ListHash<string>();
            try
            {
                String szID = getTypeID(oData);
                oHash.putKeys(m_oPropConfigHashHidden.get(szID), "");
            }
            catch (Exception e) { App.e("ProjectData.getHiddenPropHash", e); }
            return oHash;
        }

        /// <summary>
        /// Ignores oData and always reads the pedigree entry from the default configuration.
        /// </summary>
        public ListHash<String> getPedigreePropHash(PlaceMarkData oData)
        {
            ListHash<String> oHash = new ListHash<String>();
            try
            {
                oHash.putKeys(m_oPropConfigHashDefault.get(PROP_CONFIG_ID_NEW_PEDIGREE), "");
            }
            catch (Exception e) { App.e("ProjectData.getPedigreePropHash", e); }
            return oHash;
        }

        public ListHash<String> getDefaultPropHash(PlaceMarkData oData)
        {
            return getDefaultPropHash(oData, null);
        }
        /// <summary>
        /// Resolves a component when none is given and lets that component's new property list take
        /// the place of the type's default list. The type's hidden names are then added as well.
        /// For example, a line (type 2) with no matching component gets the new_line default names
        /// plus the new_line hidden names.
        /// </summary>
        public ListHash<String> getDefaultPropHash(PlaceMarkData oData, PlaceMarkComponent oComponent)
        {
            ListHash<String> oHash = new ListHash<String>();
            try
            {
                // A null placemark gives an empty hash.
                if (oData == null) return oHash;
                if (oComponent == null)
                {
                    // With no component passed in and no property hash, the method returns an
                    // empty hash before the type defaults are read.
                    if (oData.m_oProp == null) return oHash;
                    String szSystem = oData.m_oProp.get("System");
                    String szComponent = oData.m_oProp.get("Component");
                    oComponent = getComponent(szSystem, szComponent);
                }

                String[] aNew = null;
                // A found component that returns null from getNewProperties also falls back to the
                // type default below.
                if (oComponent != null) aNew = oComponent.getNewProperties();

                String szID = getTypeID(oData);
                if (aNew == null) aNew = m_oPropConfigHashDefault.get(szID);
                oHash.putKeys(aNew, "");
                oHash.putKeys(m_oPropConfigHashHidden.get(szID), "");
            }
            catch (Exception e) { App.e("AppDataSystems.getDefaultPropHash", e); }
            return oHash;
        }

        /// <summary>
        /// Maps a type code to a configuration key: 0 gives new_point, 2 gives new_line, and any
        /// other value, 1 included, gives new_poly. A null oData throws inside the try, which is
        /// logged, and new_point is returned.
        /// </summary>
        private String getTypeID(PlaceMarkData oData)
        {
            String szID = PROP_CONFIG_ID_NEW_POINT;
            try
            {
                int nType = oData.m_nType;
                // For a PlaceMarkDataNew the target type m_nFinalType decides the key, not the
                // current m_nType.
                if (oData is PlaceMarkDataNew) nType = ((PlaceMarkDataNew)oData).m_nFinalType;

                if (nType == 0) szID = PROP_CONFIG_ID_NEW_POINT;
                else if (nType == 2) szID = PROP_CONFIG_ID_NEW_LINE;
                else szID = PROP_CONFIG_ID_NEW_POLY;
            }
            catch (Exception e) { App.e("ProjectData.getTypeID", e); }
            return szID;
        }

        /// <summary>
        /// Builds a new GeoSource on every call from the workspace id, project id and project name.
        /// </summary>
        public GeoSource getProjectSource()
        {
            return new GeoSource(1, 2,
                this.m_szWorkspaceID, this.m_szID, "", "", this.m_szName, true);
        }

        // AWS
        public GeoSource getFormDataSource()
        {
            return this.m_oFormDataSource;
        }
        public GeoSource getHelpDataSource()
        {
            return this.m_oHelpDataSource;
        }

        /// <summary>
        /// Compares the table id with Equals, which is case-sensitive, and stops at the first
        /// match.
        /// </summary>
        public GeoSource getSource(String szTableID)
        {
            GeoSource oSource = null;
            GeoSource oFound = null;
            if (this.m_oGeoSources != null)
            {
                int size = this.m_oGeoSources.Count;
                for (int i = 0; i < size; i++)
                {
                    oSource = m_oGeoSources[i];
                    if (oSource.m_szTableID.Equals(szTableID))
                    {
                        oFound = oSource;
                        break;
                    }
                }
            }
            return oFound;
        }

        /// <summary>
        /// Only sources whose m_nGroupType is 2 are considered, and each one's m_szReferenceID must
        /// equal the master form id.
        /// </summary>
        public GeoSource getAwsFormSource(String szMasterFormID)
        {
            GeoSource oSource = null;
            GeoSource oFound = null;
            if (this.m_oGeoSources != null)
            {
                int size = this.m_oGeoSources.Count;
                for (int i = 0; i < size; i++)
                {
                    oSource = m_oGeoSources[i];
                    if (oSource.m_nGroupType == 2 &&
                        oSource.m_szReferenceID.Equals(szMasterFormID))
                    {
                        oFound = oSource;
                        break;
                    }
                }
            }
            return oFound;
        }

        /// <summary>
        /// Returns the first source whose m_nDataStorageType equals the argument.
        /// </summary>
        public GeoSource getSource(int nDataStorageType)
        {
            GeoSource oSource = null;
            GeoSource oFound = null;
            if (this.m_oGeoSources != null)
            {
                int size = this.m_oGeoSources.Count;
                for (int i = 0; i < size; i++)
                {
                    oSource = m_oGeoSources[i];
                    if (oSource.m_nDataStorageType == nDataStorageType)
                    {
                        oFound = oSource;
                        break;
                    }
                }
            }
            return oFound;
        }

        // AWS
        public GeoSource getSource(int nLayerType, int nLayerSubType)
        {
            // Both the layer type and the layer subtype must match. The first source that matches
            // is returned, or null when there is none.
            GeoSource oSource = null;
            GeoSource oFound = null;
            if (this.m_oGeoSources != null)
            {
                int size = this.m_oGeoSources.Count;
                for (int i = 0; i < size; i++)
                {
                    oSource = m_oGeoSources[i];
                    if (oSource.m_nLayerType == nLayerType && oSource.m_nLayerSubType == nLayerSubType)
                    {
                        oFound = oSource;
                        break;
                    }
                }
            }
            return oFound;
        }


    }
}
