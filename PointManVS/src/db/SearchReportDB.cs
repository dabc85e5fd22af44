/*
 * Stores search report results in a local SQLite file, with one table per report plus one per
 * pick-list search column, named "T" plus the sanitized report ID and, for pick lists, "_" plus
 * the sanitized pick-list ID. A "TableMeta" table records each data table's columns, types,
 * formats and order. The read and write methods load those rows first to learn the column layout
 * and how to convert between JSON strings and stored text, integers and reals. open must succeed
 * before any other call, because every method works through the shared connection m_oDB.
 * initSearchReport and modifySearchReport build tables through addTable; UpdateResult,
 * UpdateListResult and DeleteResult write rows from JSON; GetSearch reads paged rows back as JSON,
 * with addTerm turning a JSON term tree into a WHERE clause; SaveLastTimeStamp and
 * SelectLastTimeStamp keep one value per table in "TableTimeMeta". Errors are caught and logged
 * through App.e, so callers only see false, 0, null or nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using Mono.Data.Sqlite;
using PointManVS.model;
using PointManVS.json;
using PointManVS.utils;
using System.Data.Common;

namespace PointManVS.db
{
    /// <summary>
    /// One instance holds one connection at a time and is not tied to a single report, so the same
    /// object serves every report table in the file.
    /// </summary>
    public class SearchReportDB
    {
        /// <summary>
        /// Leaves the object closed; m_oDB stays null until open succeeds, and every query method
        /// relies on it being set.
        /// </summary>
        public SearchReportDB() { }

        /// <summary>
        /// Open state is judged only by the connection field, which open sets and close clears.
        /// </summary>
        public bool isOpen() { return m_oDB != null; }

        /// <summary>
        /// Reopening closes any current connection first, so one instance never holds two. Returns
        /// false after logging if creating or opening the file throws; m_oDB then stays null and
        /// isOpen reports false.
        /// </summary>
        public bool open(string szFilePath)
        {
            try
            {
                if (isOpen())
                { close(); }
                // OpenDB only records the path here; the file and the meta tables are made by
                // getWritableDatabase when the file does not exist yet.
                m_oOpenDB = new OpenDB(szFilePath);
                m_oDB = m_oOpenDB.getWritableDatabase();
                return true;
            }
            catch (Exception ex)
            {
                App.e("SearchReportDB.open", ex);
            }
            return false;
        }

        /// <summary>
        /// Clears both fields even when they were already null, so calling it twice is harmless.
        /// Returns false only if closing throws, and in that case the fields keep their old values.
        /// </summary>
        public bool close()
        {
            try
            {
                if (m_oDB != null) { m_oDB.Close(); }
                if (m_oOpenDB != null) { m_oOpenDB.Close(); }
                m_oDB = null; m_oOpenDB = null;
                return true;
            }
            catch (Exception ex)
            {
                App.e("SearchReportDB.close", ex);
            }
            return false;
        }

        ///////////////////////////////////////////
        // Private functions
        ///////////////////////////////////////////

        protected string toTableName(string sz)
        {
            // Each run of characters outside ASCII letters, digits and underscore becomes one
            // underscore, e.g. "Sales Report-2" gives "Sales_Report_2". Different IDs can map to
            // the same name, e.g. "a b" and "a.b" both give "a_b", and so share one table.
            string sRet = Regex.Replace(sz, @"[^a-zA-Z0-9_]+", "_", RegexOptions.Compiled);
            return sRet;
        }

        protected string toColumnName(string sz)
        {
            // Same rule as toTableName. addTable writes column names to TableMeta in this form, so
            // any lookup by a column name has to pass through it too.
            string sRet = Regex.Replace(sz, @"[^a-zA-Z0-9_]+", "_", RegexOptions.Compiled);
            return sRet;
        }

        ///////////////////////////////////////////
        // init and modify functions
        ///////////////////////////////////////////

        public void initSearchReport(SearchReport oReport)
        {
            try
            {
                // The main table is "T" plus the sanitized ID, e.g. report "a.b" gives "Ta_b".
                string szTable = "T" + toTableName(oReport.m_szSearchReportID);
                // addTable returns without changes when TableMeta already matches this column
                // list, so running initSearchReport again keeps existing rows.
                addTable(szTable, oReport.m_aColumns);
                for (int nI = 0; nI < oReport.m_aColumns.size(); nI++)
                {
                    SearchReportColumn oInfo = oReport.m_aColumns.get(nI);
                    // Only pick-list search columns that carry their own column list get a side
                    // table, named after the main table plus "_" and the sanitized pick-list ID,
                    // e.g. "Ta_b_cust".
                    if (oInfo.m_nSubType == SearchReportColumnBase.SUBTYPE_PICKLIST_SEARCH && oInfo.m_aPickListColumns != null)
                    {
                        string szPickListID = toTableName(oInfo.m_szPickListID);
                        addTable(szTable + "_" + szPickListID, oInfo.m_aPickListColumns);
                    }
                }
                // RLIST Insert
                for (int nI = 0; nI < oReport.m_aInsert.size(); nI++)
                {
                    SearchReportUpdateColumn oInfo = oReport.m_aInsert.get(nI);
                    // The insert, update and other lists are scanned the same way. A pick-list ID
                    // that shows up in more than one list maps to the same table; a later list
                    // with a different column set makes addTable rebuild it, dropping its rows.
                    if (oInfo.m_nSubType == SearchReportColumnBase.SUBTYPE_PICKLIST_SEARCH && oInfo.m_aPickListColumns != null)
                    {
                        string szPickListID = toTableName(oInfo.m_szPickListID);
                        addTable(szTable + "_" + szPickListID, oInfo.m_aPickListColumns);
                    }
                }
                // RLIST Update
                for (int nI = 0; nI < oReport.m_aUpdate.size(); nI++)
                {
                    SearchReportUpdateColumn oInfo = oReport.m_aUpdate.get(nI);
                    if (oInfo.m_nSubType == SearchReportColumnBase.SUBTYPE_PICKLIST_SEARCH && oInfo.m_aPickListColumns != null)
                    {
                        string szPickListID = toTableName(oInfo.m_szPickListID);
                        addTable(szTable + "_" + szPickListID, oInfo.m_aPickListColumns);
                    }
                }
                // RLIST Other
                for (int nI = 0; nI < oReport.m_aOther.size(); nI++)
                {
                    SearchReportUpdateColumn oInfo = oReport.m_aOther.get(nI);
                    if (oInfo.m_nSubType == SearchReportColumnBase.SUBTYPE_PICKLIST_SEARCH && oInfo.m_aPickListColumns != null)
                    {
                        string szPickListID = toTableName(oInfo.m_szPickListID);
                        addTable(szTable + "_" + szPickListID, oInfo.m_aPickListColumns);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure stops the remaining tables from being set up and is only logged; the
                // caller is not told.
                App.e("SearchReportDB.initSearchReport", ex);
            }
        }

        /// <summary>
        /// Drops a deleted report's main table with its meta rows, so a report created again under
        /// the same ID starts empty.
        /// </summary>
        public void deleteSearchReport(string szReportID)
        {
            try
            {
                string szTable = "T" + toTableName(szReportID);
                using (SqliteCommand cmd = m_oDB.CreateCommand())
                {
                    // One bound parameter serves both meta deletes. It is cleared before the DROP
                    // because that statement has the name written into its text.
                    cmd.Parameters.AddWithValue("@n1", szTable);
                    cmd.CommandText = "DELETE FROM \"TableMeta\" WHERE \"Name\" = @n1";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM \"TableTimeMeta\" WHERE \"Name\" = @n1";
                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                    // Only the main table and its meta rows are removed; side tables named
                    // "T<id>_<pick>" and their meta rows stay in the file.
                    cmd.CommandText = "DROP TABLE IF EXISTS " + szTable;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                App.e("SearchReportDB.deleteSearchReport", ex);
            }
        }

        /// <summary>
        /// Rebuilds the main table for a changed column list while keeping the data of columns
        /// whose name and type survived. It reads the old layout from TableMeta, renames the old
        /// table to "TEMP" plus the ID, lets addTable create the new one, copies the surviving
        /// columns across, then drops the temp table.
        /// </summary>
        public void modifySearchReport(SearchReport oReport)
        {
            try
            {
                string szTable = "T" + toTableName(oReport.m_szSearchReportID);
                string szTableTemp = "TEMP" + toTableName(oReport.m_szSearchReportID);
                int nColumns = 0;
                int nColumnsComp = 0;
                string szMatch = "";
                string sql = "SELECT \"Column\", \"Type\", \"Format\" FROM \"TableMeta\" WHERE \"Name\" = @n1 ORDER BY \"Number\"";
                using (SqliteCommand cmd = m_oDB.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@n1", szTable);
                    SqliteDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        nColumnsComp++; // number of columns in DB table
                        string szColName = rdr.GetString(0);
                        int nColType = rdr.GetInt32(1);
                        // The lookup uses the name as stored in TableMeta. A column is kept only
                        // when it still exists with the same ID and type, e.g. old (id text, qty
                        // int) and new (id text, qty double) keep only "id". A change of format
                        // alone does not stop the copy.
                        SearchReportColumn oColInfo = oReport.m_aColumns.get(szColName);
                        if (oColInfo != null && szColName.CompareTo(oColInfo.m_szColumnID) == 0 && nColType == oColInfo.m_nType)
                        {
                            // szMatch becomes a quoted, comma-separated list such as "id", "name",
                            // and serves as both the INSERT column list and the SELECT list.
                            if (nColumns > 0) { szMatch += ", "; }
                            szMatch += "\"" + szColName + "\"";
                            nColumns++;
                        }
                    }
                    rdr.Close();
                    // nColumnsComp is 0 when TableMeta has no rows for this table, as for a report
                    // never built before; then nothing is renamed and addTable simply creates the
                    // table.
                    if (nColumnsComp > 0)
                    {
                        // Removing the meta rows first makes addTable see a count mismatch, so it
                        // creates a fresh table instead of returning early.
                        cmd.CommandText = "DELETE FROM \"TableMeta\" WHERE \"Name\" = @n1";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@n1", szTable);
                        cmd.ExecuteNonQuery();
                        // Save current table to temp, drop current table
                        cmd.CommandText = "ALTER TABLE " + szTable + " RENAME TO " + szTableTemp;
                        cmd.Parameters.Clear();
                        cmd.ExecuteNonQuery();
                    }
                    addTable(szTable, oReport.m_aColumns);
                    // If this INSERT throws, the catch below skips the DROP, so the TEMP table and
                    // its rows stay in the file.
                    if (nColumns > 0)
                    {
                        cmd.CommandText = "INSERT INTO " + szTable + "(" + szMatch
                            + ") SELECT " + szMatch + " FROM " + szTableTemp;
                        cmd.Parameters.Clear();
                        cmd.ExecuteNonQuery();
                    }
                    if (nColumnsComp > 0)
                    {
                        // The temp table is dropped only after the copy has run, so old rows are
                        // gone only once they were moved.
                        cmd.CommandText = "DROP TABLE IF EXISTS " + szTableTemp;
                        cmd.Parameters.Clear();
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                App.e("SearchReportDB.modifySearchReport", ex);
            }
        }

        /// <summary>
        /// Creates or recreates a data table so that it matches aColumns exactly, in order. It
        /// compares TableMeta rows, ordered by Number, with aColumns position by position on
        /// sanitized name, type and format. Any difference, or a different count, drops the table
        /// with its rows, creates it again, and rewrites its meta rows.
        /// </summary>
        protected void addTable(string szTable, ListHash<SearchReportColumn> aColumns)
        {
            try
            {
                string sql = "SELECT \"Column\", \"Type\", \"Format\" FROM \"TableMeta\" WHERE \"Name\" = @n1 ORDER BY \"Number\"";
                int nCheck = 0;
                int nColumns = 0;
                bool bMatch = true;
                using (SqliteCommand cmd = m_oDB.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@n1", szTable);
                    SqliteDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        nColumns++;
                        // Extra meta rows beyond aColumns end the loop; nColumns has already
                        // counted that row, so the count check below flags the mismatch.
                        if (nCheck >= aColumns.size()) { break; }
                        string szColName = rdr.GetString(0);
                        int nColType = rdr.GetInt32(1);
                        string szFormat = rdr.GetString(2);
                        SearchReportColumn oColInfo = aColumns.get(nCheck);
                        // Format is part of the match, so changing only a display format also
                        // drops the table and its data.
                        if (szColName.CompareTo(toColumnName(oColInfo.m_szColumnID)) != 0
                            || nColType != oColInfo.m_nType
                            || szFormat.CompareTo(oColInfo.m_szFormat) != 0)
                        {
                            App.e("debug", "Column " + szColName + " does not match " + oColInfo.m_szColumnID);
                            bMatch = false;
                            break;
                        }
                        nCheck++;
                    }
                    rdr.Close();
                    // Catches both fewer and more stored columns, e.g. 3 meta rows against 4
                    // columns. An empty aColumns with no meta rows counts as a match and returns.
                    if (nColumns != aColumns.size())
                    { bMatch = false; }
                    if (bMatch) { return; } // table is current so do nothing
                    // Something changed, Drop table and create new one
                    App.e("debug", "DROP ADD TABLE " + szTable);
                    // The @n1 parameter from the meta query is still bound here, so both deletes
                    // target szTable; it is cleared before the DROP and CREATE, which have the
                    // name in their text.
                    cmd.CommandText = "DELETE FROM \"TableMeta\" WHERE \"Name\" = @n1";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM \"TableTimeMeta\" WHERE \"Name\" = @n1";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DROP TABLE IF EXISTS " + szTable;
                    cmd.Parameters.Clear();
                    cmd.ExecuteNonQuery();
                    sql = "CREATE TABLE \"" + szTable + "\" (";
                    // Columns are created in aColumns order, the same order written as Number into
                    // TableMeta, so column index nC in later reads lines up with position nC in
                    // the meta list.
                    for (int nI = 0; nI < aColumns.size(); nI++)
                    {
                        if (nI > 0) { sql += ", "; }
                        SearchReportColumn oColInfo = aColumns.get(nI);
                        sql += "\"" + toColumnName(oColInfo.m_szColumnID) + "\" ";
                        // Text maps to text, and dates, times, ints and booleans map to integer, with
                        // dates stored as Unix timestamps. Doubles map to real. Any other type
                        // gets no declared type.
                        if (oColInfo.m_nType == SearchReportColumnBase.TYPE_TEXT) { sql += "text"; }
                        else if (oColInfo.m_nType == SearchReportColumnBase.TYPE_DATE
                            || oColInfo.m_nType == SearchReportColumnBase.TYPE_TIMESTAMP
                            || oColInfo.m_nType == SearchReportColumnBase.TYPE_TIME
                            || oColInfo.m_nType == SearchReportColumnBase.TYPE_INT
                            || oColInfo.m_nType == SearchReportColumnBase.TYPE_BOOLEAN)
                        { sql += "integer"; }
                        else if (oColInfo.m_nType == SearchReportColumnBase.TYPE_DOUBLE)
                        { sql += "real"; }
                        // The first column becomes the primary key. UpdateResult's REPLACE
                        // overwrites an existing row through it, and DeleteResult deletes by it.
                        if (nI == 0) { sql += " NOT NULL PRIMARY KEY"; }
                    }
                    sql += ");";
                    cmd.CommandText = sql;
                    cmd.Parameters.Clear();
                    cmd.ExecuteNonQuery();
                    // Update meta data for new table
                    using (SqliteTransaction trans = m_oDB.BeginTransaction())
                    {
                        // REPLACE keeps one meta row per (Name, Column); Number holds the
                        // position, e.g. 0 for the key column. All meta writes are committed
                        // together at the end of the loop.
                        cmd.CommandText = "REPLACE INTO \"TableMeta\" (\"Name\",\"Column\",\"Type\",\"Format\",\"Number\") "
                        + "VALUES (@n1, @n2, @n3, @n4, @n5)";
                        for (int nI = 0; nI < aColumns.size(); nI++)
                        {
                            SearchReportColumn oColInfo = aColumns.get(nI);
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@n1", szTable);
                            cmd.Parameters.AddWithValue("@n2", toColumnName(oColInfo.m_szColumnID));
                            cmd.Parameters.AddWithValue("@n3", oColInfo.m_nType);
                            cmd.Parameters.AddWithValue("@n4", oColInfo.m_szFormat);
                            cmd.Parameters.AddWithValue("@n5", nI);
                            cmd.ExecuteNonQuery();
                        }
                        trans.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure after the DROP leaves the table missing or without meta rows, so later
                // reads of this table find an empty layout.
                App.e("SearchReportDB.addTable", ex);
            }
        }

        /// <summary>
        /// Writes one or more rows from JSON into a report or pick-list table and returns the
        /// number of row entries processed. oJSON holds either "rows", an array of row arrays, with
        /// an optional parallel "pickrows", or a single "row" with an optional "pickrow". Each row
        /// array is positional: element nC fills the nC-th column in TableMeta order.
        /// </summary>
        public int UpdateResult(string szReportID, string szPickListID, JSONObject oJSON)
        {
            try
            {
                int nRet = 0;
                // A null document writes nothing and returns 0.
                if (oJSON == null) { return 0; }
                string szTable = "T" + toTableName(szReportID);
                // A non-null pick-list ID targets the side table, e.g. report "r1" and pick list
                // "p 2" give "Tr1_p_2".
                if (szPickListID != null)
                {
                    string szPickListID2 = toTableName(szPickListID);
                    szTable += "_" + szPickListID2;
                }
                string sql = "SELECT \"Column\", \"Type\", \"Format\" FROM \"TableMeta\" WHERE \"Name\" = @n1 ORDER BY \"Number\"";
                ListHash<int> aType = new ListHash<int>();
                ListHash<string> aFormats = new ListHash<string>();
                using (SqliteCommand cmd = m_oDB.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@n1", szTable);
                    SqliteDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        string szColName = rdr.GetString(0);
                        int nColType = rdr.GetInt32(1);
                        string szColFormat = rdr.GetString(2);
                        // aType keeps name to type in Number order, so its index matches the index
                        // into each row array.
                        aType.put(szColName, nColType);
                        if (nColType == SearchReportColumnBase.TYPE_DATE || nColType == SearchReportColumnBase.TYPE_TIMESTAMP || nColType == SearchReportColumnBase.TYPE_TIME)
                        {
                            aFormats.put(szColName, SearchReportColumnBase.getDateFormat(szColFormat, nColType));
                        }
                    }
                    rdr.Close();
                    // Update the columns specified
                    string sParam = null;
                    JSONArray aRows = JsonUtils.getArray(oJSON, "rows");
                    JSONArray aPickRows = JsonUtils.getArray(oJSON, "pickrows");
                    // Without "rows", the single "row" and "pickrow" are wrapped into one-element
                    // arrays so the loop below treats both forms the same way.
                    if (aRows == null)
                    {
                        aRows = new JSONArray();
                        aPickRows = new JSONArray();
                        JSONArray oRow = JsonUtils.getArray(oJSON, "row");
                        JSONArray oPickRow = JsonUtils.getArray(oJSON, "pickrow");
                        aRows.Put(oRow);
                        aPickRows.Put(oPickRow);
                    }
                    int nRows = aRows.Length();
                    // All rows go in one transaction committed once after the loop; an exception
                    // on any row skips the commit and the method returns 0.
                    using (SqliteTransaction trans = m_oDB.BeginTransaction())
                    {
                        string sName = "";
                        List<string> aColumns = new List<string>();
                        List<string> aParams = new List<string>();
                        for (int nI = 0; nI < nRows; nI++)
                        {
                            JSONArray oRow = JsonUtils.getArray(aRows, nI);
                            // A null row is skipped but still counted, because the result is
                            // nRows.
                            if (oRow == null) { continue; }
                            aColumns.Clear(); aParams.Clear();
                            cmd.Parameters.Clear();
                            for (int nC = 0; nC < aType.size(); nC++)
                            {
                                // Column names are quoted with JSONTokener.quoteStr before
                                // joining; parameters are named @n0, @n1 and so on by column
                                // index.
                                string szColName = JSONTokener.quoteStr(aType.getKey(nC));
                                int nColType = aType.get(nC);
                                sParam = JsonUtils.getString(oRow, nC);
                                sName = "@n" + nC.ToString();
                                aColumns.Add(szColName);
                                aParams.Add(sName);
                                // Text takes the value as is, even when empty. If a pick row
                                // exists at the same index with a non-empty value, it is appended
                                // after a caret, e.g. "Smith" and "1042" store "Smith^1042".
                                if (nColType == SearchReportColumnBase.TYPE_TEXT)
                                {
                                    if (aPickRows != null)
                                    {
                                        if (nI < aPickRows.Length())
                                        {
                                            JSONArray oPickRow = JsonUtils.getArray(aPickRows, nI);
                                            if (oPickRow != null)
                                            {
                                                if (nC < oPickRow.Length())
                                                {
                                                    string sPickParam = JsonUtils.getString(oPickRow, nC);
                                                    if (sPickParam.Length > 0)
                                                    { sParam = sParam + "^" + sPickParam; }
                                                }
                                            }
                                        }
                                    }
                                    cmd.Parameters.AddWithValue(sName, sParam);
                                }
                                else if (sParam.Length == 0)
                                { cmd.Parameters.AddWithValue(sName, null); }
                                else if (nColType == SearchReportColumnBase.TYPE_DATE)
                                {
                                    // An empty string for a non-text column is stored as NULL by
                                    // the branch above. Date-like values are parsed with en-US
                                    // rules and stored as Unix timestamps, e.g. "1/2/2020" is
                                    // January 2, not February 1.
                                    long lTime = StrUtils.ToUnixTimestamp(DateTime.Parse(sParam, m_oEnUS));
                                    cmd.Parameters.AddWithValue(sName, lTime);
                                }
                                else if (nColType == SearchReportColumnBase.TYPE_TIMESTAMP)
                                {
                                    long lTime = StrUtils.ToUnixTimestamp(DateTime.Parse(sParam, m_oEnUS));
                                    cmd.Parameters.AddWithValue(sName, lTime);
                                }
                                else if (nColType == SearchReportColumnBase.TYPE_TIME)
                                {
                                    long lTime = StrUtils.ToUnixTimestamp(DateTime.Parse(sParam, m_oEnUS));
                                    cmd.Parameters.AddWithValue(sName, lTime);
                                }
                                else if (nColType == SearchReportColumnBase.TYPE_BOOLEAN)
                                {
                                    int nV = 0;
                                    // Only the exact lowercase string "true" stores 1; "True", "1"
                                    // or "yes" store 0.
                                    if (sParam.CompareTo("true") == 0)
                                    { nV = 1; }
                                    cmd.Parameters.AddWithValue(sName, nV);
                                }
                                else if (nColType == SearchReportColumnBase.TYPE_INT)
                                {
                                    // int.Parse and double.Parse use the current culture and throw
                                    // on bad text, which aborts the whole batch.
                                    int nV = int.Parse(sParam);
                                    cmd.Parameters.AddWithValue(sName, nV);
                                }
                                else if (nColType == SearchReportColumnBase.TYPE_DOUBLE)
                                {
                                    double dV = double.Parse(sParam);
                                    cmd.Parameters.AddWithValue(sName, dV);
                                }
                            }
                            // Check if row exists and update or insert new row based on exists.
                            var sCols = StrUtils.join(aColumns, ", ");
                            var sParams = StrUtils.join(aParams, ", ");
                            // REPLACE removes any row with the same primary key, column 0, and
                            // inserts this one, so one statement serves both insert and update.
                            cmd.CommandText = "REPLACE INTO \"" + szTable + "\" (" + sCols + ") VALUES (" + sParams + ")";
                            cmd.ExecuteNonQuery();
                        }
                        trans.Commit();
                        // The result counts input row entries, not rows changed in the table.
                        nRet = nRows;
                    }
                }
                return nRet;
            }
            catch (Exception ex)
            {
                App.e("SearchReportDB.UpdateResult", ex);
            }
            return 0;
        }

        /// <summary>
        /// Updates chosen columns of every row that matches a filter. oJSON holds "names" and
        /// "values" as parallel arrays of columns and new values, and "terms", the filter tree
        /// handed to addTerm. Returns the row count the UPDATE reports.
        /// </summary>
        public int UpdateListResult(string szReportID, string szPickListID, JSONObject oJSON)
        {
            try
            {
                int nRet = 0;
                if (oJSON == null) { return 0; }
                JSONArray aTerms = JsonUtils.getArray(oJSON, "terms");
                JSONArray aPKeys = JsonUtils.getArray(oJSON, "names");
                JSONArray aPVals = JsonUtils.getArray(oJSON, "values");
                string szTable = "T" + toTableName(szReportID);
                if (szPickListID != null)
                {
                    string szPickListID2 = toTableName(szPickListID);
                    szTable += "_" + szPickListID2;
                }
                string sql = "SELECT \"Column\", \"Type\", \"Format\" FROM \"TableMeta\" WHERE \"Name\" = @n1 ORDER BY \"Number\"";
                ListHash<int> aType = new ListHash<int>();
                ListHash<string> aFormats = new ListHash<string>();
                ListHash<string> aDataFormats = new ListHash<string>();
                using (SqliteCommand cmd = m_oDB.CreateCommand())
                {
                    // Get column info for screen
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@n1", szTable);
                    SqliteDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        // Names are sanitized again so the keys match those addTerm looks up after
                        // sanitizing the request's column names.
                        string szColName = toColumnName(rdr.GetString(0));
                        int nColType = rdr.GetInt32(1);
                        string szColFormat = rdr.GetString(2);
                        aType.put(szColName, nColType);
                        aFormats.put(szColName, szColFormat);
                        if (nColType == SearchReportColumnBase.TYPE_DATE
                            || nColType == SearchReportColumnBase.TYPE_TIMESTAMP
                            || nColType == SearchReportColumnBase.TYPE_TIME)
                        {
                            aDataFormats.put(szColName, SearchReportColumnBase.getDateFormat(szColFormat, nColType));
                        }
                    }
                    rdr.Close();
                    cmd.Parameters.Clear();
                    // Update the columns specified
                    string sCmdParam = "";
                    List<string> aUpdList = new List<string>();
                    for (int nI = 0; nI < aPKeys.Length(); nI++)
                    {
                        string sName = aPKeys.GetString(nI);
                        string sVal = aPVals.GetString(nI);
                        // A name that is not a column of the table ends the update and returns 0
                        // before any SQL runs.
                        int nC = aType.indexOf(sName); if (nC == -1) { return 0; }
                        string szColName = aType.getKey(nC);
                        int nColType = aType.get(nC);
                        // SET values use @n0, @n1 and so on, while filter values use @s0, @s1, so
                        // the two sets of names never clash.
                        sCmdParam = "@n" + nI.ToString();
                        aUpdList.Add(JSONTokener.quoteStr(szColName) + " = " + sCmdParam);
                        // Conversion follows UpdateResult: text as given, empty non-text as NULL,
                        // dates as Unix timestamps, booleans as 0 or 1.
                        if (nColType == SearchReportColumnBase.TYPE_TEXT)
                        { cmd.Parameters.AddWithValue(sCmdParam, sVal); }
                        else if (sVal.Length == 0)
                        { cmd.Parameters.AddWithValue(sCmdParam, null); }
                        else if (nColType == SearchReportColumnBase.TYPE_DATE)
                        {
                            string sDbFmt = aDataFormats.get(szColName);
                            // Parsing with en-US rules into Unix timestamps gives the same form
                            // UpdateResult stores, so a written date compares correctly with
                            // stored ones.
                            long lTime = StrUtils.ToUnixTimestamp(DateTime.Parse(sVal, m_oEnUS));
                            cmd.Parameters.AddWithValue(sCmdParam, lTime);
                        }
                        else if (nColType == SearchReportColumnBase.TYPE_TIMESTAMP)
                        {
                            string sDbFmt = aDataFormats.get(szColName);
                            long lTime = StrUtils.ToUnixTimestamp(DateTime.Parse(sVal, m_oEnUS));
                            cmd.Parameters.AddWithValue(sCmdParam, lTime);
                        }
                        else if (nColType == SearchReportColumnBase.TYPE_TIME)
                        {
                            string sDbFmt = aDataFormats.get(szColName);
                            long lTime = StrUtils.ToUnixTimestamp(DateTime.Parse(sVal, m_oEnUS));
                            cmd.Parameters.AddWithValue(sCmdParam, lTime);
                        }
                        else if (nColType == SearchReportColumnBase.TYPE_BOOLEAN)
                        {
                            int nV = 0;
                            if (sVal.CompareTo("true") == 0)
                            { nV = 1; }
                            cmd.Parameters.AddWithValue(sCmdParam, nV);
                        }
                        else if (nColType == SearchReportColumnBase.TYPE_INT)
                        {
                            int nV = int.Parse(sVal);
                            cmd.Parameters.AddWithValue(sCmdParam, nV);
                        }
                        else if (nColType == SearchReportColumnBase.TYPE_DOUBLE)
                        {
                            double dV = double.Parse(sVal);
                            cmd.Parameters.AddWithValue(sCmdParam, dV);
                        }
                    }
                    StringBuilder oWhere = new StringBuilder();
                    List<string> aWhere = new List<string>();
                    // Each top-level term after the first is joined with AND, and text values are
                    // collected in aWhere in the order addTerm meets them.
                    for (int nI = 0; nI < aTerms.Length(); nI++)
                    {
                        JSONObject oTerm = JsonUtils.getChild(aTerms, nI);
                        addTerm(oTerm, nI == 0, oWhere, aWhere, aType, aDataFormats);
                    }
                    // Index nP matches the @sN placeholders, because addTerm numbered each one by
                    // aWhere's count at the time it was added.
                    for (int nP = 0; nP < aWhere.Count; nP++)
                    { cmd.Parameters.AddWithValue("@s" + nP.ToString(), aWhere[nP]); }
                    var sUpdList = StrUtils.join(aUpdList, ", ");
                    // An empty "terms" array leaves nothing after WHERE; the resulting error is
                    // caught and 0 is returned.
                    cmd.CommandText = "UPDATE \"" + szTable + "\" SET " + sUpdList
                        + " WHERE " + oWhere.ToString();
                    nRet = cmd.ExecuteNonQuery();
                }
                return nRet;
            }
            catch (Exception ex)
            {
                App.e("SearchReportDB.UpdateResult", ex);
            }
            return 0;
        }

        /// <summary>
        /// Deletes the row whose primary key equals element 0 of oJSON's "row" array and returns
        /// the deleted row count, which is 0 or 1 since column 0 is the key.
        /// </summary>
        public int DeleteResult(string szReportID, string szPickListID, JSONObject oJSON)
        {
            try
            {
                if (oJSON == null) { return 0; }
                string szTable = "T" + toTableName(szReportID);
                if (szPickListID != null)
                {
                    string szPickListID2 = toTableName(szPickListID);
                    szTable += "_" + szPickListID2;
                }
                string sql = "SELECT \"Column\", \"Type\", \"Format\" FROM \"TableMeta\" WHERE \"Name\" = @n1 ORDER BY \"Number\"";
                ListHash<int> aType = new ListHash<int>();
                long lUpdate = 0;
                using (SqliteCommand cmd = m_oDB.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@n1", szTable);
                    SqliteDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        string szColName = rdr.GetString(0);
                        int nColType = rdr.GetInt32(1);
                        // Only the key name is needed; the first entry of aType is the column with
                        // Number 0, the primary key.
                        aType.put(szColName, nColType);
                    }
                    rdr.Close();
                    cmd.Parameters.Clear();
                    // Update the columns specified
                    string sPVal = null;
                    using (SqliteTransaction trans = m_oDB.BeginTransaction())
                    {
                        JSONArray oRow = JsonUtils.getArray(oJSON, "row");
                        string sPKey = JSONTokener.quoteStr(toColumnName(aType.getKey(0)));
                        // The key value is bound as text whatever the key column's type.
                        sPVal = JsonUtils.getString(oRow, 0);
                        cmd.CommandText = "DELETE FROM " + szTable + " WHERE " + sPKey + " = @n1";
                        cmd.Parameters.AddWithValue("@n1", sPVal);
                        // ExecuteNonQuery returns the number of rows removed, which becomes the
                        // result.
                        lUpdate = cmd.ExecuteNonQuery();
                        trans.Commit();
                    }
                }
                return (int)lUpdate;
            }
            catch (Exception ex)
            {
                App.e("SearchReportDB.DeleteResult", ex);
            }
            return 0;
        }

        /// <summary>
        /// Runs a paged, filtered, sorted query and returns {"rows": [...], "total": "N"}, where
        /// each row is an array of display strings in TableMeta column order and total counts all
        /// matching rows before paging. szQueryJson must be an object with "terms", "sort" and
        /// "sort_dir".
        /// </summary>
        public JSONObject GetSearch(string szReportID, string szQueryJson
            , string szPickListID, int nStartIndex, int nCount)
        {
            try
            {
                JSONTokener oTokener = new JSONTokener(szQueryJson);
                // A query text that is not a JSON object makes this cast throw, and the method
                // returns null.
                JSONObject oSrchReq = (JSONObject)oTokener.NextValue();
                string szTable = "T" + toTableName(szReportID);
                if (szPickListID != null)
                {
                    string szPickListID2 = toTableName(szPickListID);
                    szTable += "_" + szPickListID2;
                }
                string sql = "SELECT \"Column\", \"Type\", \"Format\" FROM \"TableMeta\" WHERE \"Name\" = @n1 ORDER BY \"Number\"";
                ListHash<int> aColType = new ListHash<int>();
                ListHash<string> aColFormat = new ListHash<string>();
                ListHash<string> aColDataFmt = new ListHash<string>();
                int nI = 0;
                string szColumns = "";
                int nTotal = 0;
                JSONObject oRet = new JSONObject();
                using (SqliteCommand cmd = m_oDB.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@n1", szTable);
                    SqliteDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        // The select list is built from TableMeta in Number order, so reader index
                        // nC lines up with index nC in aColType.
                        string szColName = toColumnName(rdr.GetString(0));
                        int nColType = rdr.GetInt32(1);
                        string szColFormat = rdr.GetString(2);
                        aColType.put(szColName, nColType);
                        aColFormat.put(szColName, szColFormat);
                        if (nColType == SearchReportColumnBase.TYPE_DATE
                            || nColType == SearchReportColumnBase.TYPE_TIMESTAMP
                            || nColType == SearchReportColumnBase.TYPE_TIME)
                        {
                            aColDataFmt.put(szColName, SearchReportColumnBase.getDateFormat(szColFormat, nColType));
                        }
                        if (nI > 0) { szColumns += ", "; }
                        szColumns += "\"" + szColName + "\"";
                        nI++;
                    }
                    rdr.Close();
                    cmd.Parameters.Clear();
                    StringBuilder oWhere = new StringBuilder();
                    List<string> aWhere = new List<string>();
                    JSONArray aTerms = JsonUtils.getArray(oSrchReq, "terms");
                    App.e("debug", szQueryJson);
                    for (int nT = 0; nT < aTerms.Length(); nT++)
                    {
                        JSONObject oTerm = JsonUtils.getChild(aTerms, nT);
                        addTerm(oTerm, nT == 0, oWhere, aWhere, aColType, aColDataFmt);
                    }
                    // With no terms the clause becomes "1 = 1", so WHERE always has a condition.
                    if (oWhere.Length == 0) { oWhere.Append("1 = 1"); }
                    var szSort = toColumnName(JsonUtils.getString(oSrchReq, "sort"));
                    var szSDir = JsonUtils.getString(oSrchReq, "sort_dir");
                    // Only exactly "asc" sorts ascending; any other value, including "ASC", sorts
                    // descending.
                    if (szSDir.CompareTo("asc") == 0) { szSDir = "ASC"; } else { szSDir = "DESC"; }
                    JSONArray aRows = new JSONArray();
                    oRet.Put("rows", aRows);
                    // Paging example: nStartIndex 20 and nCount 10 return the 21st to 30th rows of
                    // the sorted result.
                    sql = "SELECT " + szColumns + " FROM " + szTable + " WHERE " + oWhere.ToString()
                        + " ORDER BY "+szSort+" "+szSDir
                        + " LIMIT " + nCount.ToString()
                        + " OFFSET " + nStartIndex.ToString();
                    App.e("debug SQL", sql);
                    // Parameters are bound once the clause is complete; cmd keeps them, so the
                    // COUNT query below reuses the same @s values.
                    for (int nS = 0; nS < aWhere.Count; nS++)
                    { cmd.Parameters.AddWithValue("@s" + nS.ToString(), aWhere[nS]); }
                    cmd.CommandText = sql;
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        JSONArray oRow = new JSONArray();
                        for (int nC = 0; nC < aColType.size(); nC++)
                        {
                            int nType = aColType.get(nC);
                            // A NULL text cell becomes an empty string; for other types a NULL
                            // also gives "" and is checked before any typed read.
                            if (nType == SearchReportColumnBase.TYPE_TEXT)
                            {
                                string sJson;
                                if (rdr.IsDBNull(nC)) { sJson = ""; }
                                else { sJson = rdr.GetString(nC); }
                                oRow.Put(sJson);
                                continue;
                            }
                            if (rdr.IsDBNull(nC)) { oRow.Put(""); continue; }
                            if (nType == SearchReportColumnBase.TYPE_DATE)
                            {
                                // Stored Unix timestamps go back to DateTime and are printed with
                                // the column's date format, e.g. a format of "yyyy-MM-dd" would
                                // give "2020-01-02".
                                DateTime dtTime = StrUtils.ToDateTime(rdr.GetInt64(nC));
                                string sFormat = aColDataFmt.get(aColType.getKey(nC));
                                string sJson = string.Format("{0:" + sFormat + "}", dtTime);
                                oRow.Put(sJson);
                            }
                            else if (nType == SearchReportColumnBase.TYPE_TIMESTAMP)
                            {
                                DateTime dtTime = StrUtils.ToDateTime(rdr.GetInt64(nC));
                                string sFormat = aColDataFmt.get(aColType.getKey(nC));
                                string sJson = string.Format("{0:" + sFormat + "}", dtTime);
                                oRow.Put(sJson);
                            }
                            else if (nType == SearchReportColumnBase.TYPE_TIME)
                            {
                                DateTime dtTime = StrUtils.ToDateTime(rdr.GetInt64(nC));
                                string sFormat = aColDataFmt.get(aColType.getKey(nC));
                                string sJson = string.Format("{0:" + sFormat + "}", dtTime);
                                oRow.Put(sJson);
                            }
                            else if (nType == SearchReportColumnBase.TYPE_BOOLEAN)
                            {
                                string sJson = "false";
                                // Only a stored 1 reads back as "true"; 0 or any other integer
                                // gives "false".
                                if (rdr.GetInt32(nC) == 1)
                                { sJson = "true"; }
                                oRow.Put(sJson);
                            }
                            else if (nType == SearchReportColumnBase.TYPE_INT)
                            {
                                int nD = rdr.GetInt32(nC);
                                // Numbers are returned as strings built by
                                // SearchReportColumnBase.formatNumber with the column's stored
                                // format.
                                string szFormat = aColFormat.get(nC);
                                string sJson = SearchReportColumnBase.formatNumber(nD, szFormat);
                                oRow.Put(sJson);
                            }
                            else if (nType == SearchReportColumnBase.TYPE_DOUBLE)
                            {
                                double lD = rdr.GetDouble(nC);
                                string szFormat = aColFormat.get(nC);
                                string sJson = SearchReportColumnBase.formatNumber(lD, szFormat);
                                oRow.Put(sJson);
                            }
                        }
                        aRows.Put(oRow);
                    }
                    rdr.Close();
                    // Get total rows
                    sql = "SELECT COUNT(*) FROM " + szTable + " WHERE " + oWhere.ToString();
                    cmd.CommandText = sql;
                    rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        nTotal = rdr.GetInt32(0);
                    }
                    rdr.Close();
                }
                App.e("debug", "total: " + nTotal.ToString());
                // total is stored as a string, as every row value is.
                oRet.Put("total", nTotal.ToString());
                return oRet;
            }
            catch (Exception ex)
            {
                App.e("SearchReportDB.GetSearch", ex);
            }
            return null;
        }

        /// <summary>
        /// Appends one filter term to oWhere, recursing through combinators. A term is either
        /// {"op": "or" or "and", "left_term", "right_term"} or a leaf {"op", "column", "term"}.
        /// Text values become numbered parameters collected in aWhereList, while numbers, booleans
        /// and dates are written into the SQL as literals.
        /// </summary>
        private void addTerm(JSONObject oTerm, bool bFirstTerm, StringBuilder oWhere
            , List<string> aWhereList, ListHash<int> aColumns, ListHash<string> aColumnsDateFmt)
        {
            try
            {
                var szOp = JsonUtils.getString(oTerm, "op");
                if ("or".CompareTo(szOp) == 0)
                {
                    // Children are added with bFirstTerm true so they emit no leading AND; this
                    // level writes the separators. OR pairs are parenthesised so they act as one
                    // unit beside sibling ANDs, e.g. (a = @s0 OR b = @s1).
                    if (!bFirstTerm) { oWhere.Append(" AND "); }
                    oWhere.Append("(");
                    JSONObject oLeft = JsonUtils.getChild(oTerm, "left_term");
                    addTerm(oLeft, true, oWhere, aWhereList, aColumns, aColumnsDateFmt);
                    oWhere.Append(" OR ");
                    JSONObject oRight = JsonUtils.getChild(oTerm, "right_term");
                    addTerm(oRight, true, oWhere, aWhereList, aColumns, aColumnsDateFmt); ;
                    oWhere.Append(")");
                }
                else if ("and".CompareTo(szOp) == 0)
                {
                    // An AND pair needs no parentheses because it joins the surrounding ANDs at
                    // the same level.
                    if (!bFirstTerm) { oWhere.Append(" AND "); }
                    JSONObject oLeft = JsonUtils.getChild(oTerm, "left_term");
                    addTerm(oLeft, true, oWhere, aWhereList, aColumns, aColumnsDateFmt);
                    oWhere.Append(" AND ");
                    JSONObject oRight = JsonUtils.getChild(oTerm, "right_term");
                    addTerm(oRight, true, oWhere, aWhereList, aColumns, aColumnsDateFmt);
                }
                else
                {
                    var bParam = true;
                    var szColumn = toColumnName(JsonUtils.getString(oTerm, "column"));
                    var szTerm = JsonUtils.getString(oTerm, "term");
                    // The column name is sanitized the same way as the map keys filled from
                    // TableMeta.
                    int nType = aColumns.get(szColumn);
                    // "like" wraps the value in % so it matches anywhere in the text, e.g. "ab"
                    // becomes "%ab%". An unknown op falls back to equality.
                    if ("like".CompareTo(szOp) == 0) { szTerm = "%" + szTerm + "%"; szOp = "LIKE"; }
                    else if ("eq".CompareTo(szOp) == 0) { szOp = "="; }
                    else if ("gt".CompareTo(szOp) == 0) { szOp = ">"; }
                    else if ("lt".CompareTo(szOp) == 0) { szOp = "<"; }
                    else if ("gteq".CompareTo(szOp) == 0) { szOp = ">="; }
                    else if ("lteq".CompareTo(szOp) == 0) { szOp = "<="; }
                    else if ("isnull".CompareTo(szOp) == 0) { szOp = "IS NULL"; bParam = false; }
                    else if ("notnull".CompareTo(szOp) == 0) { szOp = "IS NOT NULL"; bParam = false; }
                    else { szOp = "="; }
                    if (!bFirstTerm) { oWhere.Append(" AND "); }
                    oWhere.Append(szColumn + " " + szOp + " ");
                    // "isnull" and "notnull" take no value, so nothing is written after the
                    // operator.
                    if (bParam)
                    {
                        if (nType == SearchReportColumnBase.TYPE_TEXT)
                        {
                            // The placeholder number is the list count before adding, so values
                            // line up with @s0, @s1 and so on in the order terms appear.
                            oWhere.Append("@s" + aWhereList.Count.ToString());
                            aWhereList.Add(szTerm);
                        }
                        else if (nType == SearchReportColumnBase.TYPE_DATE)
                        {
                            string sFmt = aColumnsDateFmt.get(szColumn);
                            // Date-like terms are parsed with en-US rules and compared as Unix
                            // timestamps, the form UpdateResult stores.
                            long lTime = StrUtils.ToUnixTimestamp(DateTime.Parse(szTerm, m_oEnUS));
                            oWhere.Append(lTime);
                        }
                        else if (nType == SearchReportColumnBase.TYPE_TIMESTAMP)
                        {
                            string sFmt = aColumnsDateFmt.get(szColumn);
                            long lTime = StrUtils.ToUnixTimestamp(DateTime.Parse(szTerm, m_oEnUS));
                            oWhere.Append(lTime);
                        }
                        else if (nType == SearchReportColumnBase.TYPE_TIME)
                        {
                            string sFmt = aColumnsDateFmt.get(szColumn);
                            long lTime = StrUtils.ToUnixTimestamp(DateTime.Parse(szTerm, m_oEnUS));
                            oWhere.Append(lTime);
                        }
                        else if (nType == SearchReportColumnBase.TYPE_BOOLEAN)
                        {
                            int nV = 0;
                            // Booleans follow the same rule as when written: only "true" gives 1.
                            if (szTerm.CompareTo("true") == 0)
                            { nV = 1; }
                            oWhere.Append(nV);
                        }
                        else if (nType == SearchReportColumnBase.TYPE_INT)
                        {
                            int nV = int.Parse(szTerm);
                            oWhere.Append(nV);
                        }
                        else if (nType == SearchReportColumnBase.TYPE_DOUBLE)
                        {
                            double dV = double.Parse(szTerm);
                            // Invariant culture keeps a dot as the decimal separator in the SQL,
                            // e.g. 2.5 stays "2.5" even where the current culture writes "2,5".
                            oWhere.Append(dV.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing term is logged and skipped, but any text already appended for it stays
                // in oWhere.
                App.e("SearchReportDB.GetSearch.addTerm", ex);
            }
        }

        /// <summary>
        /// Records the largest value of szColumn in the table into TableTimeMeta under the table's
        /// name, to be read back by SelectLastTimeStamp. An empty table stores 0.
        /// </summary>
        public void SaveLastTimeStamp(string szReportID, string szPickListID, string szColumn)
        {
            try
            {
                string szTable = "T" + toTableName(szReportID);
                if (szPickListID != null)
                {
                    string szPickListID2 = toTableName(szPickListID);
                    szTable += "_" + szPickListID2;
                }
                long lLast = 0;
                // The name is sanitized, then quoted, and used as both the select column and the
                // sort column.
                szColumn = JSONTokener.quoteStr(toColumnName(szColumn));
                string sql = "SELECT " + szColumn + " FROM " + szTable + " ORDER BY "+szColumn+" DESC LIMIT 1";
                using (SqliteCommand cmd = m_oDB.CreateCommand())
                {
                    cmd.CommandText = sql;
                    SqliteDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        // Read as a 64-bit integer, the form in which date-like columns are stored
                        // as Unix timestamps.
                        lLast = rdr.GetInt64(0);
                    }
                    rdr.Close();
                    cmd.Parameters.Clear();
                    App.e("debug", "Save: " + szTable + " time: " + lLast.ToString());
                    // REPLACE keeps a single row per table name, overwriting the previous value.
                    cmd.CommandText = "REPLACE INTO \"TableTimeMeta\" (\"Name\", \"Last\") VALUES (@n1, @n2)";
                    cmd.Parameters.AddWithValue("@n1", szTable);
                    cmd.Parameters.AddWithValue("@n2", lLast);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                App.e("SearchReportDB.SaveLastTimeStamp", ex);
            }
        }

        /// <summary>
        /// Returns the saved value as a date formatted with oFormat, or null when nothing was saved
        /// for the table or an error occurred.
        /// </summary>
        public string SelectLastTimeStamp(string szReportID, string szPickListID, string oFormat)
        {
            string sLast = null;
            try
            {
                string szTable = "T" + toTableName(szReportID);
                if (szPickListID != null)
                {
                    string szPickListID2 = toTableName(szPickListID);
                    szTable += "_" + szPickListID2;
                }
                string sql = "SELECT \"Last\" FROM \"TableTimeMeta\" WHERE \"Name\" = @n1 LIMIT 1";
                using (SqliteCommand cmd = m_oDB.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@n1", szTable);
                    SqliteDataReader rdr = cmd.ExecuteReader();
                    // Name is the primary key of TableTimeMeta, so at most one row comes back.
                    while (rdr.Read())
                    {
                        long lLast = rdr.GetInt64(0);
                        App.e("debug", "Select: " + szTable + " time: " + lLast.ToString());
                        DateTime dateTime = StrUtils.ToDateTime(lLast);
                        sLast = string.Format("{0:" + oFormat + "}", dateTime);
                    }
                    rdr.Close();
                }
            }
            catch (Exception ex)
            {
                App.e("SearchReportDB.SelectLastTimeStamp", ex);
            }
            return sLast;
        }

        ///////////////////////////////////////////
        // Internal classes and variables
        ///////////////////////////////////////////

        protected SearchReportDB.OpenDB m_oOpenDB;
        /// <summary>
        /// The shared connection every method uses; null while closed.
        /// </summary>
        protected SqliteConnection m_oDB;
        /// <summary>
        /// A fixed en-US culture sets month/day order when parsing dates, whatever the machine's
        /// culture is.
        /// </summary>
        protected static System.Globalization.CultureInfo m_oEnUS = new System.Globalization.CultureInfo("en-US");

        /// <summary>
        /// Opens the database file, creating the file and both meta tables when it does not exist
        /// yet.
        /// </summary>
        protected class OpenDB
        {
            /// <summary>
            /// One row per column of each data table; the key (Name, Column) lets REPLACE overwrite
            /// a row, and Number keeps column order.
            /// </summary>
            private const string DATABASE_CREATE =
                "CREATE TABLE \"TableMeta\" (\"Name\" text not null, \"Column\" text not null, "
                + "\"Type\" integer not null, \"Format\" text not null, \"Number\" integer not null, PRIMARY KEY "
                + "(\"Name\", \"Column\"));";
            private const string DATABASE_DROP =
                "DROP TABLE IF EXISTS \"TableMeta\"";
            /// <summary>
            /// One row per data table holding the value saved by SaveLastTimeStamp.
            /// </summary>
            private const string DATABASE_CREATE_TIME =
                "CREATE TABLE \"TableTimeMeta\" (\"Name\" text not null, \"Last\" integer not null, PRIMARY KEY (\"Name\"));";
            private const string DATABASE_DROP_TIME =
                "DROP TABLE IF EXISTS \"TableTimeMeta\"";
            private const string DATABASE_DROP_META =
                "DROP TABLE IF EXISTS ";
            /// <summary>
            /// Lists every table that has meta rows, so OnUpgrade can drop the data tables before
            /// the meta tables.
            /// </summary>
            private const string DATABASE_FIND_DROP =
                "SELECT DISTINCT \"Name\" FROM \"TableMeta\"";

            protected string m_szFile = "";

            public OpenDB(string szFilePath)
            {
                m_szFile = szFilePath;
            }

            public SqliteConnection getWritableDatabase()
            {
                // Meta tables are created only for a new file; an existing file is opened as is,
                // without checking its schema.
                if (!File.Exists(m_szFile)) 
                { 
                    FileUtils.CreateSqliteFile(m_szFile);
                    SqliteConnection oDB = new SqliteConnection("Data Source=" + m_szFile);
                    oDB.Open();
                    OnCreate(oDB);
                    return oDB;
                }
                SqliteConnection oReDB = new SqliteConnection("Data Source=" + m_szFile);
                oReDB.Open();
                return oReDB;
            }

            /// <summary>
            /// Nothing to release here; the connection is closed by SearchReportDB.close.
            /// </summary>
            public void Close()
            {
            }

            public void ExecSQL(SqliteConnection oDB, string szSQL)
            {
                using (SqliteCommand cmd = oDB.CreateCommand())
                {
                    cmd.CommandText = szSQL;
                    cmd.ExecuteNonQuery();
                }
            }

            public void OnCreate(SqliteConnection oDB)
            {
                ExecSQL(oDB, DATABASE_CREATE);
                ExecSQL(oDB, DATABASE_CREATE_TIME);
            }

            /// <summary>
            /// Wipes the database: drops every data table named in TableMeta, then both meta
            /// tables, then creates empty meta tables again. The version numbers are not consulted.
            /// </summary>
            public void OnUpgrade(SqliteConnection oDB, int nOldVersion, int nNewVersion)
            {
                // Get list of meta tables in case not on the tables is the meta list
                List<string> aTables = new List<string>();
                using (SqliteCommand cmd = oDB.CreateCommand())
                {
                    cmd.CommandText = DATABASE_FIND_DROP;
                    SqliteDataReader rdr = cmd.ExecuteReader();
                    while(rdr.Read()) { aTables.Add(rdr.GetString(0)); }
                    rdr.Close();
                }
                // Names are collected first and the tables dropped after the reader closes; the
                // meta tables go last because they supply the list.
                foreach (string sz in aTables) { ExecSQL(oDB, DATABASE_DROP_META + sz); }
                ExecSQL(oDB, DATABASE_DROP);
                ExecSQL(oDB, DATABASE_DROP_TIME);
                OnCreate(oDB);
            }
        }
    }
}
