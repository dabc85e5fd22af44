// Stand-in for the app's server (none can be had here): its account routes, as the client calls
// them: the server list, e-mail registration of local users (the code is "sent" to the outbox),
// sign-in of server users with session ids, the licence route (always refused) and the shop page
// (sells nothing).
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PointManServer
{
    public partial class Server
    {
        private const string REGISTRATION_FAILED = "PointMan user registration failed";

        private void AddAccountRoutes()
        {
            AddRoute(null, "api/local/GetServers", false, OnGetServers);
            AddRoute(null, "api/local/SendRegisterEmail", false, OnSendRegisterEmail);
            AddRoute(null, "api/local/VerifyRegisterEmail", false, OnVerifyRegisterEmail);
            AddRoute(null, "api/local/RegisterPointMan", false, OnRegisterPointMan);
            AddRoute(null, "api/geo/AuthX", false, OnAuthX);
            AddRoute(null, "api/local/GetLicense", false, OnGetLicense);
            AddRoute(null, "shop", false, OnShop);
        }

        /// <summary>
        /// The last confirmation code sent for an e-mail (and device id, when given), or null.
        /// </summary>
        public string GetLastCode(string szEmail, string szDeviceID = null)
        {
            string szCode = null;
            lock (m_oLock)
            {
                foreach (KeyValuePair<string, JsonNode> oEntry in m_oStore.ReadObject("registrations.json"))
                {
                    JsonObject oReg = (JsonObject)oEntry.Value;
                    if (szEmail.Equals((string)oReg["email"], StringComparison.OrdinalIgnoreCase) &&
                        (szDeviceID == null || szDeviceID == (string)oReg["deviceid"]))
                    {
                        szCode = (string)oReg["code"];
                    }
                }
            }
            return szCode;
        }

        /// <summary>
        /// The "users" object of users.json (name: {password, email, ...}); write back its Parent.
        /// </summary>
        private JsonObject Users()
        {
            JsonObject oRoot = m_oStore.ReadObject("users.json");
            if (!(oRoot["users"] is JsonObject))
            {
                oRoot["users"] = new JsonObject();
            }
            return (JsonObject)oRoot["users"];
        }

        private static string RegistrationKey(string szEmail, string szDeviceID)
        {
            return szEmail.ToLowerInvariant() + "|" + szDeviceID;
        }

        /// <summary>
        /// The stored name of a user, matched without regard to case, or null.
        /// </summary>
        private static string FindUser(JsonObject oUsers, string szName)
        {
            foreach (KeyValuePair<string, JsonNode> oEntry in oUsers)
            {
                if (oEntry.Key.Equals(szName, StringComparison.OrdinalIgnoreCase))
                {
                    return oEntry.Key;
                }
            }
            return null;
        }

        /// <summary>
        /// local/GetServers: "Local" (this server) and two server accounts on the same base URL
        /// (db/AppSettings.cs SetServers): "TE", and "AWS", whose users (those with "services")
        /// get a services table at sign-in.
        /// </summary>
        private void OnGetServers(ServerRequest oRequest)
        {
            oRequest.Json(new JsonObject
            {
                ["servers"] = new JsonArray(
                    new JsonObject { ["name"] = "Local", ["url"] = BaseUrl },
                    new JsonObject { ["name"] = "TE", ["url"] = BaseUrl },
                    new JsonObject { ["name"] = "AWS", ["url"] = BaseUrl })
            });
        }

        /// <summary>
        /// Local/SendRegisterEmail?szEmail&szDeviceID: makes a new code for the (e-mail, device)
        /// and mails it. {"ok":true}, or {"ok":false} without an e-mail address.
        /// </summary>
        private void OnSendRegisterEmail(ServerRequest oRequest)
        {
            string szEmail = oRequest.Query("szEmail");
            string szDeviceID = oRequest.Query("szDeviceID");
            if (!szEmail.Contains('@'))
            {
                oRequest.Json(new JsonObject { ["ok"] = false });
                return;
            }
            string szCode = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
            JsonObject oRegs = m_oStore.ReadObject("registrations.json");
            oRegs[RegistrationKey(szEmail, szDeviceID)] = new JsonObject
            {
                ["email"] = szEmail,
                ["deviceid"] = szDeviceID,
                ["code"] = szCode,
                ["verified"] = false
            };
            m_oStore.Write(oRegs, "registrations.json");
            SendMail(szEmail, "Your PointMan confirmation code", "Your PointMan confirmation code is " + szCode + ".");
            oRequest.Json(new JsonObject { ["ok"] = true });
        }

        /// <summary>
        /// Local/VerifyRegisterEmail?szEmail&szDeviceID&szCode: {"ok":true} when the code is the
        /// last one sent for that (e-mail, device); the e-mail then counts as confirmed.
        /// </summary>
        private void OnVerifyRegisterEmail(ServerRequest oRequest)
        {
            string szKey = RegistrationKey(oRequest.Query("szEmail"), oRequest.Query("szDeviceID"));
            JsonObject oRegs = m_oStore.ReadObject("registrations.json");
            JsonObject oReg = oRegs[szKey] as JsonObject;
            bool bOK = oReg != null && oRequest.Query("szCode").Trim() == (string)oReg["code"];
            if (bOK)
            {
                oReg["verified"] = true;
                m_oStore.Write(oRegs, "registrations.json");
            }
            oRequest.Json(new JsonObject { ["ok"] = bOK });
        }

        /// <summary>
        /// Local/RegisterPointMan (POST {username,firstname,lastname,email,phone,company,referral,
        /// deviceid}): keeps the local user. Refused (400, reason "invalid", the message the client
        /// knows) when a required field is empty, the e-mail is not confirmed for that device, or
        /// the user name belongs to another e-mail.
        /// </summary>
        private void OnRegisterPointMan(ServerRequest oRequest)
        {
            JsonObject oBody = oRequest.BodyJson() as JsonObject ?? new JsonObject();
            string szUser = (string)oBody["username"] ?? "";
            string szEmail = (string)oBody["email"] ?? "";
            string szDeviceID = (string)oBody["deviceid"] ?? "";
            JsonObject oUsers = Users();
            JsonObject oReg = m_oStore.ReadObject("registrations.json")[RegistrationKey(szEmail, szDeviceID)] as JsonObject;
            string szTaken = FindUser(oUsers, szUser);

            string szRefusal = null;
            foreach (string szField in new[] { "username", "firstname", "lastname", "email", "phone" })
            {
                if (string.IsNullOrEmpty((string)oBody[szField]))
                {
                    szRefusal = "no " + szField;
                }
            }
            if (szRefusal == null && (oReg == null || !(bool)oReg["verified"]))
            {
                szRefusal = "e-mail not confirmed";
            }
            if (szRefusal == null && szTaken != null && !szEmail.Equals((string)oUsers[szTaken]["email"], StringComparison.OrdinalIgnoreCase))
            {
                szRefusal = "user name taken";
            }
            if (szRefusal != null)
            {
                Log.WriteLine("Registration of \"" + szUser + "\" refused: " + szRefusal);
                oRequest.Error(400, "invalid", REGISTRATION_FAILED, new JsonObject { ["ok"] = false });
                return;
            }

            JsonObject oUser = new JsonObject { ["password"] = null };
            foreach (string szField in new[] { "email", "firstname", "lastname", "phone", "company", "referral", "deviceid" })
            {
                oUser[szField] = (string)oBody[szField] ?? "";
            }
            oUsers.Remove(szTaken ?? szUser);
            oUsers[szUser] = oUser;
            m_oStore.Write(oUsers.Parent, "users.json");
            oRequest.Json(new JsonObject { ["ok"] = true });
        }

        /// <summary>
        /// geo/AuthX (POST {user,password}): a new session for a server user with that password,
        /// {"sessionId","principal"}, and for a user whose record holds "services": true the
        /// services table as a JSON string (AWS mode, Server.Aws.cs); otherwise 401 authError.
        /// </summary>
        private void OnAuthX(ServerRequest oRequest)
        {
            JsonObject oBody = oRequest.BodyJson() as JsonObject ?? new JsonObject();
            JsonObject oUsers = Users();
            string szUser = FindUser(oUsers, (string)oBody["user"] ?? "");
            string szPassword = szUser != null ? (string)oUsers[szUser]["password"] : null;
            if (szPassword == null || szPassword != (string)oBody["password"])
            {
                oRequest.Error(401, "authError", "Invalid user name or password");
                return;
            }
            string szSessionID = Guid.NewGuid().ToString("N");
            JsonObject oSessions = m_oStore.ReadObject("sessions.json");
            oSessions[szSessionID] = new JsonObject { ["user"] = szUser, ["created"] = DateTime.UtcNow.ToString("o") };
            m_oStore.Write(oSessions, "sessions.json");
            oRequest.m_szUser = szUser;
            JsonObject oReply = new JsonObject { ["sessionId"] = szSessionID, ["principal"] = szUser };
            if (HasServices(szUser))
            {
                oReply["services"] = AwsServices().ToJsonString();
            }
            oRequest.Json(oReply);
        }

        /// <summary>
        /// local/GetLicense: always refused, a 200 without "license" (db/LicenseMgr.cs then
        /// reports a bad server result).
        /// </summary>
        private void OnGetLicense(ServerRequest oRequest)
        {
            oRequest.Json(new JsonObject { ["ok"] = false, ["message"] = "No licence is issued by this server." });
        }

        /// <summary>
        /// /shop/?deviceid: a page that sells nothing. It never leads to a URL holding both
        /// "complete" and "checkout", so Droid/WebShopViewRenderer.cs never takes a purchase as
        /// done.
        /// </summary>
        private void OnShop(ServerRequest oRequest)
        {
            string szHtml = "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>PointMan Shop</title></head>\n"
                + "<body><h1>PointMan Shop</h1><p>Nothing is sold here.</p><p>Device: "
                + WebUtility.HtmlEncode(oRequest.Query("deviceid")) + "</p></body></html>\n";
            oRequest.Send(200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(szHtml));
        }
    }
}
