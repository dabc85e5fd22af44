/*
 * Keeps maps usable without a connection by tracking an offline mode per map and queuing write
 * requests to disk so they can be replayed later. Offline state lives in per-map marker files
 * (hard, soft and opened) and in the in-memory TransactionLog mode, which InitTxLog rebuilds from
 * those files. While offline, SendRequest serves reads from the cache, saves each write request
 * and appends its ID to the log, and returns a made-up success result. GoOnline starts a
 * background task that replays queued requests oldest first through ProcessTxLog; on success it
 * clears the markers and tells the offline listener. A connectivity receiver, registered when an
 * offline listener is set, calls GoOnline by itself only when the map is soft offline.
 */
using System;
using System.Runtime.CompilerServices;

using Android.Content;
using Android.Net;

using Xamarin.Forms;

using PointManVS.json;
using PointManVS.model;
using PointManVS.ui;
using PointManVS.utils;

namespace PointManVS.db
{
    /// <summary>
    /// Builds on AppDataCache, whose reader, writer, path helpers, ReadFromCache and Record it
    /// uses. m_oTxLog also serves as the lock that guards every change to the queued IDs and to the
    /// log file.
    /// </summary>
    public class AppDataCacheTx : AppDataCache
    {
        /// <summary>
        /// Connectivity receiver registered by setAppDataOfflineListener. It keeps a reference to
        /// the cache so each broadcast can be passed on to onNetworkChanged.
        /// </summary>
        public class BCastReceiver : Android.Content.BroadcastReceiver
        {
            private AppDataCacheTx m_oCache;

            public BCastReceiver(AppDataCacheTx oCache)
            {
                m_oCache = oCache;
            }

            /// <summary>
            /// Connectivity is asked again from AppData rather than read from the intent, so the
            /// value passed on is the state at the time of handling. Exceptions are logged and
            /// swallowed so no failure leaves the broadcast callback.
            /// </summary>
            public override void OnReceive(Android.Content.Context context, Android.Content.Intent intent)
            {
                try
                {
                    App.e("BCastReceiver.OnReceive", "call onNetworkChanged");
                    App.e("BCastReceiver.OnReceive", "call " + AppData.get().isInternetConnected().ToString());
                    m_oCache.onNetworkChanged(AppData.get().isInternetConnected());
                }
                catch (Exception ex)
                {
                    App.e("BCastReceiver.OnReceive", ex);
                }
            }
        }

        /// <summary>
        /// Background replay started by GoOnline. Pre-execute marks the cache busy, the background
        /// step drains the log, and post-execute clears the busy flag, restores online mode and
        /// reports the result.
        /// </summary>
        private class ProcessTxLogAsync : AsyncTask
        {
            /// <summary>
            /// When true, a progress dialog is shown during replay and updated with the number of
            /// entries left.
            /// </summary>
            public bool m_bDisplayUI;

            protected ProgressDlg m_oProgDlg;
            /// <summary>
            /// Caller's completion callback. It gets an empty JSONObject on success and null on
            /// failure.
            /// </summary>
            protected AppDataCore.AppDataListener_onComplete m_oAppDataListener;
            protected AppDataCacheTx m_oCache;

            public ProcessTxLogAsync(AppDataCacheTx oCache, bool bDisplayUI, AppDataCore.AppDataListener_onComplete oListener)
            {
                m_oCache = oCache;
                m_bDisplayUI = bDisplayUI;
                m_oAppDataListener = oListener;
            }

            public void start()
            {
                Execute();
            }

            // can use UI thread here
            protected override void OnPreExecute()
            {
                try
                {
                    // Setting the flag here makes GoOnline and GoOffline return early while this
                    // replay runs.
                    m_oCache.m_bProcessingTxLog = true;
                    if (m_bDisplayUI)
                    {
                        m_oProgDlg = new ProgressDlg();
                        m_oProgDlg.Show("Saving offline data...");
                    }
                }
                catch (Exception ex)
                {
                    App.e("ProcessTxLogAsync.onPreExecute", ex);
                }
            }

            protected override bool RunInBackground()
            {
                try {
                    AppData oAppData = AppData.get();
                    // Without a connection nothing can be sent. Returning false leaves the log and
                    // the offline mode unchanged.
                    if (!oAppData.isInternetConnected())
                        return false;
                    //对于AWS不处于离线状态时 调用getmapstatus 进行初始化
                    if (oAppData.isAWS())
                    {
                        // Uses the log's map ID and no coordinates. The result is not checked, so
                        // replay goes on whatever this status call returns.
                        oAppData.GetStatus(m_oCache.m_oTxLog.m_szMapID, double.NaN, double.NaN, false, true, null);
                    }
                    // Each pass handles only the head entry, so entries replay in the order they
                    // were queued. The size is read again on every pass because ProcessTxLog pops
                    // an entry only after a successful send or when its request file is missing.
                    while (m_oCache.m_oTxLog.size() > 0) {
                        // Cancellation is checked only between entries, so an entry that is
                        // already being sent finishes before the loop stops.
                        if (IsCancelled)
                            return false;
                        if (m_bDisplayUI)
                            Device.BeginInvokeOnMainThread(() => {
                                m_oProgDlg.Update("Saving offline data (" + m_oCache.m_oTxLog.size().ToString() + ")...");
                            });
                        // False means the head entry could not be sent. Replay stops there and
                        // that entry stays first for the next attempt.
                        if (!m_oCache.ProcessTxLog())
                        {
                            return false;
                        }
                    }
                    // Reached only once the log is empty.
                    return true;
                } catch (Exception ex) {
                    App.e("ProcessTxLogAsync.doInBackground", ex);
                }
                return false;
            }

            // can use UI thread here
            protected override void OnPostExecute(bool bResult)
            {
                try
                {
                    // Cleared on every outcome so a later GoOnline can start a new task.
                    m_oCache.m_bProcessingTxLog = false;
                    m_oCache.m_oProcessTxLogAsync = null;
                    if (m_oProgDlg != null)
                    {
                        m_oProgDlg.Hide();
                        m_oProgDlg = null;
                    }
                    // Only a fully drained log ends offline mode. On failure the mode and the
                    // marker files stay, so the remaining entries are kept for a later attempt.
                    if (bResult)
                    {
                        m_oCache.m_oTxLog.m_nMode = TransactionLog.MODE_NONE;
                        // Deletes both marker files for the log's map, so a later InitTxLog finds
                        // no marker and sets no offline mode.
                        m_oCache.setMapOffline(m_oCache.m_oTxLog.m_szMapID, false, false);
                    }
                    if (m_oAppDataListener != null)
                    {
                        JSONObject oResult = null;
                        if (bResult)
                            oResult = new JSONObject();
                        m_oAppDataListener(oResult);
                    }
                    if (bResult)
                    {
                        if (m_oCache != null)
                        {
                            // Tells the offline listener the app is back online. It is called
                            // directly here, while GoOffline posts its call through
                            // BeginInvokeOnMainThread.
                            m_oCache.m_oListener(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.e("ProcessTxLogAsync.onPostExecute", ex);
                }
            }
        }

        /// <summary>
        /// True when the app serves requests locally. In that mode GoOffline and
        /// setMapSoftOfflineToLogin do nothing and SendRequest does not queue writes.
        /// </summary>
        protected bool m_bIsAppLocalMode;
        /// <summary>
        /// Receives true when the map goes offline and false once a replay succeeds.
        /// </summary>
        protected AppDataCore.AppDataOfflineListener_onOfflineStatusChanged m_oListener;
        /// <summary>
        /// Holds the registered BCastReceiver. Null means none is registered, which keeps each
        /// registration paired with one unregistration.
        /// </summary>
        protected Object m_oNetworkListener;

        /// <summary>
        /// Queue of pending transaction IDs for the current map, plus its offline mode. It is also
        /// the lock object for every change to the queue.
        /// </summary>
        protected TransactionLog m_oTxLog = new TransactionLog();
        /// <summary>
        /// True from the replay task's pre-execute until its post-execute. GoOnline and GoOffline
        /// return early while it is set.
        /// </summary>
        protected bool m_bProcessingTxLog;
        private ProcessTxLogAsync m_oProcessTxLogAsync;

        public AppDataCacheTx() : base()
        {
        }

        /////////////////////////////
        // Offline status listener //
        /////////////////////////////
        public void setAppDataOfflineListener(AppDataCore.AppDataOfflineListener_onOfflineStatusChanged oListener) {
             // The receiver lives as long as the listener does. A non-null listener registers one
             // receiver for connectivity changes, a later non-null call keeps that receiver, and a
             // null listener unregisters it. The listener is stored first, so it is replaced even
             // if registration then fails.
             try {
                m_oListener = oListener;
                 if (oListener != null) {
                     if (m_oNetworkListener == null) {
                         Context oContext = (Context) App.get().getContext();
                         m_oNetworkListener = (Java.Lang.Object) new BCastReceiver(this);
                         IntentFilter oFilter = new IntentFilter(ConnectivityManager.ConnectivityAction);
                         oContext.RegisterReceiver((BCastReceiver)m_oNetworkListener, oFilter);
                     }
                 } else {
                     if (m_oNetworkListener != null) {
                         Context oContext = (Context) App.get().getContext();
                         oContext.UnregisterReceiver((BCastReceiver)m_oNetworkListener);
                         m_oNetworkListener = null;
                     }
                 }
             } catch (Exception ex) {
                 App.e("AppDataCacheTx.setAppDataOfflineListener", ex);
             }
        }

        ///////////////////
        // Tx Processing //
        ///////////////////
        public void InitTxLog(string szMapID) {
            // Loads the queued transaction IDs for the map and restores the offline mode from the
            // marker files. The hard marker is checked first because hard offline creates both
            // markers; with no marker the mode is left as it was. ProcessTxLog builds its file
            // paths from the map ID set here, so this must run before replay.
            try {
                string szTxLogFile = getTxLogFile(szMapID);
                m_oTxLog.m_szMapID = szMapID;
                m_oCacheReader.ReadTxLog(szTxLogFile, m_oTxLog);
                if (isMapHardOffline(szMapID)) {
                    m_oTxLog.m_nMode = TransactionLog.MODE_HARD_OFFLINE;
                } else if (isMapSoftOffline(szMapID)) {
                    m_oTxLog.m_nMode = TransactionLog.MODE_SOFT_OFFLINE;
                }
             } catch (Exception ex) {
                 App.e("AppDataCacheTx.InitTxLog", ex);
             }
        }

        /// <summary>
        /// Only soft offline recovers by itself when a connection returns; online and hard offline
        /// states ignore the event. The replay started here shows no dialog and has no callback.
        /// </summary>
        public void onNetworkChanged(bool bIsInternetConnected) {
            try {
                if (bIsInternetConnected && m_oTxLog.m_nMode == TransactionLog.MODE_SOFT_OFFLINE) {
                    GoOnline(false, null);
                }
             } catch (Exception ex) {
                 App.e("AppDataCacheTx.onNetworkChanged", ex);
             }
        }

        public override bool isAppLocalMode()
        {
            return m_bIsAppLocalMode;
        }

        public void setAppLocalMode(bool bLocalMode)
        {
            m_bIsAppLocalMode = bLocalMode;
        }
    
        public override bool isAppLocalModeLocalRequest(AppDataRequest oDataRequest)
        {
            // In localhost mode only forward some requests to the internet
            if (!m_bIsAppLocalMode)
                return false;
            // A request already tried more than once is answered locally even if it was meant for
            // the server. For example, m_nRequestAttempts of 2 returns true.
            if (oDataRequest.m_nRequestAttempts > 1)
                return true;
            // On a first attempt, only requests flagged for the server leave the device.
            return !oDataRequest.m_bLocalModeServerRequest;
        }
    
        public long getWentOfflineTime(string szMapID) {
            // Returns the modification time of the soft marker, or of the hard marker if only that
            // one exists, as FileUtils.LastModified gives it. Returns 0 when neither file exists
            // or reading fails. The soft marker is checked first because it is created together
            // with the hard one, and on its own by setMapSoftOfflineToLogin.
            try {
                String szOfflineFile = getMapOfflineFile(szMapID);
                String szSoftOfflineFile = getMapSoftOfflineFile(szMapID);
                if (System.IO.File.Exists(szSoftOfflineFile)) {
                    return FileUtils.LastModified(szSoftOfflineFile);
                } else if (System.IO.File.Exists(szOfflineFile)) {
                    return FileUtils.LastModified(szOfflineFile);
                }
            } catch (Exception ex) {
                App.e("AppDataCacheTx.getWentOfflineTime", ex);
            }
            return 0;
        }

        protected void setMapOffline(string szMapID, bool bOffline, bool bSoftOnly) {
            // Marker files keep the offline state across restarts. Going hard offline creates both
            // markers, going soft offline creates only the soft one, and going online deletes
            // both. FileInfo.Delete does nothing when the file is missing, so clearing a map that
            // is already online succeeds.
            try {
                string szOfflineFile = getMapOfflineFile(szMapID);
                string szSoftOfflineFile = getMapSoftOfflineFile(szMapID);
                if (bOffline) {
                    if (bSoftOnly) {
                        System.IO.File.Create(szSoftOfflineFile).Close();
                    } else {
                        System.IO.File.Create(szOfflineFile).Close();
                        System.IO.File.Create(szSoftOfflineFile).Close();
                    }
                } else {
                    System.IO.FileInfo oFile = new System.IO.FileInfo(szSoftOfflineFile);
                    oFile.Delete();
                    oFile = new System.IO.FileInfo(szOfflineFile);
                    oFile.Delete();
                }
             } catch (Exception ex) {
                 App.e("AppDataCacheTx.setMapOffline", ex);
             }
        }
    
        // If the map was opened within the last N hours another map request just returns the results instead of having to download
        // the map again.   This is to prevent things thrashing on low memory devices.   This mechanism is heuristic and if the OS
        // kills us off our results are not archived.
        public void setMapOpened(string szMapID, bool bOpened) {
            // The marker is an empty file; wasMapOpened checks only whether it exists.
            try {
                String szOpenedFile = getMapOpenedFile(szMapID);
                if (bOpened) {
                    System.IO.File.Create(szOpenedFile).Close();
                } else {
                    System.IO.FileInfo oFile = new System.IO.FileInfo(szOpenedFile);
                    oFile.Delete();
                }
             } catch (Exception ex) {
                 App.e("AppDataCacheTx.setMapOpened", ex);
             }
        }

        public bool isDBSoftOffline()
        {
            // Reads the in-memory mode, not the marker file. It reflects InitTxLog and GoOffline,
            // but not a marker made only by setMapSoftOfflineToLogin.
            try {
                return m_oTxLog.m_nMode == TransactionLog.MODE_SOFT_OFFLINE;
             } catch (Exception ex) {
                 App.e("AppDataCacheTx.isDBSoftOffline", ex);
             }
             return false;
        }

        public bool isMapHardOffline(string szMapID)
        {
            // A file check that does not depend on the in-memory mode. Any error counts as not
            // offline.
            try {
                return System.IO.File.Exists(getMapOfflineFile(szMapID));
            } catch (Exception ex) {
                App.e("AppDataCacheTx.isMapOffline", ex);
            }
            return false;
        }

        public bool isMapSoftOffline(string szMapID) {
        try {
            return System.IO.File.Exists(getMapSoftOfflineFile(szMapID));
        } catch (Exception ex) {
            App.e("AppDataCacheTx.isMapSoftOffline", ex);
        }
        return false;
    }

    public bool wasMapOpened(string szMapID) {
        try {
            return System.IO.File.Exists(getMapOpenedFile(szMapID));
        } catch (Exception ex) {
            App.e("AppDataCacheTx.wasMapOpened", ex);
        }
        return false;
    }

    public override bool isOffline()
        {
        // Soft and hard offline both count as offline.
        return m_oTxLog.m_nMode != TransactionLog.MODE_NONE;
        }

        protected bool hasPending() {
            return m_oTxLog.size() > 0;
        }

        /// <summary>
        /// Returns null when the request should go to the server, a cached result for reads, or a
        /// made-up success result for writes handled offline or in local mode. Any caught exception
        /// also gives null.
        /// </summary>
        public JSONObject SendRequest(AppDataRequest oDataRequest) {
            try {
                if (oDataRequest.m_bTransaction)
                    return null;
                // While online and not serving locally, a request that never uses the
                // cache gets null, so it goes to the server.
                if (!isOffline() && !isAppLocalModeLocalRequest(oDataRequest) && oDataRequest.m_nUseCache == AppDataRequest.USE_CACHE_NEVER) {
                    return null;
                }

                JSONObject oResult;
                // Reads that get this far always go to the cache, and a null from ReadFromCache is
                // returned unchanged.
                if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ || oDataRequest.m_nAction == AppDataRequest.ACTION_READ_LIST) {
                    // If the cache can't find it just give up and try to do it
                    oResult = ReadFromCache(oDataRequest);
                    return oResult;
                } else if (oDataRequest.m_nObject == AppDataRequest.OBJECT_LOCATION || oDataRequest.m_nObject == AppDataRequest.OBJECT_SEARCH || oDataRequest.m_nObject == AppDataRequest.OBJECT_SEARCHREPORT) {
                    return null;
                }

                // We are in local mode sending a request to production or it is a transaction, but have no
                // internet, so we should save the message to replay later when we get online
                if (!isAppLocalMode() ) {
                    // Outside local mode, a write made while online is left to the server.
                    if (!isOffline()) {
                        return null;
                    }

                    // The lock keeps ID assignment, the request files and the log file consistent
                    // with ProcessTxLog, which pops from the same log on the background task.
                    lock (m_oTxLog) {
                        string szTxID = m_oTxLog.nextID();
                        string szMapID = oDataRequest.m_oArgs.get("MapID");

                        // Request and data files are keyed by the request's MapID. ProcessTxLog
                        // looks them up under the log's map ID, which InitTxLog sets.
                        string szTxFile = getTxRequestFile(szMapID, szTxID);
                        string szTxDataFile = getTxRequestDataFile(szMapID, szTxID);
                        m_oCacheWriter.WriteRequest(szTxFile, szTxDataFile, oDataRequest);

                        string szTxLogFile = getTxLogFile(szMapID);
                        m_oTxLog.add(szTxID);
                        // The whole log is written again after each append so the queue survives a
                        // restart.
                        m_oCacheWriter.WriteTxLog(szTxLogFile, m_oTxLog);
                    }
                }

                // In local mode the queue is skipped and only this made-up result is produced.
                // Either way the caller sees success before the server has the change.
                oResult = new JSONObject();
                if (oDataRequest.m_nObject == AppDataRequest.OBJECT_MAPFILE) {
                    oResult.Put("Error", false);
                    oResult.Put("Message", "OK");
                    // The outer check already ensures OBJECT_MAPFILE. This adds the ACTION_CREATE condition
                    // so a URL is built for the client-chosen NewID before the file is ever
                    // uploaded.
                    if (oDataRequest.m_nObject == AppDataRequest.OBJECT_MAPFILE && oDataRequest.m_nAction == AppDataRequest.ACTION_CREATE) {
                        string szMapID = oDataRequest.m_oArgs.get("MapID");
                        // Uses the NewID the client supplied, so the URL matches the file ID that
                        // replay later sends to NewMapFile.
                        string szURL = AppDataLogin.GetMapFileUrlFromID(oDataRequest.m_oArgs.get("NewID"), szMapID);
                        oResult.Put("URL", szURL);
                    }
                }

                Record(oDataRequest, oResult);

                return oResult;
             } catch (Exception ex) {
                 App.e("AppDataCacheTx.SendRequest", ex);
             }
            return null;
        }

        /// <summary>
        /// Sends the oldest queued request to the server and removes it only once a result comes
        /// back. Returns true when the queue moved forward (the request was sent or its file was
        /// missing). Returns false when nothing is pending, the send failed or an exception
        /// occurred, and the replay loop stops on any false.
        /// </summary>
        protected bool ProcessTxLog() {
            try {
                if (!hasPending()) {
                    return false;
                }

                // Pop the task off the stack and send it up.   Though the user believes the local database has
                // been updated, the result of pushing our changes up might not mean that that was true.   This last
                // transaction the user made is kind of risky, so we don't want to pop the transaction off the stack until
                // we know that the result was accepted by the server.
                string szTxID;
                lock (m_oTxLog) {
                    szTxID = m_oTxLog.peek();
                }
                // Paths use the log's map ID, not the MapID stored inside the request.
                string szTxFile = getTxRequestFile(m_oTxLog.m_szMapID, szTxID);
                string szTxDataFile = getTxRequestDataFile(m_oTxLog.m_szMapID, szTxID);
                string szTxLogFile = getTxLogFile(m_oTxLog.m_szMapID);

                // A log entry without its request file cannot be replayed. It is dropped and
                // logged, so replay moves on instead of stopping on it every time.
                if (!System.IO.File.Exists(szTxFile)) {
                    lock (m_oTxLog) {
                        m_oTxLog.pop();
                        m_oCacheWriter.WriteTxLog(szTxLogFile, m_oTxLog);
                    }
                    App.e("AppDataCacheTx.ProcessTxLog", "Missing tx file: " + szTxFile);
                    return true;
                }

                JSONObject oResult = null;
                AppData oData = AppData.get();
                // Each branch rebuilds the server call from the stored args and data, passing true
                // and a null callback, and takes the returned result. An object or action with no
                // case here leaves oResult null and is handled like a network failure.
                AppDataRequest oRequest = m_oCacheReader.ReadRequest(szTxFile, szTxDataFile);
                switch (oRequest.m_nObject) {
                    case AppDataRequest.OBJECT_FEATURE:
                        string szWorkspaceID = oRequest.m_oArgs.get("WorkspaceID");
                        string szMapID = oRequest.m_oArgs.get("MapID");
                        string szLayerID = oRequest.m_oArgs.get("LayerID");
                        string szTableID = oRequest.m_oArgs.get("TableID");
                        string szFeatureID = oRequest.m_oArgs.get("FeatureID");
                        string szTileIDs = oRequest.m_oArgs.get("TileIDs");

                        GeoSource oSource = new GeoSource(GeoSource.SERVICE_QUATATO_API, GeoSource.TYPE_TABLE, szWorkspaceID, szMapID, szLayerID, szTableID, "", true);
                        oSource.m_bDirectWrite = true;

                        string szFilterLayerID = oRequest.m_oArgs.get("FilterLayerID");
                        // With a filter layer, both IDs are set to the filter layer and the source
                        // is wrapped by GeoSourceFilter with FilterX. An empty or missing
                        // FilterLayerID keeps the plain table source.
                        if (szFilterLayerID != null && szFilterLayerID.Length > 0) {
                            string szFilterX = oRequest.m_oArgs.get("FilterX");
                            // Setting the layer ID instead of the table ID just affects the request URL.   We know the table and layers are
                            // both present.
                            oSource.m_szLayerID = szFilterLayerID;
                            oSource.m_szTableID = szFilterLayerID;
                            oSource = GeoSourceFilter.fromGeoSource(oSource, szFilterX);
                        }
                        switch (oRequest.m_nAction) {
                            case AppDataRequest.ACTION_CREATE:
                                oResult = oData.NewTableFeature(oSource, szFeatureID, (JSONObject)oRequest.m_oData, true, null);
                                break;
                            case AppDataRequest.ACTION_UPDATE:
                                oResult = oData.UpdateTableFeature(oSource, szFeatureID, (JSONObject)oRequest.m_oData, true, null);
                                break;
                            case AppDataRequest.ACTION_DELETE:
                                oResult = oData.DeleteTableFeature(oSource, szFeatureID, (JSONObject)oRequest.m_oData, true, null);
                                break;
                        }
                    break;
                    case AppDataRequest.OBJECT_NOTIFICATION:
                        szMapID = oRequest.m_oArgs.get("MapID");
                        string szMessageID = oRequest.m_oArgs.get("MessageID");
                        
                        switch (oRequest.m_nAction) {
                            case AppDataRequest.ACTION_UPDATE:
                                // Read is stored as text: only exactly "1" means read, and any
                                // other value marks the notification unread.
                                bool bRead = oRequest.m_oArgs.get("Read").CompareTo("1") == 0;
                                oResult = oData.UpdateNotification(szMapID, szMessageID, bRead, null);
                                break;
                            case AppDataRequest.ACTION_DELETE:
                                oResult = oData.DeleteNotification(szMapID, szMessageID, null);
                                break;
                        }
                        break;
                    case AppDataRequest.OBJECT_SEARCHREPORT_RECORD:
                        szMapID = oRequest.m_oArgs.get("MapID");
                        string szReportID = oRequest.m_oArgs.get("ReportID");
                        switch (oRequest.m_nAction) {
                            case AppDataRequest.ACTION_CREATE:
                                oResult = oData.NewSearchReportRecord(szReportID, szMapID, (JSONObject)oRequest.m_oData, true, null);
                                break;
                            case AppDataRequest.ACTION_UPDATE:
                                oResult = oData.UpdateSearchReportRecord(szReportID, szMapID, (JSONObject)oRequest.m_oData, true, null);
                            
                            break;
                            case AppDataRequest.ACTION_UPDATE_LIST:
                                oResult = oData.UpdateSearchReportRecords(szReportID, szMapID, (JSONObject)oRequest.m_oData, true, null);
                                break;
                            case AppDataRequest.ACTION_DELETE:
                                oResult = oData.DeleteSearchReportRecord(szReportID, szMapID, (JSONObject)oRequest.m_oData, true, null);
                                break;
                        }
                    break;
                    case AppDataRequest.OBJECT_FORM_DATA:
                        switch (oRequest.m_nAction) {
                            case AppDataRequest.ACTION_UPDATE:
                                szMapID = oRequest.m_oArgs.get("MapID");
                                string szMasterFormID = oRequest.m_oArgs.get("MasterFormID");
                                string szFID = oRequest.m_oArgs.get("FID");
                                string szMapFile = oRequest.m_oArgs.get("MapFileID");
                                string szFormPreDataID = oRequest.m_oArgs.get("FormPreDataID");
                                string szFormStatus = oRequest.m_oArgs.get("FormStatus");
                                // Form data is stored as a string, unlike the JSONObject payloads
                                // of feature and report requests.
                                oResult = oData.UpdateFormData(szMapID, szMasterFormID, szFID, szMapFile, (string)oRequest.m_oData, szFormPreDataID, szFormStatus, true, null);
                                break;
                            case AppDataRequest.ACTION_DELETE:
                                szMapID = oRequest.m_oArgs.get("MapID");
                                szMasterFormID = oRequest.m_oArgs.get("MasterFormID");
                                szFID = oRequest.m_oArgs.get("FID");
                                szFormPreDataID = oRequest.m_oArgs.get("FormPreDataID");
                                oResult = oData.DeleteFormData(szMapID, szMasterFormID, szFID, szFormPreDataID, true, null);
                                break;
                        }
                        break;
                    case AppDataRequest.OBJECT_MAPFILE:
                        switch (oRequest.m_nAction) {
                            case AppDataRequest.ACTION_CREATE:
                                szWorkspaceID = oRequest.m_oArgs.get("WorkspaceID");
                                szMapID = oRequest.m_oArgs.get("MapID");
                                szLayerID = oRequest.m_oArgs.get("LayerID");
                                szTableID = oRequest.m_oArgs.get("TableID");
                                string szMapFileName = oRequest.m_oArgs.get("FileName");
                                string szMimeType = oRequest.m_oArgs.get("MimeType");
                                string szMapFileID = oRequest.m_oArgs.get("NewID");
                                // NewID from the queued request becomes the file ID, matching the
                                // URL that SendRequest returned while offline.
                                oResult = oData.NewMapFile(new GeoSource(GeoSource.SERVICE_QUATATO_API, 
                                                                         GeoSource.TYPE_TABLE, 
                                                                         szWorkspaceID,
                                                                         szMapID,
                                                                         szLayerID,
                                                                         szTableID,
                                                                         "",
                                                                         true), szMapFileID, szMapFileName, (string)oRequest.m_oData, szMimeType, true, null);
                                break;
                            case AppDataRequest.ACTION_UPDATE_ROTATE:
                                szWorkspaceID = oRequest.m_oArgs.get("WorkspaceID");
                                szMapID = oRequest.m_oArgs.get("MapID");
                                szLayerID = oRequest.m_oArgs.get("LayerID");
                                szTableID = oRequest.m_oArgs.get("TableID");
                                string szDegrees = oRequest.m_oArgs.get("Degrees");
                                szMapFileID = oRequest.m_oArgs.get("MapFileID");
                                oResult = oData.RotateMapFile(new GeoSource(GeoSource.SERVICE_QUATATO_API,
                                                                            GeoSource.TYPE_TABLE, 
                                                                            szWorkspaceID,
                                                                            szMapID,
                                                                            szLayerID,
                                                                            szTableID,
                                                                            "",
                                                                            true), (string)oRequest.m_oData, szMapFileID, szDegrees, true, null);
                                break;
                            case AppDataRequest.ACTION_UPDATE:
                                szWorkspaceID = oRequest.m_oArgs.get("WorkspaceID");
                                szMapID = oRequest.m_oArgs.get("MapID");
                                szLayerID = oRequest.m_oArgs.get("LayerID");
                                szTableID = oRequest.m_oArgs.get("TableID");
                                szMapFileID = oRequest.m_oArgs.get("MapFileID");
                                szMapFileName = oRequest.m_oArgs.get("FileName");
                                szMimeType = oRequest.m_oArgs.get("MimeType");
                                oResult = oData.UpdateMapFile(new GeoSource(GeoSource.SERVICE_QUATATO_API,
                                                                            GeoSource.TYPE_TABLE, 
                                                                            szWorkspaceID,
                                                                            szMapID,
                                                                            szLayerID,
                                                                            szTableID,
                                                                            "",
                                                                            true), szMapFileID, szMapFileName, (string)oRequest.m_oData, szMimeType, true, null);
                                break;
                            case AppDataRequest.ACTION_DELETE:
                                szWorkspaceID = oRequest.m_oArgs.get("WorkspaceID");
                                szMapID = oRequest.m_oArgs.get("MapID");
                                szLayerID = oRequest.m_oArgs.get("LayerID");
                                szTableID = oRequest.m_oArgs.get("TableID");
                                szMapFileID = oRequest.m_oArgs.get("MapFileID");
                                oResult = oData.DeleteMapFile(new GeoSource(GeoSource.SERVICE_QUATATO_API,
                                                                            GeoSource.TYPE_TABLE,
                                                                            szWorkspaceID,
                                                                            szMapID,
                                                                            szLayerID,
                                                                            szTableID,
                                                                            "",
                                                                            true), szMapFileID, true, null);
                                break;
                        }
                        break;
                }

                // Network error
                if (oResult == null) {
                    App.e("AppDataCacheTx.ProcessTxLog", "Failed: " + oData.GetLastError());
                    return false;
                }

                // The entry is popped and the log saved before the request files are deleted, so a
                // failure while deleting cannot make the entry be sent a second time.
                lock (m_oTxLog) {
                    m_oTxLog.pop();
                    m_oCacheWriter.WriteTxLog(szTxLogFile, m_oTxLog);
                }
                System.IO.FileInfo oFile = new System.IO.FileInfo(szTxFile);
                oFile.Delete();
                oFile = new System.IO.FileInfo(szTxDataFile);
                oFile.Delete();
                return true;
         } catch (Exception ex) {
             App.e("AppDataCacheTx.ProcessTxLog", ex);
             return false;
         }
        }

        public void setMapSoftOfflineToLogin(string szMapID) {
            // Creates only the soft marker and leaves the in-memory mode unchanged, so the soft
            // state takes effect through InitTxLog or isMapSoftOffline. Does nothing in local
            // mode.
            try {
                if (m_bIsAppLocalMode) {
                    return;
                }
                setMapOffline(szMapID, true, true /* bSoftOnly */);
            } catch (Exception ex) {
                App.e("AppDataCacheTx.setMapSoftOfflineToLogin", ex);
            }
        }

        /// <summary>
        /// Synchronized on the instance, so it cannot run at the same time as GoOnline. It does
        /// nothing in local mode, and nothing while replay runs, so the mode cannot change in the
        /// middle of a replay.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void GoOffline(bool bDisplayUI, AppDataCore.AppDataListener_onComplete oListener, bool bSoft)
        {
            try {
                App.e("AppDataCacheTx.GoOffline", "call go offline");
                if (m_bIsAppLocalMode) {
                    return;
                }
                if (m_bProcessingTxLog) {
                    App.e("AppDataCacheTx.GoOffline", "Already processing the tx log!");
                    return;
                }

                // Hard is the default and bSoft lowers it to soft, which onNetworkChanged undoes
                // by itself when connectivity returns.
                m_oTxLog.m_nMode = TransactionLog.MODE_HARD_OFFLINE;
                if (bSoft)
                    m_oTxLog.m_nMode = TransactionLog.MODE_SOFT_OFFLINE;
                // Marker files are written for the log's current map so the state survives a
                // restart.
                setMapOffline(m_oTxLog.m_szMapID, true, bSoft /* bSoftOnly */);

                // The caller's callback runs at once on the calling thread with an empty result,
                // while the offline listener call is posted to the main thread.
                if (oListener != null) {
                    JSONObject oResult = new JSONObject();
                    oListener(oResult);

                }
                if (m_oListener != null)
                {
                    Device.BeginInvokeOnMainThread(() => {
                        m_oListener(true);
                    });
                }
            } catch (Exception ex) {
                App.e("AppDataCacheTx.GoOffline", ex);
             }
        }


        /// <summary>
        /// Synchronized with GoOffline. A call made while m_bProcessingTxLog is set does nothing,
        /// and the callback passed to it is then never called.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void GoOnline(bool bDisplayUI, AppDataCore.AppDataListener_onComplete oListener) {
            try {
                App.e("AppDataCacheTx.GoOnline", "call go online");
                if (m_bProcessingTxLog) {
                    return;
                }
                // The task reference is kept until post-execute clears it.
                m_oProcessTxLogAsync = new ProcessTxLogAsync(this, bDisplayUI, oListener);
                m_oProcessTxLogAsync.start();
             } catch (Exception ex) {
                 App.e("AppDataCacheTx.GoOnline", ex);
             }
        }
    }
}
