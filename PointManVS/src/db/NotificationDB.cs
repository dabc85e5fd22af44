using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;
using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.db
{
    /// <summary>
    /// Keeps the server notifications (messages) of one map in an on-device SQLite file
    /// (notify.db), so the unread count and the message list can be read without the server.
    /// Rows are keyed by the message ID, so a list that is fetched again replaces its rows.
    /// </summary>
    public class NotificationDB
    {
        ////////////////////////////////////////////////
        // database

        protected class OpenDB
        {
            /// <summary>
            /// Every column is declared not null, so each value written by Update(JSONObject) must
            /// be a non-null string. ID is the primary key, which is what lets REPLACE overwrite a
            /// message that is fetched again.
            /// </summary>
            private const string DATABASE_CREATE =
                "CREATE TABLE \"Notification\" (\"ID\" text not null, \"FeatureID\" text not null, \"Subject\" text not null, "
                + "\"Message\" text not null, \"AdditionalData\" text not null, \"AdditionalData2\" text not null, "
                + "\"CreateDate\" text not null, \"ModifyDate\" text not null, \"Type\" text not null, \"Read\" integer not null, "
                + "PRIMARY KEY (\"ID\"));";
            /// <summary>
            /// Serves the ORDER BY "ModifyDate" DESC in Select and SelectLastTime.
            /// </summary>
            private const string DATABASE_CREATE_INDEX =
                "CREATE INDEX \"idx_notification_modify\" ON \"Notification\" (\"ModifyDate\");";

            protected string m_szFile = "";

            public OpenDB(string szFilePath)
            {
                m_szFile = szFilePath;
            }

            public SqliteConnection getWritableDatabase()
            {
                // The table is created only when the file is new; an existing file keeps its
                // messages.
                bool bCreate = !File.Exists(m_szFile);
                // Opening the connection creates a missing file, so the File.Exists check must run
                // before Open; checked afterwards, OnCreate would never run and the table would
                // not exist.
                SqliteConnection oDB = new SqliteConnection("Data Source=" + m_szFile);
                oDB.Open();
                if (bCreate)
                    OnCreate(oDB);

                return oDB;
            }

            public void Close()
            {
            }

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
                ExecSQL(oDB, DATABASE_CREATE_INDEX);
            }
        }
        //
        protected OpenDB m_oOpenDB = null;
        protected SqliteConnection m_oDB = null;

        /// <summary>
        /// Static, so every instance shares one lock. Commands from the UI and from sync threads
        /// never run at the same time, even across maps.
        /// </summary>
        protected static object g_oLock = new object();

        public NotificationDB()
        {
        }

        public bool isOpen() { return m_oDB != null; }

        /// <summary>
        /// Any connection already open is closed first, so AppData can open the file of the next
        /// map on the same object.
        /// </summary>
        public bool open(string szFilePath)
        {
            try
            {
                if (isOpen())
                    close();

                m_oOpenDB = new OpenDB(szFilePath);
                // m_oDB is assigned only after the connection opened, so after a failure isOpen()
                // stays false.
                m_oDB = m_oOpenDB.getWritableDatabase();

                return true;
            }
            catch (Exception x)
            {
                App.e("NotificationDB.open", x);
            }

            return false;
        }

        public bool close()
        {
            try
            {
                if (m_oDB != null)
                    m_oDB.Close();

                if (m_oOpenDB != null)
                    m_oOpenDB.Close();

                // Cleared after closing, so isOpen() reports false and a later open() starts
                // fresh.
                m_oDB = null;
                m_oOpenDB = null;

                return true;
            }
            catch (Exception x)
            {
                App.e("NotificationDB.close", x);
            }

            return false;
        }

        ////////////////////////////////////////////////
        // database methods

        /// <summary>
        /// Stores the messages of a server list response ({"notifications":[...]}). A message
        /// already stored under the same ID is replaced, so an incremental list (LastTime) merges
        /// into the cache. A "read" of true or 1 marks the message read.
        /// </summary>
        public void Update(JSONObject oResponse)
        {
            try
            {
                JSONArray aNotifications = JsonUtils.getArray(oResponse, "notifications");
                // A response without the array changes nothing and opens no transaction.
                if (aNotifications == null)
                    return;

                lock (g_oLock)
                {
                    // The whole list is written in one transaction. If any row throws, the
                    // transaction is disposed without Commit and rolled back, so none of the list
                    // is stored.
                    using (SqliteTransaction oTransaction = m_oDB.BeginTransaction())
                    {
                        using (SqliteCommand oCMD = m_oDB.CreateCommand())
                        {
                            // REPLACE deletes the old row and inserts the new one, so a re-fetched
                            // message takes the server's read flag and loses a read state set only
                            // locally.
                            oCMD.CommandText = "REPLACE INTO \"Notification\" (\"ID\", \"FeatureID\", \"Subject\", \"Message\", \"AdditionalData\", \"AdditionalData2\", \"CreateDate\", \"ModifyDate\", \"Type\", \"Read\") "
                                + "VALUES (@n1, @n2, @n3, @n4, @n5, @n6, @n7, @n8, @n9, @n10)";
                            for (int i = 0; i < aNotifications.Length(); i++)
                            {
                                JSONObject oItem = JsonUtils.getChild(aNotifications, i);
                                if (oItem == null)
                                    continue;

                                string szID = JsonUtils.getString(oItem, "id");
                                // A message without an ID cannot be keyed, so it is skipped.
                                if (szID.Length == 0)
                                    continue;

                                string szRead = JsonUtils.getString(oItem, "read");
                                // Only "1" or "true" in any letter case counts as read. Anything
                                // else, including an empty or missing value, is stored as unread.
                                bool bRead = szRead.CompareTo("1") == 0 || szRead.ToLower().CompareTo("true") == 0;

                                // The command is reused for every row, so the previous row's
                                // parameters must go first.
                                oCMD.Parameters.Clear();
                                oCMD.Parameters.AddWithValue("@n1", szID);
                                oCMD.Parameters.AddWithValue("@n2", JsonUtils.getString(oItem, "featureID"));
                                oCMD.Parameters.AddWithValue("@n3", JsonUtils.getString(oItem, "subject"));
                                oCMD.Parameters.AddWithValue("@n4", JsonUtils.getString(oItem, "message"));
                                oCMD.Parameters.AddWithValue("@n5", JsonUtils.getString(oItem, "additionalData"));
                                oCMD.Parameters.AddWithValue("@n6", JsonUtils.getString(oItem, "additionalData2"));
                                oCMD.Parameters.AddWithValue("@n7", JsonUtils.getString(oItem, "createDate"));
                                oCMD.Parameters.AddWithValue("@n8", JsonUtils.getString(oItem, "modifyDate"));
                                oCMD.Parameters.AddWithValue("@n9", JsonUtils.getString(oItem, "type"));
                                oCMD.Parameters.AddWithValue("@n10", bRead ? 1 : 0);
                                oCMD.ExecuteNonQuery();
                            }
                        }
                        oTransaction.Commit();
                    }
                }
            }
            catch (Exception x)
            {
                App.e("NotificationDB.Update", x);
            }
        }

        /// <summary>
        /// Marks one stored message read or unread, as the server's Notification/Update did.
        /// </summary>
        public void Update(string szMessageID, bool bRead)
        {
            try
            {
                lock (g_oLock)
                {
                    using (SqliteCommand oCMD = m_oDB.CreateCommand())
                    {
                        // An unknown ID matches no row, and nothing is changed or reported.
                        oCMD.CommandText = "UPDATE \"Notification\" SET \"Read\" = @n1 WHERE \"ID\" = @n2";
                        oCMD.Parameters.AddWithValue("@n1", bRead ? 1 : 0);
                        oCMD.Parameters.AddWithValue("@n2", szMessageID);
                        oCMD.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception x)
            {
                App.e("NotificationDB.Update", x);
            }
        }

        public void Delete(string szMessageID)
        {
            try
            {
                lock (g_oLock)
                {
                    using (SqliteCommand oCMD = m_oDB.CreateCommand())
                    {
                        oCMD.CommandText = "DELETE FROM \"Notification\" WHERE \"ID\" = @n1";
                        oCMD.Parameters.AddWithValue("@n1", szMessageID);
                        oCMD.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception x)
            {
                App.e("NotificationDB.Delete", x);
            }
        }

        /// <summary>
        /// One page of the stored messages, newest first. Returns null when the read fails.
        /// </summary>
        public List<Notification> Select(int nStartIndex, int nCount)
        {
            try
            {
                List<Notification> aList = new List<Notification>();
                lock (g_oLock)
                {
                    using (SqliteCommand oCMD = m_oDB.CreateCommand())
                    {
                        // Dates are compared as text, so the order is chronological only if the
                        // server's date strings sort that way. CreateDate breaks ties. With
                        // nStartIndex 20 and nCount 10, rows 21 to 30 are returned. In SQLite a
                        // negative LIMIT means no limit.
                        oCMD.CommandText = "SELECT \"ID\", \"FeatureID\", \"Subject\", \"Message\", \"AdditionalData\", \"AdditionalData2\", \"CreateDate\", \"ModifyDate\", \"Type\", \"Read\" "
                            + "FROM \"Notification\" ORDER BY \"ModifyDate\" DESC, \"CreateDate\" DESC LIMIT @n1 OFFSET @n2";
                        oCMD.Parameters.AddWithValue("@n1", nCount);
                        oCMD.Parameters.AddWithValue("@n2", nStartIndex);
                        SqliteDataReader oR = oCMD.ExecuteReader();
                        while (oR.Read())
                        {
                            Notification oItem = new Notification();
                            oItem.m_szID = oR.GetString(0);
                            oItem.m_szFeatureID = oR.GetString(1);
                            oItem.m_szSubject = oR.GetString(2);
                            oItem.m_szMessage = oR.GetString(3);
                            oItem.m_szAdditionalData = oR.GetString(4);
                            oItem.m_szAdditionalData2 = oR.GetString(5);
                            oItem.m_szCreateDate = oR.GetString(6);
                            oItem.m_szModifyDate = oR.GetString(7);
                            oItem.m_szType = oR.GetString(8);
                            // Read holds 0 or 1, as written by both Update methods.
                            oItem.m_bRead = oR.GetInt32(9) != 0;
                            aList.Add(oItem);
                        }
                        oR.Close();
                    }
                }
                return aList;
            }
            catch (Exception x)
            {
                App.e("NotificationDB.Select", x);
            }

            // null means failure. No stored rows gives an empty list.
            return null;
        }

        /// <summary>
        /// The newest modify date stored, which GeoReader.SyncNotifications passes as LastTime so
        /// that only newer messages are fetched. Null when nothing is stored, so the whole list is
        /// fetched.
        /// </summary>
        public string SelectLastTime()
        {
            try
            {
                lock (g_oLock)
                {
                    using (SqliteCommand oCMD = m_oDB.CreateCommand())
                    {
                        // Rows with an empty date are left out, so when no row has a date the
                        // result is null and the full list is fetched.
                        oCMD.CommandText = "SELECT \"ModifyDate\" FROM \"Notification\" WHERE \"ModifyDate\" <> @n1 ORDER BY \"ModifyDate\" DESC LIMIT 1";
                        oCMD.Parameters.AddWithValue("@n1", "");
                        SqliteDataReader oR = oCMD.ExecuteReader();
                        string szLast = oR.Read() ? oR.GetString(0) : null;
                        oR.Close();
                        return szLast;
                    }
                }
            }
            catch (Exception x)
            {
                App.e("NotificationDB.SelectLastTime", x);
            }

            return null;
        }

        /// <summary>
        /// Number of stored messages not yet read; 0 when the read fails.
        /// </summary>
        public int CountUnread()
        {
            try
            {
                lock (g_oLock)
                {
                    using (SqliteCommand oCMD = m_oDB.CreateCommand())
                    {
                        oCMD.CommandText = "SELECT COUNT(*) FROM \"Notification\" WHERE \"Read\" = @n1";
                        // 0 is the value both Update methods store for unread.
                        oCMD.Parameters.AddWithValue("@n1", 0);
                        SqliteDataReader oR = oCMD.ExecuteReader();
                        int nCount = oR.Read() ? oR.GetInt32(0) : 0;
                        oR.Close();
                        return nCount;
                    }
                }
            }
            catch (Exception x)
            {
                App.e("NotificationDB.CountUnread", x);
            }

            return 0;
        }
    }
}
