// Stand-in for the app's server (none can be had here): the data dictionary routes of its "AWS"
// mode, as the client calls them (db/AppData.cs, db/AppData.UrlsAndProjects.cs,
// db/AppData.Dictionaries.cs, reached from the settings page's bridge,
// Droid/WebSettingsViewRenderer.cs): the dictionary list, a dictionary, its copy and update, and
// the create, update, delete and reorder of its systems, components, component attributes and pick
// lists. A dictionary is kept whole, its items nested in it, in dictionaries/<uuid>.json:
// {id,name,description,
// systems:[{id,name,dictionaryId,…,components:[{id,name,systemId,…,attributes:[{id,name,
// componentId,…,pickLists:[{id,name,attributeId,…}]}]}]}]}. A new item names its parent by that
// key; the client picks every item's uuid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace PointManServer
{
    public partial class Server
    {
        /// <summary>The lists items are nested in, from a dictionary down.</summary>
        private static readonly string[] g_aDictionaryLists = { "systems", "components", "attributes", "pickLists" };

        private void AddDictionaryRoutes()
        {
            AddRoute("GET", "api/rest/dictionaries", true, OnGetDictionaries);
            AddRoute("PUT", "api/rest/dictionaries", true, OnUpdateDictionary);
            AddRoute("GET", "api/rest/dictionaries/{uuid}", true, OnGetDictionary);
            AddRoute("POST", "api/rest/dictionaries/copy/{uuid}", true, OnCopyDictionary);
            AddRoute("PUT", "api/rest/dictionaries/{uuid}/reorderSystems", true, oRequest => OnReorderDictionaryItems(oRequest, "systems"));
            AddDictionaryItemRoutes("systems", "dictionaryId", "systems");
            AddRoute("PUT", "api/rest/systems/{uuid}/reorderComponents", true, oRequest => OnReorderDictionaryItems(oRequest, "components"));
            AddDictionaryItemRoutes("components", "systemId", "components");
            AddRoute("PUT", "api/rest/components/{uuid}/reorderAttributes", true, oRequest => OnReorderDictionaryItems(oRequest, "attributes"));
            AddDictionaryItemRoutes("component-attributes", "componentId", "attributes");
            AddDictionaryItemRoutes("pick-lists", "attributeId", "pickLists");
        }

        /// <summary>POST rest/{szRoute}, PUT and DELETE rest/{szRoute}/{uuid}.</summary>
        private void AddDictionaryItemRoutes(string szRoute, string szParentKey, string szList)
        {
            AddRoute("POST", "api/rest/" + szRoute, true, oRequest => OnNewDictionaryItem(oRequest, szParentKey, szList));
            AddRoute("PUT", "api/rest/" + szRoute + "/{uuid}", true, OnUpdateDictionaryItem);
            AddRoute("DELETE", "api/rest/" + szRoute + "/{uuid}", true, OnDeleteDictionaryItem);
        }

        /// <summary>Every stored dictionary.</summary>
        private List<JsonObject> Dictionaries()
        {
            string szDir = m_oStore.PathOf("dictionaries");
            List<string> aFiles = Directory.Exists(szDir) ? Directory.GetFiles(szDir, "*.json").ToList() : new List<string>();
            aFiles.Sort(StringComparer.Ordinal);
            return aFiles.Select(o => m_oStore.ReadObject("dictionaries", Path.GetFileName(o))).ToList();
        }

        /// <summary>
        /// An item of the dictionaries (a dictionary itself too) by its id, with the dictionary
        /// holding it and the list it is in (null for a dictionary); null when there is none.
        /// </summary>
        private JsonObject FindDictionaryItem(string szID, out JsonObject oDictionary, out JsonArray aList)
        {
            foreach (JsonObject oDict in Dictionaries())
            {
                oDictionary = oDict;
                aList = null;
                JsonObject oFound = (string)oDict["id"] == szID ? oDict : FindNested(oDict, szID, ref aList);
                if (oFound != null)
                {
                    return oFound;
                }
            }
            oDictionary = null;
            aList = null;
            return null;
        }

        private static JsonObject FindNested(JsonObject oParent, string szID, ref JsonArray aList)
        {
            foreach (string szList in g_aDictionaryLists)
            {
                foreach (JsonObject oChild in (oParent[szList] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    if ((string)oChild["id"] == szID)
                    {
                        aList = (JsonArray)oParent[szList];
                        return oChild;
                    }
                    JsonObject oFound = FindNested(oChild, szID, ref aList);
                    if (oFound != null)
                    {
                        return oFound;
                    }
                }
            }
            return null;
        }

        private void WriteDictionary(JsonObject oDictionary)
        {
            m_oStore.Write(oDictionary, "dictionaries", (string)oDictionary["id"] + ".json");
        }

        /// <summary>
        /// rest/dictionaries?flat=true: the dictionaries, without their items when flat,
        /// [{id,name,description}].
        /// </summary>
        private void OnGetDictionaries(ServerRequest oRequest)
        {
            JsonArray aList = new JsonArray();
            foreach (JsonObject oDict in Dictionaries())
            {
                if (oRequest.Query("flat") == "true")
                {
                    g_aDictionaryLists.ToList().ForEach(o => oDict.Remove(o));
                }
                aList.Add(oDict);
            }
            oRequest.Json(aList);
        }

        /// <summary>rest/dictionaries/{uuid}: the dictionary with its items, or 404.</summary>
        private void OnGetDictionary(ServerRequest oRequest)
        {
            ReplyStored(oRequest, "dictionary " + oRequest.Param("uuid"), "dictionaries", oRequest.Param("uuid") + ".json");
        }

        /// <summary>
        /// rest/dictionaries/copy/{uuid} (POST {[id,]name,…}): a copy of the dictionary under the
        /// body's members, every item with a new id and its parent's new id; the copy.
        /// </summary>
        private void OnCopyDictionary(ServerRequest oRequest)
        {
            JsonObject oSource = m_oStore.Read("dictionaries", oRequest.Param("uuid") + ".json") as JsonObject;
            JsonObject oBody = oRequest.BodyJson() as JsonObject ?? new JsonObject();
            if (oSource == null)
            {
                oRequest.Error(404, "notFound", "No dictionary " + oRequest.Param("uuid"));
                return;
            }
            JsonObject oCopy = (JsonObject)oSource.DeepClone();
            oCopy["id"] = Guid.NewGuid().ToString();
            foreach (KeyValuePair<string, JsonNode> oMember in oBody.Where(o => !g_aDictionaryLists.Contains(o.Key)).ToList())
            {
                oCopy[oMember.Key] = oMember.Value?.DeepClone();
            }
            if (m_oStore.PathOf("dictionaries", (string)oCopy["id"] + ".json") == null || FindDictionaryItem((string)oCopy["id"], out _, out _) != null)
            {
                oRequest.Error(409, "invalid", "Dictionary " + (string)oCopy["id"] + " exists");
                return;
            }
            RenewIds(oCopy);
            WriteDictionary(oCopy);
            oRequest.Json(oCopy, 201);
        }

        /// <summary>Gives the items under oParent new ids, each naming its parent's.</summary>
        private static void RenewIds(JsonObject oParent)
        {
            for (int i = 0; i < g_aDictionaryLists.Length; i++)
            {
                foreach (JsonObject oChild in (oParent[g_aDictionaryLists[i]] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    oChild["id"] = Guid.NewGuid().ToString();
                    oChild[new[] { "dictionaryId", "systemId", "componentId", "attributeId" }[i]] = (string)oParent["id"];
                    RenewIds(oChild);
                }
            }
        }

        /// <summary>
        /// Copies the body's members onto an item, all but its id and its nested lists.
        /// </summary>
        private static void MergeItem(JsonObject oItem, JsonObject oBody)
        {
            foreach (KeyValuePair<string, JsonNode> oMember in oBody.Where(o => o.Key != "id" && !g_aDictionaryLists.Contains(o.Key)).ToList())
            {
                oItem[oMember.Key] = oMember.Value?.DeepClone();
            }
        }

        /// <summary>rest/dictionaries (PUT {id,name,…}): updates the dictionary's own members; the dictionary.</summary>
        private void OnUpdateDictionary(ServerRequest oRequest)
        {
            JsonObject oBody = oRequest.BodyJson() as JsonObject ?? new JsonObject();
            JsonObject oDict = m_oStore.Read("dictionaries", ((string)oBody["id"] ?? "") + ".json") as JsonObject;
            if (oDict == null)
            {
                oRequest.Error(404, "notFound", "No dictionary " + (string)oBody["id"]);
                return;
            }
            MergeItem(oDict, oBody);
            WriteDictionary(oDict);
            oRequest.Json(oDict);
        }

        /// <summary>
        /// rest/systems|components|component-attributes|pick-lists (POST {id,name,<parent key>,…}):
        /// adds the item to its parent (a dictionary, system, component or attribute); the item.
        /// 404 without the parent, 409 when the id is taken.
        /// </summary>
        private void OnNewDictionaryItem(ServerRequest oRequest, string szParentKey, string szList)
        {
            JsonObject oItem = oRequest.BodyJson() as JsonObject ?? new JsonObject();
            string szID = (string)oItem["id"] ?? "";
            JsonObject oDictionary;
            JsonArray aList;
            JsonObject oParent = FindDictionaryItem((string)oItem[szParentKey] ?? "", out oDictionary, out aList);
            if (oParent == null || szID.Length == 0 || FindDictionaryItem(szID, out _, out _) != null)
            {
                oRequest.Error(oParent == null ? 404 : 409, "invalid", oParent == null ? "No " + szParentKey + " " + (string)oItem[szParentKey] : "Item " + szID + " exists");
                return;
            }
            if (!(oParent[szList] is JsonArray))
            {
                oParent[szList] = new JsonArray();
            }
            ((JsonArray)oParent[szList]).Add(oItem.DeepClone());
            WriteDictionary(oDictionary);
            oRequest.Json(oItem, 201);
        }

        /// <summary>rest/{kind}/{uuid} (PUT {id,name,…}): updates the item's own members; the item.</summary>
        private void OnUpdateDictionaryItem(ServerRequest oRequest)
        {
            JsonObject oDictionary;
            JsonArray aList;
            JsonObject oItem = FindDictionaryItem(oRequest.Param("uuid"), out oDictionary, out aList);
            if (aList == null)
            {
                oRequest.Error(404, "notFound", "No item " + oRequest.Param("uuid"));
                return;
            }
            MergeItem(oItem, oRequest.BodyJson() as JsonObject ?? new JsonObject());
            WriteDictionary(oDictionary);
            oRequest.Json(oItem);
        }

        /// <summary>rest/{kind}/{uuid} (DELETE): removes the item with what is nested in it, {}.</summary>
        private void OnDeleteDictionaryItem(ServerRequest oRequest)
        {
            JsonObject oDictionary;
            JsonArray aList;
            JsonObject oItem = FindDictionaryItem(oRequest.Param("uuid"), out oDictionary, out aList);
            if (aList == null)
            {
                oRequest.Error(404, "notFound", "No item " + oRequest.Param("uuid"));
                return;
            }
            aList.Remove(oItem);
            WriteDictionary(oDictionary);
            oRequest.Json(new JsonObject());
        }

        /// <summary>
        /// rest/dictionaries/{uuid}/reorderSystems, rest/systems/{uuid}/reorderComponents,
        /// rest/components/{uuid}/reorderAttributes (PUT [ids or {id,…}]): puts the parent's items
        /// in that order, those not named after them as they were; the parent.
        /// </summary>
        private void OnReorderDictionaryItems(ServerRequest oRequest, string szList)
        {
            JsonObject oDictionary;
            JsonArray aList;
            JsonObject oParent = FindDictionaryItem(oRequest.Param("uuid"), out oDictionary, out aList);
            JsonArray aOrder = oRequest.BodyJson() as JsonArray;
            if (oParent == null || aOrder == null)
            {
                oRequest.Error(oParent == null ? 404 : 422, "invalid", oParent == null ? "No item " + oRequest.Param("uuid") : "No order");
                return;
            }
            List<string> aIDs = aOrder.Select(o => o is JsonObject ? (string)o["id"] : o?.ToString()).ToList();
            List<JsonNode> aItems = (oParent[szList] as JsonArray ?? new JsonArray()).ToList();
            List<JsonNode> aSorted = aItems.OrderBy(o => aIDs.IndexOf((string)o?["id"]) is int n && n >= 0 ? n : aIDs.Count).ToList();
            JsonArray aNew = new JsonArray();
            foreach (JsonNode oItem in aSorted)
            {
                oItem.Parent.AsArray().Remove(oItem);
                aNew.Add(oItem);
            }
            oParent[szList] = aNew;
            WriteDictionary(oDictionary);
            oRequest.Json(oParent);
        }
    }
}
