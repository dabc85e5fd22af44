/*
 * Runs offline download requests on a dedicated pool of worker threads. start() must run before
 * addToRequestQueue, which hands each request to the pool. A worker then calls runRequest, which
 * picks an AppData read by the request's type: a page of table features, a map file, a master-form
 * HTML file, a tile image, or a page of feature search rows. It stores the result on the request
 * and reports back through the request's callback. For the two paged types it also sets
 * m_bMoreData, so the caller knows whether to ask for the next page, and stop() waits for the
 * pool's threads before disposing it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Threading;
using MathNet.Numerics.LinearAlgebra;
using Mono.Data.Sqlite;
using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.db
{
    public class GoOfflineReader
    {
        /// <summary>
        /// Worker pool for queued requests; null until start() and again after stop(), and
        /// addToRequestQueue needs it set.
        /// </summary>
        protected DedicatedThreadPool m_oPool;
        /// <summary>
        /// Message of the last exception caught while queueing; failures inside runRequest are only
        /// logged and do not change it.
        /// </summary>
        protected String m_szLastError = "";

        public GoOfflineReader()
        {
        }

        public void start()
        {
            try
            {
                // Calling start() twice replaces the pool, so the old pool's threads are shut down
                // and disposed before a new pool of five worker threads is created.
                if (m_oPool != null)
                {
                    stop();
                }
                m_oPool = new DedicatedThreadPool(new DedicatedThreadPoolSettings(5, null, null, ApartmentState.Unknown, null, 0));
            }
            catch (Exception e)
            {
                App.e("GoOfflineReader.start", e);
            }
        }

        public void stop()
        {
            try
            {
                if (m_oPool != null)
                {
                    // Waits up to the given span for the pool's threads, then disposes it;
                    // clearing the field lets a later start() build a fresh pool.
                    m_oPool.WaitForThreadsExit(new TimeSpan(2000));
                    m_oPool.Dispose();
                    m_oPool = null;
                }
            }
            catch (Exception e)
            {
                App.e("GoOfflineReader.stop", e);
            }
        }

        public String GetLastError()
        {
            // Never returns null, so callers can show or compare the message directly.
            return (m_szLastError != null ? m_szLastError : "");
        }

        public void addToRequestQueue(GoOfflineRequest oRequest)
        {
            try
            {
                // The work item only captures the request; runRequest executes later on a pool
                // thread, so the caller returns at once and learns the outcome through the
                // request's callback. If start() has not run, m_oPool is null, the call throws,
                // nothing is queued and the message lands in m_szLastError.
                m_oPool.QueueUserWorkItem(() => { runRequest(oRequest); });
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("GoOfflineReader.addToRequestQueue", e);
            }
        }

        /// <summary>
        /// Whatever the request type, the callback runs once. A request that throws is logged and
        /// handed back with no result rows, so its phase counts it as a failed read.
        /// </summary>
        public void runRequest(Object o)
        {
            GoOfflineRequest oRequest = (o as GoOfflineRequest);
            try
            {
                AppData oAppData = AppData.get();

                GeoSource oSource = oRequest.m_oSource;
                if (oRequest.m_nType == GoOfflineRequest.TYPE_TABLE_FEATURES)
                {
                    // Table features are read in pages of 50, and the second number passed to
                    // GetTableFeatures is a row offset: page 0 starts at row 0, page 3 at row 150.
                    int nPageSize = 50;
                    int nPage = nPageSize * oRequest.m_nPage;
                    oRequest.m_aResultRows = oAppData.GetTableFeatures(oRequest.m_oProject, oSource, oRequest.m_oMapTile, nPageSize, nPage, null, oRequest.m_nAge);
                    if (oRequest.m_aResultRows != null)
                    {
                        JSONArray oFeatures = JsonUtils.getArray(oRequest.m_aResultRows, "features");
                        // A full page of 50 or more features is taken to mean more rows may
                        // follow; a short page ends the paging. With exactly 50 rows left, one
                        // further request comes back with an empty page.
                        if (oFeatures != null && oFeatures.Length() >= 50)
                        {
                            oRequest.m_bMoreData = true;
                        }
                    }
                }
                else if (oRequest.m_nType == GoOfflineRequest.TYPE_MAPFILE)
                {
                    String oOutFile = Path.Combine(AppData.getPhotosDir(), "take_offline" + UidUtils.localUid() + ".jpg");
                    oRequest.m_aResultRows = oAppData.ReadMapFile(oRequest.m_oSource, oRequest.m_szUrl, null, oOutFile, true);
                }
				else if (oRequest.m_nType == GoOfflineRequest.TYPE_MASTERFORM_HTML_FILE)
				{
					String oOutFile = Path.Combine(AppData.getPhotosDir(), "take_offline" + UidUtils.localUid() + ".html");
					oRequest.m_aResultRows = oAppData.ReadMasterFormHtmlFile(oRequest.m_oSource, oRequest.m_szMasterFormID, oRequest.m_szNewID, oOutFile, true);
				}
				else if (oRequest.m_nType == GoOfflineRequest.TYPE_MAPTILE_IMAGE)
                {
                    // Tile requests report a file path in m_oResultFile instead of result rows, so
                    // callers of this type read that field.
                    String szImageFile = oAppData.ReadLayerTile(oRequest.m_oSource, oRequest.m_oMapTile.m_nX, oRequest.m_oMapTile.m_nY, oRequest.m_oMapTile.m_nZ);
                    oRequest.m_oResultFile = szImageFile;
                }
                else if (oRequest.m_nType == GoOfflineRequest.TYPE_FEATURE_META)
                {
                    // Search rows are paged by 500, but 501 are asked for; the extra row only
                    // signals that another page exists. Example: page 2 starts at row 1000 with
                    // limit 501, and getting 501 rows back sets m_bMoreData.
                    const int nRows = 500;
                    // The sort and filter spec is a JSON object passed to GetSearch as its query
                    // text: ascending on the source's search-report key, with one term on that
                    // same column using op all and an empty term.
                    JSONObject jSort = new JSONObject();
                    JSONArray jTerms = new JSONArray();
                    JSONObject jOneTerm = new JSONObject();
                    jSort.Put("sort", oSource.m_szSearchReportKey);
                    jSort.Put("sort_dir", "asc");
                    jSort.Put("terms", jTerms);
                    jOneTerm.Put("column", oSource.m_szSearchReportKey);
                    jOneTerm.Put("term", "");
                    jOneTerm.Put("op", "all");
                    jTerms.Put(jOneTerm);

                    String szSql = jSort.ToString();
                    int nStart = oRequest.m_nPage * nRows;
                    int nLimit = nRows + 1;
                    oRequest.m_aResultRows = oAppData.GetSearch(oRequest.m_szReportID, oSource.m_szMapID, szSql, null, oRequest.m_oMapTile, nStart, nLimit, null);
                    if (oRequest.m_aResultRows != null)
                    {
                        JSONArray oFeatures = JsonUtils.getArray(oRequest.m_aResultRows, "rows");
                        // Throws if the result has no "rows" array; the request then fails.
                        oRequest.m_bMoreData = oFeatures.Length() > nRows;
                    }
                }

                // A request type matching no branch reaches here untouched, so its callback sees
                // whatever result fields the request already had.
                oRequest.m_oCallback.onMapTileRequestComplete(oRequest);
            }
            catch (Exception e)
            {
                App.e("GoOfflineReader.runRequest", e);
                // Clearing the rows marks the request as failed for the callback, even if a reader
                // had already stored a partial result.
                oRequest.m_aResultRows = null;
                oRequest.m_oCallback.onMapTileRequestComplete(oRequest);
            }
        }

        public void removeFromRequestQueue(Dictionary<String, bool> oIdHash)
        {
            try
            {
                throw new Exception("not implemented");
            }
            catch (Exception e)
            {
                m_szLastError = e.Message;
                App.e("GoOfflineReader.removeFromRequestQueue", e);
            }
        }

    }
}
