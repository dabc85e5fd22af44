// Stand-in for the app's server (none can be had here): its search report routes, as the client
// calls them (db/AppData.SearchNotificationsForms.cs, db/GeoReader.cs GetSearchReport,
// db/GeoWriter.cs, and db/SearchReportDB.cs, the client's own copy of the same queries): the report
// list and report, the query (filtered by its terms, sorted and paged) and the record writes. Kept
// per map: search/<map>/reports.json ({"reports":[…]}, each report with its "columns") and
// search/<map>/<report>.json ({"rows":[[…]],"pickrows":[[…]]}, a row's cells in column order, the
// first cell its key); a pick list's rows in search/<map>/<report>.<picklist>.json, its columns in
// the report column's "picklist_qry". A query's bbox is not used: report rows carry no geometry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace PointManServer
{
    public partial class Server
    {
        /// <summary>The members of a report the list gives with BaseData=1 (GeoReader.GetSearchReport, bBaseData).</summary>
        private static readonly string[] g_aReportBaseData = { "id", "name", "group", "mapit_layer", "default_sort", "default_search", "is_custom", "take_offline" };

        private static readonly CultureInfo g_oEnUS = CultureInfo.GetCultureInfo("en-US");

        private void AddSearchRoutes()
        {
            AddRoute(null, "api/Search", true, OnSearch);
            AddRoute(null, "api/Search/Reports", true, OnGetReports);
            AddRoute(null, "api/Search/Report", true, OnGetReport);
            AddRoute(null, "api/Search/CreateRecord", true, oRequest => OnSaveRecords(oRequest, false));
            AddRoute(null, "api/Search/UpdateRecord", true, oRequest => OnSaveRecords(oRequest, true));
            AddRoute(null, "api/Search/UpdateRecords", true, OnUpdateRecords);
            AddRoute(null, "api/Search/DeleteRecord", true, OnDeleteRecord);
        }

        /// <summary>A report of a map by its id, or null.</summary>
        private JsonObject FindReport(string szMapID, string szReportID)
        {
            JsonArray aReports = m_oStore.Read("search", szMapID, "reports.json")?["reports"] as JsonArray;
            if (aReports != null)
            {
                foreach (JsonNode oReport in aReports)
                {
                    if ((string)oReport?["id"] == szReportID)
                    {
                        return (JsonObject)oReport;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Search/Reports?MapID&BaseData=1: {"reports":[…]}, each report cut to its base data when
        /// BaseData is 1.
        /// </summary>
        private void OnGetReports(ServerRequest oRequest)
        {
            JsonArray aReports = m_oStore.Read("search", oRequest.Query("MapID"), "reports.json")?["reports"] as JsonArray ?? new JsonArray();
            JsonArray aList = new JsonArray();
            foreach (JsonNode oReport in aReports)
            {
                if (oRequest.Query("BaseData") != "1")
                {
                    aList.Add(oReport.DeepClone());
                    continue;
                }
                JsonObject oBase = new JsonObject();
                foreach (string szMember in g_aReportBaseData)
                {
                    if (oReport[szMember] != null)
                    {
                        oBase[szMember] = oReport[szMember].DeepClone();
                    }
                }
                aList.Add(oBase);
            }
            oRequest.Json(new JsonObject { ["reports"] = aList });
        }

        /// <summary>Search/Report?id&MapID: {"reports":[report]}; 404 when the map has no such report.</summary>
        private void OnGetReport(ServerRequest oRequest)
        {
            JsonObject oReport = FindReport(oRequest.Query("MapID"), oRequest.Query("id"));
            if (oReport == null)
            {
                oRequest.Error(404, "notFound", "No search report " + oRequest.Query("id"));
                return;
            }
            oRequest.Json(new JsonObject { ["reports"] = new JsonArray(oReport.DeepClone()) });
        }

        /// <summary>
        /// One table of a report: its columns ({id,type,format,…}) and the path of its rows. The
        /// report's own rows, or (szPickListID given) those of the pick list whose column names it
        /// in "picklist_id". Null when there is no such report or pick list.
        /// </summary>
        private string[] ReportTable(string szMapID, string szReportID, string szPickListID, out JsonArray aColumns)
        {
            aColumns = null;
            JsonObject oReport = FindReport(szMapID, szReportID);
            if (oReport == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(szPickListID))
            {
                aColumns = oReport["columns"] as JsonArray ?? new JsonArray();
                return new[] { "search", szMapID, szReportID + ".json" };
            }
            foreach (string szList in new[] { "columns", "insert", "update", "delete", "other" })
            {
                foreach (JsonNode oColumn in oReport[szList] as JsonArray ?? new JsonArray())
                {
                    if ((string)oColumn?["picklist_id"] == szPickListID && oColumn["picklist_qry"]?["columns"] is JsonArray)
                    {
                        aColumns = (JsonArray)oColumn["picklist_qry"]["columns"];
                        return new[] { "search", szMapID, szReportID + "." + szPickListID + ".json" };
                    }
                }
            }
            return null;
        }

        /// <summary>The stored rows of a table, {"rows":[[…]],"pickrows":[[…]]}.</summary>
        private JsonObject ReadRows(string[] aPath)
        {
            JsonObject oRows = m_oStore.ReadObject(aPath);
            if (!(oRows["rows"] is JsonArray))
            {
                oRows["rows"] = new JsonArray();
            }
            if (!(oRows["pickrows"] is JsonArray))
            {
                oRows["pickrows"] = new JsonArray();
            }
            JsonArray aPickRows = (JsonArray)oRows["pickrows"];
            while (aPickRows.Count < ((JsonArray)oRows["rows"]).Count)
            {
                aPickRows.Add(new JsonArray());
            }
            return oRows;
        }

        /// <summary>The position of a column in a table, or -1.</summary>
        private static int ColumnIndex(JsonArray aColumns, string szColumn)
        {
            for (int i = 0; i < aColumns.Count; i++)
            {
                string szID = (string)aColumns[i]?["id"] ?? "";
                if (szID == szColumn || szID.Replace('_', ' ') == szColumn.Replace('_', ' '))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>A row's cell as text, "" when it is missing.</summary>
        private static string Cell(JsonNode oRow, int nColumn)
        {
            JsonArray aRow = oRow as JsonArray;
            if (aRow == null || nColumn < 0 || nColumn >= aRow.Count || aRow[nColumn] == null)
            {
                return "";
            }
            return aRow[nColumn] is JsonValue oValue && oValue.TryGetValue(out string szValue) ? szValue : aRow[nColumn].ToJsonString();
        }

        /// <summary>
        /// Compares two cells by the column's type (text ordinal, int and double as numbers,
        /// date, timestamp and time as en-US dates, bool as true/false), as the client's own
        /// SQLite copy stores them. An empty cell sorts first.
        /// </summary>
        private static int CompareCells(string szA, string szB, string szType)
        {
            if (szA.Length == 0 || szB.Length == 0)
            {
                return szA.Length.CompareTo(szB.Length);
            }
            switch (szType)
            {
                case "int":
                case "double":
                {
                    double dA;
                    double dB;
                    if (double.TryParse(szA, NumberStyles.Float, CultureInfo.InvariantCulture, out dA) &&
                        double.TryParse(szB, NumberStyles.Float, CultureInfo.InvariantCulture, out dB))
                    {
                        return dA.CompareTo(dB);
                    }
                    break;
                }
                case "date":
                case "timestamp":
                case "time":
                {
                    DateTime oA;
                    DateTime oB;
                    if (DateTime.TryParse(szA, g_oEnUS, DateTimeStyles.None, out oA) &&
                        DateTime.TryParse(szB, g_oEnUS, DateTimeStyles.None, out oB))
                    {
                        return oA.CompareTo(oB);
                    }
                    break;
                }
                case "bool":
                    return (szA == "true").CompareTo(szB == "true");
            }
            return string.CompareOrdinal(szA, szB);
        }

        /// <summary>
        /// True when a row meets a query term: {"op":"and"|"or","left_term","right_term"} or
        /// {"column","term","op"} with op all, like (anywhere, without regard to case), eq, gt,
        /// lt, gteq, lteq, isnull, notnull; another op is eq (db/SearchReportDB.cs addTerm). A
        /// term on a column the table lacks matches nothing.
        /// </summary>
        private static bool MatchTerm(JsonNode oTerm, JsonNode oRow, JsonArray aColumns)
        {
            string szOp = (string)oTerm?["op"] ?? "";
            if (szOp == "and")
            {
                return MatchTerm(oTerm["left_term"], oRow, aColumns) && MatchTerm(oTerm["right_term"], oRow, aColumns);
            }
            if (szOp == "or")
            {
                return MatchTerm(oTerm["left_term"], oRow, aColumns) || MatchTerm(oTerm["right_term"], oRow, aColumns);
            }
            if (szOp == "all")
            {
                return true;
            }
            int nColumn = ColumnIndex(aColumns, (string)oTerm?["column"] ?? "");
            if (nColumn < 0)
            {
                return false;
            }
            string szCell = Cell(oRow, nColumn);
            string szTerm = oTerm["term"] is JsonValue oValue && oValue.TryGetValue(out string szText) ? szText : oTerm["term"]?.ToJsonString() ?? "";
            string szType = (string)aColumns[nColumn]["type"] ?? "text";
            switch (szOp)
            {
                case "like":
                    return szCell.IndexOf(szTerm, StringComparison.OrdinalIgnoreCase) >= 0;
                case "isnull":
                    return szCell.Length == 0;
                case "notnull":
                    return szCell.Length > 0;
                case "gt":
                    return szCell.Length > 0 && CompareCells(szCell, szTerm, szType) > 0;
                case "lt":
                    return szCell.Length > 0 && CompareCells(szCell, szTerm, szType) < 0;
                case "gteq":
                    return szCell.Length > 0 && CompareCells(szCell, szTerm, szType) >= 0;
                case "lteq":
                    return szCell.Length > 0 && CompareCells(szCell, szTerm, szType) <= 0;
                default:
                    return CompareCells(szCell, szTerm, szType) == 0;
            }
        }

        /// <summary>
        /// Search?id&MapID&Query&[PickListID]&StartIndex&Count[&bbox]: the rows of the report (or
        /// of its pick list) that meet every term of the Query
        /// ({"sort","sort_dir","terms":[…]}), sorted (ascending only for "asc"), paged:
        /// {"rows":[[…]],"pickrows":[[…]],"total":"n"}, total counting every row that meets the
        /// terms.
        /// </summary>
        private void OnSearch(ServerRequest oRequest)
        {
            JsonArray aColumns;
            string[] aPath = ReportTable(oRequest.Query("MapID"), oRequest.Query("id"), oRequest.Query("PickListID"), out aColumns);
            JsonObject oQuery = null;
            try
            {
                oQuery = JsonNode.Parse(oRequest.Query("Query")) as JsonObject;
            }
            catch (Exception)
            {
            }
            if (aPath == null || oQuery == null)
            {
                oRequest.Error(aPath == null ? 404 : 400, aPath == null ? "notFound" : "invalid", aPath == null ? "No search report " + oRequest.Query("id") : "Invalid query");
                return;
            }
            JsonObject oStored = ReadRows(aPath);
            JsonArray aRows = (JsonArray)oStored["rows"];
            JsonArray aPickRows = (JsonArray)oStored["pickrows"];
            JsonArray aTerms = oQuery["terms"] as JsonArray ?? new JsonArray();

            List<int> aFound = new List<int>();
            for (int i = 0; i < aRows.Count; i++)
            {
                bool bMatch = true;
                foreach (JsonNode oTerm in aTerms)
                {
                    bMatch = bMatch && MatchTerm(oTerm, aRows[i], aColumns);
                }
                if (bMatch)
                {
                    aFound.Add(i);
                }
            }
            int nSort = ColumnIndex(aColumns, (string)oQuery["sort"] ?? "");
            if (nSort >= 0)
            {
                string szType = (string)aColumns[nSort]["type"] ?? "text";
                int nDirection = (string)oQuery["sort_dir"] == "asc" ? 1 : -1;
                aFound = aFound.OrderBy(i => Cell(aRows[i], nSort), Comparer<string>.Create((a, b) => CompareCells(a, b, szType) * nDirection)).ToList();
            }

            int nStart;
            int nCount;
            int.TryParse(oRequest.Query("StartIndex"), out nStart);
            if (!int.TryParse(oRequest.Query("Count"), out nCount))
            {
                nCount = int.MaxValue;
            }
            JsonArray aPage = new JsonArray();
            JsonArray aPickPage = new JsonArray();
            for (int i = Math.Max(nStart, 0); i < aFound.Count && aPage.Count < nCount; i++)
            {
                aPage.Add(aRows[aFound[i]].DeepClone());
                aPickPage.Add(aPickRows[aFound[i]].DeepClone());
            }
            oRequest.Json(new JsonObject
            {
                ["rows"] = aPage,
                ["pickrows"] = aPickPage,
                ["total"] = aFound.Count.ToString(CultureInfo.InvariantCulture)
            });
        }

        /// <summary>The index of the stored row whose key (first cell) is szKey, or -1.</summary>
        private static int IndexOfRow(JsonArray aRows, string szKey)
        {
            for (int i = 0; i < aRows.Count; i++)
            {
                if (Cell(aRows[i], 0) == szKey)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Search/CreateRecord?id&MapID (POST {"row":[…],"pickrow":[…]}) and Search/UpdateRecord
        /// (POST {"rows":[[…]],"pickrows":[[…]]} or a single "row"): stores each row by its key,
        /// the first cell, replacing the stored row with that key (db/GeoWriter.cs,
        /// db/SearchReportDB.cs UpdateResult). {}; 404 for an unknown report, 400 for a body with
        /// no row or an update of a row that is not stored.
        /// </summary>
        private void OnSaveRecords(ServerRequest oRequest, bool bUpdate)
        {
            JsonArray aColumns;
            string[] aPath = ReportTable(oRequest.Query("MapID"), oRequest.Query("id"), null, out aColumns);
            JsonObject oBody = oRequest.BodyJson() as JsonObject;
            if (aPath == null)
            {
                oRequest.Error(404, "notFound", "No search report " + oRequest.Query("id"));
                return;
            }
            JsonArray aPosted = oBody?["rows"] as JsonArray;
            JsonArray aPostedPicks = oBody?["pickrows"] as JsonArray;
            if (aPosted == null && oBody?["row"] is JsonArray)
            {
                aPosted = new JsonArray(oBody["row"].DeepClone());
                aPostedPicks = new JsonArray(oBody["pickrow"]?.DeepClone() ?? new JsonArray());
            }
            if (aPosted == null || aPosted.Count == 0)
            {
                oRequest.Error(400, "invalid", "No row posted");
                return;
            }
            JsonObject oStored = ReadRows(aPath);
            JsonArray aRows = (JsonArray)oStored["rows"];
            JsonArray aPickRows = (JsonArray)oStored["pickrows"];
            for (int i = 0; i < aPosted.Count; i++)
            {
                string szKey = Cell(aPosted[i], 0);
                int nIndex = IndexOfRow(aRows, szKey);
                if (szKey.Length == 0 || (bUpdate && nIndex < 0))
                {
                    oRequest.Error(400, "notFound", "No row " + szKey);
                    return;
                }
                JsonNode oPick = aPostedPicks != null && i < aPostedPicks.Count && aPostedPicks[i] != null ? aPostedPicks[i].DeepClone() : new JsonArray();
                if (nIndex >= 0)
                {
                    aRows[nIndex] = aPosted[i].DeepClone();
                    aPickRows[nIndex] = oPick;
                }
                else
                {
                    aRows.Add(aPosted[i].DeepClone());
                    aPickRows.Add(oPick);
                }
            }
            m_oStore.Write(oStored, aPath);
            oRequest.Json(new JsonObject());
        }

        /// <summary>
        /// Search/UpdateRecords?id&MapID (POST {"terms":[…],"names":[…],"values":[…]}): sets the
        /// named columns to the values on every row that meets all terms
        /// (db/SearchReportDB.cs UpdateListResult). {"count":n}; 400 for an unknown column.
        /// </summary>
        private void OnUpdateRecords(ServerRequest oRequest)
        {
            JsonArray aColumns;
            string[] aPath = ReportTable(oRequest.Query("MapID"), oRequest.Query("id"), null, out aColumns);
            JsonObject oBody = oRequest.BodyJson() as JsonObject;
            JsonArray aNames = oBody?["names"] as JsonArray;
            JsonArray aValues = oBody?["values"] as JsonArray;
            JsonArray aTerms = oBody?["terms"] as JsonArray;
            if (aPath == null)
            {
                oRequest.Error(404, "notFound", "No search report " + oRequest.Query("id"));
                return;
            }
            if (aNames == null || aValues == null || aTerms == null || aTerms.Count == 0 || aNames.Count != aValues.Count)
            {
                oRequest.Error(400, "invalid", "Invalid update");
                return;
            }
            int[] aSet = new int[aNames.Count];
            for (int i = 0; i < aNames.Count; i++)
            {
                aSet[i] = ColumnIndex(aColumns, (string)aNames[i] ?? "");
                if (aSet[i] < 0)
                {
                    oRequest.Error(400, "invalid", "No column " + aNames[i]);
                    return;
                }
            }
            JsonObject oStored = ReadRows(aPath);
            int nChanged = 0;
            foreach (JsonNode oRow in (JsonArray)oStored["rows"])
            {
                bool bMatch = true;
                foreach (JsonNode oTerm in aTerms)
                {
                    bMatch = bMatch && MatchTerm(oTerm, oRow, aColumns);
                }
                JsonArray aRow = oRow as JsonArray;
                if (!bMatch || aRow == null)
                {
                    continue;
                }
                for (int i = 0; i < aSet.Length; i++)
                {
                    while (aRow.Count <= aSet[i])
                    {
                        aRow.Add("");
                    }
                    aRow[aSet[i]] = aValues[i]?.DeepClone();
                }
                nChanged++;
            }
            m_oStore.Write(oStored, aPath);
            oRequest.Json(new JsonObject { ["count"] = nChanged });
        }

        /// <summary>
        /// Search/DeleteRecord?id&MapID (POST {"row":[key]}): removes the row with that key
        /// (db/SearchReportDB.cs DeleteResult). {}; 404 for an unknown report.
        /// </summary>
        private void OnDeleteRecord(ServerRequest oRequest)
        {
            JsonArray aColumns;
            string[] aPath = ReportTable(oRequest.Query("MapID"), oRequest.Query("id"), null, out aColumns);
            JsonArray aKey = (oRequest.BodyJson() as JsonObject)?["row"] as JsonArray;
            if (aPath == null || aKey == null)
            {
                oRequest.Error(aPath == null ? 404 : 400, aPath == null ? "notFound" : "invalid", aPath == null ? "No search report " + oRequest.Query("id") : "No row posted");
                return;
            }
            JsonObject oStored = ReadRows(aPath);
            int nIndex = IndexOfRow((JsonArray)oStored["rows"], Cell(aKey, 0));
            if (nIndex >= 0)
            {
                ((JsonArray)oStored["rows"]).RemoveAt(nIndex);
                ((JsonArray)oStored["pickrows"]).RemoveAt(nIndex);
                m_oStore.Write(oStored, aPath);
            }
            oRequest.Json(new JsonObject());
        }
    }
}
