/*
 * Keeps a local cache of GeoJSON features per layer: each feature's JSON goes to an "<id>.txt"
 * file in a directory the caller gives, and a SQLite database holds one table per layer with each
 * feature's bounding box and an age. A second table per layer records which bounding boxes have
 * been fetched. A "TableMeta" table maps layer IDs to their feature tables. open() creates the
 * database file if needed, loads that map into memory and empties every layer's coverage table, so
 * coverage starts fresh each session while stored features remain. Table names come from
 * getLayerTable and getLayerCacheTable, which create tables on demand under a static lock and
 * memoise them; every read, write and delete calls one of them first, and errors are logged
 * through App.e and turned into null, false or no action.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using PointManVS.json;
using PointManVS.utils;
using PointManVS.model;
using Mono.Data.Sqlite;

namespace PointManVS.db
{
    public class GeoCacheDB
    {
        ////////////////////////////////////////////////
        // database

        protected class OpenDB
        {
            /// <summary>
            /// Only the layer-to-table map is created up front; per-layer feature and coverage
            /// tables are created lazily by getLayerTable and getLayerCacheTable.
            /// </summary>
            private const string DATABASE_CREATE = "CREATE TABLE \"TableMeta\" (\"LayerID\" text not null, \"TableID\" text not null, PRIMARY KEY (\"LayerID\"));";
            /// <summary>
            /// Used by OnUpgrade to remove only the map table; per-layer tables are left in place.
            /// </summary>
            private const string DATABASE_DROP = "DROP TABLE IF EXISTS \"TableMeta\"";

            /// <summary>
            /// Path of the SQLite file, fixed at construction and used unchanged by
            /// getWritableDatabase.
            /// </summary>
            protected string m_szFile = "";

            public OpenDB(string szFilePath)
            {
                m_szFile = szFilePath;
            }

            /// <summary>
            /// Opens a connection on the file and returns it already open; the caller owns it and
            /// must close it. File.Exists is checked before opening because opening the connection
            /// creates an empty file, so only a file that did not exist gets TableMeta created
            /// through OnCreate.
            /// </summary>
            public SqliteConnection getWritableDatabase()
            {
                if (!File.Exists(m_szFile))
                {
                    SqliteConnection oDB = new SqliteConnection("Data Source=" + m_szFile);
                    oDB.Open();
                    OnCreate(oDB);

                    return oDB;
                }
                else
                {
                    SqliteConnection oDB = new SqliteConnection("Data Source=" + m_szFile);
                    oDB.Open();

                    return oDB;
                }
            }

            public void Close()
            {
            }

            /// <summary>
            /// Runs one statement that returns no rows. The command is disposed right away, but the
            /// connection stays open.
            /// </summary>
            public void ExecSQL(SqliteConnection oDB, string szSQL)
            {
                using (SqliteCommand oCommand = oDB.CreateCommand())
                {
                    oCommand.CommandText = szSQL;
                    oCommand.ExecuteNonQuery();
                }
            }

            public void OnCreate(SqliteConnection oDB)
            {
                ExecSQL(oDB, DATABASE_CREATE);
            }

            /// <summary>
            /// Drops TableMeta and builds it again empty, so every layer-to-table mapping is lost
            /// while the layer tables themselves remain.
            /// </summary>
            public void OnUpgrade(SqliteConnection oDB, int nOldVersion, int nNewVersion)
            {
                ExecSQL(oDB, DATABASE_DROP);
                OnCreate(oDB);
            }
        }
        //
        protected OpenDB m_oOpenDB = null;
        /// <summary>
        /// Live connection used by every query; null means closed, and isOpen reports exactly that.
        /// </summary>
        protected SqliteConnection m_oDB = null;

        /// <summary>
        /// Static, so all instances share it. It guards only the lookup-or-create steps in
        /// getLayerTable and getLayerCacheTable, so a table cannot be created twice for the same
        /// layer.
        /// </summary>
        protected static object g_oLock = new object();
        /// <summary>
        /// Layer ID to feature table name ("T" prefix), filled from TableMeta on open and extended
        /// as getLayerTable creates tables.
        /// </summary>
        protected ListHash<string> m_aLayerTables = new ListHash<string>();
        /// <summary>
        /// Layer ID to coverage table name ("TC" prefix). This map is not stored in TableMeta; it
        /// is rebuilt from sqlite_master checks as layers are touched.
        /// </summary>
        protected ListHash<string> m_aLayerCacheTables = new ListHash<string>();

        public GeoCacheDB()
        {
        }

        /// <summary>
        /// True between a successful open and the next close. Methods other than open and close
        /// assume it and use m_oDB directly.
        /// </summary>
        public bool isOpen() { return m_oDB != null; }

        /// <summary>
        /// Closes any previous database first, so the in-memory table maps never mix two files. It
        /// returns false only if opening the file throws. initLayerTableList catches its own
        /// errors, so open can return true even when TableMeta could not be read.
        /// </summary>
        public bool open(string szFilePath)
        {
            try
            {
                if (isOpen())
                    close();

                m_oOpenDB = new OpenDB(szFilePath);
                m_oDB = m_oOpenDB.getWritableDatabase();
                initLayerTableList();

                return true;
            }
            catch (Exception x)
            {
                App.e("GeoCacheDB.open", x);
            }

            return false;
        }

        /// <summary>
        /// Releases the connection and clears both name maps, so a later open rebuilds them from
        /// the new file. It returns false only if closing throws.
        /// </summary>
        public bool close()
        {
            try
            {
                if (m_oDB != null)
                    m_oDB.Close();

                if (m_oOpenDB != null)
                    m_oOpenDB.Close();

                m_oDB = null;
                m_oOpenDB = null;
                m_aLayerTables.clear();
                m_aLayerCacheTables.clear();

                return true;
            }
            catch (Exception x)
            {
                App.e("GeoCacheDB.close", x);
            }

            return false;
        }

        ////////////////////////////////////////////////
        // database methods

        protected string toTableName(string sz)
        {
            // Turns each run of characters other than ASCII letters, digits and underscore into
            // one "_", so the name can sit inside the quoted identifiers of the CREATE statements;
            // for example "my layer/roads" becomes "my_layer_roads".
            return System.Text.RegularExpressions.Regex.Replace(sz, "[^a-zA-Z0-9_]+", "_", System.Text.RegularExpressions.RegexOptions.Compiled); ;
        }

        /// <summary>
        /// Maps a feature ID to "&lt;id&gt;.txt" inside oDir (the current directory when oDir is
        /// null or empty). It returns null if the resolved path leaves that directory. Example:
        /// with base "/cache", "abc" gives "/cache/abc.txt", but "../x" resolves to "/x.txt", which
        /// does not start with "/cache/", so the result is null and callers skip that feature's
        /// file.
        /// </summary>
        private string getRecordFile(string oDir, string szFeatureID)
        {
            string szBase = Path.GetFullPath(string.IsNullOrEmpty(oDir) ? "." : oDir);
            // A trailing separator is added before the prefix test, so a sibling such as
            // "/cache2/a.txt" is not taken to be inside "/cache".
            string szPrefix = szBase.EndsWith(Path.DirectorySeparatorChar.ToString()) ? szBase : szBase + Path.DirectorySeparatorChar;
            string szFile = Path.GetFullPath(Path.Combine(szBase, szFeatureID + ".txt"));
            return szFile.StartsWith(szPrefix, StringComparison.Ordinal) ? szFile : null;
        }

        /// <summary>
        /// Same replacement rule as toTableName, applied to column names.
        /// </summary>
        protected string toColumnName(string sz)
        {
            return System.Text.RegularExpressions.Regex.Replace(sz, "[^a-zA-Z0-9_]+", "_", System.Text.RegularExpressions.RegexOptions.Compiled); ;
        }

        /// <summary>
        /// Must run on an open connection; open calls it right after connecting. It reloads the
        /// feature-table map from TableMeta, then calls ClearCache for each known layer. That call
        /// also creates any coverage table that is missing, so every listed layer ends up with an
        /// empty coverage table.
        /// </summary>
        public void initLayerTableList()
        {
            try
            {
                m_aLayerTables.clear();
                m_aLayerCacheTables.clear();
                using (SqliteCommand oCMD = m_oDB.CreateCommand())
                {
                    oCMD.CommandText = "SELECT \"LayerID\", \"TableID\" FROM \"TableMeta\"";
                    SqliteDataReader oR = oCMD.ExecuteReader();
                    while (oR.Read())
                    {
                        m_aLayerTables.put(oR.GetString(0), oR.GetString(1));
                    }
                }
                // Coverage is cleared here, after the reader loop has finished, and only for
                // layers listed in TableMeta; a layer with no feature table keeps whatever
                // coverage rows its table already holds.
                for (int i = 0; i < m_aLayerTables.size(); i++)
                    ClearCache(m_aLayerTables.getKey(i));
            }
            catch (Exception x)
            {
                App.e("GeoCacheDB.initLayerTableList", x);
            }
        }

        /// <summary>
        /// Returns the feature table for a layer, creating it on first use, or null on any failure.
        /// The in-memory map is checked first, so after the first call no SQL runs for that layer.
        /// </summary>
        public string getLayerTable(string szLayerID)
        {
            try
            {
                lock (g_oLock)
                {
                    if (m_aLayerTables.containsKey(szLayerID))
                        return m_aLayerTables.get(szLayerID);

                    // Example: layer ID "my layer" gives table "Tmy_layer".
                    string szTableID = "T" + toTableName(szLayerID);
                    // Creating the table, its indexes and the TableMeta row in one transaction
                    // means that if any step fails, none of them stays, and the layer is not
                    // recorded.
                    using (SqliteTransaction oTransaction = m_oDB.BeginTransaction())
                    {
                        using (SqliteCommand oCMD = m_oDB.CreateCommand())
                        {
                            //create table
                            string SQL = "CREATE TABLE \"" + szTableID + "\" (\"FID\" text not null, \"MinLat\" real not null, \"MinLon\" real not null, \"MaxLat\" real not null, \"MaxLon\" real not null, \"Age\" integer not null, PRIMARY KEY (\"FID\"));";
                            oCMD.CommandText = SQL;
                            oCMD.ExecuteNonQuery();

                            //create indexes
                            SQL = "CREATE INDEX \"idx_" + szTableID + "_min_lat\" ON \"" + szTableID + "\" (\"MinLat\");";
                            oCMD.CommandText = SQL;
                            oCMD.ExecuteNonQuery();
                            SQL = "CREATE INDEX \"idx_" + szTableID + "_min_lon\" ON \"" + szTableID + "\" (\"MinLon\");";
                            oCMD.CommandText = SQL;
                            oCMD.ExecuteNonQuery();
                            SQL = "CREATE INDEX \"idx_" + szTableID + "_max_lat\" ON \"" + szTableID + "\" (\"MaxLat\");";
                            oCMD.CommandText = SQL;
                            oCMD.ExecuteNonQuery();
                            SQL = "CREATE INDEX \"idx_" + szTableID + "_max_lon\" ON \"" + szTableID + "\" (\"MaxLon\");";
                            oCMD.CommandText = SQL;
                            oCMD.ExecuteNonQuery();

                            //create table meta record
                            oCMD.CommandText = "REPLACE INTO \"TableMeta\" (\"LayerID\",\"TableID\") VALUES (@n1, @n2)";
                            oCMD.Parameters.Clear();
                            oCMD.Parameters.AddWithValue("@n1", szLayerID);
                            oCMD.Parameters.AddWithValue("@n2", szTableID);
                            oCMD.ExecuteNonQuery();
                        }
                        oTransaction.Commit();

                        // The map is updated only after Commit succeeds, so a failed creation is
                        // not memoised and the next call tries again.
                        m_aLayerTables.put(szLayerID, szTableID);
                    }
                    return szTableID;
                }
            }
            catch (Exception x)
            {
                App.e("GeoCacheDB.getLayerTable", x);
            }

            return null;
        }

        /// <summary>
        /// Returns the coverage table for a layer, creating it if needed, or null on failure.
        /// Unlike getLayerTable it does not use TableMeta; it asks sqlite_master whether a table of
        /// that name exists.
        /// </summary>
        public string getLayerCacheTable(string szLayerID)
        {
            try
            {
                lock (g_oLock)
                {
                    if (m_aLayerCacheTables.containsKey(szLayerID))
                        return m_aLayerCacheTables.get(szLayerID);

                    string szTableID = "TC" + toTableName(szLayerID);

                    bool bFound = false;
                    using (SqliteCommand oCMD = m_oDB.CreateCommand())
                    {
                        oCMD.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = @f1 AND name = @f2";
                        oCMD.Parameters.Clear();
                        oCMD.Parameters.AddWithValue("@f1", "table");
                        oCMD.Parameters.AddWithValue("@f2", szTableID);
                        SqliteDataReader oR = oCMD.ExecuteReader();
                        while (oR.Read())
                        {
                            // COUNT(*) yields exactly one row, so the loop reads it once; a count
                            // of 1 means the table already exists.
                            bFound = oR.GetInt32(0) == 1;
                            break;
                        }
                    }
                    if (bFound)
                    {
                        m_aLayerCacheTables.put(szLayerID, szTableID);
                        return szTableID;
                    }

                    using (SqliteTransaction oTransaction = m_oDB.BeginTransaction())
                    {
                        using (SqliteCommand oCMD = m_oDB.CreateCommand())
                        {
                            //create table
                            string SQL = "CREATE TABLE \"" + szTableID + "\" (\"MinLat\" real not null, \"MinLon\" real not null, \"MaxLat\" real not null, \"MaxLon\" real not null, \"Count\" integer not null, \"Loaded\" integer not null, PRIMARY KEY (\"MinLat\",\"MinLon\",\"MaxLat\",\"MaxLon\"));";
                            oCMD.CommandText = SQL;
                            oCMD.ExecuteNonQuery();

                            //create indexes
                            SQL = "CREATE INDEX \"idx_c_" + szTableID + "_min_lat\" ON \"" + szTableID + "\" (\"MinLat\");";
                            oCMD.CommandText = SQL;
                            oCMD.ExecuteNonQuery();
                            SQL = "CREATE INDEX \"idx_c_" + szTableID + "_min_lon\" ON \"" + szTableID + "\" (\"MinLon\");";
                            oCMD.CommandText = SQL;
                            oCMD.ExecuteNonQuery();
                            SQL = "CREATE INDEX \"idx_c_" + szTableID + "_max_lat\" ON \"" + szTableID + "\" (\"MaxLat\");";
                            oCMD.CommandText = SQL;
                            oCMD.ExecuteNonQuery();
                            SQL = "CREATE INDEX \"idx_c_" + szTableID + "_max_lon\" ON \"" + szTableID + "\" (\"MaxLon\");";
                            oCMD.CommandText = SQL;
                            oCMD.ExecuteNonQuery();
                        }
                        oTransaction.Commit();

                        m_aLayerCacheTables.put(szLayerID, szTableID);
                    }
                    return szTableID;
                }
            }
            catch (Exception x)
            {
                App.e("GeoCacheDB.getLayerCacheTable", x);
            }

            return null;
        }

        /// <summary>
        /// Answers whether features for a box can be served from the cache. A row matches if it is
        /// marked Loaded and fully contains the requested box, or if it is the exact same box and
        /// its Count is at least nCount. The result is the Loaded flag of the first matching row,
        /// and false if nothing matches or the query fails.
        /// </summary>
        public bool IsCacheLoaded(string szLayerID, GeoBBox oBBox, int nCount)
        {
            try
            {
                string TB = getLayerCacheTable(szLayerID);
                if (TB == null)
                    return false;
                // Example of containment: a stored row with lat 10..20, lon 30..40 and Loaded = 1
                // covers a request for lat 12..18, lon 32..38, because 10 <= 12, 30 <= 32, 20 >=
                // 18 and 40 >= 38.
                string SQL = "SELECT \"Loaded\" FROM \"" + TB + "\" WHERE " +
                    "(\"MinLat\" <= @n1 AND " +
                    " \"MinLon\" <= @n2 AND " +
                    "\"MaxLat\" >= @n3 AND " +
                    "\"MaxLon\" >= @n4 AND " +
                    "\"Loaded\" = 1) OR " +
                    "(\"MinLon\" = @n2 AND " +
                    "\"MaxLon\" = @n4 AND " +
                    "\"MinLat\" = @n1 AND " +
                    "\"MaxLat\" = @n3 AND " +
                    "\"Count\" >= @n5)";
                bool nLoaded = false;
                using (SqliteCommand oCMD = m_oDB.CreateCommand())
                {
                    oCMD.CommandText = SQL;
                    oCMD.Parameters.Clear();
                    oCMD.Parameters.AddWithValue("@n1", oBBox.m_nLatMin);
                    oCMD.Parameters.AddWithValue("@n2", oBBox.m_nLonMin);
                    oCMD.Parameters.AddWithValue("@n3", oBBox.m_nLatMax);
                    oCMD.Parameters.AddWithValue("@n4", oBBox.m_nLonMax);
                    oCMD.Parameters.AddWithValue("@n5", nCount);
                    SqliteDataReader oR = oCMD.ExecuteReader();
                    while (oR.Read())
                    {
                        nLoaded = oR.GetInt32(0) == 1;
                        break;
                    }
                }
                return nLoaded;
            }
            catch (Exception x)
            {
                App.e("GeoCacheDB.IsCacheLoaded", x);
            }

            return false;
        }

        public void UpdateCache(string szLayerID, GeoBBox oBox, long nLoaded, long nCount)
        {
            try
            {
                string TB = getLayerCacheTable(szLayerID);
                if (TB == null)
                    return;
                string SQL = "REPLACE INTO \"" + TB + "\" (\"MinLat\",\"MinLon\",\"MaxLat\",\"MaxLon\",\"Count\",\"Loaded\") VALUES (@n1, @n2, @n3, @n4, @n5, @n6)";
                using (SqliteCommand oCMD = m_oDB.CreateCommand())
                {
                    oCMD.CommandText = SQL;
                    oCMD.Parameters.Clear();
                    oCMD.Parameters.AddWithValue("@n1", oBox.m_nLatMin);
                    oCMD.Parameters.AddWithValue("@n2", oBox.m_nLonMin);
                    oCMD.Parameters.AddWithValue("@n3", oBox.m_nLatMax);
                    oCMD.Parameters.AddWithValue("@n4", oBox.m_nLonMax);
                    oCMD.Parameters.AddWithValue("@n5", nCount);
                    oCMD.Parameters.AddWithValue("@n6", nLoaded);
                    oCMD.ExecuteNonQuery();
                }
            }
            catch (Exception x)
            {
                App.e("GeoCacheDB.UpdateCache", x);
            }
        }

        /// <summary>
        /// Deletes every coverage row for the layer (creating the empty table if it is missing), so
        /// IsCacheLoaded returns false for all boxes until UpdateCache runs again. Stored features
        /// and their files stay.
        /// </summary>
        public void ClearCache(string szLayerID)
        {
            try
            {
                string TB = getLayerCacheTable(szLayerID);
                if (TB == null)
                    return;
                string SQL = "DELETE FROM \"" + TB + "\" ";
                using (SqliteCommand oCMD = m_oDB.CreateCommand())
                {
                    oCMD.CommandText = SQL;
                    oCMD.ExecuteNonQuery();
                }
            }
            catch (Exception x)
            {
                App.e("GeoCacheDB.ClearCache", x);
            }
        }

        /// <summary>
        /// Stores each feature of a response: its JSON goes to a file under oDir, and its ID,
        /// bounding box and nAge go to the layer table. Features without an "id", or whose file
        /// path would leave oDir, are skipped. All rows go in one transaction.
        /// </summary>
        public void WriteFeatures(string szLayerID, string oDir, JSONObject oResponse, long nAge)
        {
            try
            {
                string TB = getLayerTable(szLayerID);
                if (TB == null)
                    return;

                JSONArray oFeatures = JsonUtils.getArray(oResponse, "features");
                // A response with no "features" array is treated as one feature object, which is
                // how WriteFeature stores a single feature with the same code.
                if (oFeatures == null && oResponse != null)
                {
                    oFeatures = new JSONArray();
                    oFeatures.Put(oResponse);
                }
                if (oFeatures == null || oFeatures.Length() == 0)
                    return;

                GeoReader oReader = new GeoReader();
                string szFeatureID;
                JSONObject oFeature;

                using (SqliteTransaction oTransaction = m_oDB.BeginTransaction())
                {
                    using (SqliteCommand oCMD = m_oDB.CreateCommand())
                    {
                        // The statement text is set once before the loop; only the parameters are
                        // cleared and rebound for each feature.
                        oCMD.CommandText = "REPLACE INTO \"" + TB + "\" (\"FID\",\"MinLat\",\"MinLon\",\"MaxLat\",\"MaxLon\",\"Age\") VALUES (@n1, @n2, @n3, @n4, @n5, @n6)";

                        for (int i = 0; i < oFeatures.Length(); i++)
                        {
                            oFeature = JsonUtils.getChild(oFeatures, i);
                            if (oFeature != null)
                            {
                                szFeatureID = JsonUtils.getString(oFeature, "id");
                                if (szFeatureID.Length != 0)
                                {
                                    string szFile = getRecordFile(oDir, szFeatureID);
                                    if (szFile == null)
                                        continue;
                                    // The file is written before the row is inserted, and
                                    // WriteRecord logs its own errors without throwing, so a row
                                    // can be stored even when its file was not written. Files
                                    // already written also stay on disk if the transaction is
                                    // later rolled back.
                                    WriteRecord(szFile, oFeature);
                                    JSONObject oGeometry = JsonUtils.getChild(oFeature, "geometry");
                                    // The bounding box comes from the feature's geometry through
                                    // GeoReader.FilterNode and fills the four coordinate columns.
                                    GeoBBox oNode = oReader.FilterNode(oGeometry);

                                    //insert table record
                                    oCMD.Parameters.Clear();
                                    oCMD.Parameters.AddWithValue("@n1", szFeatureID);
                                    oCMD.Parameters.AddWithValue("@n2", oNode.m_nLatMin);
                                    oCMD.Parameters.AddWithValue("@n3", oNode.m_nLonMin);
                                    oCMD.Parameters.AddWithValue("@n4", oNode.m_nLatMax);
                                    oCMD.Parameters.AddWithValue("@n5", oNode.m_nLonMax);
                                    oCMD.Parameters.AddWithValue("@n6", nAge);
                                    oCMD.ExecuteNonQuery();
                                }
                            }
                        }
                        oTransaction.Commit();
                    }
                }
            }
            catch (Exception x)
            {
                App.e("GeoCacheDB.WriteFeatures", x);
            }
        }

        /// <summary>
        /// Index-only variant: writes rows from two parallel arrays and writes no files. Entry i of
        /// aFeatureIDs pairs with entry i of aFeatureIDXs, which holds [MinLat, MinLon, MaxLat,
        /// MaxLon]. For example, ["a"] with [[10,30,20,40]] stores "a" with lat 10..20 and lon
        /// 30..40.
        /// </summary>
        public void WriteFeatures(string szLayerID, JSONArray aFeatureIDs, JSONArray aFeatureIDXs, long nAge)
        {
            try
            {
                string TB = getLayerTable(szLayerID);
                if (TB == null)
                    return;

                // Either array being missing or empty makes the call do nothing, with no table
                // rows written.
                if (aFeatureIDs == null || aFeatureIDs.Length() == 0 || aFeatureIDXs == null || aFeatureIDXs.Length() == 0)
                    return;

                string FID;
                JSONArray aIDX;

                using (SqliteTransaction oTransaction = m_oDB.BeginTransaction())
                {
                    using (SqliteCommand oCMD = m_oDB.CreateCommand())
                    {
                        oCMD.CommandText = "REPLACE INTO \"" + TB + "\" (\"FID\",\"MinLat\",\"MinLon\",\"MaxLat\",\"MaxLon\",\"Age\") VALUES (@n1, @n2, @n3, @n4, @n5, @n6)";

                        for (int i = 0; i < aFeatureIDs.Length(); i++)
                        {
                            FID = JsonUtils.getString(aFeatureIDs, i);
                            if (FID.Length != 0)
                            {
                                aIDX = JsonUtils.getArray(aFeatureIDXs, i);
                                // An ID with no box array at the same index is skipped instead of
                                // being stored without coordinates.
                                if (aIDX != null)
                                {
                                    double MinLat = JsonUtils.getDouble(aIDX, 0);
                                    double MinLon = JsonUtils.getDouble(aIDX, 1);
                                    double MaxLat = JsonUtils.getDouble(aIDX, 2);
                                    double MaxLon = JsonUtils.getDouble(aIDX, 3);

                                    //insert table record
                                    oCMD.Parameters.Clear();
                                    oCMD.Parameters.AddWithValue("@n1", FID);
                                    oCMD.Parameters.AddWithValue("@n2", MinLat);
                                    oCMD.Parameters.AddWithValue("@n3", MinLon);
                                    oCMD.Parameters.AddWithValue("@n4", MaxLat);
                                    oCMD.Parameters.AddWithValue("@n5", MaxLon);
                                    oCMD.Parameters.AddWithValue("@n6", nAge);
                                    oCMD.ExecuteNonQuery();
                                }
                            }
                        }
                        oTransaction.Commit();
                    }
                }
            }
            catch (Exception x)
            {
                App.e("GeoCacheDB.WriteFeatures", x);
            }
        }

        /// <summary>
        /// A single feature object has no "features" array, so WriteFeatures wraps it and stores it
        /// as a one-item batch.
        /// </summary>
        public void WriteFeature(string szLayerID, string oDir, JSONObject oRequest, long nAge)
        {
            WriteFeatures(szLayerID, oDir, oRequest, nAge);
        }

        /// <summary>
        /// Removes one feature's row and then its file. The file is deleted only when its path
        /// resolves inside oDir, and the row delete is committed before the file is touched.
        /// </summary>
        public void DeleteFeature(string szLayerID, string szFeatureID, string oDir)
        {
            try
            {
                string TB = getLayerTable(szLayerID);
                if (TB == null)
                    return;

                using (SqliteTransaction oTransaction = m_oDB.BeginTransaction())
                {
                    using (SqliteCommand oCMD = m_oDB.CreateCommand())
                    {
                        oCMD.CommandText = "DELETE FROM \"" + TB + "\" WHERE \"FID\" = @n1";
                        oCMD.Parameters.AddWithValue("@n1", szFeatureID);
                        oCMD.ExecuteNonQuery();
                    }
                    oTransaction.Commit();
                }

                //delete file
                string szFile = getRecordFile(oDir, szFeatureID);
                if (szFile != null)
                    File.Delete(szFile);
            }
            catch (Exception x)
            {
                App.e("GeoCacheDB.DeleteFeature", x);
            }
        }

        /// <summary>
        /// Deletes rows whose box overlaps oBox and whose Age is below nAge, so features written
        /// with the current age survive. Their files under oDir are not deleted here.
        /// </summary>
        public void DeleteFeatures(string szLayerID, string oDir, GeoBBox oBox, long nAge)
        {
            try
            {
                string TB = getLayerTable(szLayerID);
                if (TB == null)
                    return;

                using (SqliteCommand oCMD = m_oDB.CreateCommand())
                {
                    // This is an overlap test, not containment. Example: for a box with lon
                    // 30..40, a row with lon 35..50 matches because 35 <= 40 and 50 >= 30.
                    oCMD.CommandText = "DELETE FROM \"" + TB + "\" WHERE " +
                        " \"MinLon\" <= @n1 AND \"MaxLon\" >= @n2 AND \"MinLat\" <= @n3 AND \"MaxLat\" >= @n4 AND \"Age\" < @n5";
                    oCMD.Parameters.Clear();
                    oCMD.Parameters.AddWithValue("@n1", oBox.m_nLonMax);
                    oCMD.Parameters.AddWithValue("@n2", oBox.m_nLonMin);
                    oCMD.Parameters.AddWithValue("@n3", oBox.m_nLatMax);
                    oCMD.Parameters.AddWithValue("@n4", oBox.m_nLatMin);
                    oCMD.Parameters.AddWithValue("@n5", nAge);
                    oCMD.ExecuteNonQuery();
                }
            }
            catch (Exception x)
            {
                App.e("GeoCacheDB.DeleteFeatures", x);
            }
        }

        /// <summary>
        /// Looks up one feature by FID and returns it as a FeatureCollection of zero or one items.
        /// "max_age" is that row's Age, or 0 if there is no row. The JSON text is also passed to
        /// m_oRawResult when the request has one. The result is null if the table lookup or
        /// building the response fails.
        /// </summary>
        public JSONObject ReadFeature(string szLayerID, string oDir, string szFID, AppDataRequest oDataRequest)
        {
            JSONObject oResponse = null;

            JSONArray aDatas = new JSONArray();
            try
            {
                string TB = getLayerTable(szLayerID);
                if (TB == null)
                    return null;

                long Age = 0;

                using (SqliteCommand oCMD = m_oDB.CreateCommand())
                {
                    oCMD.CommandText = "SELECT \"FID\", \"Age\" FROM \"" + TB + "\" WHERE \"FID\" = @n1";
                    oCMD.Parameters.AddWithValue("@n1", szFID);
                    SqliteDataReader oR = oCMD.ExecuteReader();
                    // FID is the primary key, so this loop runs at most once. A row whose file is
                    // missing or cannot be parsed gives an empty "features" array, but its Age is
                    // still reported.
                    while (oR.Read())
                    {
                        szFID = oR.GetString(0);
                        Age = oR.GetInt64(1);

                        //read feature record
                        string File = getRecordFile(oDir, szFID);
                        JSONObject oFeature = File != null ? ReadRecord(File, null) : null;
                        if (oFeature != null)
                            aDatas.Put(oFeature);
                    }
                }
                //generate response
                oResponse = new JSONObject();
                oResponse.Put("type", "FeatureCollection");
                oResponse.Put("features", aDatas);
                oResponse.Put("max_age", Age); //cache version

                if (oDataRequest.m_oRawResult != null)
                    oDataRequest.m_oRawResult.setData(oResponse.ToString());
            }
            catch (Exception x)
            {
                App.e("GeoCacheDB.ReadFeature", x);
            }

            return oResponse;
        }

        /// <summary>
        /// Returns one page of features whose boxes overlap oBox, in FID order. "max_age" is the
        /// largest Age among the rows on the page, 0 if there are none. The response also goes to
        /// m_oRawResult when present.
        /// </summary>
        public JSONObject ReadFeatures(string szLayerID, string oDir, int? nStartIndex, int? nCount, GeoBBox oBox, AppDataRequest oDataRequest)
        {
            JSONObject oResponse = null;

            JSONArray aDatas = new JSONArray();
            try
            {
                string TB = getLayerTable(szLayerID);
                if (TB == null)
                    return null;

                long Age = 0;

                using (SqliteCommand oCMD = m_oDB.CreateCommand())
                {
                    // The paging values are written into the SQL as text rather than bound as
                    // parameters. Example: nStartIndex 20 and nCount 10 return the 21st to 30th
                    // overlapping rows by FID.
                    oCMD.CommandText = "SELECT \"FID\", \"Age\" FROM \"" + TB + "\" WHERE " +
                        "\"MinLon\" <= @n1 AND \"MaxLon\" >= @n2 AND \"MinLat\" <= @n3 AND \"MaxLat\" >= @n4 ORDER BY \"FID\" " +
                        "LIMIT " + nCount + " OFFSET " + nStartIndex; ;

                    oCMD.Parameters.Clear();
                    oCMD.Parameters.AddWithValue("@n1", oBox.m_nLonMax);
                    oCMD.Parameters.AddWithValue("@n2", oBox.m_nLonMin);
                    oCMD.Parameters.AddWithValue("@n3", oBox.m_nLatMax);
                    oCMD.Parameters.AddWithValue("@n4", oBox.m_nLatMin);
                    SqliteDataReader oR = oCMD.ExecuteReader();
                    while (oR.Read())
                    {
                        string szFID = oR.GetString(0);
                        // Age is taken from every row on the page, including rows whose file
                        // cannot be read and so add no feature.
                        Age = Math.Max(oR.GetInt64(1), Age);

                        //read feature record
                        string File = getRecordFile(oDir, szFID);
                        JSONObject oFeature = File != null ? ReadRecord(File, null) : null;
                        if (oFeature != null)
                            aDatas.Put(oFeature);
                    }
                }
                //generate response
                oResponse = new JSONObject();
                oResponse.Put("type", "FeatureCollection");
                oResponse.Put("features", aDatas);
                oResponse.Put("max_age", Age); //cache version

                if (oDataRequest.m_oRawResult != null)
                    oDataRequest.m_oRawResult.setData(oResponse.ToString());
            }
            catch (Exception x)
            {
                App.e("GeoCacheDB.ReadFeatures", x);
            }

            return oResponse;
        }

        /// <summary>
        /// Overwrites the file with the feature JSON. Errors are logged (path, data and exception)
        /// and not rethrown, so callers go on as if the write had worked.
        /// </summary>
        protected void WriteRecord(string oFile, JSONObject oResponse)
        {
            try
            {
                using (StreamWriter oWriter = new StreamWriter(oFile, false))
                {
                    oWriter.Write(oResponse.ToString());
                }
            }
            catch (Exception x)
            {
                App.e("GeoCacheDB.WriteRecord", "File: " + oFile);
                App.e("GeoCacheDB.WriteRecord", "Data: " + oResponse.ToString());
                App.e("GeoCacheDB.WriteRecord", x);
            }
        }

        /// <summary>
        /// Parses a stored feature file through JsonUtils.ParseFile; both readers above pass a null
        /// request here.
        /// </summary>
        protected JSONObject ReadRecord(string oFile, AppDataRequest oDataRequest)
        {
            return JsonUtils.ParseFile(oFile, oDataRequest);
        }
    }
}
