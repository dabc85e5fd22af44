/*
 * Builds HTTP requests for search reports, search queries, report records, notifications and
 * master forms, wraps each one in an AppDataRequest, and hands it to SendRequest or
 * SendRequestAsync from the shared base. Most operations come in two forms. A typed method takes
 * explicit IDs and returns a JSONObject, or passes it to a callback when one is given. A Raw
 * method reads the same IDs from a Uri query string and returns an AppDataRawResult tagged with
 * the caller's nID. Each method that builds a request catches its own exceptions, stores the
 * message in the shared m_szLastError field and logs through App.e, so callers see a null or raw
 * result instead of a thrown exception.
 */
using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace PointManVS.db
{
    public partial class AppData : AppDataLogin
    {
        /// <summary>
        /// Raw entry point for listing search reports: reads MapID from oUrl's query, builds the
        /// list URL from it and runs the request synchronously. The returned AppDataRawResult is
        /// the same object attached as m_oRawResult, so whatever SendRequest records there reaches
        /// the caller, and its m_nID echoes nID so the caller can match the reply to its request.
        /// </summary>
        public AppDataRawResult GetSearchReportsRaw(int nID, string szWorkspaceID, Uri oUrl)
        {
            AppDataRawResult oResult = new AppDataRawResult();
            oResult.m_nID = nID;
            try
            {
                // The parsed query is a Dictionary, so indexing a missing MapID throws
                // KeyNotFoundException. The catch below turns that into m_szLastError and returns
                // the result object with only m_nID set by this method.
                string szMapID = HttpUtility.ParseQueryString(oUrl.Query)["MapID"];
               HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(GetSearchReportsUrl(szMapID)));
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, TILE_DATA_ZOOM_MAIN, request, null);
                oRequest.m_oRawResult = oResult;

                oRequest.m_oArgs.put("MapID", szMapID);

                SendRequest(oRequest);
            }
            catch (Exception ex)
            {
                // Failures are not rethrown: the message stays in m_szLastError for later
                // inspection and oResult is returned as far as it got.
                m_szLastError = ex.Message;
                App.e("AppData.GetSearchReportsRaw", ex);
            }
            return oResult;
        }

        /// <summary>
        /// Fetches one search report definition by report and map ID. With a callback the request
        /// goes out asynchronously and this returns null at once, with the report arriving through
        /// fnCallback. Without a callback it blocks and returns the parsed JSON.
        /// bLocalModeServerRequest is copied onto the request unchanged.
        /// </summary>
        public JSONObject GetSearchReport(string szReportID, string szMapID, bool bLocalModeServerRequest, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject jsonResult = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(GetSearchReportUrl(szReportID, szMapID)));
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_READ, TILE_DATA_ZOOM_MAIN, request, fnCallback);

                oRequest.m_oArgs.put("MapID", szMapID);
                oRequest.m_oArgs.put("ReportID", szReportID);
                // Report reads set m_nUseCache to 2 and force synchronous cache handling.
                // GetSearchReportRaw applies the same two settings, so both paths treat a report
                // alike with respect to the cache.
                oRequest.m_nUseCache = 2;
                oRequest.m_bLocalModeServerRequest = bLocalModeServerRequest;

                oRequest.m_bForceSynchronousCache = true;

                if (fnCallback != null)
                {
                    SendRequestAsync(oRequest);
                }
                else
                {
                    jsonResult = SendRequest(oRequest);
                }
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.GetSearchReport", ex);
                // Nothing else here would notify an asynchronous caller when building or queueing
                // the request throws, so fnCallback is called with null, which stands for failure.
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return jsonResult;
        }

        /// <summary>
        /// Raw counterpart of GetSearchReport: takes id and MapID from the query string and
        /// performs a synchronous read into the returned AppDataRawResult.
        /// </summary>
        public AppDataRawResult GetSearchReportRaw(int nID, string szWorkspaceID, Uri oUrl)
        {
            AppDataRawResult oResult = new AppDataRawResult();
            oResult.m_nID = nID;
            try
            {
                Dictionary<string, string> query = HttpUtility.ParseQueryString(oUrl.Query);
                // The query key is id here, while the request args store it as ReportID. The
                // required keys id and MapID throw KeyNotFoundException when absent, which the
                // catch below handles.
                string szReportID = query["id"];
                string szMapID = query["MapID"];
                // Only the presence of LocalMode counts, not its value, so both ?LocalMode=1 and
                // ?LocalMode=0 make this true. Optional keys are tested with ContainsKey because
                // indexing an absent key would throw.
                bool bLocalMode = query.ContainsKey("LocalMode");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(GetSearchReportUrl(szReportID, szMapID)));
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_READ, TILE_DATA_ZOOM_MAIN, request, null);
                oRequest.m_oRawResult = oResult;

                oRequest.m_oArgs.put("MapID", szMapID);
                oRequest.m_oArgs.put("ReportID", szReportID);
                oRequest.m_nUseCache = 2;
                oRequest.m_bLocalModeServerRequest = bLocalMode;

                oRequest.m_bForceSynchronousCache = true;

                SendRequest(oRequest);
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.GetSearchReportRaw", ex);
            }
            return oResult;
        }

        /// <summary>
        /// Server search with neither the local-mode flag nor forced cache; it forwards to the full
        /// overload with both set to false.
        /// </summary>
        public JSONObject GetSearch(string szReportID, string szMapID, string szQueryJson, string szPickListID, LayerMapTile oTile, int nStartIndex, int nCount, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            return GetSearch(szReportID, szMapID, szQueryJson, szPickListID, oTile, nStartIndex, nCount, false, false, fnCallback);
        }

        /// <summary>
        /// Same search, but with bLocalModeServerRequest and bForceCache both true, which makes the
        /// full overload set m_nUseCache to 0.
        /// </summary>
        public JSONObject GetSearchLocal(string szReportID, string szMapID, string szQueryJson, string szPickListID, LayerMapTile oTile, int nStartIndex, int nCount, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            return GetSearch(szReportID, szMapID, szQueryJson, szPickListID, oTile, nStartIndex, nCount, true, true, fnCallback);
        }

        /// <summary>
        /// Runs a search query for a report on a map, optionally limited to a tile's bounding box
        /// and paged by nStartIndex and nCount. GetSearchUrl turns the bounding box string and the
        /// other parameters into a URL. The request is sent synchronously or asynchronously
        /// depending on fnCallback, and the parameters are also copied into m_oArgs as strings.
        /// </summary>
        public JSONObject GetSearch(string szReportID, string szMapID, string szQueryJson, string szPickListID, LayerMapTile oTile, int nStartIndex, int nCount, bool bLocalModeServerRequest, bool bForceCache, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject jsonResult = null;
            try
            {
                String bbox = null;
                // With no tile, bbox stays null and that null is passed to GetSearchUrl as is.
                if (oTile != null)
                {
                    // The two tile corners may come in either order, so Min and Max put the
                    // smaller latitude and longitude first. For corners (51.5, -0.2) and (51.4,
                    // -0.1) the string becomes 51.4,-0.2,51.5,-0.1, in the order lat1, lon1, lat2,
                    // lon2.
                    double lat1 = Math.Min(oTile.m_oBBox1.getLat(), oTile.m_oBBox2.getLat());
                    double lon1 = Math.Min(oTile.m_oBBox1.getLon(), oTile.m_oBBox2.getLon());
                    double lat2 = Math.Max(oTile.m_oBBox1.getLat(), oTile.m_oBBox2.getLat());
                    double lon2 = Math.Max(oTile.m_oBBox1.getLon(), oTile.m_oBBox2.getLon());
                    // InvariantCulture keeps a dot as the decimal separator. Under a culture that
                    // writes 51.4 as 51,4, the commas would no longer separate the four numbers.
                    bbox = lat1.ToString(CultureInfo.InvariantCulture) + "," + lon1.ToString(CultureInfo.InvariantCulture) + "," + lat2.ToString(CultureInfo.InvariantCulture) + "," + lon2.ToString(CultureInfo.InvariantCulture);
                }

                String szUrl = GetSearchUrl(szReportID, szMapID, szQueryJson, szPickListID, nStartIndex, nCount, bbox);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                // Writes the full search URL to the log through App.e under the debug tag before
                // the request is sent.
                App.e("debug", szUrl);
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_SEARCH, request, fnCallback);

                oRequest.m_oArgs.put("MapID", szMapID);
                oRequest.m_oArgs.put("ReportID", szReportID);
                oRequest.m_oArgs.put("QueryJson", szQueryJson);
                oRequest.m_oArgs.put("PickListID", szPickListID);
                // Numbers go into m_oArgs as strings by concatenation with an empty string, so a
                // start index of 20 is stored as "20".
                oRequest.m_oArgs.put("StartIndex", nStartIndex + "");
                oRequest.m_oArgs.put("Count", nCount + "");
                oRequest.m_bLocalModeServerRequest = bLocalModeServerRequest;
                // When bForceCache is false, m_nUseCache keeps whatever value the AppDataRequest
                // constructor gave it.
                if (bForceCache)
                {
                    oRequest.m_nUseCache = 0;
                }
                if (fnCallback != null)
                {
                    SendRequestAsync(oRequest);
                }
                else
                {
                    jsonResult = SendRequest(oRequest);
                }
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.GetSearch", ex);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return jsonResult;
        }

        /// <summary>
        /// Raw search driven by a query string with MapID, id, Query, StartIndex and Count, plus
        /// optional LocalMode, PickListID and bbox. A report ID equal to one of the four AWS_SEARCH
        /// constants is sent as a JSON POST to the URL from GetAwsSearchUrl, with the query JSON as
        /// the body. Any other ID becomes a plain request to GetSearchUrl. Either way the request
        /// runs synchronously and its outcome lands in the returned AppDataRawResult.
        /// </summary>
        public AppDataRawResult GetSearchRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oResult = new AppDataRawResult();
            oResult.m_nID = nID;
            try
            {
                Dictionary<string, string> query = HttpUtility.ParseQueryString(oUrl.Query);
                string szMapID = query["MapID"];
                string szReportID = query["id"];
                string szJsonQuery = query["Query"];
                string szStartIndex = query["StartIndex"];
                string szCount = query["Count"];
                // Int32.Parse throws FormatException for text such as "abc" and
                // ArgumentNullException for null. Like a missing required key, this ends in the
                // catch with no request sent.
                int nStartIndex = Int32.Parse(szStartIndex);
                int nCount = Int32.Parse(szCount);
                bool bLocalMode = query.ContainsKey("LocalMode");

                // bbox arrives already formatted, so unlike GetSearch no corner ordering or
                // culture formatting is applied. It goes to the URL builder exactly as received.
                String szPickListID = query.ContainsKey("PickListID") ? query["PickListID"] : null;
                String szBBox = query.ContainsKey("bbox") ? query["bbox"] : null;

                string szUrl = "";
                byte[] aPostData = null;
                HttpWebRequest request = null;

                // String == compares contents in C#, so any report ID whose text equals one of
                // these four constants takes the POST branch. The same four-way test is repeated
                // further down, and the two tests must stay in step.
                if (szReportID == AWS_SEARCH_REPORT_ID || szReportID == AWS_SEARCH_PICK_REPORT_ID || szReportID == AWS_SEARCH_SUB_REPORT_ID || szReportID == AWS_SEARCH_FIELD_PICK_REPORT_ID)
                {
                    szUrl = GetAwsSearchUrl(szReportID, szMapID, szJsonQuery, szPickListID, nStartIndex, nCount, szBBox);
                    // The body is the query JSON encoded as UTF-8, while szJsonQuery also goes to
                    // GetAwsSearchUrl. A missing Query key has already thrown before this point.
                    aPostData = Encoding.UTF8.GetBytes(szJsonQuery);

                    App.e("aws debug", szUrl);
                    App.e("aws debug", szJsonQuery);

                    request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                    request.Method = HTTP_POST;
                    request.ContentType = MIME_JSON;
                    // ContentLength is the byte count, not the character count, so a query
                    // containing é counts two bytes for that character. Using szJsonQuery.Length
                    // would misstate the body size.
                    request.ContentLength = aPostData.Length;

                    AddAuthorization(request);
                    AddCompression(request);
                }
                else
                {
                    // Other report IDs build the URL from the same parameters with GetSearchUrl
                    // and send no body, so the HttpWebRequest stays at its default GET method.
                    szUrl = GetSearchUrl(szReportID, szMapID, szJsonQuery, szPickListID, nStartIndex, nCount, szBBox);
                    request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                    App.e("debug", szUrl);
                }

                // The AppDataRequest is built after the branch so that both branches feed the same
                // request variable. The callback is null because Raw calls run synchronously.
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_SEARCH, request, null);
                oRequest.m_oRawResult = oResult;

                oRequest.m_oArgs.put("MapID", szMapID);
                oRequest.m_oArgs.put("ReportID", szReportID);
                oRequest.m_oArgs.put("QueryJson", szJsonQuery);
                oRequest.m_oArgs.put("PickListID", szPickListID);
                oRequest.m_oArgs.put("StartIndex", nStartIndex + "");
                oRequest.m_oArgs.put("Count", nCount + "");
                oRequest.m_bLocalModeServerRequest = bLocalMode;

                // Only the AWS branch carries a body: the query text goes into m_oData and the
                // encoded bytes into m_aPostData, and the cache fields are set to m_nSaveCache 1
                // and m_nUseCache 2. For other report IDs these fields keep their constructor
                // values.
                if (szReportID == AWS_SEARCH_REPORT_ID || szReportID == AWS_SEARCH_PICK_REPORT_ID || szReportID == AWS_SEARCH_SUB_REPORT_ID || szReportID == AWS_SEARCH_FIELD_PICK_REPORT_ID)
                {
                    oRequest.m_oData = szJsonQuery;
                    oRequest.m_aPostData = aPostData;
                    oRequest.m_nSaveCache = 1;
                    oRequest.m_nUseCache = 2;
                }

                SendRequest(oRequest);
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.GetSearchRaw", ex);
            }
            return oResult;
        }

        #region NewSearchReportRecord
        /// <summary>
        /// Creates a record in a search report by POSTing the row's JSON text to the new-record
        /// URL. The body comes from oRow.ToString() encoded as UTF-8, so a null oRow throws inside
        /// the try and is reported like any other failure. bIsTransaction is stored on the request
        /// as m_bTransaction. With a callback the send is asynchronous and null is returned.
        /// </summary>
        public JSONObject NewSearchReportRecord(string szReportID, string szMapID, JSONObject oRow, bool bIsTransaction, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject jsonResult = null;
            try
            {
                string szUrl = GetSearchReportNewRecordUrl(szReportID, szMapID);
                byte[] aPostData = Encoding.UTF8.GetBytes(oRow.ToString());

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                request.Method = HTTP_POST;
                request.ContentType = MIME_JSON;
                // ContentLength has to equal the UTF-8 byte length of aPostData, which is why the
                // body is encoded before the request is configured.
                request.ContentLength = aPostData.Length;

                AddAuthorization(request);
                AddCompression(request);
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_CREATE, AppDataRequest.OBJECT_SEARCHREPORT_RECORD, request, fnCallback);
                oRequest.m_oArgs.put("MapID", szMapID);
                oRequest.m_oArgs.put("ReportID", szReportID);
                // The request keeps the row as a JSONObject in m_oData and its encoded bytes in
                // m_aPostData, both taken from the same oRow.
                oRequest.m_oData = oRow;
                oRequest.m_bTransaction = bIsTransaction;
                oRequest.m_aPostData = aPostData;
                if (fnCallback != null)
                {
                    SendRequestAsync(oRequest);
                }
                else
                {
                    jsonResult = SendRequest(oRequest);
                }
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.NewSearchReportRecord", ex);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return jsonResult;
        }

        /// <summary>
        /// Raw create: parses szData as a JSON object and posts it to the new-record URL built from
        /// the query's id and MapID, always as a non-transaction request.
        /// </summary>
        public AppDataRawResult NewSearchReportRecordRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oResult = new AppDataRawResult();
            oResult.m_nID = nID;
            try
            {
                Dictionary<string, string> query = HttpUtility.ParseQueryString(oUrl.Query);
                // Parsing happens before any request is built. Malformed text, or a top-level
                // value that is not a JSONObject and fails the cast, stops the call with
                // m_szLastError set and no request created.
                JSONTokener oTokener = new JSONTokener(szData);
                JSONObject oJson = (JSONObject)oTokener.NextValue();
                string szMapID = query["MapID"];
                string szReportID = query["id"];
                string szUrl = GetSearchReportNewRecordUrl(szReportID, szMapID);
                // The body is the caller's original szData text, not a reserialisation of oJson,
                // so field order and formatting reach the server exactly as received.
                byte[] aPostData = Encoding.UTF8.GetBytes(szData);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                request.Method = HTTP_POST;
                request.ContentType = MIME_JSON;
                request.ContentLength = aPostData.Length;

                AddAuthorization(request);
                AddCompression(request);
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_CREATE, AppDataRequest.OBJECT_SEARCHREPORT_RECORD, request, null);
                oRequest.m_oRawResult = oResult;
                oRequest.m_oArgs.put("MapID", szMapID);
                oRequest.m_oArgs.put("ReportID", szReportID);
                oRequest.m_oData = oJson;
                oRequest.m_bTransaction = false;
                oRequest.m_aPostData = aPostData;

                SendRequest(oRequest);
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.NewSearchReportRecordRaw", ex);
            }
            return oResult;
        }
        #endregion

        #region UpdateSearchReportRecord
        /// <summary>
        /// Updates one search report record by POSTing oRow's JSON to the update-record URL. Apart
        /// from the URL and ACTION_UPDATE it is built the same way as NewSearchReportRecord,
        /// including the null return when a callback is given.
        /// </summary>
        public JSONObject UpdateSearchReportRecord(string szReportID, string szMapID, JSONObject oRow, bool bIsTransaction, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject jsonResult = null;
            try
            {
                string szUrl = GetSearchReportUpdateRecordUrl(szReportID, szMapID);
                byte[] aPostData = Encoding.UTF8.GetBytes(oRow.ToString());

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                request.Method = HTTP_POST;
                request.ContentType = MIME_JSON;
                request.ContentLength = aPostData.Length;

                AddAuthorization(request);
                AddCompression(request);
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_SEARCHREPORT_RECORD, request, fnCallback);
                oRequest.m_oArgs.put("MapID", szMapID);
                oRequest.m_oArgs.put("ReportID", szReportID);
                oRequest.m_oData = oRow;
                oRequest.m_bTransaction = bIsTransaction;
                oRequest.m_aPostData = aPostData;
                if (fnCallback != null)
                {
                    SendRequestAsync(oRequest);
                }
                else
                {
                    jsonResult = SendRequest(oRequest);
                }
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.UpdateSearchReportRecord", ex);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return jsonResult;
        }

        /// <summary>
        /// Raw update: reads id and MapID from the query, parses szData into a JSONObject for
        /// m_oData, and posts the unchanged szData bytes with m_bTransaction false.
        /// </summary>
        public AppDataRawResult UpdateSearchReportRecordRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oResult = new AppDataRawResult();
            oResult.m_nID = nID;
            try
            {
                Dictionary<string, string> query = HttpUtility.ParseQueryString(oUrl.Query);
                JSONTokener oTokener = new JSONTokener(szData);
                // The cast requires the body's top-level value to be a JSON object. An array or a
                // plain value makes the cast throw, which is logged and leaves oResult with only
                // its ID set here.
                JSONObject oJson = (JSONObject)oTokener.NextValue();
                string szMapID = query["MapID"];
                string szReportID = query["id"];
                string szUrl = GetSearchReportUpdateRecordUrl(szReportID, szMapID);
                byte[] aPostData = Encoding.UTF8.GetBytes(szData);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                request.Method = HTTP_POST;
                request.ContentType = MIME_JSON;
                request.ContentLength = aPostData.Length;

                AddAuthorization(request);
                AddCompression(request);
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_SEARCHREPORT_RECORD, request, null);
                oRequest.m_oRawResult = oResult;
                oRequest.m_oArgs.put("MapID", szMapID);
                oRequest.m_oArgs.put("ReportID", szReportID);
                oRequest.m_oData = oJson;
                oRequest.m_bTransaction = false;
                oRequest.m_aPostData = aPostData;

                SendRequest(oRequest);
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.UpdateSearchReportRecordRaw", ex);
            }
            return oResult;
        }
        #endregion

        #region UpdateSearchReportRecords
        /// <summary>
        /// Bulk update: oUpdateData is serialised and posted whole to the update-records URL under
        /// ACTION_UPDATE_LIST, and this method does not inspect its structure. It follows the usual
        /// split between callback and return value.
        /// </summary>
        public JSONObject UpdateSearchReportRecords(string szReportID, string szMapID, JSONObject oUpdateData, bool bIsTransaction, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject jsonResult = null;
            try
            {
                string szUrl = GetSearchReportUpdateRecordsUrl(szReportID, szMapID);
                byte[] aPostData = Encoding.UTF8.GetBytes(oUpdateData.ToString());

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                request.Method = HTTP_POST;
                request.ContentType = MIME_JSON;
                request.ContentLength = aPostData.Length;

                AddAuthorization(request);
                AddCompression(request);
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE_LIST, AppDataRequest.OBJECT_SEARCHREPORT_RECORD, request, fnCallback);
                oRequest.m_oArgs.put("MapID", szMapID);
                oRequest.m_oArgs.put("ReportID", szReportID);
                oRequest.m_oData = oUpdateData;
                oRequest.m_bTransaction = bIsTransaction;
                oRequest.m_aPostData = aPostData;
                if (fnCallback != null)
                {
                    SendRequestAsync(oRequest);
                }
                else
                {
                    jsonResult = SendRequest(oRequest);
                }
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.UpdateSearchReportRecords", ex);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return jsonResult;
        }
        #endregion

        #region DeleteSearchReportRecord
        /// <summary>
        /// Deletes a search report record by POSTing the row's JSON to the delete-record URL, so
        /// the row travels in the body rather than the URL. The rest follows NewSearchReportRecord.
        /// </summary>
        public JSONObject DeleteSearchReportRecord(string szReportID, string szMapID, JSONObject oRow, bool bIsTransaction, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject jsonResult = null;
            try
            {
                string szUrl = GetSearchReportDeleteRecordUrl(szReportID, szMapID);
                byte[] aPostData = Encoding.UTF8.GetBytes(oRow.ToString());

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                request.Method = HTTP_POST;
                request.ContentType = MIME_JSON;
                request.ContentLength = aPostData.Length;

                AddAuthorization(request);
                AddCompression(request);
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_SEARCHREPORT_RECORD, request, fnCallback);
                oRequest.m_oArgs.put("MapID", szMapID);
                oRequest.m_oArgs.put("ReportID", szReportID);
                oRequest.m_oData = oRow;
                oRequest.m_bTransaction = bIsTransaction;
                oRequest.m_aPostData = aPostData;
                if (fnCallback != null)
                {
                    SendRequestAsync(oRequest);
                }
                else
                {
                    jsonResult = SendRequest(oRequest);
                }
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.DeleteSearchReportRecord", ex);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return jsonResult;
        }

        /// <summary>
        /// Raw delete: the body text is parsed into m_oData and posted unchanged, with id and MapID
        /// taken from the query string and m_bTransaction forced to false.
        /// </summary>
        public AppDataRawResult DeleteSearchReportRecordRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oResult = new AppDataRawResult();
            oResult.m_nID = nID;
            try
            {
                Dictionary<string, string> query = HttpUtility.ParseQueryString(oUrl.Query);
                JSONTokener oTokener = new JSONTokener(szData);
                JSONObject oJson = (JSONObject)oTokener.NextValue();
                string szMapID = query["MapID"];
                string szReportID = query["id"];
                string szUrl = GetSearchReportDeleteRecordUrl(szReportID, szMapID);
                byte[] aPostData = Encoding.UTF8.GetBytes(szData);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                request.Method = HTTP_POST;
                request.ContentType = MIME_JSON;
                request.ContentLength = aPostData.Length;

                AddAuthorization(request);
                AddCompression(request);
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_SEARCHREPORT_RECORD, request, null);
                oRequest.m_oRawResult = oResult;
                oRequest.m_oArgs.put("MapID", szMapID);
                oRequest.m_oArgs.put("ReportID", szReportID);
                oRequest.m_oData = oJson;
                oRequest.m_bTransaction = false;
                oRequest.m_aPostData = aPostData;

                SendRequest(oRequest);
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.DeleteSearchReportRecordRaw", ex);
            }
            return oResult;
        }
        #endregion

        #region Notifications
        /// <summary>
        /// Reads a page of notifications for a map, starting at nStartIndex and taking nCount
        /// entries, with szLastTime passed to the URL builder as well. All four values go into the
        /// URL, while m_oArgs records only MapID.
        /// </summary>
        public JSONObject GetNotifications(string szMapID, int nStartIndex, int nCount, string szLastTime, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject jsonResult = null;
            try
            {
                String szUrl = GetNotificationUrl(szMapID, nStartIndex, nCount, szLastTime);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_NOTIFICATION, request, fnCallback);

                oRequest.m_oArgs.put("MapID", szMapID);
                // Notification lists set m_nUseCache to 2, and the Raw variant sets the same
                // value, so both paths share cache behaviour.
                oRequest.m_nUseCache = 2;

                if (fnCallback != null)
                {
                    SendRequestAsync(oRequest);
                }
                else
                {
                    jsonResult = SendRequest(oRequest);
                }
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.GetNotifications", ex);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return jsonResult;
        }
        /// <summary>
        /// Raw notification read: MapID, StartIndex and Count are required in the query. LastTime
        /// is optional and passed as null when absent.
        /// </summary>
        public AppDataRawResult GetNotificationsRaw(int nID, Uri oUrl)
        {
            AppDataRawResult oResult = new AppDataRawResult();
            oResult.m_nID = nID;

            try
            {
                Dictionary<string, string> query = HttpUtility.ParseQueryString(oUrl.Query);
                String szLastTime = query.ContainsKey("LastTime") ? query["LastTime"] : null;
                // The two Int32.Parse calls run inside the argument list of the URL call, so a
                // non-numeric StartIndex or Count throws before any request exists and ends in the
                // catch.
                String szUrl = GetNotificationUrl(query["MapID"], Int32.Parse(query["StartIndex"]), Int32.Parse(query["Count"]), szLastTime);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_NOTIFICATION, request, null);
                oRequest.m_oRawResult = oResult;

                oRequest.m_oArgs.put("MapID", query["MapID"]);
                oRequest.m_nUseCache = 2;
                // m_bTransaction is set to false explicitly here, whereas the typed
                // GetNotifications leaves it at the constructor default.
                oRequest.m_bTransaction = false;

                SendRequest(oRequest);
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.GetNotificationsRaw", ex);
            }
            return oResult;
        }

        /// <summary>
        /// Marks one notification read or unread. The flag travels as the string 1 or 0, both in
        /// the URL and in the Read entry of m_oArgs.
        /// </summary>
        public JSONObject UpdateNotification(string szMapID, string szMessageID, bool bRead, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject jsonResult = null;
            try
            {
                // true becomes "1" and false becomes "0". The Raw variant forwards its Read query
                // value without any conversion, so callers of that path have to supply this text
                // themselves.
                string szRead = bRead ? "1" : "0";

                String szUrl = GetNotificationUpdateUrl(szMapID, szMessageID, szRead);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_NOTIFICATION, request, fnCallback);
                oRequest.m_oArgs.put("MapID", szMapID);
                oRequest.m_oArgs.put("MessageID", szMessageID);
                oRequest.m_oArgs.put("Read", szRead);
                if (fnCallback != null)
                {
                    SendRequestAsync(oRequest);
                }
                else
                {
                    jsonResult = SendRequest(oRequest);
                }
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.UpdateNotification", ex);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return jsonResult;
        }

        /// <summary>
        /// Raw read-state update: MapID, MessageID and Read all come from the query string and are
        /// passed through unchanged. A missing key throws and is caught.
        /// </summary>
        public AppDataRawResult UpdateNotificationRaw(int nID, Uri oUrl)
        {
            AppDataRawResult oResult = new AppDataRawResult();
            oResult.m_nID = nID;
            try
            {
                Dictionary<string, string> query = HttpUtility.ParseQueryString(oUrl.Query);
                String szUrl = GetNotificationUpdateUrl(query["MapID"], query["MessageID"], query["Read"]);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_NOTIFICATION, request, null);
                oRequest.m_oRawResult = oResult;

                oRequest.m_oArgs.put("MapID", query["MapID"]);
                oRequest.m_oArgs.put("MessageID", query["MessageID"]);
                oRequest.m_oArgs.put("Read", query["Read"]);

                SendRequest(oRequest);
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.UpdateNotification", ex);
            }
            return oResult;
        }

        /// <summary>
        /// Deletes one notification by map and message ID. Both IDs go into the URL and no body is
        /// sent.
        /// </summary>
        public JSONObject DeleteNotification(string szMapID, string szMessageID, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject jsonResult = null;
            try
            {
                String szUrl = GetNotificationDeleteUrl(szMapID, szMessageID);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_NOTIFICATION, request, fnCallback);
                oRequest.m_oArgs.put("MapID", szMapID);
                oRequest.m_oArgs.put("MessageID", szMessageID);
                if (fnCallback != null)
                {
                    SendRequestAsync(oRequest);
                }
                else
                {
                    jsonResult = SendRequest(oRequest);
                }
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.UpdateNotification", ex);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return jsonResult;
        }

        /// <summary>
        /// Raw delete: takes MapID and MessageID from the query string and runs the delete
        /// synchronously into the returned result.
        /// </summary>
        public AppDataRawResult DeleteNotificationRaw(int nID, Uri oUrl)
        {
            AppDataRawResult oResult = new AppDataRawResult();
            oResult.m_nID = nID;
            try
            {
                Dictionary<string, string> query = HttpUtility.ParseQueryString(oUrl.Query);
                String szUrl = GetNotificationDeleteUrl(query["MapID"], query["MessageID"]);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_NOTIFICATION, request, null);

                oRequest.m_oRawResult = oResult;
                oRequest.m_oArgs.put("MapID", query["MapID"]);
                oRequest.m_oArgs.put("MessageID", query["MessageID"]);
                SendRequest(oRequest);
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.UpdateNotification", ex);
            }
            return oResult;
        }
        #endregion

        #region Forms

        /// <summary>
        /// Lists the master forms of a map, either asynchronously through fnCallback or
        /// synchronously as the return value.
        /// </summary>
        public JSONObject GetForms(String szMapID, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject jsonResult = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(GetFormsUrl(szMapID)));
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_MASTERFORM, request, fnCallback);
                oRequest.m_oArgs.put("MapID", szMapID);

                if (fnCallback != null)
                {
                    SendRequestAsync(oRequest);
                }
                else
                {
                    jsonResult = SendRequest(oRequest);
                }
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.GetForms", ex);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return jsonResult;
        }

        /// <summary>
        /// Raw form list: needs only MapID in the query string, and a missing MapID throws and is
        /// caught.
        /// </summary>
        public AppDataRawResult GetFormsRaw(int nID, Uri oUrl)
        {
            AppDataRawResult oResult = new AppDataRawResult();
            oResult.m_nID = nID;
            try
            {
                Dictionary<string, string> query = HttpUtility.ParseQueryString(oUrl.Query);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(GetFormsUrl(query["MapID"])));
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_MASTERFORM, request, null);
                oRequest.m_oRawResult = oResult;

                oRequest.m_oArgs.put("MapID", query["MapID"]);

                SendRequest(oRequest);
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.GetFormsRaw", ex);
            }
            return oResult;
        }

        /// <summary>
        /// Reads one master form by ID. On the synchronous path only, a null reply in local mode
        /// for one fixed form ID is replaced by JSON read from a bundled asset, so the caller still
        /// gets that form's JSON when the request yields nothing.
        /// </summary>
        public JSONObject GetForm(string szMasterFormID, String szMapID, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject jsonResult = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(GetFormUrl(szMapID, szMasterFormID)));
                AppDataRequest oRequest = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_MASTERFORM, request, fnCallback);
                oRequest.m_oArgs.put("MapID", szMapID);
                oRequest.m_oArgs.put("MasterFormID", szMasterFormID);

                if (fnCallback != null)
                {
                    SendRequestAsync(oRequest);
                }
                else
                {
                    jsonResult = SendRequest(oRequest);
                    // Because of the && order, the ID comparison is reached only when local mode
                    // is on and the send returned null. The asynchronous branch never gets this
                    // fallback, because its reply arrives later through the callback. CompareTo
                    // returns 0 when the two strings compare as equal.
                    if (isLocalMode() && jsonResult == null && szMasterFormID.CompareTo("9d96aa3b-72cc-41f4-8700-21f7865767d7") == 0)
                    {
                        // The using block disposes the asset stream after parsing, even if
                        // ParseStream throws, and such an exception reaches the catch below.
                        using (Stream m_iFile = App.getAssetStream("webform/upgrade_local_getform.txt"))
                        {
                            jsonResult = JsonUtils.ParseStream(m_iFile);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("AppData.GetForm", ex);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return jsonResult;
        }

        #endregion
    }
}
