/*
 * Sends create, update, reorder and delete requests for dictionaries, systems, components,
 * attributes and attribute pick lists, and reads maps, layers and tables, all through SendRequest.
 * Each *Raw writer takes the caller's id, a URI and either JSON text or a UUID, and builds an
 * HttpWebRequest from a matching Get...Url helper with authorization and compression added. It
 * then wraps that request in an AppDataRequest carrying the action, the object kind, a UUID under
 * a named argument, the parsed JSON, the UTF-8 body and cache settings. The AppDataRawResult made
 * at the start is both attached to that request and returned, so what SendRequest stores in it is
 * what the caller sees. Every method catches its exceptions, and all but the deletes copy the
 * message to m_szLastError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;
using static PointManVS.utils.JsonUtils;

namespace PointManVS.db
{
    public partial class AppData : AppDataLogin
    {
        public AppDataRawResult NewDictionaryRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            // nID is set before the try so that even a failed call returns a result carrying the
            // caller's id, with nothing else filled in.
            oRawResult.m_nID = nID;
            try
            {
                // ContentLength below uses this byte count, not szData.Length. The two differ for
                // non-ASCII text: {"n":"é"} is 9 characters but 10 UTF-8 bytes.
                Byte[] postBytes = Encoding.UTF8.GetBytes(szData);
                App.e("AppData.NewDictionaryRaw", szData);
                // Uri.Segments throws InvalidOperationException for a relative URI. The catch then
                // records the message and no request is sent.
                string[] asegs = oUrl.Segments;
                string szCopyDictUUID = asegs[asegs.Length - 1];
                JSONTokener oTokener = new JSONTokener(szData);
                // The cast throws InvalidCastException when the text parses to an array or a plain
                // value rather than an object. That lands in the catch, so nothing is sent and the
                // returned result holds only m_nID.
                JSONObject oData = (JSONObject)oTokener.NextValue();
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetNewDictionaryUrl(szCopyDictUUID)));
                request.Method = HTTP_POST;
                request.ContentType = MIME_JSON;
                request.ContentLength = postBytes.Length;
                // Authorization and compression are applied after the method and body headers are
                // set and before the request is handed to SendRequest.
                AddAuthorization(request);
                AddCompression(request);

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_CREATE, AppDataRequest.OBJECT_DICTIONARY, request, null);
                // The request holds the same result object that is returned below, so anything
                // SendRequest writes into it reaches the caller.
                oDataRequest.m_oRawResult = oRawResult;
                // The copied dictionary's UUID is kept as an argument, alongside its use in the
                // URL.
                oDataRequest.m_oArgs.put("CopyDictUUID", szCopyDictUUID);
                oDataRequest.m_oData = oData;
                oDataRequest.m_bTransaction = false;
                // Both the parsed object (m_oData) and the exact encoded bytes travel with the
                // request, and the bytes match the ContentLength set above.
                oDataRequest.m_aPostData = postBytes;
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                // The return value is not used here; the outcome reaches the caller only through
                // oRawResult.
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                // The caller still gets oRawResult back rather than an exception, so a failure
                // shows up only as an unfilled result plus this message.
                m_szLastError = e.Message;
                App.e("AppData.NewDictionaryRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Updates a dictionary with a PUT of szData. The dictionary UUID is read from the
        /// payload's "id" field and stored as the DictUUID argument, while GetUpdateDictionaryUrl
        /// is called without any UUID.
        /// </summary>
        public AppDataRawResult UpdateDictionaryRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                Byte[] postBytes = Encoding.UTF8.GetBytes(szData);
                App.e("AppData.UpdateDictionaryRaw", szData);
                JSONTokener oTokener = new JSONTokener(szData);
                // A payload that is not a JSON object fails this cast, and the catch returns the
                // bare result.
                JSONObject oData = (JSONObject)oTokener.NextValue();
                string szDictUUID = getString(oData, "id");
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetUpdateDictionaryUrl()));
                request.Method = HTTP_PUT;
                request.ContentType = MIME_JSON;
                request.ContentLength = postBytes.Length;
                AddAuthorization(request);
                AddCompression(request);

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_DICTIONARY, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                // DictUUID is also the key UpdateSystemOrderRaw uses for its parent dictionary.
                oDataRequest.m_oArgs.put("DictUUID", szDictUUID);
                oDataRequest.m_oData = oData;
                oDataRequest.m_bTransaction = false;
                oDataRequest.m_aPostData = postBytes;
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpdateDictionaryRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Creates a system by POSTing szData. Unlike NewDictionaryRaw, the UUID comes from the
        /// payload's "id", and GetNewSystemUrl is called without arguments.
        /// </summary>
        public AppDataRawResult NewSystemRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                Byte[] postBytes = Encoding.UTF8.GetBytes(szData);
                App.e("AppData.NewSystemRaw", szData);
                JSONTokener oTokener = new JSONTokener(szData);
                JSONObject oData = (JSONObject)oTokener.NextValue();
                string szSystemUUID = getString(oData, "id");
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetNewSystemUrl()));
                request.Method = HTTP_POST;
                request.ContentType = MIME_JSON;
                request.ContentLength = postBytes.Length;
                AddAuthorization(request);
                AddCompression(request);

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_CREATE, AppDataRequest.OBJECT_SYSTEM, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                // SystemUUID is the same key used by UpdateSystemRaw, DeleteSystemRaw and
                // UpdateComponentOrderRaw, so every system-related request carries that UUID under
                // one name.
                oDataRequest.m_oArgs.put("SystemUUID", szSystemUUID);
                oDataRequest.m_oData = oData;
                oDataRequest.m_bTransaction = false;
                oDataRequest.m_aPostData = postBytes;
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.NewSystemRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Updates a system. The UUID from the payload's "id" is used twice, to build the PUT URL
        /// and as the SystemUUID argument, so the URL and the argument always name the same system.
        /// </summary>
        public AppDataRawResult UpdateSystemRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                Byte[] postBytes = Encoding.UTF8.GetBytes(szData);
                App.e("AppData.UpdateSystemRaw", szData);
                JSONTokener oTokener = new JSONTokener(szData);
                JSONObject oData = (JSONObject)oTokener.NextValue();
                string szSystemUUID = getString(oData, "id");
                // The URL depends on the parsed id, so parsing must succeed before the request can
                // be created.
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetUpdateSystemUrl(szSystemUUID)));
                request.Method = HTTP_PUT;
                request.ContentType = MIME_JSON;
                request.ContentLength = postBytes.Length;
                AddAuthorization(request);
                AddCompression(request);

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_SYSTEM, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                oDataRequest.m_oArgs.put("SystemUUID", szSystemUUID);
                oDataRequest.m_oData = oData;
                oDataRequest.m_bTransaction = false;
                oDataRequest.m_aPostData = postBytes;
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpdateDictionaryRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Sends a new order of systems as a JSON array with PUT. The owning dictionary's UUID is
        /// the last segment of oUrl: for .../order/d-7 it is "d-7". It goes into the URL and is
        /// stored as DictUUID.
        /// </summary>
        public AppDataRawResult UpdateSystemOrderRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                Byte[] postBytes = Encoding.UTF8.GetBytes(szData);
                App.e("AppData.UpdateSystemOrderRaw", szData);
                string[] asegs = oUrl.Segments;
                string szDictUUID = asegs[asegs.Length - 1];
                JSONTokener oTokener = new JSONTokener(szData);
                // The payload is cast to JSONArray here, unlike the single-object writers, so a
                // JSON object payload makes this cast throw and the catch returns the bare result.
                JSONArray oData = (JSONArray)oTokener.NextValue();
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetUpdateSystemOrderUrl(szDictUUID)));
                request.Method = HTTP_PUT;
                request.ContentType = MIME_JSON;
                request.ContentLength = postBytes.Length;
                AddAuthorization(request);
                AddCompression(request);

                // The object kind OBJECT_SYSTEM_ORDER, not OBJECT_SYSTEM, is what distinguishes
                // this request from UpdateSystemRaw, which uses the same ACTION_UPDATE.
                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_SYSTEM_ORDER, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                oDataRequest.m_oArgs.put("DictUUID", szDictUUID);
                oDataRequest.m_oData = oData;
                oDataRequest.m_bTransaction = false;
                oDataRequest.m_aPostData = postBytes;
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpdateSystemOrderRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Deletes the system named by the szSystemUUID argument itself. No JSON is parsed, and no
        /// body, ContentType or ContentLength is set.
        /// </summary>
        public AppDataRawResult DeleteSystemRaw(int nID, Uri oUrl, string szSystemUUID)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                var strSystemUrl = GetDeleteSystemUrl(szSystemUUID);
                App.e("AppData.DeleteSystemRaw", strSystemUrl);
                var request = (HttpWebRequest)WebRequest.Create(new Uri(strSystemUrl));
                request.Method = HTTP_DELETE;
                AddAuthorization(request);
                AddCompression(request);

                // Deletes set only the argument and cache fields; m_oData, m_aPostData and
                // m_bTransaction are not assigned.
                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_SYSTEM, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                oDataRequest.m_oArgs.put("SystemUUID", szSystemUUID);
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                // This catch leaves m_szLastError unchanged, so after a failed delete it may still
                // hold a message from an earlier call.
                App.e("AppData.DeleteSystemRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Creates a component. Its "id" becomes the ComponentUUID argument, the same key the
        /// component update and delete use and under which UpdateAttributeOrderRaw stores its
        /// parent component.
        /// </summary>
        public AppDataRawResult NewComponentRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                Byte[] postBytes = Encoding.UTF8.GetBytes(szData);
                App.e("AppData.NewComponentRaw", szData);
                JSONTokener oTokener = new JSONTokener(szData);
                JSONObject oData = (JSONObject)oTokener.NextValue();
                string szComponentUUID = getString(oData, "id");
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetNewComponentUrl()));
                request.Method = HTTP_POST;
                request.ContentType = MIME_JSON;
                request.ContentLength = postBytes.Length;
                AddAuthorization(request);
                AddCompression(request);

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_CREATE, AppDataRequest.OBJECT_COMPONENT, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                oDataRequest.m_oArgs.put("ComponentUUID", szComponentUUID);
                oDataRequest.m_oData = oData;
                oDataRequest.m_bTransaction = false;
                oDataRequest.m_aPostData = postBytes;
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.NewComponentRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Updates a component by PUT to a URL built from the payload's "id", which is also kept as
        /// ComponentUUID.
        /// </summary>
        public AppDataRawResult UpdateComponentRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                Byte[] postBytes = Encoding.UTF8.GetBytes(szData);
                App.e("AppData.UpdateComponentRaw", szData);
                JSONTokener oTokener = new JSONTokener(szData);
                JSONObject oData = (JSONObject)oTokener.NextValue();
                string szComponentUUID = getString(oData, "id");
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetUpdateComponentUrl(szComponentUUID)));
                request.Method = HTTP_PUT;
                request.ContentType = MIME_JSON;
                request.ContentLength = postBytes.Length;
                AddAuthorization(request);
                AddCompression(request);

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_COMPONENT, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                oDataRequest.m_oArgs.put("ComponentUUID", szComponentUUID);
                oDataRequest.m_oData = oData;
                oDataRequest.m_bTransaction = false;
                oDataRequest.m_aPostData = postBytes;
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpdateComponentRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Reorders a system's components by PUTting a JSON array to a URL built from the system
        /// UUID. That UUID is the last segment of oUrl and is stored as SystemUUID.
        /// </summary>
        public AppDataRawResult UpdateComponentOrderRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                // Here the segments are read before the body is encoded, so a relative oUrl fails
                // before any parsing.
                string[] asegs = oUrl.Segments;
                string szSystemUUID = asegs[asegs.Length - 1];
                Byte[] postBytes = Encoding.UTF8.GetBytes(szData);
                App.e("AppData.UpdateComponentOrderRaw", szData);
                JSONTokener oTokener = new JSONTokener(szData);
                JSONArray oData = (JSONArray)oTokener.NextValue();
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetUpdateComponentOrderUrl(szSystemUUID)));
                request.Method = HTTP_PUT;
                request.ContentType = MIME_JSON;
                request.ContentLength = postBytes.Length;
                AddAuthorization(request);
                AddCompression(request);

                // The object kind OBJECT_COMPONENT_ORDER separates this request from a component
                // update with the same action.
                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_COMPONENT_ORDER, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                oDataRequest.m_oArgs.put("SystemUUID", szSystemUUID);
                oDataRequest.m_oData = oData;
                oDataRequest.m_bTransaction = false;
                oDataRequest.m_aPostData = postBytes;
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpdateComponentOrderRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Deletes the component named by szComponentUUID with a bodiless DELETE. As with the other
        /// deletes, a failure does not touch m_szLastError.
        /// </summary>
        public AppDataRawResult DeleteComponentRaw(int nID, Uri oUrl, string szComponentUUID)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                var strComponentUrl = GetDeleteComponentUrl(szComponentUUID);
                App.e("AppData.DeleteComponentRaw", strComponentUrl);
                var request = (HttpWebRequest)WebRequest.Create(new Uri(strComponentUrl));
                request.Method = HTTP_DELETE;
                AddAuthorization(request);
                AddCompression(request);

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_COMPONENT, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                oDataRequest.m_oArgs.put("ComponentUUID", szComponentUUID);
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                App.e("AppData.DeleteComponentRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Creates an attribute from the payload, whose "id" is stored as AttributeUUID.
        /// </summary>
        public AppDataRawResult NewAttributeRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                Byte[] postBytes = Encoding.UTF8.GetBytes(szData);
                App.e("AppData.NewAttributeRaw", szData);
                JSONTokener oTokener = new JSONTokener(szData);
                JSONObject oData = (JSONObject)oTokener.NextValue();
                string szAttributeUUID = getString(oData, "id");
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetNewAttributeUrl()));
                request.Method = HTTP_POST;
                request.ContentType = MIME_JSON;
                request.ContentLength = postBytes.Length;
                AddAuthorization(request);
                AddCompression(request);

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_CREATE, AppDataRequest.OBJECT_ATTRIBUTE, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                oDataRequest.m_oArgs.put("AttributeUUID", szAttributeUUID);
                oDataRequest.m_oData = oData;
                oDataRequest.m_bTransaction = false;
                oDataRequest.m_aPostData = postBytes;
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.NewAttributeRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Updates an attribute. The payload's "id" both picks the PUT URL and is stored as
        /// AttributeUUID.
        /// </summary>
        public AppDataRawResult UpdateAttributeRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                Byte[] postBytes = Encoding.UTF8.GetBytes(szData);
                App.e("AppData.UpdateAttributeRaw", szData);
                JSONTokener oTokener = new JSONTokener(szData);
                JSONObject oData = (JSONObject)oTokener.NextValue();
                string szAttributeUUID = getString(oData, "id");
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetUpdateAttributeUrl(szAttributeUUID)));
                request.Method = HTTP_PUT;
                request.ContentType = MIME_JSON;
                request.ContentLength = postBytes.Length;
                AddAuthorization(request);
                AddCompression(request);

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_ATTRIBUTE, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                oDataRequest.m_oArgs.put("AttributeUUID", szAttributeUUID);
                oDataRequest.m_oData = oData;
                oDataRequest.m_bTransaction = false;
                oDataRequest.m_aPostData = postBytes;
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpdateAttributeRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Reorders a component's attributes. The component UUID is the last segment of oUrl
        /// (.../c-3 gives "c-3") and the body must be a JSON array.
        /// </summary>
        public AppDataRawResult UpdateAttributeOrderRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                string[] asegs = oUrl.Segments;
                string szComponentUUID = asegs[asegs.Length - 1];
                Byte[] postBytes = Encoding.UTF8.GetBytes(szData);
                App.e("AppData.UpdateAttributeOrderRaw", szData);
                JSONTokener oTokener = new JSONTokener(szData);
                JSONArray oData = (JSONArray)oTokener.NextValue();
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetUpdateAttributeOrderUrl(szComponentUUID)));
                request.Method = HTTP_PUT;
                request.ContentType = MIME_JSON;
                request.ContentLength = postBytes.Length;
                AddAuthorization(request);
                AddCompression(request);

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_ATTRIBUTE_ORDER, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                oDataRequest.m_oArgs.put("ComponentUUID", szComponentUUID);
                oDataRequest.m_oData = oData;
                oDataRequest.m_bTransaction = false;
                oDataRequest.m_aPostData = postBytes;
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpdateAttributeOrderRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Deletes the attribute named by szAttributeUUID. Only the URL is built from it, and no
        /// payload is sent.
        /// </summary>
        public AppDataRawResult DeleteAttributeRaw(int nID, Uri oUrl, string szAttributeUUID)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                var strAttributeUrl = GetDeleteAttributeUrl(szAttributeUUID);
                App.e("AppData.DeleteAttributeRaw", strAttributeUrl);
                var request = (HttpWebRequest)WebRequest.Create(new Uri(strAttributeUrl));
                request.Method = HTTP_DELETE;
                AddAuthorization(request);
                AddCompression(request);

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_ATTRIBUTE, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                oDataRequest.m_oArgs.put("AttributeUUID", szAttributeUUID);
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                App.e("AppData.DeleteAttributeRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Creates an attribute pick list. The payload's "id" is stored as PickListUUID, the same
        /// key the update and delete below use.
        /// </summary>
        public AppDataRawResult NewAttributePickListRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                Byte[] postBytes = Encoding.UTF8.GetBytes(szData);
                App.e("AppData.NewAttributePickListRaw", szData);
                JSONTokener oTokener = new JSONTokener(szData);
                JSONObject oData = (JSONObject)oTokener.NextValue();
                string szPickListUUID = getString(oData, "id");
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetNewAttributePickListUrl()));
                request.Method = HTTP_POST;
                request.ContentType = MIME_JSON;
                request.ContentLength = postBytes.Length;
                AddAuthorization(request);
                AddCompression(request);

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_CREATE, AppDataRequest.OBJECT_ATTRIBUTE_PICKLIST, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                oDataRequest.m_oArgs.put("PickListUUID", szPickListUUID);
                oDataRequest.m_oData = oData;
                oDataRequest.m_bTransaction = false;
                oDataRequest.m_aPostData = postBytes;
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.NewAttributePickListRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Updates a pick list by PUT to a URL built from the payload's "id".
        /// </summary>
        public AppDataRawResult UpdateAttributePickListRaw(int nID, Uri oUrl, string szData)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                Byte[] postBytes = Encoding.UTF8.GetBytes(szData);
                App.e("AppData.UpdateAttributeRaw", szData);
                JSONTokener oTokener = new JSONTokener(szData);
                JSONObject oData = (JSONObject)oTokener.NextValue();
                string szPickListUUID = getString(oData, "id");
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetUpdateAttributePickListUrl(szPickListUUID)));
                request.Method = HTTP_PUT;
                request.ContentType = MIME_JSON;
                request.ContentLength = postBytes.Length;
                AddAuthorization(request);
                AddCompression(request);

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_UPDATE, AppDataRequest.OBJECT_ATTRIBUTE_PICKLIST, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                oDataRequest.m_oArgs.put("PickListUUID", szPickListUUID);
                oDataRequest.m_oData = oData;
                oDataRequest.m_bTransaction = false;
                oDataRequest.m_aPostData = postBytes;
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.UpdateAttributePickListRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Deletes the pick list named by szPickListUUID with a bodiless DELETE, again without
        /// recording the error in m_szLastError.
        /// </summary>
        public AppDataRawResult DeleteAttributePickListRaw(int nID, Uri oUrl, string szPickListUUID)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                var strAttributePickListUrl = GetDeleteAttributePickListUrl(szPickListUUID);
                App.e("AppData.DeleteAttributePickListRaw", strAttributePickListUrl);
                var request = (HttpWebRequest)WebRequest.Create(new Uri(strAttributePickListUrl));
                request.Method = HTTP_DELETE;
                AddAuthorization(request);
                AddCompression(request);

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_DELETE, AppDataRequest.OBJECT_ATTRIBUTE_PICKLIST, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                oDataRequest.m_oArgs.put("PickListUUID", szPickListUUID);
                oDataRequest.m_nUseCache = AppDataRequest.USE_CACHE_NEVER;
                oDataRequest.m_nSaveCache = 1;
                SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                App.e("AppData.DeleteAttributePickListRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Returns the map as the JSONObject produced by SendRequest. It returns null on any
        /// exception or when the local-mode archive fetch yields no result.
        /// </summary>
        public JSONObject GetMap(string szMapID)
        {
            JSONObject oData = null;
            try
            {
                // This runs only in local mode and only when <map dir>/<szMapID>.txt is missing;
                // for map "42" the file checked is 42.txt under m_oCache.getMapDir(). Once that
                // file exists, the branch is skipped and the map is read directly.
                if (isLocalMode() && !File.Exists(Path.Combine(m_oCache.getMapDir(), szMapID + ".txt")))
                {
                    string szURL = GetMapZipUrl(szMapID);
                    string szUUID = UidUtils.localUid();
                    // The archive name joins "MAP_" with a value from UidUtils.localUid, giving
                    // MAP_<uid>.zip, and is placed under getDocumentsDir().
                    string szZipDestinationRelativePath = "MAP_" + szUUID + ".zip";
                    string szZipDestinationAbsolutePath = Path.Combine(getDocumentsDir(), szZipDestinationRelativePath);

                    // No HttpWebRequest is built for the archive. The download address travels in
                    // the URL argument and the destination path in m_oData, and
                    // m_bLocalModeServerRequest is set for this request.
                    AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_LOCALMAPZIPFILE, null, null);
                    oDataRequest.m_oArgs.put("MapID", szMapID);
                    oDataRequest.m_oArgs.put("URL", szURL);
                    oDataRequest.m_oData = szZipDestinationAbsolutePath;
                    oDataRequest.m_bLocalModeServerRequest = true;

                    // ReadMapFile is called with false and true. Its result is used below only to
                    // decide whether to go on.
                    var oResult = ReadMapFile(oDataRequest, false, true);

                    // The zip is removed as soon as ReadMapFile returns, whether or not it
                    // produced a result.
                    File.Delete(szZipDestinationAbsolutePath);
                    if (oResult == null)
                    {
                        // A null result ends the call with null before the map read below is
                        // attempted.
                        return null;
                    }
                }

                // This point is reached outside local mode, when the .txt file already exists, or
                // after a successful archive fetch. The map JSON comes back through SendRequest's
                // return value, not through a raw result.
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetMapUrl(szMapID)));

                AppDataRequest oDataRequest2 = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_MAP, request, null);
                oDataRequest2.m_oArgs.put("MapID", szMapID);
                oData = SendRequest(oDataRequest2);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetMap", e);
            }
            return oData;
        }

        /// <summary>
        /// Reads a map for a raw caller. The map id is taken from the "id" query parameter of oUrl,
        /// not from its path segments.
        /// </summary>
        public AppDataRawResult GetMapRaw(int nID, Uri oUrl)
        {
            AppDataRawResult oRawResult = new AppDataRawResult();
            oRawResult.m_nID = nID;
            try
            {
                // oUrl.Query is the raw query with its leading '?', for example "?id=42", and the
                // ParseQueryString helper turns it into the collection read below.
                Dictionary<string, string> collection = HttpUtility.ParseQueryString(oUrl.Query);
                // A Dictionary indexer throws KeyNotFoundException when "id" is absent. The catch
                // then records the message and returns the result with only m_nID set.
                string szMapID = collection["id"];

                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetMapUrl(szMapID)));

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_MAP, request, null);
                oDataRequest.m_oRawResult = oRawResult;
                oDataRequest.m_oArgs.put("MapID", szMapID);
                SendRequest(oDataRequest);

                // The map is marked opened only when SendRequest left non-empty data in the
                // result; null or "" leaves its opened state untouched.
                if (oRawResult.m_szData != null && oRawResult.m_szData.Length > 0)
                {
                    setMapOpened(collection["id"], true);
                }
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetMapRaw", e);
            }
            return oRawResult;
        }

        /// <summary>
        /// Reads one layer of a map and returns SendRequest's JSONObject, or null if anything
        /// throws.
        /// </summary>
        public JSONObject GetLayer(string szMapID, string szLayerID, string szLayerUUID)
        {
            JSONObject oData = null;
            try
            {
                // GetLayerUrl takes the layer id, the layer UUID and the map id in that order,
                // which differs from this method's parameter order.
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetLayerUrl(szLayerID, szLayerUUID, szMapID)));

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_LAYER, request, null);
                oDataRequest.m_oArgs.put("MapID", szMapID);
                oDataRequest.m_oArgs.put("LayerID", szLayerID);
                oDataRequest.m_oArgs.put("LayerUUID", szLayerUUID);
                // All three ids are also stored as arguments, so the request carries them besides
                // the URL.
                oData = SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetLayer", e);
            }
            return oData;
        }

        /// <summary>
        /// Reads the table behind a GeoSource, using its table id, UUID and map id for the URL. A
        /// null oSource throws NullReferenceException at that step, so null is returned.
        /// </summary>
        public JSONObject GetTable(GeoSource oSource)
        {
            JSONObject oData = null;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(new Uri(GetTableUrl(oSource.m_szTableID, oSource.m_szUUID, oSource.m_szMapID)));

                AppDataRequest oDataRequest = new AppDataRequest(AppDataRequest.ACTION_READ, AppDataRequest.OBJECT_TABLE, request, null);
                // Instead of explicit put calls, AddSource fills the request from oSource before
                // it is sent.
                AddSource(oSource, oDataRequest);
                oData = SendRequest(oDataRequest);
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("AppData.GetTable", e);
            }
            return oData;
        }
    }
}
