/*
 * Android implementation of the app's LocationManager, fed by the platform GPS provider. The first
 * listener registered through requestLocationUpdates triggers Start on the main thread, and
 * removing the last listener triggers Stop. Fixes arrive either as platform Location objects in
 * OnLocationChanged(Location) or, in plain internal mode, as NMEA sentences that NmeaReader turns
 * into LocationEx objects through onUpdateGPS. After the first NMEA fix, m_bNmeaCapture stops the
 * platform path from delivering fixes, though that path still records m_oLastLocation. Delivered
 * fixes receive geoid, EPSG and calibration corrections, and their accuracies go into a rolling
 * window of 100 used by getStdDev.
 */
using System;
using System.Collections.Generic;
using Android.Locations;
using PointManVS.db;
using PointManVS.model;
using Android.Content;
using Android.OS;
using Android.Bluetooth;
using System.Collections.Concurrent;
using Java.Math;
using Xamarin.Forms;

namespace PointManVS.Droid.db
{
	class LocationManagerDroid : PointManVS.db.LocationManager, NmeaLocationListener, GpsStatus.IListener, GpsStatus.INmeaListener, Android.Locations.ILocationListener
	{
        protected bool m_bRunning;
        protected Android.Locations.LocationManager m_oLocationMgr;
        protected String m_szProvider;
        protected bool m_bNmeaCapture;
        protected bool m_bNmeaLister;
        protected NmeaReader m_oNmeaReader = new NmeaReader();
        protected String m_szGpsDeviceName = "";

        /// <summary>
        /// Set from satellite status events, from NMEA fixes, or from mock-provider extras,
        /// whichever ran last.
        /// </summary>
        public int m_nFixSatellites;
        public Android.Locations.Location m_oLastLocation;
        public bool m_bLocalGPSDisabled;
        public bool m_bLocalPaused;
        /// <summary>
        /// Rolling window of recent horizontal accuracies; once MAX_POPULATION values are held, the
        /// oldest is dropped before each add.
        /// </summary>
        protected List<double> m_aAccuracy;

        protected bool m_bIsExternal;
        protected bool m_bIsMockLocation;
        protected String m_szBlueStarRcvr;
        protected const int MAX_POPULATION = 100;

		public LocationManagerDroid()
		{
            m_aAccuracy = new List<double>();
        }
        
        /// <summary>
        /// Removing before adding keeps each listener in the list once and moves it to the end.
        /// m_bRunning becomes true only at the end of Start, so calls made before the posted Start
        /// runs can each post another Start.
        /// </summary>
        public override void requestLocationUpdates(String provider, long minTime, float minDistance, LocationListener oListener)
        {
            try
            {
                if (m_aLocationListeners.Contains(oListener))
                {
                    m_aLocationListeners.Remove(oListener);
                }

                m_aLocationListeners.Add(oListener);
                if (!m_bRunning)
                {


                    Device.BeginInvokeOnMainThread(() => {

                        try
                        {
                            Start();
                        }
                        catch (Exception e) { App.e("LocationManagerDroid.requestLocationUpdates.Start", e); }
                    });
                }
            }
            catch (Exception e) { App.e("LocationManagerDroid.requestLocationUpdates", e); }
        }

		/// <summary>
		/// Stops the GPS only when it is running and no listeners remain.
		/// </summary>
		public override void removeUpdates(LocationListener oListener)
        {
            try
            {
                if (m_aLocationListeners.Contains(oListener))
                {
                    m_aLocationListeners.Remove(oListener);
                }

                if (m_bRunning && m_aLocationListeners.Count < 1)
                {
                    Stop();
                }

            }
            catch (Exception e) { App.e("LocationManagerDroid.removeUpdates", e); }
        }

        /// <summary>
        /// m_bRunning stays false until every step succeeds. On failure the error is logged, and a
        /// later requestLocationUpdates will try again.
        /// </summary>
        protected void Start()
        {
            try
            {
                m_bRunning = false;
                m_bNmeaCapture = false;

                AppSettings oSettings = App.get().getAppSettings();
                String szBluetoothGPSType = oSettings.szBluetoothGPSType;

                // App-manager mode forces plain internal mode, so mock handling and NMEA are both
                // skipped.
                if (m_bIsAppMgr) szBluetoothGPSType = "Internal";

                m_bIsMockLocation = szBluetoothGPSType.Equals("Mock Location");
                m_szProvider = m_bIsMockLocation ? szBluetoothGPSType : AppData.getDeviceName();

                // Update interval in ms: 750 for a mock location, 500 for internal, and 1000 in
                // app-manager mode, which overrides both.
                int nUpdateRate = m_bIsMockLocation ? 750 : 500;
                nUpdateRate = m_bIsAppMgr ? 1000 : nUpdateRate;

                Context oContext = MainActivity.get().ApplicationContext;
                m_oLocationMgr = oContext.GetSystemService(KEY_LOCATION_CHANGED) as Android.Locations.LocationManager;
                if (m_oLocationMgr == null) throw new Exception("No location manager.");

                m_oLocationMgr.AddGpsStatusListener(this);
                if (m_oLocationMgr.IsProviderEnabled(GPS_PROVIDER) == false) throw new Exception("Local GPS disabled.");
                m_oLocationMgr.RequestLocationUpdates(GPS_PROVIDER, nUpdateRate, 0, this);

                // NMEA is parsed only in plain internal mode. m_bNmeaLister records whether
                // registration succeeded, so Stop removes the listener only then.
                if (!m_bIsMockLocation && !m_bIsAppMgr)
                {
                    m_oNmeaReader.Init(this);
                    m_bNmeaLister = m_oLocationMgr.AddNmeaListener(this);
                }

                App.e("LocationManagerDroid.Start", "Started Internal GPS");
                m_bRunning = true;
            }
            catch (Exception e) { App.e("LocationManagerDroid.Start", e); }
        }

        /// <summary>
        /// Clearing m_bNmeaCapture lets the next Start deliver platform fixes again until NMEA
        /// fixes arrive.
        /// </summary>
        protected void Stop()
        {
            try
            {
                if (m_oLocationMgr != null)
                {
                    if (m_bNmeaLister) m_oLocationMgr.RemoveNmeaListener(this);
                    m_oLocationMgr.RemoveGpsStatusListener(this);
                    m_oLocationMgr.RemoveUpdates(this);
                    App.e("LocationManagerDroid.Stop", "Stopped Internal GPS");
                }

                m_oLocationMgr = null;
                m_szProvider = "";
                m_bRunning = false;
                m_bNmeaCapture = false;
            }
            catch (Exception e) { App.e("LocationManagerDroid.Stop", e); }
        }

		public void OnNmeaReceived(long nTimeStamp, String szMsg)
		{
			try
			{
				m_oNmeaReader.ParseNmeaMessage(szMsg);
			}
			catch (Exception e) { App.e("LocationManagerDroid.OnNmeaReceived", e); }
		}

        public void onUpdateGPS(LocationEx oLocation)
        {
            try
            {
                OnLocationChanged(oLocation);
            }
            catch (Exception e) { App.e("LocationManagerDroid.onUpdateGPS", e); }
        }


        /// <summary>
        /// GGA sentences are ignored, so the internal GPS never starts correction streaming.
        /// </summary>
        public void onGGA(String szGGA)
        {

        }

		/// <summary>
		/// Ignored unless running. A null location is forwarded as null to every listener.
		/// </summary>
		public  void OnLocationChanged(Android.Locations.Location oLocation)
		{
			try
			{

				if (!m_bRunning) return;
				if (oLocation == null)
				{
					foreach (LocationListener oListener in m_aLocationListeners)
					{
						oListener.onLocationChanged(null);
					}
					App.e("LocationManagerDroid.OnLocationChanged", "null location");
					return;
				}

				LocationEx oLoc = new LocationEx(oLocation.Provider);

				if (oLocation.HasAccuracy) oLoc.m_dAccuracy = oLocation.Accuracy;
				if (oLocation.HasAltitude)
				{
					oLoc.setGpsAltitude(oLocation.Altitude);
                    // The ellipsoidal altitude is seeded from the platform altitude only when
                    // m_bIsExternal is false; setGeoidCorrection subtracts the undulation from it.
                    if(m_bIsExternal == false)
				        oLoc.setGpsElpsAltitude(oLocation.Altitude);
                }

				// Vertical accuracy exists on the platform Location only from API level 26.
				if ((int)Build.VERSION.SdkInt >= 26 && oLocation.HasVerticalAccuracy)
				{
					oLoc.m_dVertAccuracy = oLocation.VerticalAccuracyMeters;
				}

				oLoc.setGpsLatitude(oLocation.Latitude);
				oLoc.setGpsLongitude(oLocation.Longitude);

                // Extras are read only when the bundle names one specific mock provider. Its
                // values arrive as strings, and the decimal ones are rounded to 3 places.
                if(m_bIsMockLocation)
				{
					Bundle oBundle = oLocation.Extras;
					if (oBundle != null && oBundle.GetString("mockProvider", "").CompareTo("EosToolsPro") == 0)
					{
						oLoc.m_dPDOP = getDoubleRnd(oBundle, "pdop", LocationEx.NO_VALUE_DOUBLE);
						oLoc.m_dHDOP = getDoubleRnd(oBundle, "hdop", LocationEx.NO_VALUE_DOUBLE);
						oLoc.m_dVDOP = getDoubleRnd(oBundle, "vdop", LocationEx.NO_VALUE_DOUBLE);
						oLoc.m_nSatalites = getInt(oBundle, "satellites", LocationEx.NO_VALUE_INT);
						oLoc.m_nFixType = getInt(oBundle, "diffStatus", LocationEx.NO_VALUE_INT);

						oLoc.m_szDiffStationID = oBundle.GetString("diffID", null);
						oLoc.m_dDiffAge = getDoubleRnd(oBundle, "diffAge", LocationEx.NO_VALUE_DOUBLE);
						oLoc.m_dVertAccuracy = getDoubleRnd(oBundle, "vrms", LocationEx.NO_VALUE_DOUBLE);

                        // Rounds the altitude half-up to 3 decimals, e.g. 101.23456 becomes
                        // 101.235.
                        double dNewAlt = new BigDecimal(oLoc.getGpsAltitude()).SetScale(3, RoundingMode.HalfUp).DoubleValue();
                        oLoc.setGpsAltitude(dNewAlt);

                        m_nFixSatellites = oLoc.m_nSatalites;
						m_szBlueStarRcvr = oBundle.GetString("receiverModel", null);

                        if (oLocation.HasAccuracy)
                        {
                            if (m_aAccuracy.Count == MAX_POPULATION)
                            {
                                m_aAccuracy.RemoveAt(0);
                            }
                            m_aAccuracy.Add(oLocation.Accuracy);
                        }


                    }

					// The mock branch always delivers, because no NMEA listener is registered in
					// mock mode.
					setGeoidCorrection(oLoc, !m_bIsExternal);
					setLocationEpsg(oLoc);
					setLocationCalibrationSite(oLoc);
					m_oLastLocation = oLocation;
					foreach (LocationListener oListener in m_aLocationListeners)
					{
						oListener.onLocationChanged(oLoc);
					}
				}
				else
				{
					setGeoidCorrection(oLoc, !m_bIsExternal);
					setLocationEpsg(oLoc);
					setLocationCalibrationSite(oLoc);
					m_oLastLocation = oLocation;
					// Once NMEA fixes are flowing, platform fixes are not delivered.
					// m_oLastLocation is still updated first, so NMEA fixes can borrow its
					// accuracy.
					if (m_bNmeaCapture)
					{
						return;
					}

                    if (oLocation.HasAccuracy)
                    {
                        if (m_aAccuracy.Count == MAX_POPULATION)
                        {
                            m_aAccuracy.RemoveAt(0);
                        }
                        m_aAccuracy.Add(oLocation.Accuracy);
                    }


                    foreach (LocationListener oListener in m_aLocationListeners)
					{
						oListener.onLocationChanged(oLoc);
					}
				}
			}
			catch (Exception e) { App.e("GpsReader.onLocationChanged", e); }
		}

		/// <summary>
		/// Entry point for NMEA-derived fixes; it marks NMEA capture as active.
		/// </summary>
		public  void OnLocationChanged(LocationEx o)
		{
			try
			{
				if (!m_bRunning) return;
				if (o == null)
				{
					foreach (LocationListener oListener in m_aLocationListeners)
					{
						oListener.onLocationChanged(null);
					}
					App.e("LocationManagerDroid.OnLocationChanged", "null location");
					return;
				}
				m_bNmeaCapture = true;

				// An NMEA fix without accuracy takes the accuracy of the last platform fix.
				if (!o.hasAccuracy() && m_oLastLocation != null && m_oLastLocation.HasAccuracy) o.setAccuracy(m_oLastLocation.Accuracy);

                if (o.hasAccuracy())
                {
                    if (m_aAccuracy.Count == MAX_POPULATION)
                    {
                        m_aAccuracy.RemoveAt(0);
                    }
                    m_aAccuracy.Add(o.m_dAccuracy);
                }

                m_nFixSatellites = o.m_nSatalites;
				setGeoidCorrection(o, !m_bIsExternal);
				setLocationEpsg(o);
				setLocationCalibrationSite(o);
				foreach (LocationListener oListener in m_aLocationListeners)
				{
					oListener.onLocationChanged(o);
				}
			}
			catch (Exception e) { App.e("LocationManagerDroid.OnLocationChanged", e); }
		}

		/// <summary>
		/// Orthometric altitude is ellipsoidal altitude minus undulation; for example, 120.0 − 30.5
		/// gives 89.5. This is skipped when the correction is NaN or the ellipsoidal altitude is
		/// missing, leaving the altitude as it was.
		/// </summary>
		public override void setGeoidCorrection(LocationEx oLoc, bool bIsInternal)
		{
			try
			{
				GeoidManager oMgr = GeoidManager.get();
				double[] aCoords = new double[2] { oLoc.getGpsLongitude(), oLoc.getGpsLatitude() };

				double dCorrection = oMgr.getGeoidCorrection(aCoords, bIsInternal);

				double dAlt = oLoc.getGpsElpsAltitude();

				if (!Double.IsNaN(dCorrection) && dAlt != LocationEx.NO_VALUE_DOUBLE)
				{
					dAlt = dAlt - dCorrection;
					oLoc.setGpsAltitude(dAlt);
					oLoc.m_dGeoidalUndulation = dCorrection;
					oLoc.m_szGeoidName = oMgr.getGeoidName();
				}
			}
			catch (Exception e) { App.e("LocationManagerDroid.setGeoidCorrection", e); }
		}

		/// <summary>
		/// Reads a string extra and rounds it half-up to 3 decimals, e.g. "1.23456" becomes 1.235.
		/// A missing, empty or unparsable value yields dDefault; a parse failure is also logged.
		/// </summary>
		protected double getDoubleRnd(Bundle oBundle, String szKey, double dDefault)
		{
			try
			{
				String szVal = oBundle.GetString(szKey, null);
				if (szVal != null && szVal.Length > 0)
				{
					return new BigDecimal(szVal).SetScale(3, RoundingMode.HalfUp).DoubleValue();
				}
			}
			catch (Exception e) { App.e("LocationManagerDroid.getDoubleRnd", e); }
			return dDefault;
		}

		/// <summary>
		/// Same as getDoubleRnd but parses an integer; "3.0" or other non-integer text fails and
		/// yields nDefault.
		/// </summary>
		protected int getInt(Bundle oBundle, String szKey, Int32 nDefault)
		{
			try
			{
				String szVal = oBundle.GetString(szKey, null);
				if (szVal != null && szVal.Length > 0)
				{
					return Int32.Parse(szVal);
				}
			}
			catch (Exception e) { App.e("LocationManagerDroid.getInt", e); }
			return nDefault;
		}



        /// <summary>
        /// Returns the z-score of the newest accuracy against the whole window, |last − mean| / sd,
        /// not the deviation itself. For 3, 4, 5: mean 4, sd 1, giving z = 1. Returns NaN with
        /// fewer than 3 samples.
        /// </summary>
        public double getStdDev()
        {
            if (m_aAccuracy == null || m_aAccuracy.Count < 3)
            {
                return Double.NaN;
            }
            double dAccuracyLast = m_aAccuracy[m_aAccuracy.Count - 1];
            double dAccuracySd = StdDev(m_aAccuracy, m_aAccuracy.Count);
            double dAccuracyMean = Mean(m_aAccuracy, m_aAccuracy.Count);
            double z = Math.Abs(dAccuracyLast - dAccuracyMean) / dAccuracySd;
            return z;
        }
        /// <summary>
        /// Plain arithmetic mean of the first nLen values; returns NaN below 2.
        /// </summary>
        protected double Mean(List<double> data, int nLen)
        {
            double m = 0;
            if (nLen < 2) return Double.NaN;
            for (int ii = 0; ii < (int)nLen; ii++)
            {
                m += data[ii];
            }
            m /= nLen;

            return m;
        }
        /// <summary>
        /// Single-pass running-mean method giving the sample standard deviation. For 3, 4, 5: M
        /// goes 3, 3.5, 4 and S goes 0, 0.5, 2, so the result is sqrt(2/2) = 1.
        /// </summary>
        protected double StdDev(List<double> data, int nLen)
        {
            if (nLen < 2) return Double.NaN;
            double M = data[0];
            double S = 0;
            double newM;
            for (int k = 1; k < nLen; k++)
            {
                newM = M + (data[k] - M) / (k + 1);
                S += (data[k] - M) * (data[k] - newM);
                M = newM;
            }
            return Math.Sqrt(S / (nLen - 1));

        }

        /// <summary>
        /// On satellite-status events, counts the satellites used in the fix. Skipped while locally
        /// paused or after Stop has cleared m_oLocationMgr.
        /// </summary>
        public void OnGpsStatusChanged(GpsEvent nEvent)
        {
            try
            {
                if (m_bLocalPaused)
                {
                    return;
                }
                if (m_oLocationMgr == null)
                {
                    return;
                }
                if (nEvent == GpsEvent.SatelliteStatus)
                {
                    int nFixedSatalites = 0;


                    Android.Locations.GpsStatus oStatus = m_oLocationMgr.GetGpsStatus(null);
                    if (oStatus == null)
                    {
                        return;
                    }

                    var i = oStatus.Satellites.Iterator();
                    if (i == null)
                    {
                        return;
                    }
                    while (i.HasNext)
                    {
                        Android.Locations.GpsSatellite oSat = (Android.Locations.GpsSatellite)i.Next();
                        if (oSat.UsedInFix()) nFixedSatalites++;
                    }


                    m_nFixSatellites = nFixedSatalites;

                }
            }
            catch (Exception x) { App.e("LocationManagerDroid.OnGpsStatusChanged", x); }
        }

        /// <summary>
        /// These provider callbacks are required by ILocationListener and deliberately do nothing.
        /// </summary>
        public void OnProviderDisabled(String provider)
        {
        }

        public void OnProviderEnabled(String provider)
        {
        }

        public void OnStatusChanged(String provider, Availability status, Bundle extras)
        {
        }
    }
}
