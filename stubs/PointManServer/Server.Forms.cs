// Stand-in for the app's server (none can be had here): its form routes, as the client calls them
// (db/AppData.SearchNotificationsForms.cs, db/AppData.FilesAndTiles.cs, db/GeoReader.cs
// ParseForms): the master form list and form, pdf/ToHtml and pdf/ToJdf, and the form data of
// features (FormData/Update, Delete, Features). The PDF to HTML renderer is not rebuilt: a master
// form is stored as its HTML, in the map file its "fileId" names, and pdf/ToHtml serves it as
// stored. Kept per map: forms/<map>/list.json (the master forms), formdata/<map>/records.json (one
// record per filled form), formdata/<map>/<file>.xml (its field values) and
// formdata/<map>/predata.json (the form pre-data features).
using System;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Xml;

namespace PointManServer
{
    public partial class Server
    {
        private const string PREDATA_PENDING = "Pending";

        private void AddFormRoutes()
        {
            AddRoute(null, "api/MasterForm", true, OnGetForms);
            AddRoute(null, "api/MasterForm/GetForm", true, OnGetForm);
            AddRoute(null, "api/pdf/ToHtml", true, OnFormToHtml);
            AddRoute(null, "api/pdf/ToJdf", true, OnFormToJdf);
            AddRoute(null, "api/FormData/Update", true, OnUpdateFormData);
            AddRoute(null, "api/FormData/Delete", true, OnDeleteFormData);
            AddRoute(null, "api/FormData/Features/{mapId}", true, OnGetFormFeatures);
        }

        /// <summary>The master forms of a map, {"forms":[{id,name,fileId,…}]}, empty when none.</summary>
        private JsonObject ReadForms(string szMapID)
        {
            JsonObject oForms = m_oStore.ReadObject("forms", szMapID, "list.json");
            if (!(oForms["forms"] is JsonArray))
            {
                oForms["forms"] = new JsonArray();
            }
            return oForms;
        }

        /// <summary>A master form of a map by its id, or null.</summary>
        private JsonObject FindForm(string szMapID, string szMasterFormID)
        {
            foreach (JsonNode oForm in (JsonArray)ReadForms(szMapID)["forms"])
            {
                if ((string)oForm?["id"] == szMasterFormID)
                {
                    return (JsonObject)oForm;
                }
            }
            return null;
        }

        /// <summary>
        /// MasterForm?MapID: the map's master forms, {"forms":[{id,name,fileId[,predata,meta]}]}
        /// (db/GeoReader.cs ParseForms).
        /// </summary>
        private void OnGetForms(ServerRequest oRequest)
        {
            oRequest.Json(ReadForms(oRequest.Query("MapID")));
        }

        /// <summary>
        /// MasterForm/GetForm?MasterFormID&MapID: {"forms":[form]} (db/GeoReader.cs ParseForm);
        /// 404 when the map has no such form.
        /// </summary>
        private void OnGetForm(ServerRequest oRequest)
        {
            JsonObject oForm = FindForm(oRequest.Query("MapID"), oRequest.Query("MasterFormID"));
            if (oForm == null)
            {
                oRequest.Error(404, "notFound", "No master form " + oRequest.Query("MasterFormID"));
                return;
            }
            oRequest.Json(new JsonObject { ["forms"] = new JsonArray(oForm.DeepClone()) });
        }

        /// <summary>
        /// pdf/ToHtml?MapID&MasterFormID&FileID: the master form's HTML, as stored in the map file
        /// its fileId names (FileID is a script id the client makes up, not read here).
        /// </summary>
        private void OnFormToHtml(ServerRequest oRequest)
        {
            JsonObject oForm = FindForm(oRequest.Query("MapID"), oRequest.Query("MasterFormID"));
            byte[] aHtml = oForm == null ? null : ReadFileBytes((string)oForm["fileId"] ?? "");
            if (aHtml == null)
            {
                oRequest.Error(404, "notFound", "No master form " + oRequest.Query("MasterFormID"));
                return;
            }
            oRequest.Send(200, "text/html; charset=utf-8", aHtml);
        }

        /// <summary>
        /// pdf/ToJdf?MapID&MasterFormID&FileID: the filled form stored as map file FileID,
        /// answered as stored (the PDF converter is not rebuilt; a form saved by the app is
        /// already its .jdf).
        /// </summary>
        private void OnFormToJdf(ServerRequest oRequest)
        {
            byte[] aJdf = ReadFileBytes(oRequest.Query("FileID"));
            if (aJdf == null)
            {
                oRequest.Error(404, "notFound", FILE_NOT_FOUND);
                return;
            }
            oRequest.Send(200, "text/plain; charset=utf-8", aJdf);
        }

        /// <summary>The map's filled form records, {"records":[…]}.</summary>
        private JsonObject ReadFormRecords(string szMapID)
        {
            JsonObject oRecords = m_oStore.ReadObject("formdata", szMapID, "records.json");
            if (!(oRecords["records"] is JsonArray))
            {
                oRecords["records"] = new JsonArray();
            }
            return oRecords;
        }

        /// <summary>
        /// Sets the Form_Status of a form pre-data feature of the map (as the client does in its
        /// own cache, db/AppDataCache.cs object 11). Nothing when there is no such feature.
        /// </summary>
        private void SetPreDataStatus(string szMapID, string szPreDataID, string szStatus)
        {
            JsonObject oPreData = m_oStore.Read("formdata", szMapID, "predata.json") as JsonObject;
            JsonArray aFeatures = oPreData?["features"] as JsonArray;
            int nIndex = aFeatures == null || szPreDataID.Length == 0 ? -1 : IndexOfFeature(aFeatures, szPreDataID);
            if (nIndex < 0)
            {
                return;
            }
            JsonObject oProperties = aFeatures[nIndex]["properties"] as JsonObject;
            if (oProperties == null)
            {
                oProperties = new JsonObject();
                aFeatures[nIndex]["properties"] = oProperties;
            }
            oProperties["Form_Status"] = szStatus;
            m_oStore.Write(oPreData, "formdata", szMapID, "predata.json");
        }

        /// <summary>
        /// The value of one field of the form XML the client posts
        /// (<fields xmlns:xfdf=…><TextField0 xfdf:original="Form_Status">…</…></fields>,
        /// ui/SaveImageAsync.cs writePdfXmlFile), or null.
        /// </summary>
        private static string FormXmlField(byte[] aXml, string szField)
        {
            try
            {
                XmlDocument oXml = new XmlDocument();
                oXml.XmlResolver = null;
                using (MemoryStream oStream = new MemoryStream(aXml))
                {
                    oXml.Load(oStream);
                }
                foreach (XmlNode oNode in oXml.DocumentElement.ChildNodes)
                {
                    if (oNode.Attributes?["xfdf:original"]?.Value == szField)
                    {
                        return oNode.InnerText;
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// FormData/Update?MapID&MasterFormID&FID&MapFileID&FormPreDataID (POST the form's field
        /// XML): stores the XML of the filled form (MapFileID, the form's map file) and its record
        /// (master form, feature), and sets the pre-data feature's Form_Status to the form's
        /// Form_Status field when it has one. {}.
        /// </summary>
        private void OnUpdateFormData(ServerRequest oRequest)
        {
            string szMapID = oRequest.Query("MapID");
            string szFileID = oRequest.Query("MapFileID");
            byte[] aXml = oRequest.Body();
            if (szFileID.Length == 0 || m_oStore.PathOf("formdata", szMapID, szFileID + ".xml") == null)
            {
                oRequest.Error(400, "invalid", "No MapFileID");
                return;
            }
            string szXmlFile = m_oStore.PathOf("formdata", szMapID, szFileID + ".xml");
            Directory.CreateDirectory(Path.GetDirectoryName(szXmlFile));
            File.WriteAllBytes(szXmlFile, aXml);

            string szStatus = FormXmlField(aXml, "Form_Status") ?? "";
            JsonObject oRecords = ReadFormRecords(szMapID);
            JsonArray aRecords = (JsonArray)oRecords["records"];
            for (int i = aRecords.Count - 1; i >= 0; i--)
            {
                if ((string)aRecords[i]?["MapFileID"] == szFileID)
                {
                    aRecords.RemoveAt(i);
                }
            }
            aRecords.Add(new JsonObject
            {
                ["MasterFormID"] = oRequest.Query("MasterFormID"),
                ["FID"] = oRequest.Query("FID"),
                ["MapFileID"] = szFileID,
                ["FormPreDataID"] = oRequest.Query("FormPreDataID"),
                ["FormStatus"] = szStatus,
                ["user"] = oRequest.m_szUser,
                ["modified"] = DateTime.UtcNow.ToString("o")
            });
            m_oStore.Write(oRecords, "formdata", szMapID, "records.json");
            if (szStatus.Length > 0)
            {
                SetPreDataStatus(szMapID, oRequest.Query("FormPreDataID"), szStatus);
            }
            oRequest.Json(new JsonObject());
        }

        /// <summary>
        /// FormData/Delete?MapID&MasterFormID&FID (GET): removes the feature's filled forms of
        /// that master form, their XML, and sets their pre-data features back to "Pending"
        /// (db/AppDataCache.cs object 11, action 6). {}.
        /// </summary>
        private void OnDeleteFormData(ServerRequest oRequest)
        {
            string szMapID = oRequest.Query("MapID");
            JsonObject oRecords = ReadFormRecords(szMapID);
            JsonArray aRecords = (JsonArray)oRecords["records"];
            for (int i = aRecords.Count - 1; i >= 0; i--)
            {
                JsonNode oRecord = aRecords[i];
                if ((string)oRecord?["FID"] != oRequest.Query("FID") || (string)oRecord?["MasterFormID"] != oRequest.Query("MasterFormID"))
                {
                    continue;
                }
                string szXmlFile = m_oStore.PathOf("formdata", szMapID, ((string)oRecord["MapFileID"] ?? "") + ".xml");
                if (szXmlFile != null && File.Exists(szXmlFile))
                {
                    File.Delete(szXmlFile);
                }
                SetPreDataStatus(szMapID, (string)oRecord["FormPreDataID"] ?? "", PREDATA_PENDING);
                aRecords.RemoveAt(i);
            }
            m_oStore.Write(oRecords, "formdata", szMapID, "records.json");
            oRequest.Json(new JsonObject());
        }

        /// <summary>
        /// A box "latMin,lonMin,latMax,lonMax" as the client writes it, or null when there is none
        /// (or it is not four numbers).
        /// </summary>
        private static double[] ParseBox(string szBox)
        {
            string[] aParts = szBox.Split(',');
            double[] aBox = new double[4];
            if (aParts.Length != 4)
            {
                return null;
            }
            for (int i = 0; i < 4; i++)
            {
                if (!double.TryParse(aParts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out aBox[i]))
                {
                    return null;
                }
            }
            return aBox;
        }

        /// <summary>
        /// FormData/Features/{mapId}?MapID&bbox=latMin,lonMin,latMax,lonMax&count&startIndex: the
        /// map's form pre-data features (properties MasterFormID, Form_Data_Title, Form_Status,
        /// ChildID) that meet the box, paged, as a GeoJSON FeatureCollection.
        /// </summary>
        private void OnGetFormFeatures(ServerRequest oRequest)
        {
            string szMapID = oRequest.Param("mapId");
            JsonArray aStored = m_oStore.Read("formdata", szMapID, "predata.json")?["features"] as JsonArray ?? new JsonArray();
            AnswerFeatures(oRequest, aStored, ParseBox(oRequest.Query("bbox")), null);
        }
    }
}
