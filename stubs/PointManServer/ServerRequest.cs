// Stand-in for the app's server (none can be had here): one request as a route handler sees it,
// with its query, its path parameters, its body, the signed-in user, and the replies the client
// parses (JSON, the error JSON of db/AppDataCore.cs, bytes).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace PointManServer
{
    /// <summary>
    /// One HTTP request and its reply. Query and path parameter names are case-insensitive (the
    /// client writes both "MapID" and "mapid").
    /// </summary>
    public class ServerRequest
    {
        private readonly HttpListenerContext m_oContext;
        private readonly NameValueCollection m_oQuery;
        private readonly Dictionary<string, string> m_oPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private byte[] m_aBody;

        /// <summary>The session id the request carries (Authorization: XAuth id), or "".</summary>
        public string m_szSessionID = "";
        /// <summary>The user of that session, or null when it is not known.</summary>
        public string m_szUser;
        /// <summary>The status of the reply, once sent.</summary>
        public int m_nStatus;

        public ServerRequest(HttpListenerContext oContext)
        {
            m_oContext = oContext;
            m_oQuery = HttpUtility.ParseQueryString(oContext.Request.Url.Query);
            string szAuth = oContext.Request.Headers["Authorization"] ?? "";
            if (szAuth.StartsWith("XAuth", StringComparison.OrdinalIgnoreCase))
            {
                szAuth = szAuth.Substring(5);
            }
            m_szSessionID = szAuth.Trim();
        }

        public string Method
        {
            get { return m_oContext.Request.HttpMethod; }
        }

        public string Path
        {
            get { return m_oContext.Request.Url.AbsolutePath; }
        }

        /// <summary>The Content-Type the request was sent with, or "".</summary>
        public string ContentType
        {
            get { return m_oContext.Request.ContentType ?? ""; }
        }

        internal Dictionary<string, string> PathParams
        {
            get { return m_oPath; }
        }

        /// <summary>
        /// A query parameter, or "" when absent.
        /// </summary>
        public string Query(string szName)
        {
            return m_oQuery[szName] ?? "";
        }

        /// <summary>
        /// A parameter of the route's path ("{table}" in "geo/features/{table}"), or "".
        /// </summary>
        public string Param(string szName)
        {
            string szValue;
            return m_oPath.TryGetValue(szName, out szValue) ? szValue : "";
        }

        public byte[] Body()
        {
            if (m_aBody == null)
            {
                using (MemoryStream oBuffer = new MemoryStream())
                {
                    m_oContext.Request.InputStream.CopyTo(oBuffer);
                    m_aBody = oBuffer.ToArray();
                }
            }
            return m_aBody;
        }

        /// <summary>
        /// The body as JSON, or null when it is empty or not JSON.
        /// </summary>
        public JsonNode BodyJson()
        {
            try
            {
                byte[] aBody = Body();
                return aBody.Length == 0 ? null : JsonNode.Parse(aBody);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Replies with JSON (200 unless told).
        /// </summary>
        public void Json(JsonNode oNode, int nStatus = 200)
        {
            Send(nStatus, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(oNode.ToJsonString()));
        }

        /// <summary>
        /// Replies with the error JSON the client reads:
        /// {"error":{"code","message","reason","errors":[{"reason","message"}]}}. db/AppDataCore.cs
        /// reads the reason beside the code, auth/ZalbeZoAuthResult.cs reads it from errors[0], so it
        /// is in both. oExtra's members (e.g. "ok") are added at the top.
        /// </summary>
        public void Error(int nStatus, string szReason, string szMessage, JsonObject oExtra = null)
        {
            JsonObject oReply = oExtra ?? new JsonObject();
            oReply["error"] = new JsonObject
            {
                ["code"] = nStatus,
                ["message"] = szMessage,
                ["reason"] = szReason,
                ["errors"] = new JsonArray(new JsonObject { ["reason"] = szReason, ["message"] = szMessage })
            };
            Json(oReply, nStatus);
        }

        public void Send(int nStatus, string szContentType, byte[] aData)
        {
            m_nStatus = nStatus;
            HttpListenerResponse oResponse = m_oContext.Response;
            oResponse.StatusCode = nStatus;
            oResponse.ContentType = szContentType;
            oResponse.ContentLength64 = aData.Length;
            oResponse.OutputStream.Write(aData, 0, aData.Length);
            oResponse.OutputStream.Close();
        }
    }
}
