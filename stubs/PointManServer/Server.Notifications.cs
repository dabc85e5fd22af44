// Stand-in for the app's server (none can be had here): its notification routes, as the client
// calls them (db/AppData.SearchNotificationsForms.cs, db/NotificationDB.cs, model/Notification.cs,
// db/GeoReader.cs SyncNotifications): the signed-in user's messages, paged and newest first, marked
// read or unread, deleted. They are kept in notifications/<user>.json
// ({"notifications":[{id,featureID,subject,message,additionalData,
// additionalData2,createDate,modifyDate,type,read}]}), which geo/Status counts (Server.Maps.cs).
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace PointManServer
{
    public partial class Server
    {
        private void AddNotificationRoutes()
        {
            AddRoute(null, "api/Notification", true, OnGetNotifications);
            AddRoute(null, "api/Notification/Update", true, OnUpdateNotification);
            AddRoute(null, "api/Notification/Delete", true, OnDeleteNotification);
        }

        /// <summary>The user's stored messages, {"notifications":[…]}; write it back with WriteNotifications.</summary>
        private JsonObject ReadNotifications(string szUser)
        {
            JsonObject oRoot = m_oStore.ReadObject("notifications", szUser + ".json");
            if (!(oRoot["notifications"] is JsonArray))
            {
                oRoot["notifications"] = new JsonArray();
            }
            return oRoot;
        }

        /// <summary>
        /// A message time (ISO, or the "yyyy-MM-dd h:mm:ss tt" form db/AppData.UrlsAndProjects.cs names) as UTC,
        /// or null.
        /// </summary>
        private static DateTime? ParseTime(string szTime)
        {
            DateTime oTime;
            if (!string.IsNullOrEmpty(szTime) &&
                DateTime.TryParse(szTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out oTime))
            {
                return oTime;
            }
            return null;
        }

        /// <summary>
        /// Notification?MapID&StartIndex&Count[&LastTime]: the user's messages changed after
        /// LastTime (all without it), newest first, paged: {"notifications":[…]}.
        /// </summary>
        private void OnGetNotifications(ServerRequest oRequest)
        {
            DateTime? oLast = ParseTime(oRequest.Query("LastTime"));
            int nStart;
            int nCount;
            int.TryParse(oRequest.Query("StartIndex"), out nStart);
            if (!int.TryParse(oRequest.Query("Count"), out nCount))
            {
                nCount = int.MaxValue;
            }
            JsonArray aFound = new JsonArray();
            foreach (JsonNode oNote in ((JsonArray)ReadNotifications(oRequest.m_szUser)["notifications"])
                .OrderByDescending(o => ParseTime((string)o?["modifyDate"]) ?? DateTime.MinValue)
                .Where(o => oLast == null || (ParseTime((string)o?["modifyDate"]) ?? DateTime.MinValue) > oLast.Value)
                .Skip(Math.Max(nStart, 0))
                .Take(nCount))
            {
                aFound.Add(oNote.DeepClone());
            }
            oRequest.Json(new JsonObject { ["notifications"] = aFound });
        }

        /// <summary>The index of the user's message with that id, or -1.</summary>
        private static int IndexOfNotification(JsonArray aNotes, string szID)
        {
            for (int i = 0; i < aNotes.Count; i++)
            {
                if ((string)aNotes[i]?["id"] == szID)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Notification/Update?MapID&MessageID&Read=1|0: marks the message read or unread and
        /// stamps its modifyDate, so the next list after LastTime brings it back. {}; code 400 (the
        /// client's "deleted by someone else") for a message the user does not have.
        /// </summary>
        private void OnUpdateNotification(ServerRequest oRequest)
        {
            JsonObject oRoot = ReadNotifications(oRequest.m_szUser);
            JsonArray aNotes = (JsonArray)oRoot["notifications"];
            int nIndex = IndexOfNotification(aNotes, oRequest.Query("MessageID"));
            if (nIndex < 0)
            {
                oRequest.Error(400, "notFound", "No message " + oRequest.Query("MessageID"));
                return;
            }
            aNotes[nIndex]["read"] = oRequest.Query("Read") == "1";
            aNotes[nIndex]["modifyDate"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            m_oStore.Write(oRoot, "notifications", oRequest.m_szUser + ".json");
            oRequest.Json(new JsonObject());
        }

        /// <summary>Notification/Delete?MapID&MessageID: removes the message. {}; code 400 for a message the user does not have.</summary>
        private void OnDeleteNotification(ServerRequest oRequest)
        {
            JsonObject oRoot = ReadNotifications(oRequest.m_szUser);
            JsonArray aNotes = (JsonArray)oRoot["notifications"];
            int nIndex = IndexOfNotification(aNotes, oRequest.Query("MessageID"));
            if (nIndex < 0)
            {
                oRequest.Error(400, "notFound", "No message " + oRequest.Query("MessageID"));
                return;
            }
            aNotes.RemoveAt(nIndex);
            m_oStore.Write(oRoot, "notifications", oRequest.m_szUser + ".json");
            oRequest.Json(new JsonObject());
        }
    }
}
