/*
 * Keeps two lazily created LocationManagerDroid instances (a general one and an app one flagged by
 * m_bIsAppMgr), each with its own listener lists and projection state. Listeners for location, GPS
 * status and NMEA are held in lists that never hold a duplicate. Positions are projected in two
 * stages: setLocationEpsg fills a LocationEx's map coordinates through the collecting EPSG
 * transform, and setLocationCalibrationSite fills its site easting, northing and altitude through
 * a base transform followed by the site transform. All Proj4 calls run under a lock on the shared
 * Proj4.get() instance, and the setters dispose the transforms they replace. setCalibrationSite
 * reads the collecting WKT when it builds its base transform, so the collecting EPSG should be set
 * first.
 */
using System;
using System.Collections.Generic;
using PointManVS.model;

namespace PointManVS.db
{
    internal class LocationManager : Java.Lang.Object
    {
        public const string GPS_PROVIDER = "gps";
        public const string KEY_LOCATION_CHANGED = "location";
        public const string KEY_PROVIDER_ENABLED = "providerEnabled";
        public const string KEY_PROXIMITY_ENTERING = "entering";
        public const string KEY_STATUS_CHANGED = "status";
        public const string NETWORK_PROVIDER = "network";
        public const string PASSIVE_PROVIDER = "passive";

        /// <summary>
        /// Set to true only by getAppMgr, which lets the Droid subclass tell the app instance apart
        /// from the general one.
        /// </summary>
        protected bool m_bIsAppMgr = false;

        /// <summary>
        /// Two separate instances: listeners and transforms set on one are not visible through the
        /// other.
        /// </summary>
        private static LocationManager g_oMgr;
        private static LocationManager g_oAppMgr;

        // Collecting EPSG - Projection information from the Project
        private string m_szEpsgName;            // EPSG:xxxx...
        /// <summary>
        /// Stays null until setCollectingEpsg succeeds with a non-empty WKT, and is cleared again
        /// when that method gets an empty WKT.
        /// </summary>
        private string m_szEpsgWKT = null;      // Well-Known-Text representation of EPSG name - computed from EPSG name by Proj4
        private Proj4Transform m_oEpsgTran;     // Proj4Transform from Lat/Lon to m_szEpsgWKT - Collecting in Site Coordinates
        private Proj4Transform m_oEpsgTranRev;  // Proj4Transform from Projection to Lat/Lon - Maps Site Coordinates to Lat/Lon

        // Calibration Site - Projection information from the Site
        private string m_szSiteName;            // Site Calibration Name
        private string m_szSiteProj4;           // Proj String from Site Calibration RTX file
        private string m_szSiteBaseEpsgWkt;     // Site Base EPSG String - defaults to collecting EPSG
        /// <summary>
        /// A null value here means no calibration site, as hasCalibrationSite tests.
        /// </summary>
        private Proj4Transform m_oSiteTran = null;     // Proj4Transform from Lat/Lon to m_szSiteProj4, IsGeodetic() = False
        private Proj4Transform m_oSiteBaseTran = null; // Proj4Transform from Lat/Lon to m_szSiteBaseEpsg, IsGeodetic() = True                

        /// <summary>
        /// Lazily creates the general instance on first call and returns that same object on every
        /// later call.
        /// </summary>
        public static LocationManager get()
        {
            if (g_oMgr == null)
            {
                g_oMgr = new Droid.db.LocationManagerDroid();
            }
            return g_oMgr;
        }

        /// <summary>
        /// Like get, but sets m_bIsAppMgr on the new instance before returning it, so the flag is
        /// already true on the first return.
        /// </summary>
        public static LocationManager getAppMgr()
        {
            if (g_oAppMgr == null)
            {
                g_oAppMgr = new Droid.db.LocationManagerDroid();
                g_oAppMgr.m_bIsAppMgr = true;
            }
            return g_oAppMgr;
        }

        protected List<LocationListener> m_aLocationListeners = new List<LocationListener>();
        protected List<GpsStatus_NmeaListener> m_aNmeaListeners = new List<GpsStatus_NmeaListener>();
        protected List<GpsStatus_Listener> m_aStatusListeners = new List<GpsStatus_Listener>();

        public LocationManager()
        {
        }

        /// <summary>
        /// Provider, minTime and minDistance are ignored here; removing an existing entry before
        /// adding it moves a repeated listener to the end of the list rather than adding it twice.
        /// </summary>
        public virtual void requestLocationUpdates (string provider, long minTime, float minDistance, LocationListener oListener)
        {
            if (m_aLocationListeners.Contains(oListener))
            {
                m_aLocationListeners.Remove(oListener);
            }
            m_aLocationListeners.Add(oListener);
        }

        /// <summary>
        /// A listener that was never registered is ignored.
        /// </summary>
        public virtual void removeUpdates (LocationListener oListener)
        {
            if (m_aLocationListeners.Contains(oListener))
            {
                m_aLocationListeners.Remove(oListener);
            }
        }

        /// <summary>
        /// Returns true whether the listener was added now or was already present.
        /// </summary>
        public bool addGpsStatusListener(GpsStatus_Listener oListener)
        {
            if (m_aStatusListeners.Contains(oListener)) return true;
            m_aStatusListeners.Add(oListener);
            return true;
        }

        public void removeGpsStatusListener(GpsStatus_Listener oListener)
        {
            if (m_aStatusListeners.Contains(oListener))
            {
                m_aStatusListeners.Remove(oListener);
            }
        }

        /// <summary>
        /// Reports every provider name as enabled, including null or unknown names.
        /// </summary>
        public bool isProviderEnabled(string sz)
        {
            return true;
        }

        /// <summary>
        /// Same duplicate rule as addGpsStatusListener: a second add is a no-op that still returns
        /// true.
        /// </summary>
        public bool addNmeaListener(GpsStatus_NmeaListener oListener)
        {
            if (m_aNmeaListeners.Contains(oListener)) return true;
            m_aNmeaListeners.Add(oListener);
            return true;
        }

        public void removeNmeaListener(GpsStatus_NmeaListener oListener)
        {
            if (m_aNmeaListeners.Contains(oListener))
            {
                m_aNmeaListeners.Remove(oListener);
            }
        }

        /// <summary>
        /// Does nothing in this class; it is virtual so a subclass can apply the correction.
        /// </summary>
        public virtual void setGeoidCorrection(LocationEx oLoc, bool bIsInternal)
        {
        }

        /***************
         * Collecting EPSG Methods - Geodetic LLA to Local Tangent Plane
         ***************/
        // Maintains positions in Projected coordinates set by the project EPSG
        public void setLocationEpsg(LocationEx oLoc)
        {
            // Any exception from Proj4 or the LocationEx is logged via App.e and swallowed, so the
            // map fields may be left partly updated.
            try {
                // Without a collecting transform the map fields are plain copies of the GPS
                // fields, so callers can always read map coordinates.
                if (!hasCollectingEpsg())
                {
                    // No transform - use geodetic values directly
                    oLoc.setMapAltitude(oLoc.getGpsAltitude());
                    oLoc.setMapElpsAltitude(oLoc.getGpsElpsAltitude());
                    oLoc.setMapLatitude(oLoc.getGpsLatitude());
                    oLoc.setMapLongitude(oLoc.getGpsLongitude());
                    return;
                }
                // Transform to Site Coordinates - EPSG_Tran.xy = Lat/Lon
                Proj4 oProj4 = Proj4.get ();
                // The shared Proj4 instance is locked so that no other setter can dispose
                // m_oEpsgTran mid-transform.
                lock (oProj4) {
                    oLoc.m_szEpsgName = m_szEpsgName;
                    if (oLoc.hasGpsAltitude()) {
                        // Retain Altitude values after transform
                        double[] aXYZOut = new double[3];
                        // Longitude goes in as x and latitude as y; the output keeps the same
                        // order, which is why aXYZOut[0] goes to map longitude.
                        oProj4.Transform(m_oEpsgTran, oLoc.getGpsLongitude (), oLoc.getGpsLatitude (), oLoc.getGpsAltitude (), aXYZOut);
                        // Results outside the bounds are zeroed rather than stored; for example x
                        // = 200.0 gives map longitude, latitude and altitude of 0.0, and the
                        // ellipsoid altitude is left untouched.
                        if (Math.Abs(aXYZOut[0]) > 180.0 || Math.Abs(aXYZOut[1]) > 85.0)
                        {
                            oLoc.setMapLongitude(0.0);
                            oLoc.setMapLatitude(0.0);
                            oLoc.setMapAltitude(0.0);
                            return;
                        }
                        oLoc.setMapLongitude (aXYZOut[0]);
                        oLoc.setMapLatitude (aXYZOut[1]);
                        oLoc.setMapAltitude (aXYZOut[2]);
                        if (oLoc.hasGpsElpsAltitude()) {
                            // Ignore result, ellipsoid should be the same
                            oProj4.Transform(m_oEpsgTran, oLoc.getGpsLongitude (), oLoc.getGpsLatitude (), oLoc.getGpsElpsAltitude (), aXYZOut);
                            oLoc.setMapElpsAltitude (aXYZOut[2]);
                        }
                    } else {
                        // XY only
                        double[] aXYOut = new double[2];
                        oProj4.Transform(m_oEpsgTran, oLoc.getGpsLongitude (), oLoc.getGpsLatitude (), aXYOut);
                        // Same bounds test as the 3D branch; here only longitude and latitude are
                        // zeroed.
                        if (Math.Abs(aXYOut[0]) > 180.0 || Math.Abs(aXYOut[1]) > 85.0)
                        {
                            oLoc.setMapLongitude(0.0);
                            oLoc.setMapLatitude(0.0);
                            return;
                        }
                        oLoc.setMapLongitude (aXYOut[0]);
                        oLoc.setMapLatitude (aXYOut[1]);
                    }
                }
            } catch (Exception e) {
                App.e ("LocationManager.setLocationEpsg", e);
            }
        }

        /// <summary>
        /// Returns false, with the old transforms left in place, if either new transform cannot be
        /// built or an exception occurs; an empty or null WKT clears the collecting projection and
        /// returns true.
        /// </summary>
        public bool setCollectingEpsg(string szEpsgName, string szEpsgWKT)
        {
            try {
                Proj4 oProj4 = Proj4.get ();
                lock (oProj4) {
                    Proj4Transform oEpsgTran = null;
                    Proj4Transform oEpsgTranRev = null;
                    if (szEpsgWKT == null || szEpsgWKT.Length == 0)
                    {
                        szEpsgName = null;
                        szEpsgWKT = null;
                    } else {
                        // The forward transform is built from the (WKT, EPSG:4326) pair and the
                        // reverse one from the opposite pair; both must succeed before anything is
                        // replaced.
                        oEpsgTran = oProj4.NewTransform(szEpsgWKT, "EPSG:4326");
                        if (oEpsgTran == null) return false;
                        oEpsgTranRev = oProj4.NewTransform("EPSG:4326", szEpsgWKT);
                        if (oEpsgTranRev == null) return false;
                    }
                    // Old transforms are disposed only after both new ones exist, so a failed call
                    // never leaves the manager half-configured.
                    if (m_oEpsgTran != null) m_oEpsgTran.Dispose ();
                    if (m_oEpsgTranRev != null) m_oEpsgTranRev.Dispose ();
                    m_oEpsgTran = oEpsgTran;
                    m_oEpsgTranRev = oEpsgTranRev;
                    m_szEpsgName = szEpsgName;
                    m_szEpsgWKT = szEpsgWKT;
                }
                return true;
            } catch (Exception e) {
                App.e ("LocationManager.setCollectingEpsg", e);
            }
            return false;
        }

        public bool hasCollectingEpsg()
        {
            return (m_oEpsgTran != null);
        }

        /// <summary>
        /// Returns an empty string instead of null when no collecting EPSG is set.
        /// </summary>
        public string getCollectingEpsgName()
        {
            if (m_szEpsgName != null) return m_szEpsgName;
            return "";
        }

        public Proj4Transform getCollectingEpsgTransform()
        {
            return m_oEpsgTran;
        }

        public Proj4Transform getCollectingEpsgTransformRev()
        {
            return m_oEpsgTranRev;
        }

        /***************
         * Calibration Site Methods - LTP(EPSG) to Calibration Site
         ***************/
        public void setLocationCalibrationSite(LocationEx oLoc)
        {
            // Nothing is written to the location when no site is set, so any site fields it holds
            // keep their earlier values.
            try {
                if (!hasCalibrationSite ()) return;

                // m_aXYZActual2LatLonHgt transforms in Site coordinates, EPSG_Tran transforms in Lat/Lon
                // Transform from Lat/Lon to Site coordinates (.xy = Lat/Lon)
                Proj4 oProj4 = Proj4.get ();
                lock (oProj4) {
                    oLoc.m_szSiteName = m_szSiteName;

                    if (oLoc.hasGpsAltitude()) {
                        // Retain Altitude values after transform
                        double[] aProjXYZOut = new double[3];
                        // Stage one: GPS longitude, latitude and altitude go through the base
                        // transform into the base projection.
                        oProj4.Transform(m_oSiteBaseTran, oLoc.getGpsLongitude (), oLoc.getGpsLatitude (), oLoc.getGpsAltitude (), aProjXYZOut);

                        double[] aXYZOut = new double[3];
                        // Stage two feeds the projected x and y into the site transform, but with
                        // the original GPS altitude rather than the stage-one z.
                        oProj4.Transform(m_oSiteTran, aProjXYZOut[0], aProjXYZOut[1], oLoc.getGpsAltitude (), aXYZOut);
                        oLoc.setSiteEasting(aXYZOut[0]);
                        oLoc.setSiteNorthing(aXYZOut[1]);
                        oLoc.setSiteAltitude(aXYZOut[2]);

                        if (oLoc.hasGpsElpsAltitude()) {
                            // Since data is stored as Msl Site elevations, prefer LTP->Site transforms even for Elps values
                            double[] aElpsXYZOut = new double[3];
                            // The stage-one x and y are reused with the ellipsoid height; only the
                            // resulting z is stored as the site ellipsoid altitude.
                            oProj4.Transform(m_oSiteTran, aProjXYZOut[0], aProjXYZOut[1], oLoc.getGpsElpsAltitude (), aElpsXYZOut);
                            oLoc.setSiteElpsAltitude(aElpsXYZOut[2]);
                        }

                    } else {
                        // XY only
                        double[] aProjXYOut = new double[2];
                        // Without altitude the same two stages run in 2D and only easting and
                        // northing are set.
                        oProj4.Transform(m_oSiteBaseTran, oLoc.getGpsLongitude (), oLoc.getGpsLatitude (), aProjXYOut);
                        double[] aXYOut = new double[2];
                        oProj4.Transform(m_oSiteTran, aProjXYOut[0], aProjXYOut[1], aXYOut);
                        oLoc.setSiteEasting(aXYOut[0]);
                        oLoc.setSiteNorthing(aXYOut[1]);
                    }
                }
            } catch (Exception e) {
                App.e ("LocationManager.setLocationCalibrationSite", e);
            }
        }

        // Use to set the Collecting Site
        public bool setCalibrationSite(ProjectData oProject, AppSettings oSettings)
        {
            // If the calibration data's title is missing or oSettings is null, the resulting
            // exception is logged and false is returned, leaving the current site unchanged.
            try {
                string szSiteName = null;
                string szSiteEpsg = null;
                string szProj4 = null;
                if (oProject != null && oProject.m_oSiteCalibrationData != null) {
                    // An empty configured site name accepts the project's calibration whatever its
                    // title; a non-matching name leaves all three strings null, which clears the
                    // site.
                    if (oSettings.m_szCalibrationSite == "" || oProject.m_oSiteCalibrationData.getProperty ("Title").Equals (oSettings.m_szCalibrationSite)) {
                        szSiteName = oProject.m_oSiteCalibrationData.getProperty("Title");
                        szProj4 = oProject.m_oSiteCalibrationData.getProperty ("Proj String");
                        szSiteEpsg = oProject.m_oSiteCalibrationData.getProperty ("Base EPSG WKT");
                    }
                }
                // Passes the values to the string overload, which treats a null Proj string as a
                // request to clear the site.
                return setCalibrationSite(szSiteName, szSiteEpsg, szProj4);
            } catch (Exception e) {
                App.e ("LocationManager.setCalibrationSite", e);
            }
            return false;
        }

        // Use to set the default (EPSG based) site, pass in the EPSG WKT text
        // This is the baseline site used to transform Calibration Sites from Calibration (non-Geodetic) Site Coordinates
        public bool setCalibrationSite(string szSiteName, string szBaseEpsg, string szProj4)
        {
            // Like setCollectingEpsg, this builds both new transforms before disposing the old
            // ones, and returns false on failure with the previous site still active.
            try {
                Proj4 oProj4 = Proj4.get ();
                lock (oProj4) {
                    Proj4Transform oSiteTran = null;
                    Proj4Transform oSiteBaseTran = null;
                    // An empty Proj string clears the name, base EPSG and Proj string together, so
                    // the getters fall back to empty strings.
                    if (szProj4 == null || szProj4.Length == 0) {
                        szSiteName = null;
                        szProj4 = null;
                        szBaseEpsg = null;
                    } else {
                        // The base transform starts from the collecting WKT when one is set,
                        // otherwise from EPSG:4326. Changing the collecting EPSG later does not
                        // rebuild this transform.
                        string szLongLatEpsg = (hasCollectingEpsg ()) ? m_szEpsgWKT : "EPSG:4326";
                        oSiteBaseTran = oProj4.NewTransform (szLongLatEpsg, szBaseEpsg);
                        if (oSiteBaseTran == null) return false;
                        // The site transform is built from the Proj string alone, unlike the base
                        // transform, which is built from a pair of definitions.
                        oSiteTran = oProj4.NewCoordTransform (szProj4);
                        if (oSiteTran == null) return false;
                    }
                    if (m_oSiteTran != null) m_oSiteTran.Dispose ();
                    if (m_oSiteBaseTran != null) m_oSiteBaseTran.Dispose ();
                    m_oSiteTran = oSiteTran;
                    m_szSiteName = szSiteName;
                    m_szSiteBaseEpsgWkt = szBaseEpsg;
                    m_szSiteProj4 = szProj4;
                    m_oSiteBaseTran = oSiteBaseTran;
                }
                return true;
            } catch (Exception e) {
                App.e ("LocationManager.setCalibrationSite", e);
            }
            return false;
        }

        public bool hasCalibrationSite()
        {
            return (m_oSiteTran != null);
        }

        /// <summary>
        /// Returns an empty string instead of null when no site is set.
        /// </summary>
        public string getCalibrationSiteName()
        {
            if (m_szSiteName != null) return m_szSiteName;
            return "";
        }

        /// <summary>
        /// Returns an empty string instead of null when no site is set.
        /// </summary>
        public string getCalibrationSiteProj4()
        {
            if (m_szSiteProj4 != null) return m_szSiteProj4;
            return "";
        }

        public Proj4Transform getCalibrationSiteTransform()
        {
            return m_oSiteTran;
        }

        public Proj4Transform getCalibrationSiteBaseTransform()
        {
            return m_oSiteBaseTran;
        }

        /// <summary>
        /// Unlike the other name getters, this can return null when no site is set.
        /// </summary>
        public string getCalibrationSiteBaseEpsgWkt()
        {
            return m_szSiteBaseEpsgWkt;
        }


    }
}
