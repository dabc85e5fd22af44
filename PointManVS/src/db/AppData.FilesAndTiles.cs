/*
 * Builds the HTTP requests behind form data, map files, geoid files, master-form HTML, PDF-to-JDF
 * conversion, assets, rasters and layer tiles. Each method wraps its request in an AppDataRequest
 * that carries an action, an object kind and named args, then hands it to SendRequest,
 * SendRequestAsync or the ReadMapFile overload. When a callback is given, the request goes out
 * asynchronously and the method returns null; without one, it returns the synchronous JSON result.
 * On any exception, the message is stored in m_szLastError, the error is logged, null is returned
 * and any callback is called with null. The Raw variants rebuild the service URL from an incoming
 * URL's query string and return an AppDataRawResult tagged with the caller's ID.
 */
using System.IO;
using System.Net;
using System.Xml.Serialization;
using PointManVS.json;
using PointManVS.utils;
using PointManVS.model;
using System;
using System.Collections.Generic;

namespace PointManVS.db
{
	public partial class AppData : AppDataLogin
    {
        /// <summary>
        /// Forwards a paged feature query to the form service and reports the outcome through the
        /// returned raw result rather than JSON. Layer and table are fixed to the form pre-data
        /// IDs, and the map, bbox, startIndex and count come from the incoming query string.
        /// </summary>
        public AppDataRawResult GetFormFeaturesRaw(int nID, string szWorkspaceID, Uri oUrl, long nAge)
        {
            AppDataRawResult oRaw = new AppDataRawResult();
			// The ID is set before the try block, so the caller can match the result to its
			// request even when building or sending fails.
			oRaw.m_nID = nID;
            try
            {
                // A query key that is missing makes the dictionary indexer throw, and the catch
                // below handles it, so a malformed URL yields a raw result carrying only its ID.
                Dictionary<string, string> oQuery = HttpUtility.ParseQueryString(oUrl.Query);

                // The incoming URL keeps its path and query, and only the QUATATO_API_URL prefix
                // is swapped for EFORM_SERVICE_URL. A URL that lacks the prefix is sent to its
                // original host unchanged.
                string szHost = oUrl.ToString().Replace(QUATATO_API_URL, EFORM_SERVICE_URL);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szHost));
                // A null callback keeps this request synchronous, because the raw result has to be
                // filled before the method returns it.
                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_FEATURE, oRequest, null);
				// The raw result is attached to the request and the return value of SendRequest is
				// ignored, so anything beyond m_nID reaches the caller through this object.
				oAppDataRequest.m_oRawResult = oRaw;
                oAppDataRequest.m_oArgs.put("WorkspaceID", szWorkspaceID);
                oAppDataRequest.m_oArgs.put("MapID", oQuery["MapID"]);
                oAppDataRequest.m_oArgs.put("LayerID", "data-forms-pre-data");
                oAppDataRequest.m_oArgs.put("TableID", "data-forms-pre-data");
                string szBbox = oQuery["bbox"];
                // int.Parse throws on a missing or non-numeric startIndex or count, and the catch
                // handles both.
                int nStartIndex = int.Parse(oQuery["startIndex"]);
                int nCount = int.Parse(oQuery["count"]);
                // Integer division turns the item offset into a zero-based page: startIndex 50
                // with count 20 gives page 2, the remainder is dropped, and StartIndex is still
                // sent below. A count of 0 throws DivideByZeroException, which is caught.
                oAppDataRequest.m_oArgs.put("Page", (nStartIndex / nCount).ToString());
                oAppDataRequest.m_oArgs.put("Count", nCount.ToString());
                oAppDataRequest.m_oArgs.put("StartIndex", nStartIndex.ToString());
                oAppDataRequest.m_oArgs.put("Age", nAge.ToString());
                oAppDataRequest.m_oArgs.put("TileBox", szBbox);
                SendRequest(oAppDataRequest);
            }
            catch (Exception e)
            {
                // Failures are recorded and logged but not rethrown; the returned raw result is
                // the only signal the caller gets.
                m_szLastError = e.Message;
                App.e("AppData.GetFormFeaturesRaw", e);
            }
            return oRaw;
        }

        /// <summary>
        /// Uploads a form data file for a feature as a POST. The whole file is read into memory
        /// first so ContentLength can be set before sending. With a callback the send is
        /// asynchronous and the method returns null.
        /// </summary>
        public JSONObject UpdateFormData(string szMapID, string szMasterFormID, string szFID, string szMapFileID, string oFile, string szFormPreDataID, string szFormStatus, bool bIsTransaction, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject oResult = null;
            try
            {
				// A null pre-data ID becomes an empty string, so both the URL builder and the
				// FormPreDataID arg get a non-null value.
				if (szFormPreDataID == null) {
					szFormPreDataID = "";
				}
                string szUrl = GetUpdateFormDataUrl(szMapID, szMasterFormID, szFID, szMapFileID, szFormPreDataID);

                byte[] bytes = null;
                // FileShare.ReadWrite lets the file be read even while another handle still has it
                // open for writing.
                using (FileStream fileStream = new FileStream(oFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    bytes = FileUtils.ReadFully(fileStream);
                }

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                oRequest.Method = HTTP_POST;
                // The body type depends on the backend: JSON when isAWS() is true, XML otherwise.
                oRequest.ContentType = isAWS() ? MIME_JSON : MIME_XML;
                // The length comes from the bytes read, but the body is not written here; the
                // bytes travel on the request in m_aPostData.
                oRequest.ContentLength = bytes.Length;
                AddAuthorization(oRequest);
                AddCompression(oRequest);

                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_FORM_DATA, oRequest, fnCallback);
                oAppDataRequest.m_oArgs.put("MapID", szMapID);
                oAppDataRequest.m_oArgs.put("MapFileID", szMapFileID);
                oAppDataRequest.m_oArgs.put("MasterFormID", szMasterFormID);
                oAppDataRequest.m_oArgs.put("FID", szFID);
                oAppDataRequest.m_oArgs.put("FormPreDataID", szFormPreDataID);
                oAppDataRequest.m_oArgs.put("FormStatus", szFormStatus);
                // m_oData keeps the file path alongside the bytes in m_aPostData, so the request
                // carries both the source file and its contents.
                oAppDataRequest.m_oData = oFile;
                oAppDataRequest.m_bTransaction = bIsTransaction;
                oAppDataRequest.m_aPostData = bytes;
				// Choosing async only when a callback exists means a synchronous caller always
				// gets SendRequest's result as the return value.
				if (fnCallback != null) {
					SendRequestAsync(oAppDataRequest);
				} else {
	                oResult = SendRequest(oAppDataRequest);
				}

            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpdateFormData", e);
                // The callback is called with null on failure so an async caller is not left
                // waiting for a completion that will never come.
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return oResult;
        }

        /// <summary>
        /// Deletes one feature's form data. The URL is built from map, master form and feature IDs
        /// only, while FormPreDataID goes into the args as given, including null.
        /// </summary>
        public JSONObject DeleteFormData(string szMapID, string szMasterFormID, string szFID, string szFormPreDataID, bool bIsTransaction, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject oResult = null;
            try
            {
                string szUrl = GetDeleteFormDataUrl(szMapID, szMasterFormID, szFID);

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                // The DELETE verb is set only on AWS; on other backends the request keeps
                // HttpWebRequest's default method, GET.
                if (isAWS())
                {
                    oRequest.Method = HTTP_DELETE;
                }

                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_FORM_DATA, oRequest, fnCallback);
                oAppDataRequest.m_oArgs.put("MapID", szMapID);
                oAppDataRequest.m_oArgs.put("MasterFormID", szMasterFormID);
                oAppDataRequest.m_oArgs.put("FID", szFID);
                oAppDataRequest.m_oArgs.put("FormPreDataID", szFormPreDataID);
                oAppDataRequest.m_bTransaction = bIsTransaction;
				if (fnCallback != null) {
					SendRequestAsync(oAppDataRequest);
				} else {
	                oResult = SendRequest(oAppDataRequest);
				}

            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.DeleteFormData", e);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return oResult;
        }

        /// <summary>
        /// Raw counterpart of DeleteFormData: the IDs come from the incoming URL's query string,
        /// the send is always synchronous, and the outcome is reported through the returned raw
        /// result.
        /// </summary>
        public AppDataRawResult DeleteFormDataRaw(int nID, string szWorkspaceID, Uri oUrl)
        {
            AppDataRawResult oRaw = new AppDataRawResult();
			oRaw.m_nID = nID;
            try
            {
                Dictionary<string, string> oQuery = HttpUtility.ParseQueryString(oUrl.Query);

                // MapID, MasterFormID and FID must all be present in the query; a missing key
                // throws before any request is created.
                string szUrl = GetDeleteFormDataUrl(oQuery["MapID"], oQuery["MasterFormID"], oQuery["FID"]);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                if (isAWS())
                {
                    oRequest.Method = HTTP_DELETE;
                }
                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_FORM_DATA, oRequest, null);
				oAppDataRequest.m_oRawResult = oRaw;
                oAppDataRequest.m_oArgs.put("MapID", oQuery["MapID"]);
                oAppDataRequest.m_oArgs.put("MasterFormID", oQuery["MasterFormID"]);
                oAppDataRequest.m_oArgs.put("FID", oQuery["FID"]);
                SendRequest(oAppDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.DeleteFormDataRaw", e);
            }
            return oRaw;
        } 

        /// <summary>
        /// Lists help files for a map, either synchronously or through the callback. No verb is
        /// set, so HttpWebRequest's default GET applies.
        /// </summary>
        public JSONObject GetHelpFiles(string szMapID, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject oResult = null;
            try
            {
                string szUrl = GetHelpFilesUrl(szMapID);

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_HELPFILE, oRequest, fnCallback);
                oAppDataRequest.m_oArgs.put("MapID", szMapID);
				if (fnCallback != null) {
					SendRequestAsync(oAppDataRequest);
				} else {
	                oResult = SendRequest(oAppDataRequest);
				}
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetHelpFiles", e);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return oResult;
        }

        /// <summary>
        /// Uploads a new map file as a POST body of the given MIME type under a caller-chosen new
        /// ID. In services mode, a file larger than MAX_AWS_PAYLOAD also gets a companion bucket
        /// request attached, aimed at the table and map of the source.
        /// </summary>
        public JSONObject NewMapFile(GeoSource oSource, string szNewID, string szFileName, string oFile, string szMimeType, bool bIsTransaction, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject oResult = null;
            try
            {
                // The URL uses the source's table and map IDs, so oSource must be non-null; a null
                // source throws here and is caught below.
                string szUrl = GetNewMapFileUrl(szNewID, szFileName, oSource.m_szTableID, oSource.m_szMapID);

                byte[] bytes = null;
                using (FileStream fileStream = new FileStream(oFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    bytes = FileUtils.ReadFully(fileStream);
                }

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                oRequest.Method = HTTP_POST;
                oRequest.ContentType = szMimeType;
                oRequest.ContentLength = bytes.Length;
                AddAuthorization(oRequest);
                AddCompression(oRequest);

                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_CREATE, AppDataRequest.OBJECT_MAPFILE, oRequest, fnCallback);
                oAppDataRequest.m_oArgs.put("NewID", szNewID);
                oAppDataRequest.m_oArgs.put("FileName", szFileName);
				oAppDataRequest.m_oArgs.put("MimeType", szMimeType);
                oAppDataRequest.m_oData = oFile;
                oAppDataRequest.m_bTransaction = bIsTransaction;
                oAppDataRequest.m_aPostData = bytes;
                // AddSource runs after the args are filled, so whatever it adds for the source is
                // added to the NewID, FileName and MimeType args already on the request.
                AddSource(oSource, oAppDataRequest);
                // The test is strictly greater-than: a payload exactly MAX_AWS_PAYLOAD bytes long
                // gets no bucket request, and nothing is attached when m_bServices is false,
                // whatever the size.
                if (m_bServices && MAX_AWS_PAYLOAD < bytes.Length)
                {
                    // store file in bucket
                    string szBucketUrl = GetBucketMapFileUrl(oSource.m_szTableID, oSource.m_szMapID);
                    HttpWebRequest oBucketRequest = (HttpWebRequest)WebRequest.Create(new Uri(szBucketUrl));
                    AddCompression(oBucketRequest);
                    // The bucket request shares the callback, the transaction flag and the source
                    // of the main request, and has compression but no body of its own here.
                    AppDataRequest oAppDataBuketRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_MAPFILE, oBucketRequest, fnCallback);
                    oAppDataBuketRequest.m_bTransaction = bIsTransaction;
                    AddSource(oSource, oAppDataBuketRequest);
                    // The bucket request is not sent here; it only rides on the main request
                    // through m_oBucketRequest.
                    oAppDataRequest.m_oBucketRequest = oAppDataBuketRequest;
                }
				if (fnCallback != null) {
					SendRequestAsync(oAppDataRequest);
				} else {
	                oResult = SendRequest(oAppDataRequest);
				}
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.NewMapFile", e);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return oResult;
        }

        /// <summary>
        /// Asks the server to rotate an existing map file by the given degrees. The POST carries no
        /// body or ContentLength, and the local file path is kept in m_oData.
        /// </summary>
        public JSONObject RotateMapFile(GeoSource oSource, string oFile, string szMapFileID, string szDegrees, bool bIsTransaction, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject oResult = null;
            try
            {
                string szUrl = GetRotateMapFileUrl(szMapFileID, szDegrees, oSource.m_szMapID);

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                oRequest.Method = HTTP_POST;
                AddAuthorization(oRequest);
                AddCompression(oRequest);

                // ACTION_UPDATE_ROTATE separates this from a plain content update, which also
                // targets OBJECT_MAPFILE.
                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE_ROTATE, AppDataRequest.OBJECT_MAPFILE, oRequest, fnCallback);
                oAppDataRequest.m_oArgs.put("MapFileID", szMapFileID);
				oAppDataRequest.m_oArgs.put("Degrees", szDegrees);
                oAppDataRequest.m_oData = oFile;
                oAppDataRequest.m_bTransaction = bIsTransaction;
                AddSource(oSource, oAppDataRequest);
				if (fnCallback != null) {
					SendRequestAsync(oAppDataRequest);
				} else {
	                oResult = SendRequest(oAppDataRequest);
				}
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.RotateMapFile", e);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return oResult;
        }

        /// <summary>
        /// Replaces the contents of an existing map file. It follows the same read, POST and
        /// optional bucket steps as NewMapFile, but the URL is keyed by the map file ID and the
        /// source's map ID.
        /// </summary>
        public JSONObject UpdateMapFile(GeoSource oSource, string szMapFileID, string szFileName, string oFile, string szMimeType, bool bIsTransaction, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject oResult = null;
            try
            {
                string szUrl = GetUpdateMapFileUrl(szMapFileID, szFileName, oSource.m_szMapID);

                byte[] bytes = null;
                using (FileStream fileStream = new FileStream(oFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    bytes = FileUtils.ReadFully(fileStream);
                }

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                oRequest.Method = HTTP_POST;
				oRequest.ContentType = szMimeType;
                oRequest.ContentLength = bytes.Length;
                AddAuthorization(oRequest);
                AddCompression(oRequest);

                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_MAPFILE, oRequest, fnCallback);
                oAppDataRequest.m_oArgs.put("MapFileID", szMapFileID);
				oAppDataRequest.m_oArgs.put("FileName", szFileName);
				oAppDataRequest.m_oArgs.put("MimeType", szMimeType);
                oAppDataRequest.m_oData = oFile;
                oAppDataRequest.m_bTransaction = bIsTransaction;
                oAppDataRequest.m_aPostData = bytes;
                AddSource(oSource, oAppDataRequest);
                // Same threshold as NewMapFile, and the bucket URL again uses the source's table
                // and map IDs rather than the map file ID.
                if (m_bServices && MAX_AWS_PAYLOAD < bytes.Length)
                {
                    // store file in bucket
                    string szBucketUrl = GetBucketMapFileUrl(oSource.m_szTableID, oSource.m_szMapID);
                    HttpWebRequest oBucketRequest = (HttpWebRequest)WebRequest.Create(new Uri(szBucketUrl));
                    AddCompression(oBucketRequest);
                    AppDataRequest oAppDataBuketRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_MAPFILE, oBucketRequest, fnCallback);
                    oAppDataBuketRequest.m_bTransaction = bIsTransaction;
                    AddSource(oSource, oAppDataBuketRequest);
                    oAppDataRequest.m_oBucketRequest = oAppDataBuketRequest;
                }
				if (fnCallback != null) {
					SendRequestAsync(oAppDataRequest);
				} else {
	                oResult = SendRequest(oAppDataRequest);
				}
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpdateMapFile", e);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return oResult;
        }

        /// <summary>
        /// Deletes a map file through a POST with an empty body, either synchronously or through
        /// the callback.
        /// </summary>
        public JSONObject DeleteMapFile(GeoSource oSource, string szMapFileID, bool bIsTransaction, AppDataCore.AppDataListener_onComplete fnCallback)
        {
            JSONObject oResult = null;
            try
            {
                string szUrl = GetDeleteMapFileUrl(szMapFileID, oSource.m_szMapID);

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                oRequest.Method = HTTP_POST;
                // An explicit zero ContentLength marks the POST as having no body, since nothing
                // is written to the request stream here.
                oRequest.ContentLength = 0;

                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_MAPFILE, oRequest, fnCallback);
                oAppDataRequest.m_oArgs.put("MapFileID", szMapFileID);
                oAppDataRequest.m_bTransaction = bIsTransaction;
                AddSource(oSource, oAppDataRequest);
				if (fnCallback != null) {
					SendRequestAsync(oAppDataRequest);
				} else {
	                oResult = SendRequest(oAppDataRequest);
				}
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.DeleteMapFile", e);
                if (fnCallback != null)
                {
                    fnCallback(null);
                }
            }
            return oResult;
        }

        /// <summary>
        /// Raw counterpart of DeleteMapFile: the map ID comes from the incoming query string and
        /// the file ID from the parameter, and the outcome goes back through the raw result.
        /// </summary>
        public AppDataRawResult DeleteMapFileRaw(int nID, string szWorkspaceID, Uri oUrl, string szMapFileID)
        {
            AppDataRawResult oRaw = new AppDataRawResult();
			oRaw.m_nID = nID;
            try
            {
                Dictionary<string, string> oQuery = HttpUtility.ParseQueryString(oUrl.Query);

                // Only MapID is read from the query, and a missing key throws before any request
                // is built.
                string szUrl = GetDeleteMapFileUrl(szMapFileID, oQuery["MapID"]);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                oRequest.Method = HTTP_POST;
                oRequest.ContentLength = 0;
                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_MAPFILE, oRequest, null);
				oAppDataRequest.m_oRawResult = oRaw;
                oAppDataRequest.m_oArgs.put("MapFileID", szMapFileID);
                oAppDataRequest.m_oArgs.put("WorkspaceID", szWorkspaceID);
                oAppDataRequest.m_oArgs.put("MapID", oQuery["MapID"]);
                SendRequest(oAppDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.DeleteMapFileRaw", e);
            }
            return oRaw;
        } 

        /// <summary>
        /// Downloads a map file to the local path oFile through the ReadMapFile overload; no
        /// HttpWebRequest is created, because the URL travels in the args. A non-null szFID marks
        /// the file as a form attachment.
        /// </summary>
        public JSONObject ReadMapFile(GeoSource oSource, string szUrl, string szFID, string oFile, bool bDeleteFileOnCache) 
        {
            JSONObject oResult = null;
            try
            {
                // When an ID can be pulled from the URL, the URL is rebuilt from that ID and the
                // source's map ID; otherwise the given URL is used as is.
                string szMapFileID = GetMapFileID(szUrl);
                if (szMapFileID != null)
                {
                    szUrl = GetMapFileUrlFromID(szMapFileID, oSource.m_szMapID);
                }
                bool bIsFormFile = (szFID != null);
                if (bIsFormFile)
                {
                    // The FID is appended with "&", which assumes the URL already has a query
                    // string, e.g. "...?ID=5" becomes "...?ID=5&FID=9".
                    szUrl += "&FID=" + szFID;
                }

                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_MAPFILE, null, null);
                oAppDataRequest.m_oArgs.put("URL", szUrl);
                oAppDataRequest.m_oArgs.put("DeleteFileOnCache", bDeleteFileOnCache ? "true" : "false");
                oAppDataRequest.m_oData = oFile;
                AddSource(oSource, oAppDataRequest);
                if (bIsFormFile)
                {
                    // Form files get cache mode 2 here; other files keep the request's default
                    // cache mode.
                    oAppDataRequest.m_nUseCache = 2;
                }
                // The third argument is the opposite of bDeleteFileOnCache, so the file is kept
                // only when it is not marked for deletion once cached.
                oResult = ReadMapFile(oAppDataRequest, bIsFormFile, !bDeleteFileOnCache);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.ReadMapFile", e);
            }
            return oResult;
        }

        /// <summary>
        /// Fetches a geoid file into oFile. In local mode, an ID found in the URL is resolved to a
        /// local map-file URL without the map ID; otherwise it is resolved against the source's
        /// map.
        /// </summary>
        public JSONObject ReadGeoidFile(GeoSource oSource, string szUrl, string oFile, bool bIsLocalMode)
        {
            JSONObject oResult = null;
            try
            {
                string szMapFileID = GetMapFileID(szUrl);
                if (szMapFileID != null)
                {
                    if (bIsLocalMode)
                    {
                        szUrl = GetLocalMapFileUrlFromID(szMapFileID);
                    }
                    else
                    {
                        szUrl = GetMapFileUrlFromID(szMapFileID, oSource.m_szMapID);
                    }
                }
                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_MAPFILE, null, null);
                oAppDataRequest.m_oArgs.put("URL", szUrl);
				// Geoid files are never deleted once cached, and both layer and table are tagged
				// "Geoid" whatever the source says.
				oAppDataRequest.m_oArgs.put("DeleteFileOnCache", "false");
                oAppDataRequest.m_oArgs.put("LayerID", "Geoid");
                oAppDataRequest.m_oArgs.put("TableID", "Geoid");
				oAppDataRequest.m_oData = oFile;
				// m_nSaveCache is set to 1 and the request is flagged as a local-mode server
				// request.
				oAppDataRequest.m_nSaveCache = 1;
                oAppDataRequest.m_bLocalModeServerRequest = true;
				AddSource(oSource, oAppDataRequest);
                // The arguments mark this as a non-form file and pass true, matching the fixed
                // "false" DeleteFileOnCache above.
                oResult = ReadMapFile(oAppDataRequest, false, true);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.ReadGeoidFile", e);
            }
            return oResult;
        }

        /// <summary>
        /// Downloads the HTML file of a master form into szFile. In local mode, one master form ID
        /// has a packaged fallback that is used when the download returns null.
        /// </summary>
        public JSONObject ReadMasterFormHtmlFile(GeoSource oSource, string szMasterFormID, string szFileID, string szFile, bool bDeleteFileOnCache) 
        {
            JSONObject oResult = null;
            try
            {
                string szUrl = GetMasterFormHtmlUrl(oSource.m_szMapID, szMasterFormID, szFileID);

                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_MASTERFORM_HTML_FILE, null, null);
                oAppDataRequest.m_oArgs.put("URL", szUrl);
                oAppDataRequest.m_oArgs.put("MasterFormID", szMasterFormID);
                oAppDataRequest.m_oArgs.put("FileID", szFileID);
                oAppDataRequest.m_oArgs.put("DeleteFileOnCache", bDeleteFileOnCache ? "true" : "false");
                oAppDataRequest.m_oData = szFile;
                AddSource(oSource, oAppDataRequest);
                oResult = ReadMapFile(oAppDataRequest, false, !bDeleteFileOnCache);
                // The fallback applies only when all three hold: local mode, no result, and a
                // master form ID that compares equal to the fixed ID here. The first two
                // conditions are checked first and short-circuit the comparison.
                if (isLocalMode() && oResult == null && szMasterFormID.CompareTo("9d96aa3b-72cc-41f4-8700-21f7865767d7") == 0) {
                    FileUtils.CopyResourceFile("upgrade_local_form.html", szFile);
					// An empty JSONObject replaces null, so callers treat the copied resource file
					// as a successful read.
					oResult = new JSONObject();
                }
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.ReadMasterFormHtmlFile", e);
            }
            return oResult;
        }

        /// <summary>
        /// Raw variant that fetches master-form HTML for an incoming URL. MapID, MasterFormID and
        /// FileID come from its query string, and the local path is recorded only if the read
        /// succeeds.
        /// </summary>
        public AppDataRawResult ReadMasterFormHtmlFileRaw(int nID, Uri oUrl, string szFile)
        {
            AppDataRawResult oRaw = new AppDataRawResult();
			oRaw.m_nID = nID;
            try
            {
                Dictionary<string, string> oQuery = HttpUtility.ParseQueryString(oUrl.Query);

                // The rebuilt service URL is used only for the HttpWebRequest; the URL arg below
                // is still the incoming URL.
                string szUrl = GetMasterFormHtmlUrl(oQuery["MapID"], oQuery["MasterFormID"], oQuery["FileID"]);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_MASTERFORM_HTML_FILE, oRequest, null);
				oAppDataRequest.m_oRawResult = oRaw;
                oAppDataRequest.m_oArgs.put("URL", oUrl.ToString());
                oAppDataRequest.m_oArgs.put("MasterFormID", oQuery["MasterFormID"]);
                oAppDataRequest.m_oArgs.put("FileID", oQuery["FileID"]);
                oAppDataRequest.m_oArgs.put("DeleteFileOnCache", "false");
                oAppDataRequest.m_oData = szFile;
                oAppDataRequest.m_oArgs.put("MapID", oQuery["MapID"]);
                // As in GetFormFeaturesRaw, layer and table are fixed to the form pre-data IDs.
                oAppDataRequest.m_oArgs.put("LayerID", "data-forms-pre-data");
                oAppDataRequest.m_oArgs.put("TableID", "data-forms-pre-data");
                // m_szFile stays unset when ReadMapFile returns null, so the caller can tell a
                // failed read by its absence.
                if (ReadMapFile(oAppDataRequest, false, true) != null)
                {
                    oRaw.m_szFile = szFile;
                }
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.ReadMasterFormHtmlFileRaw", e);
            }
            return oRaw;
        }

        /// <summary>
        /// Downloads the JDF version of a master form's PDF into oFile through ReadMapFile, without
        /// a prebuilt HTTP request, keyed by the source's map, the master form and the file ID.
        /// </summary>
        public JSONObject ReadPdfToJdfFormFile(GeoSource oSource, string szMasterFormID, string szFileID, string oFile, bool bDeleteFileOnCache) 
        {
            JSONObject oResult = null;
            try
            {
                string szUrl = GetPdfToJdfFormlUrl(oSource.m_szMapID, szMasterFormID, szFileID);

                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_UPGRADE_PDF_TO_JDF_FILE, null, null);
                oAppDataRequest.m_oArgs.put("URL", szUrl);
                oAppDataRequest.m_oArgs.put("MasterFormID", szMasterFormID);
                oAppDataRequest.m_oArgs.put("FileID", szFileID);
                oAppDataRequest.m_oArgs.put("DeleteFileOnCache", bDeleteFileOnCache ? "true" : "false");
                oAppDataRequest.m_oData = oFile;
                AddSource(oSource, oAppDataRequest);
                oResult = ReadMapFile(oAppDataRequest, false, !bDeleteFileOnCache);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.ReadPdfToJdfFormFile", e);
            }
            return oResult;
        }

		/// <summary>
		/// Converts a local PDF by POSTing its bytes from oInFile, with the feature metadata in the
		/// URL and args, and writes the converted result to oFile through ReadMapFile.
		/// </summary>
		public JSONObject ReadPdfToJdfFormFileLocal(GeoSource oSource, string szMasterFormID, string szFileID, string oFile, string oInFile, string szFeatureMeta, bool bDeleteFileOnCache) 
		{
			JSONObject oResult = null;
			try
			{
                string szMimeType = MIME_PDF;
                string szUrl = GetPdfToJdfFormLocalUrl(oSource.m_szMapID, szMasterFormID, szFileID, szFeatureMeta);
                byte[] bytes = null;
                // The input PDF is read in full before the request is built, so ContentLength
                // matches the bytes sent in m_aPostData.
                using (FileStream fileStream = new FileStream(oInFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    bytes = FileUtils.ReadFully(fileStream);
                }

                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                oRequest.Method = HTTP_POST;
                oRequest.ContentType = szMimeType;
                oRequest.ContentLength = bytes.Length;
                AddAuthorization(oRequest);
                AddCompression(oRequest);

                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_UPGRADE_PDF_TO_JDF_FILE, oRequest, null);
                oAppDataRequest.m_oArgs.put("URL", szUrl);
				oAppDataRequest.m_oArgs.put("MasterFormID", szMasterFormID);
				oAppDataRequest.m_oArgs.put("FileID", szFileID);
				oAppDataRequest.m_oArgs.put("DeleteFileOnCache", bDeleteFileOnCache ? "true" : "false");
				oAppDataRequest.m_oArgs.put("FeatureMeta", szFeatureMeta);
				oAppDataRequest.m_oArgs.put("MimeType", szMimeType);
				oAppDataRequest.m_oData = oFile;
                oAppDataRequest.m_aPostData = bytes;
                AddSource(oSource, oAppDataRequest);
                // m_bLocalModeServerRequest is set, as in ReadGeoidFile, and cache mode is set to
                // 0.
                oAppDataRequest.m_bLocalModeServerRequest = true;
                // m_nUseCache is set to 0 after AddSource, so any cache mode applied while adding
                // the source is replaced here.
                oAppDataRequest.m_nUseCache = 0;
                oResult = ReadMapFile(oAppDataRequest, false, !bDeleteFileOnCache);
			}
			catch (Exception e)
			{
				m_szLastError = e.Message;
				App.e("AppData.ReadPdfToJdfFormFileLocal", e);
			}
			return oResult;
		}

		/// <summary>
		/// Fetches one asset by ID synchronously, and returns null on any failure.
		/// </summary>
		public JSONObject GetAsset(string szAssetID)
        { 
            JSONObject oResult = null;
            try
            {
                string szUrl = GetAssetUrl(szAssetID);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_ASSET, oRequest, null);
                oAppDataRequest.m_oArgs.put("AssetID", szAssetID);
                oResult = SendRequest(oAppDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetAsset", e);
            }
            return oResult;
        }

        /// <summary>
        /// Lists the rasters in a raster collection synchronously.
        /// </summary>
        protected JSONObject GetRasters( string szRasterCollectionID) 
        {
            JSONObject oResult = null;
            try
            {
                string szUrl = GetRastersUrl(szRasterCollectionID);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_RASTER, oRequest, null);
                oAppDataRequest.m_oArgs.put("RasterCollectionID", szRasterCollectionID);
                oResult = SendRequest(oAppDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetRasters", e);
            }
            return oResult;
        }

        /// <summary>
        /// Fetches rasters by a single raster ID. It uses the same list action and object kind as
        /// GetRasters, with only the arg key differing.
        /// </summary>
        protected JSONObject GetRaster(string szRasterID) 
        {
            JSONObject oResult = null;
            try
            {
                string szUrl = GetRasterUrl(szRasterID);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_RASTER, oRequest, null);
                oAppDataRequest.m_oArgs.put("RasterID", szRasterID);
                oResult = SendRequest(oAppDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetRaster", e);
            }
            return oResult;
        }

        /// <summary>
        /// Reads the tile list for a layer. The URL uses only the layer ID, while the map ID
        /// travels as an arg.
        /// </summary>
        public JSONObject GetLayerTiles(string szMapID, string szLayerID) 
        {
            JSONObject oResult = null;
            try
            {
                string szUrl = GetLayerTilesUrl(szLayerID);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ_LIST, AppDataRequest.OBJECT_LAYER_TILE, oRequest, null);
                oAppDataRequest.m_oArgs.put("MapID", szMapID);
                oAppDataRequest.m_oArgs.put("LayerID", szLayerID);
                oResult = SendRequest(oAppDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetLayerTiles", e);
            }
            return oResult;
        }

        public string ReadLayerTile(GeoSource oSource, int x, int y, int z) 
        {
            try
            {
                // The tile ID is built from the x, y and z tile coordinates and goes into the
                // TileID arg below.
                string szTileID = LayerMapTile.buildTileID(x, y, z);
                
				string szUrl = GetLayerTileUrl(oSource, x, y, z);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                AppDataRequest oAppDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_LAYER_TILE, oRequest, null);
                oAppDataRequest.m_oArgs.put("MapID", oSource.m_szMapID);
                oAppDataRequest.m_oArgs.put("LayerID", oSource.m_szLayerID);
                oAppDataRequest.m_oArgs.put("TileID", szTileID);
				oAppDataRequest.m_nUseCache = oSource.m_nUseCache;
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.ReadLayerTile", e);
            }
            // clearRequest runs after the try/catch, so it is reached on both the normal path and
            // the failure path.
            clearRequest();
            return null;
        }
    }
}
