/*
 * Writes cached geo data to disk while holding a per-path lock, so callers that name the same file
 * or directory run one at a time and different paths run in parallel. A static table maps each
 * path string to a reference-counted lock object. getFileLock creates the entry or raises its
 * count, and each writer's finally block calls releaseFileLock, which removes the entry once the
 * count reaches zero. The feature writers hand the actual work to GeoCacheDB, while WriteRecord,
 * WriteRequest and WriteTxLog serialize JSON straight to files. Every public write method catches
 * and logs its own exceptions rather than throwing.
 */
using System;
using System.IO;
using Android.Content;
using Android.Database;
using Mono.Data.Sqlite;
using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.db
{
    public class GeoWriterCache
    {
        /// <summary>
        /// Shared by all instances and keyed by the exact path string, so two spellings of the same
        /// path get separate locks. Every read or change happens while holding a lock on the table
        /// itself.
        /// </summary>
        protected static ListHash<FileLockObj> g_oLocks = new ListHash<FileLockObj>();
        protected class FileLockObj
        {
            /// <summary>
            /// Starts at 1 because the caller that creates the entry is its first holder.
            /// </summary>
            public int m_nCount = 1;
        }

        public GeoWriterCache()
        {
        }

        /// <summary>
        /// Returns the lock object for a path and counts this caller as a holder. For example, two
        /// threads asking for "a": the first creates the entry with count 1, the second finds it
        /// and raises the count to 2, and both then lock the same object, so the second waits for
        /// the first.
        /// </summary>
        protected static FileLockObj getFileLock(string szFile)
        {
            FileLockObj oLock = null;
            lock (g_oLocks)
            {
                if (g_oLocks.containsKey(szFile))
                {
                    oLock = g_oLocks.get(szFile);
                    oLock.m_nCount++;
                }
                else
                {
                    oLock = new FileLockObj();
                    g_oLocks.put(szFile, oLock);
                }
            }
            return (oLock);
        }
        /// <summary>
        /// Must be called once for each getFileLock call so the count stays balanced. When the last
        /// holder releases, the entry is dropped so the table does not grow, and a path with no
        /// entry is ignored.
        /// </summary>
        protected static void releaseFileLock(string szFile)
        {
            lock (g_oLocks)
            {
                if (g_oLocks.containsKey(szFile) == true)
                {
                    FileLockObj oLock = g_oLocks.get(szFile);
                    oLock.m_nCount--;
                    if (oLock.m_nCount == 0)
                    {
                        g_oLocks.remove(g_oLocks.indexOf(szFile));
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the file (append is false) with the JSON text. It takes no lock itself;
        /// WriteFeaturePropertyUpdate and WriteTxLog call it while already holding the path's lock.
        /// On failure it logs the path, the data and the exception.
        /// </summary>
        public void WriteRecord(string szFile, JSONObject oResponse)
        {
            try
            {
                using (StreamWriter oOut = new StreamWriter(szFile, false))
                {
                    oOut.Write(oResponse.ToString());
                }
            }
            catch (Exception e)
            {
                App.e("GeoWriterCache.WriteRecord", "File: " + szFile);
                App.e("GeoWriterCache.WriteRecord", "Data: " + oResponse.ToString());
                App.e("GeoWriterCache.WriteRecord", e);
            }
        }

        public void WriteFeatures(GeoCacheDB oDB, string szLayerID, string oDir, JSONObject oResponse, long nAge)
        {
            try
            {
                // The lock is taken on the directory, not on a single file. The finally block
                // releases it even when the database call throws, which keeps the holder count in
                // step.
                lock (getFileLock(oDir))
                { oDB.WriteFeatures(szLayerID, oDir, oResponse, nAge); }
            }
            catch (Exception ex)
            {
                App.e("GmeWriterCache.WriteFeatures", ex);
            }
            finally { releaseFileLock(oDir); }
        }

        /// <summary>
        /// Makes the same GeoCacheDB.WriteFeatures call as WriteFeatures, under the same directory
        /// lock.
        /// </summary>
        public void WriteNewFeature(GeoCacheDB oDB, string szLayerID, string oDir, JSONObject oResponse, long nAge)
        {
            try
            {
                lock (getFileLock(oDir))
                { oDB.WriteFeatures(szLayerID, oDir, oResponse, nAge); }
            }
            catch (Exception ex)
            {
                App.e("GmeWriterCache.WriteNewFeature", ex);
            }
            finally { releaseFileLock(oDir); }
        }

        public void WriteUpdateFeature(GeoCacheDB oDB, string szLayerID, string oDir, JSONObject oResponse, long nAge)
        {
            try
            {
                lock (getFileLock(oDir))
                { oDB.WriteFeatures(szLayerID, oDir, oResponse, nAge); }
            }
            catch (Exception ex)
            {
                App.e("GmeWriterCache.WriteUpdateFeature", ex);
            }
            finally { releaseFileLock(oDir); }
        }

        /// <summary>
        /// Removes one feature by its ID while holding the directory lock.
        /// </summary>
        public void WriteDeleteFeature(GeoCacheDB oDB, string szLayerID, string szFeatureID, string oDir)
        {
            try
            {
                lock (getFileLock(oDir))
                { oDB.DeleteFeature(szLayerID, szFeatureID, oDir); }
            }
            catch (Exception ex)
            {
                App.e("GmeWriterCache.WriteDeleteFeature", ex);
            }
            finally { releaseFileLock(oDir); }
        }

        /// <summary>
        /// Removes the features selected by the bounding box and age, under the directory lock.
        /// </summary>
        public void WriteDeleteFeatures(GeoCacheDB oDB, string szLayerID, string oDir, GeoBBox oBBox, long nAge)
        {
            try
            {
                lock (getFileLock(oDir))
                { oDB.DeleteFeatures(szLayerID, oDir, oBBox, nAge); }
            }
            catch (Exception ex)
            {
                App.e("GmeWriterCache.WriteFeatures", ex);
            }
            finally { releaseFileLock(oDir); }
        }

        /// <summary>
        /// Read-modify-write of one property in a feature record file. The whole sequence runs
        /// under the record's own lock, so two updates to the same record cannot overwrite each
        /// other. A missing record or a missing "properties" object throws, is logged, and leaves
        /// the file as it was.
        /// </summary>
        public void WriteFeaturePropertyUpdate(string oRecord, string szProperty, string szValue, bool bMustExist)
        {
            try
            {
                lock (getFileLock(oRecord))
                {
                    JSONObject oRes = null;
                    GeoReaderCache oReader = new GeoReaderCache();
                    oRes = oReader.ReadRecord(oRecord, null);
                    if (oRes == null) throw new Exception("Bad feature record.");
                    JSONObject oProp = JsonUtils.getChild(oRes, "properties");
                    if (oProp == null) throw new Exception("Bad feature record properties.");
                    // With bMustExist set, a property that is absent (OptString returns null) is
                    // not added. The early return still passes through finally, so the lock is
                    // released.
                    if (bMustExist == true && oProp.OptString(szProperty, null) == null)
                        return;
                    oProp.Put(szProperty, szValue);
                    WriteRecord(oRecord, oRes);
                }
            }
            catch (Exception ex)
            {
                App.e("GmeWriterCache.WriteDeleteFeature", ex);
            }
            finally { releaseFileLock(oRecord); }
        }

        /// <summary>
        /// Writes a request descriptor with the fields object, action, args and datatype. A
        /// JSONObject payload is written to oDataFile as "json". A string payload is treated as a
        /// source path and copied there as "file". Any other payload, or none, is recorded as
        /// "none" and no data file is written. This method takes no file lock.
        /// </summary>
        public void WriteRequest(string oFile, string oDataFile, AppDataRequest oDataRequest)
        {
            try
            {
                JSONObject oReq = new JSONObject();
                JSONObject oArgs = new JSONObject();
                oReq.Put("object", oDataRequest.m_nObject);
                oReq.Put("action", oDataRequest.m_nAction);
                oReq.Put("args", oArgs);

                // Args are copied in ListHash index order, pairing each key with the value at the
                // same index.
                for (int i = 0; i < oDataRequest.m_oArgs.size(); i++)
                {
                    oArgs.Put(oDataRequest.m_oArgs.getKey(i), oDataRequest.m_oArgs.get(i));
                }

                String szDataType = "none";
                if (oDataRequest.m_oData != null)
                {
                    if (oDataRequest.m_oData is JSONObject)
                        szDataType = "json";
                    else if (oDataRequest.m_oData is String)
                        szDataType = "file";
                }
                oReq.Put("datatype", szDataType);

                WriteRecord(oFile, oReq);

                // Runs after the descriptor is written, so a failed data write can leave a
                // descriptor whose datatype has no matching data file.
                if (szDataType.CompareTo("json") == 0)
                {
                    WriteRecord(oDataFile, (JSONObject)oDataRequest.m_oData);
                }
                else if (szDataType.CompareTo("file") == 0)
                {
                    FileUtils.CopyFile((String)oDataRequest.m_oData, oDataFile);
                }
            }
            catch (Exception ex)
            {
                App.e("GmeWriterCache.WriteRequest", ex);
            }
        }

        /// <summary>
        /// Replaces the log file with a single object whose "log" array holds every entry in index
        /// order, written under the file's lock.
        /// </summary>
        public void WriteTxLog(string oFile, TransactionLog oTxLog)
        {
            try
            {
                lock (getFileLock(oFile))
                {
                    JSONObject oLogObj = new JSONObject();
                    JSONArray oEntries = new JSONArray();
                    oLogObj.Put("log", oEntries);

                    for (int i = 0; i < oTxLog.size(); i++)
                    {
                        oEntries.Put(oTxLog.get(i));
                    }

                    WriteRecord(oFile, oLogObj);
                }
            }
            catch (Exception ex)
            {
                App.e("GmeWriterCache.WriteTxLog", ex);
            }
            finally { releaseFileLock(oFile); }
        }
    }
}
