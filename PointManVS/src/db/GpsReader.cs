/*
 * Keeps one process-wide GPS reader that starts the receiver chosen in the app settings. Every fix
 * goes through onLocationChanged, which records it and passes it to the single current listener.
 * start stops whatever was running, then either registers with LocationManager (internal, linked
 * or mock modes), starts BrimetoSensorReader, or starts the external reader. The flags it sets
 * (m_bIsExternal, m_bIsBrimetoSensor, m_bIsMockLocation) decide which backend stop, isConnected,
 * PauseFeed and getReciverName use. In internal modes, NMEA sentences go through NmeaReader, which
 * calls back onUpdateGPS. Recent accuracy values are kept in a bounded list for getStdDev.
 */
using System;
using System.Collections.Generic;
using PointManVS.Droid.db;
using PointManVS.model;
using PointManVS.brimeto;

namespace PointManVS.db
{
    /// <summary>
    /// Single shared GPS source. It picks the internal, linked, mock, Brimeto or external receiver
    /// from the app settings and forwards fixes to one listener.
    /// </summary>
    public class GpsReader : LocationListener, GpsStatus_Listener, GpsStatus_NmeaListener, NmeaLocationListener
    {
        /// <summary>
        /// The single instance, created lazily by get().
        /// </summary>
        private static GpsReader g_oThis = null;
        protected NmeaReader m_oNmeaReader = new NmeaReader();

        /// <summary>
        /// Copied from the satellite count of each fix that gets past the pause and null checks.
        /// </summary>
        public int m_nFixSatellites;
        /// <summary>
        /// In the plain internal modes this is only updated when the NMEA listener was registered.
        /// Mock and external modes store every non-null fix.
        /// </summary>
        public LocationEx m_oLastLocation = null;
        /// <summary>
        /// Set by start when the local "gps" provider is off. Callers can read it after start
        /// returns false.
        /// </summary>
        public bool m_bLocalGPSDisabled = false;
        /// <summary>
        /// A soft pause for the internal modes: updates keep arriving, but onLocationChanged
        /// discards them while this is true.
        /// </summary>
        public bool m_bLocalPaused = false;

        protected GpsReaderListener m_oListener = null;
        /// <summary>
        /// Accuracy values in arrival order, holding at most MAX_POPULATION entries; the oldest is
        /// dropped first.
        /// </summary>
        protected List<double> m_aAccuracy = null;
        protected bool m_bIsExternal = false;
        protected bool m_bIsMockLocation = false;
        protected bool m_bIsBrimetoSensor = false;
        protected String m_szBlueStarRcvr = null;
        protected ExternalGpsReader m_oExternGps = null;
        /// <summary>
        /// True once updates were requested from LocationManager. For non-external modes
        /// isConnected reports this, and stop uses it to decide whether to unregister.
        /// </summary>
        protected bool m_bLocationMgr = false;
        /// <summary>
        /// Holds the result of addNmeaListener, so stop only removes a listener that was actually
        /// added.
        /// </summary>
        protected bool m_bNmeaLister = false;

        /// <summary>
        /// Device name and type of the running receiver, taken from the settings on a successful
        /// start and emptied by stop. PauseFeed compares them with the settings to detect a changed
        /// configuration.
        /// </summary>
        protected String m_szGpsDeviceName = "";
        protected String m_szGpsDeviceType = "";

        protected const int MAX_POPULATION = 100;

        //////////////////////////////////////////////////////////////////////////////
        //
        //  Constructor/Destructor
        //
        //////////////////////////////////////////////////////////////////////////////

        private GpsReader()
        {
            // The external reader is created once here and reused by every start and stop.
            m_aAccuracy = new List<double>();
            m_oExternGps = new ExternalGpsReaderDroid();
        }
        /// <summary>
        /// Creates the instance on first use; later calls return the same object.
        /// </summary>
        public static GpsReader get()
        {
            if (g_oThis == null)
                g_oThis = new GpsReader();
            return (g_oThis);
        }
        /// <summary>
        /// Returns true when the configured receiver was started. Settings type "Internal" or
        /// "Internal Linked" uses LocationManager, "Mock Location" uses the gps provider, Brimeto
        /// types use BrimetoSensorReader, and any other type uses the external reader.
        /// </summary>
        public bool start(GpsReaderListener oListener)
        {
            try
            {
                m_bLocalPaused = false;
                m_bLocalGPSDisabled = false;

                m_szGpsDeviceName = "";
                m_szGpsDeviceType = "";

                LocationManager oLocMgr = LocationManager.get();

                // A null listener is rejected before stop() runs, so a receiver that is already
                // running keeps going, although the pause flags and device strings above have
                // already been reset.
                if (oListener == null)
                    return (false);
                // stop() clears the listener and the device strings, so both are set again only
                // after it returns.
                stop();
                this.m_oListener = oListener;
                m_bNmeaLister = false;

                m_bIsMockLocation = false;
                m_bIsBrimetoSensor = false;

                // Get the GPS settings and start the specified GPS device
                AppSettings oSettings = App.get().getAppSettings();
                string szGpsType = oSettings.szBluetoothGPSType;
                string szDevice = oSettings.szBluetoothGPS;

                if (szGpsType.Equals("Internal") ||
                    szGpsType.Equals("Internal Linked"))
                {
                    m_bIsExternal = false;
                    if (oLocMgr == null)
                        return (false);

                    oLocMgr.addGpsStatusListener(this);
                    if (szGpsType.Equals("Internal Linked"))
                    {
                        // "Internal Linked" reads the "remote_gps" provider instead of "gps" and
                        // fails if that provider is disabled.
                        if (oLocMgr.isProviderEnabled("remote_gps") == false)
                            throw new Exception("Remote GPS disabled.");
                        // Requests updates at least 500 ms apart with no minimum distance.
                        oLocMgr.requestLocationUpdates("remote_gps", 500L, 0f, this);
                        m_bLocationMgr = true;
                    }
                    else
                    {
                        m_bLocalGPSDisabled = oLocMgr.isProviderEnabled("gps") == false;
                        if (m_bLocalGPSDisabled == true)
                            throw new Exception("Local GPS disabled.");
                        oLocMgr.requestLocationUpdates("gps", 500L, 0f, this);
                        m_bLocationMgr = true;
                    }

                    // NmeaReader is initialised before the NMEA listener is added, so the first
                    // sentence received can already be parsed.
                    m_oNmeaReader.Init(this);

                    m_bNmeaLister = oLocMgr.addNmeaListener(this);

                    App.e("GpsReader.start", "Started Internal GPS");

                    m_szGpsDeviceName = szDevice;
                    m_szGpsDeviceType = szGpsType;

                    return (true);
                }
                else if (App.isAndroid() && szGpsType.Equals("Mock Location"))
                {
                    // Mock mode registers no NMEA listener. Its fixes are still stored in
                    // m_oLastLocation through the m_bIsMockLocation branch of onLocationChanged.
                    // It requests the gps provider every 750 ms.
                    m_bIsMockLocation = true;
                    m_bIsExternal = false;
                    oLocMgr = LocationManager.get();
                    if (oLocMgr == null)
                        return (false);

                    oLocMgr.addGpsStatusListener(this);

                    m_bLocalGPSDisabled = oLocMgr.isProviderEnabled("gps") == false;
                    if (m_bLocalGPSDisabled == true)
                        throw new Exception("Local GPS disabled.");

                    oLocMgr.requestLocationUpdates("gps", 750L, 0f, this);

                    App.e("GpsReader.start", "Started BlueStar GPS");

                    m_bLocationMgr = true;

                    m_szGpsDeviceName = szDevice;
                    m_szGpsDeviceType = szGpsType;

                    return (true);
                }
                else if (App.isAndroid() && RemoteDevices.get().isGpsTypeBrimeto(szGpsType))
                {
                    m_bIsBrimetoSensor = true;
                    m_bIsExternal = true;

                    // If BrimetoSensorReader.get() returns null, start reports false.
                    if (BrimetoSensorReader.get() != null)
                    {
                        BrimetoSensorReader.BrimetoConnectionType nType;
                        // "Brimeto DA1" connects through an Android service; every other Brimeto
                        // type connects over a Bluetooth socket.
                        if (szGpsType.Equals("Brimeto DA1"))
                        {
                            nType = BrimetoSensorReader.BrimetoConnectionType.AndroidService;
                        }
                        else
                        {
                            nType = BrimetoSensorReader.BrimetoConnectionType.BluetoothSocket;
                        }

                        bool bStarted = BrimetoSensorReader.get().start(nType, szDevice, this);

                        if (bStarted == true)
                        {
                            m_szGpsDeviceName = szDevice;
                            m_szGpsDeviceType = szGpsType;
                        }

                        return (bStarted);
                    }
                    else
                        return (false);
                }
                // Any type not matched above falls through to the external reader.
                m_bIsExternal = true;
                bool bResult = m_oExternGps.start(this);
                if (bResult == true)
                {
                    m_szGpsDeviceName = szDevice;
                    m_szGpsDeviceType = szGpsType;
                }
                return (bResult);
            }
            catch (Exception ex)
            {
                App.e("GpsReader.start", ex);
            }
            // Reached only when an exception was thrown. Emptying the name means a later
            // PauseFeed(false) sees a mismatch with a non-empty configured device and calls start
            // again.
            m_szGpsDeviceName = "";
            return (false);
        }
        /// <summary>
        /// For non-external modes this reports whether location updates were requested, not whether
        /// fixes are arriving.
        /// </summary>
        public bool isConnected()
        {
            try
            {
                if (m_bIsExternal == false)
                    return (m_bLocationMgr);
                if (m_bIsBrimetoSensor == true)
                    return (BrimetoSensorReader.get().isConnected());
                return (this.m_oExternGps.isConnected());
            }
            catch (Exception ex)
            {
                App.e("GpsReader.isConnected", ex);
            }
            return (false);
        }
        /// <summary>
        /// If not bPauseFeed and the GPS is different than the configuration then 
        /// restart it and return.  Otherwise pause or unpause as requested.  
        /// This function should start and stop the GPS Reader depending on the
        /// configuration anytime specified.
        /// </summary>
        /// <param name="bPauseFeed"></param>
        /// <returns></returns>
        public bool PauseFeed(bool bPauseFeed, GpsReaderListener oListener)
        {
            try
            {
                // Don't start the feed if already paused.
                if (bPauseFeed == false)
                {
                    AppSettings oSettings = App.get().getAppSettings();
                    String szNewDeviceName = oSettings.szBluetoothGPS;
                    String szDeviceType = oSettings.szBluetoothGPSType;

                    // If the GPS configured does not match the current configured then restart the GPS.
                    // Note:  This works because we always call this method on both start and stop.  
                    //        Hence the GPS will always be correcly configured when the Surverying Page
                    //        becomes visable.
                    if (szNewDeviceName.Equals(m_szGpsDeviceName) == false ||
                        szDeviceType.Equals(m_szGpsDeviceType) == false)
                    {
                        return (start(oListener));
                    }
                }
                //
                //  Continue as long as we are still connected.
                //
                if (m_bIsExternal == false)
                {
                    // In internal modes, pausing drops the listener and raises m_bLocalPaused but
                    // leaves the location updates registered. Returns false when no updates were
                    // requested.
                    if (m_bLocationMgr == true)
                    {
                        if (bPauseFeed == true)
                        {
                            m_oListener = null;
                            m_bLocalPaused = true;
                        }
                        else
                        {
                            m_oListener = oListener;
                            m_bLocalPaused = false;
                        }

                        App.e("GpsReader.PauseFeed.stop", "Stopped Internal GPS");

                        return (true);
                    }
                }
                else
                {
                    // External readers are paused by their own backend. The listener is replaced
                    // even when pausing, unlike the internal path, which clears it.
                    if (m_bIsBrimetoSensor == true)
                    {
                        m_oListener = oListener;
                        return (BrimetoSensorReader.get().PauseFeed(bPauseFeed));
                    }
                    else
                    {
                        m_oListener = oListener;
                        return (this.m_oExternGps.PauseFeed(bPauseFeed));
                    }
                }
            }
            catch (Exception ex)
            {
                App.e("GpsReader.isPaused", ex);
            }
            return (false);
        }
        //////////////////////////////////////////////////////////////////////////////
        //
        //  Called from NmeaListener
        //
        //////////////////////////////////////////////////////////////////////////////

        public void onNmeaReceived(long nTime, string szNmea)
        {
            // Each sentence goes to NmeaReader, which calls onUpdateGPS when it has built a
            // location.
            m_oNmeaReader.ParseNmeaMessage(szNmea);
        }
        //////////////////////////////////////////////////////////////////////////////
        //
        //  Called from NmeaReader
        //
        //////////////////////////////////////////////////////////////////////////////

        public void onUpdateGPS(LocationEx oLocation)
        {
            // Fixes built from NMEA take the same path as LocationManager fixes.
            onLocationChanged(oLocation);
        }
        //////////////////////////////////////////////////////////////////////////////
        //
        //  Called from NmeaReader
        //
        //////////////////////////////////////////////////////////////////////////////

        public void onGGA(String szGGA)
        {
        }

        //////////////////////////////////////////////////////////////////////////////
        //
        //  Stop the GPS Receiver
        //
        //////////////////////////////////////////////////////////////////////////////

        public void stop()
        {
            // If the internal mode never requested updates, only the fields below are reset.
            try
            {
                if (m_bIsExternal == false)
                {
                    if (m_bLocationMgr == true)
                    {
                        LocationManager oLocMgr = LocationManager.get();
                        if (m_bNmeaLister)
                        {
                            oLocMgr.removeNmeaListener(this);
                        }
                        oLocMgr.removeGpsStatusListener(this);
                        oLocMgr.removeUpdates(this);
                        
                        App.e("GpsReader.stop", "Stopped Internal GPS");
                    }
                }
                else
                {
                    if (m_bIsBrimetoSensor == true)
                        BrimetoSensorReader.get().stop();
                    else
                        m_oExternGps.stop();
                }
                // These resets run for every mode, so after stop the device strings are empty and
                // PauseFeed(false) restarts on its next call.
                this.m_bLocalPaused = false;
                this.m_oListener = null;
                m_bLocationMgr = false;
                m_szGpsDeviceName = "";
                m_szGpsDeviceType = "";
            }
            catch (Exception ex)
            {
                App.e("GpsReader.stop", ex);
            }
        }
        //////////////////////////////////////////////////////////////////////////////
        //
        //  Internal GPS Callbacks
        //
        //////////////////////////////////////////////////////////////////////////////

        public void onLocationChanged(LocationEx oLocation)
        {
            // Order of steps: drop the fix while paused, forward a null fix as null, store the
            // last location by mode, record accuracy, copy the satellite count, then notify the
            // listener.
            try
            {
                if (m_bLocalPaused)
                    return;

                // The listener receives null so it can show that no fix is available; nothing else
                // is updated.
                if (oLocation == null)
                {
                    if (m_oListener != null)
                        m_oListener.onUpdateGPS(null);
                    App.e("GpsReader.onLocationChanged", "null location");
                    return;
                }
                else if (m_bIsMockLocation == true)
                    m_oLastLocation = oLocation;
                else if (m_bIsExternal == false)
                {
                    if (this.m_bNmeaLister == true)
                        m_oLastLocation = oLocation;
                }
                else
                    m_oLastLocation = oLocation;

                if (oLocation.hasAccuracy())
                {
                    // When 100 values are held, the oldest is removed first, so the 101st fix
                    // replaces the 1st.
                    if (m_aAccuracy.Count >= MAX_POPULATION)
                        m_aAccuracy.RemoveAt(0);
                    m_aAccuracy.Add(oLocation.getAccuracy());
                }
                m_nFixSatellites = oLocation.m_nSatalites;
                if (m_oListener != null)
                    m_oListener.onUpdateGPS(oLocation);
            }
            catch (Exception ex)
            {
                App.e("GpsReader.onLocationChanged", ex);
            }
        }
        public void onGpsStatusChanged(int nEvent)
        {
        }
        /// <summary>
        /// Picks the name by mode in order: the stored m_szBlueStarRcvr in mock mode when it is
        /// set, then the device name for internal modes, then the Brimeto sensor, then the external
        /// device. Errors leave it as an empty string.
        /// </summary>
        public string getReciverName()
        {
            String szReceiver = "";
            try
            {
                if (m_bIsMockLocation == true && m_szBlueStarRcvr != null)
                {
                    szReceiver = m_szBlueStarRcvr;
                }
                else if (m_bIsExternal == false)
                {
                    szReceiver = AppData.getDeviceName();
                }
                else if (m_bIsBrimetoSensor == true)
                {
                    szReceiver = BrimetoSensorReader.get().getSensorName();
                }
                else
                {
                    szReceiver = this.m_oExternGps.getDeviceName();
                }
            }
            catch (Exception ex)
            {
                App.e("GpsReader.getReciverName", ex);
            }
            return (szReceiver);
        }
        /// <summary>
        /// Returns how many standard deviations the newest accuracy value is from the mean of all
        /// held values, or NaN when fewer than 3 are held. For example, values 4, 6 and 8 give mean
        /// 6 and deviation 2, so the newest value gives |8-6|/2 = 1.
        /// </summary>
        public double getStdDev()
        {
            if (m_aAccuracy == null || m_aAccuracy.Count < 3)
                return (Double.NaN);
            double a = m_aAccuracy[m_aAccuracy.Count - 1];
            double std = StdDev(m_aAccuracy, m_aAccuracy.Count);
            double mean = Mean(m_aAccuracy, m_aAccuracy.Count);
            return (Math.Abs(a - mean) / std);
        }
        /// <summary>
        /// Arithmetic mean of the first nLen values, or NaN when nLen is below 2.
        /// </summary>
        protected double Mean(List<double> data, int nLen)
        {
            double mean = 0;
            if (nLen < 2)
                return (Double.NaN);
            for (int i = 0; i < nLen; i++)
            {
                mean += data[i];
            }

            return mean / nLen;
        }
        /// <summary>
        /// Two-pass sample standard deviation: the mean first, then the squared differences divided
        /// by nLen-1.
        /// </summary>
        protected double StdDevMean(List<double> data, int nLen)
        {
            // Work out the Mean of the Data Set

            double mean = 0.0;
            if (nLen < 2)
                return (Double.NaN);
            for (int i = 0; i < nLen; i++)
            {
                mean += data[i];
            }
            mean = mean / nLen;

            // Now work out the SD

            double sumOfSquaresOfDifferences = 0.0;
            for (int i = 0; i < nLen; i++)
            {
                double val = data[i] - mean;
                sumOfSquaresOfDifferences += val * val;
            }

            // Work out Variance, SD is the Sqrt of Variance
            return Math.Sqrt(sumOfSquaresOfDifferences / (nLen - 1));
        }
        /// <summary>
        /// One-pass running sample standard deviation. M is the running mean and S the running sum
        /// of squared differences. For 4, 6, 8: M=4,S=0; then M=5,S=2; then M=6,S=8; result
        /// sqrt(8/2) = 2.
        /// </summary>
        protected double StdDev(List<double> data, int nLen)
        {
            if (nLen < 2)
                return (Double.NaN);
            double M = data[0];
            double S = 0;
            for (int k = 1; k < nLen; k++)
            {
                double MNext = M + (data[k] - M) / (k + 1);
                S += (data[k] - M) * (data[k] - MNext);
                M = MNext;
            }
            return (Math.Sqrt(S / (nLen - 1)));
        }
        /// <summary>
        /// Provider and status callbacks are accepted and ignored.
        /// </summary>
        public void onStatusChanged(string provider, int status, object extras)
        {
        }
        public void onProviderEnabled(string provider)
        {
        }
        public void onProviderDisabled(string provider)
        {
        }
    }
}
