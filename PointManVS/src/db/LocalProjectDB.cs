/*
 * Keeps the list of local projects in a SQLite table and each project's files in a project folder.
 * open gets a connection through the nested OpenDB helper, which creates the project table when
 * the database file does not yet exist, and remembers the folder for file work. createProject
 * copies a template map folder and its .txt JSON to the new id, optionally merges a data
 * dictionary, and then writes the table row; it removes the copies if any step fails.
 * deleteProject removes the row first and then the files. Most methods log exceptions and report
 * failure through their return value.
 */
using Mono.Data.Sqlite;
using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;
using NetSqlite = Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;

namespace PointManVS.db
{
    public class LocalProjectDB
    {
        /// <summary>
        /// The helper that produced m_oDB; kept so close can release both.
        /// </summary>
        protected OpenDB m_oOpenDB;
        /// <summary>
        /// Null while closed; isOpen tests it, and queries made while it is null throw inside their
        /// try blocks and return their failure value.
        /// </summary>
        protected SqliteConnection m_oDB;
        /// <summary>
        /// Root that holds each project's folder and its &lt;id&gt;.txt map file, set by open.
        /// </summary>
        protected String m_szProjectFolder;
        
        public LocalProjectDB()
        {
        }

        public bool isOpen()
        {
            return m_oDB != null;
        }

        /// <summary>
        /// An open connection is closed first, so one instance holds at most one database file at a
        /// time.
        /// </summary>
        public bool open(String szFilePath, String szProjectFolder)
        {
            try
            {
                if (isOpen())
                {
                    close();
                }

                m_oOpenDB = new OpenDB(szFilePath);
                m_oDB = m_oOpenDB.getWritableDatabase();

                m_szProjectFolder = szProjectFolder;
                return true;
            }
            catch (Exception oEx)
            {
                App.e("LocalProjectDB.open", oEx);
            }

            return false;
        }

        /// <summary>
        /// Also works when nothing is open; after the closes, both fields are nulled so isOpen
        /// reports false.
        /// </summary>
        public bool close()
        {
            try
            {
                if (m_oDB != null)
                {
                    m_oDB.Close();
                }

                if (m_oOpenDB != null)
                {
                    m_oOpenDB.Close();
                }

                m_oDB = null;
                m_oOpenDB = null;

                return true;
            }
            catch (Exception oEx)
            {
                App.e("LocalProjectDB.close", oEx);
            }

            return false;
        }


        /// <summary>
        /// Each run of characters other than letters, digits and underscore becomes one underscore,
        /// e.g. "My Map #2" becomes "My_Map_2".
        /// </summary>
        private string toMapID(string szMapName)
        {
            return Regex.Replace(szMapName, @"[^a-zA-Z0-9_]+", "_", RegexOptions.Compiled);
        }

        /// <summary>
        /// Returns the cleaned name when no file or folder of that name is in the project folder,
        /// otherwise the first free name with suffix _1 to _9999. Example: if "Site_A" exists and
        /// "Site_A_1" does not, the result is "Site_A_1". Returns null when all names are taken or
        /// on error.
        /// </summary>
        public String getNewProjectID(String szProjectName)
        {
            try
            {
                var szBaseNameID = toMapID(szProjectName);
                var szFileNameID = szBaseNameID;
                var szRoot = m_szProjectFolder;

                if (!File.Exists(Path.Combine(szRoot, szFileNameID)) && !Directory.Exists(Path.Combine(szRoot, szFileNameID)))
                {
                    return szFileNameID;
                }

                for (var nKeyID = 1; nKeyID < 10000; nKeyID++)
                {
                    szFileNameID = szBaseNameID + "_" + nKeyID;
                    if (!File.Exists(Path.Combine(szRoot, szFileNameID)) && !Directory.Exists(Path.Combine(szRoot, szFileNameID)))
                    {
                        return szFileNameID;
                    }
                }
            }
            catch (Exception oEx)
            {
                App.e("LocalProjectDB.getNewProjectID", oEx);
            }

            return null;
        }

        /// <summary>
        /// The destination object itself is changed and returned. All three arrays are read before
        /// any is put, so if a read throws, the destination comes back unchanged.
        /// </summary>
        public JSONObject copyDataDictionaryMapConfig(JSONObject oSrcMapConfig, JSONObject oDestMapConfig)
        {
            JSONObject oJsonMapConfig = oDestMapConfig;

            try
            {
                var oJsonMapSystems = oSrcMapConfig.GetJSONArray("systems");
                var oJsonMapGeoStyles = oSrcMapConfig.GetJSONArray("geo_styles");
                var oJsonMapDrawStyles = oSrcMapConfig.GetJSONArray("draw_styles");

                oJsonMapConfig.Put("systems", oJsonMapSystems);
                oJsonMapConfig.Put("geo_styles", oJsonMapGeoStyles);
                oJsonMapConfig.Put("draw_styles", oJsonMapDrawStyles);
            }
            catch (Exception oEx)
            {
                App.e("LocalProjectDB.copyDataDictionaryMapConfig", oEx);
            }

            return oJsonMapConfig;
        }

        /// <summary>
        /// Both config.txt files must exist and parse. The destination file is rewritten with the
        /// merged config, and a source search folder, if present, is copied over. Failures are only
        /// logged, so the caller cannot tell whether the import happened.
        /// </summary>
        public void importDataDictionary(String szSrcDir, String szDestDir)
        {
            try
            {
                String szSrcCfgFile = Path.Combine(szSrcDir, "config.txt");
                String szDestCfgFile = Path.Combine(szDestDir, "config.txt");

                if (!File.Exists(szSrcCfgFile))
                {
                    throw new FileNotFoundException("The config.txt file " + szSrcCfgFile + " could not be found.");
                }

                if (!File.Exists(szDestCfgFile))
                {
                    throw new FileNotFoundException("The config.txt file " + szDestCfgFile + " could not be found.");
                }

                JSONObject oJsonSrcMapConfig = JsonUtils.ParseFile(szSrcCfgFile);
                JSONObject oJsonDestMapConfig = JsonUtils.ParseFile(szDestCfgFile);

                if (oJsonSrcMapConfig == null)
                {
                    throw new Exception("Parse config file " + szSrcCfgFile + " failed.");
                }

                if (oJsonDestMapConfig == null)
                {
                    throw new Exception("Parse config file " + szDestCfgFile + " failed.");
                }

                oJsonDestMapConfig = copyDataDictionaryMapConfig(oJsonSrcMapConfig, oJsonDestMapConfig);

                using (StreamWriter oWriteFile = new StreamWriter(szDestCfgFile, false))
                {
                    oWriteFile.Write(oJsonDestMapConfig.ToString());
                }

                var szSrcSearchDir = Path.Combine(szSrcDir, "search");
                var szDestSearchDir = Path.Combine(szDestDir, "search");

                if (Directory.Exists(szSrcSearchDir))
                {
                    FileUtils.CopyDir(szSrcSearchDir, szDestSearchDir);
                }
            }
            catch (Exception oEx)
            {
                App.e("LocalProjectDB.importDataDictionary", oEx);
            }
        }

        /// <summary>
        /// The template must load through AppData before anything is copied. The new JSON file is
        /// the template's with its id replaced by oNew.m_szID. The table row is written last, so a
        /// failed save also triggers removal of the copied files.
        /// </summary>
        public bool createProject(String szTemplateMapID, String szDataDictionaryID, ProjectDataLocal oNew)
        {
            try
            {
                var szID = oNew.m_szID;
                var mRoot = m_szProjectFolder;
                var szTemplatePath = Path.Combine(mRoot, szTemplateMapID);
                var szFilePath = Path.Combine(mRoot, szID);
                var szTemplateJSON = Path.Combine(mRoot, szTemplateMapID + ".txt");
                var szJsonFile = Path.Combine(mRoot, szID + ".txt");

                try
                {
                    if (AppData.get().GetMap(szTemplateMapID) == null)
                    {
                        throw new Exception("Load map failed.");
                    }

                    App.e("LocalProjectDB.createProject.copydir", szTemplatePath + " -> " + szFilePath);
                    FileUtils.CopyDir(szTemplatePath, szFilePath);
                    App.e("LocalProjectDB.createProject.copydir", Directory.Exists(szFilePath) + "");

                    JSONObject oJsonMap = JsonUtils.ParseFile(szTemplateJSON);

                    if (oJsonMap == null)
                    {
                        throw new Exception("Parse map file failed.");
                    }

                    oJsonMap.Put("id", szID);

                    using (StreamWriter oWriteFile = new StreamWriter(szJsonFile, false))
                    {
                        oWriteFile.Write(oJsonMap.ToString());
                    }

                    // A null dictionary id skips the import; a failed import is logged inside
                    // importDataDictionary and does not stop project creation.
                    if (szDataDictionaryID != null)
                    {
                        var szDDLPath = Path.Combine(mRoot, szDataDictionaryID);
                        importDataDictionary(szDDLPath, szFilePath);
                    }

                    if (Update(oNew) == 0)
                    {
                        throw new Exception("Save record failed.");
                    }
                    else
                    {
                        return true;
                    }
                }
                catch(Exception oEx)
                {
                    App.e("LocalProjectDB.createProject", oEx);
                }
                
                // Reached only after a failure, since success returns inside the inner try.
                if (Directory.Exists(szFilePath))
                {
                    FileUtils.DeleteDir(szFilePath);
                }

                if (File.Exists(szJsonFile))
                {
                    File.Delete(szJsonFile);
                }
            }
            catch (Exception oEx)
            {
                App.e("LocalProjectDB.createProject.cleanup", oEx);
            }

            return false;
        }

        /// <summary>
        /// The row is removed first; if that fails, nothing on disk is touched. Delete reports true
        /// even when no row matched.
        /// </summary>
        public bool deleteProject(ProjectDataLocal oProject)
        {
            try
            {
                var szID = oProject.m_szID;
                var mRoot = m_szProjectFolder;

                var szFilePath = Path.Combine(mRoot, szID);
                var szJsonFile = Path.Combine(mRoot, szID + ".txt");

                if (!Delete(szID))
                {
                    throw new Exception("Delete record failed.");
                }

                if (File.Exists(szJsonFile))
                {
                    File.Delete(szJsonFile);
                }

                if (Directory.Exists(szFilePath))
                {
                    FileUtils.DeleteDir(szFilePath);
                }

                return true;
            }
            catch (Exception oEx)
            {
                App.e("LocalProjectDB.deleteProject", oEx);
            }

            return false;
        }

        /// <summary>
        /// REPLACE inserts or overwrites the row keyed by o.m_szID. project_date_long stores the
        /// date parsed as en-US and converted to a Unix timestamp, so Select can sort numerically.
        /// A date that does not parse throws before the command runs, and 0 is returned.
        /// </summary>
        public int Update(ProjectDataLocal o)
        {
            try
            {
                if (o == null) return 0;

                var nAffected = 0;

                var sDateFormat = ProjectDataLocal.getTimeStampFormat();
                long nProjectDate = StrUtils.ToUnixTimestamp(DateTime.Parse(o.m_szProjectDate, new CultureInfo("en-US")));

                var szUpdateSql = "REPLACE INTO project (_id, name, description, project_date, project_date_long) VALUES (@n1, @n2, @n3, @n4, @n5)";
                using (var oCmd = m_oDB.CreateCommand())
                {
                    using (var oTransaction = m_oDB.BeginTransaction())
                    {
                        oCmd.CommandText = szUpdateSql;

                        oCmd.Parameters.AddWithValue("@n1", o.m_szID);
                        oCmd.Parameters.AddWithValue("@n2", o.m_szName);
                        oCmd.Parameters.AddWithValue("@n3", o.m_szDesc);
                        oCmd.Parameters.AddWithValue("@n4", o.m_szProjectDate);
                        oCmd.Parameters.AddWithValue("@n5", nProjectDate);

                        nAffected = oCmd.ExecuteNonQuery();

                        oTransaction.Commit();
                    }
                }

                return nAffected;
            }
            catch (Exception oEx)
            {
                App.e("LocalProjectDB.Update", oEx);
            }

            return 0;
        }

        /// <summary>
        /// Rows come back newest first by the numeric date; only _id is read without a null check.
        /// If reading fails part way, the rows read so far are still returned.
        /// </summary>
        public List<ProjectDataLocal> Select()
        {
            List<ProjectDataLocal> aItems = new List<ProjectDataLocal>();

            try
            {
                var szSelectSql = "SELECT _id, name, description, project_date FROM project ORDER BY project_date_long DESC ";

                using (var oCmd = m_oDB.CreateCommand())
                {
                    oCmd.CommandText = szSelectSql;
                    SqliteDataReader oFile = oCmd.ExecuteReader();

                    while (oFile.Read())
                    {
                        var oItem = new ProjectDataLocal();
                        oItem.m_szID = oFile.GetString(0);
                        oItem.m_szName = oFile.IsDBNull(1) ? null : oFile.GetString(1);
                        oItem.m_szDesc = oFile.IsDBNull(2) ? null : oFile.GetString(2);
                        oItem.m_szProjectDate = oFile.IsDBNull(3) ? null : oFile.GetString(3);

                        aItems.Add(oItem);
                    }
                    oFile.Close();

                    oCmd.Parameters.Clear();
                }
            }
            catch (Exception oEx)
            {
                App.e("LocalProjectDB.Select", oEx);
            }

            return aItems;
        }

        public Boolean Delete(String szID)
        {
            try
            {
                using (var oCmd = m_oDB.CreateCommand())
                {
                    oCmd.CommandText = "DELETE FROM project WHERE _id = @n1";
                    oCmd.Parameters.AddWithValue("@n1", szID);
                    oCmd.ExecuteNonQuery();
                }

                return true;
            }
            catch (Exception oEx)
            {
                App.e("LocalProjectDB.Delete", oEx);
            }

            return false;
        }

        //Create/delete the database

        protected class OpenDB
        {
            private const int DATABASE_VERSION = 1;
            /// <summary>
            /// One table keyed by the project id text; project_date keeps the original string and
            /// project_date_long its timestamp used for ordering.
            /// </summary>
            private const String DATABASE_CREATE = "" +
                "CREATE TABLE project (" +
                    "_id text not null primary key, " +
                    "name text, " +
                    "description text, " +
                    "project_date text, " +
                    "project_date_long integer" +
                ");";

            private const String DATABASE_DROP = "DROP TABLE IF EXISTS project";

            protected String m_szFile = "";

            public OpenDB(String szFilePath)
            {
                m_szFile = szFilePath;
            }

            /// <summary>
            /// A new file is created and given the project table, while an existing file is opened
            /// without any schema check. The caller owns the returned open connection.
            /// </summary>
            public SqliteConnection getWritableDatabase()
            {
                if (!System.IO.File.Exists(m_szFile))
                {
                    FileUtils.CreateSqliteFile(m_szFile);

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

            public void ExecSQL(SqliteConnection oDB, String szSQL)
            {
                using (var oCmd = oDB.CreateCommand())
                {
                    oCmd.CommandText = szSQL;
                    oCmd.ExecuteNonQuery();
                }
            }

            public void OnCreate(SqliteConnection oDB)
            {
                ExecSQL(oDB, DATABASE_CREATE);
            }

            /// <summary>
            /// Drops the table and creates it again, so every project row is lost.
            /// </summary>
            public void OnUpgrade(SqliteConnection oDB, int nOldVersion, int nNewVersion)
            {
                ExecSQL(oDB, DATABASE_DROP);
                OnCreate(oDB);
            }
        }
    }
}
