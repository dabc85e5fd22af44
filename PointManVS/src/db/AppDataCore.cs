/*
 * Sends app data requests and map file downloads over HTTP, with a cache and offline tracker
 * (m_oCache) sitting in front of the network. SendRequest and ReadMapFile ask the cache first
 * unless the request is a transaction. On a miss they register the live HttpWebRequest for the
 * calling thread, send it, and turn the status into a JSONObject, an empty object or null. Auth
 * failures go to OnRefreshToken, and successes are recorded back into the cache. RequestAsyncJSON
 * runs either method through an AsyncTask and delivers the result to a callback. AddAuthorization,
 * OnRefreshToken and isAWS are overridable hooks, and abortRequest cancels another thread's
 * request through the per-thread dictionary.
 */
using System;
using System.Text;
using Android.App;
using Android.Content;
using Android.Net;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Preferences;
using System.Net;
using PointManVS.json;
using PointManVS.model;
using System.Collections.Generic;
using PointManVS.utils;
using System.IO;
using PointManVS.db;
using Uri = System.Uri;

namespace PointManVS.db
{
    public class AppDataCore
    {
        public string m_szAuthToken = "";
        public string m_szPrinciple = "";
        protected JSONArray m_oMaps;
        protected string m_szMapsAcl = "";
        /// <summary>
        /// Holds the most recent failure text: a WebException message, an exception message, or the
        /// "Message" field of a failed map file response. It is never reset on success, so it can
        /// describe an earlier request.
        /// </summary>
        public string m_szLastError = "";
        /// <summary>
        /// Reset to null at the start of each network attempt, and set to the parsed error body
        /// when a response has a status other than 200, 201 or 204.
        /// </summary>
        protected object m_oLastErrors = null;
        protected object m_oConnectionMgr;
        /// <summary>
        /// Maps a managed thread id to the request that thread is currently waiting on, so
        /// abortRequest can cancel it from another thread; all access locks on the dictionary
        /// itself.
        /// </summary>
        protected Dictionary<int, HttpWebRequest> m_oHttpRequests = new Dictionary<int, HttpWebRequest>();

        /// <summary>
        /// Consulted before any non-transaction network call; it also records successful results
        /// and owns the offline state that SendRequest and ReadMapFile switch on.
        /// </summary>
        protected AppDataCacheTx m_oCache = new AppDataCacheTx();

        public delegate void AppDataListener_onComplete(JSONObject oReturn);

        public delegate void AppDataOfflineListener_onOfflineStatusChanged(bool bIsOffline);

        /// <summary>
        /// Protected, so only subclasses create instances; the cache is started here before any
        /// request can reach it.
        /// </summary>
        protected AppDataCore()
        {
            m_oCache.start();
        }

        public void setAppDataOfflineListener(AppDataOfflineListener_onOfflineStatusChanged oListener)
        {
            m_oCache.setAppDataOfflineListener(oListener);
        }

        /// <summary>
        /// Callers get an empty string rather than null when no error text has been stored.
        /// </summary>
        public string GetLastError()
        {
            if (m_szLastError == null)
            {
                return "";
            }

            return m_szLastError;
        }

        public object GetLastErrors()
        {
            return m_oLastErrors;
        }

        /// <summary>
        /// Returns true only when the ConnectivityManager exists and reports an active network that
        /// is connected; any exception is logged and yields false.
        /// </summary>
        public bool isInternetConnected()
        {
            try
            {
                ConnectivityManager connectivity = (ConnectivityManager)App.get().getContext().GetSystemService(Context.ConnectivityService);
                if (connectivity == null)
                {
                    return false;
                }

                NetworkInfo info = connectivity.ActiveNetworkInfo;
                if ((info == null) || (info.IsConnected == false))
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                App.e("AppData.isInternetConnected", ex);
            }

            return false;
        }

        /// <summary>
        /// Returns the parsed JSON on success, an empty JSONObject for 204 and for the "deleted
        /// object" cases, the result of OnRefreshToken on auth failures, and null otherwise. It
        /// calls itself for bucket uploads and for the single retry after an exception.
        /// </summary>
        protected JSONObject SendRequest(AppDataRequest oDataRequest)
        {
            JSONObject oRequestResult = null;
            try
            {
                // The counter lives on the request, so it survives the recursive retry: the first
                // call counts 1 and may retry, the retry counts 2 and may not, and any further
                // call counts 3 and returns null at once.
                oDataRequest.m_nRequestAttempts++;
                if (oDataRequest.m_nRequestAttempts > 2)
                {
                    return null;
                }

                // Transactions always go to the network. Other requests return whatever the cache
                // gave when the app is offline, when the request is local-only in local mode, or
                // on a cache hit.
                if (oDataRequest.m_bTransaction == false)
                {
                    oRequestResult = m_oCache.SendRequest(oDataRequest);
                    if ((m_oCache.isOffline() == true) || (m_oCache.isAppLocalModeLocalRequest(oDataRequest) == true) || (oRequestResult != null))
                    {
                        return oRequestResult;
                    }
                }

                App.e("AppDataX", oDataRequest.m_oRequest.RequestUri + "");
                int nStatus;
                HttpWebResponse oHttpRes = null;
                m_oLastErrors = null;

                // A bucket upload happens in two steps. First the nested request yields an upload
                // URL and a token, and the raw body is PUT to that URL. Then the request is
                // replaced by a POST to its original URI, carrying the token as a query parameter
                // and as the body.
                if (oDataRequest.m_oBucketRequest != null)
                {
                    App.e("debug", "Get Bucket");
                    // The nested request is sent through this same method, so it has its own
                    // attempt counter and its own cache lookup.
                    JSONObject oRequestResultBucket = SendRequest(oDataRequest.m_oBucketRequest);
                    if (oRequestResultBucket == null)
                    {
                        return null;
                    }

                    // A missing "URL" leaves szUrl null, so the Uri constructor throws and control
                    // goes to the outer catch.
                    string szUrl = oRequestResultBucket.OptString("URL", null);
                    string szToken = oRequestResultBucket.OptString("Token", null);
                    App.e("debug", "Bucket Token received");

                    HttpWebRequest oHttpReq = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                    oHttpReq.Method = "PUT";

                    Stream requestStreamBucket = oHttpReq.GetRequestStream();
                    requestStreamBucket.Write(oDataRequest.m_aPostData, 0, oDataRequest.m_aPostData.Length);
                    requestStreamBucket.Close();

                    oHttpReq.KeepAlive = true;
                    oHttpRes = (HttpWebResponse)oHttpReq.GetResponse();
                    // Only the status of the PUT matters, so the response is closed at once; a
                    // status outside 200–299 returns null without a retry.
                    nStatus = (int)oHttpRes.StatusCode;
                    oHttpRes.Close();
                    if (oDataRequest.m_oRawResult != null)
                    {
                        oDataRequest.m_oRawResult.m_nStatus = nStatus;
                    }

                    if ((nStatus < 200) || (nStatus > 299))
                    {
                        return null;
                    }
                    App.e("debug", "Bucket PUT OK");

                    string szRequestUrl = oDataRequest.m_oRequest.RequestUri + "&Token=" + szToken;
                    byte[] aPostData = Encoding.UTF8.GetBytes(szToken);
                    HttpWebRequest oReq = (HttpWebRequest)WebRequest.Create(new Uri(szRequestUrl));
                    oReq.Method = "POST";
                    oReq.ContentType = oDataRequest.m_oRequest.ContentType;
                    oReq.ContentLength = aPostData.Length;
                    AddAuthorization(oReq);
                    AddCompression(oReq);

                    // Swapping in the new request and clearing m_oBucketRequest means a retry from
                    // the catch below clones the POST rather than repeating the upload.
                    oDataRequest.m_oRequest = oReq;
                    oDataRequest.m_aPostData = aPostData;
                    oDataRequest.m_oBucketRequest = null;
                }

                // Applied on every attempt, so a cloned retry request also carries the
                // authorization the subclass supplies.
                AddAuthorization(oDataRequest.m_oRequest);

                if (oDataRequest.m_aPostData != null)
                {
                    Stream requestStream = oDataRequest.m_oRequest.GetRequestStream();
                    requestStream.Write(oDataRequest.m_aPostData, 0, oDataRequest.m_aPostData.Length);
                    requestStream.Close();
                }

                // Registered just before the blocking GetResponse, so abortRequest can find it
                // while this thread waits.
                setRequest(oDataRequest.m_oRequest);
                try
                {
                    oDataRequest.m_oRequest.KeepAlive = true;
                    oHttpRes = (HttpWebResponse)oDataRequest.m_oRequest.GetResponse();
                }
                catch (WebException e)
                {
                    // A ProtocolError still carries the server's response (for example a 404 or
                    // 500), which is handled by the status checks below. Other failures have no
                    // response and are rethrown to the outer catch.
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        oHttpRes = e.Response as HttpWebResponse;
                        m_szLastError = e.Message;
                    }
                    if (oHttpRes == null)
                    {
                        throw e;
                    }
                }

                nStatus = (int)oHttpRes.StatusCode;
                if (oDataRequest.m_oRawResult != null)
                {
                    oDataRequest.m_oRawResult.m_nStatus = nStatus;
                }
                // A top-level JSON array is wrapped so callers always get an object: the body
                // [1,2] becomes {"result":[1,2]}, and the raw result is overwritten with that
                // wrapped text.
                if ((nStatus == 200) || (nStatus == 201))
                {
                    using (Stream responseStream = oHttpRes.GetResponseStream())
                    {
                        string szResult = new StreamReader(responseStream).ReadToEnd();
                        if (oDataRequest.m_oRawResult != null)
                        {
                            oDataRequest.m_oRawResult.setData(szResult);
                        }

                        JSONTokener oTokenizer = new JSONTokener(szResult);
                        Object object1 = oTokenizer.NextValue();
                        if (object1 is JSONArray)
                        {
                            oRequestResult = new JSONObject();
                            oRequestResult.Put("result", object1);
                            if (oDataRequest.m_oRawResult != null)
                            {
                                oDataRequest.m_oRawResult.setData(oRequestResult.ToString());
                            }
                        }
                        else if (object1 is JSONObject)
                        {
                            oRequestResult = (JSONObject)object1;
                        }

                        // If the body parsed to neither an object nor an array, oRequestResult is
                        // still null; an AWS subclass gets an empty object instead.
                        if (isAWS() == true)
                        {
                            if (oRequestResult == null)
                            {
                                oRequestResult = new JSONObject();
                            }
                        }

                        responseStream.Close();
                    }

                    clearRequest();

                    // OptBoolean defaults to true, so a map file response with no "Error" field
                    // counts as an error. An error response returns here and is never recorded in
                    // the cache.
                    if (oDataRequest.m_nObject == AppDataRequest.OBJECT_MAPFILE)
                    {
                        if ((oRequestResult != null) && (oRequestResult.OptBoolean("Error", true) == true))
                        {
                            String szMessage = oRequestResult.OptString("Message", "");
                            m_szLastError = szMessage;
                            // A session timeout is reported as "Access denied."; the token refresh
                            // hook decides the result, and the base hook yields null.
                            if ("Access denied.".Equals(szMessage) == true)
                            {
                                App.e("AppData.SendRequest", "Session time out.");
                                App.e("AppData.SendRequest", oDataRequest.m_oRequest.RequestUri + "");
                                oRequestResult = (JSONObject)OnRefreshToken(oDataRequest);
                                return oRequestResult;
                            }
                            else if ("File not found.".Equals(szMessage) == true)
                            {
                                App.e("AppData.SendRequest", "Updating an object that was deleted (likely by another user)");
                                oRequestResult = new JSONObject();
                                return oRequestResult;
                            }
                            return null;
                        }
                    }

                    // Every 200/201 result that reaches this point is recorded, including a null
                    // one.
                    m_oCache.Record(oDataRequest, oRequestResult);
                }
                else if (nStatus == 204)
                {
                    oRequestResult = new JSONObject();
                    m_oCache.Record(oDataRequest, oRequestResult);
                    if (oDataRequest.m_oRawResult != null)
                    {
                        oDataRequest.m_oRawResult.setData("");
                    }
                }
                else
                {
                    // The error body is expected to look like
                    // {"error":{"code":..,"message":..,"reason":..}}. If the body parses to
                    // something other than an object, the cast throws, the empty catch swallows
                    // it, and the method falls through to log and return null.
                    using (Stream responseStream = oHttpRes.GetResponseStream())
                    {
                        if (responseStream != null)
                        {
                            try
                            {
                                string szResult = new StreamReader(responseStream).ReadToEnd();
                                if (oDataRequest.m_oRawResult != null)
                                {
                                    oDataRequest.m_oRawResult.setData(szResult);
                                }
                                App.e("AppData", szResult);

                                JSONTokener oTokenizer = new JSONTokener(szResult);
                                JSONObject object1 = (JSONObject)oTokenizer.NextValue();

                                JSONObject oException = JsonUtils.getChild(object1, "error");
                                int code = JsonUtils.getInt(oException, "code");
                                string message = JsonUtils.getString(oException, "message");
                                string reason = JsonUtils.getString(oException, "reason");

                                m_oLastErrors = object1;
                                // A refresh happens on HTTP 401, on an error code of 401 or 221
                                // with reason "authError", or on the message "Invalid
                                // Credentials".
                                if ((nStatus == 401) || (((code == 401) || (code == 221)) && "authError".Equals(reason) == true) || ("Invalid Credentials".Equals(message)))
                                {
                                    App.e("AppData.SendRequest", "Session time out.");
                                    App.e("AppData.SendRequest", oDataRequest.m_oRequest.RequestUri + "");
                                    responseStream.Close();
                                    clearRequest();
                                    oRequestResult = (JSONObject)OnRefreshToken(oDataRequest);
                                    return oRequestResult;
                                }

                                // Codes 400 and 220 are treated as a missing target object; an
                                // empty object is returned and nothing is cached.
                                if ((code == 400) || (code == 220))
                                {
                                    clearRequest();

                                    App.e("AppData.SendRequest", "Updating an object that was deleted (likely by another user)");
                                    oRequestResult = new JSONObject();
                                    return oRequestResult;
                                }
                            }
                            catch (Exception)
                            {
                            }
                            responseStream.Close();
                        }
                    }

                    // HTTP error statuses are not retried. oRequestResult is still null here,
                    // because a non-null cache result would already have been returned.
                    clearRequest();

                    App.e("AppData.SendRequest", oDataRequest.m_oRequest.RequestUri + "");
                    App.e("AppData.SendRequest", m_szLastError);
                    App.e("AppData.SendRequest", "Attempt: " + oDataRequest.m_nRequestAttempts);
                }
            }
            catch (Exception ex)
            {
                // The in-flight entry is cleared first so a retry starts from a clean
                // registration.
                clearRequest();

                m_szLastError = ex.Message;
                App.e("AppData", oDataRequest.m_oRequest.RequestUri + "");
                App.e("AppData.SendRequest", ex);
                App.e("AppData.SendRequest", "Attempt: " + oDataRequest.m_nRequestAttempts);

                // Losing connectivity switches the cache to offline mode, so later non-transaction
                // requests are answered from the cache.
                if (isInternetConnected() == false)
                {
                    m_oCache.GoOffline(false, null, true);
                }

                // A request whose body and response have already been used cannot be sent again,
                // so the retry uses a fresh clone. This happens only after the first attempt,
                // which means the offline check below runs only when the retry also fails.
                if (oDataRequest.m_nRequestAttempts < 2)
                {
                    oDataRequest.m_oRequest = CloneHttpWebRequest(oDataRequest.m_oRequest);
                    oRequestResult = SendRequest(oDataRequest);
                    return oRequestResult;
                }

                if (ex is WebException)
                {
                    WebException oNetEx = (WebException)ex;
                    // With retries used up, a closed or failed connection forces offline mode even
                    // when the device still reports connectivity.
                    if ((oNetEx.Status == WebExceptionStatus.ConnectionClosed) || (oNetEx.Status == WebExceptionStatus.ConnectFailure))
                    {
                        m_oCache.GoOffline(false, null, true);
                    }
                }
            }
            clearRequest();
            return oRequestResult;
        }

        /// <summary>
        /// Copies the address, method, content type, a set content length (unset is -1), the
        /// Authorization header and the decompression setting. Other headers and the body are not
        /// copied, and the caller writes m_aPostData again. On failure it logs and returns null.
        /// </summary>
        protected HttpWebRequest CloneHttpWebRequest(HttpWebRequest oRequest)
        {
            HttpWebRequest oReq = null;
            try
            {
                oReq = (HttpWebRequest)WebRequest.Create(oRequest.Address);
                oReq.Method = oRequest.Method;
                if (oRequest.ContentType != null)
                {
                    oReq.ContentType = oRequest.ContentType;
                }
                if (oRequest.ContentLength >= 0)
                {
                    oReq.ContentLength = oRequest.ContentLength;
                }
                String oRequestAuthHeader = oRequest.Headers.Get("Authorization");
                if (oRequestAuthHeader != null)
                {
                    oReq.Headers.Set("Authorization", oRequestAuthHeader);
                }
                oReq.AutomaticDecompression = oRequest.AutomaticDecompression;
            }
            catch (Exception e)
            {
                App.e("AppData.CloneHttpWebRequest", e);
            }
            return oReq;
        }

        /// <summary>
        /// The base reports false; only the empty-object fallback in SendRequest depends on it.
        /// </summary>
        public virtual bool isAWS()
        {
            return false;
        }

        /// <summary>
        /// Wraps one request for AsyncTask execution. With a nested callback, the result goes to
        /// that callback from RunInBackground and the request's own m_fnCallback is skipped.
        /// Without one, m_fnCallback receives the result in OnPostExecute.
        /// </summary>
        private class RequestAsyncJSON : AsyncTask
        {
            public JSONObject m_oReturn = null;

            protected AppDataRequest m_oDataRequest;
            protected AppDataListener_onComplete m_fnNestedCallback;
            protected AppDataCore m_oCore;

            public RequestAsyncJSON(AppDataCore oCore, AppDataRequest oDataRequest, AppDataListener_onComplete fnNestedCallback)
            {
                m_oCore = oCore;
                m_oDataRequest = oDataRequest;
                m_fnNestedCallback = fnNestedCallback;
            }

            public void start()
            {
                Execute();
            }

            protected override bool RunInBackground()
            {
                try
                {
                    // Map file reads are routed to ReadMapFile with image burning off and cache
                    // sync on, so a download is recorded with RecordEx.
                    if ((m_oDataRequest.m_nObject == AppDataRequest.OBJECT_MAPFILE) && (m_oDataRequest.m_nAction == AppDataRequest.ACTION_READ))
                    {
                        m_oReturn = m_oCore.ReadMapFile(m_oDataRequest, false, true);
                    }
                    else
                    {
                        m_oReturn = m_oCore.SendRequest(m_oDataRequest);
                    }

                    if (m_fnNestedCallback != null)
                    {
                        m_fnNestedCallback(m_oReturn);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    // A failure in the send or in the nested callback is stored as the last error,
                    // and the task reports false.
                    m_oCore.m_szLastError = e.Message;
                    App.e("AppData.RequestAsyncJSON.doInBackground", e);
                }

                return false;
            }

            protected override void OnPostExecute(bool bResult)
            {
                try
                {
                    if ((m_fnNestedCallback == null) && (m_oDataRequest.m_fnCallback != null))
                    {
                        m_oDataRequest.m_fnCallback(m_oReturn);
                    }
                }
                catch (Exception e)
                {
                    m_oCore.m_szLastError = e.Message;
                    App.e("AppData.RequestAsyncJSON.onPostExecute", e);
                }
            }
        }

        /// <summary>
        /// The result reaches the caller only through the request's m_fnCallback; failures to start
        /// are logged and not reported.
        /// </summary>
        protected void SendRequestAsync(AppDataRequest oDataRequest)
        {
            try
            {
                RequestAsyncJSON oCacheRequest = new RequestAsyncJSON(this, oDataRequest, null);
                oCacheRequest.start();
            }
            catch (Exception e)
            {
                App.e("AppData.SendRequestAsync", e);
            }
        }

        protected void SendNestedRequestAsync(AppDataRequest oDataRequest, AppDataListener_onComplete fnNestedCallback)
        {
            try
            {
                // Cloned first so that a request object that was already sent can be sent again.
                oDataRequest.m_oRequest = CloneHttpWebRequest(oDataRequest.m_oRequest);
                RequestAsyncJSON oCacheRequest = new RequestAsyncJSON(this, oDataRequest, fnNestedCallback);
                oCacheRequest.start();
            }
            catch (Exception e)
            {
                App.e("AppData.SendNestedRequestAsync", e);
            }
        }

        /// <summary>
        /// Downloads the resource at m_oArgs["URL"] into the file path held in m_oData. It returns
        /// an empty object on success, the cached result on 304, the refresh result on 401, 403 or
        /// 221, and null otherwise. bBurnImage skips the cache's request adjustment and recording,
        /// and bCacheSync chooses RecordEx over Record.
        /// </summary>
        protected JSONObject ReadMapFile(AppDataRequest oDataRequest, bool bBurnImage, bool bCacheSync)
        {
            JSONObject oRequestResult = null;
            bool bRethrowErrors = true;
            try
            {
                Stream responseStream = null;
                oDataRequest.m_nRequestAttempts++;
                if (oDataRequest.m_nRequestAttempts > 2)
                {
                    return null;
                }

                // Only the listed file object types, with a read action, a non-null target path
                // and a "URL" argument, are downloaded; anything else returns null, although the
                // attempt counter has already been bumped.
                if (((oDataRequest.m_nObject != AppDataRequest.OBJECT_MAPFILE) && (oDataRequest.m_nObject != AppDataRequest.OBJECT_MASTERFORM_FILE) &&
                            (oDataRequest.m_nObject != AppDataRequest.OBJECT_LOCALMAPZIPFILE) && (oDataRequest.m_nObject != AppDataRequest.OBJECT_APKUPDATE) &&
                            (oDataRequest.m_nObject != AppDataRequest.OBJECT_MASTERFORM_HTML_FILE) && (oDataRequest.m_nObject != AppDataRequest.OBJECT_UPGRADE_PDF_TO_JDF_FILE)) || 
                            (oDataRequest.m_nAction != AppDataRequest.ACTION_READ) || 
                            (oDataRequest.m_oData == null) || (oDataRequest.m_oArgs.containsKey("URL") == false))
                {
                    return null;
                }

                String szUrl = oDataRequest.m_oArgs.get("URL");
                string szFile = (string)oDataRequest.m_oData;
                App.e("ReadMapFile", szUrl);

                if (oDataRequest.m_bTransaction == false)
                {
                    oRequestResult = m_oCache.ReadFromCache(oDataRequest);
                    if (m_oCache.isOffline() == true || m_oCache.isAppLocalModeLocalRequest(oDataRequest) == true || oRequestResult != null)
                    {
                        return oRequestResult;
                    }
                }

                m_oLastErrors = null;
                // A request prepared by the caller is reused; otherwise one is built from the URL
                // argument.
                if (oDataRequest.m_oRequest == null)
                {
                    oDataRequest.m_oRequest = (HttpWebRequest)WebRequest.Create(new Uri(szUrl));
                }
                HttpWebResponse oHttpResp = null;
                AddAuthorization(oDataRequest.m_oRequest);
                AddCompression(oDataRequest.m_oRequest);
                if (bBurnImage == false)
                {
                    // The cache may adjust the request before it is sent; burn-image downloads
                    // skip this step.
                    m_oCache.AddCacheControl(oDataRequest);
                }
                if (oDataRequest.m_aPostData != null)
                {
                    Stream requestStream = oDataRequest.m_oRequest.GetRequestStream();
                    requestStream.Write(oDataRequest.m_aPostData, 0, oDataRequest.m_aPostData.Length);
                    requestStream.Close();
                }

                setRequest(oDataRequest.m_oRequest);
                try
                {
                    oHttpResp = (HttpWebResponse)oDataRequest.m_oRequest.GetResponse();
                }
                catch (WebException e)
                {
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        oHttpResp = e.Response as HttpWebResponse;
                        m_szLastError = e.Message;
                    }
                    if (oHttpResp == null)
                    {
                        throw e;
                    }
                }

                int nStatus = (int)oHttpResp.StatusCode;
                // The body is streamed straight into the file; FileMode.Create truncates any
                // existing file at that path.
                if (nStatus == 200)
                {
                    responseStream = oHttpResp.GetResponseStream();

                    using (var fileStream = new FileStream(szFile, FileMode.Create, FileAccess.Write))
                    {
                        responseStream.CopyTo(fileStream);
                    }
                    responseStream.Close();
                    oHttpResp.Close();

                    clearRequest();

                    oRequestResult = new JSONObject();
                    if (bBurnImage == false)
                    {
                        if (bCacheSync == true)
                        {
                            m_oCache.RecordEx(oDataRequest, oRequestResult);
                        }
                        else
                        {
                            m_oCache.Record(oDataRequest, oRequestResult);
                        }
                    }
                    return oRequestResult;
                }
                else if (nStatus == 304)
                {
                    clearRequest();

                    oDataRequest.m_nUseCache = 0; // Helps prevent download loop conditions.
                    oRequestResult = m_oCache.ReadFromCache(oDataRequest);
                    App.e("ReadMapFile", "HTTP 304 : Read from cache");
                    return oRequestResult;
                }
                else if ((nStatus == 401) || (nStatus == 403) || (nStatus == 221))
                {
                    clearRequest();

                    oRequestResult = (JSONObject)OnRefreshToken(oDataRequest);
                    return oRequestResult;
                }

                // For any other status the body is logged line by line and the method returns
                // null.
                responseStream = oHttpResp.GetResponseStream();
                StreamReader reader = new StreamReader(responseStream);
                if (responseStream != null)
                {
                    String szLine = reader.ReadLine();
                    while (szLine != null)
                    {
                        App.e("AppData", szLine);

                        szLine = reader.ReadLine();
                    }
                }
                App.e("ReadMapFile", szUrl);
                App.e("ReadMapFile", m_szLastError);
                App.e("ReadMapFile", "Attempt: " + oDataRequest.m_nRequestAttempts);
                clearRequest();
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("ReadMapFile", ex);
                App.e("ReadMapFile", "Attempt: " + oDataRequest.m_nRequestAttempts);
                clearRequest();

                // As in SendRequest, no connectivity or a closed or failed connection switches the
                // cache to offline mode.
                if (isInternetConnected() == false)
                {
                    m_oCache.GoOffline(false, null, true);
                }
                else if (ex is WebException)
                {
                    WebException oNetEx = (WebException)ex;
                    if ((oNetEx.Status == WebExceptionStatus.ConnectionClosed) || (oNetEx.Status == WebExceptionStatus.ConnectFailure))
                    {
                        m_oCache.GoOffline(false, null, true);
                    }
                }

                if ((bRethrowErrors == false) && (oDataRequest.m_nRequestAttempts < 2))
                {
                    oRequestResult = ReadMapFile(oDataRequest, bBurnImage, bCacheSync);
                    return oRequestResult;
                }
            }
            clearRequest();
            return null;
        }

        /// <summary>
        /// A no-op in the base; subclasses add their credentials to each outgoing request here.
        /// </summary>
        protected virtual void AddAuthorization(HttpWebRequest oRequest)
        {
        }

        /// <summary>
        /// The base returns null, so an auth failure makes SendRequest and ReadMapFile return null.
        /// An override must return a JSONObject or null, because callers cast the result.
        /// </summary>
        protected virtual object OnRefreshToken(AppDataRequest oRequest)
        {
            return null;
        }

        protected void AddCompression(HttpWebRequest oRequest)
        {
            if (oRequest == null)
            {
                return;
            }
            // Lets responses arrive gzip- or deflate-compressed and be decompressed transparently;
            // a null request is ignored.
            oRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        }

        /// <summary>
        /// A thread has at most one registered request; registering again overwrites the previous
        /// entry.
        /// </summary>
        protected void setRequest(HttpWebRequest oRequest)
        {
            try
            {
                lock (m_oHttpRequests)
                {
                    int nThreadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
                    m_oHttpRequests[nThreadID] = oRequest;
                }
            }
            catch (Exception ex)
            {
                App.e("AppDataCore.setRequest", ex);
            }
        }

        /// <summary>
        /// Called on several paths for the same request. Dictionary.Remove on a missing key just
        /// returns false, so repeated calls do no harm.
        /// </summary>
        protected void clearRequest()
        {
            try
            {
                lock (m_oHttpRequests)
                {
                    int nThreadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
                    m_oHttpRequests.Remove(nThreadID);
                }
            }
            catch (Exception ex)
            {
                App.e("AppDataCore.clearRequest", ex);
            }
        }

        protected void clearRequest(int nThreadID)
        {
            try
            {
                lock (m_oHttpRequests)
                {
                    m_oHttpRequests.Remove(nThreadID);
                }
            }
            catch (Exception ex)
            {
                App.e("AppDataCore.clearRequest", ex);
            }
        }

        /// <summary>
        /// The indexer throws for an id with no registered request; that exception is caught and
        /// logged. After Abort, the waiting thread's GetResponse throws a WebException, which
        /// SendRequest's outer catch handles like any other failure.
        /// </summary>
        public void abortRequest(int nThreadID)
        {
            try
            {
                lock (m_oHttpRequests)
                {
                    HttpWebRequest oHttpReq = m_oHttpRequests[nThreadID];
                    if (oHttpReq != null)
                    {
                        oHttpReq.Abort();
                        m_oHttpRequests.Remove(nThreadID);
                    }
                }
            }
            catch (Exception ex)
            {
                App.e("AppDataCore.abortRequest", ex);
            }
        }
    }
}
