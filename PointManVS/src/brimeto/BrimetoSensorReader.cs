using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;

using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Locations;

using Brimeto.Ssi.Connection;
using Brimeto.Ssi.DriverManagement.Android;
using Brimeto.Ssi.Interfaces.Gnss;

using PointManVS.db;
using PointManVS.model;

namespace PointManVS.brimeto {
    /// <summary>
    /// Serial link to a receiver over a Bluetooth RFCOMM socket; it reads on a background thread
    /// and pushes raw byte blocks through MessageReceived.
    /// </summary>
    class BrimetoBluetoothCommunicatorDroid : ICommunicator, IDisposable
    {
        protected BluetoothAdapter m_oBTAdapter = BluetoothAdapter.DefaultAdapter;
        protected BluetoothDevice m_oBTDevice = null;
        protected BluetoothSocket m_oBTSocket = null;
        protected Stream m_oInputStream = null;
        protected Stream m_oOutputStream = null;
        protected Thread m_oBTListenThread = null;
        protected ConnectionState m_oConnectionState;
        protected bool m_bIsConnected = false;
        protected bool m_bBTListenCancelled = false;
        protected bool m_bCancelConnect = false;

        /// <summary>
        /// Only used by the secure attempt in connectDeviceSecure; the insecure attempt uses
        /// BLUETOOTH_UUID.
        /// </summary>
        protected static readonly Java.Util.UUID BLUETOOTH_SECURE_UUID = Java.Util.UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");
        /// <summary>
        /// Serial Port Profile service UUID, used for the insecure RFCOMM socket.
        /// </summary>
        protected static readonly Java.Util.UUID BLUETOOTH_UUID = Java.Util.UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");

        /// <summary>
        /// This is a delegate property rather than an event, so assigning it replaces any earlier
        /// handler.
        /// </summary>
        public EventHandler<MessageReceivedArgs> MessageReceived { get; set; }
        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        public ConnectionState ConnectionState
        {
            get { return m_oConnectionState; }
            // Every assignment raises ConnectionStateChanged, even when the state has not changed.
            private set
            {
                m_oConnectionState = value;
                if (ConnectionStateChanged != null) { ConnectionStateChanged(this, new ConnectionStateChangedEventArgs(null, value)); }
            }
        }

        public BrimetoBluetoothCommunicatorDroid(BluetoothDevice oBTDevice)
        {
            m_oBTDevice = oBTDevice;
        }

        /// <summary>
        /// Tries an insecure RFCOMM socket first and falls back to a secure one; returns false when
        /// there is no device or both attempts fail.
        /// </summary>
        public bool Connect()
        {
            var bRet = false;
            try
            {
                if (m_oBTDevice != null)
                {
                    if (connectDeviceInsecure())
                    {
                        bRet = true;
                    }
                    else if (connectDeviceSecure())
                    {
                        bRet = true;
                    }
                }
            }
            catch (System.Exception e)
            {
                App.e("BrimetoBluetoothCommunicatorDroid.Connect", e);
            }
            return bRet;
        }

        /// <summary>
        /// Sets the cancel flag before closing the streams, so the listener thread's error path,
        /// woken by the closed stream, does not report SensorConnectionError.
        /// </summary>
        public bool Disconnect()
        {
            var bRet = false;
            try
            {
                m_bBTListenCancelled = true;
                if (m_oBTSocket != null)
                {
                    if (m_oInputStream != null)
                    {
                        try { m_oInputStream.Close(); }
                        catch (System.Exception e) { App.e("BrimetoBluetoothCommunicatorDroid.Disconnect.CloseInputStream", e); }
                        m_oInputStream = null;
                    }
                    if (m_oOutputStream != null)
                    {
                        try { m_oOutputStream.Close(); }
                        catch (System.Exception e) { App.e("BrimetoBluetoothCommunicatorDroid.Disconnect.CloseOutputStream", e); }
                        m_oOutputStream = null;
                    }
                    if (m_oBTSocket != null)
                    {
                        try { m_oBTSocket.Close(); }
                        catch (System.Exception e) { App.e("BrimetoBluetoothCommunicatorDroid.Disconnect.CloseBTSocket", e); }
                        m_oBTSocket = null;
                    }
                }
                if(m_oBTListenThread != null)
                {
                    // Waits at most 3 seconds; if the listener is still blocked in Read, the
                    // reference is dropped anyway.
                    m_oBTListenThread.Join(3000);
                    m_oBTListenThread = null;
                    App.e("BrimetoBluetoothCommunicatorDroid.Disconnect", "BT listener thread terminated");
                }

                App.e("BrimetoBlutoothCommunicatorDroid.Disconnect", "Bluetooth communicator disconnected");

                bRet = true;
            }
            catch (System.Exception e)
            {
                App.e("BrimetoBluetoothCommunicatorDroid.Disconnect", e);
            }
            return bRet;
        }

        /// <summary>
        /// The cancel flag is never reset in this class, so once it is set, later Connect calls on
        /// this instance fail in connectBluetoothSocket.
        /// </summary>
        public bool CancelConnect()
        {
            var bRet = false;
            try
            {
                m_bCancelConnect = true;

                if (Disconnect())
                {
                    App.e("BrimetoBlutoothCommunicatorDroid.CancelConnect", "Bluetooth communicator connection canceled");
                    bRet = true;
                }
            }
            catch (System.Exception e)
            {
                App.e("BrimetoBluetoothCommunicatorDroid.CancelConnect", e);
            }

            return bRet;
        }

        /// <summary>
        /// Writes are skipped silently when not connected; a failed write reports
        /// SensorConnectionError unless a disconnect is in progress.
        /// </summary>
        public void PushMessage(byte[] aMessage)
        {
            try
            {
                if (m_oBTSocket != null && m_oOutputStream != null)
                {
                    m_oOutputStream.Write(aMessage, 0, aMessage.Length);
                    m_oOutputStream.Flush();
                }
            }
            catch (System.Exception e)
            {
                App.e("BrimetoBluetoothCommunicatorDroid.PushMessage", e);

                if (!m_bBTListenCancelled) { ConnectionState = ConnectionState.SensorConnectionError; }
            }
        }

        /// <summary>
        /// Throws and logs when Bluetooth is missing or off, and both cases return false.
        /// </summary>
        private bool connectDeviceInsecure()
        {
            var bSuccess = false;
            try
            {
                if (m_oBTAdapter == null) { throw new Exception("Bluetooth hardware not found."); }
                if (!m_oBTAdapter.IsEnabled) { throw new Exception("Bluetooth is not enabled"); }

                if (m_oBTDevice != null)
                {
                    m_oBTSocket = m_oBTDevice.CreateInsecureRfcommSocketToServiceRecord(BLUETOOTH_UUID);
                    // Discovery is cancelled before connecting because an ongoing scan slows
                    // RFCOMM connects or makes them fail.
                    m_oBTAdapter.CancelDiscovery();

                    bSuccess = connectBluetoothSocket();
                }
            }
            catch (System.Exception e)
            {
                App.e("BrimetoBluetoothCommunicatorDroid.connectDeviceInsecure", e);
            }
            return bSuccess;
        }

        private bool connectDeviceSecure()
        {
            var bSuccess = false;
            try
            {
                if (m_oBTAdapter == null) { throw new Exception("Bluetooth hardware not found."); }
                if (!m_oBTAdapter.IsEnabled) { throw new Exception("Bluetooth is not enabled"); }

                if (m_oBTDevice != null)
                {
                    m_oBTSocket = m_oBTDevice.CreateRfcommSocketToServiceRecord(BLUETOOTH_SECURE_UUID);
                    m_oBTAdapter.CancelDiscovery();

                    bSuccess = connectBluetoothSocket();
                }
            }
            catch (System.Exception e)
            {
                App.e("BrimetoBluetoothCommunicatorDroid.connectDeviceSecure", e);
            }
            return bSuccess;
        }

        /// <summary>
        /// Blocking connect; on success the streams are cached and the listener thread is started.
        /// </summary>
        private bool connectBluetoothSocket()
        {
            var bRet = false;
            try
            {
                if (m_bCancelConnect)
                {
                    App.e("BrimetoBluetoothCommunicatorDroid.connectBTSocket", "ConnectCancelled");
                    return false;
                }

                if (m_oBTSocket != null)
                {
                    // Blocks until the socket connects or throws; the exception is caught below
                    // and the method returns false.
                    m_oBTSocket.Connect();
                    m_oInputStream = m_oBTSocket.InputStream;
                    m_oOutputStream = m_oBTSocket.OutputStream;

                    m_bIsConnected = true;
                    m_bBTListenCancelled = true;
                    m_oBTListenThread = new Thread(BTListenerThread);
                    // Cleared only after the thread object exists and just before Start, so the
                    // loop sees false on its first check.
                    m_bBTListenCancelled = false;
                    m_oBTListenThread.Start();

                    App.e("BrimetoBluetoothCommunicatorDroid.connectBluetoothSocket", "Started External GPS");
                    bRet = true;
                }
            }
            catch (System.Exception e)
            {
                App.e("BrimetoBluetoothCommunicatorDroid.connectBTSocket", e);
            }
            return bRet;
        }

        /// <summary>
        /// Reads up to 1024 bytes per block; each event gets the same shared buffer, so handlers
        /// must copy the bytes before the next read.
        /// </summary>
        private void BTListenerThread()
        {
            try
            {
                var oBuffer = new byte[1024];
                while (!m_bBTListenCancelled)
                {
                    if(m_oBTListenThread.ThreadState == System.Threading.ThreadState.AbortRequested) { break; }

                    if (m_bIsConnected && m_oInputStream != null)
                    {
                        // Read blocks until data arrives or the socket closes; closing the socket
                        // from Disconnect is what ends the loop.
                        var nLen = m_oInputStream.Read(oBuffer, 0, 1024);
                        if (nLen > 0)
                        {
                            if (MessageReceived != null) { MessageReceived(this, new MessageReceivedArgs(oBuffer, nLen)); }
                        }
                        else
                        {
                            App.e("BrimetoBluetoothCommunicatorDroid.BTListenerThread", "BT Input Stream length = -1");

                            if (!m_bBTListenCancelled) { ConnectionState = ConnectionState.SensorConnectionError; }
                            break;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                App.e("BrimetoBluetoothCommunicatorDroid.BTListenerThread", e);

                if (!m_bBTListenCancelled) { ConnectionState = ConnectionState.SensorConnectionError; }
            }
        }

        public void Dispose()
        {
            try { Disconnect(); }
            catch (System.Exception e) { App.e("BrimetoBluetoothCommunicatorDroid.Dispose", e); }
        }
    }

    /// <summary>
    /// Base reader for the positioning receiver; the virtual members are no-op defaults, and the
    /// shared methods handle login freshness and conversion into the chosen map coordinate system.
    /// </summary>
    public class BrimetoSensorReader
    {
        public enum BrimetoConnectionType
        {
            Usb,
            Internal,
            BluetoothSocket,
            /// <summary>
            /// Explicit value, so the numbers of the earlier members are not affected by it.
            /// </summary>
            AndroidService = 15,
        };
        
        public enum BrimetoDriverType
        {
            Catalyst,
            BrimetoGNSS
        };

        public const string TMM_LOGIN_INTENT_PACKAGE = "com.brimeto.tmm.LOGIN";
        public const string TMM_PARAM_APPLICATION_ID = "applicationID";
        public const string TMM_PARAM_NO_INSTALL = "noInstall";
        public const string TMM_RESULT_EXTRA_TID = "accountTID";

        public const int TMM_ACTION_REQUEST_LOGIN = 1;

        private static BrimetoSensorReader g_oMgr = null;
        /// <summary>
        /// Lazy singleton that always creates the Android subclass; it has no lock, so the first
        /// call should come from one thread.
        /// </summary>
        public static BrimetoSensorReader get()
        {
            if (g_oMgr == null)
            {
                g_oMgr = new PointManVS.Droid.brimeto.BrimetoSensorReaderDroid();
            }
            return g_oMgr;
        }

        protected LocationListener m_oListener = null;

        protected const string m_szAppGUID = "YOUR_BRIMETO_APP_GUID";
        protected string m_szDeviceName = "Brimeto Receiver";

        //User information
        protected string m_szBrimetoID = null;
        protected string m_szBrimetoUsername = null;

        //Receiver information
        protected string m_szProvider = null;

        //The following settings are copies of app cached settings
        protected string m_szCurrentDiffProfile = "None";

        /// <summary>
        /// Id of the search report that serves coordinate system rows; the queries below read
        /// columns 3 (name) and 4 (WKT) of its rows.
        /// </summary>
        protected const string m_szEPSGSearchID = "2f21d051-fcba-4550-a770-373ed3db8e63";
        protected bool m_bIsTransformEnabled = false;
        protected string m_szCurrentInputEPSG = null;
        protected string m_szCurrentInputWKT = null;
        protected Proj4Transform m_oEPSGTran = null;
        protected Proj4Transform m_oEPSGTranRev = null;

        public BrimetoSensorReader()
        {
        }

        public virtual bool start(BrimetoConnectionType oBrimetoConnectionType, string szDeviceName, LocationListener oListener)
        {
            return true;
        }

        public virtual bool isConnected()
        {
            return false;
        }

        public virtual bool isPausedFeed()
        {
            return false;
        }

        public virtual bool PauseFeed(bool bPauseFeed)
        {
            return false;
        }

        public virtual void stop()
        {
        }

        public virtual bool verifyBrimetoLogin()
        {
            return false;
        }

        public virtual bool isLicenseConnectorInitialized()
        {
            return false;
        }

        public virtual void setBrimetoID(string szBrimetoID)
        {
            m_szBrimetoID = szBrimetoID;
        }

        public virtual void setBrimetoUsername(string szBrimetoUsername)
        {
            m_szBrimetoUsername = szBrimetoUsername;
        }

        /// <summary>
        /// Returns true when no user ID is stored, no refresh timestamp exists, or an error occurs;
        /// false only while the last refresh is still within the wait period.
        /// </summary>
        public bool loginRefreshRequired()
        {
            var bResult = true;
            try
            {
                var oSettings = App.@get().getAppSettings();
                if (!string.IsNullOrEmpty(oSettings.GetBrimetoUserID()))
                {
                    var nLastRefresh = oSettings.GetBrimetoLoginRefreshTimestamp();
                    if (nLastRefresh != long.MinValue)
                    {
                        var lDuration = utils.StrUtils.ToUnixTimestamp(DateTime.UtcNow);
                        //Normal 20-day check
                        var nRefreshWait = 1728000;
                        if (oSettings.m_nAppMode == 1) { nRefreshWait = 1800; }
                        else if (oSettings.m_nAppMode == 2) { nRefreshWait = 60; }

                        if (lDuration - nLastRefresh < nRefreshWait) { bResult = false; }
                    }
                }
            }
            catch (System.Exception e)
            {
                App.e("BrimetoSensorReader.loginRefreshRequired", e);
            }
            return bResult;
        }

        public string getBrimetoAppGUID() { return m_szAppGUID; }
        public string getSensorName() { return m_szDeviceName; }
        public string getBrimetoUsername() { return m_szBrimetoUsername; }

        /// <summary>
        /// Empty WKT clears the transform. Forward and reverse transforms are both built before the
        /// old ones are replaced, so a failure leaves the current pair untouched.
        /// </summary>
        protected bool setInputEPSG(string szEPSGName, string szEPSGWKT)
        {
            try
            {
                var oProj4 = Proj4.get();
                // Every transform use locks the shared Proj4 instance, so the swap here cannot
                // race transformToMapLocation.
                lock (oProj4)
                {

                    Proj4Transform oInputTran = null;
                    Proj4Transform oInputTranRev = null;
                    if (string.IsNullOrEmpty(szEPSGWKT))
                    {
                        szEPSGName= null;
                        szEPSGWKT = null;
                    }
                    else
                    {
                        // Forward transform from the input system to WGS84 (EPSG:4326).
                        oInputTran = oProj4.NewTransform(szEPSGWKT, "EPSG:4326");
                        if (oInputTran == null) { return false; }
                        oInputTranRev = oProj4.NewTransform("EPSG:4326", szEPSGWKT);
                        if (oInputTranRev == null) { return false; }
                    }

                    // The old transforms are disposed only after both new ones have been built.
                    if (m_oEPSGTran != null) { m_oEPSGTran.Dispose(); }
                    if (m_oEPSGTranRev != null) { m_oEPSGTranRev.Dispose(); }
                    m_oEPSGTran = oInputTran;
                    m_oEPSGTranRev = oInputTranRev;
                    m_szCurrentInputEPSG = szEPSGName;
                    m_szCurrentInputWKT = szEPSGWKT;
                }
                return true;
            }
            catch (Exception e)
            {
                App.e("BrimetoSensorReader.setInputEPSG", e);
            }
            return false;
        }

        public bool hasInputEpsg() { return m_oEPSGTran != null; }

        public Proj4Transform getEpsgTransform() { return m_oEPSGTran; }
        public Proj4Transform getEpsgTransformRev() { return m_oEPSGTranRev; }

        /// <summary>
        /// Caches the coordinate system list, 50 rows sorted by name, from the first page; true
        /// only when both the report and the search return data.
        /// </summary>
        public bool fetchBrimetoEPSGList()
        {
            var bRet = false;
            try
            {
                var oAppData = AppData.get();
                if (oAppData.GetSearchReport(m_szEPSGSearchID, "Local", true, null) != null)
                {
                    var szTerms = "{ \"sort\": \"Name\", \"sort_dir\": \"asc\", \"terms\": [{ \"column\": \"Name\", \"term\": \"\", \"op\": \"like\" }] }";
                    var szFieldList = @"p3";
                    var nPage = 0;
                    var nPageLength = 50;
                    bRet = oAppData.GetSearch(m_szEPSGSearchID, "Local", szTerms, szFieldList, null, nPage, nPageLength, true, false, null) != null;
                }
            }
            catch (System.Exception e)
            {
                App.e("BrimetoSensorReader.fetchBrimetoEPSGList", e);
            }
            return bRet;
        }

        /// <summary>
        /// Local-only probe with an empty Datum_EPSG term and one row; a non-null result counts as
        /// cached.
        /// </summary>
        public bool isEPSGSearchReportCached()
        {
            var bIsCached = false;
            try
            {
                var oAppData = AppData.get();
                var szTerms = "{ \"sort\":\"Name\",\"sort_dir\":\"asc\",\"terms\":[{ \"column\":\"Datum_EPSG\",\"term\":\"\",\"op\":\"eq\"}]}";
                var szFieldList = @"p3";
                var nPage = 0;
                var nPageLength = 1;
                bIsCached = oAppData.GetSearchLocal(m_szEPSGSearchID, "Local", szTerms, szFieldList, null, nPage, nPageLength, null) != null;
            }
            catch (Exception e)
            {
                App.e("BrimetoSensorReader.isEPSGSearchReportCached", e);
            }
            return bIsCached;
        }

        /// <summary>
        /// With no input system the GPS values are copied across unchanged. Otherwise the GPS point
        /// is passed through m_oEPSGTran under the Proj4 lock.
        /// </summary>
        protected void transformToMapLocation(LocationEx oLoc)
        {
            try
            {
                if (!hasInputEpsg())
                {
                    oLoc.setMapAltitude(oLoc.getGpsAltitude());
                    oLoc.setMapElpsAltitude(oLoc.getGpsElpsAltitude());
                    oLoc.setMapLatitude(oLoc.getGpsLatitude());
                    oLoc.setMapLongitude(oLoc.getGpsLongitude());
                }
                else
                {
                    var oProj4 = Proj4.get();
                    lock (oProj4)
                    {
                        oLoc.m_szEpsgName = m_szCurrentInputEPSG;
                        if (oLoc.hasGpsAltitude())
                        {
                            var oAryLatLongAlt = new double[3];
                            oProj4.Transform(m_oEPSGTran, oLoc.getGpsLongitude(), oLoc.getGpsLatitude(), oLoc.getGpsAltitude(), oAryLatLongAlt);
                            // Results outside ±180° longitude or ±85° latitude are treated as
                            // invalid and stored as 0,0,0 rather than as bad coordinates.
                            if (Math.Abs(oAryLatLongAlt[0]) > 180.0 || Math.Abs(oAryLatLongAlt[1]) > 85.0)
                            {
                                oLoc.setMapLongitude(0.0);
                                oLoc.setMapLatitude(0.0);
                                oLoc.setMapAltitude(0.0);
                            }
                            else
                            {
                                oLoc.setMapLongitude(oAryLatLongAlt[0]);
                                oLoc.setMapLatitude(oAryLatLongAlt[1]);
                                oLoc.setMapAltitude(oAryLatLongAlt[2]);
                                // The ellipsoidal height is transformed in a second pass, reusing
                                // the same array, and only its Z value is kept.
                                if (oLoc.hasGpsElpsAltitude())
                                {
                                    oProj4.Transform(m_oEPSGTran, oLoc.getGpsLongitude(), oLoc.getGpsLatitude(), oLoc.getGpsElpsAltitude(), oAryLatLongAlt);
                                    oLoc.setMapElpsAltitude(oAryLatLongAlt[2]);
                                }
                            }
                        }
                        else
                        {
                            // Without altitude a 2D transform is used, and the map altitude fields
                            // are left as they were.
                            var oAryLatLong = new double[2];
                            oProj4.Transform(m_oEPSGTran, oLoc.getGpsLongitude(), oLoc.getGpsLatitude(), oAryLatLong);
                            if (Math.Abs(oAryLatLong[0]) > 180 || Math.Abs(oAryLatLong[1]) > 85)
                            {
                                oLoc.setMapLongitude(0.0);
                                oLoc.setMapLatitude(0.0);
                            }
                            else
                            {
                                oLoc.setMapLongitude(oAryLatLong[0]);
                                oLoc.setMapLatitude(oAryLatLong[1]);
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                App.e("BrimetoSensorReader.setLocationEpsg", e);
            }
        }

        /// <summary>
        /// The datum code is placed straight into the JSON term, so a code holding quotes would
        /// break the query. Returns null when nothing matches.
        /// </summary>
        protected string getInputEPSGName(string szDatumEPSG)
        {
            string szDatumName = null;
            try
            {
                var oAppData = AppData.get();
                var szTerms = "{ \"sort\":\"Name\",\"sort_dir\":\"asc\",\"terms\":[{ \"column\":\"Datum_EPSG\",\"term\":\"" + szDatumEPSG + "\",\"op\":\"eq\"}]}";
                var szFieldList = @"p3";
                var nPage = 0;
                var nPageLength = 1;
                var oRetJson = oAppData.GetSearchLocal(m_szEPSGSearchID, "Local", szTerms, szFieldList, null, nPage, nPageLength, null);
                if (oRetJson != null)
                {
                    var oRows = utils.JsonUtils.getArray(oRetJson, "rows");
                    if (oRows != null && oRows.GetJSONArray(0) != null)
                    {
                        // Column 3 of the first row holds the name.
                        szDatumName = oRows.GetJSONArray(0).GetString(3);
                    }
                }
            }
            catch(Exception e)
            {
                App.e("BrimetoSensorReader.getInputEPSGName", e);
            }
            return szDatumName;
        }

        protected string getInputEPSGWKT(string szDatumEPSG)
        {
            string szDatumWKT = null;
            try
            {
                var oAppData = AppData.get();
                var szTerms = "{ \"sort\":\"Name\",\"sort_dir\":\"asc\",\"terms\":[{ \"column\":\"Datum_EPSG\",\"term\":\"" + szDatumEPSG + "\",\"op\":\"eq\"}]}";
                var szFieldList = @"p3";
                var nPage = 0;
                var nPageLength = 1;
                var oRetJson = oAppData.GetSearchLocal(m_szEPSGSearchID, "Local", szTerms, szFieldList, null, nPage, nPageLength, null);
                if (oRetJson != null)
                {
                    var oRows = utils.JsonUtils.getArray(oRetJson, "rows");
                    if (oRows != null && oRows.GetJSONArray(0) != null)
                    {
                        // Column 4 of the first row holds the WKT passed to setInputEPSG.
                        szDatumWKT = oRows.GetJSONArray(0).GetString(4);
                    }
                }
            }
            catch (Exception e)
            {
                App.e("BrimetoSensorReader.getInputEPSGWKT", e);
            }
            return szDatumWKT;
        }
    }
}
