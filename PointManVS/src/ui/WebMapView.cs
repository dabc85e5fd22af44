/*
 * Connects a web-rendered map to native device features. It answers point requests from the map
 * with GeoJSON-style strings, opens native pages for forms, photos, files and sketches, starts
 * offline data fetches and directions, and reports outward through public delegate fields. GPS
 * listening starts in onStartZoomLocation and runs through StartListenGpsAsync: status and
 * progress first, then a reader start or resume in the background, then a locator start through
 * StartLocateAsync. After that the readers call back into onUpdateGPS and onUpdateLocator. Mode
 * flags, the last fix and the last locator reading are shared state that onSetStatus turns into an
 * HTML status string joined by <br/> tags. Results of pushed pages come back through OnResume,
 * which routes each one to the matching callback.
 */
using System;

using System.Text;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;

using PointManVS.db;
using PointManVS.brimeto;
using PointManVS.utils;
using PointManVS.model;
using PointManVS.json;
using Android.Provider;
using Android.Net;
using Math = System.Math;
using PointManVS.Droid;
using Xamarin.Forms;

namespace PointManVS.ui
{
    /// <summary>
    /// Implements the GPS, locator and offline-fetch listener interfaces so the readers and the
    /// fetch task can pass `this` and call back into onUpdateGPS, onUpdateLocator and
    /// OnFetchComplete.
    /// </summary>
    public class WebMapView : View, GpsReaderListener, FetchOfflineDataCallback, LocatorToolReaderListener
    {
        /// <summary>
        /// Backing store for the Project property; the project it holds is copied into every page
        /// argument built here, passed to the offline fetch and used when saving the map location
        /// on pause.
        /// </summary>
        public static readonly Xamarin.Forms.BindableProperty ProjectProperty =
             Xamarin.Forms.BindableProperty.Create(
                 propertyName: "Project",
                 returnType: typeof(ProjectData),
                 declaringType: typeof(WebMapView),
                 defaultValue: default(ProjectData)
                 );

        /// <summary>
        /// Bindable flag read through ImageCaptureMode; it starts out false unless a binding sets
        /// it.
        /// </summary>
        public static readonly Xamarin.Forms.BindableProperty ImageCaptureModeProperty =
             Xamarin.Forms.BindableProperty.Create(
                 propertyName: "ImageCaptureMode",
                 returnType: typeof(bool),
                 declaringType: typeof(WebMapView),
                 defaultValue: false
                 );

        /// <summary>
        /// Bindable integer behind UrlFolderCount, with a default of 0.
        /// </summary>
        public static readonly Xamarin.Forms.BindableProperty UrlFolderCountProperty =
             Xamarin.Forms.BindableProperty.Create(
                 propertyName: "UrlFolderCount",
                 returnType: typeof(int),
                 declaringType: typeof(WebMapView),
                 defaultValue: 0
                 );
 
        /// <summary>
        /// Each delegate type below matches exactly one public callback field further down; the
        /// view invokes those fields to hand work or results to whichever object assigned them.
        /// </summary>
        public delegate void WebMapViewRenderer_OnGpsLocation(GeoPointPedigree p);
        public delegate void WebMapViewRenderer_OnNewFeature();
        public delegate void WebMapViewRenderer_OnSetStatus(string sz);
        public delegate void WebMapViewRenderer_OnGoOffline();
        public delegate void WebMapViewRenderer_OnGoTo();
        public delegate void WebMapViewRenderer_OnHideControls();
        /// <summary>
        /// Returns whether the capture succeeded; onNewSketch turns that boolean into an OK or
        /// Cancel page result for the grid sketch path.
        /// </summary>
        public delegate bool WebMapViewRenderer_OnCaptureScreen(String szFile, String szMapType);
        public delegate void WebMapViewRenderer_OnImagePageComplete(ImagePageResult oResult);
        public delegate void WebMapViewRenderer_OnMapIt(String szLayerID, String szFID);
        public delegate void WebMapViewRenderer_OnNewReportFeature(SearchPageArgs oArgs);
        public delegate void WebMapViewRenderer_OnNewReportFeatureComplete(bool bOK, SearchPageArgs oArgs);
        public delegate void WebMapViewRenderer_OnQuickSearch(String szTerm);
        public delegate void WebMapViewRenderer_OnReportFeaturesDeleted(JSONArray aLayerIDs, JSONArray aFeatures);
        public delegate void WebMapViewRenderer_OnPageResize();
        public delegate void WebMapViewRenderer_OnLocate();
        public delegate void WebMapViewRenderer_OnLaunchDirectionsApp(JSONObject oLatLonJSON);
        public delegate void WebMapViewRenderer_OnSendProject();
        public delegate void WebMapViewRenderer_OnToggleLocationServices(bool bStart);

        /// <summary>
        /// Callers assign these fields directly rather than subscribing with +=, so each holds a
        /// single target that replaces any earlier one; OnDestroy resets four of them to null.
        /// </summary>
        public WebMapViewRenderer_OnGpsLocation OnGpsLocation;
        public WebMapViewRenderer_OnNewFeature OnNewFeature;
        public WebMapViewRenderer_OnSetStatus OnSetStatus;
        public WebMapViewRenderer_OnGoOffline OnGoOffline;
        public WebMapViewRenderer_OnGoTo OnGoTo;
        public WebMapViewRenderer_OnHideControls OnHideControls;
        public WebMapViewRenderer_OnCaptureScreen OnCaptureScreen;
        public WebMapViewRenderer_OnImagePageComplete OnImagePageComplete;
        public WebMapViewRenderer_OnMapIt OnMapIt;
        public WebMapViewRenderer_OnNewReportFeature OnNewReportFeature;
        public WebMapViewRenderer_OnNewReportFeatureComplete OnNewReportFeatureComplete;
        public WebMapViewRenderer_OnQuickSearch OnQuickSearch;
        public WebMapViewRenderer_OnReportFeaturesDeleted OnReportFeaturesDeleted;
        public WebMapViewRenderer_OnPageResize OnPageResize;
        public WebMapViewRenderer_OnLocate OnLocate;
        public WebMapViewRenderer_OnLaunchDirectionsApp OnLaunchDirectionsApp;
        public WebMapViewRenderer_OnSendProject OnSendProject;
        public WebMapViewRenderer_OnToggleLocationServices OnToggleLocationServices;

        public bool PreserveState { get; set; }
        /// <summary>
        /// When set, OnDestroy forwards to its OnDestroy so a subclass of WebMapState can release
        /// what it holds.
        /// </summary>
        public WebMapState PreservedMapState { get; set; }
        public bool IsGridBurn { get; set; }

        /// <summary>
        /// While true, onUpdateGPS returns at once and drops every incoming fix, including the null
        /// that would otherwise stop listening.
        /// </summary>
        protected bool m_bIsSaving = false;
        /// <summary>
        /// Edit mode and roaming mode decide how onUpdateGPS builds the point it forwards;
        /// onStartZoomLocation sets one of them and onStopZoomLocation clears both.
        /// </summary>
        protected bool m_bIsEditMode = false;
        /// <summary>
        /// Set by onUpdateStakeMode whenever it produced a stake readout; while true onSetStatus
        /// builds no text, so the stake readout is not overwritten by the normal GPS status.
        /// </summary>
        protected bool m_bIsStakeMode = false;
        /// <summary>
        /// True only while a locator feed is active: StartLocateAsync's result or a resumed feed
        /// sets it, and a stop or a null reading clears it.
        /// </summary>
        protected bool m_bIsLocatorMode = false;
        /// <summary>
        /// Set when a configured locator failed to start, so the status shows a "locator off" line
        /// instead of the locator readings.
        /// </summary>
        protected bool m_bShowLocatorOff = false;
        /// <summary>
        /// Becomes true only when StartListenGpsAsync finishes successfully; onStartZoomLocation
        /// uses it to avoid starting a second task.
        /// </summary>
        protected bool m_bIsGPSMode = false;
        protected bool m_bIsGPSRoamingMode = false;
        /// <summary>
        /// True from OnPreExecute until the first fix arrives or the start fails; while true
        /// onSetStatus appends an extra line.
        /// </summary>
        protected bool m_bObtainingGpsFix = false;
        /// <summary>
        /// onUpdateGPS clears this on the first fix after its mode-specific handling, then sends a
        /// null location and calls onStopZoomLocation.
        /// </summary>
        protected bool m_bObtainGpsForLoad = false;                 // Start GPS for loading the map at an initial GPS location that will be used as center.
        /// <summary>
        /// Most recent fix; null means no fix yet, which blanks the GPS part of the status and
        /// makes getGpsPointEx return null. onStopListenGPS resets it.
        /// </summary>
        protected LocationEx m_oLastLocGPS = null;
        /// <summary>
        /// Most recent locator reading; while its m_bReadInProgress is set the status shows
        /// "reading" and getGpsPointEx refuses a locate point.
        /// </summary>
        protected LocatorData m_oLastLocate = null;
        /// <summary>
        /// Taken from GpsReader.get() the first time the start task runs; onStopListenGPS either
        /// pauses it and keeps the reference or stops it and sets it to null.
        /// </summary>
        protected GpsReader m_oGpsReader = null;
        protected LocatorToolReader m_oLocatorReader = null;
        /// <summary>
        /// Toast-style progress shown while a locator read is in progress; ShowLocateReading
        /// creates it lazily and releases it on the main thread.
        /// </summary>
        protected ProgressDlg m_oLocatorReadProg = null;
        protected StartListenGpsAsync m_oStartGPSTask = null;
        /// <summary>
        /// Holds the search page's arguments between OnResume raising OnNewReportFeature and
        /// onNewReportPlaceMarkComplete, which consumes and clears them.
        /// </summary>
        protected SearchPageArgs m_oNewReportFeatureArgs = null;

        /// <summary>
        /// Current map view, exposed as public fields: OnPause saves the center and zoom, and
        /// onGoOffline passes them on. The view spans are full widths, so a longitude span of 0.02
        /// becomes a half span of 0.01 in the fetch.
        /// </summary>
        public int         m_nZoom = 14;
        /// <summary>
        /// Counts open dialogs so the modal background is shown only for the first and hidden only
        /// after the last closes.
        /// </summary>
        public int         m_nDialogCount = 0;
        public double      m_dCenterLon;
        public double      m_dCenterLat;
        public double      m_dViewSpanLon;
        public double      m_dViewSpanLat;

        public WebMapView()
        {
        }

        /// <summary>
        /// Saves the current center and zoom for the project when the setting to reopen at the last
        /// location is on; any exception is logged and swallowed.
        /// </summary>
        public void OnPause()
        {
            try
            {
                App.e("WebMapView.OnPause", "pause");

                // A zero latitude or longitude is treated as "no center yet", so a center lying
                // exactly on the equator or the prime meridian is never saved.
                if (App.get().getAppSettings().m_bSetLocationToLastOnOpen &&
                    (m_dCenterLon != 0 && m_dCenterLat != 0))
                {
                    GeoPointEx oCenter = new GeoPointEx(m_dCenterLat, m_dCenterLon);
                    AppSettings.SaveMapLocation(this.Project, oCenter, m_nZoom);
                }
            }
            catch (Exception ex)
            {
                App.e("WebMapView.OnPause", ex);
            }
        }

        
        /// <summary>
        /// Receives the result of the page that just closed and dispatches it by its runtime type.
        /// Image results go to OnImagePageComplete, sketch results go into the next sketch step,
        /// and search results may report deletions, center the map on a feature or start a new
        /// report feature.
        /// </summary>
        public void OnResume(BasePageResult oPrevPageResult = null)
        {
            try
            {
                App.e("WebMapView.OnResume", "resume");

                if (oPrevPageResult != null)
                {
                    if (oPrevPageResult is ImagePageResult)
                    {
                        if (OnImagePageComplete != null)
                            OnImagePageComplete((ImagePageResult)oPrevPageResult);
                    }
                    else if (oPrevPageResult is BurnMapPageResult)
                    {
                        // A finished sketch page leads to onNewSketchNext, which either pushes the
                        // image page for the sketch or reports a cancelled image result.
                        onNewSketchNext((BurnMapPageResult)oPrevPageResult);
                    }

                    // Checked separately from the image and sketch chain above, and handled in
                    // three steps: deletions, then either map-it or new report feature.
                    if (oPrevPageResult is SearchPageResult)
                    {
                        SearchPageArgs oArgs = ((SearchPageResult)oPrevPageResult).Data;

                        // The deleted layer IDs and features are cleared after they are reported,
                        // so the same argument object cannot report them again on a later resume.
                        if (oArgs.m_aDeletedFeatures != null &&
                            oArgs.m_aDeletedFeatures.Count > 0)
                        {
                            if (OnReportFeaturesDeleted != null)
                                OnReportFeaturesDeleted(oArgs.m_aDeletedLayerIDs, oArgs.m_aDeletedFeatures);

                            oArgs.m_aDeletedLayerIDs.Clear();
                            oArgs.m_aDeletedFeatures.Clear();
                        }

                        // Map-it takes precedence over a new report feature. Its flag and feature
                        // ID are reset so the same arguments do not center the map again.
                        if (oArgs.m_bMapIt)
                        {
                            if (OnMapIt != null)
                                OnMapIt(oArgs.m_szLayerID, oArgs.m_szFID);

                            oArgs.m_bMapIt = false;
                            oArgs.m_szFID = null;
                        }
                        else if (oArgs.m_bNewReportFeature)
                        {
                            // Stored before raising OnNewReportFeature so that
                            // onNewReportPlaceMarkComplete can attach the new row JSON to the same
                            // arguments later.
                            m_oNewReportFeatureArgs = oArgs;

                            if (OnNewReportFeature != null)
                                OnNewReportFeature(oArgs);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.e("WebMapView.OnResume", ex);
            }
        }

        /// <summary>
        /// Tears down for good: onStopListenGPS(true) stops and releases the GPS reader instead of
        /// pausing it, four callbacks are cleared, and any preserved map state is told to clean up.
        /// </summary>
        public void OnDestroy()
        {
            try
            {
                onStopListenGPS(true);

                OnGpsLocation = null;
                OnNewReportFeatureComplete = null;
                OnQuickSearch = null;
                OnPageResize = null;

                if (PreservedMapState != null)
                {
                    PreservedMapState.OnDestroy();
                }
            }
            catch (Exception ex)
            {
                App.e("WebMapView.OnDestroy", ex);
            }
        }

        public ProjectData Project
        {
            get
            {
                return (ProjectData)GetValue(WebMapView.ProjectProperty);
            }
            set
            {
                SetValue(WebMapView.ProjectProperty, value);
            }
        }

        public bool ImageCaptureMode
        {
            get
            {
                return (bool)GetValue(WebMapView.ImageCaptureModeProperty);
            }
            set
            {
                SetValue(WebMapView.ImageCaptureModeProperty, value);
            }
        }

        public int UrlFolderCount
        {
            get
            {
                return (int)GetValue(WebMapView.UrlFolderCountProperty);
            }
            set
            {
                SetValue(WebMapView.UrlFolderCountProperty, value);
            }
        }

        /// <summary>
        /// Only one action is kept; registering again replaces the previous callback.
        /// </summary>
        public void RegisterAction(System.Action<string> oCallback)
        {
            m_oAction = oCallback;
        }

        /// <summary>
        /// Does nothing when no action is registered or the data is null; otherwise it passes the
        /// string through unchanged.
        /// </summary>
        public void InvokeAction(String szData)
        {
            if (m_oAction == null || szData == null)
                return;

            m_oAction(szData);
        }

        /// <summary>
        /// Builds the HTML status text from the last GPS fix and the locator state and sends it
        /// through OnSetStatus. While stake mode is on it builds nothing and leaves the stake
        /// readout in place. It always ends by updating the locator "reading" progress through
        /// ShowLocateReading.
        /// </summary>
        protected void onSetStatus()
        {
            try
            {
                AppSettings oCfg = App.get().getAppSettings();
                String sz = "";
                String szChildValue = "";
                bool bReading = false;

                if (!m_bIsStakeMode)
                {
                    if (m_bIsGPSMode)
                    {
                        if (m_oLastLocGPS != null)
                        {
                            String szAcc = "NA";
                            // The accuracy value is formatted in metres and then passed through
                            // getDisplayUoMTxt, which converts it to the configured unit of
                            // measure. Without an accuracy the line reads "NA".
                            if (m_oLastLocGPS.hasAccuracy())
                                szAcc = PlaceMarkData.getDisplayUoMTxt(oCfg.m_nUnitOfMeasure, "Accuracy", m_oLastLocGPS.getAccuracy().ToString() + " m");

                            sz = App.r("txt_horz_accuracy") + ": " + szAcc;

                            String szVert = "NA";
                            // Double.MaxValue marks an unavailable vertical accuracy; PDOP below
                            // uses the same marker.
                            if (m_oLastLocGPS.m_dVertAccuracy != Double.MaxValue)
                                szVert = PlaceMarkData.getDisplayUoMTxt(oCfg.m_nUnitOfMeasure, "Vert Accur", m_oLastLocGPS.m_dVertAccuracy.ToString() + " m");

                            sz += "<br/>" + App.r("txt_vert_accuracy") + ": " + szVert;

                            // EPSG names are cut to 20 characters to keep the status line short.
                            if (m_oLastLocGPS.m_szEpsgName != null)
                                sz += "<br/>EPSG: " + StrUtils.Truncate(m_oLastLocGPS.m_szEpsgName,20);

                            if (m_oLastLocGPS.m_szGeoidName != null)
                                sz += "<br/>Geoid: " + m_oLastLocGPS.m_szGeoidName;

                            if (m_oLastLocGPS != null)
                            {
                                LocationEx l = m_oLastLocGPS;

                                if (l.hasGpsAltitude())
                                {
                                    // The antenna height is read from a settings string and
                                    // subtracted from the GPS altitude. An empty or unparsable
                                    // value leaves it at 0, and a parse error is logged. Example:
                                    // altitude 105.3 with antenna "2.0" shows "103.3 m" before
                                    // unit conversion.
                                    String szAntennaHeight = oCfg.m_szAntennaHeight;
                                    double dAntennaHeight = 0;
                                    if (szAntennaHeight != null && szAntennaHeight.Length > 0)
                                    {
                                        try
                                        {
                                            dAntennaHeight = double.Parse(szAntennaHeight);
                                        }
                                        catch (Exception ex)
                                        {
                                            App.e("WebMapView.onSetStatus", ex);
                                        }
                                    }
                                   
                                    szChildValue = (l.getGpsAltitude() - dAntennaHeight).ToString() + " m";
                                    szChildValue = PlaceMarkData.getDisplayUoMTxt(oCfg.m_nUnitOfMeasure, "Elevation", szChildValue);
                                }
                                else
                                    szChildValue = "NA";
                                sz += "<br/>" + App.r("txt_elev") + ": " + szChildValue;
                            }

                            String szPDOP= "NA";
                            if(m_oLastLocGPS.m_dPDOP != Double.MaxValue)
                                szPDOP = PlaceMarkData.getDisplayUoMTxt(oCfg.m_nUnitOfMeasure, "PDOP", m_oLastLocGPS.m_dPDOP.ToString() ?? "");

                            sz += "<br/>" + App.r("txt_pdop") + ": " + szPDOP;

                            if (m_oLastLocGPS.m_szDiffSource != null)
                                sz += "<br/>Diff Source: " + m_oLastLocGPS.m_szDiffSource;

                            String szFix = "NA";
                            if (m_oLastLocGPS.getFixType().Length > 0)
                                szFix = m_oLastLocGPS.getFixType();

                            sz += "<br/>" + App.r("") + ": " + szFix;

                        }

                        // The locator line shows the device name with "ready" in server mode,
                        // otherwise "on", or "reading" while a read is in progress. Depth, current
                        // and frequency follow only once a reading has finished.
                        if (m_bIsLocatorMode && m_oLocatorReader != null)
                        {
                            if (sz.Length > 0)
                                sz += "<br/>";

                            string szValue = m_oLocatorReader.isServerMode() ? "ready" : "on";

                            if (m_oLastLocate != null && m_oLastLocate.m_bReadInProgress)
                            {
                                szValue = "reading";
                                // Remembered so the final ShowLocateReading call shows the
                                // progress toast for an unfinished read.
                                bReading = true;
                            }

                            sz += m_oLocatorReader.getDeviceName() + ": " + szValue;

                            if (m_oLastLocate != null && !m_oLastLocate.m_bReadInProgress)
                            {
                                sz += "<br/>" + App.r("txt_depth") + ": " +
                                    PlaceMarkData.getDisplayUoMTxt(oCfg.m_nUnitOfMeasure, "Depth", m_oLastLocate.m_dDepth.ToString() + " m");
                                
                                sz += "<br/>" + App.r("txt_current") + ": " +
                                    PlaceMarkData.getDisplayUoMTxt(oCfg.m_nUnitOfMeasure, "Current", m_oLastLocate.m_dCurrent.ToString() + " mA");
                                
                                sz += "<br/>" + App.r("txt_frequency") + ": " +
                                    PlaceMarkData.getDisplayUoMTxt(oCfg.m_nUnitOfMeasure, "Frequency", m_oLastLocate.m_nFrequency.ToString() + " Hz");
                            }
                        }
                        else if (m_bShowLocatorOff)
                        {
                            if (sz.Length > 0)
                                sz += "<br/>";

                            sz += App.r("txt_locator") + ": " + App.r("txt_locator_off");
                        }
                    }

                    if (m_bObtainingGpsFix)
                    {
                        if (sz.Length > 0)
                            sz += "<br/>";

                        sz += App.r("");
                    }

                    // An empty result still calls OnSetStatus with an empty string, which clears
                    // any stale status.
                    if (sz.Length > 0)
                    {
                        if (OnSetStatus != null)
                            OnSetStatus(sz);
                    }
                    else if(!m_bIsStakeMode && OnSetStatus != null)
                        OnSetStatus("");
                }

                // Runs even in stake mode, so a lingering locator progress toast is hidden
                // whenever no read is in progress.
                ShowLocateReading(bReading);
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onSetStatus", ex);
            }
        }

        protected void onSetMenu()
        {
        }

        /// <summary>
        /// Chooses edit mode for collecting a point or roaming mode for following the position,
        /// then starts listening unless GPS mode is already on. Both flags can be true after two
        /// calls, and onUpdateGPS tests roaming first.
        /// </summary>
        public void onStartZoomLocation(bool bEditMode)
        {
            try
            {
                if (bEditMode)
                {
                    m_bIsEditMode = true;
                }
                else
                {
                    m_bIsGPSRoamingMode = true;
                }

                if (!m_bIsGPSMode)
                    onStartListenGPS();
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onStartZoomLocation", ex);
            }
        }

        /// <summary>
        /// Stops listening without exiting, so a connected reader is paused rather than released.
        /// Stake and GPS mode are cleared only if the stop succeeded, but roaming and edit mode are
        /// cleared in every case.
        /// </summary>
        public void onStopZoomLocation()
        {
            try
            {
                if (onStopListenGPS(false))
                {
                    m_bIsStakeMode = false;
                    m_bIsGPSMode = false;
                    onSetMenu();
                }

                m_bIsGPSRoamingMode = false;
                m_bIsEditMode = false;
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onStopZoomLocation", ex);
            }
        }

        /// <summary>
        /// Builds the stake-out readout for a target feature: accuracies, elevation, PDOP,
        /// correction and datum names, fix type, distance, cut or fill, and direction arrows. With
        /// no east/west text or no fix the readout is empty, which turns stake mode off and clears
        /// the status.
        /// </summary>
        public void onUpdateStakeMode(String szDistance, String szEastWest, String szNorthSouth, String szFeatureAlt)
        {
            try
            {
                String szChildValue = "";

                if (szEastWest != null && szEastWest.Length > 0 && m_oLastLocGPS != null)
                {
                    String szValue;

                    szValue = PlaceMarkData.getDisplayUoMTxt(App.get().getAppSettings().m_nUnitOfMeasure, "Accuracy", m_oLastLocGPS.getAccuracy().ToString() + " m");

                    szChildValue = App.r("txt_horz_accuracy") + ": " + szValue;

                    if (m_oLastLocGPS.m_dVertAccuracy != Double.MaxValue)
                        szValue = PlaceMarkData.getDisplayUoMTxt(App.get().getAppSettings().m_nUnitOfMeasure, "Vert Accur", m_oLastLocGPS.m_dVertAccuracy.ToString() + " m");
                    else
                        szValue = "NA";

                    szChildValue += "<br/>" + App.r("txt_vert_accuracy") + ": " + szValue;

                    if (m_oLastLocGPS != null)
                    {
                        LocationEx l = m_oLastLocGPS;
                        if (l.hasGpsAltitude())
                        {
                            double dAntennaHeight = 0;
                            String szAntennaHeight = App.get().getAppSettings().m_szAntennaHeight;
                            try
                            {
                                // Parse errors in the antenna height are logged and leave it at 0;
                                // the elevation is still shown.
                                if (szAntennaHeight.Length > 0)
                                    dAntennaHeight = double.Parse(szAntennaHeight);
                            }
                            catch (Exception ex)
                            {
                                App.e("PointManMapActivity.onUpdateStakeMode.parseAntennaHeight", ex);
                            }
                            szValue = PlaceMarkData.getDisplayUoMTxt(App.get().getAppSettings().m_nUnitOfMeasure, "Elevation", (l.getGpsAltitude() - dAntennaHeight).ToString() + " m");
                        }
                        else
                            szValue = "NA";
                        szChildValue += "<br/>" + App.r("txt_elev") + ": " + szValue;
                    }

                    if (m_oLastLocGPS.m_dPDOP != Double.MaxValue)
                        szValue = m_oLastLocGPS.m_dPDOP.ToString() ?? "";
                    else
                        szValue = "NA";

                    szChildValue += "<br/>" + App.r("txt_pdop") + ": " + szValue;

                    if (m_oLastLocGPS.m_szDiffSource != null)
                        szChildValue += "<br/>Diff Source: " + m_oLastLocGPS.m_szDiffSource;

                    if (m_oLastLocGPS.m_szEpsgName != null)
                        szChildValue += "<br/>EPSG: " + StrUtils.Truncate(m_oLastLocGPS.m_szEpsgName, 20);

                    if (m_oLastLocGPS.m_szGeoidName != null)
                        szChildValue += "<br/>Geoid: " + m_oLastLocGPS.m_szGeoidName;

                    szValue = m_oLastLocGPS.getFixType();
                    if (szValue.Length == 0)
                        szValue = "NA";

                    szChildValue += "<br/>" + App.r("") + ": " + szValue;

                    szChildValue = szChildValue + "<br/>Distance: " + szDistance;

                    if (m_oLastLocGPS.hasGpsAltitude() && szFeatureAlt != null && szFeatureAlt.Length > 0)
                    {
                        double dCutFill = 0;
                        // The feature altitude arrives as display text such as "12.5 m". The unit
                        // letter and spaces are stripped before parsing, and a failed parse leaves
                        // the target at 0.
                        szValue = szFeatureAlt.Replace("m", "");
                        szValue = szValue.Replace(" ", "");
                        try
                        {
                            dCutFill = double.Parse(szValue);
                        }
                        catch (Exception)
                        {
                        }

                        double dGpsAlt = m_oLastLocGPS.getGpsAltitude();
                        double dAntennaHeight = 0;
                        String szAntennaHeight = App.get().getAppSettings().m_szAntennaHeight;
                        if (szAntennaHeight.Length > 0)
                        {
                            try
                            {
                                dAntennaHeight = double.Parse(szAntennaHeight);
                            }
                            catch (Exception ex)
                            {
                                App.e("PointManMapActivity.onUpdateStakeMode.parseAntennaHeight", ex);
                            }
                        }

                        double dCurrAlt = dGpsAlt - dAntennaHeight;
                        // A positive difference means the ground is below the target. Example:
                        // target 12.5, GPS altitude 12.0, antenna 1.5 gives a current height of
                        // 10.5, a difference of 2.0 and "Fill: 2 m". A difference of exactly 0 is
                        // reported as Cut.
                        double dDiff = dCutFill - dCurrAlt;
                        double dDiffAbs = Math.Abs(dDiff);

                        szValue = PlaceMarkData.getDisplayUoMTxt(App.get().getAppSettings().m_nUnitOfMeasure, "Stake", dDiffAbs.ToString() + " m");

                        if (dDiff > 0)
                            szChildValue += "<br/>Fill: " + szValue;
                        else
                            szChildValue += "<br/>Cut: " + szValue;
                    }
                    else
                        szChildValue += "<br/>Cut: NA";

                    // Arrows are chosen from the first letter only: "W" points left and anything
                    // else right; "N" points up and anything else down.
                    if (szEastWest.StartsWith("W"))
                        szChildValue = szChildValue + "<br/>" + szEastWest + "  ←";
                    else
                        szChildValue = szChildValue + "<br/>" + szEastWest + "  →";

                    if (szNorthSouth.StartsWith("N"))
                        szChildValue = szChildValue + "<br/>" + szNorthSouth + "  ↑";
                    else
                        szChildValue = szChildValue + "<br/>" + szNorthSouth + "  ↓";
                }

                // Setting stake mode here is what keeps onSetStatus from replacing this readout
                // until a later empty update turns it off.
                if (szChildValue.Length > 0)
                {
                    m_bIsStakeMode = true;

                    if (OnSetStatus != null)
                        OnSetStatus(szChildValue);
                }
                else
                {
                    m_bIsStakeMode = false;

                    if (OnSetStatus != null)
                        OnSetStatus("");
                }
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onUpdateStakeMode", ex);
            }
        }

        /// <summary>
        /// Hands the start to StartListenGpsAsync. The obtaining-fix flag is reset here only when
        /// creating or executing the task throws; otherwise the task's post step handles failure.
        /// </summary>
        protected void onStartListenGPS()
        {
            try
            {
                m_oStartGPSTask = new StartListenGpsAsync(this);
                m_oStartGPSTask.Execute();
            }
            catch (Exception ex)
            {
                m_bObtainingGpsFix = false;
                onSetStatus();
                App.e("WebMapView.onStartListenGPS", ex);
            }
        }

        /// <summary>
        /// Stops or pauses the readers under a lock on the view, the same lock the start task holds
        /// in each phase, so start and stop do not interleave. A connected locator is paused and
        /// kept; one that is not connected is stopped and released. The GPS reader is always
        /// stopped on exit and otherwise paused if connected. It returns false only when an
        /// exception occurred.
        /// </summary>
        protected bool onStopListenGPS(bool bExit)
        {
            try
            {
                lock (this)
                {
                    m_bShowLocatorOff = false;
                    m_bObtainingGpsFix = false;

                    if (m_oLocatorReader != null)
                    {
                        if (m_oLocatorReader.isConnected())
                        {
                            m_oLocatorReader.PauseFeed(true);
                        }
                        else
                        {
                            m_oLocatorReader.stop();
                            m_oLocatorReader = null;
                        }

                        m_oLastLocate = null;
                        m_bIsLocatorMode = false;
                    }

                    if (m_oGpsReader != null)
                    {
                        if (bExit)
                        {
                            m_oGpsReader.stop();
                            m_oGpsReader = null;
                        }
                        else if (m_oGpsReader.isConnected())
                        {
                            //
                            // Do not stop gps reader, just stop feed and wait.
                            //
                            m_oGpsReader.PauseFeed(true, this);
                        }
                        else
                        {
                            m_oGpsReader.stop();
                            m_oGpsReader = null;
                        }
                    }

                    // These are cleared on every path, so the status rebuilt just after shows no
                    // GPS lines.
                    m_oLastLocGPS = null;
                    m_bIsGPSMode = false;
                    onSetStatus();
                }
                return true;
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onStopListenGPS", ex);
            }
            return false;
        }

        /// <summary>
        /// Reader callback for each fix. A null location means the fix was lost: listeners receive
        /// null and listening stops. When neither roaming nor edit mode is set, the fix is neither
        /// forwarded nor stored.
        /// </summary>
        public void onUpdateGPS(LocationEx oLocation)
        {
            try
            {
                if (m_bIsSaving)
                    return;

                m_bObtainingGpsFix = false;

                if (oLocation == null)
                {
                    OnGpsLocation(null);
                    onStopListenGPS(false);
                    onSetMenu();
                    return;
                }

                if (m_bIsGPSRoamingMode)
                {
                    // Roaming forwards only the map latitude and longitude; edit mode below also
                    // copies the map altitude when the location has one.
                    GeoPointPedigree oPoint = new GeoPointPedigree(oLocation.getMapLatitude(), oLocation.getMapLongitude());
                    OnGpsLocation(oPoint);
                    m_oLastLocGPS = oLocation;
                    onSetStatus();
                }
                else if (m_bIsEditMode)
                {
                    GeoPointPedigree oPoint = new GeoPointPedigree(oLocation.getMapLatitude(), oLocation.getMapLongitude());
                    if (oLocation.hasMapAltitude())
                        oPoint.setAltitude(oLocation.getMapAltitude());

                    OnGpsLocation(oPoint);
                    m_oLastLocGPS = oLocation;
                    onSetStatus();
                }

                if (m_bObtainGpsForLoad)
                {
                    m_bObtainGpsForLoad = false;
                    OnGpsLocation(null);
                    onStopZoomLocation();
                }
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onUpdateGPS", ex);
            }
        }

        /// <summary>
        /// Completes the pending new-report request. Only the exact string "true" counts as
        /// success, and clearing the stored arguments first makes each request complete once.
        /// </summary>
        public void onNewReportPlaceMarkComplete(string szOK, String szNewRowJSON)
        {
            try
            {
                SearchPageArgs oArgs = m_oNewReportFeatureArgs;
                m_oNewReportFeatureArgs = null;
                oArgs.m_szNewRowJSON = szNewRowJSON;
                bool bOK = szOK == "true";

                if (OnNewReportFeatureComplete != null)
                    OnNewReportFeatureComplete(bOK, oArgs);
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onNewReportPlaceMarkComplete", ex);
            }
        }

        /// <summary>
        /// Closes the map data and reopens it for the current project's ID, then pops back to a
        /// freshly built MapPage for that project.
        /// </summary>
        public void onRebootMap()
        {
            try
            {
                App app = App.get();
                AppData oData = AppData.get();

                oData.CloseMap();
                oData.OpenMap(this.Project.m_szID);

                app.pop(null, null, new MapPage(app, this.Project), true, false);
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onRebootMap", ex);
            }
        }

        /// <summary>
        /// Returns the current GPS point as a GeoJSON-style Feature string, for example
        /// {"geometry":{"coordinates":[lon,lat],"type":"Point"},"properties":{...}}. It returns an
        /// empty string when getGpsPointEx yields no point or an error occurs.
        /// </summary>
        public string getGpsPoint(bool bLocate)
        {
            try
            {
                App.e("JSBridge.getGpsPoint", "");

                GeoPointPedigree oLocGPS = getGpsPointEx(bLocate);
                if (oLocGPS == null)
                    return "";

                JSONObject oPlotFeature = new JSONObject();
                JSONObject oGeom = new JSONObject();
                JSONObject oProps = new JSONObject();

                oPlotFeature.Put("geometry", oGeom);
                oPlotFeature.Put("properties", oProps);

                JSONArray coords = new JSONArray();
                // Longitude goes first, matching GeoJSON coordinate order.
                coords.Put(oLocGPS.getLon());
                coords.Put(oLocGPS.getLat());

                oGeom.Put("coordinates", coords);
                oGeom.Put("type", "Point");

                for (int i=0; i< oLocGPS.m_oProperties.size(); i++)
                {
                    string szKey = oLocGPS.m_oProperties.getKey(i);
                    string szValue = oLocGPS.m_oProperties.get(szKey);

                    // Property names from the point are escaped through ToFieldName before they
                    // become JSON keys.
                    string szKeyEscaped = PlaceMarkData.ToFieldName(szKey);
                    oProps.Put(szKeyEscaped, szValue);
                }

                return oPlotFeature.ToString();
            }
            catch (Exception ex)
            {
                App.e("JSBridge.getGpsPoint", ex);
            }
            return "";
        }

        /// <summary>
        /// Turns a tapped map position into the same Feature shape as getGpsPoint; the geometry
        /// keeps the map coordinates and extra properties hold converted values. It returns null,
        /// not an empty string, on error.
        /// </summary>
        public String getManualPoint(double dMapLon, double dMapLat)
        {
            try
            {
                GeoPointPedigree oLoc = new GeoPointPedigree(new GeoPointEx(dMapLat, dMapLon));

                LocationManager oLocMgr = LocationManager.get();

                double dLon = dMapLon;
                double dLat = dMapLat;

                // With a collecting EPSG set, the map coordinates are transformed back into that
                // system and recorded as "GPS" properties. The calibration step below then starts
                // from these values instead of the map ones.
                if (oLocMgr.hasCollectingEpsg())
                {
                    Proj4 p4 = Proj4.get();
                    Proj4Transform oTransRev = oLocMgr.getCollectingEpsgTransformRev();

                    double[] oTransPoint = new double[2];

                    // Every Transform call on the shared Proj4 instance is made inside a lock on
                    // that instance.
                    lock (  p4  )
                    {
                        p4.Transform(oTransRev, dMapLon, dMapLat, oTransPoint);
                    }

                    dLon = oTransPoint[0];
                    dLat = oTransPoint[1];

                    oLoc.setProperty("GPS EPSG", oLocMgr.getCollectingEpsgName());
                    oLoc.setProperty("GPS Longitude", "" + dLon);
                    oLoc.setProperty("GPS Latitude", "" + dLat);
                }

                // A calibration site applies two transforms in sequence, first the site's base
                // transform and then the site transform, to produce the site easting and northing
                // stored as properties.
                if (oLocMgr.hasCalibrationSite())
                {
                    Proj4 p4 = Proj4.get();
                    Proj4Transform oTrans = oLocMgr.getCalibrationSiteTransform();
                    Proj4Transform oTransRev = oLocMgr.getCalibrationSiteBaseTransform();

                    double[] oTransPoint = new double[2];
                    double[] oTransPoint2 = new double[2];

                    lock (p4)
                    {
                        p4.Transform(oTransRev, dLon, dLat, oTransPoint);
                    }

                    lock (p4)
                    {
                        p4.Transform(oTrans, oTransPoint[0], oTransPoint[1], oTransPoint2);
                    }

                    double dSiteEast = oTransPoint2[0];
                    double dSiteNorth = oTransPoint2[1];

                    oLoc.setProperty("Site Name", oLocMgr.getCalibrationSiteName());
                    oLoc.setProperty("Site Northing", "" + dSiteNorth);
                    oLoc.setProperty("Site Easting", "" + dSiteEast);
                }

                JSONObject oPlotFeature = new JSONObject();
                JSONObject oGeom = new JSONObject();
                JSONObject oProps = new JSONObject();

                oPlotFeature.Put("geometry", oGeom);
                oPlotFeature.Put("properties", oProps);

                JSONArray coords = new JSONArray();
                coords.Put(oLoc.getLon());
                coords.Put(oLoc.getLat());

                oGeom.Put("coordinates", coords);
                oGeom.Put("type", "Point");

                if (oLoc.m_oProperties != null)
                {
                    for (int i = 0; i < oLoc.m_oProperties.size(); i++)
                    {
                        string szKey = oLoc.m_oProperties.getKey(i);
                        string szValue = oLoc.m_oProperties.get(szKey);

                        string szKeyEscaped = PlaceMarkData.ToFieldName(szKey);
                        oProps.Put(szKeyEscaped, szValue);
                    }
                }

                return oPlotFeature.ToString();
            }
            catch (Exception ex)
            {
                App.e("WebMapView.getManualPoint", ex);
            }
            return null;
        }

        /// <summary>
        /// Builds a pedigree point from the last fix. It needs a GPS reader that has a last
        /// location and a stored fix; with bLocate it also needs a locator reader and a finished
        /// reading. Otherwise it returns null.
        /// </summary>
        public GeoPointPedigree getGpsPointEx(bool bLocate)
        {
            try
            {
                if (m_oGpsReader == null || m_oGpsReader.m_oLastLocation == null ||
                    m_oLastLocGPS == null)
                    return null;

                if (bLocate)
                {
                    if (m_oLocatorReader == null || m_oLastLocate == null || m_oLastLocate.m_bReadInProgress)
                        return null;
                }

                // A connected reader's feed is paused while the point is built and resumed
                // afterwards.
                bool bGpsPaused = false;
                if (m_oGpsReader.isConnected())
                {
                    App.e("WebMapView.getGpsPoint", "pause");
                    m_oGpsReader.PauseFeed(true, this);

                    bGpsPaused = true;
                }

                AppSettings oCfg = App.get().getAppSettings();
                LocationEx oLoc = m_oLastLocGPS;

                LocatorData dData = m_oLastLocate;
                // The cast yields null for readings that are not laser readings; laser readings
                // add only the locator name, while other readings also add depth, current,
                // frequency and direction.
                LocatorDataLaser aData = dData as LocatorDataLaser;
                GeoPointPedigree oLocGPS = PlaceMarkData.getGpsPoint(oCfg.bShowPedigreeOptions, oCfg, m_oGpsReader, oLoc, aData);

                if (bLocate && oLocGPS != null)
                {
                    if( aData != null )
                        oLocGPS.setProperty("Locator", m_oLocatorReader.getDeviceName()  );
                    else
                    {
                        oLocGPS.setProperty("Locator", m_oLocatorReader.getDeviceName());
                        oLocGPS.setProperty("Depth", "" + dData.m_dDepth + " m");
                        oLocGPS.setProperty("Current", "" + dData.m_dCurrent + " mA");
                        oLocGPS.setProperty("Frequency", "" + dData.m_nFrequency + " Hz");
                        oLocGPS.setProperty("Direction", dData.getDirection() );
                    }
                }

                if (bGpsPaused)
                {
                    App.e("WebMapView.getGpsPoint", "unpause");
                    m_oGpsReader.PauseFeed(false, this);
                }

                return oLocGPS;
            }
            catch (Exception ex)
            {
                App.e("WebMapView.getGpsPointEx", ex);
            }
            return null;
        }

        /// <summary>
        /// Works out a single target location for the given geometry type and raises
        /// OnLaunchDirectionsApp with it as a lat/lon JSON object. A Point uses its first two
        /// entries directly. Lines use BoundingCenter and polygons use SafeBoundingCenter. Multi
        /// geometries use only their first member. Unknown types leave lat and lon null, so nothing
        /// is launched.
        /// </summary>
        public void onStartDirections(string szFeatureLoc, string szFeatureType)
        {
            try
            {
                List<GeoPointEx> aTrimmedPoints = new List<GeoPointEx>();

                JSONTokener x = new JSONTokener(szFeatureLoc);
                JSONArray jLocations = (JSONArray)x.NextValue();

                String lat = null;
                String lon = null;

                if (szFeatureType.Equals("Point"))
                {
                    lat = jLocations.GetString(0);
                    lon = jLocations.GetString(1);
                }
                else if (szFeatureType.Equals("LineString"))
                {
                    for (int nCount = 0; nCount < jLocations.Length(); nCount++)
                    {
                        JSONArray jLoc = jLocations.GetJSONArray(nCount);

                        GeoPointEx pCurr = new GeoPointEx(
                                double.Parse(jLoc.GetString(0)),
                                double.Parse(jLoc.GetString(1)));
                        aTrimmedPoints.Add(pCurr);
                    }

                    GeoPointEx bc = GeoUtils.BoundingCenter(aTrimmedPoints);

                    lat = bc.getLat().ToString();
                    lon = bc.getLon().ToString();
                }
                else if (szFeatureType.Equals("MultiLineString"))
                {
                    // Only the first line of a MultiLineString is used; any later lines are
                    // ignored.
                    JSONArray jLine = jLocations.GetJSONArray(0);

                    for (int nCount = 0; nCount < jLine.Length(); nCount++)
                    {
                        JSONArray jLoc = jLine.GetJSONArray(nCount);

                        GeoPointEx pCurr = new GeoPointEx(
                                double.Parse(jLoc.GetString(0)),
                                double.Parse(jLoc.GetString(1)));
                        aTrimmedPoints.Add(pCurr);
                    }

                    GeoPointEx bc = GeoUtils.BoundingCenter(aTrimmedPoints);

                    lat = bc.getLat().ToString();
                    lon = bc.getLon().ToString();
                }
                else if (szFeatureType.Equals("Polygon"))
                {
                    // All rings of the polygon, holes included, go into one list before the center
                    // is computed.
                    for (int nCount = 0; nCount < jLocations.Length(); nCount++)
                    {
                        JSONArray jLine = jLocations.GetJSONArray(nCount);

                        for (int nCount2 = 0; nCount2 < jLine.Length(); nCount2++)
                        {
                            JSONArray jLoc = jLine.GetJSONArray(nCount2);

                            GeoPointEx pCurr = new GeoPointEx(
                                double.Parse(jLoc.GetString(0)),
                                double.Parse(jLoc.GetString(1)));
                            aTrimmedPoints.Add(pCurr);
                        }
                    }

                    GeoPointEx bc = GeoUtils.SafeBoundingCenter(aTrimmedPoints);

                    lat = bc.getLat().ToString();
                    lon = bc.getLon().ToString();
                }
                else if (szFeatureType.Equals("MultiPolygon"))
                {
                    JSONArray jPoly = jLocations.GetJSONArray(0);

                    for (int nCount = 0; nCount < jPoly.Length(); nCount++)
                    {
                        JSONArray jLine = jPoly.GetJSONArray(nCount);

                        for (int nCount2 = 0; nCount2 < jLine.Length(); nCount2++)
                        {
                            JSONArray jLoc = jLine.GetJSONArray(nCount2);

                            GeoPointEx pCurr = new GeoPointEx(
                                double.Parse(jLoc.GetString(0)),
                                double.Parse(jLoc.GetString(1)));
                            aTrimmedPoints.Add(pCurr);
                        }
                    }

                    GeoPointEx bc = GeoUtils.SafeBoundingCenter(aTrimmedPoints);

                    lat = bc.getLat().ToString();
                    lon = bc.getLon().ToString();
                }

                if (lat != null && lon != null)
                {
                    JSONObject o = new JSONObject();
                    o.Add("lat", lat);
                    o.Add("lon",lon);

                    if (OnLaunchDirectionsApp != null)
                        OnLaunchDirectionsApp(o);
                }
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onStartDirections", ex);
            }
        }

        /// <summary>
        /// Example of the count: open, open, close leaves 1 and the background stays; the next
        /// close brings it to 0 and hides it.
        /// </summary>
        public void onOpenDlg()
        {
            m_nDialogCount++;
            if (m_nDialogCount == 1)
                ModalBg.Show();
        }

        public void onCloseDlg()
        {
            m_nDialogCount--;
            if (m_nDialogCount < 1)
                ModalBg.Hide();
        }

        /// <summary>
        /// Maps four sound names to the numeric codes passed to App.PlaySound; the comparison is
        /// case-sensitive and any other name plays nothing.
        /// </summary>
        public void playSound(String szSound)
        {
            try
            {
                if ("ERROR".Equals(szSound))
                    App.PlaySound(1);
                else if ("NORMAL".Equals(szSound))
                    App.PlaySound(2);
                else if ("SUCCESS".Equals(szSound))
                    App.PlaySound(3);
                else if ("NOTIFY".Equals(szSound))
                    App.PlaySound(4);


            }
            catch (Exception ex)
            {
                App.e("WebMapView.playSound", ex);
            }
        }

        /// <summary>
        /// Opens a new form: the feature JSON is parsed into a placemark and the image page is
        /// pushed in edit mode with forced saving. If the index is not an integer, the exception is
        /// logged and no page is pushed.
        /// </summary>
        public void onNewForm(String szCallback, String szTitle, String szInitList, String szIndex, String szFeatureJSON)
        {
            try
            {
                App oApp = App.get();
                PlaceMarkData oData = AppData.get().getAppDataReader().ParsePlacemark(this.Project, szFeatureJSON);

                App.e("WebMapView.onNewForm", szFeatureJSON);
                ImagePageArgs oArgs = new ImagePageArgs();
                oArgs.m_oProject = this.Project;
                oArgs.m_szTitle = szTitle;
                oArgs.m_szFormPreData = szInitList;
                oArgs.m_bIsForm = true;
                oArgs.m_bEditMode = true;
                oArgs.m_bImageIsNewAlwaysSave = true;
                oArgs.m_oData = oData;
                oArgs.m_szCallback = szCallback;
                oArgs.m_nFileIndex = int.Parse(szIndex);

                oApp.push(new ImagePage(oApp, oArgs));
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onNewForm", ex);
            }
        }

        /// <summary>
        /// Opens a new attached document. The placemark's "File" property is set to the file name
        /// before the page sees it, and the file name also becomes the page title.
        /// </summary>
        public void onNewFile(String szCallback, String szTitle, String szFileName, String szFile, String szIndex, String szFeatureJSON)
        {
            try
            {
                App oApp = App.get();
                PlaceMarkData oData = AppData.get().getAppDataReader().ParsePlacemark(this.Project, szFeatureJSON);

                App.e("JSBridge.onNewFile", szFeatureJSON);

                oData.setProperty("File", szFileName);

                ImagePageArgs oArgs = new ImagePageArgs();
                oArgs.m_oProject = this.Project;
                oArgs.m_szTitle = szFileName;
                oArgs.m_szFormPreData = "";
                oArgs.m_bIsDoc = true;
                oArgs.m_bEditMode = true;
                oArgs.m_bImageIsNewAlwaysSave = true;
                oArgs.m_oData = oData;
                oArgs.m_szCallback = szCallback;
                oArgs.m_szDataFile = szFile;
                oArgs.m_nFileIndex = int.Parse(szIndex);

                oApp.push(new ImagePage(oApp, oArgs));
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onNewFile", ex);
            }
        }

        /// <summary>
        /// Opens the image page for a new photo; any compass value stored in the feature's metadata
        /// for that file index is passed along.
        /// </summary>
        public void onNewPhoto(String szCallback, String szTitle, String szIndex, String szFeatureJSON)
        {
            try
            {
                App oApp = App.get();
                PlaceMarkData oData = AppData.get().getAppDataReader().ParsePlacemark(this.Project, szFeatureJSON);

                App.e("JSBridge.onNewPhoto", szFeatureJSON);

                ImagePageArgs oArgs = new ImagePageArgs();
                oArgs.m_oProject = this.Project;
                oArgs.m_szTitle = szTitle;
                oArgs.m_szFormPreData = "";
                oArgs.m_bIsForm = false;
                oArgs.m_bEditMode = true;
                oArgs.m_bImageIsNewAlwaysSave = true;
                oArgs.m_oData = oData;
                oArgs.m_szCallback = szCallback;
                oArgs.m_nFileIndex = int.Parse(szIndex);
                oArgs.m_szCompass = oData.getMetaExtraProperty(oArgs.m_nFileIndex, "compass");

                oApp.push(new ImagePage(oApp, oArgs));
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onNewPhoto", ex);
            }
        }
        /// <summary>
        /// Starts a sketch whose image goes to photo.jpg in the top cache folder, the same path for
        /// every sketch. The "grid" type captures the screen at once and skips BurnMapPage. Every
        /// other type pushes BurnMapPage, whose result returns through OnResume.
        /// </summary>
        public void onNewSketch(String szCallback, String szMapType, String szIndex, String szFeatureJSON)
        {
            try
            {
                App oApp = App.get();
                AppData oAppData = AppData.get();
                AppDataReader oReader = oAppData.getAppDataReader();
                String szCachePath = oAppData.getTopCacheDir();
                PlaceMarkData oData = oReader.ParsePlacemark(this.Project, szFeatureJSON);

                App.e("WebMapView.onNewSketch", szFeatureJSON);

                BurnMapPageArgs oArgs = new BurnMapPageArgs();
                oArgs.m_oProject = this.Project;
                oArgs.m_oData = oData;
                oArgs.m_szMapType = szMapType;
                oArgs.m_szCallback = szCallback;
                oArgs.m_szDataFile = Path.Combine(szCachePath, "photo.jpg");
                oArgs.m_nFileIndex = int.Parse(szIndex);

                if (szMapType == "grid")
                {
                    // For grid sketches, the capture result alone decides whether the next step
                    // opens the image page (OK) or reports a cancel.
                    bool bSaved = OnCaptureScreen(oArgs.m_szDataFile, szMapType);
                    oArgs.m_bWasSaved = bSaved;
                    BurnMapPageResult oResult = new BurnMapPageResult(oArgs, bSaved ? BasePageResult.PageResult.OK : BasePageResult.PageResult.Cancel);
                    onNewSketchNext(oResult);
                }
                else
                {
                    oApp.push(new BurnMapPage(oApp, oArgs));
                }
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onNewSketch", ex);
            }
        }

        public void onLicenseRenew()
        {
            try
            {
                App app = App.get();

                app.getLicenseMgr().RenewLicense(app);
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onLicenseRenew", ex);
            }
        }

        /// <summary>
        /// Second sketch step: converts the sketch result into image-page arguments with the same
        /// data, callback and file index. An OK result pushes the image page; any other result goes
        /// straight to OnImagePageComplete as a cancelled image result.
        /// </summary>
        public void onNewSketchNext(BurnMapPageResult oResult)
        {
            try
            {
                App oApp = App.get();
                BurnMapPageArgs oBurnArgs = oResult.Data;

                ImagePageArgs oImageArgs = new ImagePageArgs();
                oImageArgs.m_oProject = this.Project;
                oImageArgs.m_szTitle = "New Sketch";
                oImageArgs.m_szFormPreData = "";
                oImageArgs.m_bIsForm = false;
                oImageArgs.m_bEditMode = true;
                oImageArgs.m_bImageIsNewAlwaysSave = true;
                oImageArgs.m_oData = oBurnArgs.m_oData;
                oImageArgs.m_szCallback = oBurnArgs.m_szCallback;
                oImageArgs.m_nFileIndex = oBurnArgs.m_nFileIndex;


                if (oResult.Result == BasePageResult.PageResult.OK)
                {
                    oApp.push(new ImagePage(oApp, oImageArgs));
                }
                else
                {
                    ImagePageResult oImageResult = new ImagePageResult(oImageArgs, BasePageResult.PageResult.Cancel);
                    OnImagePageComplete(oImageResult);
                }
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onNewSketchNext", ex);
            }
        }

        /// <summary>
        /// Opens an existing attachment. A non-negative index reads name, type and master form ID
        /// from the feature's file list. A negative index reads them from the feature's "File",
        /// "File Type" and "MasterFormID" properties.
        /// </summary>
        public void onOpenFile(String szCallback, String szReadOnly, String szIndex, PlaceMarkData oFeature)
        {
            try
            {
                App oApp = App.get();
                AppData oAppData = AppData.get();

                int nIndex = int.Parse(szIndex);
                string szFile;
                string szFileType;
                string szMasterFormID;

                if (nIndex >= 0)
                {
                    PlaceMarkFile oFile = oFeature.m_oFileList.get(nIndex);
                    szFile = oFile.m_szFileName;
                    szFileType = oFile.m_szFileType;
                    szMasterFormID = oFile.m_szMasterFormID;
                }
                else
                {
                    szFile = oFeature.getProperty("File");
                    szFileType = oFeature.getProperty("File Type");
                    szMasterFormID = oFeature.getProperty("MasterFormID");
                }

                ImagePageArgs oArgs = new ImagePageArgs();
                oArgs.m_oProject = this.Project;
                oArgs.m_szTitle = szFile;
                oArgs.m_szFormPreData = "";
                // A form needs the type "Form" and a non-empty master form ID; the type "File"
                // marks a document. Edit mode is off only when szReadOnly is exactly "true".
                oArgs.m_bIsForm = szFileType == "Form" && szMasterFormID.Length > 0;
                oArgs.m_bIsDoc = szFileType == "File";
                oArgs.m_bEditMode = szReadOnly == "true" ? false : true;
                oArgs.m_bImageIsNewAlwaysSave = false;
                oArgs.m_oData = oFeature;
                oArgs.m_szCallback = szCallback;
                oArgs.m_nFileIndex = nIndex;
                oArgs.m_szCompass = oFeature.getMetaExtraProperty(oArgs.m_nFileIndex, "compass");

                oApp.push(new ImagePage(oApp, oArgs));
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onOpenFile", ex);
            }
        }

        public void onQuickSearch(String szTerm)
        {
            try
            {
                if (OnQuickSearch != null)
                    OnQuickSearch(szTerm);
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onQuickSearch", ex);
            }
        }

        /// <summary>
        /// Reads the offline options from the settings JSON, where flags are on only when the value
        /// is the string "true", and starts FetchOfflineDataAsync with the current view. The task
        /// reports back through OnFetchComplete.
        /// </summary>
        public void onGoOffline(String szSettingsJSON)
        {
            try
            {
                JSONTokener x = new JSONTokener(szSettingsJSON);
                JSONObject o = (JSONObject)x.NextValue();

                bool bGetFeatures = JsonUtils.getString(o, "feature") == "true";
                // Both zoom limits are stored one level higher than requested, so a "feature_zoom"
                // of "15" is passed as 16.
                int nFeaturesZoom = int.Parse(JsonUtils.getString(o, "feature_zoom")) + 1;
                bool bGetFeatureFiles = JsonUtils.getString(o, "feature_files") == "true";
                bool bGetMasterForms = JsonUtils.getString(o, "form") == "true";
                bool bGetMasterFormsData = JsonUtils.getString(o, "form_data") == "true";
                bool bGetWMS = JsonUtils.getString(o, "feature_wms") == "true";
                int nWMSZoom = int.Parse(JsonUtils.getString(o, "feature_wms_zoom")) + 1;
                bool bGetStreets = JsonUtils.getString(o, "report") == "true";
                JSONArray aStreetFormIDs = JsonUtils.getArray(o, "report_list");
                List<string> aStreetFormIDsList = new List<string>();
                for (int i = 0; i < aStreetFormIDs.Count; i++)
                {
                    string szStreetFormID = JsonUtils.getString(aStreetFormIDs, i);
                    aStreetFormIDsList.Add(szStreetFormID);
                }

                new FetchOfflineDataAsync(
                    true,
                    this.Project,
                    true,
                    bGetFeatures,
                    bGetFeatureFiles,
                    bGetMasterForms,
                    bGetMasterFormsData,
                    bGetWMS,
                    nFeaturesZoom,
                    nWMSZoom,
                    bGetStreets,
                    aStreetFormIDsList,
                    this)
                {
                    m_nCurrentZoom = this.m_nZoom,
                    m_oCenter = new GeoPointEx(m_dCenterLat, m_dCenterLon),
                    m_dHalfLonSpan = m_dViewSpanLon / 2,
                    m_dHalfLatSpan = m_dViewSpanLat / 2
                }.start();
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onGoOffline", ex);
            }
        }

        /// <summary>
        /// After a successful fetch, the app data is switched offline and a dialog reports whether
        /// that returned a result. A failed fetch shows the failure dialog directly.
        /// </summary>
        public void OnFetchComplete(bool bSuccess)
        {
            try
            {
                if (bSuccess)
                {
                    AppData.get().GoOffline(true, new AppDataCore.AppDataListener_onComplete(
                        (JSONObject oReturn) =>
                        {
                            if (oReturn != null)
                            {
                                AppDlg oDlg = new AppDlg("Offline Mode", "Go offline complete.");
                                oDlg.SetCloseBtn(App.r("menu_ok"), (object sender, EventArgs e) => { });
                                oDlg.Show();
                            }
                            else
                            {
                                AppDlg oDlg = new AppDlg("Offline Mode", "Go offline failed.");
                                oDlg.SetCloseBtn(App.r("menu_ok"), (object sender, EventArgs e) => { });
                                oDlg.Show();
                            }
                        }
                ));
                }
                else
                {
                    AppDlg oDlg = new AppDlg("Offline Mode", "Go offline failed.");
                    oDlg.SetCloseBtn(App.r("menu_ok"), (object sender, EventArgs e) => { });
                    oDlg.Show();
                }
            }
            catch (Exception ex)
            {
                App.e("WebMapView.OnFetchComplete", ex);
            }
        }

        /// <summary>
        /// Handles the external login activity started by the GPS start task with request code 1.
        /// Only an OK result with a non-empty "accountTID" extra saves the account ID, username and
        /// refresh timestamp. After a successful save it refreshes the EPSG list and raises
        /// OnToggleLocationServices(true); otherwise it just logs.
        /// </summary>
        public void onRefreshBrimetoLoginComplete(bool bSuccess, int nRequestCode, Android.App.Result oResultCode, Intent oData)
        {
            try
            {
                bool bBrimetoStatusChanged = false;
                if (bSuccess && nRequestCode == 1 && oResultCode == Android.App.Result.Ok && oData != null)
                {
                    String brimetoAccountId = oData.GetStringExtra("accountTID");
                    if (!String.IsNullOrEmpty(brimetoAccountId))
                    {
                        App.get().getAppSettings().SaveBrimetoUserID(brimetoAccountId);
                        BrimetoSensorReader.get().setBrimetoID(brimetoAccountId);
                        App.get().getAppSettings().SaveBrimetoUsername(BrimetoSensorReader.get().getBrimetoUsername());

                        // login refresh timestamp
                        long unixTimestamp = StrUtils.ToUnixTimestamp(DateTime.UtcNow);
                        App.get().getAppSettings().SaveBrimetoLoginRefreshTimestamp(unixTimestamp);
                        bBrimetoStatusChanged = true;

                    }
                }

                if (!bBrimetoStatusChanged)
                {
                    App.e("WebMapView.onRefreshBrimetoLoginComplete", App.r("txt_no_refresh_brimeto_login"));
                }
                else
                {
                    BrimetoSensorReader.get().fetchBrimetoEPSGList();

                    if (OnToggleLocationServices != null)
                        OnToggleLocationServices(true);
                }
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onRefreshBrimetoLoginComplete", ex);
            }
        }

        /// <summary>
        /// Locator reader callback. A null reading turns locator mode off. A logged reading is
        /// stored, confirmed with a sound and a toast, and reported through OnLocate without a
        /// status refresh. Any other reading is stored and redrawn in the status.
        /// </summary>
        public void onUpdateLocator(LocatorData oData)
        {
            try
            {
                if (oData == null)
                {
                    m_bIsLocatorMode = false;
                    onSetStatus();
                    return;
                }

                if (oData.m_bLogged)
                {
                    m_oLastLocate = oData;

                    App.PlaySound(2);
                    Toast.Show("Locate", 105);

                    if (OnLocate != null)
                        OnLocate();
                }
                else
                {
                    m_oLastLocate = oData;
                    onSetStatus();
                }
            }
            catch (Exception ex)
            {
                App.e("WebMapView.onUpdateLocator", ex);
            }
        }

        private Action<string> m_oAction;

        /// <summary>
        /// The toast is changed on the main thread because callers may run on reader or task
        /// threads. Repeated calls while reading reuse one dialog, and a false call hides and
        /// releases it.
        /// </summary>
        public void ShowLocateReading(bool bReading)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (bReading)
                    {
                        if (m_oLocatorReadProg == null)
                            m_oLocatorReadProg = new ProgressDlg();

                        m_oLocatorReadProg.ShowToastStyle(App.r("txt_reading_locate"));
                    }
                    else
                    {
                        if (m_oLocatorReadProg != null)
                        {
                            m_oLocatorReadProg.Hide();
                            m_oLocatorReadProg = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.e("WebMapView.ShowLocateReading", ex);
                }
            });
        }

        public class WebMapState
        {
            public virtual void OnDestroy() { }
        }

        /// <summary>
        /// Starts GPS in three AsyncTask phases: status and progress before, reader start or resume
        /// in the background, then mode flags and an optional locator start afterwards. Each phase
        /// locks the owning view, as onStopListenGPS does.
        /// </summary>
        public class StartListenGpsAsync : AsyncTask
        {
            private WebMapView m_oThis;
            protected ProgressDlg m_oProgDlg = null;

            public StartListenGpsAsync(WebMapView oThis)
            {
                m_oThis = oThis;
            }

            protected override void OnPreExecute()
            {
                try
                {
                    lock (m_oThis)
                    {
                        m_oThis.m_bObtainingGpsFix = true;
                        m_oThis.onSetStatus();
                        m_oProgDlg = new ProgressDlg();

                        // The dialog is shown on the main thread, and the null check covers the
                        // case where OnPostExecute has already cleared it.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (m_oProgDlg != null)
                                m_oProgDlg.Show("Connecting to GPS Receiver");
                        });
                    }
                }
                catch (Exception ex)
                {
                    App.e("StartListenGpsAsync.OnPreExecute", ex);
                }
            }

            /// <summary>
            /// Returns true only when the GPS reader ended up started or resumed. For the special
            /// GPS type on Android, a missing login, or a required refresh while online, launches
            /// the login activity and returns false. A missing EPSG report is fetched first, and
            /// the start aborts if it is still missing under either named correction profile.
            /// </summary>
            protected override bool RunInBackground()
            {
                try
                {
                    lock (m_oThis)
                    {
                        //
                        // Check logged in with andriod native brimeto app
                        //

                        AppSettings oCfg = App.get().getAppSettings();
                        String szGPS = oCfg.szBluetoothGPSType;

                        if (App.isAndroid() && RemoteDevices.get().isGpsTypeBrimeto(szGPS))
                        {
                            if(!BrimetoSensorReader.get().verifyBrimetoLogin() ||
                                    (BrimetoSensorReader.get().loginRefreshRequired() && AppData.get().isInternetConnected()))
                            {
                                //
                                // logout or refresh login
                                //
                                var oActivity = MainActivity.get();

                                Intent oIntent = new Intent("com.brimeto.tmm.LOGIN");
                                oIntent.PutExtra("applicationID", BrimetoSensorReader.get().getBrimetoAppGUID());
                                oIntent.PutExtra("noInstall", "false");

                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    try
                                    {
                                        // Request code 1 is the value
                                        // onRefreshBrimetoLoginComplete checks before accepting
                                        // the result.
                                        oActivity.startActivityForResult(oIntent, 1, m_oThis.onRefreshBrimetoLoginComplete);
                                    }
                                    catch (Exception ex)
                                    {
                                        App.e("WebMapView.onStartListenGPS", ex);
                                    }
                                });
                                return false;
                            }
                            else if(!BrimetoSensorReader.get().isEPSGSearchReportCached())
                            {
                                BrimetoSensorReader.get().fetchBrimetoEPSGList();
                                String szProfile = oCfg.szDiffProfile;
                                if( !BrimetoSensorReader.get().isEPSGSearchReportCached() && (szProfile == "Brimeto Catalyst" || szProfile == "Brimeto RTX"))
                                {
                                    return false;
                                }
                            }
                        }

                        if (m_oThis.m_bIsGPSMode)
                        {
                            App.e("WebMapView.StartListenGPSAsync.RunInBackground", "Already in GPS Mode!");
                            return false;
                        }

                        if (m_oThis.m_oGpsReader == null)
                            m_oThis.m_oGpsReader = GpsReader.get();

                        // A connected reader was only paused by an earlier stop, so its feed is
                        // resumed; otherwise the reader is started from scratch with the view as
                        // listener.
                        if (m_oThis.m_oGpsReader.isConnected())
                        {
                            App.e("WebMapView.StartListenGPSAsync.RunInBackground", "from pause");

                            if (!m_oThis.m_oGpsReader.PauseFeed(false, m_oThis))
                            {
                                App.e("WebMapView.StartListenGPSAsync.RunInBackground", App.r(""));

                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    Toast.Show(App.r(""));
                                });

                                return false;
                            }
                        }
                        else
                        {

                            App.e("WebMapView.StartListenGPSAsync.RunInBackground", "from start");

                            if (!m_oThis.m_oGpsReader.start(m_oThis))
                            {
                                App.e("WebMapView.StartListenGPSAsync.RunInBackground", App.r(""));

                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    Toast.Show(App.r(""));
                                });

                                return false;
                            }
                        }

                        return true;
                    }
                }
                catch (Exception ex)
                {
                    App.e("StartListenGpsAsync.RunInBackground", ex);
                }

                return false;
            }

            /// <summary>
            /// Hides the progress dialog on the main thread, then records the result as GPS mode.
            /// On success with a configured locator (not empty and not "None") outside roaming
            /// mode, it resumes an unchanged connected locator or starts one through
            /// StartLocateAsync. On failure it raises OnToggleLocationServices(false).
            /// </summary>
            protected override void OnPostExecute(bool bResult)
            {
                try
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (m_oProgDlg != null)
                        {
                            m_oProgDlg.Hide();
                            m_oProgDlg = null;
                        }
                    });

                    lock (m_oThis)
                    {
                        if (!bResult)
                            m_oThis.m_bObtainingGpsFix = false;

                        // The status is rebuilt before m_bIsGPSMode takes the new result.
                        m_oThis.onSetStatus();
                        m_oThis.m_bIsGPSMode = bResult;

                        if (bResult)
                        {
                            var oCfg = App.get().getAppSettings();
                            String szLocatorDevice = oCfg.szBluetoothLocator;

                            if (szLocatorDevice.Length > 0 && !szLocatorDevice.Equals("None"))
                            {
                                m_oThis.m_bShowLocatorOff = false;

                                if (!m_oThis.m_bIsGPSRoamingMode)
                                {
                                    if (m_oThis.m_oLocatorReader != null &&
                                            m_oThis.m_oLocatorReader.isConnected() &&
                                            !m_oThis.m_oLocatorReader.isSettingsChange())
                                    {
                                        m_oThis.m_bIsLocatorMode = m_oThis.m_oLocatorReader.PauseFeed(false);
                                    }
                                    else
                                    {
                                        m_oThis.m_oLocatorReader = LocatorToolReader.get();
                                        new StartLocateAsync(m_oThis).Execute();
                                    }
                                }
                            }
                        }
                        else if (m_oThis.OnToggleLocationServices != null)
                            m_oThis.OnToggleLocationServices(false);
                    }
                }
                catch (Exception ex)
                {
                    App.e("StartListenGpsAsync.OnPostExecute", ex);
                }
            }
        }

        /// <summary>
        /// Starts the locator reader off the main thread. The result sets locator mode, and a
        /// failed start turns on the "locator off" status line.
        /// </summary>
        public class StartLocateAsync : AsyncTask
        {
            private WebMapView m_oThis;

            public StartLocateAsync(WebMapView oThis)
            {
                m_oThis = oThis;
            }

            protected override bool RunInBackground()
            {
                try
                {
                    return m_oThis.m_oLocatorReader.start(m_oThis);
                }
                catch (Exception ex)
                {
                    App.e("StartLocateAsync.RunInBackground", ex);
                }

                return false;
            }

            protected override void OnPostExecute(bool bResult)
            {
                try
                {
                    m_oThis.m_bIsLocatorMode = bResult;
                    m_oThis.m_bShowLocatorOff = !m_oThis.m_bIsLocatorMode;
                    m_oThis.onSetStatus();
                }
                catch (Exception ex)
                {
                    App.e("StartLocateAsync.onPostExecute", ex);
                }
            }
        }
    }
}
