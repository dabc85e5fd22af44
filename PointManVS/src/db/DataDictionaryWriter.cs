/*
 * Applies a data dictionary change to one map: Update replaces the geo styles and systems in the
 * map's config.txt, edits, deletes and creates reports, then writes the report index search.txt
 * and the config back. Each report is kept in its own file, named after its id, in the map's
 * search directory. That file holds a pack whose reports array has the report as its first entry.
 * EditReport, DeleteReport and NewReport rewrite or remove that file and keep the search database
 * in step through GeoReader and SearchReportDB. Update runs them as edits, then deletes, then new
 * reports, all sharing one in-memory index object.
 */
using System;
using System.IO;
using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.db
{
    public class DataDictionaryWriter
    {
        /// <summary>
        /// Supplies the map directory that holds config.txt and the search directory that holds
        /// search.txt and the per-report files.
        /// </summary>
        protected AppDataCacheTx m_oCache;
        /// <summary>
        /// Receives each report change: initSearchReport for new reports, modifySearchReport for
        /// edits and deleteSearchReport for deletions.
        /// </summary>
        protected SearchReportDB m_oSearchDB;
        /// <summary>
        /// Turns a report's JSON into the SearchReport that is handed to the search database.
        /// </summary>
        protected GeoReader m_oReader;

        public DataDictionaryWriter(AppDataCacheTx oCache, SearchReportDB oSearchDB, GeoReader oReader)
        {
            m_oCache = oCache;
            m_oSearchDB = oSearchDB;
            m_oReader = oReader; 
        }

        /// <summary>
        /// oConfigArg carries geo_styles, systems, new_reports, edit_reports and delete_reports.
        /// Each edit and new entry is an object with id, system, component and a report whose
        /// insert array lists the field types. Any exception raised directly in this method is
        /// logged and skips the remaining steps, including both writes. Failures inside a single
        /// EditReport, DeleteReport or NewReport call are logged there and do not stop the other
        /// reports.
        /// </summary>
        public void Update(string szMapID, JSONObject oConfigArg)
        {
            try
            {
                JSONArray aGeoStyles = JsonUtils.getArray(oConfigArg, "geo_styles");
                JSONArray aSystems = JsonUtils.getArray(oConfigArg, "systems");
                JSONArray aNewReports = JsonUtils.getArray(oConfigArg, "new_reports");
                JSONArray aEditReports = JsonUtils.getArray(oConfigArg, "edit_reports");
                JSONArray aDeleteReports = JsonUtils.getArray(oConfigArg, "delete_reports");

                string szConfigPath = Path.Combine(m_oCache.getMapDir(szMapID), "config.txt");
                JSONObject oConfig = JsonUtils.ParseFile(szConfigPath);
                // The incoming geo_styles and systems arrays replace the stored ones outright
                // rather than being merged with them.
                oConfig.Put("geo_styles", aGeoStyles);
                oConfig.Put("systems", aSystems);

                JSONObject oReports = null;
                string szReportsPath = Path.Combine(m_oCache.getSearchDir(szMapID), "search.txt");
                if (File.Exists(szReportsPath)) oReports = JsonUtils.ParseFile(szReportsPath);
                // Covers both a missing index file and one that parses to null, starting a fresh
                // index with an empty reports array.
                if (oReports == null)
                {
                    // Initialize if file doesn't exist
                    oReports = new JSONObject();
                    oReports.Put("reports", new JSONArray());
                }

                // Edits run before deletes, and deletes before new reports. An id listed both as
                // an edit and a delete is edited and then removed. An id listed both as a delete
                // and a new report ends up recreated from the template.
                for (int i = 0; i < aEditReports.Count; i++)
                {
                    JSONObject oEditPack = (JSONObject)aEditReports[i];
                    string szEditID = JsonUtils.getString(oEditPack, "id");
                    string szSystem = JsonUtils.getString(oEditPack, "system");
                    string szComponent = JsonUtils.getString(oEditPack, "component");
                    JSONObject oReport = JsonUtils.getChild(oEditPack, "report");
                    EditReport(szMapID, szEditID, szSystem, szComponent, oReport, oReports);
                }

                for (int i = 0; i < aDeleteReports.Count; i++)
                {
                    // Delete entries are plain id strings read by position, not objects like the
                    // edit and new entries.
                    string szDeleteID = JsonUtils.getString(aDeleteReports, i);
                    DeleteReport(szMapID, szDeleteID, oReports);
                }

                for (int i = 0; i < aNewReports.Count; i++)
                {
                    JSONObject oNewPack = (JSONObject)aNewReports[i];
                    string szNewID = JsonUtils.getString(oNewPack, "id");
                    string szSystem = JsonUtils.getString(oNewPack, "system");
                    string szComponent = JsonUtils.getString(oNewPack, "component");
                    JSONObject oReport = JsonUtils.getChild(oNewPack, "report");
                    NewReport(szMapID, szNewID, szSystem, szComponent, oReport, oReports);
                }

                // The index is written before the config, and each overwrites its file because the
                // false argument turns appending off.
                using (StreamWriter oWriter = new StreamWriter(szReportsPath, false))
                {
                    oWriter.Write(oReports.ToString());
                }

                using (StreamWriter oWriter = new StreamWriter(szConfigPath, false))
                {
                    oWriter.Write(oConfig.ToString());
                }
            } 
            catch (Exception oException)
            {
                App.e("DataDictionaryWriter.Update", oException);
            }
        }

        /// <summary>
        /// Rewrites the first report in the id's file so that its shown field types follow the
        /// incoming insert list. Shown types present in the edit take the edit's name, type,
        /// subtype, default and picklist in the insert, column and update entries. Shown types
        /// absent from the edit are removed from all three arrays, and edit types not yet present
        /// are added. All three arrays are then reordered to the edit's order, and the report's
        /// config takes the new system and component.
        /// </summary>
        public void EditReport(string szMapID, string szEditID, string szSystem, string szComponent, JSONObject oEdit, JSONObject oReports)
        {
            try
            {
                // getReportPath throws for an id that resolves outside the search directory; the
                // catch below logs it and the report file is left untouched.
                string szEditPath = getReportPath(m_oCache.getSearchDir(szMapID), szEditID);
                JSONObject oTablePack = JsonUtils.ParseFile(szEditPath);
                // Returns without writing anything when the file yields no pack, the pack has no
                // reports array, or that array has no first entry.
                if (oTablePack == null) return;
                JSONArray aReports = JsonUtils.getArray(oTablePack, "reports");
                if (aReports == null) return;
                JSONObject oReport = JsonUtils.getChild(aReports, 0);
                if (oReport == null) return;
                JSONArray aTypeEdits = JsonUtils.getArray(oEdit, "insert");
                JSONArray aColumns = JsonUtils.getArray(oReport, "columns");
                JSONArray aTypesInsert = JsonUtils.getArray(oReport, "insert");
                JSONArray aTypesUpdate = JsonUtils.getArray(oReport, "update");

                // Keys are the edit ids after toColumnName, and each edit object's id is rewritten
                // to that form, so every later comparison uses the normalized id. For example, an
                // edit id of 'Depth (ft)' becomes 'Depth_ft_'.
                ListHash<JSONObject> aTypesInHash = new ListHash<JSONObject>();
                for(int i = 0; i < aTypeEdits.Count; i++)
                {
                    JSONObject oTypeEdit = aTypeEdits.GetJSONObject(i);
                    string szType = toColumnName(JsonUtils.getString(oTypeEdit, "id"));
                    oTypeEdit.Put("id", szType);
                    aTypesInHash.put(szType, oTypeEdit);
                }

                // Records every existing insert entry under its stored id, hidden ones included,
                // so an edit whose id matches a hidden field is neither applied nor added a second
                // time.
                ListHash<JSONObject> aTypesExistHash = new ListHash<JSONObject>();

                // Categorize changes
                System.Collections.Generic.List<JSONObject> aTypesAdd = new System.Collections.Generic.List<JSONObject>();
                System.Collections.Generic.List<JSONObject> aTypesUpd = new System.Collections.Generic.List<JSONObject>();
                System.Collections.Generic.List<JSONObject> aTypesDel = new System.Collections.Generic.List<JSONObject>();
                for(int i = 0; i < aTypesInsert.Count; i++)
                {
                    JSONObject oTypeOriginal = aTypesInsert.GetJSONObject(i);
                    string szType = JsonUtils.getString(oTypeOriginal, "id");
                    aTypesExistHash.put(szType, oTypeOriginal);
                    string szView = JsonUtils.getString(oTypeOriginal, "view");
                    // Only fields whose view is exactly 'show' go further; any other view skips
                    // both the edit branch and the delete branch, so hidden fields pass through
                    // unchanged.
                    if("show".CompareTo(szView) != 0) continue;
                    if(aTypesInHash.containsKey(szType))
                    {
                        JSONObject oTypeEdit = aTypesInHash.get(szType);
                        // The old type is read before the overwrite below so that a type change
                        // can be detected at the end of this branch.
                        string szTypeOld = getType(oTypeOriginal);

                        oTypeOriginal.Put("name", JsonUtils.getString(oTypeEdit, "name"));
                        oTypeOriginal.Put("type", getType(oTypeEdit));
                        oTypeOriginal.Put("subtype", JsonUtils.getString(oTypeEdit, "subtype"));
                        oTypeOriginal.Put("default", JsonUtils.getString(oTypeEdit, "default"));
                        oTypeOriginal.Put("picklist", JsonUtils.getArray(oTypeEdit, "picklist"));

                        // Only the first column and the first update entry with the same id are
                        // changed; later duplicates keep their old values.
                        for(int j = 0; j < aColumns.Count; j++)
                        {
                            JSONObject oColumn = aColumns.GetJSONObject(j);
                            if(JsonUtils.getString(oColumn, "id").CompareTo(szType) == 0)
                            {
                                oColumn.Put("name", JsonUtils.getString(oTypeEdit, "name"));
                                oColumn.Put("type", getType(oTypeEdit));
                                oColumn.Put("subtype", JsonUtils.getString(oTypeEdit, "subtype"));
                                oColumn.Put("default", JsonUtils.getString(oTypeEdit, "default"));
                                oColumn.Put("picklist", JsonUtils.getArray(oTypeEdit, "picklist"));
                                break;
                            }
                        }

                        for(int j = 0; j < aTypesUpdate.Count; j++)
                        {
                            JSONObject oUpdate = aTypesUpdate.GetJSONObject(j);
                            if(JsonUtils.getString(oUpdate, "id").CompareTo(szType) == 0)
                            {
                                oUpdate.Put("name", JsonUtils.getString(oTypeEdit, "name"));
                                oUpdate.Put("type", getType(oTypeEdit));
                                oUpdate.Put("subtype", JsonUtils.getString(oTypeEdit, "subtype"));
                                oUpdate.Put("default", JsonUtils.getString(oTypeEdit, "default"));
                                oUpdate.Put("picklist", JsonUtils.getArray(oTypeEdit, "picklist"));
                                break;
                            }
                        }

                        // Edit Tag Type
                        if(szTypeOld.CompareTo(getType(oTypeEdit)) != 0) aTypesUpd.Add(oTypeEdit);
                    }
                    else
                    {
                        // A shown field that the edit no longer lists is queued for removal from
                        // columns, insert and update.
                        aTypesDel.Add(oTypeOriginal);
                    }
                }

                for(int i = 0; i < aTypeEdits.Count; i++)
                {
                    JSONObject oTypeEdit = aTypeEdits.GetJSONObject(i);
                    string szType = JsonUtils.getString(oTypeEdit, "id");
                    // Edit ids not found among the existing insert entries, shown or hidden,
                    // become new types.
                    if(!aTypesExistHash.containsKey(szType))
                    {
                        aTypesAdd.Add(oTypeEdit);
                    }
                }

                for(int i = 0; i < aTypesDel.Count; i++)
                {
                    JSONObject oDel = aTypesDel[i];
                    // The id is normalized again before comparing, and only the first matching
                    // entry of each of the three arrays is removed.
                    string szType = toColumnName(JsonUtils.getString(oDel, "id"));
                    for(int j = 0; j < aColumns.Count; j++)
                    {
                        JSONObject oColumn = aColumns.GetJSONObject(j);
                        if(szType.CompareTo(JsonUtils.getString(oColumn, "id")) == 0)
                        {
                            aColumns.Remove(j);
                            break;
                        }
                    }

                    for(int j = 0; j < aTypesInsert.Count; j++)
                    {
                        JSONObject oInsert = aTypesInsert.GetJSONObject(j);
                        if(szType.CompareTo(JsonUtils.getString(oInsert, "id")) == 0)
                        {
                            aTypesInsert.Remove(j);
                            break;
                        }
                    }

                    for(int j = 0; j < aTypesUpdate.Count; j++)
                    {
                        JSONObject oUpdate = aTypesUpdate.GetJSONObject(j);
                        if(szType.CompareTo(JsonUtils.getString(oUpdate, "id")) == 0)
                        {
                            aTypesUpdate.Remove(j);
                            break;
                        }
                    }
                }

                for(int i = 0; i < aTypesAdd.Count; i++)
                {
                    JSONObject oAdd = aTypesAdd[i];
                    // New types go into columns as a converted copy from fromColumn (view renamed
                    // to show, default renamed to defaultvalue), while insert and update receive
                    // the edit object itself.
                    JSONObject oTypeColumn = fromColumn(oAdd);
                    aColumns.Put(oTypeColumn);
                    aTypesInsert.Put(oAdd);
                    aTypesUpdate.Put(oAdd);
                }

                // Sort merged list same as import
                JSONArray aColumnsStorage = new JSONArray();
                JSONArray aInserts = new JSONArray();
                JSONArray aUpdates = new JSONArray();
                // The three arrays are rebuilt in the order of the incoming edit. Hidden fields
                // kept above, whose id is not in the edit, follow in their existing order.
                // For example, existing shown fields [a, b] with edit [c, a] end up as [c, a].
                for(int i = 0; i < aTypeEdits.Count; i++)
                {
                    // For each edit id, the first match in each array is taken; an edit id missing
                    // from an array simply contributes nothing to that array.
                    string szID = JsonUtils.getString(aTypeEdits.GetJSONObject(i), "id");
                    for(int j = 0; j < aColumns.Count; j++)
                    {
                        JSONObject oColumn = aColumns.GetJSONObject(j);
                        if(szID.CompareTo(JsonUtils.getString(oColumn, "id")) == 0)
                        {
                            aColumnsStorage.Put(oColumn);
                            break;
                        }
                    }
                    for(int j = 0; j < aTypesInsert.Count; j++)
                    {
                        JSONObject oInsert = aTypesInsert.GetJSONObject(j);
                        if(szID.CompareTo(JsonUtils.getString(oInsert, "id")) == 0)
                        {
                            aInserts.Put(oInsert);
                            break;
                        }
                    }
                    for(int j = 0; j < aTypesUpdate.Count; j++)
                    {
                        JSONObject oUpdate = aTypesUpdate.GetJSONObject(j);
                        if(szID.CompareTo(JsonUtils.getString(oUpdate, "id")) == 0)
                        {
                            aUpdates.Put(oUpdate);
                            break;
                        }
                    }
                }
                for(int j = 0; j < aColumns.Count; j++)
                {
                    JSONObject oColumn = aColumns.GetJSONObject(j);
                    if(!aTypesInHash.containsKey(JsonUtils.getString(oColumn, "id"))) aColumnsStorage.Put(oColumn);
                }
                for(int j = 0; j < aTypesInsert.Count; j++)
                {
                    JSONObject oInsert = aTypesInsert.GetJSONObject(j);
                    if(!aTypesInHash.containsKey(JsonUtils.getString(oInsert, "id"))) aInserts.Put(oInsert);
                }
                for(int j = 0; j < aTypesUpdate.Count; j++)
                {
                    JSONObject oUpdate = aTypesUpdate.GetJSONObject(j);
                    if(!aTypesInHash.containsKey(JsonUtils.getString(oUpdate, "id"))) aUpdates.Put(oUpdate);
                }

                // Update the report config
                JSONObject oConfig = JsonUtils.getChild(oReport, "config");
                // The report's config takes the system and component sent with the edit, replacing
                // the earlier values.
                oConfig.Put("system", szSystem);
                oConfig.Put("component", szComponent);

                oReport.Put("columns", aColumnsStorage);
                oReport.Put("insert", aInserts);
                oReport.Put("update", aUpdates);

                // Rebuilds the SearchReport from the updated report and passes it to
                // modifySearchReport, then overwrites the report file with the whole pack.
                SearchReport oSearchReport = m_oReader.GetSearchReport(oReport, false);
                m_oSearchDB.modifySearchReport(oSearchReport);

                using (StreamWriter oWriter = new StreamWriter(szEditPath, false))
                {
                    oWriter.Write(oTablePack.ToString());
                }
            }
            catch (Exception oException)
            {
                App.e("DataDictionaryWriter.EditReport", oException);
            }
        }

        /// <summary>
        /// Builds a report from the new_report.txt asset template. The first table gets the id 'T'
        /// plus the normalized report id, and the config gets the system and component. Each type
        /// in the insert list has its id normalized and is appended to columns (converted by
        /// fromColumn), insert and update. The pack is stamped with fixed metadata, registered with
        /// initSearchReport and written to its own file. Only after that is a matching entry
        /// appended to the shared index, so a failure before that point leaves the index unchanged.
        /// </summary>
        public void NewReport(string szMapID, string szNewID, string szSystem, string szComponent, JSONObject oNew, JSONObject oReports)
        {
            try
            {
                string szNewPath = getReportPath(m_oCache.getSearchDir(szMapID), szNewID);
                JSONObject oTablePack;
                using(Stream stream = App.getAssetStream("new_report.txt"))
                {
                    oTablePack = JsonUtils.ParseStream(stream);
                }
                // For example, the id 'water-valve 2' gives the table id 'Twater_valve_2'.
                String szTable = "T" + toTableName(szNewID);
                JSONObject oTable = JsonUtils.getChild(JsonUtils.getArray(oTablePack, "tables"), 0);
                oTable.Put("id", szTable);

                JSONObject oConfig = JsonUtils.getChild(oTablePack, "config");
                oConfig.Put("system", szSystem);
                oConfig.Put("component", szComponent);

                JSONArray aTypes = JsonUtils.getArray(oNew, "insert");
                JSONArray aColumns = JsonUtils.getArray(oTablePack, "columns");
                JSONArray aTypesInsert = JsonUtils.getArray(oTablePack, "insert");
                JSONArray aTypesUpdate = JsonUtils.getArray(oTablePack, "update");
                for(int i = 0; i < aTypes.Count; i++)
                {
                    JSONObject oTypeOriginal = aTypes.GetJSONObject(i);
                    string szType = toColumnName(JsonUtils.getString(oTypeOriginal, "id"));
                    // The normalized id is written back, so the insert entry, the update entry and
                    // the converted column all carry it.
                    oTypeOriginal.Put("id", szType);
                    aColumns.Put(fromColumn(oTypeOriginal));
                    aTypesInsert.Put(oTypeOriginal);
                    aTypesUpdate.Put(oTypeOriginal);
                }

                oTablePack.Put("id", szNewID);
                oTablePack.Put("group", "Meta");
                // The display name joins system and component; for example, system 'Water' with
                // component 'Valve' gives 'Data Water Valve'.
                oTablePack.Put("name", "Data "+szSystem+" "+szComponent);
                oTablePack.Put("mapit_layer", "");
                oTablePack.Put("is_custom", "true");
                oTablePack.Put("take_offline", "false");
                oTablePack.Put("default_sort", "Data_ID");

                // The index entry repeats the pack's metadata fields but not its tables, columns
                // or field types.
                JSONObject oReportItem = new JSONObject();
                oReportItem.Put("id", szNewID);
                oReportItem.Put("group", "Meta");
                oReportItem.Put("name", "Data "+szSystem+" "+szComponent);
                oReportItem.Put("mapit_layer", "");
                oReportItem.Put("is_custom", "true");
                oReportItem.Put("take_offline", "false");
                oReportItem.Put("default_sort", "Data_ID");

                SearchReport oSearchReport = m_oReader.GetSearchReport(oTablePack, false);
                m_oSearchDB.initSearchReport(oSearchReport);

                // The file wraps the pack in a reports array, which is the shape EditReport reads
                // back by taking the first entry.
                JSONObject oPack = new JSONObject();
                JSONArray aReports = new JSONArray();
                aReports.Put(oTablePack);
                oPack.Put("reports", aReports);

                using (StreamWriter oWriter = new StreamWriter(szNewPath, false))
                {
                    oWriter.Write(oPack.ToString());
                }

                JsonUtils.getArray(oReports, "reports").Put(oReportItem);
            }
            catch (Exception oException)
            {
                App.e("DataDictionaryWriter.NewReport", oException);
            }
        }

        /// <summary>
        /// Removes only the first index entry with a matching id, then deletes the file and the
        /// report's search table. A missing file or entry is not an error.
        /// </summary>
        public void DeleteReport(string szMapID, string szDeleteID, JSONObject oReports)
        {
            try
            {
                // Because the path is resolved first, an id that escapes the search directory
                // throws before anything is removed, and the catch logs it.
                string szEditPath = getReportPath(m_oCache.getSearchDir(szMapID), szDeleteID);
                // -1 marks that no index entry matched.
                int DeleteIndex = -1;
                JSONArray aReports = JsonUtils.getArray(oReports, "reports");
                for(int i = 0; i < aReports.Count; i++)
                {
                    if(JsonUtils.getString(aReports.GetJSONObject(i), "id").CompareTo(szDeleteID) == 0)
                    {
                        DeleteIndex = i;
                        break;
                    }
                }
                if(DeleteIndex >= 0) aReports.Remove(DeleteIndex);

                // Remove from disk
                if(File.Exists(szEditPath)) File.Delete(szEditPath);
                // The search database entry is deleted whether or not a file or an index entry was
                // found.
                m_oSearchDB.deleteSearchReport(szDeleteID);
            }
            catch (Exception oException)
            {
                App.e("DataDictionaryWriter.DeleteReport", oException);
            }
        }

        // Transforms JSON Type from import style JSON to server JSON
        public JSONObject fromColumn(JSONObject oColumn)
        {
            // Stays null, and null is returned, if the copy or the renaming throws.
            JSONObject oReturn = null;
            try
            {
                // Serializing and reparsing gives a separate object, so the renames below leave
                // the caller's object untouched; NewReport and EditReport also store that object
                // in insert and update.
                JSONTokener oTokener = new JSONTokener(oColumn.ToString());
                oReturn = (JSONObject)oTokener.NextValue();
                string szShow = JsonUtils.getString(oReturn, "view");
                oReturn.Put("show", szShow);
                oReturn.Remove("view");
                string szDefaultValue = JsonUtils.getString(oReturn, "default");
                oReturn.Put("defaultvalue", szDefaultValue);
                oReturn.Remove("default");
            }
            catch (Exception oException)
            {
                App.e("DataDictionaryWriter.fromColumn", oException);
            }
            return oReturn;
        }

        /// <summary>
        /// Returns the field's type, treating an empty one as 'text', so a field with no type and
        /// one typed 'text' compare as equal in EditReport's type-change check.
        /// </summary>
        public string getType(JSONObject oColumn)
        {
            string szReturn = "";
            try
            {
                szReturn = JsonUtils.getString(oColumn, "type");
                if (szReturn.Length == 0) szReturn = "text";
            }
            catch (Exception oException)
            {
                App.e("DataDictionaryWriter.getType", oException);
            }
            return szReturn;
        }

        /// <summary>
        /// Maps a report id to the id plus .txt inside the search directory and rejects any result
        /// outside it. The base is made absolute (the current directory when null or empty) and
        /// given a trailing separator. So for the base /maps/m1/search, the id '../config' resolves
        /// to /maps/m1/config.txt, lacks the prefix /maps/m1/search/ and throws ArgumentException,
        /// while 'sub/r1' stays inside and is accepted. The prefix check is ordinal, so it is
        /// case-sensitive.
        /// </summary>
        private static string getReportPath(string szSearchDir, string szReportID)
        {
            string szBase = Path.GetFullPath(string.IsNullOrEmpty(szSearchDir) ? "." : szSearchDir);
            string szPrefix = szBase.EndsWith(Path.DirectorySeparatorChar.ToString()) ? szBase : szBase + Path.DirectorySeparatorChar;
            string szPath = Path.GetFullPath(Path.Combine(szBase, szReportID + ".txt"));
            if (!szPath.StartsWith(szPrefix, StringComparison.Ordinal))
                throw new ArgumentException("Report id resolves outside the search directory: " + szReportID);
            return szPath;
        }

        protected string toTableName(string sz)
        {
            // Replaces each run of characters other than ASCII letters, digits and underscore with
            // a single underscore, so 'a - b' becomes 'a_b'; a null input makes Regex.Replace
            // throw ArgumentNullException.
            return System.Text.RegularExpressions.Regex.Replace(sz, "[^a-zA-Z0-9_]+", "_", System.Text.RegularExpressions.RegexOptions.Compiled);
        }

        protected string toColumnName(string sz)
        {
            // Applies the same rule as toTableName to field ids, so 'Pipe Size (in)' becomes
            // 'Pipe_Size_in_'.
            return System.Text.RegularExpressions.Regex.Replace(sz, "[^a-zA-Z0-9_]+", "_", System.Text.RegularExpressions.RegexOptions.Compiled);
        }
    }
}
