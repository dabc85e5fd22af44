using System;
using System.Collections.Generic;
using System.Linq;
using PointManVS.db;
using PointManVS.auth;
using PointManVS.json;
using PointManVS.utils;
using PointManVS.model;
using PointManVS.analytics;
using Xamarin.Forms;
#if ANDROID
using PointManVS.brimeto;
using PointManVS.Droid;
#endif

namespace PointManVS.ui
{
	public class WebSettingsView : View, GpsReaderListener
	{
		/* state preservation */
		public bool PreserveState { set; get; }

		public WebSettingsState PreservedSettingsState { set; get; }

		public void OnDestroy()
		{
			PreservedSettingsState?.OnDestroy();

			OnSave = null;
			OnCloseComplete = null;
			OnWebCallback = null;
		}

		public delegate void WebSettingsViewRenderer_OnSave();

		public delegate void WebSettingsViewRenderer_OnUpdateSettings();

		public delegate void WebSettingsViewRenderer_OnWebCallback(string szCall);

		public delegate void WebSettingsView_OnCloseComplete(bool bRebootMapOnClose);

		public delegate void WebSettingsView_OnToggleLocationServices(bool bStart);

		public delegate void WebSettingsView_OnUpdateFormGPS(LocationEx oLocation, string szStatus);

		public class WebSettingsState
		{
			public virtual void OnDestroy()
			{
				// override if needed
			}
		}

		//***** events
		public class SettingsEventArgs : EventArgs
		{
			public string m_szFID;
		}

		public void RaiseOnEditFeature(string szFID)
		{
			SettingsEventArgs args = new SettingsEventArgs();
			args.m_szFID = szFID;
			OnEditFeature?.Invoke(this, args);
		}

		public event EventHandler OnEditFeature;
		//***** events

		public static readonly BindableProperty UriProperty = BindableProperty.Create(
			propertyName: "Uri",
			returnType: typeof(string),
			declaringType: typeof(WebSettingsView),
			defaultValue: default(string),
			defaultBindingMode: BindingMode.TwoWay);

		public string Uri
		{
			get { return (string)GetValue(UriProperty); }
			set { SetValue(UriProperty, value); }
		}

		public static readonly BindableProperty ProjectProperty = BindableProperty.Create(
			propertyName: "Project",
			returnType: typeof(ProjectData),
			declaringType: typeof(WebSettingsView),
			defaultValue: default(ProjectData),
			defaultBindingMode: BindingMode.TwoWay);

		public ProjectData Project
		{
			get { return (ProjectData)GetValue(ProjectProperty); }
			set { SetValue(ProjectProperty, value); }
		}

		public static readonly BindableProperty OpenDictionariesProperty = BindableProperty.Create(
			propertyName: "OpenDictionaries",
			returnType: typeof(bool),
			declaringType: typeof(WebSettingsView),
			defaultValue: null,
			defaultBindingMode: BindingMode.TwoWay);

		public bool OpenDictionaries
		{
			get { return (bool)GetValue(OpenDictionariesProperty); }
			set { SetValue(OpenDictionariesProperty, value); }
		}

        public static readonly BindableProperty UrlFolderCountProperty = BindableProperty.Create(
            propertyName: "UrlFolderCount",
            returnType: typeof(int),
            declaringType: typeof(WebMapView),
            defaultValue: 0,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: null);

        public int UrlFolderCount
        {
            get { return (int)GetValue(UrlFolderCountProperty); }
            set { SetValue(UrlFolderCountProperty, value); }
        }

		private Action<string> m_oAction = null;

		public void RegisterAction(Action<string> oCallback)
		{
            m_oAction = oCallback;
        }

		public void InvokeAction(string szData)
		{
            if (m_oAction == null || szData == null)
            {
                return;
            }

            m_oAction(szData);
		}

        public int m_nDialogCount = 0;

        public WebSettingsView_OnCloseComplete OnCloseComplete = null;
        public WebSettingsViewRenderer_OnSave   OnSave = null;
		public WebSettingsViewRenderer_OnUpdateSettings OnUpdateSettings = null;
        public WebSettingsViewRenderer_OnWebCallback OnWebCallback = null;

        public void OnClose(WebSettingsView_OnCloseComplete fnOnCloseComplete)
        {
            try
            {
                OnCloseComplete = fnOnCloseComplete;
                OnSave?.Invoke();
            }
            catch (Exception ex)
            {
                App.e("WebSettingsView.OnClose", ex);
            }
        }

		public void OnPause()
		{
			try
			{
				OnSave?.Invoke();
			}
			catch (Exception ex)
			{
				App.e("WebSettingsView.OnPause", ex);
			}
		}

        public JSONObject buildSettings()
        {
            try
            {
                AppSettings oSettings = App.get().getAppSettings();
                AppData oData = AppData.get();
                bool bHasMap = (Project != null);

                JSONObject oJSON = new JSONObject();
                oJSON.Put("bIsLocalMode", oData.isLocalMode() ? "true" : "false");
                oJSON.Put("bHasMap", bHasMap ? "true" : "false");
                oJSON.Put("szMapsAcl", bHasMap ? oData.GetMapsAcl() : "");
                oJSON.Put("bSetLocationViaGPSOnOpen", oSettings.m_bSetLocationViaGPSOnOpen ? "true" : "false");
                oJSON.Put("bSetLocationToLastOpen", oSettings.m_bSetLocationToLastOnOpen ? "true" : "false");
                oJSON.Put("bAlwaysAcceptLegal", oSettings.m_bAlwaysAcceptLegal ? "true" : "false");
                oJSON.Put("bAutomaticLogin", oSettings.m_bAutomaticLogin ? "true" : "false");
                oJSON.Put("bUpdateLocationWithServer", oSettings.m_bUpdateLocationWithServer ? "true" : "false");
                oJSON.Put("bGPSModeOnNewPlaceMark", oSettings.m_bGPSModeOnNewPlaceMark ? "true" : "false");
                oJSON.Put("bShowPedigreeOptions", oSettings.bShowPedigreeOptions ? "true" : "false");
                oJSON.Put("bShowStakeMenu", oSettings.bShowStakeMenu ? "true" : "false");
                oJSON.Put("bShowSnapMenu", oSettings.bShowSnapMenu ? "true" : "false");
                oJSON.Put("bShowDirectionsMenu", oSettings.bShowDirectionsMenu ? "true" : "false");
                oJSON.Put("bShowFeatureLockMenu", oSettings.bShowFeatureLockMenu ? "true" : "false");
                oJSON.Put("bShowSplitJoinMenu", oSettings.bShowSplitJoinMenu ? "true" : "false");
                oJSON.Put("bShowFeatureVertices", oSettings.bShowFeatureVertices ? "true" : "false");
                oJSON.Put("bPlaySound", oSettings.m_bPlaySound ? "true" : "false");
                oJSON.Put("bForceCellNetwork", oSettings.m_bForceCellNetwork ? "true" : "false");

                oJSON.Put("bOpenDictionaries", OpenDictionaries ? "true" : "false");

                JSONArray oResultsPerPageJson = new JSONArray();
                oJSON.Put("aResultsPerPage", oResultsPerPageJson);
                string[] szResPage = new string[] { "5", "10", "15", "25", "50", "100" };
                for (int nCount = 0; nCount < szResPage.Length; nCount++)
                {
                    oResultsPerPageJson.Put(szResPage[nCount]);
                    if (Convert.ToInt32(szResPage[nCount]) == oSettings.m_nSearchReportResultsPerPage)
                    {
                        oJSON.Put("szResultsPerPage", szResPage[nCount]);
                    }
                }

                oResultsPerPageJson = new JSONArray();
                oJSON.Put("aNotificationsPerPage", oResultsPerPageJson);
                for (int nCount = 0; nCount < szResPage.Length; nCount++)
                {
                    oResultsPerPageJson.Put(szResPage[nCount]);
                    if (Convert.ToInt32(szResPage[nCount]) == oSettings.m_nNotificationsPerPage)
                    {
                        oJSON.Put("szNotificationsPerPage", szResPage[nCount]);
                    }
                }

                oResultsPerPageJson = new JSONArray();
                oJSON.Put("aUnits", oResultsPerPageJson);
                string[] szUnits = new string[] { "Metric", "Imperial" };
                for (int nCount = 0; nCount < szUnits.Length; nCount++)
                {
                    oResultsPerPageJson.Put(szUnits[nCount]);
                    if (nCount == oSettings.m_nUnitOfMeasure)
                    {
                        oJSON.Put("szUnits", szUnits[nCount]);
                    }
                }

                oJSON.Put("szAntennaHeight", oSettings.m_szAntennaHeight);

                JSONArray oGeoidListJSON = AppData.getGeoidList();
                oJSON.Put("szGeoidModel", oSettings.szGeoidModel);
                oJSON.Put("aGeoidModels", oGeoidListJSON);

                JSONArray oDiffProfileJSON = new JSONArray();
                for (int nProfileIndex = 0; nProfileIndex < oSettings.m_oDiffProfileHash.size(); nProfileIndex++)
                {
                    JSONObject oProfileJSON = oSettings.m_oDiffProfileHash.get(nProfileIndex).toJSON();
                    oDiffProfileJSON.Add(oProfileJSON);
                }

                oJSON.Put("szDiffProfile", oSettings.szDiffProfile);
                oJSON.Put("aDiffProfiles", oDiffProfileJSON);

                oJSON.Put("szEpsgID", oSettings.szEpsgID);
                oJSON.Put("szEpsgName", oSettings.szEpsgName);
                oJSON.Put("szEpsgWKT", oSettings.szEpsgWKT);

                JSONArray oSiteLayerJSON = new JSONArray();
                if (bHasMap)
                {
                    bool bHasSiteLayer = (Project.m_szSiteCalibrationLayer != null && Project.m_szSiteCalibrationLayer.Length > 0);

                    oJSON.Put("bHasSiteCalibration", bHasSiteLayer ? "true" : "false");
                    oJSON.Put("bHasSiteCalibrationEdit", (bHasSiteLayer && Project.m_bAdminSecRight) ? "true" : "false");

                    PlaceMarkData oData2 = Project.m_oSiteCalibrationData;
                    if (oData2 != null)
                    {
                        AppDataWriter oDataWriter = oData.getAppDataWriter();
                        GeoSource oSrc = Project.getSource(oData2.m_szTableID);
                        JSONObject oFeature = oDataWriter.WriteFeature(oSrc, oData2);
                        oSiteLayerJSON.Put(oFeature);
                    }

                    oJSON.Put("szSiteLayerID", bHasSiteLayer ? Project.m_szSiteCalibrationLayer : "");
                    oJSON.Put("aSiteCalibrationData", oSiteLayerJSON);

                    oJSON.Put("szCalibrationSite", oSettings.m_szCalibrationSite);
                }
                else
                {
                    oJSON.Put("szSiteLayerID", "");
                    oJSON.Put("bHasSiteCalibration", "false");
                    oJSON.Put("bHasSiteCalibrationEdit", "false");

                    oJSON.Put("aSiteCalibrationData", oSiteLayerJSON);
                    oJSON.Put("szCalibrationSite", "");
                }
                return oJSON;
            }
            catch (Exception ex)
            {
                App.e("WebSettingsView.buildSettings", ex);
            }
            return null;
        }

        public JSONObject buildSettingsEx(JSONObject oJSON)
        {
            try
            {
                App oApp = App.get();
                AppSettings oSettings = oApp.getAppSettings();
                RemoteDevices oDevices = RemoteDevices.get();

                oDevices.RefreshLists();

                List<string> arrGpsDevices = oDevices.getGpsDevices();
                List<string> arrGpsTypes = oDevices.getGpsTypes();
                List<string> arrLocatorDevices = oDevices.getLocatorDevices();
                List<string> arrLocatorTypes = oDevices.getLocatorTypes();
                List<string> arrReaderDevices = oDevices.getTagReaderDevices();
                List<string> arrReaderTypes = oDevices.getTagReaderTypes();

                JSONArray arrGps = new JSONArray();
                oJSON.Put("aGpsList", arrGps);

                for (int nGps = 0; nGps < arrGpsDevices.Count; nGps++)
                {
                    string szDevice = arrGpsDevices[nGps];
                    arrGps.Put(szDevice);
                    if (nGps == 0 || oSettings.szBluetoothGPS == szDevice)
                    {
                        oJSON.Put("szGpsList", szDevice);
                    }
                }

                arrGps = new JSONArray();
                oJSON.Put("aGPSTypeList", arrGps);

                for (int nGps = 0; nGps < arrGpsTypes.Count; nGps++)
                {
                    string szDevice = arrGpsTypes[nGps];
                    arrGps.Put(szDevice);
                    if (nGps == 0 || oSettings.szBluetoothGPSType == szDevice)
                    {
                        oJSON.Put("szGpsTypeList", szDevice);
                    }
                }

                arrGps = new JSONArray();
                oJSON.Put("aBTGpsTypeList", arrGps);

                for (int nGps = 0; nGps < arrGpsTypes.Count; nGps++)
                {
                    string szDevice = arrGpsTypes[nGps];
                    if (RemoteDevices.get().isGpsTypeBT(szDevice))
                    {
                        arrGps.Put(szDevice);
                    }
                }

                arrGps = new JSONArray();
                oJSON.Put("aBrimetoGpsTypeList", arrGps);

                for (int nGps = 0; nGps < arrGpsTypes.Count; nGps++)
                {
                    string szDevice = arrGpsTypes[nGps];
                    if (RemoteDevices.get().isGpsTypeBrimeto(szDevice))
                    {
                        arrGps.Put(szDevice);
                    }
                }

                arrGps = new JSONArray();
                oJSON.Put("aLocatorList", arrGps);

                for (int nLocator = 0; nLocator < arrLocatorDevices.Count; nLocator++)
                {
                    string szDevice = arrLocatorDevices[nLocator];
                    arrGps.Put(szDevice);
                    if (nLocator == 0 || oSettings.szBluetoothLocator == szDevice)
                    {
                        oJSON.Put("szLocatorList", szDevice);
                    }
                }

                arrGps = new JSONArray();
                oJSON.Put("aLocatorTypeList", arrGps);

                for (int nLocator = 0; nLocator < arrLocatorTypes.Count; nLocator++)
                {
                    string szDevice = arrLocatorTypes[nLocator];
                    arrGps.Put(szDevice);
                    if (nLocator == 0 || oSettings.szBluetoothLocatorType == szDevice)
                    {
                        oJSON.Put("szLocatorTypeList", szDevice);
                    }
                }

                arrGps = new JSONArray();
                oJSON.Put("aReaderList", arrGps);

                for (int nReader = 0; nReader < arrReaderDevices.Count; nReader++)
                {
                    string szDevice = arrReaderDevices[nReader];
                    arrGps.Put(szDevice);
                    if (nReader == 0 || oSettings.szBluetoothTagReader == szDevice)
                    {
                        oJSON.Put("szReaderList", szDevice);
                    }
                }

                arrGps = new JSONArray();
                oJSON.Put("aReaderTypeList", arrGps);

                for (int nReader = 0; nReader < arrReaderTypes.Count; nReader++)
                {
                    string szDevice = arrReaderTypes[nReader];
                    arrGps.Put(szDevice);
                    if (nReader == 0 || oSettings.szBluetoothTagReaderType == szDevice)
                    {
                        oJSON.Put("szReaderTypeList", szDevice);
                    }
                }

                LicenseMgr oLicenseMgr = oApp.getLicenseMgr();
                bool bShowLicense = AppData.get().isLocalMode() && oLicenseMgr.hasEverHadLocalLicense();
                oJSON.Put("bShowLicense", bShowLicense ? "true" : "false");
                if (bShowLicense)
                {
                    oJSON.Put("szLicenseID", UidUtils.deviceUid());
                    oJSON.Put("szLicenseStatus", "Reading...");
                }
            }
            catch (Exception ex)
            {
                App.e("WebSettingsView.buildSettings", ex);
            }
            return oJSON;
		}

		//***** loading settings
		public void onPageSave(string szJSON)
		{
            try
            {
                JSONTokener oJsonTokener = new JSONTokener(szJSON);
                JSONObject oData = (JSONObject)oJsonTokener.NextValue();

                App oApp = App.get();
                AppSettings oSettings = oApp.getAppSettings();

                // save GPS info
                string szEpsgID = JsonUtils.getString(oData, "szEpsgID");
                string szEpsgName = JsonUtils.getString(oData, "szEpsgName");
                string szEpsgWKT = JsonUtils.getString(oData, "szEpsgWKT");

                if (szEpsgWKT != oSettings.szEpsgWKT || oSettings.szEpsgName != szEpsgName)
                {
					if (Project != null)
					{
						string szEpsgNameTemp = szEpsgName == "None" ? "" : szEpsgName;

						if (szEpsgNameTemp != "")
						{
							AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_EPSG_ENABLED, "epsg_name", szEpsgName);
						}
					    else
					    {
							AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_EPSG_DISABLED);
					    }

						if (!LocationManager.get().setCollectingEpsg(szEpsgNameTemp, szEpsgWKT))
						{
							Toast.Show("Invalid EPSG");
							return;
						}
					}
                    else if (szEpsgWKT.Length > 0)
                    {
                        Proj4 oProj = Proj4.get();
                        lock (oProj)
                        {
                            using (Proj4Transform oTransform = oProj.NewTransform(szEpsgWKT, "EPSG:4326"))
                            {
                                if (oTransform == null)
                                {
                                    Toast.Show("Invalid EPSG");
                                    return;
                                }
                            }
                        }
                    }
                }

                oSettings.m_bSetLocationViaGPSOnOpen = ("true".CompareTo(JsonUtils.getString(oData, "bSetLocationViaGPSOnOpen")) == 0);
                oSettings.m_bSetLocationToLastOnOpen = ("true".CompareTo(JsonUtils.getString(oData, "bSetLocationToLastOpen")) == 0);
                oSettings.m_bAlwaysAcceptLegal = ("true".CompareTo(JsonUtils.getString(oData, "bAlwaysAcceptLegal")) == 0);
                oSettings.m_bAutomaticLogin = ("true".CompareTo(JsonUtils.getString(oData, "bAutomaticLogin")) == 0);
                oSettings.m_bUpdateLocationWithServer = ("true".CompareTo(JsonUtils.getString(oData, "bUpdateLocationWithServer")) == 0);

                string szBTDevice = JsonUtils.getString(oData, "szGpsList");
                string szBTDeviceType = JsonUtils.getString(oData, "szGpsTypeList");
                string szAntennaHeight = JsonUtils.getString(oData, "szAntennaHeight");
                string szLocatorDevice = JsonUtils.getString(oData, "szLocatorList");
                string szLocatorDeviceType = JsonUtils.getString(oData, "szLocatorTypeList");
                string szReaderDevice = JsonUtils.getString(oData, "szReaderList");
                string szReaderDeviceType = JsonUtils.getString(oData, "szReaderTypeList");

                string szEventLicenseParamValue = AnalyticsManager.get().getLicenseParamValue();
                if (oSettings.szBluetoothGPS != szBTDevice)
                {
                    AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_GPS_RECEIVER_SELECTED, new Dictionary<string, string>() {
                        { "gps_receiver_type", szBTDeviceType },
                        { AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, szEventLicenseParamValue }});
                }

                if (oSettings.szBluetoothLocator != szLocatorDevice)
                {
                    AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_LOCATOR_SELECTED, new Dictionary<string, string>() {
                        { "locator_type", szLocatorDeviceType },
                        { AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, szEventLicenseParamValue }});
                }

                if (oSettings.szBluetoothTagReader != szReaderDevice)
                {
                    AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_TAG_READER_SELECTED, new Dictionary<string, string>() {
                        { "reader_type", szReaderDeviceType },
                        { AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, szEventLicenseParamValue }});
                }

                oSettings.szBluetoothGPS = szBTDevice;
                oSettings.szBluetoothGPSType = szBTDeviceType;
                oSettings.m_szAntennaHeight = szAntennaHeight;
                oSettings.szBluetoothLocator = szLocatorDevice;
                oSettings.szBluetoothLocatorType = szLocatorDeviceType;
                oSettings.szBluetoothTagReader = szReaderDevice;
                oSettings.szBluetoothTagReaderType = szReaderDeviceType;

                oSettings.szEpsgID = szEpsgID;
                oSettings.szEpsgName = szEpsgName;
                oSettings.szEpsgWKT = szEpsgWKT;

                bool bGPSModeOnNewPlaceMark = ("true".CompareTo(JsonUtils.getString(oData, "bGPSModeOnNewPlaceMark")) == 0);
                bool bShowPedigreeOptions = ("true".CompareTo(JsonUtils.getString(oData, "bShowPedigreeOptions")) == 0);
                bool bShowStakeMenu = ("true".CompareTo(JsonUtils.getString(oData, "bShowStakeMenu")) == 0);
                bool bShowSnapMenu = ("true".CompareTo(JsonUtils.getString(oData, "bShowSnapMenu")) == 0);
                bool bShowDirectionsMenu = ("true".CompareTo(JsonUtils.getString(oData, "bShowDirectionsMenu")) == 0);
                bool bShowFeatureLockMenu = ("true".CompareTo(JsonUtils.getString(oData, "bShowFeatureLockMenu")) == 0);
                bool bShowSplitJoinMenu = ("true".CompareTo(JsonUtils.getString(oData, "bShowSplitJoinMenu")) == 0);
                bool bShowFeatureVertices = ("true".CompareTo(JsonUtils.getString(oData, "bShowFeatureVertices")) == 0);

				if (oSettings.bShowPedigreeOptions != bShowPedigreeOptions)
				{
					AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_AS_BUILT_SETTING_TOGGLED, new Dictionary<string, string>() {
						{ "enabled", bShowPedigreeOptions.ToString() },
						{ AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, szEventLicenseParamValue }});
				}
				if (oSettings.bShowStakeMenu != bShowStakeMenu)
				{
					AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_STAKE_SETTING_TOGGLED, new Dictionary<string, string>() {
						{ "enabled", bShowStakeMenu.ToString() },
						{ AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, szEventLicenseParamValue }});
				}
				if (oSettings.bShowSnapMenu != bShowSnapMenu)
				{
					AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_SNAP_SETTING_TOGGLED, new Dictionary<string, string>() {
						{ "enabled", bShowSnapMenu.ToString() },
						{ AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, szEventLicenseParamValue }});
				}
				if (oSettings.bShowDirectionsMenu != bShowDirectionsMenu)
				{
					AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_DIRECTIONS_SETTING_TOGGLED, new Dictionary<string, string>() {
						{ "enabled", bShowDirectionsMenu.ToString() },
						{ AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, szEventLicenseParamValue }});
				}
				if (oSettings.bShowFeatureLockMenu != bShowFeatureLockMenu)
				{
					AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_FEATURE_LOCK_SETTING_TOGGLED, new Dictionary<string, string>() {
						{ "enabled", bShowFeatureLockMenu.ToString() },
						{ AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, szEventLicenseParamValue }});
				}
				if (oSettings.bShowSplitJoinMenu != bShowSplitJoinMenu)
				{
					AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_SPLIT_JOIN_SETTING_TOGGLED, new Dictionary<string, string>() {
						{ "enabled", bShowSplitJoinMenu.ToString() },
						{ AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, szEventLicenseParamValue }});
				}
				if (oSettings.bShowFeatureVertices != bShowFeatureVertices)
				{
					AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_SHOW_FEATURE_VERTICES_TOGGLED, new Dictionary<string, string>() {
						{ "enabled", bShowFeatureVertices.ToString() },
						{ AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, szEventLicenseParamValue }});
				}

				oSettings.m_bGPSModeOnNewPlaceMark = bGPSModeOnNewPlaceMark;
				oSettings.bShowPedigreeOptions = bShowPedigreeOptions;
				oSettings.bShowStakeMenu = bShowStakeMenu;
				oSettings.bShowSnapMenu = bShowSnapMenu;
				oSettings.bShowDirectionsMenu = bShowDirectionsMenu;
				oSettings.bShowFeatureLockMenu = bShowFeatureLockMenu;
				oSettings.bShowSplitJoinMenu = bShowSplitJoinMenu;
				oSettings.bShowFeatureVertices = bShowFeatureVertices;

                oSettings.m_nSearchReportResultsPerPage = Convert.ToInt32(JsonUtils.getString(oData, "szResultsPerPage"));
	            oSettings.m_nNotificationsPerPage = Convert.ToInt32(JsonUtils.getString(oData, "szNotificationsPerPage"));

                int nUnit = (("Metric".CompareTo(JsonUtils.getString(oData, "szUnits")) == 0) ? 0 : 1);
                if (oSettings.m_nUnitOfMeasure != nUnit)
                {
                    AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_UOM_SELECTED, "unit_of_measure", JsonUtils.getString(oData, "szUnits"));
				}
                oSettings.m_nUnitOfMeasure = (("Metric".CompareTo(JsonUtils.getString(oData, "szUnits")) == 0) ? 0 : 1);
                oSettings.m_bPlaySound = ("true".CompareTo(JsonUtils.getString(oData, "bPlaySound")) == 0);
                oSettings.m_bForceCellNetwork = ("true".CompareTo(JsonUtils.getString(oData, "bForceCellNetwork")) == 0);

                String szGeoidModel = JsonUtils.getString(oData, "szGeoidModel");
                JSONArray aGeoidModels = oData.GetJSONArray("aGeoidModels");
                
                if (Project != null)
                {
                    string szGeoidID = "";
                    string szGeoidNameTemp = (szGeoidModel == "None" ? "" : szGeoidModel);
                    string szGeoidEPSGTemp = "";
                    if (oSettings.szGeoidModel != szGeoidModel)
                    {
                        if (szGeoidNameTemp == "")
                        {
                            AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_GEOID_DISABLED, AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, szEventLicenseParamValue);
                        }
                        else
                        {
                            AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_GEOID_ENABLED, new Dictionary<string, string>() {
                                { "geoid_name", szGeoidNameTemp },
                                { AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, szEventLicenseParamValue }});
                        }
                    }

                    for (int nJob = 0; nJob < aGeoidModels.Length(); nJob++)
                    {
                        GeoidModel oGeoid = GeoidModel.fromJSON(aGeoidModels.GetJSONObject(nJob));

                        if (oGeoid.m_szGeoidName == szGeoidModel)
                        {
                            szGeoidID = oGeoid.m_szGeoidID;
                            szGeoidEPSGTemp = oGeoid.m_szEPSG;
                        }
                    }

                    GeoidManager geoidManager = GeoidManager.get();
                    if (!geoidManager.setManagerGeoid(szGeoidID, szGeoidNameTemp, szGeoidEPSGTemp))
                    {
                        Toast.Show("Invalid Geoid");
                        return;
                    }
                    geoidManager.setSrcEPSG(szEpsgWKT);
                }

                oSettings.szGeoidModel = szGeoidModel;
                writeGeoidList(aGeoidModels);

                String szDiffProfile = JsonUtils.getString(oData, "szDiffProfile");
                if (oSettings.szDiffProfile != szDiffProfile)
                {
                    if (szDiffProfile == "None" || szDiffProfile == "")
                    {
                        AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_DIFF_PROFILE_DISABLED, AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, szEventLicenseParamValue);
                    } else {
                        AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_DIFF_PROFILE_ENABLED, AnalyticsManager.AppEvents.PARAM_NAME_USER_LICENSE_TYPE, szEventLicenseParamValue);
                    }
                }
                oSettings.szDiffProfile = szDiffProfile;
                JSONArray oDiffProfileJSON = oData.GetJSONArray("aDiffProfiles");

                NtripAuth oAuthLogin = NtripAuth.get();
                ListHash<DiffProfile> oDiffProfileHash = new ListHash<DiffProfile>(); // To track profiles without acct info
                oSettings.m_oDiffProfileHash.clear();

                // Process diff profiles
                for (int nProfileIndex = 0; nProfileIndex < oDiffProfileJSON.Count; nProfileIndex++)
                {
                    DiffProfile oProfile = DiffProfile.fromJSON(oDiffProfileJSON.GetJSONObject(nProfileIndex));

                    oSettings.m_oDiffProfileHash.put(oProfile.m_szName, oProfile);

                    string szAcctName = oAuthLogin.GetAccountName(oProfile);
                    oDiffProfileHash.put(szAcctName, oProfile);
                }

                // delete removed diff profiles from auth saved accounts
                // process diff profile account info
                var oSavedAccountList = oAuthLogin.GetAccounts();

                for (int nDelAcct = 0; nDelAcct < oSavedAccountList.size(); nDelAcct++)
                {
                    if (!oDiffProfileHash.containsKey(oSavedAccountList.get(nDelAcct).m_szName))
                    {
                        oAuthLogin.DeleteAccount(oSavedAccountList.get(nDelAcct));
                    }
                }

                for (int nCurAcct = 0; nCurAcct < oDiffProfileHash.size(); nCurAcct++)
                {
                    DiffProfile oProfile = oDiffProfileHash.get(nCurAcct);
                    if (!oProfile.m_bPassStored)
                    {
                        UserAccount oAcct = new UserAccount();
                        oAcct.m_szName = oDiffProfileHash.getKey(nCurAcct);
                        oAcct.m_szPwd = oProfile.m_szPass;
                        oAuthLogin.SaveAccount(oAcct);

                        oProfile.m_bPassStored = true;
                        oProfile.m_szPass = "";
                    }
                }

                // calibration site
                if (Project != null)
                {
                    oSettings.m_szCalibrationSite = JsonUtils.getString(oData, "szCalibrationSite");
                    if (!LocationManager.get().setCalibrationSite(Project, oSettings))
                    {
                        Toast.Show("Invalid Calibration Site");
                        return;
                    }

                    oSettings.SaveProjectSettings(Project);
                }

                oSettings.Save();

                oApp.SetForceCellularData(oSettings.m_bForceCellNetwork);

                OnCloseComplete?.Invoke(m_bRebootMapOnClose);
            }
			catch (Exception ex)
			{
				App.e("WebSettingsView.onPageSave", ex);
			}
		}

		public void onOpenDlg()
		{
			m_nDialogCount++;

			if (m_nDialogCount == 1)
			{
				ModalBg.Show();
			}
		}

		public void onCloseDlg()
		{
			m_nDialogCount--;

			if (m_nDialogCount < 1)
			{
				ModalBg.Hide();
			}
		}

		public void playSound(string szSound)
		{
			try
			{
				if ("ERROR".Equals(szSound))
				{
					App.PlaySound(1);
				}
				else if ("NORMAL".Equals(szSound))
				{
					App.PlaySound(2);
				}
				else if ("SUCCESS".Equals(szSound))
				{
					App.PlaySound(3);
				}
				else if ("NOTIFY".Equals(szSound))
				{
					App.PlaySound(4);
				}
			}
			catch (Exception ex)
			{
				App.e("JSBridge.playSound", ex);
			}
		}

		public void writeGeoidList(JSONArray oGeoidJSON)
		{
			try
			{
                if (oGeoidJSON != null)
                {
                    using (System.IO.StreamWriter oFile = new System.IO.StreamWriter(System.IO.File.Create(System.IO.Path.Combine(AppData.getTopLevelGeoidDir(), "geoids.txt"))))
                    {
                        oFile.Write(oGeoidJSON.ToString());
                    }
                }
			}
			catch (Exception ex)
			{
				App.e("WebSettingsView.writeGeoidList", ex);
			}
		}

		public void onClearCache()
		{
			try
			{
				string szWarn = "";
				AppData oData = AppData.get();
				if (oData.isLocalMode())
				{
					szWarn = App.r("txt_clear_cache_q2");
				}

				if(Project == null)
				{
				    //remember default local account credentials
				    if (hasLocalAccount())
				    {
				        AppDlg oAppDlg = new AppDlg(App.r("txt_clear_cache"), App.r("txt_clear_cache_q3"));
				        oAppDlg.SetPositiveBtn(App.r("menu_ok"), (object sender, EventArgs e) =>
				         {
				            onClearCacheOK();
				         });
				        oAppDlg.SetNegativeBtn(App.r("menu_cancel"), null);
				        oAppDlg.Show();
				    }
				    else
				    {
				        AppDlg oAppDlg = new AppDlg(App.r("txt_clear_cache"), App.r("txt_clear_cache_q1") + szWarn);
				        oAppDlg.SetPositiveBtn(App.r("menu_ok"), (object sender, EventArgs e) =>
				         {
				             onClearCacheOK();
				         });
				        oAppDlg.SetNegativeBtn(App.r("menu_cancel"), null);
				        oAppDlg.Show();
				    }
				}
				else if (oData.isOffline())
				{
					Toast.Show(App.r("txt_clear_cache_online_q"));
				}
				else
				{
					var oProject = Project;
					double fMapSize = oData.getCacheSize(oProject.m_szID) / 1024d / 1024d;
					string szMapName = " " + $"{fMapSize:0.00}" + " MB";
					AppDlg oAppDlg = new AppDlg(App.r("txt_clear_map_cache"), App.r("txt_clear_map_cache_q1") + szMapName + "\n" + szWarn);
					oAppDlg.SetPositiveBtn(App.r("menu_ok"), (object sender, EventArgs e) =>
                    {
                        onClearCacheOK();
                    });
					oAppDlg.SetNegativeBtn(App.r("menu_cancel"), null);
					oAppDlg.Show();
				}
			}
			catch (Exception ex)
			{
				App.e("WebSettingsView.onClearCache", ex);
			}
		}

		public void onLicenseCheck(bool bRefresh)
		{
			try
			{
				if (bRefresh)
				{
					AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_LOCAL_LICENSE_REFRESH);
				}

				ReadLicenseAsync oTask = new ReadLicenseAsync((oThis, bOK) => { 
					onLicenseCheckComplete(bOK); 
				});
				oTask.m_bRefresh = bRefresh;
				oTask.Execute();
			}
			catch (Exception ex)
			{
				App.e("WebSettingsView.onLicenseCheck", ex);
			}
		}

		public void onLicenseRenew()
		{
			try
			{
				App oApp = App.get();
				LicenseMgr oLicMan = oApp.getLicenseMgr();
				oLicMan.RenewLicense(oApp);
			}
			catch (Exception ex)
			{
				App.e("WebSettingsView.onLicenseRenew", ex);
			}
		}

        public void onLicenseCheckComplete(bool bSuccess)
        {
            try
            {
                LicenseMgr oLicMan = App.get().getLicenseMgr();

                string szStatus = "Error";
                if (!bSuccess)
                {
                    int nState = oLicMan.getState();
                    szStatus = oLicMan.getErrorMsg(nState);
                }
                else
                {
                    long lgDaysLeft = oLicMan.getDaysLeft();
                    int nSubState = oLicMan.getSubState();
                    szStatus = oLicMan.getShortStatusMsg(nSubState, lgDaysLeft, true);
                }

                string szEscaped = (szStatus ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
                OnWebCallback?.Invoke("QuataToAPI.SettingsPane.setLicenseStatus('" + szEscaped + "');");
            }
            catch (Exception ex)
            {
                App.e("WebSettingsView.onLicenseCheckComplete", ex);
            }
        }

        public bool hasLocalAccount()
        {
            bool isLocalAccount = false;
            try
            {
                foreach(UserAccount acc in ZalbeZoAuthData.getAccounts())
                {
                    string szServer = ZalbeZoAuthData.getServerName(acc.m_szName);
                    if (szServer.Length > 0 && szServer.CompareTo("Local") == 0)
                    {
                        isLocalAccount = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                App.e("WebSettingsView.hasLocalAccount", ex);
            }
            return isLocalAccount;
        }

        public void onClearCacheOK()
        {
            try
            {
                var szMapID = Project?.m_szID;
                var oClearTask = new ClearCacheAsync(szMapID, (oTask, bResult) => onClearCacheDone(bResult));
                oClearTask.Execute();
            }
            catch (Exception ex)
            {
                App.e("WebSettingsView.onClearCacheOK", ex);
            }
        }

        public void onClearCacheDone(bool bOK)
        {
            try
            {
                if (bOK)
                {
                    AnalyticsManager.get().logEvent(AnalyticsManager.AppEvents.EVENT_MAP_CACHE_CLEARED);
                    onReboot();
                }
            }
            catch (Exception ex)
            {
                App.e("WebSettingsView.onClearCacheDone", ex);
            }
        }

		public void onReboot()
		{
			try
			{
				ProjectData oProject = Project;

				if (oProject == null)
				{
                    Java.Lang.JavaSystem.Exit(0);
                    return;
				}

				App oApp = App.get();

				AppData oData = AppData.get();
				oData.OpenMap(oProject.m_szID);


				oApp.pop(null, null, new MapPage(oApp, oProject), true, false);
			}
			catch (Exception ex)
			{
				App.e("SettingsActivity.onReboot", ex);
			}
		}

        public void onCancel()
        {
            try
            {
                App.get().pop(null, null, null, false, false);
            }
            catch (Exception ex)
            {
                App.e("SettingsActivity.onCancel", ex);
            }
        }

        // site calibration
        public String getSiteCalibration(string szFeatureJSON, string szEpsgWKT)
        {
            try
            {
                App.get();

                AppData oAppData = AppData.get();
                AppDataReader oReader = oAppData.getAppDataReader();
                AppDataWriter oDataWriter = oAppData.getAppDataWriter();
                GeoUtils.SiteCalibrationResult oCalResult = null;

                PlaceMarkData oData = oReader.ParsePlacemark(Project, szFeatureJSON);
                App.e("SettingsActivity.getSiteCalibration", szFeatureJSON);

                string szFromWKT = oData.m_oProp.get("Base EPSG WKT");
                string szPatchUnits = oData.m_oProp.get("Units") == "Imperial" ? " ft" : " m";

                List<GeoPointEx> arrPoints = oData.m_aGeoList[0];
                int nCount = arrPoints.Count - 1;

                GeoSource oSrc = Project.getSource(oData.m_szTableID);

                if (szEpsgWKT == null || szEpsgWKT.Length == 0 || szFromWKT == null || szFromWKT.Length == 0)
                {
                    App.e("SettingsActivity.getSiteCalibration", "Missing WKT!!!!");
                }
                else
                {
                    double[,] pGPS = new double[nCount, 2];
                    double[,] pSite = new double[nCount, 2];

                    Proj4 oProj = Proj4.get();
                    LocationManager.get();

                    Proj4Transform oTransFrom = oProj.NewTransform(szEpsgWKT, szFromWKT);
                    Proj4Transform oTransTo = oProj.NewTransform(szEpsgWKT, "EPSG:4326");

                    App.e("SettingsActivity.getSiteCalibration", "From: " + szEpsgWKT);
                    App.e("SettingsActivity.getSiteCalibration", "To: " + szFromWKT);

                    if (oTransFrom == null || oTransTo == null)
                    {
                        App.e("SettingsActivity.getSiteCalibration", "Invalid Transform: " + szEpsgWKT);
                        App.e("SettingsActivity.getSiteCalibration", "Invalid Transform: " + szFromWKT);
                    }
                    else
                    {
                        for (int nIndex = 0; nIndex < nCount; nIndex++)
                        {
                            GeoPointPedigree oPos = (GeoPointPedigree)arrPoints[nIndex];

                            double dlon = Double.Parse(oPos.m_oProperties.get(PlaceMarkData.ToFieldName("GPS Longitude")));
                            double dlat = Double.Parse(oPos.m_oProperties.get(PlaceMarkData.ToFieldName("GPS Latitude")));

                            pGPS[nIndex, 0] = Double.Parse(oPos.m_oProperties.get(PlaceMarkData.ToFieldName("Site Northing")));
                            pGPS[nIndex, 1] = Double.Parse(oPos.m_oProperties.get(PlaceMarkData.ToFieldName("Site Easting")));

                            App.e("proj", "SiteYX=    " + pGPS[nIndex, 0] + ", " + pGPS[nIndex, 1]);
                            App.e("proj", "GpsLatLon= " + dlat + ", " + dlon);

                            double[] pPatchPt = new double[2];
                            lock (oProj)
                            {
                                oProj.Transform(oTransTo, dlon, dlat, pPatchPt);
                            }

                            GeoPointPedigree oNewPos = new GeoPointPedigree(pPatchPt[1], pPatchPt[0]);
                            oNewPos.setAltitude(oPos.getAltitude());
                            oNewPos.m_oProperties = oPos.m_oProperties;

                            arrPoints[nIndex] = oNewPos;

                            double[] pLatLon = new double[2];
                            lock (oProj)
                            {
                                oProj.Transform(oTransFrom, dlon, dlat, pLatLon);
                            }

                            pSite[nIndex, 0] = pLatLon[1];
                            pSite[nIndex, 1] = pLatLon[0];

                            App.e("proj", "GpsNE=     " + pLatLon[1] + ", " + pLatLon[0]);
                        }

                        arrPoints[nCount] = arrPoints[0];
                        oCalResult = GeoUtils.GetSiteCalibration2D(pSite, pGPS);
                    }
                }

                if (oCalResult != null)
                {
                    for (int nIndex = 0; nIndex < nCount; nIndex++)
                    {
                        ((GeoPointPedigree)arrPoints[nIndex]).m_oProperties.put(PlaceMarkData.ToFieldName("CP Residual"), StrUtils.round(oCalResult.m_aResiduals95[nIndex], 4) + szPatchUnits);
                    }

                    oData.m_oProp.put("Residual", StrUtils.round(oCalResult.m_dSiteResidual95, 4) + szPatchUnits);

                    oData.m_oProp.put("Proj String", oCalResult.m_szProj4);
                }
                else
                {
                    for (int nIndex = 0; nIndex < nCount; nIndex++)
                    {
                        ((GeoPointPedigree)arrPoints[nIndex]).m_oProperties.put(PlaceMarkData.ToFieldName("CP Residual"), "");
                    }

                    oData.m_oProp.put("Residual", "");
                    oData.m_oProp.put("Proj String", "");
                }

                szFeatureJSON = oDataWriter.WriteFeature(oSrc, oData).ToString();
            }
            catch (Exception ex)
            {
                App.e("SettingsActivity.getSiteCalibration", ex);
            }

            return szFeatureJSON;
        }

        public void updateSiteCalibration(string szFeatureJSON)
        {
            try
            {
                AppDataReader oReader = AppData.get().getAppDataReader();

                if (szFeatureJSON.Length == 0)
                {
                    Project.m_oSiteCalibrationData = null;
                }
                else
                {
                    PlaceMarkData oData = oReader.ParsePlacemark(Project, szFeatureJSON);
                    App.e("SettingsActivity.updateSiteCalibration", szFeatureJSON);

                    Project.m_oSiteCalibrationData = oData;
                }

                m_bRebootMapOnClose = true;
            }
            catch (Exception ex)
            {
                App.e("SettingsActivity.updateSiteCalibration", ex);
            }
        }

		/* Gps -------------------------------------------------------------------------------------------------------- */

		public void onStartListenGPS()
		{
            try
            {
                string szGpsType = App.get().getAppSettings().szBluetoothGPSType;
                bool bGpsStart = true;

                #if ANDROID
                if (App.isAndroid() && RemoteDevices.get().isGpsTypeBrimeto(szGpsType))
                {
                    if (!BrimetoSensorReader.get().verifyBrimetoLogin() ||
                        (BrimetoSensorReader.get().loginRefreshRequired() && AppData.get().isInternetConnected()))
                    {
                        var oActivity = MainActivity.get();
                        bGpsStart = false; // calls back from login
                        var oIntent = new Android.Content.Intent("com.brimeto.tmm.LOGIN");
                        oIntent.PutExtra("applicationID", BrimetoSensorReader.get().getBrimetoAppGUID());
                        oIntent.PutExtra("noInstall", "false");
                        Device.BeginInvokeOnMainThread(() =>
                        {
                           try
                           {
                               oActivity.startActivityForResult(oIntent, 1, onRefreshBrimetoLoginComplete);
                           }
                           catch (Exception ex)
                           {
                               App.e("WebSettingsView.onStartListenGPS", ex);
                           }
                        });
                    }
                }
                #endif

                if (bGpsStart)
                {
                    m_oStartGPSTask = new StartListenGpsAsync(this);
                    m_oStartGPSTask.Execute();
                }
            }
            catch (Exception ex)
            {
                App.e("WebSettingView.onStartListenGPS", ex);
            }
        }

		public bool onStopListenGPS()
		{
			try
			{
                lock (this)
                {
                    if (m_oGpsReader != null)
                    {
                        if (m_oGpsReader.isConnected())
                        {
                            m_oGpsReader.PauseFeed(true, this);
                        }
                        else
                        {
                            m_oGpsReader.stop();

                            m_oGpsReader = null;
                        }
                    }

                    m_bIsGPSMode = false;
                }
            }
            catch (Exception ex)
            {
				App.e("WebImageView.onStopListenGPS", ex);
				return false;
            }
            return true;
		}

        public bool m_bIsGPSMode = false;

        protected LocationEx m_oLastLocation = null;

        protected bool m_bRebootMapOnClose = false;

        protected StartListenGpsAsync m_oStartGPSTask = null;

        public class StartListenGpsAsync : AsyncTask
        {
            private WebSettingsView m_oThis;

            public StartListenGpsAsync(WebSettingsView oThis)
            {
                m_oThis = oThis;
            }

            protected ProgressDlg m_oProgDlg = null;

            override protected void OnPreExecute()
            {
                try
                {
                    lock (m_oThis)
                    {
                        m_oThis.m_oLastLocation = null;

                        m_oProgDlg = new ProgressDlg();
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

            override protected bool RunInBackground()
            {
                try
                {
                    lock (m_oThis)
                    {
                        if (m_oThis.m_bIsGPSMode)
                        {
                            App.e("WebSettingsView.StartListenGPSAsync.RunInBackground", "Already in GPS Mode!");
                            return false;
                        }

                        // start listening for GPS data
                        if (m_oThis.m_oGpsReader == null)
                        {
                            m_oThis.m_oGpsReader = GpsReader.get();
                        }

                        if (m_oThis.m_oGpsReader.isConnected())
                        {
                            App.e("WebSettingsView.StartListenGPSAsync.RunInBackground", "from pause");
                            if (!m_oThis.m_oGpsReader.PauseFeed(false, m_oThis))
                            {
                                string v = App.r("");
                                App.e("WebSettingsView.StartListenGPSAsync.RunInBackground", v);
                                Device.BeginInvokeOnMainThread(() => Toast.Show(v));
                                return false;
                            }
                        }
                        else
                        {
                            App.e("WebSettingsView.StartListenGPSAsync.RunInBackground", "from start");
                            if (!m_oThis.m_oGpsReader.start(m_oThis))
                            {
                                string v = App.r("");
                                App.e("WebSettingsView.StartListenGPSAsync.RunInBackground", v);
                                Device.BeginInvokeOnMainThread(() => Toast.Show(v));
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

            override protected void OnPostExecute(bool bResult)
            {
                try
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (m_oProgDlg != null)
                            m_oProgDlg.Hide();
                        m_oProgDlg = null;
                    });

                    lock (m_oThis)
                    {
                        m_oThis.m_bIsGPSMode = bResult;
                        if (!bResult)
                        {
                            m_oThis.OnToggleLocationServices?.Invoke(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.e("StartListenGpsAsync.OnPostExecute", ex);
                }
            }
        }

		public WebSettingsView_OnUpdateFormGPS OnUpdateFormGPS = null;

		public WebSettingsView_OnToggleLocationServices OnToggleLocationServices = null;

		public GpsReader m_oGpsReader = null;

		public void onUpdateGPS(LocationEx oLocation)
		{
            try
            {
                string szStatus = "";
                m_oLastLocation = oLocation;
                if (m_oLastLocation != null)
                {
                    AppSettings oSettings = App.get().getAppSettings();

                    string szHAccuracy = "NA";
                    if (m_oLastLocation.hasAccuracy())
                    {
                        szHAccuracy = PlaceMarkData.getDisplayUoMTxt(oSettings.m_nUnitOfMeasure, "Accuracy", m_oLastLocation.getAccuracy() + " m");
                    }
                    szStatus = App.r("txt_horz_accuracy") + ": " + szHAccuracy;

                    string szVAccuracy = "NA";
                    if (m_oLastLocation.m_dVertAccuracy != double.MaxValue)
                    {
                        szVAccuracy = PlaceMarkData.getDisplayUoMTxt(oSettings.m_nUnitOfMeasure, "Vert Accur", m_oLastLocation.m_dVertAccuracy + " m");
                    }
                    szStatus += "<br/>" + App.r("txt_vert_accuracy") + ": " + szVAccuracy;

                    if (m_oLastLocation.m_szEpsgName != null)
                    {
                        string v = StrUtils.Truncate(m_oLastLocation.m_szEpsgName, 20);
                        szStatus += "<br/>EPSG: " + v;
                    }

                    if (m_oLastLocation.m_szGeoidName != null)
                    {
                        szStatus += "<br/>Geoid: " + m_oLastLocation.m_szGeoidName;
                    }

                    string szElev = "NA";
                    if (m_oLastLocation.hasGpsAltitude())
                    {
                        String szAntHt = oSettings.m_szAntennaHeight;
                        double dAntHt = 0;
                        if (szAntHt != null && szAntHt.Length > 0)
                        {
                            try
                            {
                                dAntHt = Double.Parse(szAntHt);
                            }
                            catch (Exception ex)
                            {
                                App.e("WebMapView.onSetStatus", ex);
                            }
                        }

                        szElev = PlaceMarkData.getDisplayUoMTxt(oSettings.m_nUnitOfMeasure, "Elevation", m_oLastLocation.getGpsAltitude() - dAntHt + " m");
                    }
                    szStatus += "<br/>" + App.r("txt_elev") + ": " + szElev;

                    string szPDOP = "NA";
                    if (m_oLastLocation.m_dPDOP != double.MaxValue)
                    {
                        szPDOP = PlaceMarkData.getDisplayUoMTxt(oSettings.m_nUnitOfMeasure, "PDOP", m_oLastLocation.m_dPDOP + "");
                    }
                    szStatus += "<br/>" + App.r("txt_pdop") + ": " + szPDOP;

                    if (m_oLastLocation.m_szDiffSource != null)
                    {
                        szStatus += "<br/>Diff Source: " + m_oLastLocation.m_szDiffSource;
                    }

                    string szFixType = "NA";
                    if (m_oLastLocation.getFixType().Length > 0)
                    {
                        szFixType = m_oLastLocation.getFixType();
                    }

                    szStatus += "<br/>" + App.r("txt_fix") + ": " + szFixType;
                }

                OnUpdateFormGPS?.Invoke(oLocation, szStatus);
            }
            catch (Exception ex)
            {
                App.e("WebImageView.getGpsPoint", ex);
            }
        }

		public String getGpsPoint()
		{
            try
            {
                GeoPointPedigree oPoint = getGpsPointEx();
                if (oPoint == null)
                {
                    return "";
                }

                JSONObject oJSON = new JSONObject();
                JSONObject oGeom = new JSONObject();
                JSONObject oProp = new JSONObject();
                oJSON.Put("geometry", oGeom);
                oJSON.Put("properties", oProp);

                JSONArray oCoordJSON = new JSONArray();
                oCoordJSON.Put(oPoint.getLon());
                oCoordJSON.Put(oPoint.getLat());
                oGeom.Put("coordinates", oCoordJSON);
                oGeom.Put("type", "Point");

                for (int nIndex = 0; nIndex < oPoint.m_oProperties.size(); nIndex++)
                {
                    string key = oPoint.m_oProperties.getKey(nIndex);
                    string val = oPoint.m_oProperties.get(key);
                    string szKey = PlaceMarkData.ToFieldName(key);
                    oProp.Put(szKey, val);
                }

                return oJSON.ToString();
            }
            catch (Exception ex)
            {
                App.e("WebImageView.getGpsPoint", ex);
            }
            return "";
        }

        protected GeoPointPedigree getGpsPointEx()
        {
            try
            {
                if (m_oGpsReader == null || m_oGpsReader.m_oLastLocation == null || m_oLastLocation == null)
                {
                    return null;
                }

                bool bPaused = false;

                if (m_oGpsReader.isConnected())
                {
                    m_oGpsReader.PauseFeed(true, this);
                    bPaused = true;
                }

                AppSettings oAppSettings = App.get().getAppSettings();
                GeoPointPedigree loc = PlaceMarkData.getGpsPoint(oAppSettings.bShowPedigreeOptions, oAppSettings, m_oGpsReader, m_oLastLocation, null);

                if (bPaused)
                {
                    m_oGpsReader.PauseFeed(false, this);
                }

                return loc;
            }
            catch (Exception ex)
            {
                App.e("WebImageView.getGpsPointEx", ex);
            }
            return null;
        }

        //////////////////////////////////////////////////////////////////////////////////////////////////////
        // Brimeto support

        public void onRefreshBrimetoLoginComplete(bool bSuccess, int nRequestCode, Android.App.Result oResultCode, Android.Content.Intent oData)
        {
            try
            {
                bool bSaved = false;
                if (bSuccess && nRequestCode == 1 && oResultCode == Android.App.Result.Ok && oData != null)
                {
                    string sTID = oData.GetStringExtra("accountTID");
                    if (!string.IsNullOrEmpty(sTID))
                    {
                        App.get().getAppSettings().SaveBrimetoUserID(sTID);

                        BrimetoSensorReader.get().setBrimetoID(sTID);
                        App.get().getAppSettings().SaveBrimetoUsername(BrimetoSensorReader.get().getBrimetoUsername());
                        long ts = StrUtils.ToUnixTimestamp(DateTime.UtcNow);
                        App.get().getAppSettings().SaveBrimetoLoginRefreshTimestamp(ts);
                        bSaved = true;
                    }
                }

                if (!bSaved)
                {
                    App.e("WebSettingsView.onRefreshBrimetoLoginComplete", App.r("txt_no_refresh_brimeto_login"));
                    return;
                }

                m_oStartGPSTask = new StartListenGpsAsync(this);
                m_oStartGPSTask.Execute();
            }
            catch (Exception ex)
            {
                App.e("WebSettingsView.onRefreshBrimetoLoginComplete", ex);
            }
        }

        public class ReadLicenseAsync : AsyncTask
        {
            public bool m_bRefresh = false;

            public ReadLicenseAsync(AsyncTask_onComplete fnCallback) : base(fnCallback)
            {
            }

            protected ProgressDlg m_oProgDlg = null;

            override protected void OnPreExecute()
            {
                try
                {
                    if (m_bRefresh)
                    {
                        m_oProgDlg = new ProgressDlg();
                        m_oProgDlg.Show("Refreshing"); 
                    }
                }
                catch (Exception ex)
                {
                    App.e("ReadLicenseAsync.OnPreExecute", ex);
                }
            }

            override protected bool RunInBackground()
            {
                try
                {
                    return App.get().getLicenseMgr().CheckLicense(m_bRefresh);
                }
                catch (Exception ex)
                {
                    App.e("ReadLicenseAsync.RunInBackground", ex);
                }

                return false;
            }

            override protected void OnPostExecute(bool bResult)
            {
                try
                {
                    if (m_oProgDlg != null)
                        m_oProgDlg.Hide();

                    m_oProgDlg = null;

                    if (m_oCallbackFn != null)
                    {
                        m_oCallbackFn(this, bResult);
                    }
                }
                catch (Exception ex)
                {
                    App.e("ReadLicenseAsync.OnPostExecute", ex);
                }
            }
        }

        public class ClearCacheAsync : AsyncTask
        {
            public ClearCacheAsync(string szMapID, AsyncTask_onComplete fnCallback) : base(fnCallback)
            {
                m_szMapID = szMapID;
            }

            protected ProgressDlg m_oProgDlg = null;
            protected string m_szMapID = null;

            override protected void OnPreExecute()
            {
                try
                {
                    m_oProgDlg = new ProgressDlg();
                    m_oProgDlg.Show(App.r("txt_clearing_cache"));
                }
                catch (Exception ex)
                {
                    App.e("ClearCacheAsync.OnPreExecute", ex);
                }
            }

            override protected bool RunInBackground()
            {
                try
                {
                    AppData oData = AppData.get();
                    if (m_szMapID == null || m_szMapID.Length == 0)
                    {
                        oData.getProjectReader().saveCurrentProject("");
                        oData.deleteAllCache();
                    }
                    else
                    {
                        oData.CloseMap();
                        oData.deleteCache(m_szMapID);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    App.e("ClearCacheAsync.doInBackground", ex);
                }
                return false;
            }

            override protected void OnPostExecute(bool bResult)
            {
                try
                {
                    if (m_oProgDlg != null)
                        m_oProgDlg.Hide();
                    
                    m_oProgDlg = null;

                    if (m_oCallbackFn != null)
                    {
                        m_oCallbackFn(this, bResult);
                    }
                }
                catch (Exception ex)
                {
                    App.e("ClearCacheAsync.OnPostExecute", ex);
                }
            }
        }
    }
}
