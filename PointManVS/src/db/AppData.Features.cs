/*
 * Feature, location, status, map-config and user-layer operations for AppData. Most public methods
 * follow one path: a URL helper builds the address, an HttpWebRequest is created and optionally
 * given a JSON body, and an AppDataRequest carrying an action, an object kind and an argument map
 * goes to SendRequest, or to SendRequestAsync when a callback is given. The methods that take
 * model objects return a JSONObject or report through the callback. The "Raw" methods instead take
 * a Uri whose query string carries the ids, and they return an AppDataRawResult tagged with the
 * caller's ID. Failures are caught inside each method, stored in the shared m_szLastError, logged,
 * and turned into a null result, a raw result holding little more than its ID, or a callback with
 * null. isAWS() switches both the shape of the feature payload and the HTTP verb used for deletes.
 */
using System;
using PointManVS.db;
using PointManVS.json;
using System.Net;
using PointManVS.model;
using PointManVS.utils;
using System.Collections.Generic;
using System.Globalization;

namespace PointManVS.db
{
    public partial class AppData : AppDataLogin
    {
        /// <summary>
        /// Reads a page of features for a source. A tap hit takes priority over the tile as the
        /// source of the bounding box. When both are null, szBBox stays null and is passed on that
        /// way to the URL helper and to the "TileBox" argument. Returns null if anything throws.
        /// </summary>
        public JSONObject GetTableFeatures(ProjectData oProject, GeoSource oSource, LayerMapTile oTile, int? nCount, int? nStartIndex, TapHit oHit, long nAge)
        {
            JSONObject oResult = null;
            try
            {
                String szBBox = null;
                if (oHit != null)
                {
                    // The two corners may come in any order, so min and max put the box into a
                    // fixed order: lat min, lon min, lat max, lon max. For example, corners (10.5,
                    // 20) and (9.5, 21) give "9.5,20,10.5,21".
                    double f1 = Math.Min(oHit.m_oBBox1.getLat(), oHit.m_oBBox2.getLat());
                    double f2 = Math.Min(oHit.m_oBBox1.getLon(), oHit.m_oBBox2.getLon());
                    double f3 = Math.Max(oHit.m_oBBox1.getLat(), oHit.m_oBBox2.getLat());
                    double f4 = Math.Max(oHit.m_oBBox1.getLon(), oHit.m_oBBox2.getLon());
                    // The invariant culture keeps a dot decimal separator, so no extra commas
                    // enter this comma-separated box.
                    szBBox = f1.ToString(CultureInfo.InvariantCulture) + "," + f2.ToString(CultureInfo.InvariantCulture) + "," + f3.ToString(CultureInfo.InvariantCulture) + "," + f4.ToString(CultureInfo.InvariantCulture);
                }
                else if (oTile != null)
                {
                    // The tile box uses the same normalization and order. GetTableFeaturesRaw
                    // relies on this order when it splits the string back into index 0 = lat min,
                    // 1 = lon min, 2 = lat max and 3 = lon max.
                    double f1 = Math.Min(oTile.m_oBBox1.getLat(), oTile.m_oBBox2.getLat());
                    double f2 = Math.Min(oTile.m_oBBox1.getLon(), oTile.m_oBBox2.getLon());
                    double f3 = Math.Max(oTile.m_oBBox1.getLat(), oTile.m_oBBox2.getLat());
                    double f4 = Math.Max(oTile.m_oBBox1.getLon(), oTile.m_oBBox2.getLon());
                    szBBox = f1.ToString(CultureInfo.InvariantCulture) + "," + f2.ToString(CultureInfo.InvariantCulture) + "," + f3.ToString(CultureInfo.InvariantCulture) + "," + f4.ToString(CultureInfo.InvariantCulture);
                }
                // The same box string, count and start index go into the URL and into the argument
                // map below, so both describe the same page.
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(GetTableFeaturesUrl(oProject, oSource, szBBox, nCount, nStartIndex)));
                AddCompression(oRequest);

                // A READ_LIST request for FEATURE objects with no callback. The argument map
                // filled below travels with the request into SendRequest.
                AppDataRequest oAppReq = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_FEATURE, oRequest, null);
                AddSource(oSource, oAppReq);
                oAppReq.m_oArgs.put("Age", nAge.ToString());
                // Count and StartIndex are added only when given, so a call with null paging
                // leaves these keys out of the map.
                if (nCount != null)
                    oAppReq.m_oArgs.put("Count", nCount.ToString());
                if (nStartIndex != null)
                {
                    oAppReq.m_oArgs.put("StartIndex", nStartIndex.ToString());
                }
                // With a nullable int, nCount > 0 is false when nCount is null, so Page is added
                // only when a positive count and a start index are both present. Integer division
                // gives the page number; for example, start 45 and count 20 give page 2.
                if (nCount  > 0 && nStartIndex != null)
                    oAppReq.m_oArgs.put("Page", (nStartIndex / nCount).ToString());
                // A tap-hit query sets m_nSaveCache to 1 and adds "Filter" = "1" with the box
                // under "BBox". A tile query puts the box under "TileBox" instead, which is the
                // key GetTableFeaturesRaw also uses for its cache check.
                if (oHit != null)
                {
                    oAppReq.m_nSaveCache = 1;
                    oAppReq.m_oArgs.put("Filter", "1");
                    oAppReq.m_oArgs.put("BBox", szBBox);
                }
                else
                {
                    oAppReq.m_oArgs.put("TileBox", szBBox);
                }
                // The synchronous result is returned directly. No callback path exists in this
                // method.
                oResult = SendRequest(oAppReq);
            }
            catch (Exception e)
            {
                // The message is kept in m_szLastError so a caller that gets null can read why.
                m_szLastError = e.Message;
                App.e("AppData.GetTableFeatures", e);
            }
            return oResult;
        }
        /// <summary>
        /// Same feature-page read, but driven by a query string. The values "id", "bbox",
        /// "startIndex", "count" and "MapID" are read with the dictionary indexer, and for a
        /// standard Dictionary a missing key throws. That, or a non-numeric count or index, ends in
        /// the catch and returns oRR with only its ID set.
        /// </summary>
        public AppDataRawResult GetTableFeaturesRaw(ProjectData oProject, int nID, String szWorkspaceID, Uri oUrl, long nAge)
        {
            AppDataRawResult oRR = new AppDataRawResult();
            oRR.m_nID = nID;
            try
            {
                Dictionary<String, String> oArgs = HttpUtility.ParseQueryString(oUrl.Query);

                String szSourceID = oArgs["id"];
                GeoSource oSource = oProject.getSource(szSourceID);

                String szTileBox = oArgs["bbox"];
                int nStartIndex = int.Parse(oArgs["startIndex"]);
                int nCount = int.Parse(oArgs["count"]);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(GetTableFeaturesUrl(oProject, oSource, szTileBox, nCount, nStartIndex));
                AddCompression(oRequest);
                AppDataRequest oAppReq = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_FEATURE, oRequest, null);
                // The raw result is attached to the request, and the return value of SendRequest
                // is ignored. The caller gets whatever SendRequest leaves in oRR.
                oAppReq.m_oRawResult = oRR;
                oAppReq.m_oArgs.put("WorkspaceID", szWorkspaceID);
                oAppReq.m_oArgs.put("MapID", oArgs["MapID"]);
                // The query's "id" serves as the layer ID and as the table ID.
                oAppReq.m_oArgs.put("LayerID", szSourceID);
                oAppReq.m_oArgs.put("TableID", szSourceID);
                // Integer division gives the page, for example startIndex 100 and count 50 give
                // page 2. A count of 0 throws DivideByZeroException here, which the catch turns
                // into an empty raw result.
                oAppReq.m_oArgs.put("Page", (nStartIndex/ nCount).ToString());
                oAppReq.m_oArgs.put("Count", nCount.ToString());
                oAppReq.m_oArgs.put("StartIndex", nStartIndex.ToString());
                oAppReq.m_oArgs.put("Age", nAge.ToString());

                // "Hit" is optional and checked with ContainsKey. Any non-empty value switches to
                // the filtered branch.
                String szHit = oArgs.ContainsKey("Hit") ? oArgs["Hit"] : "";
                
                if (szHit.Length > 0)
                {
                    // The filtered branch mirrors GetTableFeatures for a tap hit. The box goes
                    // under "BBox" with "Filter" = "1" and caching enabled, and no cache lookup is
                    // made.
                    oAppReq.m_nSaveCache = 1;
                    oAppReq.m_oArgs.put("Filter", "1");
                    oAppReq.m_oArgs.put("Count", nCount.ToString());
                    oAppReq.m_oArgs.put("BBox", szTileBox);
                }
                else
                {
                    oAppReq.m_oArgs.put("TileBox", szTileBox);
                    GeoBBox oBox = new GeoBBox();
                    // The tile box is parsed back in the order GetTableFeatures writes it, with
                    // the invariant culture so a dot is read as the decimal separator. Fewer than
                    // four parts throws IndexOutOfRangeException, which the catch handles.
                    String[] aBBox = szTileBox.Split(',');
                    oBox.m_nLatMin = double.Parse(aBBox[0], CultureInfo.InvariantCulture);
                    oBox.m_nLonMin = double.Parse(aBBox[1], CultureInfo.InvariantCulture);
                    oBox.m_nLatMax = double.Parse(aBBox[2], CultureInfo.InvariantCulture);
                    oBox.m_nLonMax = double.Parse(aBBox[3], CultureInfo.InvariantCulture);

                    // The last argument is the number of features the page would reach; for
                    // example, startIndex 40 and count 20 ask about 60. When IsCacheLoaded reports
                    // true, the method returns early with status 499 and sends no request.
                    if (m_oCache.m_oGeoCacheDB.IsCacheLoaded (szSourceID, oBox, (nStartIndex + nCount)))
                    {
                        oRR.m_nStatus = 499;
                        return oRR;
                    }
                }
                // Only reached when the hit branch ran or the cache check failed.
                SendRequest(oAppReq);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetTableFeatures", e);
                // The stack trace is logged in addition to the exception.
                App.e("AppData.GetTableFeatures", e.StackTrace);
            }
            return oRR;
        }

        /// <summary>
        /// Reads one feature by ID. The URL uses the source's own map ID, and AddSource copies the
        /// source's details into the request arguments.
        /// </summary>
        public JSONObject GetTableFeature(ProjectData oProject, GeoSource oSource, String szFeatureID, long nAge)
        {
            JSONObject oResult = null;
            try
            {
                String szUrl = GetTableFeatureUrl(oProject, oSource, szFeatureID, oSource.m_szMapID);
                App.e("AppData.GetTableFeature", szUrl);
               
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                AddCompression(oRequest);

                AppDataRequest oAppReq = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_FEATURE, oRequest, null);
                AddSource(oSource, oAppReq);
                oAppReq.m_oArgs.put("FeatureID", szFeatureID);
                oAppReq.m_oArgs.put("Age", nAge.ToString());
                oResult = SendRequest(oAppReq);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetTableFeature", e);
            }
            return oResult;
        }
        /// <summary>
        /// Single-feature read driven by the query keys "id" for the source and "fid" for the
        /// feature. The URL is built from the source's m_szMapID, while the "MapID" argument comes
        /// from the query string, so the two can differ.
        /// </summary>
        public AppDataRawResult GetTableFeatureRaw(ProjectData oProject, int nID, String szWorkspaceID, Uri oUrl, long nAge)
        {
            AppDataRawResult oRR = new AppDataRawResult();
            oRR.m_nID = nID;
            try
            {
                Dictionary<String, String> oArgs = HttpUtility.ParseQueryString(oUrl.Query);

                String szSourceID = oArgs["id"];
                String szFeatureID = oArgs["fid"];
                GeoSource oSource = oProject.getSource(szSourceID);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(GetTableFeatureUrl(oProject, oSource, szFeatureID, oSource.m_szMapID));
                AddCompression(oRequest);
                AppDataRequest oAppReq = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_FEATURE, oRequest, null);
                oAppReq.m_oRawResult = oRR;
                oAppReq.m_oArgs.put("WorkspaceID", szWorkspaceID);
                oAppReq.m_oArgs.put("MapID", oArgs["MapID"]);
                oAppReq.m_oArgs.put("LayerID", oArgs["id"]);
                oAppReq.m_oArgs.put("TableID", oArgs["id"]);
                oAppReq.m_oArgs.put("FeatureID", oArgs["fid"]);
                oAppReq.m_oArgs.put("Age", nAge.ToString());
                // As in GetTableFeaturesRaw, the outcome is expected in oRR and the return value
                // is not used.
                SendRequest(oAppReq);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetTableFeature", e);
            }
            return oRR;
        }

        /// <summary>
        /// Creates a feature. If the payload holds an array under FEATURE_FN and isAWS() is true,
        /// only its first element is posted; otherwise the object is posted as given. With a
        /// callback, the request is sent asynchronously and null is returned. Without one, the
        /// response is returned.
        /// </summary>
        public JSONObject NewTableFeature(GeoSource oSource, String szFeatureID, JSONObject oNewFeature, bool bIsTransaction, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject oResult = null;
            try
            {
                JSONArray jsonArray = JsonUtils.getArray(oNewFeature, FEATURE_FN);
                if (jsonArray != null && isAWS())
                {
                    oNewFeature = JsonUtils.getChild(jsonArray, 0);
                }
                String szUrl = GetNewTableFeaturesUrl(oSource, oSource.m_szMapID);
                // ContentLength must be the UTF-8 byte count, not the character count. For
                // example, {"a":"é"} has 9 characters but encodes to 10 bytes.
                Byte[] data = System.Text.Encoding.UTF8.GetBytes(oNewFeature.ToString());
                App.e("AppData.NewTableFeature", oNewFeature.ToString());
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                oRequest.Method = HTTP_POST;
                oRequest.ContentType = MIME_JSON;
                oRequest.ContentLength = data.Length;
                AddAuthorization(oRequest);
                AddCompression(oRequest);
                AppDataRequest oAppReq = new AppDataRequest(AppDataRequest.ACTION_CREATE, AppDataRequest.OBJECT_FEATURE, oRequest, fnCallback);
                oAppReq.m_oArgs.put("MapID", oSource.m_szMapID);
                oAppReq.m_oArgs.put("FeatureID", szFeatureID);
                // The request carries both forms of the body: m_oData holds the JSON object and
                // m_aPostData holds the exact bytes set as the content length.
                oAppReq.m_oData = oNewFeature;
                oAppReq.m_bTransaction = bIsTransaction;
                oAppReq.m_aPostData = data;
                AddSource(oSource, oAppReq);
                if (fnCallback != null)
                {
                    SendRequestAsync(oAppReq);
                }
                else
                {
                    oResult = SendRequest(oAppReq);
                }
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.NewTableFeature", e);
                // On failure the callback is invoked with null, so a caller waiting on it still
                // hears back.
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return oResult;
        }

        /// <summary>
        /// Raw create driven by a JSON body and a query string holding "id" and "MapID". The body
        /// must be a JSON object, or the cast throws. Without AWS, the feature ID is read from the
        /// first element of the FEATURE_FN array; with AWS, it is read from the top-level "id".
        /// Unlike NewTableFeature, the posted bytes are szData unchanged in both modes.
        /// </summary>
        public AppDataRawResult NewTableFeatureRaw(int nID, String szWorkspaceID, Uri oUrl, String szData, ProjectData oProject)
        {
            AppDataRawResult oRR = new AppDataRawResult();
            oRR.m_nID = nID;
            try
            {
                Dictionary<String, String> oArgs = HttpUtility.ParseQueryString(oUrl.Query);

                Byte[] data = System.Text.Encoding.UTF8.GetBytes(szData);
                App.e("AppData.NewTableFeatureRaw", szData);
                JSONTokener oTokens = new JSONTokener(szData);
                JSONObject object1 = (JSONObject)oTokens.NextValue();
                JSONObject jo = object1;
                if(!isAWS()) {
                   jo = JsonUtils.getChild(JsonUtils.getArray(object1, FEATURE_FN), 0);
                }
                String szFeatureID = JsonUtils.getString(jo, "id");
                String szClientID = oArgs["id"];
                String szClientMapID = oArgs["MapID"];
                GeoSource sourceLayer = oProject.getSource(szClientID);
                // The URL uses the map ID from the query, not the source's m_szMapID.
                String url = GetNewTableFeaturesUrl(sourceLayer, szClientMapID);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(url));
                oRequest.Method = HTTP_POST;
                oRequest.ContentType = MIME_JSON;
                oRequest.ContentLength = data.Length;
                AddAuthorization(oRequest);
                AddCompression(oRequest);
                AppDataRequest oAppRequest = new AppDataRequest(AppDataRequest.ACTION_CREATE, AppDataRequest.OBJECT_FEATURE, oRequest, null);
                oAppRequest.m_oRawResult = oRR;
                oAppRequest.m_oArgs.put("WorkspaceID", szWorkspaceID);
                oAppRequest.m_oArgs.put("MapID", szClientMapID);
                oAppRequest.m_oArgs.put("LayerID", szClientID);
                oAppRequest.m_oArgs.put("TableID", szClientID);
                oAppRequest.m_oArgs.put("FeatureID", szFeatureID);
                // m_oData is the whole parsed body, not the element the feature ID was taken from.
                oAppRequest.m_oData = object1;
                oAppRequest.m_bTransaction = false;
                oAppRequest.m_aPostData = data;
                SendRequest(oAppRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.NewTableFeature", e);
            }
            return oRR;
        }

        /// <summary>
        /// Updates a feature. It follows the same payload reduction, body encoding, and sync or
        /// async choice as NewTableFeature, but uses the update URL and ACTION_UPDATE.
        /// </summary>
        public JSONObject UpdateTableFeature(GeoSource oSource, String szFeatureID, JSONObject oFeature, bool bIsTransaction, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject oResult = null;
            try
            {
                JSONArray jsonArray = JsonUtils.getArray(oFeature, FEATURE_FN);
                if (jsonArray != null && isAWS())
                {
                    oFeature = JsonUtils.getChild(jsonArray, 0);
                }
                String szUrl = GetUpdateTableFeaturesUrl(oSource, oSource.m_szMapID);
                Byte[] data = System.Text.Encoding.UTF8.GetBytes(oFeature.ToString());
                App.e("AppData.UpdateTableFeature", oFeature.ToString());
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                oRequest.Method = HTTP_POST;
                oRequest.ContentType = MIME_JSON;
                oRequest.ContentLength = data.Length;
                AddAuthorization(oRequest);
                AddCompression(oRequest);
                AppDataRequest oAppReq = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_FEATURE, oRequest, fnCallback);
                oAppReq.m_oArgs.put("MapID", oSource.m_szMapID);
                oAppReq.m_oArgs.put("FeatureID", szFeatureID);
                oAppReq.m_oData = oFeature;
                oAppReq.m_bTransaction = bIsTransaction;
                oAppReq.m_aPostData = data;
                AddSource(oSource, oAppReq);
                // The payload is logged a second time here, after AddSource, under the "JSON" tag.
                App.e("JSON", oFeature.ToString());
                if (fnCallback != null)
                {
                    SendRequestAsync(oAppReq);
                }
                else
                {
                    oResult = SendRequest(oAppReq);
                }
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpdateTableFeature", e);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }

            }
            return oResult;
        }

        /// <summary>
        /// Raw update with the same body parsing and feature-ID lookup as NewTableFeatureRaw. The
        /// URL and "MapID" come from the query, and the body is posted unchanged.
        /// </summary>
        public AppDataRawResult UpdateTableFeatureRaw(int nID, String szWorkspaceID, Uri oUrl, String szData, ProjectData oProject)
        {
            AppDataRawResult oRR = new AppDataRawResult();
            oRR.m_nID = nID;
            try
            {
                Dictionary<String, String> oArgs = HttpUtility.ParseQueryString(oUrl.Query);

                Byte[] data = System.Text.Encoding.UTF8.GetBytes(szData);
                JSONTokener oTokens = new JSONTokener(szData);
                JSONObject object1 = (JSONObject)oTokens.NextValue();
                JSONObject jo = object1;
                if(!isAWS()) {
                    jo = JsonUtils.getChild(JsonUtils.getArray(object1, FEATURE_FN), 0);
                }
                String szFeatureID = JsonUtils.getString(jo, "id");
                String szClientID = oArgs["id"];
                String szClientMapID = oArgs["MapID"];
                GeoSource sourceLayer = oProject.getSource(szClientID);
                String url = GetUpdateTableFeaturesUrl(sourceLayer, szClientMapID);
                App.e("AppData.UpdateTableFeatureRaw", szData);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(url));
                oRequest.Method = HTTP_POST;
                oRequest.ContentType = MIME_JSON;
                oRequest.ContentLength = data.Length;
                AddAuthorization(oRequest);
                AddCompression(oRequest);
                App.e("debug", "update url: " + url);
                AppDataRequest oAppRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_FEATURE, oRequest, null);
                oAppRequest.m_oRawResult = oRR;
                oAppRequest.m_oArgs.put("WorkspaceID", szWorkspaceID);
                oAppRequest.m_oArgs.put("MapID", szClientMapID);
                oAppRequest.m_oArgs.put("LayerID", szClientID);
                oAppRequest.m_oArgs.put("TableID", szClientID);
                oAppRequest.m_oArgs.put("FeatureID", szFeatureID);
                oAppRequest.m_oData = object1;
                oAppRequest.m_bTransaction = false;
                oAppRequest.m_aPostData = data;
                SendRequest(oAppRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpdateTableFeatureRaw", e);
            }
            return oRR;
        }

        /// <summary>
        /// Deletes a feature. The feature ID goes into the URL, and the whole oFeature is still
        /// sent as the body. With AWS the verb is DELETE, otherwise POST.
        /// </summary>
        public JSONObject DeleteTableFeature(GeoSource oSource, String szFeatureID, JSONObject oFeature, bool bIsTransaction, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject oResult = null;
            try
            {
                String szUrl = GetDeleteTableFeaturesUrl(oSource, oSource.m_szMapID, szFeatureID);
                Byte[] data = System.Text.Encoding.UTF8.GetBytes(oFeature.ToString());
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                // The verb is chosen after the URL is built, so the same URL is used with either
                // verb.
                oRequest.Method = isAWS() ? HTTP_DELETE : HTTP_POST;
                oRequest.ContentType = MIME_JSON;
                oRequest.ContentLength = data.Length;
                AddAuthorization(oRequest);
                AddCompression(oRequest);
                App.e("debug", "delete url: " + szUrl);
                AppDataRequest oAppReq = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_FEATURE, oRequest, fnCallback);
                oAppReq.m_oArgs.put("MapID", oSource.m_szMapID);
                oAppReq.m_oArgs.put("FeatureID", szFeatureID);
                oAppReq.m_oData = oFeature;
                oAppReq.m_bTransaction = bIsTransaction;
                oAppReq.m_aPostData = data;
                AddSource(oSource, oAppReq);
                if (fnCallback != null)
                {
                    SendRequestAsync(oAppReq);
                }
                else
                {
                    oResult = SendRequest(oAppReq);
                }
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.DeleteTableFeature", e);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }

            }
            return oResult;
        }

        /// <summary>
        /// Raw delete. The feature ID is the first entry of the body's "featureIds" array; any
        /// further IDs in that array are ignored. The query's "MapID" builds the URL, but the
        /// "MapID" argument comes from the source's m_szMapID. Unlike the other Raw methods here,
        /// it calls AddSource and sets no WorkspaceID.
        /// </summary>
        public AppDataRawResult DeleteTableFeatureRaw(int nID, String szWorkspaceID, Uri oUrl, String szData, ProjectData oProject)
        {
            AppDataRawResult oRR = new AppDataRawResult();
            oRR.m_nID = nID;

            try
            {
                Dictionary<String, String> oArgs = HttpUtility.ParseQueryString(oUrl.Query);

                Byte[] aPostData = System.Text.Encoding.UTF8.GetBytes(szData);
                String szSourceID = oArgs["id"];
                String szMapID = oArgs["MapID"];

                JSONTokener oTokens = new JSONTokener(szData);
                JSONObject object1 = (JSONObject)oTokens.NextValue();
                // An empty or absent "featureIds" array throws here, before any request is built.
                String szFeatureID = JsonUtils.getArray(object1, "featureIds").GetString(0);

                GeoSource oSource = oProject.getSource(szSourceID);
                String szUrl = GetDeleteTableFeaturesUrl(oSource, szMapID, szFeatureID);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                oRequest.Method = isAWS() ? HTTP_DELETE : HTTP_POST;
                oRequest.ContentType = MIME_JSON;
                oRequest.ContentLength = aPostData.Length;
                AddAuthorization(oRequest);
                AddCompression(oRequest);
                App.e("debug", "delete url: " + szUrl);
                AppDataRequest oAppRequest = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_FEATURE, oRequest, null);
                oAppRequest.m_oRawResult = oRR;
                oAppRequest.m_oArgs.put("MapID", oSource.m_szMapID);
                oAppRequest.m_oArgs.put("FeatureID", szFeatureID);
                oAppRequest.m_oData = object1;
                oAppRequest.m_bTransaction = false;
                oAppRequest.m_aPostData = aPostData;
                AddSource(oSource, oAppRequest);
                SendRequest(oAppRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.DeleteTableFeature", e);
            }
            return oRR;
        }

        /// <summary>
        /// Reports the device position. Device name, local time and coordinates all travel in the
        /// URL, and the POST body is empty. A callback selects the asynchronous path, and null is
        /// returned in that case.
        /// </summary>
        public JSONObject UpdateLocation(double dLon, double dLat, bool bIsTransaction, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject oResult = null;
            try
            {
                DateTime time = DateTime.Now;
                // "HH" is the 24-hour clock, so 09:00 and 21:00 format as "09:00:00" and
                // "21:00:00". DateTime.Now is local device time.
                String szTime = time.ToString("yyyy'-'MM'-'dd HH':'mm':'ss");
                String szDevice = getDeviceName();
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(GetLocationUrl(szDevice, szTime, dLon, dLat)));
                oRequest.Method = HTTP_POST;
                oRequest.ContentType = MIME_JSON;
                // A zero content length matches the empty body, since no data is written for this
                // request.
                oRequest.ContentLength = 0;   
                AppDataRequest oAppReq = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_LOCATION, oRequest, fnCallback);
                oAppReq.m_bTransaction = bIsTransaction;
                if (fnCallback != null)
                {
                    SendRequestAsync(oAppReq);
                }
                else
                {
                    oResult = SendRequest(oAppReq);
                }
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpdateLocation", e);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return oResult;
        }

        /// <summary>
        /// Same location report as UpdateLocation, plus a map ID. When bRefresh is set, the request
        /// goes to OnRefreshToken instead of either send path, and this method returns null.
        /// </summary>
        public JSONObject GetStatus(String szMapID, double dLon, double dLat, bool bIsTransaction, bool bRefresh, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject oResult = null;
            try
            {
                DateTime time = DateTime.Now;
                // Quoting '-' and ':' makes them literal. An unquoted ':' in a .NET format string
                // is the culture's time separator, which could differ from a colon.
                String szTime = time.ToString("yyyy'-'MM'-'dd HH':'mm':'ss");
                String szDevice = getDeviceName();
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(GetStatusUrl(szMapID, szDevice, szTime, dLon, dLat)));
                oRequest.Method = HTTP_POST;
                oRequest.ContentType = MIME_JSON;
                oRequest.ContentLength = 0;
                AppDataRequest oAppReq = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_LOCATION, oRequest, fnCallback);
                oAppReq.m_oArgs.put("MapID", szMapID);
                oAppReq.m_bTransaction = bIsTransaction;
                // bRefresh is checked first, so it wins over a supplied callback.
                if (bRefresh)
                {
                    OnRefreshToken(oAppReq);
                }
                else if (fnCallback != null)
                {
                    SendRequestAsync(oAppReq);
                }
                else
                {
                    oResult = SendRequest(oAppReq);
                }
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetStatus", e);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return oResult;
        }
        
        /// <summary>
        /// Reads the map configuration. It has no authorization or compression step, unlike the
        /// feature requests.
        /// </summary>
        public JSONObject GetMapConfig(String szMapID, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject oResult = null;
            try
            {
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(GetMapConfigUrl(szMapID)));
                AppDataRequest oAppReq = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_MAPCONFIG, oRequest, fnCallback);
                oAppReq.m_oArgs.put("MapID", szMapID);
                if (fnCallback != null)
                {
                    SendRequestAsync(oAppReq);
                }
                else
                {
                    oResult = SendRequest(oAppReq);
                }
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetMapConfig", e);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }

            }
            return oResult;
        }

        /// <summary>
        /// Raw map-config read that uses the incoming Uri as is, instead of building a URL. After
        /// the send, and only in local mode with non-empty data, the returned JSON is reparsed and
        /// its "user" object's "name" is replaced with the app's current user name. For example,
        /// {"user":{"name":"x"}} comes back with the local user's name in place of "x".
        /// </summary>
        public AppDataRawResult GetMapConfigRaw(int nID, Uri oUrl)
        {
            AppDataRawResult oRR = new AppDataRawResult();
            oRR.m_nID = nID;
            try
            {
                Dictionary<String, String> oArgs = HttpUtility.ParseQueryString(oUrl.Query);

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(oUrl);
                AppDataRequest oAppRequest = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_MAPCONFIG, oRequest, null);
                oAppRequest.m_oRawResult = oRR;
                oAppRequest.m_oArgs.put("MapID", oArgs["MapID"]);
                SendRequest(oAppRequest);

                if (isLocalMode() && oRR.m_szData != null && oRR.m_szData.Length > 0) {
                	JSONTokener oTokens = new JSONTokener(oRR.m_szData);
                	JSONObject object1 = (JSONObject) oTokens.NextValue();
                	JSONObject jsonObject= object1.GetJSONObject("user");
                	jsonObject.Put("name", App.get().getUserName());
                	// The rewritten text replaces m_szData, so the caller sees the patched
                	// configuration.
                	oRR.m_szData = object1.ToString(); 
                }
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetMapConfig", e);
            }
            return oRR;
        }
        /// <summary>
        /// Does not send anything over the network. The body is parsed and written through the data
        /// dictionary writer under the query's "MapID". The returned oRR carries only its ID,
        /// whether the write succeeded or failed.
        /// </summary>
        public AppDataRawResult UpdateMapConfigRaw(int nID, String szWorkspaceID, Uri oUrl, String szData, ProjectData oProject)
        {
            AppDataRawResult oRR = new AppDataRawResult();
            oRR.m_nID = nID;

            try
            {
                Dictionary<String, String> oArgs = HttpUtility.ParseQueryString(oUrl.Query);

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(oUrl);
                JSONTokener oTokens = new JSONTokener(szData);
                JSONObject oJson = (JSONObject)oTokens.NextValue();
                String szMapID = oArgs["MapID"];
                getDataDictionaryWriter().Update(szMapID, oJson);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpdateMapConfigRaw", e);
            }

            return oRR;
        }

        /// <summary>
        /// Answers from local storage: the user layers for the query's "MapID" are read through the
        /// user layer writer and stored in oRR as JSON text. On failure oRR has no data.
        /// </summary>
        public AppDataRawResult GetUserLayersRaw(int nID, String szWorkspaceID, Uri oUrl, String szData, ProjectData oProject)
        {
            AppDataRawResult oRR = new AppDataRawResult();
            oRR.m_nID = nID;

            try
            {
                Dictionary<String, String> oArgs = HttpUtility.ParseQueryString(oUrl.Query);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(oUrl);
                String szMapID = oArgs["MapID"];
                JSONObject jsonObject = getUserLayerWriter().GetUserLayers(szMapID);
                oRR.setData(jsonObject.ToString());
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetUserLayersRaw", e);
            }
            return oRR;
        }

        /// <summary>
        /// Creates a user layer locally from the JSON body under the query's "MapID". Success and
        /// failure return the same ID-only result, so only m_szLastError tells them apart.
        /// </summary>
        public AppDataRawResult CreateUserLayerRaw(int nID, Uri oUrl, String szData)
        {
            AppDataRawResult oRR = new AppDataRawResult();

            oRR.m_nID = nID;

            try
            {
                App.e("AppData.CreateUserLayersRaw", szData);
                Dictionary<String, String> oArgs = HttpUtility.ParseQueryString(oUrl.Query);
                JSONTokener oTokens = new JSONTokener(szData);
                JSONObject oJson = (JSONObject)oTokens.NextValue();
                String szMapID = oArgs["MapID"];
                getUserLayerWriter().CreateLayer(szMapID, oJson);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.CreateUserLayersRaw", e);
            }
            return oRR;
        }

        /// <summary>
        /// Local counterpart for updating a user layer. The body must be a JSON object, or the cast
        /// throws and the error is logged.
        /// </summary>
        public AppDataRawResult UpdateUserLayerRaw(int nID, Uri oUrl, String szData)
        {
            AppDataRawResult oRR = new AppDataRawResult();

            oRR.m_nID = nID;

            try
            {
                App.e("AppData.UpdateUserLayerRaw", szData);
                Dictionary<String, String> oArgs = HttpUtility.ParseQueryString(oUrl.Query);
                JSONTokener oTokens = new JSONTokener(szData);
                JSONObject oJson = (JSONObject)oTokens.NextValue();
                String szMapID = oArgs["MapID"];
                getUserLayerWriter().UpdateLayer(szMapID, oJson);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpdateUserLayerRaw", e);
            }
            return oRR;
        }

        /// <summary>
        /// Deletes a user layer locally, identified by the query's "MapID" and "LayerID". No body
        /// is read.
        /// </summary>
        public AppDataRawResult DeleteUserLayerRaw(int nID, Uri oUrl)
        {
            AppDataRawResult oRR = new AppDataRawResult();

            oRR.m_nID = nID;

            try
            {
                Dictionary<String, String> oArgs = HttpUtility.ParseQueryString(oUrl.Query);
                String szMapID = oArgs["MapID"];
                String szLayerID = oArgs["LayerID"];
                getUserLayerWriter().DeleteLayer(szMapID, szLayerID);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.DeleteUserLayerRaw", e);
            }
            return oRR;
        }

        /// <summary>
        /// Reads the list of search reports for a map, with the same sync or async choice and
        /// null-callback-on-failure handling as GetMapConfig.
        /// </summary>
        public JSONObject GetSearchReports(String szMapID, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject oResult = null;
            try
            {
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(GetSearchReportsUrl(szMapID)));
                // The object kind passed here is TILE_DATA_ZOOM_MAIN rather than one of the
                // AppDataRequest OBJECT_ values used elsewhere.
                AppDataRequest oAppReq = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, TILE_DATA_ZOOM_MAIN, oRequest, fnCallback);
                oAppReq.m_oArgs.put("MapID", szMapID);
                if (fnCallback != null)
                {
                    SendRequestAsync(oAppReq);
                }
                else
                {
                    oResult = SendRequest(oAppReq);
                }
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetSearchReports", e);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }

            }
            return oResult;
        }
    }
}
