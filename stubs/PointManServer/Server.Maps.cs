// Stand-in for the app's server (none can be had here): its map routes, as the client calls them
// (db/ProjectReader.cs, db/AppData.UrlsAndProjects.cs, db/AppData.Dictionaries.cs,
// db/AppData.Features.cs). The template maps of local mode (templates/) are listed and zipped; the
// server account's maps (maps/) are answered file by file from the same layout; features are kept
// per map and table (features/<map>/<table>.json) and answered by box. Tiles are blank: the
// renderer is not rebuilt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace PointManServer
{
    public partial class Server
    {
        /// <summary>A transparent 256x256 PNG, the answer of the tile routes.</summary>
        private static readonly byte[] g_aBlankTile = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAQAAAAEACAYAAABccqhmAAABFUlEQVR42u3BMQEAAADCoPVP7WsIoAAAAAAAAAAAAAAAAAAAAAAA" +
            "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA" +
            "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA" +
            "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA" +
            "AAAAAAAAAAAAAAAAeAMBPAAB2ClDBAAAAABJRU5ErkJggg==");

        private void AddMapRoutes()
        {
            AddRoute(null, "api/local", false, oRequest => OnMapList(oRequest, "templates"));
            AddRoute(null, "api/local/GetMapFile", false, OnGetMapFile);
            AddRoute(null, "api/geo/maps", true, oRequest => OnMapList(oRequest, "maps"));
            AddRoute(null, "api/geo/maps/{mapId}", true, OnGetMap);
            AddRoute(null, "api/geo/layers/{layerId}", true, OnGetLayer);
            AddRoute(null, "api/geo/tables/{tableId}", true, OnGetTable);
            AddRoute(null, "api/MapConfig", true, OnGetMapConfig);
            AddRoute(null, "api/HelpFile", true, OnGetHelpFiles);
            AddRoute(null, "api/geo/features/{table}", true, OnGetFeatures);
            AddRoute(null, "api/geo/FeatureGet", true, OnGetFeature);
            AddRoute(null, "api/geo/FeaturesInsertDx/{table}", true, oRequest => OnSaveFeatures(oRequest, false));
            AddRoute(null, "api/geo/FeaturesUpdateDx/{table}", true, oRequest => OnSaveFeatures(oRequest, true));
            AddRoute(null, "api/geo/FeaturesDeleteDx/{table}", true, OnDeleteFeatures);
            AddRoute(null, "api/geo/Status", true, OnStatus);
            AddRoute(null, "api/geo/MTile", false, OnTile);
            AddRoute(null, "api/geo/GTile/{table}", false, OnTile);
        }

        /// <summary>
        /// local (the templates of local mode) and geo/maps (the server account's maps):
        /// {"maps":[{id,uuid,name,description}],"acl":"","geoids":[…]} from the stored map files
        /// and geoids.json. geo/maps gives the projects (maps naming a data dictionary,
        /// Server.Aws.cs) to users with a services table and the other maps to the others.
        /// </summary>
        private void OnMapList(ServerRequest oRequest, string szFolder)
        {
            JsonArray aMaps = new JsonArray();
            string szDir = m_oStore.PathOf(szFolder);
            if (Directory.Exists(szDir))
            {
                List<string> aFiles = new List<string>(Directory.GetFiles(szDir, "*.txt"));
                aFiles.Sort(StringComparer.Ordinal);
                foreach (string szFile in aFiles)
                {
                    JsonNode oMap = m_oStore.Read(szFolder, Path.GetFileName(szFile));
                    if (szFolder == "maps" && (oMap["dataDictionaryId"] != null) != HasServices(oRequest.m_szUser))
                    {
                        continue;
                    }
                    aMaps.Add(new JsonObject
                    {
                        ["id"] = (string)oMap["id"],
                        ["uuid"] = (string)oMap["uuid"] ?? "",
                        ["name"] = (string)oMap["name"] ?? "",
                        ["description"] = (string)oMap["description"] ?? ""
                    });
                }
            }
            // The geoid models that can be downloaded (geoids.json), in the form the settings page
            // keeps them in Geoid/geoids.txt (model/GeoidModel.cs): geoidname, geoidid, epsg,
            // mapfileid (the zip, MapFile/GetFile or Local/GetFile), mapid, iscustom.
            JsonArray aGeoids = m_oStore.Read("geoids.json")?["geoids"] as JsonArray;
            oRequest.Json(new JsonObject { ["maps"] = aMaps, ["acl"] = "", ["geoids"] = aGeoids?.DeepClone() ?? new JsonArray() });
        }

        /// <summary>
        /// local/GetMapFile?MapID: the template map zipped in the layout the client unpacks into
        /// its map folder (db/AppDataCache.cs Record, object 20): <ID>.txt, <ID>/config.txt,
        /// <ID>/layer/<L>.txt, <ID>/layer/<L>/table/<T>.txt.
        /// </summary>
        private void OnGetMapFile(ServerRequest oRequest)
        {
            string szMapID = oRequest.Query("MapID");
            string szMapFile = m_oStore.PathOf("templates", szMapID + ".txt");
            if (szMapFile == null || !File.Exists(szMapFile))
            {
                oRequest.Error(404, "notFound", "No template map " + szMapID);
                return;
            }
            using (MemoryStream oBuffer = new MemoryStream())
            {
                using (ZipArchive oZip = new ZipArchive(oBuffer, ZipArchiveMode.Create, true))
                {
                    oZip.CreateEntryFromFile(szMapFile, szMapID + ".txt");
                    string szMapDir = m_oStore.PathOf("templates", szMapID);
                    if (Directory.Exists(szMapDir))
                    {
                        foreach (string szFile in Directory.GetFiles(szMapDir, "*", SearchOption.AllDirectories))
                        {
                            string szEntry = szMapID + "/" + Path.GetRelativePath(szMapDir, szFile).Replace(Path.DirectorySeparatorChar, '/');
                            oZip.CreateEntryFromFile(szFile, szEntry);
                        }
                    }
                }
                oRequest.Send(200, "application/zip", oBuffer.ToArray());
            }
        }

        /// <summary>
        /// Replies with a stored JSON file of the data folder, or 404.
        /// </summary>
        private void ReplyStored(ServerRequest oRequest, string szWhat, params string[] aParts)
        {
            JsonNode oNode = m_oStore.Read(aParts);
            if (oNode == null)
            {
                oRequest.Error(404, "notFound", "No " + szWhat);
                return;
            }
            oRequest.Json(oNode);
        }

        /// <summary>geo/maps/{mapId}: {"id","name","layers":[{"id","uuid"}],…}.</summary>
        private void OnGetMap(ServerRequest oRequest)
        {
            ReplyStored(oRequest, "map", "maps", oRequest.Param("mapId") + ".txt");
        }

        /// <summary>
        /// geo/layers/{layerId}?MapID: {"id","name","datasourceType","datasources":[{"id"}]}. With
        /// a services table the client names the layer by its uuid (db/AppData.cs GetLayerUrl).
        /// </summary>
        private void OnGetLayer(ServerRequest oRequest)
        {
            string szMapID = oRequest.Query("MapID");
            string szLayerID = LayerOfUuid(szMapID, oRequest.Param("layerId")) ?? oRequest.Param("layerId");
            ReplyStored(oRequest, "layer", "maps", szMapID, "layer", szLayerID + ".txt");
        }

        /// <summary>geo/tables/{tableId}?mapid: {"bbox":[w,s,e,n],"schema":[{name,type}]}.</summary>
        private void OnGetTable(ServerRequest oRequest)
        {
            string szMapID = oRequest.Query("MapID");
            string szTableID = oRequest.Param("tableId");
            string szLayerID = FindTableLayer(szMapID, szTableID);
            ReplyStored(oRequest, "table", "maps", szMapID, "layer", szLayerID ?? "-", "table", szTableID + ".txt");
        }

        /// <summary>MapConfig?MapID: the stored map config (user rights, project, styles, layers, systems).</summary>
        private void OnGetMapConfig(ServerRequest oRequest)
        {
            ReplyStored(oRequest, "map config", "maps", oRequest.Query("MapID"), "config.txt");
        }

        /// <summary>HelpFile?MapID: the stored help file list {"files":[…]}, empty when none is stored.</summary>
        private void OnGetHelpFiles(ServerRequest oRequest)
        {
            oRequest.Json(m_oStore.Read("maps", oRequest.Query("MapID"), "help", "list.txt") ?? new JsonObject { ["files"] = new JsonArray() });
        }

        /// <summary>
        /// The layer holding a table of a server map (maps/<map>/layer/<L>/table/<T>.txt), or null.
        /// </summary>
        private string FindTableLayer(string szMapID, string szTableID)
        {
            string szLayers = m_oStore.PathOf("maps", szMapID, "layer");
            if (szLayers == null || m_oStore.PathOf(szTableID) == null || !Directory.Exists(szLayers))
            {
                return null;
            }
            foreach (string szLayerDir in Directory.GetDirectories(szLayers))
            {
                if (File.Exists(Path.Combine(szLayerDir, "table", szTableID + ".txt")))
                {
                    return Path.GetFileName(szLayerDir);
                }
            }
            return null;
        }

        /// <summary>
        /// The stored features of a table, {"type":"FeatureCollection","features":[…]}, or null
        /// when the map has no such table.
        /// </summary>
        private JsonObject ReadFeatures(string szMapID, string szTableID)
        {
            if (FindTableLayer(szMapID, szTableID) == null)
            {
                return null;
            }
            JsonObject oCollection = m_oStore.ReadObject("features", szMapID, szTableID + ".json");
            oCollection["type"] = "FeatureCollection";
            if (!(oCollection["features"] is JsonArray))
            {
                oCollection["features"] = new JsonArray();
            }
            return oCollection;
        }

        private static int IndexOfFeature(JsonArray aFeatures, string szID)
        {
            for (int i = 0; i < aFeatures.Count; i++)
            {
                if ((string)aFeatures[i]?["id"] == szID)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// geo/features/{table}?MapID&bbox=latMin,lonMin,latMax,lonMax&startIndex&count: the
        /// stored features whose geometry meets the box (all without a box), paged.
        /// </summary>
        private void OnGetFeatures(ServerRequest oRequest)
        {
            JsonObject oStored = ReadFeatures(oRequest.Query("MapID"), oRequest.Param("table"));
            if (oStored == null)
            {
                oRequest.Error(404, "notFound", "No table " + oRequest.Param("table"));
                return;
            }
            AnswerFeatures(oRequest, (JsonArray)oStored["features"], ParseBox(oRequest.Query("bbox")), null);
        }

        /// <summary>
        /// Answers the features that meet the box (all without one) and fnKeep (all without one),
        /// paged by the request's startIndex and count, as a FeatureCollection.
        /// </summary>
        private static void AnswerFeatures(ServerRequest oRequest, JsonArray aFeatures, double[] aBox, Func<JsonNode, bool> fnKeep)
        {
            int nStart;
            int nCount;
            int.TryParse(oRequest.Query("startIndex"), out nStart);
            if (!int.TryParse(oRequest.Query("count"), out nCount))
            {
                nCount = int.MaxValue;
            }

            JsonArray aFound = new JsonArray();
            int nIndex = 0;
            foreach (JsonNode oFeature in aFeatures)
            {
                if ((aBox != null && !InBox(oFeature?["geometry"]?["coordinates"], aBox)) || (fnKeep != null && !fnKeep(oFeature)))
                {
                    continue;
                }
                if (nIndex >= nStart && aFound.Count < nCount)
                {
                    aFound.Add(oFeature.DeepClone());
                }
                nIndex++;
            }
            oRequest.Json(new JsonObject { ["type"] = "FeatureCollection", ["features"] = aFound });
        }

        /// <summary>
        /// True when the bounding box of GeoJSON coordinates ([lon,lat] at the leaves) meets the
        /// box latMin,lonMin,latMax,lonMax.
        /// </summary>
        private static bool InBox(JsonNode oCoordinates, double[] aBox)
        {
            double[] aExtent = { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
            Extend(oCoordinates, aExtent);
            return aExtent[0] <= aBox[2] && aExtent[2] >= aBox[0] && aExtent[1] <= aBox[3] && aExtent[3] >= aBox[1];
        }

        private static void Extend(JsonNode oCoordinates, double[] aExtent)
        {
            JsonArray aCoordinates = oCoordinates as JsonArray;
            if (aCoordinates == null || aCoordinates.Count == 0)
            {
                return;
            }
            if (aCoordinates[0] is JsonValue && aCoordinates.Count >= 2)
            {
                double dLon = (double)aCoordinates[0];
                double dLat = (double)aCoordinates[1];
                aExtent[0] = Math.Min(aExtent[0], dLat);
                aExtent[1] = Math.Min(aExtent[1], dLon);
                aExtent[2] = Math.Max(aExtent[2], dLat);
                aExtent[3] = Math.Max(aExtent[3], dLon);
                return;
            }
            foreach (JsonNode oChild in aCoordinates)
            {
                Extend(oChild, aExtent);
            }
        }

        /// <summary>geo/FeatureGet?id&fid&MapID: one stored feature, or 404.</summary>
        private void OnGetFeature(ServerRequest oRequest)
        {
            JsonObject oStored = ReadFeatures(oRequest.Query("MapID"), oRequest.Query("id"));
            JsonArray aFeatures = oStored?["features"] as JsonArray;
            int nIndex = aFeatures == null ? -1 : IndexOfFeature(aFeatures, oRequest.Query("fid"));
            if (nIndex < 0)
            {
                oRequest.Error(404, "notFound", "No feature " + oRequest.Query("fid"));
                return;
            }
            oRequest.Json(aFeatures[nIndex].DeepClone());
        }

        /// <summary>
        /// geo/FeaturesInsertDx|FeaturesUpdateDx/{table}?MapID (POST {"features":[…]}): stores
        /// each feature by its id, {}. An update of a feature that is not stored gets code 400,
        /// which the client takes as an object deleted by someone else.
        /// </summary>
        private void OnSaveFeatures(ServerRequest oRequest, bool bUpdate)
        {
            string szMapID = oRequest.Query("MapID");
            string szTableID = oRequest.Param("table");
            JsonObject oStored = ReadFeatures(szMapID, szTableID);
            JsonArray aPosted = oRequest.BodyJson()?["features"] as JsonArray;
            if (oStored == null || aPosted == null)
            {
                oRequest.Error(oStored == null ? 404 : 400, "invalid", oStored == null ? "No table " + szTableID : "No features posted");
                return;
            }
            JsonArray aFeatures = (JsonArray)oStored["features"];
            foreach (JsonNode oFeature in aPosted)
            {
                string szID = (string)oFeature?["id"];
                if (string.IsNullOrEmpty(szID))
                {
                    continue;
                }
                int nIndex = IndexOfFeature(aFeatures, szID);
                if (bUpdate && nIndex < 0)
                {
                    oRequest.Error(400, "notFound", "File not found.");
                    return;
                }
                if (nIndex >= 0)
                {
                    aFeatures[nIndex] = oFeature.DeepClone();
                }
                else
                {
                    aFeatures.Add(oFeature.DeepClone());
                }
            }
            m_oStore.Write(oStored, "features", szMapID, szTableID + ".json");
            oRequest.Json(new JsonObject());
        }

        /// <summary>geo/FeaturesDeleteDx/{table}?MapID (POST {"featureIds":[…]}): removes them, {}.</summary>
        private void OnDeleteFeatures(ServerRequest oRequest)
        {
            string szMapID = oRequest.Query("MapID");
            string szTableID = oRequest.Param("table");
            JsonObject oStored = ReadFeatures(szMapID, szTableID);
            JsonArray aIDs = oRequest.BodyJson()?["featureIds"] as JsonArray;
            if (oStored == null || aIDs == null)
            {
                oRequest.Error(oStored == null ? 404 : 400, "invalid", oStored == null ? "No table " + szTableID : "No featureIds posted");
                return;
            }
            JsonArray aFeatures = (JsonArray)oStored["features"];
            foreach (JsonNode oID in aIDs)
            {
                int nIndex = IndexOfFeature(aFeatures, (string)oID);
                if (nIndex >= 0)
                {
                    aFeatures.RemoveAt(nIndex);
                }
            }
            m_oStore.Write(oStored, "features", szMapID, szTableID + ".json");
            oRequest.Json(new JsonObject());
        }

        /// <summary>
        /// geo/Status?MapID[&Device&LocalTime&Lon&Lat] (POST): {"unread":n}, n = the user's
        /// notifications (notifications/<user>.json) not marked read.
        /// </summary>
        private void OnStatus(ServerRequest oRequest)
        {
            int nUnread = 0;
            JsonArray aNotes = m_oStore.Read("notifications", oRequest.m_szUser + ".json")?["notifications"] as JsonArray;
            if (aNotes != null)
            {
                foreach (JsonNode oNote in aNotes)
                {
                    string szRead = oNote?["read"]?.ToString() ?? "";
                    if (szRead != "1" && !szRead.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        nUnread++;
                    }
                }
            }
            oRequest.Json(new JsonObject { ["unread"] = nUnread });
        }

        /// <summary>geo/MTile, geo/GTile/{table}: a blank tile (the renderer is not rebuilt).</summary>
        private void OnTile(ServerRequest oRequest)
        {
            oRequest.Send(200, "image/png", g_aBlankTile);
        }
    }
}
