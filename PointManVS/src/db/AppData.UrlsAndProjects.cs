/*
 * Builds the web-service URLs the app uses for search reports, notifications, forms, map files,
 * features, device location and status, rasters and map tiles, and sends HTTP requests for
 * servers, app updates, licences, purchases, workspaces, projects and dictionaries. Several URL
 * builders choose a backend with isAWS() and m_bIsUsingTransparentEarth, then join a service base
 * constant with a path and a query whose text values are passed through StrUtils.encodeUrl. The
 * request methods create an HttpWebRequest from such a URL and wrap it in an AppDataRequest tagged
 * with an action, an object type and cache flags. They hand that package to SendRequestAsync when
 * a callback is given, or to SendRequest otherwise. Caught exceptions are logged through App.e and
 * give a null result; where a callback exists it is called with null, and the dictionary reads
 * return their raw-result holder instead.
 */
using PointManVS.json;
using PointManVS.utils;
using PointManVS.model;
using System;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.IO;
using static PointManVS.db.AppDataCore;

namespace PointManVS.db
{
    /// <summary>
    /// 
    /// A database-agnostic interface to the app's data. 
    /// 
    /// In this way, we are not dependent upon the Sqlite2 database and can transparently utilize Sqlite3, PostgreSQL or some
    /// online data service.
    /// 
    /// </summary>
    public partial class AppData : AppDataLogin
    {
        /// <summary>
        /// Get search report delete record url
        /// </summary>
        /// <param name="szReportID"></param>
        /// <param name="szMapID"></param>
        /// <returns></returns>
        protected string GetSearchReportDeleteRecordUrl(string szReportID, string szMapID)
        {
            // The report ID and the map ID are URL-encoded and sent as the id and MapID query
            // values of the search service's DeleteRecord path.
            return SEARCHREPORT_SERVICE_URL + "Search/DeleteRecord?id=" + StrUtils.encodeUrl(szReportID) +
                "&MapID=" + StrUtils.encodeUrl(szMapID);
        }

        /// <summary>
        /// Get Notification URL
        /// </summary>
        /// <param name="szMapID">Optional MapID (null OK)</param>
        /// <param name="nStartIndex"></param>
        /// <param name="nCount"></param>
        /// <param name="szLastTime">Retrieve only > this DateTime in format: "yyyy-MM-dd h:mm:ss tt" or null</param>
        /// <returns></returns>
        protected string GetNotificationUrl(string szMapID, int nStartIndex, int nCount, string szLastTime)
        {
            // MapID is always written as a parameter, even though the summary allows null; what a
            // null turns into depends on StrUtils.encodeUrl. StartIndex and Count are plain
            // integers, so 20 and 10 give StartIndex=20&Count=10.
            string szUrl = NOTIFICATION_SERVICE_URL + "Notification" +
                "?MapID=" + StrUtils.encodeUrl(szMapID) + "&StartIndex=" + nStartIndex.ToString() +
                "&Count=" + nCount.ToString();
            // LastTime is optional: with null the parameter is left out and the URL ends at Count.
            if (szLastTime != null)
            {
                szUrl += "&LastTime=" + StrUtils.encodeUrl(szLastTime);
            }
            return szUrl;
        }

        /// <summary>
        /// szRead is encoded exactly as given, so the caller chooses its text form; the message is
        /// named by MessageID within MapID.
        /// </summary>
        protected string GetNotificationUpdateUrl(string szMapID, string szMessageID, string szRead)
        {
            return NOTIFICATION_SERVICE_URL + "Notification/Update" +
                "?MapID=" + StrUtils.encodeUrl(szMapID) +
                "&MessageID=" + StrUtils.encodeUrl(szMessageID) +
                "&Read=" + StrUtils.encodeUrl(szRead);
        }

        /// <summary>
        /// Same shape as the update URL, but without a Read value.
        /// </summary>
        protected string GetNotificationDeleteUrl(string szMapID, string szMessageID)
        {
            return NOTIFICATION_SERVICE_URL + "Notification/Delete" +
                "?MapID=" + StrUtils.encodeUrl(szMapID) +
                "&MessageID=" + StrUtils.encodeUrl(szMessageID);
        }

        /// <summary>
        /// Two backends. Under isAWS() the forms list is keyed by the project's UUID, which is
        /// looked up from the MapID through the project reader, and configs=true is appended.
        /// Otherwise the eForm MasterForm endpoint is queried directly by MapID.
        /// </summary>
        protected string GetFormsUrl(string szMapID)
        {
            if (isAWS())
            {
                string uuid = getProjectReader().getProjectUUID(szMapID);
                return HTMLFORM_SERVICE_URL + "rest/forms/project/" + StrUtils.encodeUrl(uuid) + "?configs=true";
            } else
            {
                return EFORM_SERVICE_URL + "MasterForm?MapID=" + StrUtils.encodeUrl(szMapID);
            }
        }

        /// <summary>
        /// This method has no isAWS() branch; it always targets the eForm service and names the
        /// form by MasterFormID within the map.
        /// </summary>
        protected string GetFormUrl(string szMapID, string szMasterFormID)
        {
            return EFORM_SERVICE_URL + "MasterForm/GetForm?MasterFormID=" + StrUtils.encodeUrl(szMasterFormID) +
                "&MapID=" + StrUtils.encodeUrl(szMapID);
        }

        // szFID is required for eForms version, ignored for AWS
        protected string GetUpdateFormDataUrl(string szMapID, string szMasterFormID, string szFID,
            string szMapFileID, string szFormPreDataID)
        {
            // On the isAWS() branch every argument is ignored and a fixed features endpoint is
            // returned, so nothing in this URL ties the request to a form or a feature.
            if (isAWS())
            {
                return HTMLFORM_SERVICE_URL + "rest/features";
            }
            else
            {
                // NOTE: MapID arg not used, but needed by web service, also MasterFormID not needed, its MapFileID
                return EFORM_SERVICE_URL + "FormData/Update" +
                    "?MapID=" + StrUtils.encodeUrl(szMapID) +
                    "&MasterFormID=" + StrUtils.encodeUrl(szMasterFormID) +
                    "&FID=" + StrUtils.encodeUrl(szFID) +
                    "&MapFileID=" + StrUtils.encodeUrl(szMapFileID) +
                    "&FormPreDataID=" + StrUtils.encodeUrl(szFormPreDataID);
            }
        }

        /// <summary>
        /// For isAWS() only the master form ID is appended to AWS_FEATURE_FN; MapID and FID are
        /// used only by the eForm branch.
        /// </summary>
        protected string GetDeleteFormDataUrl(string szMapID, string szMasterFormID, string szFID)
        {
            if (isAWS())
            {
                return HTMLFORM_SERVICE_URL + AWS_FEATURE_FN + StrUtils.encodeUrl(szMasterFormID);
            }
            else
            {
                return EFORM_SERVICE_URL + "FormData/Delete" +
                "?MapID=" + StrUtils.encodeUrl(szMapID) +
                "&MasterFormID=" + StrUtils.encodeUrl(szMasterFormID) +
                "&FID=" + StrUtils.encodeUrl(szFID);
            }
        }

        /// <summary>
        /// Help files come from the QUATATO_API_URL service and are filtered by MapID.
        /// </summary>
        protected string GetHelpFilesUrl(string szMapID)
        {
            return QUATATO_API_URL + "HelpFile?MapID=" + StrUtils.encodeUrl(szMapID);
        }

        // add new map file
        protected string GetNewMapFileUrl(string szNewID, string szFileName, string szTableID, string szMapID)
        {
            // All four values go into the query string. The caller supplies the new file's ID as
            // NewID next to the file name, table and map.
            return MAPFILE_SERVICE_URL + "MapFile/Create" +
                "?FileName=" + StrUtils.encodeUrl(szFileName) +
                "&TableID=" + StrUtils.encodeUrl(szTableID) +
                "&NewID=" + StrUtils.encodeUrl(szNewID) +
                "&MapID=" + StrUtils.encodeUrl(szMapID);
        }

        // rotate map file
        protected string GetRotateMapFileUrl(string szFileID, string szDegrees, string szMapID)
        {
            // The file ID is a path segment and the angle is a string query value; for example,
            // file 7 rotated by '90' gives MapFile/Rotate/7?Degrees=90&MapID=...
            return MAPFILE_SERVICE_URL + "MapFile/Rotate/" + StrUtils.encodeUrl(szFileID) +
                "?Degrees=" + StrUtils.encodeUrl(szDegrees) +
                "&MapID=" + StrUtils.encodeUrl(szMapID);
        }

        // get bucket of map files
        protected string GetBucketMapFileUrl(string szTableID, string szMapID)
        {
            // Lists the files held for one table of one map; both values are query parameters.
            return MAPFILE_SERVICE_URL + "MapFile/GetFileBucket?TableID=" + StrUtils.encodeUrl(szTableID) +
                "&MapID=" + StrUtils.encodeUrl(szMapID);
        }

        // update existing map file name
        protected string GetUpdateMapFileUrl(string szFileID, string szFileName, string szMapID)
        {
            // Same pattern as rotate: the file ID is in the path, and the new name and MapID are
            // in the query.
            return MAPFILE_SERVICE_URL + "MapFile/Update/" + StrUtils.encodeUrl(szFileID) +
                "?FileName=" + StrUtils.encodeUrl(szFileName) +
                "&MapID=" + StrUtils.encodeUrl(szMapID);
        }

        // delete existing map file
        protected string GetDeleteMapFileUrl(string szFileID, string szMapID)
        {
            // The file ID is a path segment and MapID is the only query value.
            return MAPFILE_SERVICE_URL + "MapFile/Delete/" + StrUtils.encodeUrl(szFileID) +
                "?MapID=" + StrUtils.encodeUrl(szMapID);
        }

        /// <summary>
        /// Three URL shapes for a layer's features: a WFS GetFeature query under isAWS(), the
        /// features routes when m_bIsUsingTransparentEarth is set, and otherwise the plain tables
        /// route. A null szBBox, nCount or nStartIndex drops that parameter, and oProject is read
        /// only on the isAWS() branch.
        /// </summary>
        protected string GetTableFeaturesUrl(ProjectData oProject, GeoSource oSource, string szBBox, 
            int? nCount, int? nStartIndex)
        {
            if (isAWS())
            {
                // szArgs collects the optional parameters. Each one starts with '&' because the
                // fixed WFS query already opens the query string.
                string szArgs = "";
                // szBBox is inserted without encoding inside a CQL BBOX filter on the geom column,
                // so it must already be a comma-separated coordinate list that can stand in a URL.
                if (szBBox != null)
                {
                    // expects [lonmin, latmin, lonmax, latmax], else error "Invalid bounding box string"
                    szArgs += "&cql_filter=BBOX(geom," + szBBox + ")";
                }
                if (nCount != null)
                {
                    // Concatenating an int? writes its value, so nCount=50 gives &count=50. The
                    // null check keeps a bare 'count=' out, since a null concatenates as an empty
                    // string.
                    szArgs += "&count=" + nCount;
                }
                if (nStartIndex != null)
                {
                    szArgs += "&startIndex=" + nStartIndex;
                }
                // The path is built from the project, folder (group) and layer UUIDs. GeoJSON
                // output is requested in EPSG:4326, with the colon already written as %3A.
                return PROJECT_SERVICE_URL + "rest/projects/" + StrUtils.encodeUrl(oProject.m_szUUID) +
                    "/folders/" + StrUtils.encodeUrl(oSource.m_szGroupUUID) +
                    "/layers/" + StrUtils.encodeUrl(oSource.m_szUUID) +
                    "/geo/wfs?outputFormat=application/json&version=2.0&request=GetFeature&srsName=EPSG%3A4326" +
                    szArgs;
            }
            else if (m_bIsUsingTransparentEarth)
            {
                string szUrl;

                // GeoSourceFilter is tested first. A filter source is addressed by its filter
                // layer ID and carries filter text, and the plain-table branch would drop both.
                if (oSource is GeoSourceFilter)
                {
                    GeoSourceFilter oFilter = (GeoSourceFilter)oSource;
                    // The filter layer ID goes into the path as it is, and the source's MapID goes
                    // into the query.
                    szUrl = GetBaseUrl() + "features/" + oFilter.m_szFilterLayerID;
                    szUrl += "?MapID=" + StrUtils.encodeUrl(oSource.m_szMapID);
                    // This route uses the names bbox, count and startIndex, and bbox is again
                    // inserted verbatim.
                    if (szBBox != null)
                        szUrl += "&bbox=" + szBBox;
                    if (nCount != null)
                        szUrl += "&count=" + nCount.ToString();
                    if (nStartIndex != null)
                        szUrl += "&startIndex=" + nStartIndex.ToString();
                    // The filter expression is encoded and appended last, after the optional
                    // paging values.
                    szUrl += "&Filter=" + StrUtils.encodeUrl(oFilter.m_szFilter);

                    return szUrl;
                }
                else if ("data-forms-pre-data".Equals(oSource.m_szLayerID))
                {
                    // eForm.WebAPI (TE) specific
                    szUrl = EFORM_SERVICE_URL + "FormData/Features/" + StrUtils.encodeUrl(oSource.m_szMapID);
                    // The pre-data layer, matched by its fixed layer ID, is served from the eForm
                    // service. MapID appears both as the path segment and again as a query
                    // parameter.
                    szUrl += "?MapID=" + StrUtils.encodeUrl(oSource.m_szMapID);
                    if (szBBox != null)
                        szUrl += "&bbox=" + szBBox;
                    if (nCount != null)
                        szUrl += "&count=" + nCount.ToString();
                    if (nStartIndex != null)
                        szUrl += "&startIndex=" + nStartIndex.ToString();

                    return szUrl;
                }
                else
                {

                    // Any other source uses its table ID as the path segment, followed by MapID
                    // and the same optional parameters.
                    szUrl = GetBaseUrl() + "features/" + oSource.m_szTableID;
                    szUrl += "?MapID=" + StrUtils.encodeUrl(oSource.m_szMapID);
                    if (szBBox != null)
                        szUrl += "&bbox=" + szBBox;
                    if (nCount != null)
                        szUrl += "&count=" + nCount.ToString();
                    if (nStartIndex != null)
                        szUrl += "&startIndex=" + nStartIndex.ToString();

                    return szUrl;
                }
            }
            else
            {
                // The plain tables route ignores szBBox, nCount and nStartIndex and takes its
                // query string from GetBaseUrlParam().
                return GetBaseUrl() + "tables/" + StrUtils.encodeUrl(oSource.m_szTableID) + "/features" +
                     GetBaseUrlParam();
            }
        }

        // get a GeoJson file for a single feature, for AWS, filter string name is the >ID< from the feature properties
        protected string GetTableFeatureUrl(ProjectData oProject, GeoSource oSource, string szFID, string szMapID)
        {
            // For isAWS() the feature is selected by a CQL IN filter with the encoded FID in
            // single quotes; FID 12 gives cql_filter=IN('12'). szMapID is not used on this branch.
            if (isAWS())
            {
                return PROJECT_SERVICE_URL + "rest/projects/" + StrUtils.encodeUrl(oProject.m_szUUID) +
                    "/folders/" + StrUtils.encodeUrl(oSource.m_szGroupUUID) +
                    "/layers/" + StrUtils.encodeUrl(oSource.m_szUUID) +
                    "/geo/wfs?service=WFS&version=2.0.0&request=GetFeature&OUTPUTFORMAT=json&srsName=EPSG%3A4326" +
                    "&cql_filter=IN('" + StrUtils.encodeUrl(szFID) + "')";
            }
            else
            {
                // A filter source is fetched by its filter layer ID instead of its table ID, as in
                // the other feature URLs.
                string szTableID = oSource.m_szTableID;
                if (oSource is GeoSourceFilter)
                {
                    szTableID = ((GeoSourceFilter)oSource).m_szFilterLayerID;
                }
                return GetBaseUrl() + "FeatureGet?id=" + StrUtils.encodeUrl(szTableID) + "&fid=" + StrUtils.encodeUrl(szFID) +
                    "&MapID=" + StrUtils.encodeUrl(szMapID);
            }
        }

        // insert new feature
        protected string GetNewTableFeaturesUrl(GeoSource oSource, string szMapID)
        {
            // szTableID is resolved before the backend check, but only the non-AWS branches use
            // it; the isAWS() create URL is the fixed feature endpoint.
            string szFN = "";
            string szTableID = oSource.m_szTableID;
            if (oSource is GeoSourceFilter)
                szTableID = ((GeoSourceFilter)oSource).m_szFilterLayerID;

            if (isAWS())
            {
                return PROJECT_SERVICE_URL + AWS_FEATURE_FN;
            }
            else
            {
                // The literal in szFN is joined directly after FEATURE_NEW_FN2, before the encoded
                // table ID segment.
                szFN = "Dx";
                if (m_bIsUsingTransparentEarth)
                {
                    return GetBaseUrl() + FEATURE_NEW_FN2 + szFN + "/" + StrUtils.encodeUrl(szTableID) +
                        "?MapID=" + StrUtils.encodeUrl(szMapID);
                }
                else
                {
                    // Without the features routes, the batchInsert route is used, and szMapID is
                    // not part of the URL.
                    return GetBaseUrl() + "tables/" + StrUtils.encodeUrl(szTableID) + "/features/batchInsert" +
                        GetBaseUrlParam();
                }
            }
        }

        // update existing feature
        protected string GetUpdateTableFeaturesUrl(GeoSource oSource, string szMapID)
        {
            // Follows GetNewTableFeaturesUrl with the update route names; the filter-layer
            // substitution and the order of backend checks are the same.
            string szFN = "";
            string szTableID = oSource.m_szTableID;
            if (oSource is GeoSourceFilter)
                szTableID = ((GeoSourceFilter)oSource).m_szFilterLayerID;

            if (isAWS())
            {
                return PROJECT_SERVICE_URL + AWS_FEATURE_FN;
            }
            else
            {
                szFN = "Dx";
                if (m_bIsUsingTransparentEarth)
                {
                    // FEATURE_UPDATE_FN2, the szFN literal, the table ID and then MapID are joined
                    // in that order.
                    return GetBaseUrl() + FEATURE_UPDATE_FN2 + szFN + "/" + StrUtils.encodeUrl(szTableID) +
                        "?MapID=" + StrUtils.encodeUrl(szMapID);
                }
                else
                {
                    // The non-features update path is batchPatch, again without MapID.
                    return GetBaseUrl() + "tables/" + StrUtils.encodeUrl(szTableID) + "/features/batchPatch" +
                        GetBaseUrlParam();
                }
            }
        }

        // delete existing feature
        protected string GetDeleteTableFeaturesUrl(GeoSource oSource, string szMapID, string szFID)
        {
            string szFN = "";
            string szTableID = oSource.m_szTableID;
            if (oSource is GeoSourceFilter)
                szTableID = ((GeoSourceFilter)oSource).m_szFilterLayerID;

            // Only the isAWS() delete puts the feature ID in the URL. The other two routes name
            // only the table, so szFID is unused there.
            if (isAWS())
            {
                return PROJECT_SERVICE_URL + AWS_FEATURE_FN + StrUtils.encodeUrl(szFID);
            }
            else
            {
                szFN = "Dx";
                if (m_bIsUsingTransparentEarth)
                {
                    // Same composition as insert and update, with FEATURE_DELETE_FN2.
                    return GetBaseUrl() + FEATURE_DELETE_FN2 + szFN + "/" + StrUtils.encodeUrl(szTableID) +
                        "?MapID=" + StrUtils.encodeUrl(szMapID);
                }
                else
                {
                    return GetBaseUrl() + "tables/" + StrUtils.encodeUrl(szTableID) + "/features/batchDelete" +
                        GetBaseUrlParam();
                }
            }
        }

        // update location of this device
        protected string GetLocationUrl(string szDevice, string szLocalTime, double dLon, double dLat)
        {
            // The location call carries no MapID, unlike GetStatusUrl; the device name and local
            // time are encoded and the coordinates are written with ToString().
            return GetBaseUrl() + "Location?Device=" + StrUtils.encodeUrl(szDevice) +
                "&LocalTime=" + StrUtils.encodeUrl(szLocalTime) +
                "&Lon=" + dLon.ToString() + "&Lat=" + dLat.ToString();
        }

        // update location and status of this device
        protected string GetStatusUrl(string szMapID, string szDevice, string szLocalTime, double dLon, double dLat)
        {
            // Coordinates are sent only when both are numbers. If either is NaN, the URL carries
            // just the MapID, and the device and local time are dropped as well.
            if (!Double.IsNaN(dLon) && !Double.IsNaN(dLat))
            {
                return GetBaseUrl() + "Status?MapID=" + StrUtils.encodeUrl(szMapID) + "&Device=" + StrUtils.encodeUrl(szDevice) +
                    "&LocalTime=" + StrUtils.encodeUrl(szLocalTime) +
                    "&Lon=" + dLon.ToString() + "&Lat=" + dLat.ToString();
            }
            else
            {
                return GetBaseUrl() + "Status?MapID=" + StrUtils.encodeUrl(szMapID);
            }
        }

        // get an asset
        protected string GetAssetUrl(string szAssetID)
        {
            // The asset, raster collection and raster URLs all follow one pattern: base URL,
            // resource path, then GetBaseUrlParam().
            return GetBaseUrl() + "assets/" + StrUtils.encodeUrl(szAssetID) + GetBaseUrlParam();
        }

        // get rasters from a raster collection
        protected string GetRastersUrl(string szRasterCollectionID)
        {
            // Lists the rasters that belong to one collection.
            return GetBaseUrl() + "rasterCollections/" + StrUtils.encodeUrl(szRasterCollectionID) + "/rasters" + GetBaseUrlParam();
        }

        // get a Raster
        protected string GetRasterUrl(string szRasterID)
        {
            return GetBaseUrl() + "rasters/" + StrUtils.encodeUrl(szRasterID) + GetBaseUrlParam();
        }

        // get layer tile JSON URL
        protected string GetLayerTilesUrl(string szLayerID)
        {
             // The layer ID is encoded, but the session's m_szAuthToken is appended as
             // access_token without encoding, after a fixed path.
             return EB_API_URL + StrUtils.encodeUrl(szLayerID) + "-4/maproot/json?output=json&access_token=" + m_szAuthToken;
        }

        // get an external layer's M tile
        protected string GetLayerTileUrl(GeoSource oSource, int x, int y, int z)
        {
            // The tile URL depends on the source's m_nService. SERVICE_OPENMAPS_API uses a
            // z/x/y.png path, so x=3, y=5, z=4 gives 4/3/5.png. SERVICE_QUATATO_API uses the GTile
            // route with z, x and y as query values, and any other service falls through to the
            // last branch.
            if (oSource.m_nService == GeoSource.SERVICE_OPENMAPS_API)
            {
                return OPENMAP_API_URL + z.ToString() + "/" + x.ToString() + "/" + y.ToString() + ".png";
            }
            else if (oSource.m_nService == GeoSource.SERVICE_QUATATO_API)
            {
                // The table ID is the GTile path segment, and the source's MapID is appended after
                // the tile coordinates.
                string szUrl = GetBaseUrl() + "GTile/" + StrUtils.encodeUrl(oSource.m_szTableID);
                szUrl += "?z=" + z.ToString() + "&x=" + x.ToString() + "&y=" + y.ToString();
                szUrl += "&MapID=" + StrUtils.encodeUrl(oSource.m_szMapID);

                return szUrl;
            } else
            {
                // The fallback uses the layer ID and the source's own tile auth token, both
                // unencoded. The URL ends with an empty s parameter.
                string szLayerID = oSource.m_szLayerID;
                string szTileAuthToken = oSource.m_szTileAuthToken;

                return EB_API_URL + szLayerID + "-4/maptile/maps?v=2&authToken=" + szTileAuthToken + "&x=" + x.ToString() +
                    "&y=" + y.ToString() + "&z=" + z.ToString() + "&s=";
            }
        }   // GetLayerTileUrl

        //
        // szLayerID is source's ID, z = zoom level, x, y are the map's source file tile x/y
        //
        protected string GetAwsMTileUrl(ProjectData oProject, string szLayerID, int x, int y, int z)
        {
            // Converts an XYZ tile address into a bounding box for a WMS GetMap request. At zoom z
            // there are 2^z tiles per axis, so the resolution is INITIAL_RESOLUTION divided by
            // 2^z; z=3, for example, divides by 8.
            double dZoom = (double)z;
            double dZ = Math.Pow(2.0, dZoom);
            double dResolution = (INITIAL_RESOLUTION / dZ);

            int nX = x;
            int ny = y;
            // Flips the row so that rows count up from the bottom: nY = (2^z - 1) - y. At z=2
            // there are 4 rows, so y=0 becomes 3 and y=3 becomes 0; at z=0 the single row stays 0.
            int nY = (int)((((-1.0) * (ny - (dZ - 1.0)))));

            // Each edge is the tile index times TILE_SIZE times the resolution, minus
            // ORIGIN_SHIFT. The max edges use index+1, so neighbouring tiles share an edge; x=1
            // spans from 1*TILE_SIZE*res to 2*TILE_SIZE*res before the shift.
            double dMinX = nX * TILE_SIZE * dResolution - ORIGIN_SHIFT;
            double dMinY = nY * TILE_SIZE * dResolution - ORIGIN_SHIFT;
            double dMaxX = (nX + 1) * TILE_SIZE * dResolution - ORIGIN_SHIFT;
            double dMaxY = (nY + 1) * TILE_SIZE * dResolution - ORIGIN_SHIFT;

            // InvariantCulture keeps '.' as the decimal separator, so the comma-separated BBOX
            // stays four numbers in any locale.
            System.Globalization.CultureInfo oInv = System.Globalization.CultureInfo.InvariantCulture;
            string szBBoxStr = dMinX.ToString(oInv) + "," + dMinY.ToString(oInv) + "," + dMaxX.ToString(oInv) + "," + dMaxY.ToString(oInv);

            // The source supplies the folder and layer UUIDs and the styles. Its result is used
            // without a null check, so szLayerID must name a source of oProject.
            GeoSource oSource = oProject.getSource(szLayerID);

            // The WMS query asks for a 256x256 transparent PNG in EPSG:900913 with the bbox
            // computed above; only the styles value is encoded.
            return PROJECT_SERVICE_URL + "rest/projects/" + StrUtils.encodeUrl(oProject.m_szUUID) +
                    "/folders/" + StrUtils.encodeUrl(oSource.m_szGroupUUID) +
                    "/layers/" + StrUtils.encodeUrl(oSource.m_szUUID) +
                    "/geo/wmsquery?" + 
                    "SERVICE="+ "WMS" +
                    "&VERSION=" + "1.3.0" +
                    "&REQUEST=" + "GetMap" +
                    "&FORMAT=" + "image/png" +
                    "&CRS=" + "EPSG%3A900913" +
                    "&TRANSPARENT=" + "true" +
                    "&TILED=" + "true" +
                    "&WIDTH=" + "256" +
                    "&HEIGHT=" + "256" +
                    "&STYLES=" + StrUtils.encodeUrl(oSource.m_szStyles) +
                    "&BBOX=" + szBBoxStr;
        }   // GetAwsMTileUrl

        /// <summary>
        /// Get servers list
        /// </summary>
        /// <returns></returns>
        public JSONObject GetServers(AppDataListener_onComplete fnCallback)
        {
            // Synchronous callers get the JSON result. With a callback, the request is sent
            // asynchronously, this method returns null, and the result is delivered through
            // fnCallback.
            JSONObject oReturn = null;
            try
            {
                string szUrl = this.GetServersUrl();
                App.e("AppData.GetServers", szUrl);

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                AppDataRequest oPkg = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_SERVER, oRequest, fnCallback);
                // The flag travels in the package to the send step; the update, licence and
                // purchase requests set it the same way.
                oPkg.m_bLocalModeServerRequest = true;

                if (fnCallback != null)
                {
                    this.SendRequestAsync(oPkg);
                }
                else
                {
                    oReturn = this.SendRequest(oPkg);
                }
            }
            catch (Exception oE)
            {
                // Any failure, including a malformed URL rejected by new Uri, lands here. The
                // message is kept in m_szLastError, and the callback is still called with null so
                // an asynchronous caller gets a completion.
                this.m_szLastError = oE.Message;

                App.e("AppData.GetServers", oE);
                if (fnCallback != null) fnCallback(null);
            }
            return oReturn;
        }   // GetServers

        /// <summary>
        /// Get apk update 
        /// </summary>
        /// <returns></returns>
        public JSONObject GetApkUpdate(string szMapID, AppDataListener_onComplete fnCallback)
        {
            JSONObject oReturn = null;
            try
            {
                // The URL comes from GetUpdateUrl(szMapID). MapID is also stored in the package
                // args, and the session cache setting is applied.
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(this.GetUpdateUrl(szMapID)));
                AppDataRequest oPkg = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_APKUPDATE, oRequest, fnCallback);
                oPkg.m_oArgs.put("MapID", szMapID);
                oPkg.m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
                oPkg.m_bLocalModeServerRequest = true;

                if (fnCallback != null)
                {
                    this.SendRequestAsync(oPkg);
                }
                else
                {
                    oReturn = this.SendRequest(oPkg);
                }
            }
            catch (Exception oE)
            {
                this.m_szLastError = oE.Message;

                App.e("AppData.GetApkUpdate", oE);
                if (fnCallback != null) fnCallback(null);
            }
            return oReturn;
        }   // GetApkUpdate

        /// <summary>
        /// Get given apk
        /// </summary>
        /// <param name="szUrl"></param>
        /// <param name="oFile"></param>
        /// <returns></returns>
        public JSONObject GetApkUpdateFile(string szMapID, string szUrl, string oFile)
        {
            JSONObject oResult = null;
            try
            {
                // No HttpWebRequest or callback is built here. The package carries the download
                // URL in its args and the destination in m_oData, and ReadMapFile returns its
                // result directly.
                AppDataRequest oPkg = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_APKUPDATE, null, null);
                oPkg.m_oArgs.put("MapID", szMapID);
                oPkg.m_oArgs.put("URL", szUrl);
                oPkg.m_oData = oFile;
                oPkg.m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
                oPkg.m_bLocalModeServerRequest = true;

                oResult = this.ReadMapFile(oPkg, false, true);
            }
            catch (Exception oE)
            {
                // On failure the result stays null and the message is kept in m_szLastError; there
                // is no callback to notify.
                this.m_szLastError = oE.Message;
                App.e("AppData.GetApkUpdateFile", oE);
            }
            return oResult;
        }   // GetApkUpdateFile

        /// <summary>
        /// Get license
        /// </summary>
        /// <param name="szUserName">User name</param>
        /// <param name="szEmail">User email</param>
        /// <param name="szDeviceID">Device ID</param>
        /// <param name="szInstallID">Install ID</param>
        /// <param name="szDeviceName">Device name</param>
        /// <returns></returns>
        public JSONObject GetLicense(string szUserName, string szEmail, string szDeviceID, string szInstallID, 
            string szDeviceName,AppDataListener_onComplete fnCallback)
        {
            JSONObject oReturn = null;
            try
            {
                // All five identity values go into the URL built by GetLicenseUrl. Unlike
                // GetServers, SAVE_CACHE is also set on the package.
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(this.GetLicenseUrl(szUserName,szEmail,szDeviceID,szInstallID,szDeviceName)));
                AppDataRequest oPkg = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_LICENSE, oRequest, fnCallback);
                oPkg.m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
                oPkg.m_nSaveCache = AppDataRequest.SAVE_CACHE;
                oPkg.m_bLocalModeServerRequest = true;

                if (fnCallback != null)
                {
                    this.SendRequestAsync(oPkg);
                }
                else
                {
                    oReturn = this.SendRequest(oPkg);
                }
            }
            catch (Exception oE)
            {
                this.m_szLastError = oE.Message;
                App.e("AppData.GetLicense", oE);
                if (fnCallback != null) fnCallback(null);
            }
            return oReturn;
        }   // GetLicense

        /// <summary>
        /// Make apple purchase
        /// </summary>
        /// <param name="szUserName"></param>
        /// <param name="szEmail"></param>
        /// <param name="szDeviceID"></param>
        /// <param name="szInstallID"></param>
        /// <param name="szDeviceName"></param>
        /// <param name="szTransaction"></param>
        /// <param name="fnCallback"></param>
        /// <returns></returns>
        public JSONObject MakeApplePurchase(string szUserName, string szEmail, string szDeviceID, string szInstallID,
            string szDeviceName, string szTransaction, AppDataListener_onComplete fnCallback)
        {
            JSONObject oReturn = null;
            try
            {
                // The purchase URL carries the user and device identity, while the transaction
                // goes in a JSON body under the key transaction.
                String szUrl = this.MakeApplePurchaseUrl(szUserName, szEmail, szDeviceID, szInstallID, szDeviceName);
                App.e("AppData.MakeApplePurchase", szUrl);

                JSONObject oOutObj = new JSONObject();
                oOutObj.Put("transaction", szTransaction);

                // ContentLength must be the number of UTF-8 bytes, not the string length, so the
                // body is encoded first and its array length is used; a non-ASCII character counts
                // as two or more bytes.
                byte[] aData = System.Text.Encoding.UTF8.GetBytes(oOutObj.ToString());

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                oRequest.Method = AppData.HTTP_POST;
                oRequest.ContentType = AppData.MIME_JSON;
                oRequest.ContentLength = aData.Length;

                // Authorization and compression are added to the HttpWebRequest before it is
                // wrapped. The body is not written here; it is handed over in m_aPostData for the
                // send step.
                AddAuthorization(oRequest);
                AddCompression(oRequest as HttpWebRequest);
                AppDataRequest oPkg = new AppDataRequest(AppDataRequest.ACTION_CREATE, AppDataRequest.OBJECT_LICENSE, oRequest, fnCallback);
                oPkg.m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
                oPkg.m_nSaveCache = AppDataRequest.SAVE_CACHE;
                oPkg.m_bLocalModeServerRequest = true;
                oPkg.m_aPostData = aData;
                if (fnCallback != null)
                {
                    this.SendRequestAsync(oPkg);
                }
                else
                {
                    oReturn = this.SendRequest(oPkg);
                }
            }
            catch (Exception oE)
            {
                this.m_szLastError = oE.Message;
                App.e("AppData.MakeApplePurchase", oE);
                if (fnCallback != null) fnCallback(null);
            }
            return oReturn;
        }   // MakeApplePurchase

        /// <summary>
        /// Add a new Workspace with given name
        /// 
        /// This is a local-mode server call only, returns only after results read or error.
        /// </summary>
        /// <param name="szWorkspace"></param>
        /// <returns></returns>
        public JSONObject NewWorkspace(string szWorkspace)
        {
            // Always synchronous: no callback is taken, and either the JSON result or null is
            // returned.
            JSONObject oResult = null;
            try
            {
                string szUrl = this.GetNewWorkspaceUrl();
                App.e("AppData.NewWorkspace", szUrl);

                JSONObject oOutObj = new JSONObject();
                JSONObject oOutWs = new JSONObject();
                oOutObj.Put("workspace", oOutWs);
                oOutWs.Put("name", szWorkspace);
                // The body nests name and namespace under a workspace key, and the namespace is
                // the workspace name prefixed with the http scheme.
                oOutWs.Put("namespace", "http://" + szWorkspace); // required by FeatureServer

                byte[] aData = System.Text.Encoding.UTF8.GetBytes(oOutObj.ToString());

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                oRequest.Method = AppData.HTTP_POST;
                oRequest.ContentType = AppData.MIME_JSON;
                oRequest.ContentLength = aData.Length;

                AddAuthorization(oRequest);
                AddCompression(oRequest as HttpWebRequest);
                AppDataRequest oPkg = new AppDataRequest(AppDataRequest.ACTION_CREATE, AppDataRequest.OBJECT_WORKSPACE, oRequest, null);
                oPkg.m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
                oPkg.m_nSaveCache = AppDataRequest.SAVE_CACHE;
                oPkg.m_aPostData = aData;

                oResult = this.SendRequest(oPkg);
            }
            catch (Exception oE)
            {
                // Errors are only logged here: m_szLastError is left unchanged and null is
                // returned.
                App.e("AppData.NewWorkspace", oE);
            }

            return oResult;
        }   // NewWorkspace

        /// <summary>
        /// Delete Workspace identified by szProjectUUID
        /// 
        /// This is a local-mode server call only, returns only after results read or error.
        /// </summary>
        /// <param name="szProjectUUID"></param>
        /// <returns></returns>
        public JSONObject DeleteWorkspace(string szProjectUUID)
        {
            JSONObject oResult = null;
            try
            {
                string szUrl = this.GetDeleteWorkspaceUrl(szProjectUUID);
                App.e("AppData.DeleteWorkspace", szUrl);

                // The DELETE has no body, so neither ContentType nor ContentLength is set.
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));

                oRequest.Method = AppData.HTTP_DELETE;

                AddAuthorization(oRequest);
                AddCompression(oRequest as HttpWebRequest);
                AppDataRequest oPkg = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_WORKSPACE, oRequest, null);
                oPkg.m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
                oPkg.m_nSaveCache = AppDataRequest.SAVE_CACHE;

                oResult = this.SendRequest(oPkg);
            }
            catch (Exception oE)
            {
                App.e("AppData.DeleteWorkspace", oE);
            }
            return oResult;
        }   // DeleteWorkspace

        /// <summary>
        /// Add new project
        /// 
        /// This is a local-mode server call only, returns only after results read or error.
        /// </summary>
        /// <param name="szProjectUUID"></param>
        /// <param name="szProjectName"></param>
        /// <param name="szDescription"></param>
        /// <param name="szDictionaryUUID"></param>
        /// <returns></returns>
        public JSONObject NewProject(string szProjectUUID, string szProjectName, string szDescription, string szDictionaryUUID)
        {
            JSONObject oResult = null;
            try
            {
                string szUrl = this.GetNewProjectUrl();
                App.e("AppData.NewProject", szUrl);

                JSONObject oOutObj = new JSONObject();
                // The project ID, name, description and dictionary UUID form the JSON body; the
                // create URL itself takes no arguments.
                oOutObj.Add("id", szProjectUUID);
                oOutObj.Add("name", szProjectName);
                oOutObj.Add("description", szDescription);
                oOutObj.Add("dataDictionaryId", szDictionaryUUID);
                
                byte[] aData = System.Text.Encoding.UTF8.GetBytes(oOutObj.ToString());

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                oRequest.Method = AppData.HTTP_POST;
                oRequest.ContentType = AppData.MIME_JSON;
                oRequest.ContentLength = aData.Length;

                AddAuthorization(oRequest);
                AddCompression(oRequest as HttpWebRequest);
                AppDataRequest oPkg = new AppDataRequest(AppDataRequest.ACTION_CREATE, AppDataRequest.OBJECT_PROJECT, oRequest, null);
                oPkg.m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
                oPkg.m_nSaveCache = AppDataRequest.SAVE_CACHE;
                oPkg.m_aPostData = aData;

                oResult = this.SendRequest(oPkg);
            }
            catch (Exception oE)
            {
                App.e("AppData.NewProject", oE);
            }

            return oResult;
        }   // NewProject

        /// <summary>
        /// Update project
        /// 
        /// This is a local-mode server call only, returns only after results read or error.
        /// </summary>
        /// <param name="szProjectUUID"></param>
        /// <param name="szProjectName"></param>
        /// <param name="szDescription"></param>
        /// <returns></returns>
        public JSONObject UpdateProject(string szProjectUUID, string szProjectName, string szDescription)
        {
            JSONObject oResult = null;
            try
            {
                string szUrl = this.GetUpdateProjectUrl();
                App.e("AppData.UpdateProject", szUrl);

                JSONObject oOutObj = new JSONObject();

                oOutObj.Add("id", szProjectUUID);
                oOutObj.Add("name", szProjectName);
                oOutObj.Add("description", szDescription);

                byte[] aData = System.Text.Encoding.UTF8.GetBytes(oOutObj.ToString());

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                // The update uses PUT, and the project ID travels in the body because
                // GetUpdateProjectUrl takes no argument.
                oRequest.Method = AppData.HTTP_PUT;
                oRequest.ContentType = AppData.MIME_JSON;
                oRequest.ContentLength = aData.Length;

                AddAuthorization(oRequest);
                AddCompression(oRequest as HttpWebRequest);
                AppDataRequest oPkg = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_PROJECT, oRequest, null);
                oPkg.m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
                oPkg.m_nSaveCache = AppDataRequest.SAVE_CACHE;
                oPkg.m_aPostData = aData;

                oResult = this.SendRequest(oPkg);
            }
            catch (Exception oE)
            {
                App.e("AppData.UpdateProject", oE);
            }

            return oResult;
        }   // UpdateProject

        /// <summary>
        /// Delete project by UUID
        /// 
        /// This is a local-mode server call only, returns only after results read or error.
        /// </summary>
        /// <param name="szProjectUUID"></param>
        /// <returns></returns>
        public JSONObject DeleteProject(string szProjectUUID)
        {
            JSONObject oResult = null;
            try
            {
                string szUrl = this.GetDeleteProjectUrl(szProjectUUID);
                App.e("AppData.DeleteProject", szUrl);

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                // Like DeleteWorkspace, the project is named only in the URL and no body is sent.
                oRequest.Method = AppData.HTTP_DELETE;

                AddAuthorization(oRequest);
                AddCompression(oRequest as HttpWebRequest);
                AppDataRequest oPkg = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_PROJECT, oRequest, null);
                oPkg.m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
                oPkg.m_nSaveCache = AppDataRequest.SAVE_CACHE;

                oResult = this.SendRequest(oPkg);
            }
            catch (Exception oE)
            {
                App.e("AppData.DeleteProject", oE);
            }
            return oResult;
        }   // DeleteProject

        /// <summary>
        /// Get list of Dictionaries 
        /// 
        /// (only for InsightVS)
        /// </summary>
        /// <returns></returns>
        public AppDataRawResult GetDictionariesRaw(int nID)
        {
            // The raw-result holder is created before the try and tagged with nID, so the caller
            // gets an object back even when the request throws.
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(this.GetDictionariesUrl());
                // Only compression is added here; there is no AddAuthorization call, unlike the
                // workspace and project requests.
                this.AddCompression(oRequest as HttpWebRequest);
                AppDataRequest oPkg = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_DICTIONARY,
                    oRequest, null);
                oPkg.m_oRawResult = oRawResult;
                oPkg.m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
                // The JSONObject from SendRequest is discarded; the outcome is reached through
                // oRawResult, which the package carries.
                this.SendRequest(oPkg);
            }
            catch (Exception oE)
            {
                this.m_szLastError = oE.Message;
                App.e("AppData.GetDictionariesRaw", oE);
            }
            return oRawResult;
        }   // GetDictionariesRaw

        /// <summary>
        /// Get given Dictionary definition
        /// 
        /// (only for InsightVS)
        /// </summary>
        /// <returns></returns>
        public AppDataRawResult GetDictionaryRaw(int nID, string szDictUUID)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(this.GetDictionaryUrl(szDictUUID));
                this.AddCompression(oRequest as HttpWebRequest);
                AppDataRequest oPkg = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_DICTIONARY,
                    oRequest, null);
                // DictUUID is stored in the package args as well as in the URL.
                oPkg.m_oArgs.put("DictUUID", szDictUUID);

                oPkg.m_oRawResult = oRawResult;
                oPkg.m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
                this.SendRequest(oPkg);
            }
            catch (Exception oE)
            {
                // On failure, the returned holder keeps only its nID, and the message is kept in
                // m_szLastError.
                this.m_szLastError = oE.Message;
                App.e("AppData.GetDictionariesRaw", oE);
            }
            return oRawResult;
        }   // GetDictionaryRaw
    }   // class AppData
}   // namespace PointManVS.db
