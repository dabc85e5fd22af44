// Stand-in for the app's server (none can be had here): the per-service routes of its "AWS" mode. A
// user whose record in users.json holds "services": true gets a services table at sign-in, every
// base on this server, and the client then calls these routes: projects and their workspaces
// (ui/WebProjectsView.cs, db/AppData.UrlsAndProjects.cs), the WFS feature query and the WMS tile
// query of a project's layer (db/AppData.UrlsAndProjects.cs), features and filled forms
// (rest/features), the forms of a project (db/AppData.SearchNotificationsForms.cs), and the feature
// search (search/features…, db/AppData.SearchNotificationsForms.cs). A project is a map of maps/
// that names its data dictionary ("dataDictionaryId"); its features are kept as the TE maps' are
// (features/<map>/<table>.json), its filled forms in formdata/<map>/records.json, its workspace in
// workspaces.json. The tile is blank, as for TE. The data dictionary routes are in
// Server.Dictionaries.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PointManServer
{
    public partial class Server
    {
        private void AddAwsRoutes()
        {
            AddRoute("POST", "api/rest/projects/geo", true, OnNewWorkspace);
            AddRoute("DELETE", "api/rest/projects/{uuid}/geo", true, OnDeleteWorkspace);
            AddRoute("POST", "api/rest/projects", true, OnNewProject);
            AddRoute("PUT", "api/rest/projects", true, OnUpdateProject);
            AddRoute("DELETE", "api/rest/projects/{uuid}", true, OnDeleteProject);
            AddRoute("GET", "api/rest/projects/{uuid}/folders/{group}/layers/{layer}/geo/wfs", true, OnWfsGetFeature);
            AddRoute("GET", "api/rest/projects/{uuid}/folders/{group}/layers/{layer}/geo/wmsquery", false, OnTile);
            AddRoute("POST", "api/rest/features", true, OnSaveRestFeature);
            AddRoute("DELETE", "api/rest/features/{id}", true, OnDeleteRestFeature);
            AddRoute("GET", "api/rest/forms/project/{uuid}", true, OnGetProjectForms);
            AddRoute("GET", "api/rest/forms/rendered/{id}", true, OnGetRenderedForm);
            AddRoute("POST", "api/search/features", true, OnSearchFeatures);
            AddRoute("POST", "api/search/features/agg/fields", true, OnSearchFields);
            AddRoute("POST", "api/search/features/agg/suggestions", true, OnSearchSuggestions);
            AddRoute("POST", "api/search/features/agg/fieldvalues/{field}", true, OnSearchFieldValues);
        }

        /// <summary>
        /// The services table a user with "services" gets at sign-in (db/AppDataLogin.cs
        /// onGetServicesComplete): every base is this server; the client appends "/" to the
        /// project and search bases, so they are given without it.
        /// </summary>
        private JsonObject AwsServices()
        {
            string szBase = BaseUrl;
            string szBare = szBase.TrimEnd('/');
            return new JsonObject
            {
                ["mapfile"] = szBase,
                ["searchreport"] = szBase,
                ["htmlform"] = szBase,
                ["notification"] = szBase,
                ["project"] = szBare,
                ["search"] = szBare,
                ["dictionary"] = szBase
            };
        }

        /// <summary>True when the user's record holds "services": true.</summary>
        private bool HasServices(string szUser)
        {
            JsonObject oUsers = Users();
            string szName = szUser == null ? null : FindUser(oUsers, szUser);
            return szName != null && (bool?)oUsers[szName]["services"] == true;
        }

        /// <summary>The ids of the maps of maps/ that are projects (those naming a data dictionary).</summary>
        private List<string> ProjectMaps()
        {
            List<string> aMaps = new List<string>();
            string szDir = m_oStore.PathOf("maps");
            if (Directory.Exists(szDir))
            {
                foreach (string szFile in Directory.GetFiles(szDir, "*.txt"))
                {
                    JsonNode oMap = m_oStore.Read("maps", Path.GetFileName(szFile));
                    if (oMap?["dataDictionaryId"] != null)
                    {
                        aMaps.Add((string)oMap["id"]);
                    }
                }
            }
            return aMaps;
        }

        /// <summary>The map of a project by the project's uuid, or null.</summary>
        private JsonObject FindProject(string szProjectUUID)
        {
            foreach (string szMapID in ProjectMaps())
            {
                JsonObject oMap = (JsonObject)m_oStore.Read("maps", szMapID + ".txt");
                if ((string)oMap["uuid"] == szProjectUUID)
                {
                    return oMap;
                }
            }
            return null;
        }

        /// <summary>The id of a map's layer given by its uuid (as the AWS client names layers), or null.</summary>
        private string LayerOfUuid(string szMapID, string szLayerUUID)
        {
            JsonArray aLayers = m_oStore.Read("maps", szMapID + ".txt")?["layers"] as JsonArray;
            foreach (JsonNode oLayer in aLayers ?? new JsonArray())
            {
                if (szLayerUUID.Length > 0 && (string)oLayer?["uuid"] == szLayerUUID)
                {
                    return (string)oLayer["id"];
                }
            }
            return null;
        }

        /// <summary>
        /// rest/projects/geo (POST {workspace:{name,namespace}}): keeps the workspace by its name
        /// in workspaces.json; 409 when the name is taken.
        /// </summary>
        private void OnNewWorkspace(ServerRequest oRequest)
        {
            JsonObject oWorkspace = oRequest.BodyJson()?["workspace"] as JsonObject;
            string szName = (string)oWorkspace?["name"] ?? "";
            JsonObject oWorkspaces = m_oStore.ReadObject("workspaces.json");
            if (szName.Length == 0 || oWorkspaces[szName] != null)
            {
                oRequest.Error(szName.Length == 0 ? 422 : 409, "invalid", szName.Length == 0 ? "No workspace name" : "Workspace " + szName + " exists");
                return;
            }
            oWorkspaces[szName] = new JsonObject { ["name"] = szName, ["namespace"] = (string)oWorkspace["namespace"] ?? "", ["project"] = "" };
            m_oStore.Write(oWorkspaces, "workspaces.json");
            oRequest.Json(new JsonObject { ["workspace"] = oWorkspaces[szName].DeepClone() }, 201);
        }

        /// <summary>rest/projects/{uuid}/geo (DELETE): removes the project's workspace, {}.</summary>
        private void OnDeleteWorkspace(ServerRequest oRequest)
        {
            JsonObject oWorkspaces = m_oStore.ReadObject("workspaces.json");
            string szName = oWorkspaces.Where(o => (string)o.Value?["project"] == oRequest.Param("uuid")).Select(o => o.Key).FirstOrDefault();
            if (szName == null)
            {
                oRequest.Error(404, "notFound", "No workspace of project " + oRequest.Param("uuid"));
                return;
            }
            oWorkspaces.Remove(szName);
            m_oStore.Write(oWorkspaces, "workspaces.json");
            oRequest.Json(new JsonObject());
        }

        /// <summary>
        /// rest/projects (POST {id,name,description,dataDictionaryId}): a new project, the map
        /// "p<uuid without hyphens>_<name>" (the map id db/ProjectReader.cs getProjectUUID reads
        /// the uuid from) with no layers yet, tied to the workspace of its name. Listed by geo/maps
        /// from then on.
        /// </summary>
        private void OnNewProject(ServerRequest oRequest)
        {
            JsonObject oBody = oRequest.BodyJson() as JsonObject ?? new JsonObject();
            string szUUID = (string)oBody["id"] ?? "";
            string szName = (string)oBody["name"] ?? "";
            if (!Guid.TryParse(szUUID, out Guid oUUID) || szName.Length == 0 || FindProject(szUUID) != null)
            {
                oRequest.Error(422, "invalid", "A project needs a new uuid and a name");
                return;
            }
            string szMapID = "p" + oUUID.ToString("N") + "_" + Regex.Replace(szName, "[^A-Za-z0-9_]", "_");
            JsonObject oMap = new JsonObject
            {
                ["id"] = szMapID,
                ["uuid"] = szUUID,
                ["name"] = szName,
                ["description"] = (string)oBody["description"] ?? "",
                ["dataDictionaryId"] = (string)oBody["dataDictionaryId"] ?? "",
                ["layers"] = new JsonArray()
            };
            m_oStore.Write(oMap, "maps", szMapID + ".txt");
            JsonObject oWorkspaces = m_oStore.ReadObject("workspaces.json");
            if (oWorkspaces[szName] is JsonObject oWorkspace)
            {
                oWorkspace["project"] = szUUID;
                m_oStore.Write(oWorkspaces, "workspaces.json");
            }
            oRequest.Json(oMap, 201);
        }

        /// <summary>rest/projects (PUT {id[,name],description}): updates the project, which it answers.</summary>
        private void OnUpdateProject(ServerRequest oRequest)
        {
            JsonObject oBody = oRequest.BodyJson() as JsonObject ?? new JsonObject();
            JsonObject oMap = FindProject((string)oBody["id"] ?? "");
            if (oMap == null)
            {
                oRequest.Error(404, "notFound", "No project " + (string)oBody["id"]);
                return;
            }
            foreach (string szMember in new[] { "name", "description" })
            {
                if (oBody[szMember] != null)
                {
                    oMap[szMember] = (string)oBody[szMember];
                }
            }
            m_oStore.Write(oMap, "maps", (string)oMap["id"] + ".txt");
            oRequest.Json(oMap);
        }

        /// <summary>rest/projects/{uuid} (DELETE): removes the project's map and its features, {}.</summary>
        private void OnDeleteProject(ServerRequest oRequest)
        {
            JsonObject oMap = FindProject(oRequest.Param("uuid"));
            if (oMap == null)
            {
                oRequest.Error(404, "notFound", "No project " + oRequest.Param("uuid"));
                return;
            }
            string szMapID = (string)oMap["id"];
            File.Delete(m_oStore.PathOf("maps", szMapID + ".txt"));
            foreach (string szDir in new[] { m_oStore.PathOf("maps", szMapID), m_oStore.PathOf("features", szMapID) })
            {
                if (Directory.Exists(szDir))
                {
                    Directory.Delete(szDir, true);
                }
            }
            oRequest.Json(new JsonObject());
        }

        /// <summary>
        /// rest/projects/{uuid}/folders/{group}/layers/{layer}/geo/wfs?…&cql_filter=BBOX(geom,…)
        /// or IN('fid')&count&startIndex: the stored features of the layer's table in the box (the
        /// client's order, latMin,lonMin,latMax,lonMax, as for TE) or with that id, paged, as a
        /// GeoJSON FeatureCollection.
        /// </summary>
        private void OnWfsGetFeature(ServerRequest oRequest)
        {
            JsonObject oMap = FindProject(oRequest.Param("uuid"));
            string szMapID = (string)oMap?["id"] ?? "";
            string szLayerID = oMap == null ? null : LayerOfUuid(szMapID, oRequest.Param("layer"));
            string szTableID = szLayerID == null ? null : (string)m_oStore.Read("maps", szMapID, "layer", szLayerID + ".txt")?["datasources"]?[0]?["id"];
            JsonObject oStored = szTableID == null ? null : ReadFeatures(szMapID, szTableID);
            if (oStored == null)
            {
                oRequest.Error(404, "notFound", "No layer " + oRequest.Param("layer"));
                return;
            }
            string szFilter = oRequest.Query("cql_filter");
            Match oBox = Regex.Match(szFilter, @"^BBOX\(geom,(.*)\)$");
            Match oIn = Regex.Match(szFilter, @"^IN\('(.*)'\)$");
            AnswerFeatures(oRequest, (JsonArray)oStored["features"], oBox.Success ? ParseBox(oBox.Groups[1].Value) : null,
                oIn.Success ? (Func<JsonNode, bool>)(o => (string)o?["id"] == oIn.Groups[1].Value) : null);
        }

        /// <summary>
        /// The project map holding a feature's table, named by the feature id "<table>.<n>" (the
        /// ids the client gives, as for TE), or null.
        /// </summary>
        private string MapOfFeature(string szFeatureID, out string szTableID)
        {
            int nDot = szFeatureID.LastIndexOf('.');
            szTableID = nDot > 0 ? szFeatureID.Substring(0, nDot) : "";
            foreach (string szMapID in ProjectMaps())
            {
                if (szTableID.Length > 0 && FindTableLayer(szMapID, szTableID) != null)
                {
                    return szMapID;
                }
            }
            return null;
        }

        /// <summary>
        /// rest/features (POST): a feature (a GeoJSON Feature, new or updated) is stored in its
        /// table; a filled form (the DTO of ui/SaveImageAsync.cs writeAwsFormDtoFile: id, layerId,
        /// featureLayerId, featureId, projectId, formId, fileId, geometry) in its project's
        /// formdata/<map>/records.json. Answers what it stored.
        /// </summary>
        private void OnSaveRestFeature(ServerRequest oRequest)
        {
            JsonObject oBody = oRequest.BodyJson() as JsonObject;
            string szID = (string)oBody?["id"] ?? "";
            if (oBody?["formId"] != null)
            {
                string szMapID = (string)FindProject((string)oBody["projectId"] ?? "")?["id"];
                if (szMapID == null || szID.Length == 0)
                {
                    oRequest.Error(404, "notFound", "No project " + (string)oBody["projectId"]);
                    return;
                }
                JsonObject oRecords = ReadFormRecords(szMapID);
                JsonArray aRecords = (JsonArray)oRecords["records"];
                aRecords.Remove(aRecords.FirstOrDefault(o => (string)o?["id"] == szID));
                aRecords.Add(oBody.DeepClone());
                m_oStore.Write(oRecords, "formdata", szMapID, "records.json");
                oRequest.Json(oBody, 201);
                return;
            }
            string szTableID;
            string szFeatureMap = MapOfFeature(szID, out szTableID);
            if (szFeatureMap == null)
            {
                oRequest.Error(404, "notFound", "No layer for feature " + szID);
                return;
            }
            JsonObject oStored = ReadFeatures(szFeatureMap, szTableID);
            JsonArray aFeatures = (JsonArray)oStored["features"];
            int nIndex = IndexOfFeature(aFeatures, szID);
            if (nIndex >= 0)
            {
                aFeatures[nIndex] = oBody.DeepClone();
            }
            else
            {
                aFeatures.Add(oBody.DeepClone());
            }
            m_oStore.Write(oStored, "features", szFeatureMap, szTableID + ".json");
            oRequest.Json(oBody, 201);
        }

        /// <summary>
        /// rest/features/{id} (DELETE): removes the feature of that id, or the filled forms whose id
        /// or form id it is (the client names the master form here), {}; 404 when there is none.
        /// </summary>
        private void OnDeleteRestFeature(ServerRequest oRequest)
        {
            string szID = oRequest.Param("id");
            bool bFound = false;
            foreach (string szMapID in ProjectMaps())
            {
                JsonObject oRecords = ReadFormRecords(szMapID);
                JsonArray aRecords = (JsonArray)oRecords["records"];
                List<JsonNode> aGone = aRecords.Where(o => (string)o?["id"] == szID || (string)o?["formId"] == szID).ToList();
                aGone.ForEach(o => aRecords.Remove(o));
                if (aGone.Count > 0)
                {
                    m_oStore.Write(oRecords, "formdata", szMapID, "records.json");
                    bFound = true;
                }
            }
            string szTableID;
            string szFeatureMap = MapOfFeature(szID, out szTableID);
            JsonObject oStored = szFeatureMap == null ? null : ReadFeatures(szFeatureMap, szTableID);
            int nIndex = oStored == null ? -1 : IndexOfFeature((JsonArray)oStored["features"], szID);
            if (nIndex >= 0)
            {
                ((JsonArray)oStored["features"]).RemoveAt(nIndex);
                m_oStore.Write(oStored, "features", szFeatureMap, szTableID + ".json");
                bFound = true;
            }
            if (!bFound)
            {
                oRequest.Error(404, "notFound", "No feature " + szID);
                return;
            }
            oRequest.Json(new JsonObject());
        }

        /// <summary>rest/forms/project/{uuid}?configs=true: the project's master forms, {"forms":[…]} as MasterForm gives them.</summary>
        private void OnGetProjectForms(ServerRequest oRequest)
        {
            JsonObject oMap = FindProject(oRequest.Param("uuid"));
            if (oMap == null)
            {
                oRequest.Error(404, "notFound", "No project " + oRequest.Param("uuid"));
                return;
            }
            oRequest.Json(ReadForms((string)oMap["id"]));
        }

        /// <summary>
        /// rest/forms/rendered/{id}?css=false&libs=false: the master form's HTML, as stored in the
        /// map file its fileId names (the renderer is not rebuilt, as for pdf/ToHtml).
        /// </summary>
        private void OnGetRenderedForm(ServerRequest oRequest)
        {
            foreach (string szMapID in ProjectMaps())
            {
                JsonObject oForm = FindForm(szMapID, oRequest.Param("id"));
                byte[] aHtml = oForm == null ? null : ReadFileBytes((string)oForm["fileId"] ?? "");
                if (aHtml != null)
                {
                    oRequest.Send(200, "text/html; charset=utf-8", aHtml);
                    return;
                }
            }
            oRequest.Error(404, "notFound", "No master form " + oRequest.Param("id"));
        }

        /// <summary>
        /// The stored features of every table of the project the search body names
        /// ({"projectId",…}; the page script that sends it is not in the repo, so this is the
        /// stand-in's form), or null when there is no such project.
        /// </summary>
        private List<JsonNode> SearchedFeatures(JsonObject oBody)
        {
            JsonObject oMap = FindProject((string)oBody?["projectId"] ?? "");
            string szDir = oMap == null ? null : m_oStore.PathOf("features", (string)oMap["id"]);
            if (szDir == null)
            {
                return null;
            }
            List<JsonNode> aFeatures = new List<JsonNode>();
            foreach (string szFile in Directory.Exists(szDir) ? Directory.GetFiles(szDir, "*.json") : new string[0])
            {
                aFeatures.AddRange((m_oStore.Read("features", (string)oMap["id"], Path.GetFileName(szFile))?["features"] as JsonArray ?? new JsonArray()).Where(o => o != null));
            }
            return aFeatures;
        }

        /// <summary>The property values of a feature as text, by property name.</summary>
        private static IEnumerable<KeyValuePair<string, string>> Properties(JsonNode oFeature)
        {
            foreach (KeyValuePair<string, JsonNode> oEntry in oFeature["properties"] as JsonObject ?? new JsonObject())
            {
                yield return new KeyValuePair<string, string>(oEntry.Key, oEntry.Value is JsonValue ? oEntry.Value.ToString() : "");
            }
        }

        /// <summary>Replies 404 for a search that names no project, and says whether it did.</summary>
        private static bool NoProject(ServerRequest oRequest, List<JsonNode> aFeatures)
        {
            if (aFeatures == null)
            {
                oRequest.Error(404, "notFound", "No project");
            }
            return aFeatures == null;
        }

        /// <summary>
        /// search/features (POST {"projectId","query","from","size"}): the project's features with
        /// every word of the query in some property value (any case), paged:
        /// {"total":n,"features":[…]}.
        /// </summary>
        private void OnSearchFeatures(ServerRequest oRequest)
        {
            JsonObject oBody = oRequest.BodyJson() as JsonObject;
            List<JsonNode> aFeatures = SearchedFeatures(oBody);
            if (NoProject(oRequest, aFeatures))
            {
                return;
            }
            string[] aWords = ((string)oBody["query"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            List<JsonNode> aFound = aFeatures.Where(o => aWords.All(w => Properties(o).Any(p => p.Value.Contains(w, StringComparison.OrdinalIgnoreCase)))).ToList();
            int nFrom = (int?)oBody["from"] ?? 0;
            int nSize = (int?)oBody["size"] ?? int.MaxValue;
            oRequest.Json(new JsonObject
            {
                ["total"] = aFound.Count,
                ["features"] = new JsonArray(aFound.Skip(nFrom).Take(nSize).Select(o => o.DeepClone()).ToArray())
            });
        }

        /// <summary>
        /// search/features/agg/fields (POST {"projectId"}): the property names of the project's
        /// features and how many features have each, {"fields":[{name,count}]}.
        /// </summary>
        private void OnSearchFields(ServerRequest oRequest)
        {
            List<JsonNode> aFeatures = SearchedFeatures(oRequest.BodyJson() as JsonObject);
            if (NoProject(oRequest, aFeatures))
            {
                return;
            }
            JsonArray aFields = new JsonArray();
            foreach (IGrouping<string, KeyValuePair<string, string>> oField in aFeatures.SelectMany(Properties).GroupBy(p => p.Key).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                aFields.Add(new JsonObject { ["name"] = oField.Key, ["count"] = oField.Count() });
            }
            oRequest.Json(new JsonObject { ["fields"] = aFields });
        }

        /// <summary>
        /// search/features/agg/suggestions (POST {"projectId","query"[,"size"]}): the distinct
        /// property values that start with the query (any case), sorted, at most size (10):
        /// {"suggestions":[…]}.
        /// </summary>
        private void OnSearchSuggestions(ServerRequest oRequest)
        {
            JsonObject oBody = oRequest.BodyJson() as JsonObject;
            List<JsonNode> aFeatures = SearchedFeatures(oBody);
            if (NoProject(oRequest, aFeatures))
            {
                return;
            }
            string szPrefix = (string)oBody["query"] ?? "";
            IEnumerable<string> aValues = aFeatures.SelectMany(Properties).Select(p => p.Value)
                .Where(v => v.Length > 0 && v.StartsWith(szPrefix, StringComparison.OrdinalIgnoreCase)).Distinct().OrderBy(v => v, StringComparer.Ordinal);
            oRequest.Json(new JsonObject { ["suggestions"] = new JsonArray(aValues.Take((int?)oBody["size"] ?? 10).Select(v => (JsonNode)v).ToArray()) });
        }

        /// <summary>
        /// search/features/agg/fieldvalues/{field} (POST {"projectId"}): the distinct values of
        /// that property among the project's features and their counts, {"values":[{value,count}]}.
        /// </summary>
        private void OnSearchFieldValues(ServerRequest oRequest)
        {
            List<JsonNode> aFeatures = SearchedFeatures(oRequest.BodyJson() as JsonObject);
            if (NoProject(oRequest, aFeatures))
            {
                return;
            }
            JsonArray aValues = new JsonArray();
            foreach (IGrouping<string, string> oValue in aFeatures.SelectMany(Properties).Where(p => p.Key == oRequest.Param("field")).Select(p => p.Value)
                .GroupBy(v => v).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                aValues.Add(new JsonObject { ["value"] = oValue.Key, ["count"] = oValue.Count() });
            }
            oRequest.Json(new JsonObject { ["values"] = aValues });
        }
    }
}
