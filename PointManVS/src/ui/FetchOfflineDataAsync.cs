/*
 * Downloads project data for offline use on a background task: features with their image tiles and
 * meta data, photos, forms, form data, imagery tiles, patrol layers and search reports, each part
 * behind its own flag. RunInBackground runs the enabled phases in a fixed order and stops at the
 * first failure or cancel. Most phases queue one request per tile or URL on a shared
 * GoOfflineReader and block on a one-slot semaphore. onMapTileRequestComplete routes each finished
 * request by the current phase type to a handler that may queue a next page, then counts it,
 * waking the thread at the phase total.
 */
using System;
using System.Collections.Generic;

using PointManVS.db;
using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;
using System.Threading;

namespace PointManVS.ui
{
    /// <summary>
    /// Passes itself as the listener on every request it queues, so all completions come back to
    /// this instance through onMapTileRequestComplete.
    /// </summary>
    public class FetchOfflineDataAsync : AsyncTask, GoOfflineRequestListener
    {
        //====================================================
        #region Class Members
        public bool m_bDisplayUI = true;
        public bool m_bOfflineFeatures = false;
        public bool m_bOfflinePhotos = false;
        public bool m_bOfflineTiles = false;
        public bool m_bOfflineForms = false;
        public bool m_bOfflineFormData = false;
        public bool m_bOfflineReports = false;
        /// <summary>
        /// The constructor does not set this, so patrol layers are fetched only if a caller sets
        /// the field to true before start.
        /// </summary>
        public bool m_bOfflinePatrols = false;
        /// <summary>
        /// Start zoom for the tile-list phases. It is public and not a constructor argument, so it
        /// stays 1 unless the caller sets it before start.
        /// </summary>
        public int m_nCurrentZoom = 1;
        public bool m_bMapData = false;
        public int m_nZoomLevels = 1;		// number of zoom levels forward from start
        public int m_nFeatureZoomLevels = 1;// number of zoom levels forward from start for features

        /// <summary>
        /// Map centre and half spans, set by the caller before start. When m_bMapData is true,
        /// RunInBackground builds the corner points from them; a null centre then throws there, and
        /// the task is logged and ends with false.
        /// </summary>
        public GeoPointEx m_oCenter;
        public double m_dHalfLonSpan;
        public double m_dHalfLatSpan;

        protected int m_nLegacyFiles = 0;

        /// <summary>
        /// Runs every GoOfflineRequest of this task and reports each one back through
        /// onMapTileRequestComplete. It is started in OnPreExecute and stopped in OnPostExecute.
        /// </summary>
        protected GoOfflineReader m_oGoOfflineReader;
        /// <summary>
        /// Per-page photo URL lists that getFeatureComplete builds while features load and
        /// getPhotos reads later, so photos depend on the feature phase running first in the same
        /// task.
        /// </summary>
        protected List<FetchOfflineFiles> m_oFileList;
        /// <summary>
        /// Feature pages that held report IDs. getFeatureMeta queues one meta request per ID in
        /// each entry, reusing that entry's source, tile and age.
        /// </summary>
        protected List<FetchOfflineFeatureMeta> m_oFeatureMetaList;
        /// <summary>
        /// Report IDs gathered from all feature pages, keyed by ID. RunInBackground copies its keys
        /// into the list it passes to getReportList.
        /// </summary>
        protected ListHash<string> m_oFeatureMetaReportIDHashList;
        protected List<string> m_aReportIDs;

        /// <summary>
        /// Starts at zero with a maximum of one. A phase's Wait blocks until onNext calls Wake
        /// after the last expected completion; a second Release while the slot is full throws
        /// SemaphoreFullException, which Wake ignores.
        /// </summary>
        private SemaphoreSlim m_oWait = new SemaphoreSlim(0, 1);

        protected ProjectData m_oProject;
        protected FetchOfflineDataCallback m_oCallback;
        protected ProgressDlg m_oProgDlg;

        /// <summary>
        /// Counters shared between the background thread and the reader callbacks. m_nFetchAt
        /// counts finished requests, m_nFetchCount counts expected ones, including follow-up pages
        /// added later, and m_nFetchType picks the completion handler. Every queuing phase resets
        /// all three before it queues anything.
        /// </summary>
        protected int m_nFetchAt;
        protected int m_nFetchCount;
        protected int m_nFetchType;

        /// <summary>
        /// Phase types held in m_nFetchType. onMapTileRequestComplete routes on them and OnProgress
        /// picks its text from them; TYPE_SEARCH_REPORT_DATA only drives progress, because report
        /// data is read synchronously.
        /// </summary>
        public const int TYPE_PHOTO = 1;
        public const int TYPE_TILE = 2;
        public const int TYPE_FORM = 3;
        public const int TYPE_FORM_DATA = 4;
        public const int TYPE_LAYER_DATA = 5;
        public const int TYPE_LAYER_IMAGE_DATA = 6;
        public const int TYPE_SEARCH_REPORT_DATA = 7;
        public const int TYPE_FEATURE_META = 8;
        public const int TYPE_PATROL_FEATURES = 9;

        /// <summary>
        /// Running value shown for patrol progress. getPatrolTiles resets it and each patrol
        /// completion adds 50.
        /// </summary>
        protected int m_nBasicProgress;
        /// <summary>
        /// Millisecond time stamp passed to every request. It is taken in the constructor and again
        /// in OnPreExecute, and follow-up pages reuse their parent request's value.
        /// </summary>
        protected long m_nAge;

        protected static int SLEEP_TIME			= 12 * (/* Minutes */ 60 * /* Seconds */ 60 * /* MilliSeconds */ 1000);
        #endregion
        //====================================================
        #region Controller

        public FetchOfflineDataAsync(bool bDisplayUI, ProjectData oProject, bool bMapData,
            bool bOfflineFeatures, bool bOfflinePhotos, bool bOfflineForms, bool bOfflineFormData, bool bOfflineTiles,
            int nZoomLevels, int nFeatureZoomLevels,
            bool bOfflineReports, List<string> aReportIDs, FetchOfflineDataCallback oCallback)
        {
            // Stores the chosen phases and arguments. m_bOfflinePatrols, the zoom, the centre and
            // the spans are not parameters and keep their field defaults unless the caller sets
            // them.
            m_bDisplayUI = bDisplayUI;

            m_bOfflineFeatures = bOfflineFeatures;
            m_bOfflinePhotos = bOfflinePhotos;
            m_bOfflineTiles = bOfflineTiles;
            m_bOfflineForms = bOfflineForms;
            m_bOfflineFormData = bOfflineFormData;

            m_nZoomLevels = nZoomLevels;
            m_nFeatureZoomLevels = nFeatureZoomLevels;

            m_oProject = oProject;
            m_bMapData = bMapData;
            m_bOfflineReports = bOfflineReports;
            m_aReportIDs = aReportIDs;

            m_oCallback = oCallback;

            // Created empty here. The feature phase clears them again before filling them, so the
            // meta and photo phases see only what that pass added.
            m_oFileList = new List<FetchOfflineFiles>();
            m_oFeatureMetaList = new List<FetchOfflineFeatureMeta>();
            m_oFeatureMetaReportIDHashList = new ListHash<string>();

            m_oGoOfflineReader = new GoOfflineReader();
            m_nAge = StrUtils.getTimeMillisLong();

            if (bDisplayUI)
            {
                // The dialog exists only when UI is on. Every OnProgress call is guarded by
                // m_bDisplayUI, and OnPostExecute checks for null before hiding it.
                m_oProgDlg = new ProgressDlg();
            }
        }
        #endregion
        //====================================================
        #region Semaphore Wait and Wake
        protected void Wake()
        {
            try
            {
                // Releases the waiting phase. Any exception, such as SemaphoreFullException from a
                // second release, is ignored.
                m_oWait.Release();
            }
            catch (Exception)
            {
            }
        }

        protected void Wait()
        {
            try
            {
                // Blocks with no timeout until Wake releases the slot. The phase methods call this
                // only when they expect at least one completion.
                m_oWait.Wait();
            }
            catch (Exception)
            {
            }
        }
        #endregion
        //====================================================
        #region MapTileRequestComplete
        public void onMapTileRequestComplete(GoOfflineRequest oRequest)
        {
            try
            {
                // Routes by the phase currently running, not by the request's own type. This holds
                // because each phase waits for all its completions before the next one sets a new
                // type. Types with no case, such as TYPE_SEARCH_REPORT_DATA, fall through and do
                // nothing.
                switch (m_nFetchType)
                {
                    case TYPE_LAYER_DATA:
                        getFeatureComplete(oRequest);
                        break;
                    case TYPE_LAYER_IMAGE_DATA:
                        getFeatureImageTileComplete(oRequest);
                        break;
                    case TYPE_FEATURE_META:
                        getFeatureMetaComplete(oRequest);
                        break;
                    case TYPE_PHOTO:
                        getPhotoComplete(oRequest);
                        break;
                    case TYPE_FORM:
                        getFormComplete(oRequest);
                        break;
                    case TYPE_FORM_DATA:
                        getFormDataComplete(oRequest);
                        break;
                    case TYPE_TILE:
                        getImageTileComplete(oRequest);
                        break;
                    case TYPE_PATROL_FEATURES:
                        getFeaturePatrolsComplete(oRequest);
                        break;
                }
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.onMapTileRequestComplete", e);
            }
        }
        #endregion
        //====================================================
        #region Begin
        public void start()
        {
            // Hands off to the AsyncTask base through Execute; the overrides below supply the
            // start, background and finish steps.
            Execute();
        }

        protected override void OnPreExecute()
        {
            try
            {
                // Refreshes the request age to the moment the task starts, replacing the
                // constructor's value.
                m_nAge = StrUtils.getTimeMillisLong();

                if (m_bDisplayUI)
                {
                    m_oProgDlg.Show("Saving Offline Data");
                }
                App.e("FetchOfflineDataAsync.onPreExecute", "Go Offline Start");
                // Started here, before any phase queues requests, and stopped again in
                // OnPostExecute.
                m_oGoOfflineReader.start();
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.onPreExecute", e);
            }
        }
        #endregion
        //====================================================
        #region Feature/Object/Marker/Shape/VBC Downloads

        #region getFeaturesTileList
        protected bool getFeaturesTileList(List<GeoSource> aSourceList, List<LayerMapTile> aTileList, GeoPointEx p1, GeoPointEx p2)
        {
            try
            {
                GeoSource oSource = null;
                LayerMapTile oTileStart = null;
                LayerMapTile oTileStop = null;
                LayerMapTile oTile1 = null;
                LayerMapTile oTile2 = null;
                LayerMapTile oTile = null;

                // Collects tiles for every displayed table or table-imagery source that is not a
                // view. aTileList and aSourceList grow in step, so index ii of one matches index
                // ii of the other.
                for (int ii = 0; ii < m_oProject.m_oGeoSources.Count; ii++)
                {
                    oSource = m_oProject.m_oGeoSources[ii];
                    if (oSource.m_bDisplayLayer)
                    {
                        if ((oSource.m_nType == GeoSource.TYPE_TABLE_IMAGERY) ||
                            (oSource.m_nType == GeoSource.TYPE_TABLE))
                        {
                            if (!oSource.m_bIsView)
                            {
                                // Feature data uses only the single zoom m_nCurrentZoom;
                                // m_nFeatureZoomLevels applies to the image tiles in
                                // getFeatureImageTileList.
                                int nZoom = m_nCurrentZoom;
                                oTileStart = LayerMapTile.getTile(p1, nZoom);
                                oTileStop = LayerMapTile.getTile(p2, nZoom);
                                oTile1 = LayerMapTile.getTile(oSource.m_oBBox1, nZoom);
                                oTile2 = LayerMapTile.getTile(oSource.m_oBBox2, nZoom);

                                // The +2 reaches one tile past the stop tile on each axis.
                                // Example: start X 10 and stop X 12 give width 4, so X runs 10 to
                                // 13. If the stop tile is two or more before the start, the width
                                // is zero or negative and nothing is added.
                                int nWidth = (oTileStop.m_nX - oTileStart.m_nX) + 2;
                                int nHeight = (oTileStop.m_nY - oTileStart.m_nY) + 2;
                                int nTileX;
                                int nTileY;
                                int nStartX = 0;
                                int nStartY = 0;

                                for (int x = 0; x < nWidth; x++)
                                {
                                    for (int y = 0; y < nHeight; y++)
                                    {
                                        if (IsCancelled)
                                        {
                                            return false;
                                        }

                                        nTileX = oTileStart.m_nX + nStartX + x;
                                        nTileY = oTileStart.m_nY + nStartY + y;
                                        // Keeps only tiles inside the source's box, taken as the
                                        // tiles of m_oBBox1 and m_oBBox2. This needs m_oBBox1 to
                                        // give the smaller X and Y on each axis; otherwise no tile
                                        // passes.
                                        if ((oTile1.m_nX <= nTileX) && (oTile2.m_nX >= nTileX) && (oTile1.m_nY <= nTileY) && (oTile2.m_nY >= nTileY))
                                        {
                                            oTile = LayerMapTile.getTile(nTileX, nTileY, nZoom);
                                            aTileList.Add(oTile);
                                            aSourceList.Add(oSource);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getFeaturesTileList", e);
            }
            return false;
        }
        #endregion
        //====================================================
        #region getFeatures
        protected bool getFeatures(List<GeoSource> aSourceList, List<LayerMapTile> aTileList)
        {
            try
            {
                GeoSource oSource = null;
                LayerMapTile oTile = null;
                GoOfflineRequest oRequest;

                // The total is set to the tile count before queueing, so a quick completion cannot
                // reach the total and wake the thread early. Cancelling during the loop returns
                // without waiting.
                m_nFetchAt = 0;
                m_nFetchCount = aTileList.Count;
                m_nFetchType = TYPE_LAYER_DATA;

                for (int ii = 0; ii < aTileList.Count; ii++)
                {
                    if (IsCancelled)
                    {
                        return false;
                    }

                    oTile = aTileList[ii];
                    oSource = aSourceList[ii];
                    oRequest =
                        new GoOfflineRequest(GoOfflineRequest.TYPE_TABLE_FEATURES,
                            m_oProject, oSource, oTile, m_nAge, this);
                    // Every request in this class is queued with priority 1, and follow-up pages
                    // copy it.
                    oRequest.m_nPriority = 1;
                    m_oGoOfflineReader.addToRequestQueue(oRequest);
                }

                // With no tiles, no completion would ever call Wake, so waiting would block
                // forever.
                if (m_nFetchCount > 0)
                {
                    Wait();
                }

                return true;

            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getFeaturesTileList", e);
            }
            return false;
        }

        protected void getFeatureComplete(GoOfflineRequest oRequest)
        {
            try
            {
                // Null rows mean a failed read. The handler logs it and queues no next page, but
                // still counts it through onNext so the phase can finish.
                if (oRequest.m_aResultRows != null)
                {
                    // Parse MetaData
                    JSONArray aNodes = JsonUtils.getArray(oRequest.m_aResultRows, "features");
                    if (aNodes != null)
                    {
                        AppDataReader oReader = AppData.get().getAppDataReader();
                        FetchOfflineFeatureMeta oFFMeta = new FetchOfflineFeatureMeta(oRequest);
                        // Collects this page's SearchReportID values into the page's hash. Only
                        // pages that yield IDs are kept for the meta phase.
                        oReader.FilterNodes(aNodes, "SearchReportID", oFFMeta.m_oReportIDHash);
                        if (oFFMeta.m_oReportIDHash.size() > 0)
                        {
                            m_oFeatureMetaList.Add(oFFMeta);

                            for (int ii = 0; ii < oFFMeta.m_oReportIDHash.size(); ii++)
                            {
                                // Merges the page's IDs into the task-wide list that
                                // RunInBackground later reads for its report list step.
                                m_oFeatureMetaReportIDHashList.put(oFFMeta.m_oReportIDHash.getKey(ii), "1");
                            }
                        }

                        // Parse Photos
                        if (m_bOfflinePhotos)
                        {
                            // One file list per feature page, tagged with the page's source. The
                            // source's map ID is used to build each URL from a File ID value.
                            FetchOfflineFiles oFiles = new FetchOfflineFiles(oRequest.m_oSource);
                            m_oFileList.Add(oFiles);

                            List<string> aFieldValues = new List<string>();
                            oReader.FilterNodes(aNodes, "File ID", aFieldValues);

                            foreach (string szFieldValue in aFieldValues)
                            {
                                oFiles.m_aFileUrls.Add(AppDataLogin.GetMapFileUrlFromID(szFieldValue, oRequest.m_oSource.m_szMapID));
                            }
                        }
                    }

                    // A page that reports more data queues the next page of the same source and
                    // tile, with the page number plus one and the same priority and age.
                    if (oRequest.m_bMoreData)
                    {
                        GoOfflineRequest oRequest2 = new GoOfflineRequest(GoOfflineRequest.TYPE_TABLE_FEATURES,
                            oRequest.m_oProject, oRequest.m_oSource, oRequest.m_oMapTile, oRequest.m_nAge, this);

                        oRequest2.m_nPriority = oRequest.m_nPriority;
                        oRequest2.m_nPage = oRequest.m_nPage + 1;
                        // The count rises before this page's onNext, so the total stays ahead.
                        // Example: with count 1, page 0 has more data, so count becomes 2; onNext
                        // makes at 1 and does not wake. Page 1 ends without more, at reaches 2,
                        // and the thread wakes.
                        Interlocked.Increment(ref m_nFetchCount);
                        m_oGoOfflineReader.addToRequestQueue(oRequest2);
                    }
                }
                else
                {
                    App.e("FetchOfflineDataAsync.getFeatureComplete", "Read Fail: " + oRequest.m_oSource.m_szLayerID);
                }

                if (m_bDisplayUI)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        // The lambda reads the fields when the main thread runs it, so the
                        // remaining count shown may already include later completions.
                        OnProgress(TYPE_LAYER_DATA, m_nFetchCount - m_nFetchAt, "");
                    });
                }

                // Reached on both the success and the failure path, since the phase wakes only
                // when every expected completion has been counted.
                onNext();
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getFeatureComplete", e);
            }
        }

        protected void onNext()
        {
            try
            {
                // Interlocked keeps the count exact when completions arrive together. The thread
                // wakes as soon as finished requests reach the expected total; any later increment
                // also calls Wake, and the extra Release is ignored there.
                if (Interlocked.Increment(ref m_nFetchAt) >= m_nFetchCount)
                {
                    // Releases the background thread blocked in the current phase's Wait.
                    Wake();
                }
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.onNext", e);
            }
        }

        /// <summary>
        /// Queues one meta request for each report ID of each stored feature page, reusing that
        /// page's source, tile and age. A cancel partway through leaves the phase before it waits.
        /// </summary>
        protected bool getFeatureMeta()
        {
            try
            {
                GoOfflineRequest oRequest;

                m_nFetchAt = 0;
                m_nFetchCount = 0;
                m_nFetchType = TYPE_FEATURE_META;
                // Every request is counted before any is queued, as in getFeatures, so an early
                // completion cannot reach the total and wake the thread too soon.
                foreach (FetchOfflineFeatureMeta oMeta in m_oFeatureMetaList)
                {
                    m_nFetchCount += oMeta.m_oReportIDHash.size();
                }

                for (int jj = 0; jj < m_oFeatureMetaList.Count; jj++)
                {
                    FetchOfflineFeatureMeta oMeta = m_oFeatureMetaList[jj];
                    for (int ii = 0; ii < oMeta.m_oReportIDHash.size(); ii++)
                    {
                        if (IsCancelled)
                        {
                            return false;
                        }

                        // Each report ID becomes its own request against the page's source and
                        // tile.
                        string m_szReportID = oMeta.m_oReportIDHash.getKey(ii);
                        oRequest =
                            new GoOfflineRequest(m_oProject, oMeta.m_oRequest.m_oSource, m_szReportID, oMeta.m_oRequest.m_oMapTile, oMeta.m_oRequest.m_nAge, this);
                        oRequest.m_nPriority = 1;
                        m_oGoOfflineReader.addToRequestQueue(oRequest);
                    }
                }

                if (m_nFetchCount > 0)
                {
                    Wait();
                }

                return true;

            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getFeatureMeta", e);
            }
            return false;
        }

        protected void getFeatureMetaComplete(GoOfflineRequest oRequest)
        {
            try
            {
                // A failed meta read is only logged. Unlike getFeatureComplete, m_bMoreData is
                // still checked here, so a follow-up page can be queued after a failed read.
                if (oRequest.m_aResultRows == null)
                {
                    App.e("FetchOfflineDataAsync.getFeatureMeta", "Read Fail: " + oRequest.m_szReportID);
                }

                if (oRequest.m_bMoreData)
                {
                    GoOfflineRequest oRequest2 = new GoOfflineRequest(oRequest.m_oProject, oRequest.m_oSource, 
                        oRequest.m_szReportID, oRequest.m_oMapTile, oRequest.m_nAge, this);

                    oRequest2.m_nPriority = oRequest.m_nPriority;
                    oRequest2.m_nPage = oRequest.m_nPage + 1;
                    // As in getFeatureComplete, the count grows before onNext, so the phase also
                    // waits for the extra page.
                    Interlocked.Increment(ref m_nFetchCount);
                    m_oGoOfflineReader.addToRequestQueue(oRequest2);
                }

                if (m_bDisplayUI)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        OnProgress(TYPE_FEATURE_META, m_nFetchCount - m_nFetchAt, "");
                    });
                }

                onNext();
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getFeatureMetaComplete", e);
            }
        }
        #endregion
        #endregion
        //====================================================
        #region Photo Downloads
        #region getPhotos
        protected bool getPhotos()
        {
            try
            {
                FetchOfflineFiles oFullFiles;
                string szUrl;
                GoOfflineRequest oRequest;

                m_nFetchAt = 0;
                m_nFetchCount = 0;
                m_nFetchType = TYPE_PHOTO;
                // Counted before any is queued, as in getFeatureMeta.
                foreach (FetchOfflineFiles oFiles in m_oFileList)
                {
                    m_nFetchCount += oFiles.m_aFileUrls.Count;
                }

                for (int jj = 0; jj < m_oFileList.Count; jj++)
                {
                    oFullFiles = m_oFileList[jj];
                    for (int ii = 0; ii < oFullFiles.m_aFileUrls.Count; ii++)
                    {
                        if (IsCancelled)
                        {
                            return false;
                        }

                        szUrl = oFullFiles.m_aFileUrls[ii];
                        // One request per URL, made with the source stored beside that URL list.
                        oRequest =
                            new GoOfflineRequest(m_oProject, oFullFiles.m_oSource,
                                szUrl, m_nAge, this);
                        oRequest.m_nPriority = 1;
                        m_oGoOfflineReader.addToRequestQueue(oRequest);
                    }
                }

                if (m_nFetchCount > 0)
                {
                    Wait();
                }

                return true;

            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getPhotos", e);
            }
            return false;
        }

        protected void getPhotoComplete(GoOfflineRequest oRequest)
        {
            try
            {
                // Failures are only logged; every completion still counts toward the phase total.
                if (oRequest.m_aResultRows == null)
                {
                    App.e("FetchOfflineDataAsync.getPhotosComplete", "Read Fail: " + oRequest.m_szUrl);
                }

                if (m_bDisplayUI)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        OnProgress(TYPE_PHOTO, m_nFetchCount - m_nFetchAt, "");
                    });
                }

                onNext();
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getPhotosComplete", e);
            }
        }
        #endregion
        #endregion
        //====================================================
        #region Form Downloads
        #region getForms
        protected bool getForms()
        {
            try
            {
                AppDataReader oReader = AppData.get().getAppDataReader();
                GeoSource oSource = m_oProject.getFormDataSource();
                List<MasterForm> aList = new List<MasterForm>();
                
                // A failed list download is logged but does not stop the phase. The phase goes on
                // with whatever forms the list holds; with none, it queues nothing and skips the
                // wait.
                if (!oReader.ParseForms(oSource, m_oProject, aList, null))
                {
                    App.e("FetchOfflineDataAsync.getForms", "Failed to download forms list!");
                }

                m_nFetchAt = 0;
                // Two requests are made per form, one for the form file URL and one by master form
                // ID. So 3 forms mean 6 completions before the phase wakes.
                m_nFetchCount = aList.Count * 2;
                m_nFetchType = TYPE_FORM;

                MasterForm oMasterForm;
                for (int ii = 0; ii < aList.Count; ii++)
                {
                    if (IsCancelled)
                    {
                        return false;
                    }
                    oMasterForm = aList[ii];

                    // First request of the pair: the form's file URL, using the form data source.
                    GoOfflineRequest oRequest = new GoOfflineRequest(m_oProject, oSource,
                            oMasterForm.m_szFileUrl, m_nAge, this);
                    oRequest.m_nPriority = 1;
                    m_oGoOfflineReader.addToRequestQueue(oRequest);

                    // A fresh unique ID goes with each form's ID-based request.
                    string szUniqueId = UidUtils.globalUid();
                    oRequest = new GoOfflineRequest(m_oProject, oSource,
                            oMasterForm.m_szMasterFormID, szUniqueId, m_nAge, this);
                    oRequest.m_nPriority = 1;
                    m_oGoOfflineReader.addToRequestQueue(oRequest);
                }

                if (m_nFetchCount > 0)
                {
                    Wait();
                }

                return true;

            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getForms", e);
            }
            return false;
        }

        protected void getFormComplete(GoOfflineRequest oRequest)
        {
            try
            {
                // Handles both kinds of form request, since both arrive under TYPE_FORM; neither
                // is paged.
                if (oRequest.m_aResultRows == null)
                {
                    App.e("FetchOfflineDataAsync.getFormComplete", "Read Fail: " + oRequest.m_oSource.m_szLayerID);
                }

                if (m_bDisplayUI)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        OnProgress(TYPE_FORM, m_nFetchCount - m_nFetchAt, "");
                    });
                }

                onNext();
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getFormComplete", e);
            }
        }
        #endregion

        #region Form Data
        #region getFormDataList
        protected bool getFormDataList(List<GeoSource> aSourceList, List<LayerMapTile> aTileList, GeoPointEx p1, GeoPointEx p2)
        {
            try
            {
                GeoSource oSource = null;
                LayerMapTile oTileStart = null;
                LayerMapTile oTileStop = null;
                LayerMapTile oTile1 = null;
                LayerMapTile oTile2 = null;
                LayerMapTile oTile = null;

                {
                    // Same tile walk as getFeaturesTileList, but for the single form data source
                    // at m_nCurrentZoom, with no display flag or view check.
                    oSource = m_oProject.getFormDataSource();
                        int nZoom = m_nCurrentZoom;

                        oTileStart = LayerMapTile.getTile(p1, nZoom);
                        oTileStop = LayerMapTile.getTile(p2, nZoom);
                        oTile1 = LayerMapTile.getTile(oSource.m_oBBox1, nZoom);
                        oTile2 = LayerMapTile.getTile(oSource.m_oBBox2, nZoom);

                        // Same +2 span and box clip as getFeaturesTileList. Example: start X 4 and
                        // stop X 5 give width 3, so X runs 4 to 6.
                        int nWidth = (oTileStop.m_nX - oTileStart.m_nX) + 2;
                        int nHeight = (oTileStop.m_nY - oTileStart.m_nY) + 2;
                        int nTileX;
                        int nTileY;
                        int nStartX = 0;
                        int nStartY = 0;

                        for (int x = 0; x < nWidth; x++)
                        {
                            for (int y = 0; y < nHeight; y++)
                            {
                                if (IsCancelled)
                                {
                                    return false;
                                }

                                nTileX = oTileStart.m_nX + nStartX + x;
                                nTileY = oTileStart.m_nY + nStartY + y;
                                if ((oTile1.m_nX <= nTileX) && (oTile2.m_nX >= nTileX) && (oTile1.m_nY <= nTileY) && (oTile2.m_nY >= nTileY))
                                {
                                    oTile = LayerMapTile.getTile(nTileX, nTileY, nZoom);
                                    aTileList.Add(oTile);
                                    aSourceList.Add(oSource);
                                }
                            }
                        }
                }

                return true;
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getFormDataList", e);
            }
            return false;
        }
        #endregion
        //====================================================
        #region getFormData
        protected bool getFormData(List<GeoSource> aSourceList, List<LayerMapTile> aTileList)
        {
            try
            {
                GeoSource oSource = null;
                LayerMapTile oTile = null;
                GoOfflineRequest oRequest;

                m_nFetchAt = 0;
                // Same counting and waiting as getFeatures: these are feature-table requests
                // against the form data source, routed to getFormDataComplete.
                m_nFetchCount = aTileList.Count;
                m_nFetchType = TYPE_FORM_DATA;

                for (int ii = 0; ii < aTileList.Count; ii++)
                {
                    if (IsCancelled)
                    {
                        return false;
                    }

                    oTile = aTileList[ii];
                    oSource = aSourceList[ii];
                    oRequest =
                        new GoOfflineRequest(GoOfflineRequest.TYPE_TABLE_FEATURES,
                            m_oProject, oSource, oTile, m_nAge, this);
                    oRequest.m_nPriority = 1;
                    m_oGoOfflineReader.addToRequestQueue(oRequest);
                }

                if (m_nFetchCount > 0)
                {
                    Wait();
                }

                return true;

            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getFormData", e);
            }
            return false;
        }

        protected void getFormDataComplete(GoOfflineRequest oRequest)
        {
            try
            {
                // Pages like getFeatureComplete but keeps nothing from the rows. After a failed
                // read no next page is queued.
                if (oRequest.m_aResultRows != null)
                {

                    if (oRequest.m_bMoreData)
                    {
                        GoOfflineRequest oRequest2 = new GoOfflineRequest(GoOfflineRequest.TYPE_TABLE_FEATURES,
                            oRequest.m_oProject, oRequest.m_oSource, oRequest.m_oMapTile, oRequest.m_nAge, this);

                        oRequest2.m_nPriority = oRequest.m_nPriority;
                        oRequest2.m_nPage = oRequest.m_nPage + 1;
                        Interlocked.Increment(ref m_nFetchCount);
                        m_oGoOfflineReader.addToRequestQueue(oRequest2);
                    }
                }
                else
                {
                    App.e("FetchOfflineDataAsync.getFormDataComplete", "Read Fail: " + oRequest.m_oSource.m_szLayerID);
                }

                if (m_bDisplayUI)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        OnProgress(TYPE_FORM_DATA, m_nFetchCount - m_nFetchAt, "");
                    });
                }

                onNext();
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getFormDataComplete", e);
            }
        }
        #endregion
        #endregion
        #endregion
        //====================================================
        #region Map Tile Downloads
        #region getImageTileList
        protected bool getImageTileList(int nCurrentZoom, List<GeoSource> aSourceList, List<LayerMapTile> aTileList, GeoPointEx p1, GeoPointEx p2)
        {
            try
            {
                GeoSource oSource = null;
                LayerMapTile oTileStart = null;
                LayerMapTile oTileStop = null;
                LayerMapTile oTile1 = null;
                LayerMapTile oTile2 = null;
                LayerMapTile oTile = null;

                for (int ii = 0; ii < m_oProject.m_oGeoSources.Count; ii++)
                {
                    oSource = m_oProject.m_oGeoSources[ii];
                    // Only plain imagery sources are used, with no display flag check, unlike the
                    // feature tile lists.
                    if (oSource.m_nType == GeoSource.TYPE_IMAGERY)
                    {
                        // Walks m_nZoomLevels zooms from nCurrentZoom upward and stops past 22.
                        // Example: start 20 with 5 levels gives zooms 20, 21 and 22 only; 0 levels
                        // gives no tiles.
                        for (int zz = 0; zz < m_nZoomLevels; zz++)
                        {
                            int nZoom = nCurrentZoom + zz;
                            if (nZoom > 22)
                            {
                                break;
                            }
                            oTileStart = LayerMapTile.getTile(p1, nZoom);
                            oTileStop = LayerMapTile.getTile(p2, nZoom);
                            oTile1 = LayerMapTile.getTile(oSource.m_oBBox1, nZoom);
                            oTile2 = LayerMapTile.getTile(oSource.m_oBBox2, nZoom);

                            int nWidth = (oTileStop.m_nX - oTileStart.m_nX) + 2;
                            int nHeight = (oTileStop.m_nY - oTileStart.m_nY) + 2;
                            int nTileX;
                            int nTileY;
                            int nStartX = 0;
                            int nStartY = 0;

                            for (int x = 0; x < nWidth; x++)
                            {
                                for (int y = 0; y < nHeight; y++)
                                {
                                    if (IsCancelled)
                                    {
                                        return false;
                                    }

                                    nTileX = oTileStart.m_nX + nStartX + x;
                                    nTileY = oTileStart.m_nY + nStartY + y;
                                    if ((oTile1.m_nX <= nTileX) && (oTile2.m_nX >= nTileX) && (oTile1.m_nY <= nTileY) && (oTile2.m_nY >= nTileY))
                                    {
                                        oTile = LayerMapTile.getTile(nTileX, nTileY, nZoom);
                                        aTileList.Add(oTile);
                                        aSourceList.Add(oSource);
                                    }
                                }
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getImageTileList", e);
            }
            return false;
        }
        #endregion
        //====================================================
        #region getImageTiles
        protected bool getImageTiles(List<GeoSource> aSourceList, List<LayerMapTile> aTileList)
        {
            try
            {
                GeoSource oSource = null;
                LayerMapTile oTile = null;
                GoOfflineRequest oRequest;

                m_nFetchAt = 0;
                // Counted before queueing and waited on like the other phases, under TYPE_TILE, so
                // completions go to getImageTileComplete.
                m_nFetchCount = aTileList.Count;
                m_nFetchType = TYPE_TILE;

                for (int ii = 0; ii < aTileList.Count; ii++)
                {
                    if (IsCancelled)
                    {
                        return false;
                    }

                    oTile = aTileList[ii];
                    oSource = aSourceList[ii];
                    // Image requests: their completion checks m_oResultFile rather than rows, and
                    // they are never paged.
                    oRequest =
                        new GoOfflineRequest(GoOfflineRequest.TYPE_MAPTILE_IMAGE,
                            m_oProject, oSource, oTile, m_nAge, this);
                    oRequest.m_nPriority = 1;
                    m_oGoOfflineReader.addToRequestQueue(oRequest);
                }

                if (m_nFetchCount > 0)
                {
                    Wait();
                }

                return true;

            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getImageTiles", e);
            }
            return false;
        }
        #endregion
        #endregion
        //====================================================
        #region Patrols
        protected bool getPatrolsTileList(List<GeoSource> aSourceList, List<LayerMapTile> aTileList)
        {
            try
            {
                GeoSource oSource = null;
                LayerMapTile oTile = null;

                for (int ii = 0; ii < m_oProject.m_oGeoSources.Count; ii++)
                {
                    oSource = m_oProject.m_oGeoSources[ii];
                    // Selection is by these numeric layer type and sub type codes; each matching
                    // source adds one entry.
                    if (oSource.m_nLayerType == 1)
                    {
                        if ((oSource.m_nLayerSubType == 5) ||
                            (oSource.m_nLayerSubType == 6) ||
                            (oSource.m_nLayerSubType == 1) ||
                            (oSource.m_nLayerSubType == 3)
                            )
                        {
                            // One tile at X 0, Y 0, zoom 0 is paired with each matching source, so
                            // each source gets a single feature-table request plus any follow-up
                            // pages.
                            oTile = LayerMapTile.getTile(0, 0, 0);
                            aTileList.Add(oTile);
                            aSourceList.Add(oSource);
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getPatrolsTileList", e);
            }
            return false;
        }

        protected bool getPatrolTiles(List<GeoSource> aSourceList, List<LayerMapTile> aTileList)
        {
            try
            {
                GeoSource oSource = null;
                LayerMapTile oTile = null;
                GoOfflineRequest oRequest;

                m_nFetchAt = 0;
                m_nFetchCount = aTileList.Count;
                m_nFetchType = TYPE_PATROL_FEATURES;
                // Patrol progress is reported as this running value rather than as a remaining
                // count.
                m_nBasicProgress = 0;

                for (int ii = 0; ii < aTileList.Count; ii++)
                {
                    if (IsCancelled)
                    {
                        return false;
                    }

                    oTile = aTileList[ii];
                    oSource = aSourceList[ii];
                    oRequest =
                        new GoOfflineRequest(GoOfflineRequest.TYPE_TABLE_FEATURES,
                            m_oProject, oSource, oTile, m_nAge, this);
                    oRequest.m_nPriority = 1;
                    m_oGoOfflineReader.addToRequestQueue(oRequest);
                }

                if (m_nFetchCount > 0)
                {
                    Wait();
                }

                return true;

            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getPatrolTiles", e);
            }
            return false;
        }

        protected void getFeaturePatrolsComplete(GoOfflineRequest oRequest)
        {
            try
            {
                if (oRequest.m_aResultRows == null)
                {
                    App.e("FetchOfflineDataAsync.getFeaturePatrolsComplete", "Read Fail: ");
                }

                if (oRequest.m_bMoreData)
                {
                    GoOfflineRequest oRequest2 = new GoOfflineRequest(GoOfflineRequest.TYPE_TABLE_FEATURES,
                            oRequest.m_oProject, oRequest.m_oSource, oRequest.m_oMapTile, oRequest.m_nAge, this);

                    oRequest2.m_nPriority = oRequest.m_nPriority;
                    oRequest2.m_nPage = oRequest.m_nPage + 1;
                    Interlocked.Increment(ref m_nFetchCount);
                    m_oGoOfflineReader.addToRequestQueue(oRequest2);
                }

                // Adds 50 per completion, pages included. Two completions show 50 and then 100,
                // and further pages keep it rising past 100.
                m_nBasicProgress += 50;

                if (m_bDisplayUI)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        OnProgress(TYPE_PATROL_FEATURES, m_nBasicProgress, "");
                    });
                }

                onNext();
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getFeaturePatrolsComplete", e);
            }
        }

        #endregion
        //====================================================
        #region Image Tile Downloads

        protected void getImageTileComplete(GoOfflineRequest oRequest)
        {
            try
            {
                // Tile requests fill m_oResultFile; a null one is logged as a failed read, and the
                // completion still counts.
                if (oRequest.m_oResultFile == null)
                {
                    App.e("FetchOfflineDataAsync.getImageTileComplete", "Read Fail: " + oRequest.m_oSource.m_szLayerID);
                }

                if (m_bDisplayUI)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        OnProgress(TYPE_TILE, m_nFetchCount - m_nFetchAt, "");
                    });
                }

                onNext();
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getImageTileComplete", e);
            }
        }
        #endregion
        //====================================================
        #region Search Report Downloads
        #region Download Features
        protected bool getFeatureImageTileList(int nCurrentZoom, List<GeoSource> aSourceList, List<LayerMapTile> aTileList, GeoPointEx p1, GeoPointEx p2)
        {
            try
            {
                GeoSource oSource = null;
                LayerMapTile oTileStart = null;
                LayerMapTile oTileStop = null;
                LayerMapTile oTile1 = null;
                LayerMapTile oTile2 = null;
                LayerMapTile oTile = null;

                for (int ii = 0; ii < m_oProject.m_oGeoSources.Count; ii++)
                {
                    oSource = m_oProject.m_oGeoSources[ii];
                    // Only displayed table-imagery sources get image tiles. Table-only sources get
                    // data tiles in getFeaturesTileList but none here.
                    if (oSource.m_bDisplayLayer)
                    {
                        if (oSource.m_nType == GeoSource.TYPE_TABLE_IMAGERY)
                        {
                            for (int zz = 0; zz < m_nFeatureZoomLevels; zz++)
                            {
                                // The zoom climbs from nCurrentZoom across m_nFeatureZoomLevels
                                // levels and stops past 22. Example: start 21 with 3 levels gives
                                // zooms 21 and 22.
                                int nZoom = nCurrentZoom + zz;
                                if (nZoom > 22)
                                {
                                    break;
                                }
                                oTileStart = LayerMapTile.getTile(p1, nZoom);
                                oTileStop = LayerMapTile.getTile(p2, nZoom);
                                oTile1 = LayerMapTile.getTile(oSource.m_oBBox1, nZoom);
                                oTile2 = LayerMapTile.getTile(oSource.m_oBBox2, nZoom);

                                int nWidth = (oTileStop.m_nX - oTileStart.m_nX) + 2;
                                int nHeight = (oTileStop.m_nY - oTileStart.m_nY) + 2;
                                int nTileX;
                                int nTileY;
                                int nStartX = 0;
                                int nStartY = 0;

                                for (int x = 0; x < nWidth; x++)
                                {
                                    for (int y = 0; y < nHeight; y++)
                                    {
                                        if (IsCancelled)
                                        {
                                            return false;
                                        }

                                        nTileX = oTileStart.m_nX + nStartX + x;
                                        nTileY = oTileStart.m_nY + nStartY + y;
                                        if ((oTile1.m_nX <= nTileX) && (oTile2.m_nX >= nTileX) && (oTile1.m_nY <= nTileY) && (oTile2.m_nY >= nTileY))
                                        {
                                            oTile = LayerMapTile.getTile(nTileX, nTileY, nZoom);
                                            aTileList.Add(oTile);
                                            aSourceList.Add(oSource);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getFeatureImageTileList", e);
            }
            return false;
        }
        #endregion
        //====================================================
        #region getFeatureImageTiles
        protected bool getFeatureImageTiles(List<GeoSource> aSourceList, List<LayerMapTile> aTileList)
        {
            try
            {
                GeoSource oSource = null;
                LayerMapTile oTile = null;
                GoOfflineRequest oRequest;

                m_nFetchAt = 0;
                // Counted and waited on like getImageTiles, but under TYPE_LAYER_IMAGE_DATA, so
                // completions go to getFeatureImageTileComplete.
                m_nFetchCount = aTileList.Count;
                m_nFetchType = TYPE_LAYER_IMAGE_DATA;

                for (int ii = 0; ii < aTileList.Count; ii++)
                {
                    if (IsCancelled)
                    {
                        return false;
                    }

                    oTile = aTileList[ii];
                    oSource = aSourceList[ii];
                    oRequest =
                        new GoOfflineRequest(GoOfflineRequest.TYPE_MAPTILE_IMAGE,
                            m_oProject, oSource, oTile, m_nAge, this);
                    oRequest.m_nPriority = 1;
                    m_oGoOfflineReader.addToRequestQueue(oRequest);
                }

                if (m_nFetchCount > 0)
                {
                    Wait();
                }

                return true;

            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getFeatureImageTiles", e);
            }
            return false;
        }
        #endregion
        //====================================================
        #region getFeatureImageTileComplete

        protected void getFeatureImageTileComplete(GoOfflineRequest oRequest)
        {
            try
            {
                // A null result file is logged as a failed read; the completion is still counted
                // by onNext.
                if (oRequest.m_oResultFile == null)
                {
                    App.e("FetchOfflineDataAsync.getFeatureImageTileComplete", "Read Fail: " + oRequest.m_oSource.m_szLayerID);
                }

                if (m_bDisplayUI)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        OnProgress(TYPE_LAYER_IMAGE_DATA, m_nFetchCount - m_nFetchAt, "");
                    });
                }

                onNext();
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getFeatureImageTileComplete", e);
            }
        }
        #endregion
        #endregion
        //====================================================
        #region Report List
        #region getReportList
        protected bool getReportList(List<string> aFromList, List<SearchReport> aList)
        {
            try
            {
                SearchReport oList;

                AppDataReader oReader = AppData.get().getAppDataReader();
                GeoSource oSource = m_oProject.getFormDataSource();
                // Parses each report definition in order, one at a time. The first null result or
                // cancel returns false and leaves aList with the reports read so far.
                for (int ii = 0; ii < aFromList.Count; ii++)
                {
                    if (IsCancelled)
                    {
                        return false;
                    }

                    string szReportID = aFromList[ii];
                    oList = oReader.ParseSearchReport(oSource, szReportID);
                    if (oList == null)
                    {
                        return false;
                    }
                    aList.Add(oList);
                }

                return true;
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getReportList", e);
            }
            return false;
        }
        #endregion
        //====================================================
        #region getReportData
        protected bool getReportData(List<SearchReport> aList)
        {
            try
            {
                SearchReport oReport;

                string szName = "";

                for (int ii = 0; ii < aList.Count; ii++)
                {
                    if (IsCancelled)
                    {
                        return false;
                    }
                    oReport = aList[ii];

                    string szSearchReportID = oReport.m_szSearchReportID;
                    // A null pick list ID means the report's own rows are fetched first, before
                    // any pick lists.
                    string szPickListID = null;
                    string szDefaultSort = oReport.m_szDefaultSort;
                    string szDefaultSearch = oReport.m_szDefaultSearch;
                    var aColumns = oReport.m_aColumns;
                    // Tracks pick lists already fetched for this report, so a pick list used by
                    // several columns, inserts or updates is read once per report. It is rebuilt
                    // for each report.
                    ListHash<string> aPickListHash = new ListHash<string>();

                    // The report name is passed to getReportData as status text for the progress
                    // dialog.
                    szName = oReport.m_szName;

                    if (!getReportData(
                        szSearchReportID, szPickListID, szDefaultSort, szDefaultSearch, szName, aColumns))
                    {
                        return false;
                    }

                    //
                    // Columns:
                    //
                    for (int ii2 = 0; ii2 < oReport.m_aColumns.size(); ii2++)
                    {
                        // Looks for pick-list search columns; the insert and update loops below
                        // repeat the same steps.
                        SearchReportColumn oColumn = oReport.m_aColumns.get(ii2);
                        if (oColumn.m_nSubType == SearchReportColumnBase.SUBTYPE_PICKLIST_SEARCH)
                        {
                            if (IsCancelled)
                            {
                                return false;
                            }

                            szPickListID = oColumn.m_szPickListID;
                            aColumns = oColumn.m_aPickListColumns;
                            // Status text joins the report and column names. Example: report
                            // "Assets" with column "Type" gives "Assets-Type".
                            szName = oReport.m_szName + "-" + oColumn.m_szName;
                            if (!aPickListHash.containsKey(szPickListID))
                            {
                                aPickListHash.put(szPickListID, "");

                                // Sort and search come from the first pick-list column with a
                                // default search flag above zero. If none has one, the values from
                                // the report or from the previous pick list carry over.
                                for (int ii3 = 0; ii3 < aColumns.size(); ii3++)
                                {
                                    SearchReportColumn oCol = aColumns.get(ii3);
                                    if (oCol.m_nDefaultSearch > 0)
                                    {
                                        szDefaultSearch = oCol.m_szColumnID;
                                        szDefaultSort = oCol.m_szColumnID;
                                        break;
                                    }
                                }

                                // Any failed pick list ends the whole report pass with false.
                                if (!getReportData(
                                    szSearchReportID, szPickListID, szDefaultSort, szDefaultSearch, szName, aColumns))
                                {
                                    return false;
                                }
                            }
                        }
                    }

                    //
                    // Insert:
                    //
                    for (int ii2 = 0; ii2 < oReport.m_aInsert.size(); ii2++)
                    {
                        // Insert columns with pick-list search are handled like report columns and
                        // share the same hash, so a pick list already read above is skipped.
                        SearchReportUpdateColumn oColumn = oReport.m_aInsert.get(ii2);
                        if (oColumn.m_nSubType == SearchReportColumnBase.SUBTYPE_PICKLIST_SEARCH)
                        {
                            if (IsCancelled)
                            {
                                return false;
                            }

                            szPickListID = oColumn.m_szPickListID;
                            aColumns = oColumn.m_aPickListColumns;
                            szName = oReport.m_szName + "-" + oColumn.m_szName;
                            if (!aPickListHash.containsKey(szPickListID))
                            {
                                aPickListHash.put(szPickListID, "");

                                for (int ii3 = 0; ii3 < aColumns.size(); ii3++)
                                {
                                    SearchReportColumn oCol = aColumns.get(ii3);
                                    if (oCol.m_nDefaultSearch > 0)
                                    {
                                        szDefaultSearch = oCol.m_szColumnID;
                                        szDefaultSort = oCol.m_szColumnID;
                                        break;
                                    }
                                }


                                if (!getReportData(
                                    szSearchReportID, szPickListID, szDefaultSort, szDefaultSearch, szName, aColumns))
                                {
                                    return false;
                                }
                            }
                        }
                    }

                    //
                    // Update:
                    //
                    for (int ii2 = 0; ii2 < oReport.m_aUpdate.size(); ii2++)
                    {
                        // Update columns are handled the same way, again sharing the hash with the
                        // two loops above.
                        SearchReportUpdateColumn oColumn = oReport.m_aUpdate.get(ii2);
                        if (oColumn.m_nSubType == SearchReportColumnBase.SUBTYPE_PICKLIST_SEARCH)
                        {
                            if (IsCancelled)
                            {
                                return false;
                            }

                            szPickListID = oColumn.m_szPickListID;
                            aColumns = oColumn.m_aPickListColumns;
                            szName = oReport.m_szName + "-" + oColumn.m_szName;
                            if (!aPickListHash.containsKey(szPickListID))
                            {
                                aPickListHash.put(szPickListID, "");

                                for (int ii3 = 0; ii3 < aColumns.size(); ii3++)
                                {
                                    SearchReportColumn oCol = aColumns.get(ii3);
                                    if (oCol.m_nDefaultSearch > 0)
                                    {
                                        szDefaultSearch = oCol.m_szColumnID;
                                        szDefaultSort = oCol.m_szColumnID;
                                        break;
                                    }
                                }


                                if (!getReportData(
                                    szSearchReportID, szPickListID, szDefaultSort, szDefaultSearch, szName, aColumns))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getReportData", e);
            }
            return false;
        }

        /// <summary>
        /// Pages through one report or pick list with a search request, 500 rows per page, and
        /// records a Modify_Date time stamp for the next run. Returns false on cancel, on a null
        /// response or on an exception.
        /// </summary>
        protected bool getReportData(string szReportID, string szPickListID, 
            string szDefaultSort, string szDefaultSearch, 
            string szStatus, ListHash<SearchReportColumn> aColumns)
        {
            int nTotalFetch;

            try
            {
                App.e("getReportData", szReportID + " : " + szPickListID);

                AppData oAppData = AppData.get();
                SearchReportDB oDB = oAppData.getSearchReportDB();
                GeoSource oGeoSource = m_oProject.getFormDataSource();

                // Page size. The offset for each request is the page number times this.
                int nSize = 500;
                int nFetchAt;
                int nFetchCount = nSize;

                JSONObject oFormSearch = new JSONObject();
                JSONArray oTerms = new JSONArray();
                JSONObject oTerms0 = new JSONObject();

                oFormSearch.Put("sort", szDefaultSort);
                oFormSearch.Put("sort_dir", "asc");
                oFormSearch.Put("terms", oTerms);

                string szTimeStamp = null;
                SearchReportColumn oColumn = null;
                // Fetches only newer rows: when the columns include Modify_Date, the stored last
                // time stamp, in that column's date format, limits the search.
                if (aColumns.containsKey("Modify_Date"))
                {
                    oColumn = aColumns.get("Modify_Date");
                    szTimeStamp = oDB.SelectLastTimeStamp(szReportID, szPickListID, oColumn.getDateFormat());
                }

                // With a stored time stamp, the term asks for Modify_Date greater than it. Without
                // one, an empty term with op all on the default search column asks for every row.
                if (szTimeStamp != null)
                {
                    oTerms0.Put("column", "Modify_Date");
                    oTerms0.Put("term", szTimeStamp);
                    oTerms0.Put("op", "gt");
                }
                else
                {
                    oTerms0.Put("column", szDefaultSearch);
                    oTerms0.Put("term", "");
                    oTerms0.Put("op", "all");
                }

                oTerms.Put((Object)oTerms0);

                nTotalFetch = 0;
                int nPage = 0;
                bool fHasDots = true;
                // The search JSON is serialised once; only the paging offsets change between
                // requests.
                string szFormSearch = ((Object)oFormSearch).ToString();
                while (fHasDots)
                {
                    if (IsCancelled)
                    {
                        return false;
                    }

                    // The offset grows by whole pages: page 0 starts at 0, page 1 at 500 and page
                    // 2 at 1000.
                    nFetchAt = (nPage * nSize);
                    nFetchCount = nSize;

                    JSONObject oResult = oAppData.GetSearch(
                        szReportID, oGeoSource.m_szMapID,
                        szFormSearch, szPickListID,
                        null, nFetchAt, nFetchCount, null);
                    if (oResult == null)
                    {
                        return false;
                    }

                    //
                    // Get List Items
                    //
                    int nCount2 = JsonUtils.getArray(oResult, "rows").Length();

                    //
                    // Get Totals:
                    //
                    nTotalFetch += nCount2;

                    // total comes back as a string. A missing or non-numeric value makes int.Parse
                    // throw, which ends this report with false.
                    string szTotal = JsonUtils.getString(oResult, "total");
                    int nTotal = int.Parse(szTotal);

                    // Continues while a page returned rows and fewer than total have been counted.
                    // Example: a total of 1200 gives pages of 500, 500 and 200, then stops. An
                    // empty page stops the loop at once, even if total is higher.
                    fHasDots = ((nCount2 != 0) && (nTotalFetch < nTotal));
                    nPage++;

                    if (m_bDisplayUI)
                    {
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                        {
                            // nTotal is declared inside the loop, so each lambda keeps its own
                            // copy. nTotalFetch is one captured variable and may have grown by the
                            // time the main thread runs this.
                            OnProgress(TYPE_SEARCH_REPORT_DATA, nTotal - nTotalFetch, szStatus);
                        });
                    }
                }
                // The time stamp is saved only after every page is read, and only when a
                // Modify_Date column exists. A cancel or failure returns earlier and leaves the
                // stored value unchanged.
                if (oColumn != null)
                {
                    oDB.SaveLastTimeStamp(szReportID, szPickListID, oColumn.m_szColumnID);
                }

                return true;
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.getReportData", e);
            }
            return false;
        }
        #endregion
        #endregion
        //====================================================
        #region Background Thread
        protected override bool RunInBackground()
        {
			{
				try
				{
                    GeoPointEx p1 = null;
                    GeoPointEx p2 = null;

                    // Corners of the view box: p1 is north and west of the centre, p2 south and
                    // east. Example: centre 10, 20 with half spans 1 and 2 gives p1 at 11, 18 and
                    // p2 at 9, 22. Without m_bMapData both stay null and are passed as they are to
                    // the tile-list phases.
                    if (m_bMapData)
                    {
                        p1 = new GeoPointEx(m_oCenter.getLat() + m_dHalfLatSpan, m_oCenter.getLon() - m_dHalfLonSpan);
                        p2 = new GeoPointEx(m_oCenter.getLat() - m_dHalfLatSpan, m_oCenter.getLon() + m_dHalfLonSpan);
                    }

                    List<GeoSource> aSourceList = new List<GeoSource>();
                    List<LayerMapTile> aTileList = new List<LayerMapTile>();

                    List<string> aReportIdList = new List<string>();

                    // Get System Report IDs
                    List<PlaceMarkSystem> aSystems = m_oProject.getSystems();
                    // Gathers the non-empty report IDs of every component of every project system.
                    for (int ii = 0; ii < aSystems.Count; ii++)
                    {
                        PlaceMarkSystem oSystem = aSystems[ii];

                        for (int jj = 0; jj < oSystem.m_aComponents.Count; jj++)
                        {
                            PlaceMarkComponent oComponent = oSystem.m_aComponents[jj];
                            if ((oComponent.m_szReportID != null) && (oComponent.m_szReportID.Length > 0))
                            {
                                aReportIdList.Add(oComponent.m_szReportID);
                            }
                        }
                    }

                    // Fetch System Reports
                    if (aReportIdList.Count > 0)
                    {
                        List<SearchReport> oReportList = new List<SearchReport>();
						// The system reports are parsed synchronously; a failure or cancel ends
						// the task.
						if (!getReportList(aReportIdList, oReportList))
						{
							return false;
						}
                    }

                    if (m_bOfflineFeatures)
                    {
                        // Cleared before the feature pass, so the photo and meta lists hold only
                        // what this pass's completions add.
                        aSourceList.Clear();
                        aTileList.Clear();
                        m_oFileList.Clear();
                        m_oFeatureMetaList.Clear();
                        m_oFeatureMetaReportIDHashList.clear();

                        if (!getFeaturesTileList(aSourceList, aTileList, p1, p2))
                        {
                            return false;
                        }

                        // Feature page completions fill m_oFileList and m_oFeatureMetaList here;
                        // the meta step below and the photo phase read them.
                        if (!getFeatures(aSourceList, aTileList))
                        {
                            return false;
                        }

                        aSourceList.Clear();
                        aTileList.Clear();

                        if (!getFeatureImageTileList(m_nCurrentZoom, aSourceList, aTileList, p1, p2))
                        {
                            return false;
                        }

                        if (!getFeatureImageTiles(aSourceList, aTileList))
                        {
                            return false;
                        }

                        // Fetch Report ID for Feature Meta-Data
                        List<SearchReport> oReportList = new List<SearchReport>();
                        List<string> aFromList = new List<string>();
                        // Copies the report IDs merged from all feature pages for one synchronous
                        // report list read, before the meta requests are queued.
                        for (int ii = 0; ii < m_oFeatureMetaReportIDHashList.size(); ii++)
                        {
                            aFromList.Add(m_oFeatureMetaReportIDHashList.getKey(ii));
                        }

                        // Fetch Features Report IDs
                        if (aFromList.Count > 0)
                        {
                            if (!getReportList(aFromList, oReportList))
                            {
                                return false;
                            }
                        }

                        // Fetch Feature Meta-Data
                        if (!getFeatureMeta())
                        {
                            return false;
                        }
                    }

                    // Photo URLs come only from feature pages. With features off, this phase finds
                    // an empty list and returns without waiting.
                    if (m_bOfflinePhotos)
                    {
                        if (!getPhotos())
                        {
                            return false;
                        }
                    }

                    if (m_bOfflineForms)
                    {
                        if (!getForms())
                        {
                            return false;
                        }
                    }

                    if (m_bOfflineFormData)
                    {
                        // Each later tile phase clears the shared lists first, because every list
                        // method appends to them.
                        aSourceList.Clear();
                        aTileList.Clear();

                        if (!getFormDataList(aSourceList, aTileList, p1, p2))
                        {
                            return false;
                        }

                        if (!getFormData(aSourceList, aTileList))
                        {
                            return false;
                        }
                    }

                    if (m_bOfflineTiles)
                    {
                        aSourceList.Clear();
                        aTileList.Clear();

                        if (!getImageTileList(m_nCurrentZoom, aSourceList, aTileList, p1, p2))
                        {
                            return false;
                        }

                        if (!getImageTiles(aSourceList, aTileList))
                        {
                            return false;
                        }
                    }

                    // Runs only if the caller set m_bOfflinePatrols, since the constructor never
                    // does.
                    if (m_bOfflinePatrols)
                    {
                        aSourceList.Clear();
                        aTileList.Clear();

                        if (!getPatrolsTileList(aSourceList, aTileList))
                        {
                            return false;
                        }

                        if (!getPatrolTiles(aSourceList, aTileList))
                        {
                            return false;
                        }
                    }


                    if (m_bOfflineReports)
                    {
                        List<SearchReport> oReportList = new List<SearchReport>();
                        // Reads the requested report definitions, then downloads each report's
                        // rows and pick lists synchronously. A null m_aReportIDs makes
                        // getReportList throw, which it catches, returning false.
                        if (!getReportList(m_aReportIDs, oReportList))
                        {
                            return false;
                        }

                        // Fetch Report Data
                        if (!getReportData(oReportList))
                        {
                            return false;
                        }
                    }

                    return true;
				}
				catch (Exception e)
				{
					// An exception that escapes a phase ends the task with false, and
					// OnPostExecute passes that result to the callback.
					App.e("FetchOfflineDataAsync.doInBackground", e);
				}
			}
            return false;
        }
        #endregion
        //====================================================
        #region Finish
        protected override void OnPostExecute(Boolean bResult)
        {
            try
            {
                App.e("FetchOfflineDataAsync.onPreExecute", "Go Offline End");
                // The reader is stopped and the dialog closed before the callback runs.
                m_oGoOfflineReader.stop();
                if (m_oProgDlg != null)
                {
                    m_oProgDlg.Hide();
                    m_oProgDlg = null;
                }

                if (m_oCallback != null)
                {
                    // The callback gets the background result, which is true only if every enabled
                    // phase returned true.
                    m_oCallback.OnFetchComplete(bResult);
                }
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.onPostExecute", e);
            }
        }
        #endregion
        //====================================================
        #region Progress
        protected void OnProgress(int nType, int nRemaining, string szText)
        {
            try
            {
                // Called only when m_bDisplayUI is true, so m_oProgDlg is set. nRemaining is the
                // number shown in brackets; for patrols it is the running m_nBasicProgress value.
                if (nType == TYPE_PHOTO)
                {
                    m_oProgDlg.Update("Saving offline photos (" + nRemaining + ")");
                }
                else
                if (nType == TYPE_TILE)
                {
                    m_oProgDlg.Update("Saving offline map tiles (" + nRemaining + ")");
                }
                else
                if (nType == TYPE_FORM)
                {
                    m_oProgDlg.Update("Saving offline forms (" + nRemaining + ")");
                }
                else
                if (nType == TYPE_FORM_DATA)
                {
                    m_oProgDlg.Update("Saving offline form data (" + nRemaining + ")");
                }
                else
                if (nType == TYPE_LAYER_DATA)
                {
					m_oProgDlg.Update("Saving offline layer tiles (" + nRemaining + ")");
                }
				else
                if (nType == TYPE_LAYER_IMAGE_DATA)
                {
					m_oProgDlg.Update("Saving offline image tiles (" + nRemaining + ")");
                }
                else
                if (nType == TYPE_SEARCH_REPORT_DATA)
                {
                    m_oProgDlg.Update("Saving offline reports (" + nRemaining + ")");
                }
                else
                if (nType == TYPE_FEATURE_META)
                {
                    m_oProgDlg.Update("Saving offline feature meta (" + nRemaining + ")");
                }
                else
                if (nType == TYPE_PATROL_FEATURES)
                {
                    m_oProgDlg.Update("Saving offline feature meta (" + nRemaining + ")");
                }
            }
            catch (Exception e)
            {
                App.e("FetchOfflineDataAsync.OnProgress", e);
            }
        }
        #endregion
        //====================================================
    }
}
