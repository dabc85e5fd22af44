using System;
using System.Collections.Generic;
using System.Linq;

using Android.Bluetooth;
using Android.Content;

using Brimeto.Ssi;
using Brimeto.Ssi.Connection;
using Brimeto.Ssi.DriverCommon;
using Brimeto.Ssi.DriverCommon.Connection;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.DriverManagement.Android;
using Brimeto.Ssi.Interfaces.Gnss;
using Brimeto.Ssi.Interfaces.Gnss.Positioning;

using PointManVS.brimeto;
using PointManVS.db;
using PointManVS.model;

using Xamarin.Forms;

namespace PointManVS.Droid.brimeto
{
    /// <summary>
    /// Brimeto receiver through the SSI driver management: the first driver whose sensor supports
    /// the connection is created and connected (the Android service for the DA1, a Bluetooth
    /// socket to the paired receiver otherwise), its positioning is started, and each epoch of
    /// observations is passed on as a LocationEx, as the other GPS readers do.
    /// </summary>
    class BrimetoSensorReaderDroid : BrimetoSensorReader
    {
        protected ISensor m_oSensor = null;
        protected SsiPositioningBase m_oPositioning = null;
        protected BrimetoBluetoothCommunicatorDroid m_oCommunicator = null;
        protected bool m_bPausedFeed = false;
        /// <summary>
        /// Set once the settings have been read. Later changes to the settings are not read again.
        /// </summary>
        protected bool m_bLicenseConnectorInitialized = false;

        public BrimetoSensorReaderDroid()
        {
        }

        #region Login

        /// <summary>
        /// Loads the Brimeto account id and user name kept in the settings, once.
        /// </summary>
        protected void initLicenseConnector()
        {
            try
            {
                if (!m_bLicenseConnectorInitialized)
                {
                    AppSettings oSettings = App.get().getAppSettings();
                    // Only null values come from the settings. setBrimetoID and setBrimetoUsername
                    // run this first, so their value then replaces what the settings gave.
                    if (m_szBrimetoID == null)
                        m_szBrimetoID = oSettings.GetBrimetoUserID();
                    if (m_szBrimetoUsername == null)
                        m_szBrimetoUsername = oSettings.GetBrimetoUsername();
                    // The flag is set even when both values stayed null. An exception leaves it
                    // false, so the next call reads again.
                    m_bLicenseConnectorInitialized = true;
                }
            }
            catch (Exception e)
            {
                App.e("BrimetoSensorReaderDroid.initLicenseConnector", e);
            }
        }

        public override bool isLicenseConnectorInitialized()
        {
            return m_bLicenseConnectorInitialized;
        }

        /// <summary>
        /// True when a Brimeto account id (the TID of the Brimeto login) is known.
        /// </summary>
        public override bool verifyBrimetoLogin()
        {
            initLicenseConnector();
            // An empty id counts as no login.
            return !string.IsNullOrEmpty(m_szBrimetoID);
        }

        public override void setBrimetoID(string szBrimetoID)
        {
            initLicenseConnector();
            base.setBrimetoID(szBrimetoID);
        }

        public override void setBrimetoUsername(string szBrimetoUsername)
        {
            initLicenseConnector();
            base.setBrimetoUsername(szBrimetoUsername);
        }

        #endregion

        #region Sensor

        /// <summary>
        /// szDeviceName is the paired Bluetooth receiver (name or address) for a Bluetooth socket.
        /// Returns false when no driver connects; the reason is logged.
        /// </summary>
        public override bool start(BrimetoConnectionType oBrimetoConnectionType, string szDeviceName, LocationListener oListener)
        {
            try
            {
                // Stopping first means a repeated start never leaves an earlier sensor,
                // communicator or event handler attached.
                stop();
                m_oListener = oListener;
                // A new start always resumes the feed.
                m_bPausedFeed = false;
                if (!string.IsNullOrEmpty(szDeviceName))
                    m_szDeviceName = szDeviceName;

                ConnectionType eConnectionType;
                IConnectionParameter oParameter;
                if (oBrimetoConnectionType == BrimetoConnectionType.AndroidService)
                {
                    eConnectionType = ConnectionType.AndroidService0;
                    ConnectionParameterAndroidServiceSettings oService = new ConnectionParameterAndroidServiceSettings();
                    oService.Context = (Context)App.get().getContext();
                    oParameter = oService;
                }
                else
                {
                    eConnectionType = ConnectionType.Communicator;
                    // The Bluetooth socket is opened before a driver is chosen. If it does not
                    // connect, start returns false and no sensor exists.
                    m_oCommunicator = new BrimetoBluetoothCommunicatorDroid(findBondedDevice(szDeviceName));
                    if (!m_oCommunicator.Connect())
                        throw new Exception("Cannot connect to the Brimeto receiver " + szDeviceName);
                    ConnectionParameterCommunicator oLink = new ConnectionParameterCommunicator();
                    oLink.Communicator = m_oCommunicator;
                    oParameter = oLink;
                }

                m_oSensor = createSensor(eConnectionType);
                if (m_oSensor == null)
                    throw new Exception("No Brimeto driver for " + eConnectionType.ToString());
                ConnectionSettings oSettings = new ConnectionSettings();
                oSettings.ConnectionParameters = new IConnectionParameter[] { oParameter };
                m_oSensor.Connect(oSettings);

                m_oPositioning = m_oSensor.GetInterface<SsiPositioningBase>();
                if (m_oPositioning == null)
                    throw new Exception("The Brimeto receiver has no positioning.");
                // The handler is attached before positioning starts so the first epoch is not
                // lost.
                m_oPositioning.NewPositioningObservations += onNewPositioningObservations;
                m_oPositioning.StartPositioning(new PositioningSettings());
                App.e("BrimetoSensorReaderDroid.start", "Started Brimeto receiver " + m_szDeviceName);
                return true;
            }
            catch (Exception e)
            {
                App.e("BrimetoSensorReaderDroid.start", e);
                // stop releases whatever part was already set up, so a failed start leaves nothing
                // connected.
                stop();
            }
            return false;
        }

        /// <summary>
        /// The bonded device whose name or address is szDevice, as ExternalGpsReaderDroid matches
        /// it.
        /// </summary>
        protected BluetoothDevice findBondedDevice(string szDevice)
        {
            BluetoothAdapter oAdapter = BluetoothAdapter.DefaultAdapter;
            if (oAdapter == null)
                throw new Exception("Bluetooth hardware not found.");
            foreach (BluetoothDevice oDevice in oAdapter.BondedDevices)
            {
                // The name or address must match exactly. A null szDevice never matches and ends
                // in the not-found exception.
                if (szDevice != null && (szDevice.Equals(oDevice.Name) || szDevice.Equals(oDevice.Address)))
                    return oDevice;
            }
            throw new Exception("Paired bluetooth gps device not found.");
        }

        /// <summary>
        /// The sensor of the first loaded driver that supports eConnectionType; the sensors of the
        /// other drivers are disposed.
        /// </summary>
        protected ISensor createSensor(ConnectionType eConnectionType)
        {
            // The order of ListDrivers decides which driver wins when several support the
            // connection.
            foreach (IDriverInformation oInfo in DriverManager.ListDrivers())
            {
                ISensor oSensor = null;
                try
                {
                    // A driver whose creation or query throws is logged and skipped.
                    oSensor = DriverManager.CreateDriver(oInfo.UniqueId, null).CreateSensor();
                    SensorBase oBase = oSensor as SensorBase;
                    if (oBase != null && oBase.ListSupportedConnectionTypes().Contains(eConnectionType))
                    {
                        App.e("BrimetoSensorReaderDroid.createSensor", oInfo.DisplayName + " " + oInfo.Version);
                        return oSensor;
                    }
                }
                catch (Exception e)
                {
                    App.e("BrimetoSensorReaderDroid.createSensor", e);
                }
                // Every sensor that is not returned is disposed, also after an exception.
                if (oSensor != null)
                    oSensor.Dispose();
            }
            return null;
        }

        /// <summary>
        /// One epoch of the receiver: coordinates (radians, ellipsoidal height) and what else it
        /// reports go into a LocationEx, which gets the geoid, projection and site of the
        /// LocationManager and goes to the listener on the main thread.
        /// </summary>
        protected void onNewPositioningObservations(object oSender, PositioningObservationEventArgs oArgs)
        {
            try
            {
                // While paused, or with no listener, the epoch is dropped. An epoch without
                // coordinates is also dropped.
                if (m_bPausedFeed || m_oListener == null)
                    return;
                IObservationContainer oObs = oArgs.GetObservations();
                ICoordinateObservation oCoord = oObs.GetObservation<ICoordinateObservation>(ObservationType.Coordinate);
                if (oCoord == null || oCoord.Coordinates == null)
                    return;

                LocationEx oLoc = new LocationEx(m_szDeviceName);
                Coordinates oCoordinates = oCoord.Coordinates;
                // Radians to degrees: 0.5 rad gives 28.6479°.
                oLoc.setGpsLatitude(oCoordinates.Latitude * 180.0 / Math.PI);
                oLoc.setGpsLongitude(oCoordinates.Longitude * 180.0 / Math.PI);
                oLoc.setGpsElpsAltitude(oCoordinates.Height);
                // Without an undulation the altitude is the ellipsoidal height. With one it is the
                // height minus the undulation, so 250.0 m - 47.5 m gives 202.5 m.
                oLoc.setGpsAltitude(oCoordinates.Height);

                GeoidUndulationObservation oGeoid = oObs.GetObservation<GeoidUndulationObservation>(ObservationType.GeoidUndulation);
                if (oGeoid != null)
                {
                    oLoc.m_dGeoidalUndulation = oGeoid.Undulation;
                    oLoc.setGpsAltitude(oCoordinates.Height - oGeoid.Undulation);
                }
                SolutionTypeObservation oSolution = oObs.GetObservation<SolutionTypeObservation>(ObservationType.SolutionType);
                if (oSolution != null)
                    oLoc.m_nFixType = getFixType(oSolution.SolutionType);
                SatellitesObservation oSatellites = oObs.GetObservation<SatellitesObservation>(ObservationType.Satellites);
                if (oSatellites != null)
                    oLoc.m_nSatalites = oSatellites.SatellitesUsed;
                GpsTimeObservation oTime = oObs.GetObservation<GpsTimeObservation>(ObservationType.GpsTime);
                if (oTime != null)
                    oLoc.setTime(new DateTimeOffset(oTime.Time.ToUniversalTime()).ToUnixTimeSeconds());
                DilutionOfPrecisionObservation oDop = oObs.GetObservation<DilutionOfPrecisionObservation>(ObservationType.DilutionOfPrecision);
                if (oDop != null)
                {
                    oLoc.m_dHDOP = oDop.Hdop;
                    oLoc.m_dVDOP = oDop.Vdop;
                    oLoc.m_dPDOP = oDop.Pdop;
                }
                PrecisionObservation oPrecision = oObs.GetObservation<PrecisionObservation>(ObservationType.Precision);
                if (oPrecision != null)
                {
                    oLoc.m_dAccuracy = oPrecision.Horizontal;
                    oLoc.m_dVertAccuracy = oPrecision.Vertical;
                }
                CorrectionAgeObservation oAge = oObs.GetObservation<CorrectionAgeObservation>(ObservationType.CorrectionAge);
                if (oAge != null)
                    oLoc.m_dDiffAge = oAge.Age.TotalSeconds;

                // The listener is captured now, so a later start that replaces m_oListener does
                // not change who receives this epoch.
                LocationListener oListener = m_oListener;
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // Geoid, EPSG and site are set on the main thread, always before the
                        // listener sees the location.
                        LocationManager.get().setGeoidCorrection(oLoc, true);
                        LocationManager.get().setLocationEpsg(oLoc);
                        LocationManager.get().setLocationCalibrationSite(oLoc);
                        oListener.onLocationChanged(oLoc);
                    }
                    catch (Exception e)
                    {
                        App.e("BrimetoSensorReaderDroid.onUpdateGPS", e);
                    }
                });
            }
            catch (Exception e)
            {
                App.e("BrimetoSensorReaderDroid.onNewPositioningObservations", e);
            }
        }

        /// <summary>
        /// The LocationEx fix type of an SSI solution type.
        /// </summary>
        protected static int getFixType(SolutionType eSolution)
        {
            // Fixed and RtkFixed both map to RTK. Any other solution type maps to plain GPS.
            switch (eSolution)
            {
                case SolutionType.Fixed:
                case SolutionType.RtkFixed:
                    return LocationEx.FIX_GPS_RTK;
                case SolutionType.Float:
                    return LocationEx.FIX_GPS_RTK_FLOAT;
                case SolutionType.Code:
                    return LocationEx.FIX_GPS_DIFF;
                default:
                    return LocationEx.FIX_GPS;
            }
        }

        public override bool isConnected()
        {
            return m_oSensor != null && m_oSensor.ConnectionState == ConnectionState.Connected;
        }

        public override bool isPausedFeed()
        {
            // A disconnected reader never reports paused, even when the flag is still set.
            return isConnected() && m_bPausedFeed;
        }

        /// <summary>
        /// While paused the receiver stays connected and its positions are dropped.
        /// </summary>
        public override bool PauseFeed(bool bPauseFeed)
        {
            // When not connected, the flag stays unchanged and false is returned.
            if (!isConnected())
                return false;
            m_bPausedFeed = bPauseFeed;
            App.e("BrimetoSensorReaderDroid.PauseFeed", "Feed: " + bPauseFeed.ToString());
            return true;
        }

        public override void stop()
        {
            try
            {
                if (m_oPositioning != null)
                {
                    // The handler is removed first so no epoch arrives while the sensor is torn
                    // down.
                    m_oPositioning.NewPositioningObservations -= onNewPositioningObservations;
                    m_oPositioning = null;
                }
                if (m_oSensor != null)
                {
                    // Disconnect runs only on a connected sensor. Dispose runs in every case.
                    if (m_oSensor.ConnectionState == ConnectionState.Connected)
                        m_oSensor.Disconnect();
                    m_oSensor.Dispose();
                    m_oSensor = null;
                    App.e("BrimetoSensorReaderDroid.stop", "Stopped Brimeto receiver");
                }
                if (m_oCommunicator != null)
                {
                    // The communicator is disposed after the sensor that used it.
                    m_oCommunicator.Dispose();
                    m_oCommunicator = null;
                }
            }
            catch (Exception e)
            {
                App.e("BrimetoSensorReaderDroid.stop", e);
            }
        }

        #endregion
    }
}
