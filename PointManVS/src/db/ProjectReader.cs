/*
 * Builds ProjectData objects and their layer sources from the map, layer and config JSON that the
 * AppData singleton supplies. getProjectList, getLocalProjectList and getCurrentProject find
 * projects. getProjectSources turns a project's layers into GeoSource entries. getProjectSettings
 * then applies the project config to the ProjectData and to those sources: rights, start view,
 * menus, styles, per-layer options, property configs and systems. Every public method catches its
 * own exceptions, logs them through App.e, and returns an empty, null or false result instead of
 * throwing. The selected project ID is kept in application settings under "CurrentProject", and
 * each read or write locks the settings object.
 */
using PointManVS.utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PointManVS.json;
using PointManVS.model;
using PointManVS.db;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using System.Globalization;

namespace PointManVS.db
{
  /// <summary>
  /// Has no fields, so one instance can serve any number of calls, and each call reads AppData
  /// afresh.
  /// </summary>
  public class ProjectReader
  {
    public ProjectReader()
    {
    }

    /// <summary>
    /// Turns each map entry from AppData.GetMaps into a ProjectData with a fixed start point and
    /// zoom. getProjectSettings later refines these from the map's own config.
    /// </summary>
    public List<ProjectData> getProjectList()
    {
      List<ProjectData> aProjects = new List<ProjectData>();
      try
      {
        JSONArray aMaps = AppData.get().GetMaps();
        if (aMaps == null)
          return aProjects;

        for (int idx = 0; idx < aMaps.Length(); ++idx)
        {
          // A null child is skipped rather than ending the loop, so one bad entry doesn't hide the
          // rest.
          JSONObject o = JsonUtils.getChild(aMaps, idx);
          if (o == null)
            continue;

          string szMapID = JsonUtils.getString(o, "id");
          // Entries without an id are dropped. The list can therefore be shorter than the count
          // getProjectCount reports.
          if (szMapID.Length == 0)
            continue;
          string szMapUUID = JsonUtils.getString(o, "uuid");
          string szMapName = JsonUtils.getString(o, "name");
          string szMapDescription = JsonUtils.getString(o, "description");
          // Underscores become spaces for display, e.g. "North_Field" becomes "North Field".
          szMapName = ToMapName(szMapName);

          // Every listed project starts from this same point at zoom 14. getProjectSettings
          // overwrites both only when the config has a three-element look_at array.
          GeoPointEx oStart = new GeoPointEx(39.720312, -104.960664);
          int nZoomLevel = 14;

          // The isAWS flag is captured when the list is built, so a ProjectData keeps the mode
          // that was active at that time.
          aProjects.Add(new ProjectData(AppData.get().isAWS(), "Quatato", szMapID, szMapUUID, szMapName, 
            szMapDescription, oStart, nZoomLevel));
        }
      }
      catch (Exception tTest)
      {
        // Projects added before the exception are still returned.
        App.e("ProjectReader.getProjectList", tTest);
      }
      return aProjects;
    }

    public List<ProjectDataLocal> getLocalProjectList()
    {
      List<ProjectDataLocal> aProjects = new List<ProjectDataLocal>();
      try
      {
        // The local project database supplies the whole list. If Select throws, the empty list
        // created above is returned.
        aProjects = AppData.get().getLocalProjectDB().Select();
      }
      catch (Exception tTest)
      {
        App.e("ProjectReader.getLocalProjectList", tTest);
      }
      return aProjects;
    }

    public int getProjectCount()
    {
      try
      {
        // Counts the raw map entries, including null ones and ones without an id that
        // getProjectList skips.
        JSONArray aMaps = AppData.get().GetMaps();

        if (aMaps == null)
          return 0;

        return aMaps.Length();
      }
      catch (Exception tTest)
      {
        App.e("ProjectReader.getProjectCount", tTest);
      }
      return 0;
    }

    /// <summary>
    /// Builds a dashed UUID from a map ID that wraps 32 hex characters in one leading and at least
    /// one trailing character. Returns "" when the ID is null, too short or can't be sliced.
    /// </summary>
    public string getProjectUUID(string szMapID)
    {
      string szProjectUUID = "";
      try
      {
        // Requires at least 34 characters: one leading character, 32 UUID characters and one more
        // after them.
        if (szMapID == null || szMapID.Length < 34)
          return szProjectUUID;

        // Skips the first character and takes the next 32.
        string szUUID = szMapID.Substring(1, 32);
        // Groups the 32 characters as 8-4-4-4-12. For example,
        // "x0123456789abcdef0123456789abcdefx" becomes "01234567-89ab-cdef-0123-456789abcdef".
        szProjectUUID = szUUID.Substring(0, 8) + "-" + szUUID.Substring(8, 4) + "-" + szUUID.Substring(12, 4) + "-" + szUUID.Substring(16, 4) + "-" + szUUID.Substring(20);
      }
      catch (Exception tTest)
      {
        App.e("ProjectReader.getProjectUUID", tTest);
      }
      return szProjectUUID;
    }

    /// <summary>
    /// Writes the map's config JSON onto oData and onto its existing sources, then hands the
    /// collected styles, property configs and systems to oData.setProjectSettings. Returns true
    /// only when geo_styles, draw_styles, prop_config and systems are all present. A false return
    /// can still leave rights, start view, menus and layer options already written to oData. oTask
    /// is not consulted here.
    /// </summary>
    public bool getProjectSettings(ProjectData oData, AsyncTask oTask)
    {
      try
      {
        if (oData == null)
          return false;

        AppData moAppData = AppData.get();
        string szMapID = oData.m_szID;
        // Tries the server config for this map first.
        JSONObject oRoot = moAppData.GetMapConfig(szMapID, null);
        if (oRoot == null)
        {
          // With no server config, the bundled "system.txt" asset is parsed as the config instead.
          App.e("ProjectReader.getProjectSettings", "Falling back to config asset file.");
          Stream oStream = App.getAssetStream("system.txt");
          oRoot = JsonUtils.ParseStream(oStream);
          oStream.Close();
        }

        JSONObject actUser = JsonUtils.getChild(oRoot, "user");
        if (actUser != null)
        {
          JSONObject actRights = JsonUtils.getChild(actUser, "rights");
          if (actRights != null)
          {
            // Each right is false when its key is missing, so a config without user rights leaves
            // every source read-only.
            oData.m_bReadSecRight = actRights.OptBoolean("read", false);
            oData.m_bWriteSecRight = actRights.OptBoolean("write", false);
            oData.m_bAdminSecRight = actRights.OptBoolean("admin", false);
          }
        }

        if (moAppData.isAWS())
        {
          oData.m_bAWS = true;
          // In isAWS mode the project UUID comes from the map ID through getProjectUUID, so it is
          // "" for IDs shorter than 34 characters.
          oData.m_szUUID = getProjectUUID(szMapID);
        }

        JSONArray aProj = JsonUtils.getArray(oRoot, "project");
        // Only the first element of the "project" array is read; any others are ignored.
        if (aProj != null && aProj.Length() > 0)
        {
          JSONObject oProj = JsonUtils.getChild(aProj, 0);

          JSONArray oLookAt = JsonUtils.getArray(oProj, "look_at");
          if (oLookAt != null && oLookAt.Length() == 3)
          {
            // look_at is read as [x, y, zoom]. Element 1 becomes the point's first (y) argument
            // and element 0 its second.
            oData.m_oStart = new GeoPointEx(JsonUtils.getDouble(oLookAt, 1), JsonUtils.getDouble(oLookAt, 0));
            oData.m_nStartZoomLevel = JsonUtils.getInt(oLookAt, 2);
          }
          // The config gives minutes and the field stores milliseconds, e.g. 5 becomes 300000. A
          // zero gives zero.
          oData.m_nWarnOffline = JsonUtils.getInt(oProj, "warn_offline") * 60000;
          // The time card is shown only for the exact string "true".
          oData.m_bShowTimeCard = "true".CompareTo(JsonUtils.getString(oProj, "timecard")) == 0;
          // APK update checks stay on for any value except the exact string "false", including an
          // empty one.
          oData.m_bCheckApkUpdates = "false".CompareTo(JsonUtils.getString(oProj, "apkupdate")) != 0;
          oData.m_szSiteCalibrationLayer = JsonUtils.getString(oProj, "site_calibration");

          // *************** patrol settings ************************************************
          oData.m_bShowPatrols = false;
          JSONObject oPatrols = JsonUtils.getChild(oProj, "patrols");
          if (oPatrols != null)
          {
            // The presence of a "patrols" object alone turns patrols on, even if it has no keys.
            oData.m_bShowPatrols = true;
            oData.m_szPatrolsReportID = JsonUtils.getString(oPatrols, "report_id");
            // When patrol_threshold_km is absent, the field's current value is passed as the
            // default, so it is kept.
            oData.m_dPatrolThresholdKM = JsonUtils.getDouble(oPatrols, "patrol_threshold_km", oData.m_dPatrolThresholdKM);
          }

          // *************** sliders settings ***********************************************
          JSONArray oSliders = JsonUtils.getArray(oProj, "slider_menu");
          if (oSliders != null && oSliders.Length() > 0)
          {
            // A fresh hash replaces any earlier slider menu. Without a non-empty slider_menu array
            // the previous value stays.
            oData.m_oSliderMenuHash = new ListHash<string>();
            for (int idx = 0; idx < oSliders.Length(); ++idx)
            {
              string szSlider = JsonUtils.getString(oSliders, idx);
              string szGroup = "";
              // "Group^Slider" is stored as key "Slider" with group "Group". Only the first two
              // parts of the split are used, and an entry without "^" gets group "".
              if (szSlider.Contains("^"))
              {
                string[] aStr = szSlider.Split('^');
                szGroup = aStr[0];
                szSlider = aStr[1];
              }
              oData.m_oSliderMenuHash.put(szSlider, szGroup);
            }
          }

          // *************** map menu settings ***********************************************
          JSONArray oMenus = JsonUtils.getArray(oProj, "map_menu");
          if (oMenus != null && oMenus.Length() > 0)
          {
            oData.m_oMapMenuHash = new ListHash<string>();
            for (int idx = 0; idx < oMenus.Length(); ++idx)
            {
              // Map menu entries are used as keys only; every value is "".
              oData.m_oMapMenuHash.put(JsonUtils.getString(oMenus, idx), "");
            }
          }
        }

        // *************** geo_styles settings ***********************************************
        ListHash<GeoStyle> ghGeoStyles = new ListHash<GeoStyle>();
        // geo_styles is required. Layers below attach these styles and systems look their style up
        // here, so without it the method stops with false.
        JSONArray geoStyles = JsonUtils.getArray(oRoot, "geo_styles");
        if (geoStyles == null)
          return false;

        for (int idx = 0; idx < geoStyles.Length(); ++idx)
        {
          JSONObject o = JsonUtils.getChild(geoStyles, idx);
          string szID = JsonUtils.getString(o, "id");
          // The base colour is kept on the style, and the css block below can override stroke and
          // fill separately.
          uint nColor = StrUtils.parseColor(JsonUtils.getString(o, "color"));
          GeoStyle oStyle = new GeoStyle(szID, nColor);
          JSONObject oCSS = JsonUtils.getChild(o, "css");
          if (oCSS != null)
          {
            // -1.0 marks an absent size or stroke width, so only values actually given replace the
            // GeoStyle defaults.
            double fSize = JsonUtils.getDouble(oCSS, "size", -1.0);
            double fStrokeWidth = JsonUtils.getDouble(oCSS, "strokeWidth", -1.0);
            // Opacity defaults to 1.0, which gives a fully opaque alpha of 0xFF.
            double fStrokeOpacity = JsonUtils.getDouble(oCSS, "strokeOpacity", 1.0);
            double fFillOpacity = JsonUtils.getDouble(oCSS, "fillOpacity", 1.0);
            string szStrokeColor = JsonUtils.getString(oCSS, "strokeColor");
            string szFillColor = JsonUtils.getString(oCSS, "fillColor");
            if (fSize != -1.0)
              oStyle.m_nPointRadius = fSize;
            if (fStrokeWidth != -1.0)
            {
              oStyle.m_nPointStrokeWidth = fStrokeWidth;
              oStyle.m_nLineStrokeWidth = fStrokeWidth;
              oStyle.m_nPolyStrokeWidth = fStrokeWidth;
            }
            if (szStrokeColor.Length > 0)
            {
              nColor = StrUtils.parseColor(szStrokeColor);
              // Opacity 0.0–1.0 becomes the top byte. For example, 0.5 × 255 = 127.5 truncates to
              // 127 (0x7F), giving 0x7F000000. The cast happens before the shift.
              uint nColorAlpha = (uint)(fStrokeOpacity * 0xff) << 24;
              // Keeps the parsed RGB and replaces whatever alpha the parsed colour had with the
              // opacity alpha.
              nColor = (nColor & 0x00FFFFFF) | nColorAlpha;
              oStyle.m_nPointStrokeColor = nColor;
              oStyle.m_nLineStrokeColor = nColor;
              oStyle.m_nPolyStrokeColor = nColor;
            }
            if (szFillColor.Length > 0)
            {
              nColor = StrUtils.parseColor(szFillColor);
              uint nColorAlpha = (uint)(fFillOpacity * 0xff) << 24;
              nColor = (nColor & 0x00FFFFFF) | nColorAlpha;
              oStyle.m_nPointFillColor = nColor;
              oStyle.m_nPolyFillColor = nColor;
            }
          }
          oStyle.m_szIconUrl = JsonUtils.getString(o, "url");
          // Styles whose id is a UUID are flagged, matching the UUID-keyed component styles of
          // isAWS projects.
          oStyle.m_bIsStyleAwsDD = UidUtils.isUuid(szID);
          // Styles are keyed by id. Systems and layer setStyles calls resolve styles through this
          // hash.
          ghGeoStyles.put(szID, oStyle);
        }

        // *************** layer settings ***********************************************
        JSONArray layers = JsonUtils.getArray(oRoot, "layers");
        if (layers != null)
        {
          for (int idx = 0; idx < layers.Length(); ++idx)
          {
            JSONObject o = JsonUtils.getChild(layers, idx);
            string szSourceID = JsonUtils.getString(o, "id");
            string szName = JsonUtils.getString(o, "name");
            string szView = JsonUtils.getString(o, "is_view");
            string szDataType = JsonUtils.getString(o, "data");
            string szCacheType = JsonUtils.getString(o, "cache");
            string szShowLayer = JsonUtils.getString(o, "show");
            string szAutoDrop = JsonUtils.getString(o, "auto_drop");
            string szDx = JsonUtils.getString(o, "dx");
            string szType = JsonUtils.getString(o, "type");
            string szSubType = JsonUtils.getString(o, "subtype");
            string szColor = JsonUtils.getString(o, "color");
            string szSearchReportKey = JsonUtils.getString(o, "search_report_key");
            string szMove = JsonUtils.getString(o, "move");
            JSONArray oHide = JsonUtils.getArray(o, "hidden");

            // set the layer properties
            GeoSource oSource = oData.getSource(szSourceID);
            if (oSource != null)
            {
              if (szName.Length > 0)
                oSource.m_szName = szName;
              // Boolean layer options accept only the exact string "true"; anything else,
              // including "", means false.
              oSource.m_bIsView = "true".Equals(szView);
              oSource.m_bDisplayLayer = "true".Equals(szShowLayer);

              // "gone" both hides the layer and takes it out of managed display. Any other
              // non-"true" value hides it but keeps it managed.
              oSource.m_bManageLayerDisplay = !"gone".Equals(szShowLayer);
              oSource.m_bAutoDrop = "true".Equals(szAutoDrop);
              oSource.m_bDirectWrite = "true".Equals(szDx);
              oSource.m_szTitleCol = JsonUtils.getString(o, "title_col");
              oSource.m_szTitlePrefix = JsonUtils.getString(o, "title_prefix");
              oSource.m_bMove = "true".Equals(szMove);
              // isAWS layers always get an open schema plus UUID, group and style references from
              // the config.
              if (moAppData.isAWS())
              {
                oSource.m_bOpenSchema = true;
                oSource.m_bOpenSchemaData = true;
                oSource.m_szUUID = JsonUtils.getString(o, "uuid");
                oSource.m_szGroup = JsonUtils.getString(o, "group");
                oSource.m_szGroupUUID = JsonUtils.getString(o, "group_uuid");
                oSource.m_szStyles = JsonUtils.getString(o, "styles");
                oSource.m_szReferenceID = JsonUtils.getString(o, "ref_id");
                string szGroupType = JsonUtils.getString(o, "group_type");
                // An empty group_type gives 0. A non-numeric one throws, which ends the whole
                // method through the outer catch with false.
                oSource.m_nGroupType = szGroupType.Length > 0 ? int.Parse(szGroupType) : 0;
              }

              if (szSearchReportKey.Length > 0)
                oSource.m_szSearchReportKey = szSearchReportKey;
              // Each hidden property name becomes a key with an empty value.
              if (oHide != null)
              {
                for (int idxP = 0; idxP < oHide.Count; ++idxP)
                {
                  string szHide = JsonUtils.getString(oHide, idxP);
                  oSource.m_oHiddenProps.put(szHide, "");
                }
              }

              // Point, Line and Poly give storage types 1, 2 and 3. Each becomes editable only
              // with the write right, gets cache 1, type 2 and the geo styles, and in local mode
              // also an open schema.
              if ("Point".Equals(szDataType))
              {
                oSource.m_nDataStorageType = 1;
                oSource.m_bCanEdit = oData.m_bWriteSecRight;
                oSource.m_nUseCache = 1;
                oSource.m_nType = 2;
                oSource.setStyles(ghGeoStyles);
                if (moAppData.isLocalMode())
                {
                  oSource.m_bOpenSchema = true;
                  oSource.m_bOpenSchemaData = true;
                }
              }
              else if ("Line".Equals(szDataType))
              {
                oSource.m_nDataStorageType = 2;
                oSource.m_bCanEdit = oData.m_bWriteSecRight;
                oSource.m_nUseCache = 1;
                oSource.m_nType = 2;
                oSource.setStyles(ghGeoStyles);
                if (moAppData.isLocalMode())
                {
                  oSource.m_bOpenSchema = true;
                  oSource.m_bOpenSchemaData = true;
                }
              }
              else if ("Poly".Equals(szDataType))
              {
                oSource.m_nDataStorageType = 3;
                oSource.m_bCanEdit = oData.m_bWriteSecRight;
                oSource.m_nUseCache = 1;
                oSource.m_nType = 2;
                oSource.setStyles(ghGeoStyles);
                if (moAppData.isLocalMode())
                {
                  oSource.m_bOpenSchema = true;
                  oSource.m_bOpenSchemaData = true;
                }
              }
              // The cache option runs after the data-type block, so it overrides the cache value
              // of 1 set there. An unknown or empty value leaves it unchanged.
              if ("always".Equals(szCacheType))
              {
                oSource.m_nUseCache = 0;
              }
              else if ("session".Equals(szCacheType))
              {
                oSource.m_nUseCache = 1;
              }
              else if ("never".Equals(szCacheType))
              {
                oSource.m_nUseCache = 2;
              }
              // A "#RRGGBB" colour gets full alpha, e.g. "#336699" becomes 0xFF336699.
              if (szColor != null && szColor.Length > 1 && szColor.StartsWith("#"))
              {
                try
                {
                  // A hex value that fails to parse is silently ignored, and the previous default
                  // colour stays.
                  oSource.m_nDefaultColor = 0xFF000000 | uint.Parse(szColor.Substring(1), NumberStyles.HexNumber);
                }
                catch (Exception)
                {
                }
              }
              // Patrol subtypes are numbered 1 to 7. Only path, observations and cover also change
              // storage, editing and cache settings.
              if ("patrol".Equals(szType))
              {
                oSource.m_nLayerType = 1;
                if ("regions".Equals(szSubType))
                {
                  oSource.m_nLayerSubType = 1;
                  oSource.m_bOpenSchema = true;
                }
                else if ("path".Equals(szSubType))
                {
                  oSource.m_nLayerSubType = 2;
                  oSource.m_nDataStorageType = 2;
                  oSource.m_bCanEdit = oData.m_bWriteSecRight;
                  oSource.m_nUseCache = 1;
                  oSource.m_bOpenSchema = true;
                  oSource.m_nType = 2;
                }
                else if ("resp_areas".Equals(szSubType))
                {
                  oSource.m_nLayerSubType = 3;
                }
                else if ("observations".Equals(szSubType))
                {
                  oSource.m_nLayerSubType = 4;
                  oSource.m_nDataStorageType = 1;
                  oSource.m_bCanEdit = oData.m_bWriteSecRight;
                  oSource.m_nUseCache = 1;
                  oSource.m_bOpenSchema = true;
                  oSource.m_nType = 2;
                }
                else if ("mp".Equals(szSubType))
                {
                  oSource.m_nLayerSubType = 5;
                }
                else if ("kp".Equals(szSubType))
                {
                  oSource.m_nLayerSubType = 6;
                }
                else if ("cover".Equals(szSubType))
                {
                  oSource.m_nLayerSubType = 7;
                  oSource.m_nDataStorageType = 2;
                  oSource.m_bCanEdit = oData.m_bWriteSecRight;
                  // This runs after the cache option above, so a cover layer always ends with
                  // cache 2 whatever "cache" says.
                  oSource.m_nUseCache = 2;
                  oSource.m_bOpenSchema = true;
                  oSource.m_nType = 2;
                }
              }
            }
          }
        }

        // *************** draw_styles settings ***********************************************
        ListHash<GeoStyle> ghDrawStyles = new ListHash<GeoStyle>();
        // Draw styles carry only an id and a base colour; css, icon and UUID flags are not read
        // for them.
        geoStyles = JsonUtils.getArray(oRoot, "draw_styles");
        if (geoStyles == null)
          return false;

        for (int idx = 0; idx < geoStyles.Length(); ++idx)
        {
          JSONObject o = JsonUtils.getChild(geoStyles, idx);
          string szID = JsonUtils.getString(o, "id");
          uint nColor = StrUtils.parseColor(JsonUtils.getString(o, "color"));
          GeoStyle oStyle = new GeoStyle(szID, nColor);
          ghDrawStyles.put(szID, oStyle);
        }

        // *************** prop_configs settings ***********************************************
        ListHash<string[]> aPropDefaults = new ListHash<string[]>();
        ListHash<string[]> aPropHidden = new ListHash<string[]>();
        ListHash<string[]> aPropEdit = new ListHash<string[]>();

        // Each prop_config entry contributes three string arrays — defaults, hidden and editable —
        // all keyed by the entry's id.
        JSONArray aProps = JsonUtils.getArray(oRoot, "prop_config");
        if (aProps == null)
          return false;

        for (int idx = 0; idx < aProps.Length(); ++idx)
        {
          JSONObject o = JsonUtils.getChild(aProps, idx);
          string szID = JsonUtils.getString(o, "id");

          // Defaults
          JSONArray cfgDefaults = JsonUtils.getArray(o, "default");
          // Each array is copied element by element into a plain string array of the same length.
          int nLen = cfgDefaults.Length();
          string[] aDefaults = new string[nLen];
          for (int idx2 = 0; idx2 < nLen; ++idx2)
          {
            aDefaults[idx2] = JsonUtils.getString(cfgDefaults, idx2);
          }
          aPropDefaults.put(szID, aDefaults);

          // Hidden
          JSONArray cfgHidden = JsonUtils.getArray(o, "hidden");
          nLen = cfgHidden.Length();
          string[] aHidden = new string[nLen];
          for (int idx2 = 0; idx2 < nLen; ++idx2)
          {
            aHidden[idx2] = JsonUtils.getString(cfgHidden, idx2);
          }
          aPropHidden.put(szID, aHidden);

          // Editable
          JSONArray cfgEdit = JsonUtils.getArray(o, "edit");
          nLen = cfgEdit.Length();
          string[] aEdit = new string[nLen];
          for (int idx2 = 0; idx2 < nLen; ++idx2)
          {
            aEdit[idx2] = JsonUtils.getString(cfgEdit, idx2);
          }
          aPropEdit.put(szID, aEdit);
        }

        // *************** systems settings ***********************************************
        ListHash<SearchReport> ghAwsReportDD = new ListHash<SearchReport>();
        List<PlaceMarkSystem> aPlaceMarkSystems = new List<PlaceMarkSystem>();

        // systems is read last because components look up both geo styles and prop_config defaults
        // collected above.
        JSONArray actSystems = JsonUtils.getArray(oRoot, "systems");
        if (actSystems == null)
          return false;

        for (int idxSystem = 0; idxSystem < actSystems.Length(); ++idxSystem)
        {
          JSONObject oSystem = JsonUtils.getChild(actSystems, idxSystem);

          string szSystem = JsonUtils.getString(oSystem, "name");
          string szSysStyle = JsonUtils.getString(oSystem, "style");
          PlaceMarkSystem placemarkSystem = new PlaceMarkSystem(JsonUtils.getString(oSystem, "uuid"), szSystem);
          // Every component of a system shares the system's style, resolved by name from
          // geo_styles.
          GeoStyle sysStyle = ghGeoStyles.get(szSysStyle);

          JSONArray aComp = JsonUtils.getArray(oSystem, "components");
          for (int idxA = 0; idxA < aComp.Length(); ++idxA)
          {
            JSONObject oComp = JsonUtils.getChild(aComp, idxA);
            string szComp = JsonUtils.getString(oComp, "name");
            string szGeo = JsonUtils.getString(oComp, "geo");
            string szPropID = JsonUtils.getString(oComp, "prop_id");
            string szReportID = JsonUtils.getString(oComp, "report_id");
            string szCmpUUID = JsonUtils.getString(oComp, "uuid");

            int nGeoType = 0;
            // An unrecognised or empty geo value leaves the geometry type as 0.
            if ("Point".Equals(szGeo))
              nGeoType = PlaceMarkData.TYPE_POINT;
            else if ("Line".Equals(szGeo))
              nGeoType = PlaceMarkData.TYPE_LINE;
            else if ("Poly".Equals(szGeo))
              nGeoType = PlaceMarkData.TYPE_POLY;
            else if ("Circle".Equals(szGeo))
              nGeoType = PlaceMarkData.TYPE_POLY_CIRCLE;

            // A component with a prop_id gets that entry's defaults array, or whatever the hash
            // returns for an unknown id. One without a prop_id uses the constructor that takes no
            // properties.
            if (szPropID.Length > 0)
            {
              // *************** placemark component with properties ***********************************************
              string[] aProp = aPropDefaults.get(szPropID);
              placemarkSystem.m_aComponents.Add(new PlaceMarkComponent(szCmpUUID, szComp, sysStyle, nGeoType, aProp, szReportID));
            }
            else
            {
              // *************** placemark component with no properties ***********************************************
              placemarkSystem.m_aComponents.Add(new PlaceMarkComponent(szCmpUUID, szComp, sysStyle, nGeoType, szReportID));
            }

            // *************** look for AWS Native Layer definitions in components ***********************************************
            if (moAppData.isAWS())
            {
              JSONArray oAtt = JsonUtils.getArray(oComp, "attributes");
              if (oAtt != null && oAtt.Length() > 0)
              {
                // In isAWS mode, each component with attributes also yields a search report keyed
                // by the component UUID. A null result from a failed build is skipped.
                SearchReport searchReportDD = getAwsReportDD(szSystem, szComp, szCmpUUID, oAtt);
                if (searchReportDD != null)
                  ghAwsReportDD.put(searchReportDD.m_szSearchReportID, searchReportDD);
              }
            }
          }
          aPlaceMarkSystems.Add(placemarkSystem);
        }

        // The collected settings are handed over only after every required section parsed, so an
        // early false never commits partial styles or systems.
        oData.setProjectSettings(ghGeoStyles, ghDrawStyles, aPropDefaults, aPropHidden, aPropEdit, aPlaceMarkSystems);
        // The report set is replaced only when at least one was built; otherwise any earlier value
        // stays.
        if (ghAwsReportDD.size() > 0)
          oData.m_oAwsReportDD = ghAwsReportDD;

        // When a site calibration layer is named, that table is fetched right away and its first
        // feature is parsed into calibration data.
        if (oData.m_szSiteCalibrationLayer != null && oData.m_szSiteCalibrationLayer.Length > 0)
        {
          // The layer name is used as the source's ids and name alike.
          GeoSource oCalSource = new GeoSource(GeoSource.SERVICE_QUATATO_API, GeoSource.TYPE_TABLE, oData.m_szWorkspaceID, 
            szMapID, oData.m_szSiteCalibrationLayer, oData.m_szSiteCalibrationLayer, oData.m_szSiteCalibrationLayer, true);
          // Tile (0, 0, 0) at the current time stands for the whole table in this request.
          LayerMapTile tile = LayerMapTile.getTile(0, 0, 0);
          long nTime = StrUtils.getTimeMillisLong();
          JSONObject data = moAppData.GetTableFeatures(oData, oCalSource, tile,
            null, null, null, nTime);

          if (data != null)
          {
            JSONArray features = JsonUtils.getArray(data, "features");
            if (features != null && features.Count > 0)
            {
              GeoReader geoReader = (GeoReader)moAppData.getAppDataReader();
              JSONObject oFeature = features.GetJSONObject(0);
              // Only the first returned feature is used; with no features the calibration data is
              // left unchanged.
              oData.m_oSiteCalibrationData = geoReader.ParsePlacemark(oData, oFeature);
            }
          }
        }
        return true;
      }
      catch (Exception tTest)
      {
        App.e("ProjectReader.getProjectSettings", tTest);
      }
      return false;
    }

    /// <summary>
    /// Builds a geo-referenced custom search report for one system component: a fixed
    /// id/FID/SearchReportID column set plus one column per attribute. It supplies the matching
    /// insert, update and delete definitions. Returns null on any exception.
    /// </summary>
    protected SearchReport getAwsReportDD(string szName, string szCompName, string szCmpUUID, JSONArray aAttr)
    {
      try
      {
        SearchReport searchReportDD = new SearchReport();
        searchReportDD.m_szSearchReportID = szCmpUUID;
        searchReportDD.m_szGroup = "Meta";
        searchReportDD.m_szName = szCompName;
        searchReportDD.m_bIsCustom = true;
        searchReportDD.m_bTakeOffline = false;
        searchReportDD.m_bIsReportDD = true;
        searchReportDD.m_bRunOnOpen = true;
        searchReportDD.m_bGeoReferenced = true;
        searchReportDD.m_szSystem = szName;
        searchReportDD.m_szComponent = szCompName;
        // The three fixed columns are present in every report before the attributes are added.
        searchReportDD.m_aColumns.put("id", new SearchReportColumn("id", GeoDBOpenHelper.COL_NONE, GeoDBOpenHelper.COL_KEY_SUBTYPE_FORMDATAID));
        searchReportDD.m_aColumns.put("FID", new SearchReportColumn("FID", GeoDBOpenHelper.COL_NONE, GeoDBOpenHelper.COL_NONE));
        searchReportDD.m_aColumns.put("SearchReportID", new SearchReportColumn("SearchReportID", GeoDBOpenHelper.COL_NONE, GeoDBOpenHelper.COL_NONE));

        // Inserts fill the fixed columns from the "@formdataid", "@fid" and "@searchreportid"
        // values.
        searchReportDD.m_aInsert.put("id", new SearchReportUpdateColumn("id", GeoDBOpenHelper.COL_NONE, "@formdataid"));
        searchReportDD.m_aInsert.put("FID", new SearchReportUpdateColumn("FID", GeoDBOpenHelper.COL_NONE, "@fid"));
        searchReportDD.m_aInsert.put("SearchReportID", new SearchReportUpdateColumn("SearchReportID", GeoDBOpenHelper.COL_NONE, "@searchreportid"));

        searchReportDD.m_aUpdate.put("id", new SearchReportUpdateColumn("id", GeoDBOpenHelper.COL_NONE, ""));
        searchReportDD.m_aUpdate.put("FID", new SearchReportUpdateColumn("FID", GeoDBOpenHelper.COL_NONE, ""));
        searchReportDD.m_aUpdate.put("SearchReportID", new SearchReportUpdateColumn("SearchReportID", GeoDBOpenHelper.COL_NONE, ""));

        // Deletes are keyed on the "id" column only.
        searchReportDD.m_aDelete.put("id", new SearchReportUpdateColumn("id", GeoDBOpenHelper.COL_NONE, ""));

        // create the insert and update columns
        for (int idx = 0; idx < aAttr.Length(); ++idx)
        {
          JSONObject oAttr = aAttr.GetJSONObject(idx);
          string szColName = JsonUtils.getString(oAttr, "name");
          string szColID = JsonUtils.getString(oAttr, "id");
          // Type, subtype and pick list are derived once and shared by the display, insert and
          // update definitions.
          int nColType = toColumnTypeDD(oAttr);
          int nColSubType = toColumnSubTypeDD(oAttr);
          ListHash<List<string>> gColPicklist = toColumnPickListDD(oAttr);
          // The default value is converted to its display form and applied only to inserts;
          // updates get "".
          string szDefaultValue = toDefaultValueDD(nColType, JsonUtils.getString(oAttr, "defaultValue"));
          searchReportDD.m_aColumns.put(szColID, new SearchReportColumn(szColID, szColName, SearchReportColumnBase.DISPLAY_SHOW, nColType, nColSubType, gColPicklist));
          searchReportDD.m_aInsert.put(szColID, new SearchReportUpdateColumn(szColID, szColName, SearchReportColumnBase.DISPLAY_SHOW, nColType, nColSubType, gColPicklist, szDefaultValue));
          searchReportDD.m_aUpdate.put(szColID, new SearchReportUpdateColumn(szColID, szColName, SearchReportColumnBase.DISPLAY_SHOW, nColType, nColSubType, gColPicklist, ""));
        }

        return searchReportDD;
      }
      catch (Exception tTest)
      {
        App.e("ProjectReader.getAwsReportDD", tTest);
      }
      return null;
    }

    protected string toColumnName(string sz)
    {
      // Replaces each run of characters other than letters, digits and underscores with one
      // underscore. For example, "Pipe Size (in)" becomes "Pipe_Size_in_".
      return Regex.Replace(sz, @"[^a-zA-Z0-9_]+", "_", RegexOptions.Compiled);
    }

    /// <summary>
    /// Maps the lowercased type.name of an attribute to a column type. Unknown names, a missing
    /// type or an error give TYPE_TEXT. This includes the pick list and note names, which
    /// toColumnSubTypeDD handles.
    /// </summary>
    protected int toColumnTypeDD(JSONObject oAtt)
    {
      try
      {
        JSONObject oType = JsonUtils.getChild(oAtt, "type");
        if (oType != null)
        {
          string szType = JsonUtils.getString(oType, "name").ToLower();
          if (szType == "text")
            return SearchReportColumnBase.TYPE_TEXT;
          else if (szType == "boolean")
            return SearchReportColumnBase.TYPE_BOOLEAN;
          else if (szType == "int")
            return SearchReportColumnBase.TYPE_INT;
          else if (szType == "double")
            return SearchReportColumnBase.TYPE_DOUBLE;
          else if (szType == "timestamp")
            return SearchReportColumnBase.TYPE_TIMESTAMP;
          else if (szType == "date")
            return SearchReportColumnBase.TYPE_DATE;
          else if (szType == "time")
            return SearchReportColumnBase.TYPE_TIME;
        }
      }
      catch (Exception e)
      {
        App.e("ProjectReader.toColumnTypeDD", e);
      }
      return SearchReportColumnBase.TYPE_TEXT;
    }

    /// <summary>
    /// Complements toColumnTypeDD on the same type.name. "Pick List" gives a text column with the
    /// picklist subtype, and names with no subtype give 0.
    /// </summary>
    protected int toColumnSubTypeDD(JSONObject oAtt)
    {
      try
      {
        JSONObject oType = JsonUtils.getChild(oAtt, "type");
        if (oType != null)
        {
          string szType = JsonUtils.getString(oType, "name").ToLower();
          if (szType == "pick list")
            return SearchReportColumnBase.SUBTYPE_PICKLIST;
          else if (szType == "pick list edit")
            return SearchReportColumnBase.SUBTYPE_PICKLIST_EDIT;
          else if (szType == "note")
            return SearchReportColumnBase.SUBTYPE_NOTE;
        }
      }
      catch (Exception e)
      {
        App.e("ProjectReader.toColumnSubTypeDD", e);
      }
      return 0;
    }

    /// <summary>
    /// Returns null when there is no pickList or its values array is empty. Otherwise each value is
    /// keyed by its id and stored as the pair [id, value].
    /// </summary>
    protected ListHash<List<string>> toColumnPickListDD(JSONObject oAtt)
    {
      try
      {
        JSONObject oType = JsonUtils.getChild(oAtt, "pickList");
        if (oType == null)
          return null;
        JSONArray aValues = JsonUtils.getArray(oType, "values");
        if (aValues == null || aValues.Length() == 0)
        {
          return null;
        }
        ListHash<List<string>> ghValues = new ListHash<List<string>>();
        for (int idx = 0; idx < aValues.Length(); idx++)
        {
          JSONObject o = JsonUtils.getChild(aValues, idx);
          string szValueID = JsonUtils.getString(o, "id");
          string szValue = JsonUtils.getString(o, "value");
          List<string> aPair = new List<string>();
          aPair.Add(szValueID);
          aPair.Add(szValue);
          ghValues.put(szValueID, aPair);
        }
        return ghValues;
      }
      catch (Exception e)
      {
        App.e("ProjectReader.toColumnPickListDD", e);
      }
      return null;
    }

    // convert the default value to its display format
    protected string toDefaultValueDD(int nType, string szDefaultValue)
    {
      try
      {
        // Empty or null defaults are returned unchanged, as are types other than time, date and
        // timestamp.
        if (szDefaultValue != null && szDefaultValue.Length > 0)
        {
          // AWS default value for a time is "09:00" in military time
          if (nType == SearchReportColumnBase.TYPE_TIME)
          {
            // Only hours and minutes are read, so "13:30:00" is treated as "13:30". Non-numeric
            // parts throw, and the catch then returns the raw value.
            string[] szaTime = szDefaultValue.Split(':');
            int nHours = int.Parse(szaTime[0]);
            int nMinutes = int.Parse(szaTime[1]);
            string szHours = "";
            // Hour 0 shows as 12 and hours above 12 drop by 12. For example, "00:05" gives "12:05
            // AM", "12:00" gives "12:00 PM" and "13:30" gives "1:30 PM".
            if (nHours == 0)
              szHours = "12";
            else if (nHours <= 12)
              szHours = nHours.ToString();
            else
              szHours = (nHours - 12).ToString();
            // Minutes are zero-padded to two digits, e.g. 9 becomes ":09".
            string szMinutes = nMinutes < 10 ? ":0" + nMinutes.ToString() : ":" + nMinutes.ToString();
            string szAmPm = nHours >= 12 ? " PM" : " AM";
            return szHours + szMinutes + szAmPm;
          }
          // AWS default value for a date is "2017-06-06" in year month day
          else if (nType == SearchReportColumnBase.TYPE_DATE)
          {
            string[] szaDate = szDefaultValue.Split('-');
            // Year-month-day is reordered to month/day/year, so "yyyy-mm-dd" becomes "mm/dd/yyyy".
            // Fewer than three parts fall through and return the raw value.
            if (szaDate.Length > 2)
            {
              string szMonth = szaDate[1];
              string szDay = szaDate[2];
              string szYear = szaDate[0];
              return szMonth + "/" + szDay + "/" + szYear;
            }
          }
          // AWS default value for a timestamp is a date and a time separated by 'T'
          else if (nType == SearchReportColumnBase.TYPE_TIMESTAMP)
          {
            // Each half is converted by the date and time branches and joined with a space. A
            // value without 'T' throws on the second index and returns the raw value.
            string[] szaTimestamp = szDefaultValue.Split('T');
            return toDefaultValueDD(SearchReportColumnBase.TYPE_DATE, szaTimestamp[0]) +
              " " + toDefaultValueDD(SearchReportColumnBase.TYPE_TIME, szaTimestamp[1]);
          }
        }
      }
      catch (Exception tTest)
      {
        App.e("ProjectReader.toDefaultValueDD", tTest);
      }
      return szDefaultValue;
    }

    public static string ToMapName(string szMapID)
    {
      return szMapID.Replace('_', ' ');
    }

    /// <summary>
    /// Both underscores and hyphens become spaces, e.g. "road_center-line" becomes "road center
    /// line".
    /// </summary>
    public static string ToSourceName(string szSourceID)
    {
      return szSourceID.Replace('_', ' ').Replace('-', ' ');
    }

    /// <summary>
    /// Rebuilds oData.m_oGeoSources from the map's layers. Vector layers become table sources and
    /// imagery layers become tile sources. On success the form-data and help sources are also
    /// attached. Returns false when the map or its layers are missing, when oTask is cancelled, or
    /// on an exception; in each case the list built so far stays on oData.
    /// </summary>
    public bool getProjectSources(ProjectData oData, AsyncTask oTask)
    {
      try
      {
        if (oData == null)
          return false;

        AppData moAppData = AppData.get();
        int nWorkspaceType = GeoSource.SERVICE_QUATATO_API;
        string szWorkspaceID = oData.m_szWorkspaceID;
        string szProjectID = oData.m_szID;
        JSONObject oMap = moAppData.GetMap(szProjectID);
        if (oMap == null)
          return false;

        JSONArray oLayers = JsonUtils.getArray(oMap, "layers");
        if (oLayers == null)
          return false;

        // A new list replaces any earlier one, so sources added before this call, such as by
        // getOpenStreetMapsSource, are lost.
        oData.m_oGeoSources = new List<GeoSource>();
        for (int idx = 0; idx < oLayers.Length(); ++idx)
        {
          // Cancellation is checked per layer, per datasource and per schema property, so a
          // cancelled task returns promptly with false.
          if (oTask != null && oTask.IsCancelled)
            return false;

          JSONObject o = JsonUtils.getChild(oLayers, idx);
          if (o == null)
            continue;

          string szID = JsonUtils.getString(o, "id");
          if (szID.Length == 0)
            continue;

          string szUUID = JsonUtils.getString(o, "uuid");

          // The layer entry from the map is replaced by the full layer record, fetched by project,
          // id and UUID.
          o = moAppData.GetLayer(szProjectID, szID, szUUID);
          if (o == null)
            continue;

          int nLayerType = 0;
          string szDSType = JsonUtils.getString(o, "datasourceType");
          // Only "vector" and "imagery" datasource types produce sources; any other type skips the
          // layer.
          if (szDSType.Equals("vector"))
          {
            nLayerType = GeoSource.TYPE_TABLE;
          }
          else if (szDSType.Equals("imagery"))
          {
            nLayerType = GeoSource.TYPE_IMAGERY;
          }
          else
            continue;

          // get the name of the layer
          string szName = JsonUtils.getString(o, "name");
          if (szName.Length == 0)
            continue;

          // get the datasources
          JSONArray oDataSources = JsonUtils.getArray(o, "datasources");
          if (oDataSources != null)
          {
            // Only index 0 is processed, because the loop breaks at the second datasource.
            for (int idxDS = 0; idxDS < oDataSources.Length(); ++idxDS)
            {
              // pick only the first datasource for now since they should all be the same
              if (idxDS > 0)
                break;

              if (oTask != null && oTask.IsCancelled)
                return false;

              GeoSource oSource = null;
              if (nLayerType == GeoSource.TYPE_TABLE)
              {
                JSONObject routeObject = JsonUtils.getChild(oDataSources, idxDS);
                if (routeObject == null)
                  continue;
                string szID2 = JsonUtils.getString(routeObject, "id");
                if (szID2.Length == 0)
                  continue;
                // The display name has underscores and hyphens turned into spaces before the
                // source is built.
                szName = ToSourceName(szName);
                oSource = new GeoSource(nWorkspaceType, nLayerType, szWorkspaceID, szProjectID, szID, szID2, szName, false);
                if (moAppData.isAWS())
                {
                  // isAWS table sources get a fixed world extent instead of the table's bbox, and
                  // their schema is not read here.
                  oSource.m_oBBox1 = new GeoPointEx(85, -180);
                  oSource.m_oBBox2 = new GeoPointEx(-85, 180);
                }
                else
                {
                  JSONObject oTable = moAppData.GetTable(oSource);
                  // The bbox array is paired as (3, 0) and (1, 2). For example, [-180, -85, 180,
                  // 85] gives (85, -180) and (-85, 180), the same world extent used elsewhere.
                  JSONArray oBBox = JsonUtils.getArray(oTable, "bbox");
                  double dLld0 = JsonUtils.getDouble(oBBox, 0);
                  double dLld1 = JsonUtils.getDouble(oBBox, 1);
                  double dLld2 = JsonUtils.getDouble(oBBox, 2);
                  double dLld3 = JsonUtils.getDouble(oBBox, 3);
                  oSource.m_oBBox1 = new GeoPointEx(dLld3, dLld0);
                  oSource.m_oBBox2 = new GeoPointEx(dLld1, dLld2);
                  JSONArray oSchema = JsonUtils.getArray(oTable, "schema");
                  if (oSchema != null)
                  {
                    for (int idxS = 0; idxS < oSchema.Length(); ++idxS)
                    {
                      if (oTask != null && oTask.IsCancelled)
                        return false;

                      JSONObject oProp = JsonUtils.getChild(oSchema, idxS);
                      if (oProp == null)
                        continue;
                      string szProp = JsonUtils.getString(oProp, "name");
                      if (szProp.Length == 0)
                        continue;
                      string szAlias = szProp.Replace('_', ' ');
                      string szType = JsonUtils.getString(oProp, "type");
                      // Properties with an empty type or type "uuid" are left out of the schema.
                      if ((szType.Length == 0) || ("uuid".Equals(szType)))
                        continue;
                      oSource.m_oSchema.put(szProp, szAlias);
                      oSource.m_oSchemaType.put(szProp, szType);
                    }
                  }
                }
              }
              else if (nLayerType == GeoSource.TYPE_IMAGERY)
              {
                // The imagery source's layer id is the layer id with "-4" appended, and the tile
                // lookup uses that id.
                oSource = new GeoSource(nWorkspaceType, nLayerType, szWorkspaceID, szProjectID, szID, szID + "-4", szName, false);
                JSONObject oLayer = moAppData.GetLayerTiles(szProjectID, oSource.m_szLayerID);
                if (oLayer == null)
                  continue;
                // Without tile options the layer is skipped, even though a source object was
                // built.
                JSONObject oTileOptions = JsonUtils.getChild(oLayer, "tileOverlayOptions");
                if (oTileOptions == null)
                  continue;
                oSource.m_szTileAuthToken = JsonUtils.getString(oTileOptions, "authToken");
                JSONObject oBounds = JsonUtils.getChild(oTileOptions, "bounds");
                JSONObject oBoundsSW = JsonUtils.getChild(oBounds, "southWest");
                JSONObject oBoundsNE = JsonUtils.getChild(oBounds, "northEast");
                double dLat1 = JsonUtils.getDouble(oBoundsNE, "lat");
                double dLat2 = JsonUtils.getDouble(oBoundsSW, "lat");
                double dLon1 = JsonUtils.getDouble(oBoundsNE, "lng");
                double dLon2 = JsonUtils.getDouble(oBoundsSW, "lng");
                // The first corner pairs the northern latitude with the western longitude, and the
                // second the southern latitude with the eastern longitude.
                oSource.m_oBBox1 = new GeoPointEx(dLat1, dLon2);
                oSource.m_oBBox2 = new GeoPointEx(dLat2, dLon1);
              }
              if (nLayerType == GeoSource.TYPE_TABLE)
              {
                string szLayerID = oSource.m_szLayerID;
                szLayerID = szLayerID.ToLower();
                // The lowercased layer id decides storage, so "_P2" also matches. The checks run
                // in order, so an id containing both "_p1" and "_p3" is treated as points. These
                // sources are read-only.
                if (szLayerID.Contains("_p1"))
                {
                  oSource.m_nDataStorageType = GeoSource.DATA_STORE_TYPE_POINT;
                  oSource.m_bCanEdit = false;
                  oSource.m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
                }
                else if (szLayerID.Contains("_p2"))
                {
                  oSource.m_nDataStorageType = GeoSource.DATA_STORE_TYPE_LINE;
                  oSource.m_bCanEdit = false;
                  oSource.m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
                }
                else if (szLayerID.Contains("_p3"))
                {
                  oSource.m_nDataStorageType = GeoSource.DATA_STORE_TYPE_POLY;
                  oSource.m_bCanEdit = false;
                  oSource.m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
                }
                else
                {
                  // Table layers without a geometry suffix become pre-data and are always cached.
                  oSource.m_nType = GeoSource.TYPE_PRE_DATA;
                  oSource.m_nUseCache = AppDataRequest.USE_CACHE_ALWAYS;
                }
              }
              oData.m_oGeoSources.Add(oSource);

            }
          }
        }

        // Reached only when the loop completes; cancellation or an exception skips these two
        // sources.
        getFormDataSource(oData);
        getHelpDataSource(oData);

        return true;
      }
      catch (Exception tTest)
      {
        App.e("ProjectReader.getProjectSources", tTest);
      }
      return false;
    }

    /// <summary>
    /// Appends a tile source covering the whole world. The list must already exist, and because
    /// getProjectSources replaces that list, call this after it.
    /// </summary>
    public bool getOpenStreetMapsSource(ProjectData oData, AppSettings oAppSettings)
    {
      try
      {
        AppData moAppData = AppData.get();
        string szWorkspaceID = oData.m_szWorkspaceID;
        string szProjectID = oData.m_szID;
        GeoSource oSource =
          new GeoSource(2, 3, szWorkspaceID, szProjectID,
          "open-street-maps", "open-street-maps", "Open Street Map", true);

        double x1 = -180;
        double y1 = -85;
        double x2 = 180;
        double y2 = 85;
        oSource.m_oBBox1 = new GeoPointEx(y2, x1);
        oSource.m_oBBox2 = new GeoPointEx(y1, x2);
        oSource.m_nUseCache = AppDataRequest.USE_CACHE_ALWAYS;
        // Offline and online use separate visibility settings, chosen by the connection state at
        // the time of the call.
        if (moAppData.isOffline())
        {
          oSource.m_bDisplayLayer = oAppSettings.m_bOpenStreetMapLayerOffline;
        }
        else
        {
          oSource.m_bDisplayLayer = oAppSettings.m_bOpenStreetMapLayer;
        }
        oData.m_oGeoSources.Add(oSource);

        return true;
      }
      catch (Exception tTest)
      {
        App.e("ProjectReader.getOpenStreetMapsSource", tTest);
      }
      return false;
    }

    /// <summary>
    /// Sets a world-extent table source for the data forms on oData, with an open schema and
    /// session caching. It replaces any earlier one.
    /// </summary>
    public bool getFormDataSource(ProjectData oData)
    {
      try
      {
        string szWorkspaceID = oData.m_szWorkspaceID;
        string szProjectID = oData.m_szID;
        GeoSource oSource =
            new GeoSource(GeoSource.SERVICE_QUATATO_API, GeoSource.TYPE_TABLE, szWorkspaceID, szProjectID, 
                          "data-forms-pre-data", "data-forms-pre-data", "Data Forms Pre Data", true);

        double x1 = -180;
        double y1 = -85;
        double x2 = 180;
        double y2 = 85;
        oSource.m_oBBox1 = new GeoPointEx(y2, x1);
        oSource.m_oBBox2 = new GeoPointEx(y1, x2);
        oSource.m_bOpenSchema = true;
        oSource.m_nUseCache = AppDataRequest.USE_CACHE_SESSION;
        oData.m_oFormDataSource = oSource;

        return true;
      }
      catch (Exception tTest)
      {
        App.e("ProjectReader.getFormDataSource", tTest);
      }
      return false;
    }


    /// <summary>
    /// Same as getFormDataSource, but for help files and with always-on caching.
    /// </summary>
    public bool getHelpDataSource(ProjectData oData)
    {
      try
      {
        string szWorkspaceID = oData.m_szWorkspaceID;
        string szProjectID = oData.m_szID;
        GeoSource oSource =
            new GeoSource(GeoSource.SERVICE_QUATATO_API, GeoSource.TYPE_TABLE, szWorkspaceID, szProjectID,
                          "help", "help", "Help Files Data", true);

        double x1 = -180;
        double y1 = -85;
        double x2 = 180;
        double y2 = 85;
        oSource.m_oBBox1 = new GeoPointEx(y2, x1);
        oSource.m_oBBox2 = new GeoPointEx(y1, x2);
        oSource.m_bOpenSchema = true;
        oSource.m_nUseCache = AppDataRequest.USE_CACHE_ALWAYS;
        oData.m_oHelpDataSource = oSource;

        return true;
      }
      catch (Exception tTest)
      {
        App.e("ProjectReader.getHelpDataSource", tTest);
      }
      return false;
    }

    /// <summary>
    /// Resolves the saved "CurrentProject" ID against the local project list in local mode and
    /// against the remote list otherwise. Returns null when nothing is saved, no project matches or
    /// an error occurs.
    /// </summary>
    public ProjectData getCurrentProject()
    {
      ProjectData oProject = null;
      try
      {
        IsolatedStorageSettings oISS = IsolatedStorageSettings.ApplicationSettings;
        if (oISS == null)
          return null;
        string szCurrentProjectID = "";
        // The settings object is locked while reading, matching saveCurrentProject's write and
        // commit.
        lock (oISS)
        {
          szCurrentProjectID = oISS.GetString("CurrentProject", "");
          if (szCurrentProjectID.Length == 0)
            return null;
        }

        if (AppData.get().isLocalMode())
        {
          List<ProjectDataLocal> aProjects = getLocalProjectList();
          // Matching is by exact ID and stops at the first hit. With duplicate IDs the earlier
          // entry wins.
          for (int idx = 0; idx < aProjects.Count; ++idx)
          {
            if (szCurrentProjectID.Equals(aProjects[idx].m_szID))
            {
              oProject = aProjects[idx];
              break;
            }
          }
        }
        else
        {
          // Rebuilds the whole remote list from AppData just to find one entry.
          List<ProjectData> aProjects = getProjectList();
          for (int idx = 0; idx < aProjects.Count; ++idx)
          {
            if (szCurrentProjectID.Equals(aProjects[idx].m_szID))
            {
              oProject = aProjects[idx];
              break;
            }
          }
        }
      }
      catch (Exception tTest)
      {
        App.e("ProjectReader.getCurrentProject", tTest);
      }
      return oProject;
    }

    /// <summary>
    /// Stores and commits the ID inside one lock, so readers never see an uncommitted value.
    /// </summary>
    public void saveCurrentProject(string szID)
    {
      try
      {
        IsolatedStorageSettings oISS = IsolatedStorageSettings.ApplicationSettings;
        lock (oISS)
        {
          oISS.PutString("CurrentProject", szID);
          oISS.Commit();
        }
      }
      catch (Exception tTest)
      {
        App.e("ProjectReader.saveCurrentProject", tTest);
      }
    }

    /// <summary>
    /// Returns the saved ID without checking it against any project list, or "" when none is saved
    /// or on error.
    /// </summary>
    public string getCurrentProjectMapID()
    {
      try
      {
        IsolatedStorageSettings oISS = IsolatedStorageSettings.ApplicationSettings;
        if (oISS == null)
          return "";
        lock (oISS)
        {
          return oISS.GetString("CurrentProject", "");
        }
      }
      catch (Exception tTest)
      {
        App.e("ProjectReader.getCurrentProjectMapID", tTest);
      }
      return "";
    }

  }
}
