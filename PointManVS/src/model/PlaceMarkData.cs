/*
 * Represents one place mark: its type code, name, property hash, geometry lists, annotations,
 * note, extra metadata and attached files, along with the property-key constants read and written
 * through setProperty and getProperty. The static getGpsPoint turns a LocationEx fix into a
 * GeoPointPedigree whose properties carry pedigree strings such as "1.2 m". The fix can first be
 * offset by laser range data and reprojected through Proj4 transforms. clearPedigree and
 * getPedigreeHash work over that same key set, and getDisplayUoMTxt later reformats those values
 * for metric or imperial display. Dup and set build copies through the Dup* helpers, and the
 * per-file accessors treat a negative index as the place mark itself.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using PointManVS;
using PointManVS.utils;
using Xamarin.Essentials;

namespace PointManVS.model
{
    /// <summary>
    /// Base place-mark record. The isFinal* predicates check for the PlaceMarkDataNew subclass by
    /// type. The virtual canSave, isSaved and setSaved default to true, true and a no-op, so an
    /// override can add save tracking.
    /// </summary>
    public class PlaceMarkData
    {
        /// <summary>
        /// Geometry type codes. They are compared by equality against m_nType (isPoint) or
        /// m_aGeoTypes[0] (isLine, isPoly, IsPointInPoly), never combined in this class.
        /// </summary>
        public const int TYPE_POINT = 0;
        public const int TYPE_LOCATION_POINT = 1;
        public const int TYPE_LINE = 2;
        public const int TYPE_POLY = 4;
        public const int TYPE_POLY_CIRCLE = 16;
        public const int TYPE_MULTI = 32;
        public const int TYPE_MULTI_LINE = 64;
        public const int TYPE_MULTI_POLY = 128;
        public const int TILE_ZOOM = 15;

        /// <summary>
        /// Keys with spaces convert to field names through ToFieldName, so "system id" becomes
        /// "system_id", and ToPropName reverses that.
        /// </summary>
        public const string PROP_SYSTEM_ID = "system id";
        public const string PROP_COMPONENT_ID = "component id";
        public const string PROP_ATRIBUTES = "attributes";
        public const string PROP_AWS_META = "metadata";
        public const string PROP_AWS_LAYER_ID = "layer id";

        /// <summary>
        /// Keys into m_oProp. For example, "Meta Data" maps to the field name "Meta_Data" and back.
        /// </summary>
        public const string PROP_TITLE = "Title";
        public const string PROP_SYSTEM = "System";
        public const string PROP_COMPONENT = "Component";
        public const string PROP_TYPE = "Type";
        public const string PROP_STYLE = "Style";
        public const string PROP_METADATA = "Meta Data";
        public const string PROP_CREATED = "Created";
        public const string PROP_DEVICE = "Device";
        public const string PROP_DEPTH = "Depth";

        public const string PROP_FILE = "File";
        public const string PROP_FILEURL = "File Url";
        public const string PROP_FILEID = "File ID";
        public const string PROP_FILETYPE = "File Type";
        public const string PROP_MASTERFORMID = "MasterFormID";
        public const string PROP_HTMLFORMID = "HtmlFormID";
        public const string PROP_FORMDATATITLE = "Form Data Title";
        public const string PROP_FORMSTATUS = "Form Status";
        public const string PROP_FORMCHILDID = "ChildID";
        public const string PROP_FILE_LIST = "File List";
        public const string PROP_FILE_META = "File Meta";
        public const string PROP_SEARCHREPORTID = "SearchReportID";

        /// <summary>
        /// Form status and file type values stored as property or file values rather than used as
        /// keys.
        /// </summary>
        public const string FORMSTATUS_PENDING = "Pending";
        public const string FORMSTATUS_STARTED = "Started";
        public const string FILETYPE_PHOTO = "Photo";
        public const string FILETYPE_SKETCH = "Sketch";
        public const string FILETYPE_FORM = "Form";
        public const string FILETYPE_FILE = "File";

        /// <summary>
        /// Pedigree keys written by getGpsPoint, blanked by clearPedigree and listed by
        /// getPedigreeHash. Distance values carry a " m" suffix that getDisplayUoMTxt strips before
        /// converting.
        /// </summary>
        public const string PROP_COMMENT = "Comment";
        public const string PROP_RCVRTYPE = "Rcvr Type";
        public const string PROP_GPSDATE = "GPS Date";
        public const string PROP_GPSTIME = "GPS Time";
        public const string PROP_ACCURACY = "Accuracy";
        public const string PROP_VERTACCURACY = "Vert Accur";
        public const string PROP_PDOP = "PDOP";
        public const string PROP_VERTPREC = "Vert Prec";
        public const string PROP_HORZPREC = "Horz Prec";
        public const string PROP_STDDEV = "Std Dev";
        public const string PROP_FIXTYPE = "Fix Type";
        public const string PROP_DIFFSTATION = "Diff Station";
        public const string PROP_DIFFAGE = "Diff Age";
        public const string PROP_ALTITUDE = "Altitude";
        public const string PROP_ELPS_ALTITUDE = "Elps Altitude";
        public const string PROP_VERSION = "Version";
        public const string PROP_ANTENNA = "Antenna";
        public const string PROP_METHOD = "Method";
        public const string PROP_QUALITYLEVEL = "Quality Level";
        public const string PROP_ACCURACYLEVEL = "Accur Level";
        public const string PROP_LATITUDE = "Latitude";
        public const string PROP_LONGITUDE = "Longitude";
        public const string PROP_ELEVATION = "Elevation";
        public const string PROP_GPS_EPSG = "GPS EPSG";
        public const string PROP_GPS_LATITUDE = "GPS Latitude";
        public const string PROP_GPS_LONGITUDE = "GPS Longitude";
        public const string PROP_GPS_ALTITUDE = "GPS Altitude";
        public const string PROP_GPS_ELEVATION = "GPS Elevation";
        public const string PROP_GPS_ELPS_ALTITUDE = "GPS Elps Altitude";
        public const string PROP_GEOID = "Geoid";
        public const string PROP_AREA = "Area";
        public const string PROP_PMTR = "Pmtr";
        public const string PROP_LENGTH = "Length";
        public const string PROP_SEGMENT = "Segment";
        public const string PROP_STAKE = "Stake";
        public const string PROP_PLACE_MARK_ID = "Place Mark ID";
        public const string PROP_OBJECTID = "OBJECTID";
        public const string PROP_POINTID = "POINTID";

        /// <summary>
        /// Values for the Method property. getGpsPoint copies the configured method only when it is
        /// nonempty.
        /// </summary>
        public const string METHODS_ASBUILT = "As-Built";
        public const string METHODS_ASFOUND = "As-Found";

        /// <summary>
        /// Quality-level values. Only QLA makes getGpsPoint assign an accuracy level.
        /// </summary>
        public const string QUALITYLEVELS_A = "QLA";
        public const string QUALITYLEVELS_B = "QLB";
        public const string QUALITYLEVELS_C = "QLC";
        public const string QUALITYLEVELS_D = "QLD";

        /// <summary>
        /// Accuracy-level tiers that getGpsPoint chooses from the horizontal and vertical accuracy
        /// in meters. There is no level 7 or 8; anything failing tiers 1 to 6 gets "9".
        /// </summary>
        public const string ACCURACYLEVELS_1 = "1";
        public const string ACCURACYLEVELS_2 = "2";
        public const string ACCURACYLEVELS_3 = "3";
        public const string ACCURACYLEVELS_4 = "4";
        public const string ACCURACYLEVELS_5 = "5";
        public const string ACCURACYLEVELS_6 = "6";
        public const string ACCURACYLEVELS_9 = "9";

        /// <summary>
        /// Each choice list starts with "" so an empty selection is possible. An empty setting is
        /// skipped rather than written.
        /// </summary>
        public static String[] METHODS = new String[] {"", METHODS_ASBUILT, METHODS_ASFOUND};
        public static String[] QUALITYLEVELS = new String[] {"", QUALITYLEVELS_A, QUALITYLEVELS_B, QUALITYLEVELS_C, QUALITYLEVELS_D};

        public const string PROP_LOCATOR = "Locator";
        public const string PROP_CURRENT = "Current";
        public const string PROP_FREQUENCY = "Frequency";
        public const string PROP_DIRECTION = "Direction";
        public const string PROP_SOURCE = "Source";
        public const string PROP_OWNER = "Owner";
        public const string PROP_PUBLISHED = "Published";
        public const string PROP_SATELLITES = "Satellites";
        public const string PROP_USER = "User";
        public const string PROP_PARENTID = "ParentID";
        public const string PROP_TOLERANCE = "Tolerance";
        public const string PROP_SITE_NAME = "Site Name";
        public const string PROP_SITE_NORTHING = "Site Northing";
        public const string PROP_SITE_EASTING = "Site Easting";
        public const string PROP_SITE_ALTITUDE = "Site Altitude";
        public const string PROP_SITE_ELEVATION = "Site Elevation";
        public const string PROP_SITE_ELPS_ALTITUDE = "Site Elps Altitude";
        public const string PROP_SITE_RESIDUAL = "Residual";
        public const string PROP_SITE_PROJ_STRING = "Proj String";
        public const string PROP_SITE_UNITS = "Units";
        public const string PROP_SITE_CP_RESIDUAL = "CP Residual";
        public const string PROP_SITE_BASE_ESPG_NAME = "Base EPSG Name";
        public const string PROP_SITE_BASE_ESPG_WKT = "Base EPSG WKT";

        /// <summary>
        /// Keys for the extra metadata hashes reached through setMetaExtraProperty and
        /// getMetaExtraProperty.
        /// </summary>
        public const string META_CIRC_CENTER = "center";
        public const string META_FILE_NOTE = "note";
        public const string META_ANNOTATIONS = "annots";
        public const string META_PEDIGREES = "pedigrees";
        public const string META_SKETCH_WIDTH_METERS = "sk_width";
        public const string META_SKETCH_HEIGHT_METERS = "sk_height";
        public const string META_PHOTO_COMPASS = "compass";
        public const string META_FORM_PREDATA_ID = "form_predata_id";
        public const string META_FORM_SHOW_TOOLBAR = "show_toolbar";
        public const string META_FORM_MAP_LOCATIONS = "form_map_loc";
        public const string META_FORM_PHOTO_LOCATIONS = "form_photo_loc";

        /// <summary>
        /// getDisplayUoMTxt tests only for UOM_TYPE_METRIC, so any other value takes the imperial
        /// branch.
        /// </summary>
        public const int UOM_TYPE_METRIC = 0;
        public const int UOM_TYPE_IMPERIAL = 1;
        public const int UOM_NONE = 0;
        public const int UOM_METERS = 1;
        public const int UOM_FEET = 2;

        /// <summary>
        /// Compared by isPoint. The line and polygon predicates read m_aGeoTypes[0] instead.
        /// </summary>
        public int m_nType;
        public string m_szName = "";
        /// <summary>
        /// May be null. setProperty then drops writes silently and getProperty returns "".
        /// </summary>
        public ListHash<string> m_oProp;
        public ListHash<string> m_oAwsProp;
        public ListHash<PlaceMarkDataAttr> m_oAwsAttr;
        /// <summary>
        /// Only element 0 is read by isLine, isPoly, IsPointInPoly and ToString. It must be
        /// non-null and nonempty before isLine or isPoly, which index it without a guard.
        /// </summary>
        public int[] m_aGeoTypes;
        /// <summary>
        /// Outer list of point lists. IsPointInPoly tests only list 0, and ToString prints the
        /// lists separated by " | ".
        /// </summary>
        public List<List<GeoPointEx>> m_aGeoList;
        public GeoPointEx m_oCircleCenter;
        public List<Annotation> m_oAnnList;
        public string m_szNote;
        public ListHash<string> m_oMetaExtra;
        /// <summary>
        /// DupFileList keys it by each file's m_szFileID, but the per-file accessors reach entries
        /// by position through get(index).
        /// </summary>
        public ListHash<PlaceMarkFile> m_oFileList;
        public string m_szTableID;
        public string m_szPlaceMarkID;
        /// <summary>
        /// Starts as "#" rather than empty.
        /// </summary>
        public string m_szStyle = "#";
        public bool m_bIsHtmlDesc;

        public PlaceMarkData()
        {

        }

        /// <summary>
        /// Keeps m_szName and the Title property in step. If m_oProp is null, setProperty ignores
        /// the write and only the name changes.
        /// </summary>
        public void setTitle(string szTitle)
        {
            try
            {
                m_szName = szTitle;
                setProperty(PROP_TITLE, szTitle);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A child is marked by a nonempty ParentID property. A null m_oProp or a null value throws
        /// on Length, the catch swallows it, and the method answers false.
        /// </summary>
        public bool isChild()
        {
            try
            {
                return m_oProp.get(PROP_PARENTID).Length > 0;
            }
            catch (Exception) { }
            return false;
        }

        public virtual bool canSave()
        {
            return true;
        }

        public virtual bool isSaved()
        {
            return true;
        }

        public virtual void setSaved(bool bSaved)
        {

        }

        /// <summary>
        /// Uses m_nType, whereas isLine and isPoly look at m_aGeoTypes[0]. The two can disagree for
        /// a given object.
        /// </summary>
        public virtual bool isPoint()
        {
            if (m_nType == TYPE_POINT)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// For a PlaceMarkDataNew, the intended final type in m_nFinalType decides instead of the
        /// current geometry.
        /// </summary>
        public virtual bool isFinalPoint()
        {
            if (this is PlaceMarkDataNew)
            {
                return ((PlaceMarkDataNew)this).m_nFinalType == TYPE_POINT;
            }
            return isPoint();
        }

        /// <summary>
        /// Throws rather than returning false when m_aGeoTypes is null or empty, because nothing
        /// here catches the exception.
        /// </summary>
        public virtual bool isLine()
        {
            if (m_aGeoTypes[0] == TYPE_LINE)
            {
                return true;
            }
            return false;
        }

        public virtual bool isFinalLine()
        {
            if (this is PlaceMarkDataNew)
            {
                return ((PlaceMarkDataNew)this).m_nFinalType == TYPE_LINE;
            }
            return isLine();
        }

        /// <summary>
        /// Circle and multi-polygon codes also count as polygons here.
        /// </summary>
        public bool isPoly()
        {
            if (m_aGeoTypes[0] == TYPE_POLY || m_aGeoTypes[0] == TYPE_POLY_CIRCLE || m_aGeoTypes[0] == TYPE_MULTI_POLY)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// For a PlaceMarkDataNew, only an exact TYPE_POLY final type counts. A circle or
        /// multi-polygon final type returns false, unlike isPoly.
        /// </summary>
        public bool isFinalPoly()
        {
            if (this is PlaceMarkDataNew)
            {
                return ((PlaceMarkDataNew)this).m_nFinalType == TYPE_POLY;
            }
            return isPoly();
        }

        /// <summary>
        /// The place mark counts as a form if any attached file has a nonempty master form ID.
        /// Otherwise its own MasterFormID property decides. A null m_oProp or a missing value ends
        /// in the catch and yields false.
        /// </summary>
        public bool isForm()
        {
            try
            {
                if (m_oFileList != null)
                {
                    for (int i = 0; i < m_oFileList.size(); i++)
                    {
                        PlaceMarkFile file = m_oFileList.get(i);
                        if (file.m_szMasterFormID != null && file.m_szMasterFormID.Length > 0) return true;
                    }
                }
                return m_oProp.get(PROP_MASTERFORMID).Length > 0;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Virtual so a subclass can return its own type. A null geometry or annotation list
        /// becomes an empty list in the copy, while a null file list stays null. Strings are shared
        /// as-is.
        /// </summary>
        public virtual PlaceMarkData Dup()
        {
            return new PlaceMarkData
            {
                m_nType = this.m_nType,
                m_szName = this.m_szName,
                m_oProp = (this.m_oProp == null) ? null : this.m_oProp.Dup(),
                m_aGeoTypes = DupGeoTypes(),
                m_aGeoList = DupGeoList(),
                m_oCircleCenter = (this.m_oCircleCenter == null) ? null : this.m_oCircleCenter.Dup(),
                m_oAnnList = DupAnnList(),
                m_szNote = this.m_szNote,
                m_oMetaExtra = (this.m_oMetaExtra == null) ? null : this.m_oMetaExtra.Dup(),
                m_oFileList = DupFileList(),
                m_szTableID = this.m_szTableID,
                m_szPlaceMarkID = this.m_szPlaceMarkID,
                m_szStyle = this.m_szStyle,
                m_bIsHtmlDesc = this.m_bIsHtmlDesc
            };
        }

        /// <summary>
        /// Overwrites every copied field of this object from o, using the same Dup helpers as Dup.
        /// Afterwards, replacing o's collections does not replace this object's.
        /// </summary>
        public virtual void set(PlaceMarkData o)
        {
            m_nType = o.m_nType;
            m_szName = o.m_szName;
            m_oProp = (o.m_oProp == null) ? null : o.m_oProp.Dup();
            m_aGeoTypes = o.DupGeoTypes();
            m_aGeoList = o.DupGeoList();
            m_oCircleCenter = (o.m_oCircleCenter == null) ? null : o.m_oCircleCenter.Dup();
            m_oAnnList = o.DupAnnList();
            m_szNote = o.m_szNote;
            m_oMetaExtra = (o.m_oMetaExtra == null) ? null : o.m_oMetaExtra.Dup();
            // As in Dup, each file is duplicated.
            m_oFileList = o.DupFileList();
            m_szTableID = o.m_szTableID;
            m_szPlaceMarkID = o.m_szPlaceMarkID;
            m_szStyle = o.m_szStyle;
            m_bIsHtmlDesc = o.m_bIsHtmlDesc;
        }

        /// <summary>
        /// Local time on a 12-hour clock with AM/PM marker. Returns "" only if formatting throws.
        /// </summary>
        public static string getTimeNow()
        {
            try
            {
                DateTime oDateTime = DateTime.Now;
                // 06/05/2015 08:23 PM
                return oDateTime.ToString("MM/dd/yyyy hh:mm tt");
            }
            catch (Exception e) { App.e("PlaceMarkData.getTimeNow", e); }
            return "";
        }

        /// <summary>
        /// Uses the same format string as getTimeNow.
        /// </summary>
        public static string getTimeNowPad()
        {
            try
            {
                DateTime oDateTime = DateTime.Now;
                // 06/05/2015 08:23 PM
                return oDateTime.ToString("MM/dd/yyyy hh:mm tt");
            }
            catch (Exception e) { App.e("PlaceMarkData.getTimeNowPad", e); }
            return "";
        }

        /// <summary>
        /// Local date only, month first. Returns "" if formatting throws.
        /// </summary>
        public static string getDateNow()
        {
            try
            {
                DateTime oDateTime = DateTime.Now;
                // 06/05/2015
                return oDateTime.ToString("MM/dd/yyyy");
            }
            catch (Exception e) { App.e("PlaceMarkData.getDateNow", e); }
            return "";
        }

        /// <summary>
        /// Builds a pedigree point from the current fix. The map coordinates give the point's
        /// position, and the GPS-system and site coordinates are recorded alongside as properties.
        /// With laser data, the position is moved by the measured offset and both alternate systems
        /// are recomputed from the moved point. Every step sits in one try: any exception is logged
        /// and null returned, as it is when the reader or location is null.
        /// </summary>
        public static GeoPointPedigree getGpsPoint(bool bUseQualityLevel, PointManVS.db.AppSettings oAppSettings, PointManVS.db.GpsReader oGpsReader, LocationEx oLocationEx, LocatorDataLaser oLaserData)
        {
            try
            {
                App.e("debug", "getGpsPoint");
                if (oGpsReader == null || oLocationEx == null) return null;
                String sz;
                // These stay at the NO_VALUE_DOUBLE sentinel when the fix lacks them. The
                // accuracy-level tiers below test for that sentinel before comparing.
                double accuracy = LocationEx.NO_VALUE_DOUBLE;
                double vertAccuracy = LocationEx.NO_VALUE_DOUBLE;



                // start with map location & alt
                bool useLaser = oLaserData != null;
                double longitude = oLocationEx.getMapLongitude();
                double latitude = oLocationEx.getMapLatitude();
                double altitude = oLocationEx.hasMapAltitude() ? oLocationEx.getMapAltitude() : LocationEx.NO_VALUE_DOUBLE;
                double elpsAltitude = oLocationEx.hasMapElpsAltitude() ? oLocationEx.getMapElpsAltitude() : LocationEx.NO_VALUE_DOUBLE;
                // Elevation starts equal to altitude and later has the antenna height subtracted.
                // Keeping a separate variable leaves the Altitude property unaffected by the
                // antenna.
                double elevation = altitude;

                // start with gps location, alt, and elps alt
                double gpsLongitude = oLocationEx.getGpsLongitude();
                double gpsLatitude = oLocationEx.getGpsLatitude();
                double gpsAltitude = oLocationEx.hasGpsAltitude() ? oLocationEx.getGpsAltitude() : LocationEx.NO_VALUE_DOUBLE;
                double gpsElpsAltitude = oLocationEx.hasGpsElpsAltitude() ? oLocationEx.getGpsElpsAltitude() : LocationEx.NO_VALUE_DOUBLE;
                double gpsElevation = gpsAltitude;

                // start with site location, alt, and elps alt
                double siteNorthing = oLocationEx.getSiteNorthing();
                double siteEasting = oLocationEx.getSiteEasting();
                double siteAltitude = oLocationEx.hasSiteAltitude() ? oLocationEx.getSiteAltitude() : LocationEx.NO_VALUE_DOUBLE;
                double siteElpsAltitude = oLocationEx.hasSiteElpsAltitude() ? oLocationEx.getSiteElpsAltitude() : LocationEx.NO_VALUE_DOUBLE;
                double siteElevation = siteAltitude;

                // apply any transformations
                bool hasCoordinateSystem = oLocationEx.hasEpsg();
                bool hasSite = oLocationEx.hasSite();
                bool hasGeoid = oLocationEx.hasGeoid();


                // Without laser data, the GPS and site coordinates come straight from the fix.
                // With it, they are recomputed from the offset map position below.
                if (useLaser == true)
                {
                    App.e("debug", "point was: " + latitude.ToString() + ", " + longitude.ToString());
                    
                    // Moves the map position by the horizontal distance along the azimuth. Because
                    // latitude and longitude are overwritten here, both reprojections and the
                    // GeoPointPedigree use the target's position rather than the receiver's.
                    GeoPointEx gpsPoint = PointManVS.utils.GeoUtils.GetDistancePoint(new GeoPointEx(latitude, longitude), oLaserData.m_dAzimuth, oLaserData.m_dHorizontalDistance);
                    latitude = gpsPoint.getLat();
                    longitude = gpsPoint.getLon();
                    App.e("debug", "point is: " + latitude.ToString() + ", " + longitude.ToString());
                    if (hasCoordinateSystem == true)
                    {
                        PointManVS.db.Proj4 oProj = PointManVS.db.Proj4.get();
                        // Prefers the location manager's reverse collecting transform and falls
                        // back to the Brimeto reader's transform only for a Brimeto Bluetooth
                        // receiver. If both are null, the null transform is passed on to Transform
                        // as is.
                        PointManVS.db.Proj4Transform gpsTransform = PointManVS.db.LocationManager.get().getCollectingEpsgTransformRev();
                        if (gpsTransform == null && PointManVS.db.RemoteDevices.get().isGpsTypeBrimeto(oAppSettings.szBluetoothGPSType) == true)
                        {
                            gpsTransform = PointManVS.brimeto.BrimetoSensorReader.get().getEpsgTransformRev();
                        }
                        // The object returned by Proj4.get() is locked around Transform so
                        // concurrent callers holding that same object do not interleave
                        // conversions.
                        lock (oProj)
                        {
                            // Transform takes longitude then latitude and writes x into index 0
                            // and y into index 1, matching the assignments below.
                            double[] aResult = new double[2];
                            oProj.Transform(gpsTransform, longitude, latitude, aResult);
                            gpsLongitude = aResult[0];
                            gpsLatitude = aResult[1];
                        }
                    }
                    if (hasSite == true)
                    {
                        PointManVS.db.Proj4 oSiteProj = PointManVS.db.Proj4.get();
                        PointManVS.db.LocationManager oLocMgr = PointManVS.db.LocationManager.get();
                        PointManVS.db.Proj4Transform siteTransform = oLocMgr.getCalibrationSiteTransform();
                        // Site coordinates are reached in two steps: first into the calibration
                        // site's base system, then through the site transform.
                        PointManVS.db.Proj4Transform epsgTransform = oLocMgr.getCalibrationSiteBaseTransform();

                        double[] epsgCoordinates = new double[2];
                        double[] siteCoordinates = new double[2];

                        lock (oSiteProj)
                        {
                            // When a coordinate system exists, its freshly transformed coordinates
                            // feed the base transform. Otherwise the offset map coordinates are
                            // used directly.
                            oSiteProj.Transform(epsgTransform, (hasCoordinateSystem) ? gpsLongitude : longitude, (hasCoordinateSystem) ? gpsLatitude : latitude, epsgCoordinates);
                        }
                        lock (oSiteProj)
                        {
                            oSiteProj.Transform(siteTransform, epsgCoordinates[0], epsgCoordinates[1], siteCoordinates);
                        }

                        siteEasting = siteCoordinates[0];
                        siteNorthing = siteCoordinates[1];
                    }
                }
                // The point carries the possibly laser-offset map latitude and longitude with the
                // map altitude as read from the fix.
                GeoPointPedigree oPoint = new GeoPointPedigree(new GeoPointEx(latitude, longitude, altitude));




                // GPS-system coordinates are written only when the fix has an EPSG system.
                // getPedigreeHiddenHash names these same keys.
                if (hasCoordinateSystem == true)
                {
                    oPoint.setProperty(PROP_GPS_EPSG, oLocationEx.m_szEpsgName);
                    oPoint.setProperty(PROP_GPS_LONGITUDE, gpsLongitude.ToString() ?? "");
                    oPoint.setProperty(PROP_GPS_LATITUDE, gpsLatitude.ToString() ?? "");
                }
                if (hasSite == true)
                {
                    oPoint.setProperty(PROP_SITE_NAME, oLocationEx.m_szSiteName);
                    oPoint.setProperty(PROP_SITE_NORTHING, siteNorthing.ToString() ?? "");
                    oPoint.setProperty(PROP_SITE_EASTING, siteEasting.ToString() ?? "");
                }
                if (hasGeoid == true)
                {
                    oPoint.setProperty(PROP_GEOID, oLocationEx.m_szGeoidName);
                }



                sz = oGpsReader.getReciverName();
                oPoint.setProperty(PROP_RCVRTYPE, sz);
                // Date and time strings both come from the fix's own timestamp, not the device
                // clock.
                DateTime oDateTime = StrUtils.ToDateTime(oLocationEx.getTime());
                oPoint.setProperty(PROP_GPSDATE, oDateTime.ToString("MM/dd/yyyy"));
                oPoint.setProperty(PROP_GPSTIME, oDateTime.ToString("hh:mm tt"));
                // Horizontal accuracy is recorded in meters. With laser data, the laser object
                // derives the value from the GPS accuracy, and that result also feeds the
                // accuracy-level tiers.
                if (oLocationEx.hasAccuracy() == true)
                {
                    accuracy = oLocationEx.getAccuracy();
                    if (useLaser == true) accuracy = oLaserData.getAccuracy(accuracy);
                    sz = accuracy.ToString() ?? ""; if (sz != null) oPoint.setProperty(PROP_ACCURACY, sz + " m");
                }
                // HDOP is stored under Horz Prec with an " hdop" suffix, so getDisplayUoMTxt,
                // which has no entry for that key, leaves it unchanged.
                if (oLocationEx.m_dHDOP != LocationEx.NO_VALUE_DOUBLE)
                {
                    oPoint.setProperty(PROP_HORZPREC, oLocationEx.m_dHDOP.ToString() + " hdop");
                }
                // With laser data, " + Laser" is appended to the receiver's fix type. If the fix
                // has no type, "GPS + Laser" stands in.
                if (oLocationEx.m_nFixType != LocationEx.NO_VALUE_INT)
                {
                    sz = oLocationEx.getFixType();
                    if (useLaser == true) sz += " + Laser";
                    oPoint.setProperty(PROP_FIXTYPE, sz);
                }
                else if (useLaser == true)
                {
                    oPoint.setProperty(PROP_FIXTYPE, "GPS + Laser");
                }
                if (oLocationEx.m_dDiffAge != LocationEx.NO_VALUE_DOUBLE)
                {
                    oPoint.setProperty(PROP_DIFFAGE, oLocationEx.getDiffAge());
                    oPoint.setProperty(PROP_DIFFSTATION, oLocationEx.getDiffStationID());
                }



                // Every altitude, vertical accuracy and VDOP property is written only when the fix
                // reports a GPS altitude, even though the values printed are map, GPS and site
                // altitudes.
                if (oLocationEx.hasGpsAltitude() == true)
                {
                    if (useLaser == true)
                    {
                        // The incline sign decides up or down, and GeoUtils.Height receives the
                        // absolute angle and horizontal distance. For example, an incline of -10
                        // with 20 m horizontal gives degVector -1, so altitude drops by Height(10,
                        // 20).
                        double degVector = (oLaserData.m_dIncline >= 0) ? 1 : -1;
                        double degPre = Math.Abs(oLaserData.m_dIncline);
                        double heightAdj = GeoUtils.Height(degPre, oLaserData.m_dHorizontalDistance);
                        App.e("debug", "alt was: " + altitude.ToString());
                        App.e("debug", "height was: " + heightAdj.ToString());
                        App.e("debug", "angle was: " + degPre.ToString());
                        App.e("debug", "distance was: " + oLaserData.m_dHorizontalDistance.ToString());
                        altitude += degVector * heightAdj;
                        if (hasCoordinateSystem == true) gpsAltitude += degVector * heightAdj;
                        App.e("debug", "alt is: " + altitude.ToString());
                    }
                    oPoint.setProperty(PROP_ALTITUDE, altitude.ToString() + " m");
                    if (elpsAltitude != LocationEx.NO_VALUE_DOUBLE)
                    {
                        oPoint.setProperty(PROP_ELPS_ALTITUDE, elpsAltitude.ToString() + " m");
                    }
                    if (hasCoordinateSystem == true)
                    {
                        oPoint.setProperty(PROP_GPS_ALTITUDE, gpsAltitude.ToString() + " m");
                        if (gpsElpsAltitude != LocationEx.NO_VALUE_DOUBLE)
                        {
                            oPoint.setProperty(PROP_GPS_ELPS_ALTITUDE, gpsElpsAltitude.ToString() + " m");
                        }
                    }
                    if (hasSite == true)
                    {
                        oPoint.setProperty(PROP_SITE_ALTITUDE, siteAltitude.ToString() + " m");
                        if (siteElpsAltitude != LocationEx.NO_VALUE_DOUBLE)
                        {
                            oPoint.setProperty(PROP_SITE_ELPS_ALTITUDE, siteElpsAltitude.ToString() + " m");
                        }
                    }
                    // Vertical accuracy is passed through the laser object when present. The value
                    // left in vertAccuracy drives the accuracy tiers, and a missing value forces
                    // the tier checks past levels 1 to 5.
                    if (oLocationEx.m_dVertAccuracy != LocationEx.NO_VALUE_DOUBLE)
                    {
                        vertAccuracy = oLocationEx.m_dVertAccuracy;
                        if (useLaser == true) vertAccuracy = oLaserData.getVertAccuracy(vertAccuracy);
                        sz = vertAccuracy.ToString() ?? ""; if (sz != null) oPoint.setProperty(PROP_VERTACCURACY, sz + " m");
                    }
                    if (oLocationEx.m_dVDOP != LocationEx.NO_VALUE_DOUBLE)
                    {
                        sz = oLocationEx.m_dVDOP.ToString() ?? ""; if (sz != null) oPoint.setProperty(PROP_VERTPREC, sz + " vdop");
                    }
                }
                if (oGpsReader.m_nFixSatellites > 0)
                {
                    sz = oGpsReader.m_nFixSatellites.ToString() ?? ""; if (sz != null) oPoint.setProperty(PROP_SATELLITES, sz);
                }



                // double.Equals treats NaN as equal to NaN, unlike ==, so this skips a reader that
                // reports no standard deviation as NaN.
                double dStdDev = oGpsReader.getStdDev();
                if (!dStdDev.Equals(double.NaN))
                {
                    sz = dStdDev.ToString() ?? ""; if (sz != null) oPoint.setProperty(PROP_STDDEV, sz);
                }



                // The antenna height is recorded as entered with " m" appended, and is subtracted
                // from every elevation that is present.
                sz = oAppSettings.m_szAntennaHeight;
                if (sz != null && sz.Length > 0)
                {
                    oPoint.setProperty(PROP_ANTENNA, sz + " m");
                    if (elevation != LocationEx.NO_VALUE_DOUBLE)
                    {
                        double dVal = 0;
                        try
                        {
                            // If the text does not parse, dVal stays 0 and the elevations are left
                            // unchanged, though the Antenna property has already been written.
                            dVal = double.Parse(sz);
                        }
                        catch (Exception e) { App.e("PlaceMarkData.getGpsPoint.parseAntenna", e); }
                        // For example, altitude 100.5 with antenna "2.0" gives elevation 98.5. GPS
                        // and site elevations drop by the same 2.0.
                        elevation -= dVal;
                        if (hasCoordinateSystem == true)
                        {
                            gpsElevation -= dVal;
                        }
                        if (hasSite == true)
                        {
                            siteElevation -= dVal;
                        }
                    }
                }
                if (elevation != LocationEx.NO_VALUE_DOUBLE)
                {
                    oPoint.setProperty(PROP_ELEVATION, elevation.ToString() + " m");
                    if (hasCoordinateSystem == true)
                    {
                        oPoint.setProperty(PROP_GPS_ELEVATION, gpsElevation.ToString() + " m");
                    }
                    if (hasSite == true)
                    {
                        oPoint.setProperty(PROP_SITE_ELEVATION, siteElevation.ToString() + " m");
                    }
                }



                // Pedigree fields are added only when the caller asks for quality levels. Method
                // and quality level are copied from settings when they are nonempty.
                if (bUseQualityLevel == true)
                {
                    // figure pedigree using gps data
                    sz = oAppSettings.szPedigreeMethod;
                    if (sz != null && sz.Length > 0)
                    {
                        // As-Built, As-Found
                        oPoint.setProperty(PROP_METHOD, sz);
                    }

                    sz = oAppSettings.szPedigreeQualityLevel;
                    if (sz != null && sz.Length > 0)
                    {
                        // QLA, QLB, QLC, QLD
                        oPoint.setProperty(PROP_QUALITYLEVEL, sz);
                        // Tiers are tried from tightest to loosest, horizontal then vertical, in
                        // meters. For example, 0.04 horizontal with 0.03 vertical fails level 1
                        // (0.03 > 0.015) and gets "2". A horizontal of 0.8 with no vertical value
                        // gets "6", and no accuracy at all gets "9".
                        if (QUALITYLEVELS_A.Equals(sz) == true)
                        {
                            string sAccuracyLevel = "";
                            if (accuracy != LocationEx.NO_VALUE_DOUBLE && vertAccuracy != LocationEx.NO_VALUE_DOUBLE && accuracy <= 0.05 && vertAccuracy <= 0.015)
                            {
                                sAccuracyLevel = ACCURACYLEVELS_1;
                            }
                            else if (accuracy != LocationEx.NO_VALUE_DOUBLE && vertAccuracy != LocationEx.NO_VALUE_DOUBLE && accuracy <= 0.05 && vertAccuracy <= 0.05)
                            {
                                sAccuracyLevel = ACCURACYLEVELS_2;
                            }
                            else if (accuracy != LocationEx.NO_VALUE_DOUBLE && vertAccuracy != LocationEx.NO_VALUE_DOUBLE && accuracy <= 0.15 && vertAccuracy <= 0.15)
                            {
                                sAccuracyLevel = ACCURACYLEVELS_3;
                            }
                            else if (accuracy != LocationEx.NO_VALUE_DOUBLE && vertAccuracy != LocationEx.NO_VALUE_DOUBLE && accuracy <= 0.30 && vertAccuracy <= 0.30)
                            {
                                sAccuracyLevel = ACCURACYLEVELS_4;
                            }
                            else if (accuracy != LocationEx.NO_VALUE_DOUBLE && vertAccuracy != LocationEx.NO_VALUE_DOUBLE && accuracy <= 1.0 && vertAccuracy <= 1.0)
                            {
                                sAccuracyLevel = ACCURACYLEVELS_5;
                            }
                            else if (accuracy != LocationEx.NO_VALUE_DOUBLE && accuracy <= 1.0)
                            {
                                sAccuracyLevel = ACCURACYLEVELS_6;
                            }
                            else
                            {
                                sAccuracyLevel = ACCURACYLEVELS_9;
                            }
                            oPoint.setProperty(PROP_ACCURACYLEVEL, sAccuracyLevel);
                        }
                    }
                }
                return oPoint;
            }
            catch (Exception e)
            {
                App.e("PlaceMarkData.getGpsPoint", e);
            }
            return null;
        }

        /// <summary>
        /// Blanks every pedigree property rather than removing it, first on this place mark (only
        /// when it is a plain point by m_nType) and then on the given point if it is a
        /// GeoPointPedigree. A null point returns before either step, even for a point place mark.
        /// Created, Device, User and Version are not among the keys cleared.
        /// </summary>
        public void clearPedigree(GeoPointEx oPoint)
        {
            try
            {
                if (oPoint == null) return;

                // Other place-mark types keep their own properties untouched; only the vertex's
                // pedigree is cleared.
                if (m_nType == TYPE_POINT)
                {
                    // TYPE_POINT:
                    setProperty(PROP_DEPTH, "");
                    setProperty(PROP_RCVRTYPE, "");
                    setProperty(PROP_GPSDATE, "");
                    setProperty(PROP_GPSTIME, "");
                    setProperty(PROP_ACCURACY, "");
                    setProperty(PROP_VERTACCURACY, "");
                    setProperty(PROP_VERTPREC, "");
                    setProperty(PROP_HORZPREC, "");
                    setProperty(PROP_STDDEV, "");
                    setProperty(PROP_LOCATOR, "");
                    setProperty(PROP_CURRENT, "");
                    setProperty(PROP_FREQUENCY, "");
                    setProperty(PROP_DIRECTION, "");
                    setProperty(PROP_SATELLITES, "");
                    setProperty(PROP_FIXTYPE, "");
                    setProperty(PROP_DIFFSTATION, "");
                    setProperty(PROP_DIFFAGE, "");
                    setProperty(PROP_ALTITUDE, "");
                    setProperty(PROP_ELPS_ALTITUDE, "");
                    setProperty(PROP_ANTENNA, "");
                    setProperty(PROP_ELEVATION, "");
                    setProperty(PROP_METHOD, "");
                    setProperty(PROP_QUALITYLEVEL, "");
                    setProperty(PROP_ACCURACYLEVEL, "");

                    setProperty(PROP_GPS_EPSG, "");
                    setProperty(PROP_GEOID, "");
                    setProperty(PROP_GPS_LATITUDE, "");
                    setProperty(PROP_GPS_LONGITUDE, "");
                    setProperty(PROP_GPS_ALTITUDE, "");
                    setProperty(PROP_GPS_ELPS_ALTITUDE, "");
                    setProperty(PROP_GPS_ELEVATION, "");

                    setProperty(PROP_SITE_NAME, "");
                    setProperty(PROP_SITE_NORTHING, "");
                    setProperty(PROP_SITE_EASTING, "");
                    setProperty(PROP_SITE_ALTITUDE, "");
                    setProperty(PROP_SITE_ELPS_ALTITUDE, "");
                    setProperty(PROP_SITE_ELEVATION, "");
                }

                if (oPoint is GeoPointPedigree)
                {
                    // clear any pedigree properties in GeoPointPedigree
                    GeoPointPedigree oGeo = (GeoPointPedigree)oPoint;
                    oGeo.setProperty(PROP_DEPTH, "");
                    oGeo.setProperty(PROP_RCVRTYPE, "");
                    oGeo.setProperty(PROP_GPSDATE, "");
                    oGeo.setProperty(PROP_GPSTIME, "");
                    oGeo.setProperty(PROP_ACCURACY, "");
                    oGeo.setProperty(PROP_VERTACCURACY, "");
                    oGeo.setProperty(PROP_VERTPREC, "");
                    oGeo.setProperty(PROP_HORZPREC, "");
                    oGeo.setProperty(PROP_STDDEV, "");
                    oGeo.setProperty(PROP_LOCATOR, "");
                    oGeo.setProperty(PROP_CURRENT, "");
                    oGeo.setProperty(PROP_FREQUENCY, "");
                    oGeo.setProperty(PROP_DIRECTION, "");
                    oGeo.setProperty(PROP_SATELLITES, "");
                    oGeo.setProperty(PROP_FIXTYPE, "");
                    oGeo.setProperty(PROP_DIFFSTATION, "");
                    oGeo.setProperty(PROP_DIFFAGE, "");
                    oGeo.setProperty(PROP_ALTITUDE, "");
                    oGeo.setProperty(PROP_ELPS_ALTITUDE, "");
                    oGeo.setProperty(PROP_ANTENNA, "");
                    oGeo.setProperty(PROP_ELEVATION, "");
                    oGeo.setProperty(PROP_METHOD, "");
                    oGeo.setProperty(PROP_QUALITYLEVEL, "");
                    oGeo.setProperty(PROP_ACCURACYLEVEL, "");

                    oGeo.setProperty(PROP_GPS_EPSG, "");
                    oGeo.setProperty(PROP_GEOID, "");
                    oGeo.setProperty(PROP_GPS_LATITUDE, "");
                    oGeo.setProperty(PROP_GPS_LONGITUDE, "");
                    oGeo.setProperty(PROP_GPS_ALTITUDE, "");
                    oGeo.setProperty(PROP_GPS_ELPS_ALTITUDE, "");
                    oGeo.setProperty(PROP_GPS_ELEVATION, "");

                    oGeo.setProperty(PROP_SITE_NAME, "");
                    oGeo.setProperty(PROP_SITE_NORTHING, "");
                    oGeo.setProperty(PROP_SITE_EASTING, "");
                    oGeo.setProperty(PROP_SITE_ALTITUDE, "");
                    oGeo.setProperty(PROP_SITE_ELPS_ALTITUDE, "");
                    oGeo.setProperty(PROP_SITE_ELEVATION, "");
                }
            }
            catch (Exception e) { App.e("PlaceMarkData.clearPedigree", e); }
        }

        /// <summary>
        /// Returns a fresh hash of every pedigree key with "" values, in display order. It adds
        /// Created, Device, User and Version beyond the keys that clearPedigree blanks.
        /// </summary>
        public ListHash<String> getPedigreeHash()
        {
            ListHash<String> oHash = new ListHash<string>();
            try
            {
                oHash.put(PROP_CREATED, "");
                oHash.put(PROP_DEVICE, "");
                oHash.put(PROP_DEPTH, "");
                oHash.put(PROP_RCVRTYPE, "");
                oHash.put(PROP_GPSDATE, "");
                oHash.put(PROP_GPSTIME, "");
                oHash.put(PROP_ACCURACY, "");
                oHash.put(PROP_VERTACCURACY, "");
                oHash.put(PROP_VERTPREC, "");
                oHash.put(PROP_HORZPREC, "");
                oHash.put(PROP_STDDEV, "");
                oHash.put(PROP_LOCATOR, "");
                oHash.put(PROP_CURRENT, "");
                oHash.put(PROP_FREQUENCY, "");
                oHash.put(PROP_DIRECTION, "");
                oHash.put(PROP_SATELLITES, "");
                oHash.put(PROP_USER, "");
                oHash.put(PROP_FIXTYPE, "");
                oHash.put(PROP_DIFFSTATION, "");
                oHash.put(PROP_DIFFAGE, "");
                oHash.put(PROP_VERSION, "");
                oHash.put(PROP_ANTENNA, "");
                oHash.put(PROP_ALTITUDE, "");
                oHash.put(PROP_ELPS_ALTITUDE, "");
                oHash.put(PROP_ELEVATION, "");
                oHash.put(PROP_METHOD, "");
                oHash.put(PROP_QUALITYLEVEL, "");
                oHash.put(PROP_ACCURACYLEVEL, "");

                oHash.put(PROP_GPS_EPSG, "");
                oHash.put(PROP_GEOID, "");
                oHash.put(PROP_GPS_LATITUDE, "");
                oHash.put(PROP_GPS_LONGITUDE, "");
                oHash.put(PROP_GPS_ALTITUDE, "");
                oHash.put(PROP_GPS_ELPS_ALTITUDE, "");
                oHash.put(PROP_GPS_ELEVATION, "");

                oHash.put(PROP_SITE_NAME, "");
                oHash.put(PROP_SITE_NORTHING, "");
                oHash.put(PROP_SITE_EASTING, "");
                oHash.put(PROP_SITE_ALTITUDE, "");
                oHash.put(PROP_SITE_ELPS_ALTITUDE, "");
                oHash.put(PROP_SITE_ELEVATION, "");
            }
            catch (Exception e) { App.e("PlaceMarkData.getPedigreeHash", e); }
            return oHash;
        }
        
        /// <summary>
        /// Returns the five GPS-system coordinate keys from getPedigreeHash with "" values, in a
        /// fresh hash.
        /// </summary>
        public ListHash<String> getPedigreeHiddenHash()
        {
            ListHash<String> oHash = new ListHash<string>();
            try
            {
                oHash.put(PROP_GPS_LATITUDE, "");
                oHash.put(PROP_GPS_LONGITUDE, "");
                oHash.put(PROP_GPS_ALTITUDE, "");
                oHash.put(PROP_GPS_ELEVATION, "");
                oHash.put(PROP_GPS_ELPS_ALTITUDE, "");
            }
            catch (Exception e) { App.e("PlaceMarkData.getPedigreeHiddenHash", e); }
            return oHash;
        }

        /// <summary>
        /// Reformats a stored value for display by field. Known distance fields are rounded in
        /// meters or converted to feet, Area is treated as square meters, and PDOP is only rounded.
        /// Any other field, and a null or empty value, comes back unchanged. The decimal tables are
        /// rebuilt on every call.
        /// </summary>
        public static string getDisplayUoMTxt(int nDisplayUnitOfMeasure, string szField, string szValue)
        {
            try
            {
                if (szValue == null || szValue.Length == 0) return szValue;

                // Feet per meter. Area conversion multiplies by its square, about 10.7639.
                double dRatio = 3.2808399;

                // Decimal places per field. Distances get 3 in metric and 4 in imperial, Pmtr and
                // Length 0, Segment 1, Stake 2.
                ListHash<int> oMetricHash = new ListHash<int>();
                oMetricHash.put(PROP_DEPTH, 3);
                oMetricHash.put(PROP_ACCURACY, 3);
                oMetricHash.put(PROP_VERTACCURACY, 3);
                oMetricHash.put(PROP_ANTENNA, 3);

                oMetricHash.put(PROP_ALTITUDE, 3);
                oMetricHash.put(PROP_ELPS_ALTITUDE, 3);
                oMetricHash.put(PROP_ELEVATION, 3);

                oMetricHash.put(PROP_GPS_ALTITUDE, 3);
                oMetricHash.put(PROP_GPS_ELPS_ALTITUDE, 3);
                oMetricHash.put(PROP_GPS_ELEVATION, 3);

                oMetricHash.put(PROP_SITE_ALTITUDE, 3);
                oMetricHash.put(PROP_SITE_ELPS_ALTITUDE, 3);
                oMetricHash.put(PROP_SITE_ELEVATION, 3);

                oMetricHash.put(PROP_PMTR, 0);
                oMetricHash.put(PROP_LENGTH, 0);
                oMetricHash.put(PROP_SEGMENT, 1);
                oMetricHash.put(PROP_STAKE, 2);

                ListHash<int> oMetricAreaHash = new ListHash<int>();
                oMetricAreaHash.put(PROP_AREA, 0);

                ListHash<int> oImperialHash = new ListHash<int>();
                oImperialHash.put(PROP_DEPTH, 4);
                oImperialHash.put(PROP_ACCURACY, 4);
                oImperialHash.put(PROP_VERTACCURACY, 4);
                oImperialHash.put(PROP_ANTENNA, 4);

                oImperialHash.put(PROP_ALTITUDE, 4);
                oImperialHash.put(PROP_ELPS_ALTITUDE, 4);
                oImperialHash.put(PROP_ELEVATION, 4);

                oImperialHash.put(PROP_GPS_ALTITUDE, 4);
                oImperialHash.put(PROP_GPS_ELPS_ALTITUDE, 4);
                oImperialHash.put(PROP_GPS_ELEVATION, 4);

                oImperialHash.put(PROP_SITE_ALTITUDE, 4);
                oImperialHash.put(PROP_SITE_ELPS_ALTITUDE, 4);
                oImperialHash.put(PROP_SITE_ELEVATION, 4);

                oImperialHash.put(PROP_PMTR, 0);
                oImperialHash.put(PROP_LENGTH, 0);
                oImperialHash.put(PROP_SEGMENT, 1);
                oImperialHash.put(PROP_STAKE, 2);

                ListHash<int> oImperialAreaHash = new ListHash<int>();
                oImperialAreaHash.put(PROP_AREA, 0);

                // PDOP is rounded but never converted and gets no unit.
                ListHash<int> oNotAMeasurementHash = new ListHash<int>();
                oNotAMeasurementHash.put(PROP_PDOP, 3);

                // Accepts either key style. For example, "GPS_Altitude" becomes "GPS Altitude"
                // before lookup.
                szField = ToPropName(szField);

                bool isArea = oMetricAreaHash.containsKey(szField) || oImperialAreaHash.containsKey(szField);
                bool isNotAMeasurement = oNotAMeasurementHash.containsKey(szField);
                bool isMetric = nDisplayUnitOfMeasure == UOM_TYPE_METRIC;

                // int.MinValue marks a field with no table entry. Such values skip the conversion
                // block and return as given.
                int nDecimals = int.MinValue;
                if (isNotAMeasurement)
                {
                    nDecimals = oNotAMeasurementHash.get(szField);
                }
                else if (isMetric)
                {
                    if (oMetricHash.containsKey(szField))
                    {
                        nDecimals = oMetricHash.get(szField);
                    }
                    else if (oMetricAreaHash.containsKey(szField))
                    {
                        nDecimals = oMetricAreaHash.get(szField);
                    }
                }
                else
                {
                    if (oImperialHash.containsKey(szField))
                    {
                        nDecimals = oImperialHash.get(szField);
                    }
                    else if (oImperialAreaHash.containsKey(szField))
                    {
                        nDecimals = oImperialAreaHash.get(szField);
                    }
                }

                if (nDecimals != int.MinValue)
                {
                    // Area values lose "m2" while others lose every "m". Spaces are then removed,
                    // so "12.5 m" parses as 12.5.
                    string szTmp = (isArea) ? szValue.Replace("m2", "") : szValue.Replace("m", "");
                    szTmp = szTmp.Replace(" ", "");
                    double dVal = 0;
                    try
                    {
                        // Unparsable text leaves dVal at 0, which then displays as "0 m" or "0
                        // ft".
                        dVal = double.Parse(szTmp);
                    }
                    catch (Exception) { }

                    if (isNotAMeasurement)
                    {
                        dVal = StrUtils.round(dVal, nDecimals);
                        szValue = dVal.ToString() ?? "";
                    }
                    else if (isMetric)
                    {
                        dVal = StrUtils.round(dVal, nDecimals);
                        szValue = (isArea) ? (dVal.ToString() + " m2") : (dVal.ToString() + " m");
                    }
                    else
                    {
                        // Imperial example: "12.3456 m" for Altitude becomes 12.3456 × 3.2808399 =
                        // 40.50394, rounded to 4 places with " ft". "100 m2" for Area becomes
                        // about 1076.39 before rounding to 0 places with " ft2".
                        dVal = (isArea) ? (dVal * dRatio * dRatio) : (dVal * dRatio);
                        dVal = StrUtils.round(dVal, nDecimals);
                        szValue = (isArea) ? (dVal.ToString() + " ft2") : (dVal.ToString() + " ft");
                    }
                }
            }
            catch (Exception e) { App.e("PlaceMarkData.getDisplayUoMTxt", e); }
            return szValue;
        }

        /// <summary>
        /// Replaces every space with an underscore. For example, "Vert Accur" becomes "Vert_Accur".
        /// A null argument throws.
        /// </summary>
        public static string ToFieldName(string szPropName)
        {
            return szPropName.Replace(' ', '_');
        }

        /// <summary>
        /// Inverse of ToFieldName. Any underscore becomes a space, including one that was in the
        /// original key.
        /// </summary>
        public static string ToPropName(string szFieldName)
        {
            return szFieldName.Replace('_', ' ');
        }

        /// <summary>
        /// Builds a multi-line diagnostic text. Null fields are skipped, properties are listed in
        /// hash order, and only the first geometry type is printed.
        /// </summary>
        public override string ToString()
        {
            string sz = "";
            sz += "m_nType: " + m_nType.ToString();
            if (m_szName != null) sz += "\nm_szName: " + m_szName;
            if (m_szTableID != null) sz += "\nm_szSourceID: " + m_szTableID;
            if (m_szPlaceMarkID != null) sz += "\nm_szPlaceMarkID: " + m_szPlaceMarkID;

            if (m_szStyle != null) sz += "\nm_szStyle: " + m_szStyle;
            sz += "\nm_bIsHtmlDesc: " + m_bIsHtmlDesc.ToString();

            if (m_szNote != null) sz += "\nm_szNote: " + m_szNote;

            if (m_oProp != null)
            {
                for (int i = 0; i < m_oProp.size(); i++)
                {
                    sz += "\n" + m_oProp.getKey(i) + ": " + m_oProp.get(i);
                }
            }

            if (m_aGeoTypes != null)
            {
                sz += "\nm_aGeoTypes[0]: " + m_aGeoTypes[0].ToString();
            }

            if (m_aGeoList != null)
            {
                sz += "\nCoordinates: ";
                for (int i = 0; i < m_aGeoList.Count; i++)
                {
                    List<GeoPointEx> list = m_aGeoList[i];
                    for (int j = 0; j < list.Count; j++)
                    {
                        sz += list[j].ToString() + ", ";
                    }
                    sz += " | ";
                }
            }

            if (m_oCircleCenter != null)
            {
                sz += "\nm_oCircleCenter: " + m_oCircleCenter.ToString();
            }

            return sz;
        }

        /// <summary>
        /// A null m_oProp makes this a silent no-op rather than creating the hash, unlike the
        /// extra-metadata setter.
        /// </summary>
        public void setProperty(string szKey, string szValue)
        {
            if (m_oProp == null) return;
            m_oProp.put(szKey, szValue);
        }

        /// <summary>
        /// Never returns null. A missing hash or a missing key both give "".
        /// </summary>
        public string getProperty(string szKey)
        {
            if (m_oProp == null) return "";
            string szValue = m_oProp.get(szKey);
            if (szValue == null) szValue = "";
            return szValue;
        }

        /// <summary>
        /// A negative index targets the place mark's own annotations. Any other index selects a
        /// file by position and needs m_oFileList to be non-null and long enough.
        /// </summary>
        public void setAnnotations(int nFileIndex, List<Annotation> aAnnList)
        {
            if (nFileIndex < 0) m_oAnnList = aAnnList;
            else m_oFileList.get(nFileIndex).m_oAnnList = aAnnList;
        }

        /// <summary>
        /// Same index convention as setAnnotations. A file's list may come back null.
        /// </summary>
        public List<Annotation> getAnnotations(int nFileIndex)
        {
            if (nFileIndex < 0) return m_oAnnList;
            return m_oFileList.get(nFileIndex).m_oAnnList;
        }

        /// <summary>
        /// Negative index sets the place mark's note. Otherwise it sets the note of the file at
        /// that position.
        /// </summary>
        public void setNoteProperty(int nFileIndex, string szValue)
        {
            if (nFileIndex < 0) m_szNote = szValue;
            else m_oFileList.get(nFileIndex).m_szNote = szValue;
        }

        public string getNoteProperty(int nFileIndex)
        {
            if (nFileIndex < 0) return m_szNote;
            return m_oFileList.get(nFileIndex).m_szNote;
        }

        /// <summary>
        /// Creates the hash on first write, so a place mark with no metadata needs none allocated.
        /// </summary>
        private void setMetaExtraProperty(string szKey, string szValue)
        {
            if (m_oMetaExtra == null) m_oMetaExtra = new ListHash<string>();
            m_oMetaExtra.put(szKey, szValue);
        }

        /// <summary>
        /// A negative index writes to the place mark's own metadata. Otherwise the file's metadata
        /// hash is created on first write.
        /// </summary>
        public void setMetaExtraProperty(int nFileIndex, string szKey, string szValue)
        {
            if (nFileIndex < 0)
            {
                setMetaExtraProperty(szKey, szValue);
            }
            else
            {
                PlaceMarkFile oFile = m_oFileList.get(nFileIndex);
                if (oFile.m_oMetaExtra == null) oFile.m_oMetaExtra = new ListHash<string>();
                oFile.m_oMetaExtra.put(szKey, szValue);
            }
        }

        /// <summary>
        /// Returns "" when the hash or the key is missing, never null.
        /// </summary>
        private string getMetaExtraProperty(string szKey)
        {
            if (m_oMetaExtra == null) return "";
            string szValue = m_oMetaExtra.get(szKey);
            if (szValue == null) szValue = "";
            return szValue;
        }

        /// <summary>
        /// Mirrors the setter's index convention and the "" result for missing entries.
        /// </summary>
        public string getMetaExtraProperty(int nFileIndex, string szKey)
        {
            if (nFileIndex < 0)
            {
                return getMetaExtraProperty(szKey);
            }
            else
            {
                PlaceMarkFile oFile = m_oFileList.get(nFileIndex);
                if (oFile.m_oMetaExtra == null) return "";
                string szValue = oFile.m_oMetaExtra.get(szKey);
                if (szValue == null) szValue = "";
                return szValue;
            }
        }

        /// <summary>
        /// Only single polygons and circles are tested, so a multi-polygon answers false. Vertices
        /// come from the first point list only. An empty list makes nLen -1, the array allocation
        /// throws, and the catch yields false.
        /// </summary>
        public bool IsPointInPoly(GeoPointEx p)
        {
            try
            {
                if (m_aGeoTypes[0] == TYPE_POLY || m_aGeoTypes[0] == TYPE_POLY_CIRCLE)
                {
                    double sLon = p.getLon();
                    double sLat = p.getLat();

                    GeoPointEx oPoint = null;
                    List<GeoPointEx> oList = m_aGeoList[0];
                    // The last stored point is left out. For example, 5 stored points pass 4
                    // vertices to GeoUtils.IsPointInPoly.
                    int nLen = oList.Count - 1;
                    double[] oLon = new double[nLen];
                    double[] oLat = new double[nLen];
                    for (int i = 0; i < nLen; i++)
                    {
                        oPoint = oList[i];
                        oLon[i] = oPoint.getLon();
                        oLat[i] = oPoint.getLat();
                    }

                    if (GeoUtils.IsPointInPoly(nLen, oLon, oLat, sLon, sLat) == true) return true;
                }
            }
            catch (Exception e) { App.e("PlaceMarkData.IsPointInPoly", e); }

            return false;
        }

        /// <summary>
        /// Each point is duplicated into new lists, keeping list and point order. A null geometry
        /// gives an empty list, not null.
        /// </summary>
        public List<List<GeoPointEx>> DupGeoList()
        {
            List<List<GeoPointEx>> oGeoList = new List<List<GeoPointEx>>();

            if (m_aGeoList != null)
            {
                for (int i = 0; i < m_aGeoList.Count; i++)
                {
                    List<GeoPointEx> oList = m_aGeoList[i];
                    List<GeoPointEx> oOutList = new List<GeoPointEx>();
                    for (int j = 0; j < oList.Count; j++)
                    {
                        oOutList.Add(oList[j].Dup());
                    }
                    oGeoList.Add(oOutList);
                }
            }

            return oGeoList;
        }

        /// <summary>
        /// Element-wise copy of the type codes. Null stays null, and an empty array gives an empty
        /// array.
        /// </summary>
        public int[] DupGeoTypes()
        {
            if (m_aGeoTypes == null) return null;
            int[] aTypes = new int[m_aGeoTypes.Length];
            for (int i = 0; i < m_aGeoTypes.Length; i++)
            {
                aTypes[i] = m_aGeoTypes[i];
            }
            return aTypes;
        }

        /// <summary>
        /// Each annotation is duplicated in order. A null source list gives an empty list.
        /// </summary>
        public List<Annotation> DupAnnList()
        {
            List<Annotation> aList = new List<Annotation>();

            if (m_oAnnList != null)
            {
                for (int i = 0; i < m_oAnnList.Count; i++)
                {
                    Annotation pt = m_oAnnList[i];
                    aList.Add(pt.Dup());
                }
            }
            return aList;
        }

        /// <summary>
        /// Each file is duplicated and keyed by its m_szFileID, in list order. A null file list
        /// stays null so callers can still tell "no list" from an empty one.
        /// </summary>
        public ListHash<PlaceMarkFile> DupFileList()
        {
            if (m_oFileList != null)
            {
                ListHash<PlaceMarkFile> oList = new ListHash<PlaceMarkFile>();
                for (int i = 0; i < m_oFileList.size(); i++)
                {
                    PlaceMarkFile pt = m_oFileList.get(i);
                    oList.put(pt.m_szFileID, pt.Dup());
                }
                return oList;
            }
            return null;
        }
    }
}
