/*
 * Turns JSON replies from AppData into model objects for a GeoSource: map features, master forms,
 * help files, search reports and notifications. Parse picks a page size and start, fetches GeoJSON
 * and passes each feature through ParsePlacemarks to ParsePlacemark. ParsePlacemark fills
 * properties through ParseProperties and ParseMeta before it reads geometry through
 * ParseCoordinates, because ParseMeta fills the shared pedigree dictionary and can mark a
 * placemark as a circle, and both are read while coordinates are built. GetSearchReport assembles
 * reports from column, update-column, rule and search-term parsers that recurse into nested JSON.
 * The FilterNodes and FilterNode methods walk the same GeoJSON shapes to collect property values
 * or bounding boxes without building placemarks. Most methods catch their own exceptions, log them
 * through App.e, and return false, null or a partly filled object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.db
{
    /// <summary>
    /// Overrides AppDataReader's parsing hooks for table-backed sources; every call fetches through
    /// the AppData singleton, so the empty constructor needs no setup.
    /// </summary>
    public class GeoReader : AppDataReader
    {
        // ----------------------------------------------------------------------
        // Constants
        // ----------------------------------------------------------------------

        public const String KML_NAME = "kml_name";
        public const String KML_DESC = "kml_description";

        // ----------------------------------------------------------------------
        // GeoReader
        // ----------------------------------------------------------------------

        public GeoReader()
        {
        }

        // ----------------------------------------------------------------------
        // Parse
        // ----------------------------------------------------------------------

        public override Boolean Parse(GeoSource oSource, ProjectData oProject, LayerMapTile oTile, List<PlaceMarkData> oOverlays, int?nPageIndex, TapHit oHit,
                                                 string szPlaceMarkID, Boolean bNoHitLimit, long nAge)
        {
            // Returns true only when features were fetched and ParsePlacemarks ran without
            // throwing. Results are appended to oOverlays and the list is never cleared here, so a
            // caller can gather several pages into one list. Both locals are declared outside the
            // first try so the second block can read the parsed features.
            JSONObject oGeoJSON = null;
            JSONArray aFeatures = null;
            try
            {
                // A null source or output list fails at once; oTile, oProject and oHit are passed
                // on without checks.
                if (oSource == null || oOverlays == null)
                    return false;
                // Only GME and table sources are read here; any other source type returns false
                // before AppData is touched.
                if (oSource.m_nType != GeoSource.TYPE_GME && oSource.m_nType != GeoSource.TYPE_TABLE)
                    return false;

                AppData oAppData = AppData.get();

                // Read
                int? nPageSize = null;
                // Both values stay null unless a hit or a page index asks for paging, and null
                // size and start are passed to GetTableFeatures as they are.
                int? nPageStart = null;
                if (oHit != null)
                {
                    // With a tap hit, bNoHitLimit selects full 50-feature pages at the given page
                    // index; otherwise only the first five features are requested. Because
                    // nPageIndex is nullable, 50 * nPageIndex yields null when no index is given,
                    // so an unlimited hit with no page index sends a null start. Example: page
                    // index 3 gives start 150.
                    if (bNoHitLimit)
                    {
                        nPageSize  = 50;
                        nPageStart = 50 * nPageIndex;
                    }
                    else
                    {
                        nPageSize  = 5;
                        nPageStart = 0;
                    }
                }
                else if (nPageIndex != null)
                {
                    // Without a hit, a page index alone turns on 50-feature paging: index 0 starts
                    // at 0 and index 1 starts at 50.
                    nPageSize  = 50;
                    nPageStart = 50 * nPageIndex;
                }

                // A placemark id asks for that single feature, and the paging values computed
                // above are then not used. Otherwise the tile, page and hit drive a table query.
                // nAge is passed through unchanged to either call.
                if (szPlaceMarkID != null)
                    oGeoJSON = oAppData.GetTableFeature(oProject, oSource, szPlaceMarkID, nAge);
                else
                    oGeoJSON = oAppData.GetTableFeatures(oProject, oSource, oTile, nPageSize, nPageStart, oHit, nAge);
                if (oGeoJSON == null)
                    return false;

                // Single-feature and paged replies are both read from a features array, and a
                // reply without one fails the whole parse.
                aFeatures = JsonUtils.getArray(oGeoJSON, "features");
                if (aFeatures == null)
                    return false;

                // Check styles
                if (!oSource.hasStyles())
                    oSource.setStyles(oProject.getGeoStyleHash());
            }
            catch (Exception ex)
            {
                // Failures while fetching or reading the reply are logged under their own tag,
                // apart from parse failures below. They report false with oOverlays untouched.
                App.e("GmeReader.Parse.read", ex);
                return false;
            }

            // Parse Placemarks

            try
            {
                // oSource.m_oStyles is read here after the style check above, so a source that had
                // no styles now carries the project's style hash when its placemarks are parsed.
                ParsePlacemarks(oSource, oProject, aFeatures, oOverlays, oSource.m_oStyles);
            }
            catch (Exception ex)
            {
                // A throw from ParsePlacemarks itself returns false, but placemarks already
                // appended to oOverlays stay there. Per-feature errors are caught inside
                // ParsePlacemarks and do not reach this handler.
                App.e("GmeReader.Parse", ex);
                return false;
            }

            return true;
        }

        // ----------------------------------------------------------------------
        // ParseForms
        // ----------------------------------------------------------------------

        public override Boolean ParseForms(GeoSource oSource, ProjectData oProject, List<MasterForm> oForms, GeoPointEx oLocation)
        {
            // Builds the master form list first. Then, when a location is given, it pages through
            // table features around that location and attaches each feature whose polygon contains
            // the location to its master form. The time taken by each phase is logged under the
            // debug tag. Returns false on a null argument, a missing reply or any exception; forms
            // already added to oForms remain.
            try
            {
                if (oSource == null || oForms == null)
                    return false;

                long nTime = 0;
                // Ticks are 100-nanosecond units and only feed the debug timing logs. The
                // millisecond start time is also passed to GetTableFeatures as its age argument
                // below.
                long nStartTime = DateTime.Now.Ticks;
                long nStartTimeMs = StrUtils.getTimeMillis();

                App.e("debug", "start");
                // Read

                AppData oAppData = AppData.get();
                // Indexes master forms by id so that feature rows can find their form through the
                // MasterFormID property in the location pass.
                ListHash<MasterForm> oFormHash = new ListHash<MasterForm>();

                JSONObject oGeoJSON = oAppData.GetForms(oSource.m_szMapID, null);
                if (oGeoJSON == null)
                    return false;

                // Check styles
                if (!oSource.hasStyles())
                    oSource.setStyles(oProject.getGeoStyleHash());

                nTime = DateTime.Now.Ticks - nStartTime;
                App.e("debug", "GetForms: " + nTime);
                nStartTime = DateTime.Now.Ticks;

                // Master forms come from the forms array; a reply without that array fails the
                // whole call.
                JSONArray aFeatures = JsonUtils.getArray(oGeoJSON, "forms");
                if (aFeatures == null)
                    return false;

                for (int i = 0; i < aFeatures.Length(); i++)
                {
                    JSONObject oNode = JsonUtils.getChild(aFeatures, i);
                    if (oNode == null)
                        continue;

                    MasterForm oForm = new MasterForm();

                    // An entry needs a non-empty id, name and fileId. If any one is missing, that
                    // entry is skipped silently and later entries still load.
                    oForm.m_szMasterFormID = JsonUtils.getString(oNode, "id");
                    if (oForm.m_szMasterFormID.Length == 0)
                        continue;

                    oForm.m_szName = JsonUtils.getString(oNode, "name");
                    if (oForm.m_szName.Length == 0)
                        continue;

                    oForm.m_szFileID = JsonUtils.getString(oNode, "fileId");
                    if (oForm.m_szFileID.Length == 0)
                        continue;

                    JSONObject oPreData = JsonUtils.getChild(oNode, "predata");
                    if (oPreData != null)
                    {
                        // Predata keys are field names converted through PlaceMarkData.ToPropName,
                        // so they match the property keys placemarks use. Values are still read by
                        // the raw field name.
                        JSONArray aPreNames = oPreData.Names();
                        if (aPreNames != null)
                        {
                            for (int j = 0; j < aPreNames.Length(); j++)
                            {
                                String _szPropName = aPreNames.OptString(j);
                                String _szKey = PlaceMarkData.ToPropName(_szPropName);
                                String _szValue = JsonUtils.getString(oPreData, _szPropName);
                                oForm.m_oLocalPreData.put(_szKey, _szValue);
                            }
                        }
                    }

                    JSONObject oMeta = JsonUtils.getChild(oNode, "meta");
                    if (oMeta != null)
                    {
                        // Meta keys are stored as received; unlike predata, they get no ToPropName
                        // conversion.
                        JSONArray aNames = oMeta.Names();
                        if (aNames != null)
                        {
                            for (int j = 0; j < aNames.Length(); j++)
                            {
                                String _szKey = aNames.OptString(j);
                                String _szValue = JsonUtils.getString(oMeta, _szKey);
                                oForm.m_oFormMeta.put(_szKey, _szValue);
                            }
                        }
                    }
                    // The download url is derived from the file id and the source's map id. The
                    // form is then added to the caller's list and also indexed for the location
                    // pass.
                    oForm.m_szFileUrl = AppDataLogin.GetMapFileUrlFromID(oForm.m_szFileID, oSource.m_szMapID);
                    oForms.Add(oForm);
                    oFormHash.put(oForm.m_szMasterFormID, oForm);


                }

                nTime = DateTime.Now.Ticks - nStartTime;
                App.e("debug", "Parse Master Forms: " + nTime);
                nStartTime = DateTime.Now.Ticks;

                // Do GME forms

                if (oLocation != null)
                {
                    // The feature query is limited to the tile that getTile builds from the
                    // location with 15 as its second argument.
                    LayerMapTile oTile = LayerMapTile.getTile(oLocation, 15);

                    int nPage = 0;
                    bool bCont = true;
                    // Pages of 50 continue while each page comes back full. A page of 50 features
                    // asks for the next page at 50 times the page count (50, then 100), while a
                    // page of 37 ends the loop. A missing reply or a missing features array ends
                    // it at once.
                    while (bCont)
                    {
                        bCont = false;
                        int nPageSize  = 50;
                        int nPageStart = 50 * nPage;
                        nPage++;

                        // A null hit is passed, and the millisecond start time goes in as the age
                        // argument.
                        oGeoJSON = oAppData.GetTableFeatures(oProject, oSource, oTile, nPageSize, nPageStart, null, nStartTimeMs);
                        if (oGeoJSON == null)
                            break;

                        aFeatures = JsonUtils.getArray(oGeoJSON, "features");
                        if (aFeatures == null)
                            break;
                        if (aFeatures.Length() >= 50)
                            bCont = true;

                        // Both collections are rebuilt for each page, so a child is only matched
                        // to a parent parsed on the same page.
                        List<PlaceMarkData> oOverlays = new List<PlaceMarkData>();
                        ListHash<MasterFormData> oDataHash = new ListHash<MasterFormData>();

                        ParsePlacemarks(oSource, oProject, aFeatures, oOverlays, oSource.m_oStyles);

                        App.e("ParseForms", "size: " + oOverlays.Count);
                        nTime = DateTime.Now.Ticks - nStartTime;
                        App.e("debug", "Parse Data Forms: " + nTime);
                        nStartTime = DateTime.Now.Ticks;

                        // Only placemarks whose geometry contains the location become form data.
                        // Their MasterFormID property must name a form loaded above, or they are
                        // skipped.
                        for (int i = 0; i < oOverlays.Count; i++)
                        {
                            PlaceMarkData oData = oOverlays[i];
                            if (!oData.IsPointInPoly(oLocation))
                                continue;

                            String _szFormID = oData.getProperty("MasterFormID");
                            App.e("GmeReader.ParseForms", oData.ToString());
                            MasterForm oForm = oFormHash.get(_szFormID);
                            if (oForm == null)
                                continue;

                            // The placemark is wrapped and added to its master form. A non-empty
                            // ChildID also registers it in oDataHash as the parent for that
                            // ChildID value, which the matching pass below reads.
                            MasterFormData oFormData = new MasterFormData(oData);
                            App.e("debug", "oParent:" + oFormData.m_oData.m_szPlaceMarkID);
                            App.e("debug", "oParent:" + oFormData.m_szTitle);
                            oForm.m_aFormData.Add(oFormData);

                            String _szChildID = oData.getProperty("ChildID");
                            if (_szChildID.Length > 0)
                                oDataHash.put(_szChildID, oFormData);
                        }

                        nTime = DateTime.Now.Ticks - nStartTime;
                        App.e("debug", "Test Poly: " + nTime);
                        nStartTime = DateTime.Now.Ticks;

                        // Match children with parents

                        for (int i = 0; i < oOverlays.Count; i++)
                        {
                            // Every placemark on the page is checked, whether or not it contains
                            // the location. A placemark whose ChildID equals a registered parent's
                            // ChildID is added as that parent's child, unless it is the parent
                            // itself, recognised by an equal placemark id. Example: parent P and
                            // rows A and B all carry ChildID X, so A and B become children of P.
                            PlaceMarkData oData = oOverlays[i];

                            String _szChildID = oData.getProperty("ChildID");
                            MasterFormData oParentData = oDataHash.get(_szChildID);
                            if (oParentData == null)
                                continue;
                            if (oParentData.m_oData.m_szPlaceMarkID.Equals(oData.m_szPlaceMarkID))
                                continue;
                            oParentData.m_aChildData.Add(oData);
                        }

                        nTime = DateTime.Now.Ticks - nStartTime;
                        App.e("debug", "Children: " + nTime);
                        nStartTime = DateTime.Now.Ticks;

                        // Every form is re-sorted through sortFormData after each page, so later
                        // pages are merged into already sorted data.
                        for (int i = 0; i < oForms.Count; i++)
                            oForms[i].sortFormData();

                        nTime = DateTime.Now.Ticks - nStartTime;
                        App.e("debug", "Sort: " + nTime);
                        nStartTime = DateTime.Now.Ticks;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one on a later page, returns false; forms and form data
                // added before it stay in oForms.
                App.e("GmeReader.ParseForms", ex);
                return false;
            }

            return true;
        }

        // ----------------------------------------------------------------------
        // MasterForm In Use
        // ----------------------------------------------------------------------

        public MasterForm ParseForm(GeoSource oSource, string szMasterFormID)
        {
            // Fetches one master form by id and returns the first forms entry that has an id, name
            // and fileId, built the same way as in ParseForms. Returns null for a null source, a
            // missing reply or array, no valid entry, or any exception.
            try
            {
                if (oSource == null)
                    return null;

                // The requested id is passed to GetForm; the returned entry's id is not compared
                // with szMasterFormID.
                JSONObject oGeoJSON = AppData.get().GetForm(szMasterFormID, oSource.m_szMapID, null);
                if (oGeoJSON == null)
                    return null;

                JSONArray aFeatures = JsonUtils.getArray(oGeoJSON, "forms");
                if (aFeatures == null)
                    return null;

                for (int i = 0; i < aFeatures.Length(); i++)
                {
                    JSONObject oNode = JsonUtils.getChild(aFeatures, i);
                    if (oNode == null)
                        continue;

                    MasterForm oForm = new MasterForm();

                    oForm.m_szMasterFormID = JsonUtils.getString(oNode, "id");
                    if (oForm.m_szMasterFormID.Length == 0)
                        continue;

                    oForm.m_szName = JsonUtils.getString(oNode, "name");
                    if (oForm.m_szName.Length == 0)
                        continue;

                    oForm.m_szFileID = JsonUtils.getString(oNode, "fileId");
                    if (oForm.m_szFileID.Length == 0)
                        continue;

                    JSONObject oPreData = JsonUtils.getChild(oNode, "predata");
                    if (oPreData != null)
                    {
                        JSONArray aPreNames = oPreData.Names();
                        if (aPreNames != null)
                        {
                            for (int j = 0; j < aPreNames.Length(); j++)
                            {
                                String _szPropName = aPreNames.OptString(j);
                                String _szKey = PlaceMarkData.ToPropName(_szPropName);
                                String _szValue = JsonUtils.getString(oPreData, _szPropName);
                                oForm.m_oLocalPreData.put(_szKey, _szValue);
                            }
                        }
                    }

                    JSONObject oMeta = JsonUtils.getChild(oNode, "meta");
                    if (oMeta != null)
                    {
                        JSONArray aNames = oMeta.Names();
                        if (aNames != null)
                        {
                            for (int j = 0; j < aNames.Length(); j++)
                            {
                                String _szKey = aNames.OptString(j);
                                String _szValue = JsonUtils.getString(oMeta, _szKey);
                                oForm.m_oFormMeta.put(_szKey, _szValue);
                            }
                        }
                    }
                    oForm.m_szFileUrl = AppDataLogin.GetMapFileUrlFromID(oForm.m_szFileID, oSource.m_szMapID);
                    return oForm;
                }

            }
            catch(OutOfMemoryException ex)
            {
                // Out-of-memory and other exceptions are both logged and fall through to the null
                // return.
                App.e("GmeReader.ParseForms", ex);
            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParseForms", ex);
            }

            return null;
        }

        // ----------------------------------------------------------------------
        // ParseHelpFiles
        // ----------------------------------------------------------------------

        public override bool ParseHelpFiles(string szMapID, List<HelpFile> oFiles)
        {
            // Appends one HelpFile to oFiles for each valid files entry and returns true even when
            // none qualify. An entry without an id, name or fileId is skipped.
            try
            {
                if (szMapID == null || oFiles == null)
                    return false;

                JSONObject oGeoJSON = AppData.get().GetHelpFiles(szMapID, null);
                if (oGeoJSON == null)
                    return false;
                // The whole reply is logged as text under the debug tag before parsing.
                App.e("debug", oGeoJSON.ToString());

                JSONArray aFeatures = JsonUtils.getArray(oGeoJSON, "files");
                if (aFeatures == null)
                    return false;

                for (int i = 0; i < aFeatures.Length(); i++)
                {
                    JSONObject oNode = JsonUtils.getChild(aFeatures, i);
                    if (oNode == null)
                        continue;

                    HelpFile oFile = new HelpFile();

                    oFile.m_szHelpFileID = JsonUtils.getString(oNode, "id");
                    if (oFile.m_szHelpFileID.Length == 0)
                        continue;

                    oFile.m_szName = JsonUtils.getString(oNode, "name");
                    if (oFile.m_szName.Length == 0)
                        continue;

                    oFile.m_szFileID = JsonUtils.getString(oNode, "fileId");
                    if (oFile.m_szFileID.Length == 0)
                        continue;

                    // The type defaults to HTML and changes to zipped HTML only when contentType
                    // exactly equals the zip content type string; any other value, or none, keeps
                    // HTML.
                    oFile.m_nFileType = HelpFile.TYPE_HTML;
                    if (JsonUtils.getString(oNode, "contentType").CompareTo("application/x-zip-compressed") == 0)
                        oFile.m_nFileType = HelpFile.TYPE_HTMLZIP;

                    // Urls are built from the map id argument, as this method has no source
                    // object.
                    oFile.m_szFileUrl = AppDataLogin.GetMapFileUrlFromID(oFile.m_szFileID, szMapID);
                    oFiles.Add(oFile);
                }
            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParseHelpFiles", ex);
                return false;
            }

            return true;
        }

        // ----------------------------------------------------------------------
        // ParseSearchReports
        // ----------------------------------------------------------------------

        public override Boolean ParseSearchReports(GeoSource oSource, List<SearchReport> oReports)
        {
            // Loads only the header fields of each report, because GetSearchReport is called with
            // bBaseData true; columns and config are left to ParseSearchReport. Entries that fail
            // to parse are dropped and the rest are kept.
            try
            {
                if (oSource == null || oReports == null)
                    return false;

                JSONObject oGeoJSON = AppData.get().GetSearchReports(oSource.m_szMapID, null);
                if (oGeoJSON == null)
                    return false;

                JSONArray aFeatures = JsonUtils.getArray(oGeoJSON, "reports");
                if (aFeatures == null)
                    return false;

                for (int i = 0; i < aFeatures.Length(); i++)
                {
                    JSONObject oNode = JsonUtils.getChild(aFeatures, i);
                    if (oNode == null)
                        continue;

                    SearchReport oReport = GetSearchReport(oNode, true);
                    if (oReport != null)
                        oReports.Add(oReport);
                }
            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParseSearchReports", ex);
                return false;
            }

            return true;
        }

        public override SearchReport ParseSearchReport(GeoSource oSource, string szReportID)
        {
            // Forwards false as bLocalModeServerRequest.
            return ParseSearchReport(oSource, szReportID, false);
        }

        public  SearchReport ParseSearchReport(GeoSource oSource, string szReportID, Boolean bLocalModeServerRequest)
        {
            // Fetches one report and returns the first entry that GetSearchReport builds in full,
            // with config and columns. Returns null for null arguments, no reply, no reports
            // array, no complete entry or an exception. bLocalModeServerRequest is only forwarded
            // to AppData.GetSearchReport.
            try
            {
                if (oSource == null || szReportID == null)
                    return null;

                JSONObject oGeoJSON = AppData.get().GetSearchReport(szReportID, oSource.m_szMapID, bLocalModeServerRequest, null);
                if (oGeoJSON == null)
                    return null;

                JSONArray aFeatures = JsonUtils.getArray(oGeoJSON, "reports");
                if (aFeatures == null)
                    return null;

                for (int i = 0; i < aFeatures.Length(); i++)
                {
                    JSONObject oNode = JsonUtils.getChild(aFeatures, i);
                    if (oNode == null)
                        continue;

                    SearchReport oReport = GetSearchReport(oNode, false);
                    if (oReport != null)
                        return oReport;
                }
            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParseSearchReports", ex);
            }

            return null;
        }

        public SearchReport GetSearchReport(JSONObject oNode, Boolean bBaseData)
        {
            // Builds a SearchReport in stages: header fields first, then, unless bBaseData is set,
            // config, search view, required columns and the optional insert, update, delete and
            // other column sets. A null result means the id or name was empty, the columns array
            // was missing, a columns entry was not an object, or something threw.
            try
            {
                if (oNode == null)
                    return null;

                SearchReport oReport = new SearchReport();

                // Id and name are required. Group, layer, sort and search strings are copied as
                // read.
                oReport.m_szSearchReportID = JsonUtils.getString(oNode, "id");
                if (oReport.m_szSearchReportID.Length == 0)
                    return null;

                oReport.m_szName = JsonUtils.getString(oNode, "name");
                if (oReport.m_szName.Length == 0)
                    return null;

                oReport.m_szGroup = JsonUtils.getString(oNode, "group");
                oReport.m_szMapItLayer = JsonUtils.getString(oNode, "mapit_layer");
                oReport.m_szDefaultSort = JsonUtils.getString(oNode, "default_sort");
                oReport.m_szDefaultSearch = JsonUtils.getString(oNode, "default_search");
                // These flags are true only for the exact lowercase string "true"; "True", "1" or
                // a missing key give false.
                oReport.m_bIsCustom = JsonUtils.getString(oNode, "is_custom").CompareTo("true") == 0;
                oReport.m_bTakeOffline = JsonUtils.getString(oNode, "take_offline").CompareTo("true") == 0;
                // With bBaseData the report is returned now, with no config, columns or column
                // sets.
                if (bBaseData)
                    return oReport;

                // Config

                JSONObject oConfig = JsonUtils.getChild(oNode, "config");
                if (oConfig != null)
                {
                    String _szRunMode = JsonUtils.getString(oConfig, "run");
                    // Run on open and geo reference are only ever set to true here; other values
                    // leave the SearchReport defaults.
                    if ("open".CompareTo(_szRunMode) == 0)
                        oReport.m_bRunOnOpen = true;

                    String _szGeoRef = JsonUtils.getString(oConfig, "geo_ref");
                    if ("true".CompareTo(_szGeoRef) == 0)
                        oReport.m_bGeoReferenced = true;

                    oReport.m_szSystem = JsonUtils.getString(oConfig, "system");
                    oReport.m_szComponent = JsonUtils.getString(oConfig, "component");
                    // -1 is passed as the default for page_size.
                    oReport.m_nDefaultPageSize = JsonUtils.getInt(oConfig, "page_size", -1);
                    oReport.m_szSubmitColumn = JsonUtils.getString(oConfig, "submit_col");

                    JSONObject oSearchView = JsonUtils.getChild(oConfig, "search_view");
                    if (oSearchView != null)
                    {
                        oReport.m_oSearchView = new SearchReportSearch();
                        oReport.m_oSearchView.m_szSort = JsonUtils.getString(oSearchView, "sort");
                        oReport.m_oSearchView.m_szSortDir = JsonUtils.getString(oSearchView, "sort_dir");
                        oReport.m_oSearchView.m_szGroupBy = JsonUtils.getString(oSearchView, "group_by");

                        // Each term is parsed recursively, so left and right subterms form a tree
                        // under the top-level term. Terms are added even when parsing hit an
                        // error, because ParseSearchReportSearchTerm returns the partly filled
                        // object.
                        JSONArray aTerms = JsonUtils.getArray(oSearchView, "terms");
                        if (aTerms != null)
                        {
                            for (int i = 0; i < aTerms.Length(); i++)
                            {
                                JSONObject oTerm = JsonUtils.getChild(aTerms, i);
                                SearchReportSearchTerm oTS = ParseSearchReportSearchTerm(oTerm);
                                oReport.m_oSearchView.m_aTerms.Add(oTS);
                            }
                        }
                    }
                }

                // Columns

                JSONArray aColumns = JsonUtils.getArray(oNode, "columns");
                // Unlike the other column sets, columns are required: a missing array, or any
                // entry that is not an object, discards the whole report. Entries that
                // ParseSearchReportColumn rejects are only skipped.
                if (aColumns == null)
                    return null;

                for (int i = 0; i < aColumns.Length(); i++)
                {
                    JSONObject oColumnNode = JsonUtils.getChild(aColumns, i);
                    if (oColumnNode == null)
                        return null;

                    SearchReportColumn oColumn = ParseSearchReportColumn(oColumnNode);
                    // Columns are stored under their column id, which GetSearchReportResultDD
                    // later uses to match attribute ids.
                    if (oColumn != null)
                        oReport.m_aColumns.put(oColumn.m_szColumnID, oColumn);
                }

                // The insert, update, delete and other sets share one parser and are optional.
                // Non-object entries and rejected columns are skipped rather than failing the
                // report.
                aColumns = JsonUtils.getArray(oNode, "insert");
                if (aColumns != null)
                {
                    for (int i = 0; i < aColumns.Length(); i++)
                    {
                        JSONObject oColumnNode = JsonUtils.getChild(aColumns, i);
                        if (oColumnNode == null)
                            continue;

                        SearchReportUpdateColumn oColumn = ParseSearchReportUpdate(oColumnNode);
                        if (oColumn != null)
                            oReport.m_aInsert.put(oColumn.m_szColumnID, oColumn);
                    }
                }

                aColumns = JsonUtils.getArray(oNode, "update");
                if (aColumns != null)
                {
                    for (int i = 0; i < aColumns.Length(); i++)
                    {
                        JSONObject oColumnNode = JsonUtils.getChild(aColumns, i);
                        if (oColumnNode == null)
                            continue;

                        SearchReportUpdateColumn oColumn = ParseSearchReportUpdate(oColumnNode);
                        if (oColumn != null)
                            oReport.m_aUpdate.put(oColumn.m_szColumnID, oColumn);
                    }
                }

                aColumns = JsonUtils.getArray(oNode, "delete");
                if (aColumns != null)
                {
                    for (int i = 0; i < aColumns.Length(); i++)
                    {
                        JSONObject oColumnNode = JsonUtils.getChild(aColumns, i);
                        if (oColumnNode == null)
                            continue;

                        SearchReportUpdateColumn oColumn = ParseSearchReportUpdate(oColumnNode);
                        if (oColumn != null)
                            oReport.m_aDelete.put(oColumn.m_szColumnID, oColumn);
                    }
                }

                aColumns = JsonUtils.getArray(oNode, "other");
                if (aColumns != null)
                {
                    for (int i = 0; i < aColumns.Length(); i++)
                    {
                        JSONObject oColumnNode = JsonUtils.getChild(aColumns, i);
                        if (oColumnNode == null)
                            continue;

                        SearchReportUpdateColumn oColumn = ParseSearchReportUpdate(oColumnNode);
                        if (oColumn != null)
                            oReport.m_aOther.put(oColumn.m_szColumnID, oColumn);
                    }
                }

                return oReport;
            }
            catch (Exception ex)
            {
                App.e("GmeReader.GetSearchReport", ex);
            }

            return null;
        }

        public override JSONArray GetSearchReportResultDD(ProjectData oProject, PlaceMarkData oData)
        {
            // Builds one display row for a placemark: one string per report column, in column
            // order, using the report registered for the placemark's component id. Returns null if
            // attributes are missing or empty, AWS properties or the project's report map are
            // missing, or no report matches.
            try
            {
                if (oData.m_oAwsAttr == null || oData.m_oAwsAttr.size() == 0 || oData.m_oAwsProp == null || oProject.m_oAwsReportDD == null)
                    return null;

                String _szComponentID = oData.m_oAwsProp.get("component id");
                SearchReport oReport = oProject.m_oAwsReportDD.get(_szComponentID);
                if (oReport == null)
                    return null;

                JSONArray aTitle = new JSONArray();

                for (int i = 0; i < oReport.m_aColumns.size(); i++)
                {
                    SearchReportColumn oColumn = oReport.m_aColumns.get(i);
                    // Attribute values are looked up by column id. A missing attribute still adds
                    // an empty string, so positions stay aligned with the columns.
                    PlaceMarkDataAttr oAttrData = oData.m_oAwsAttr.get(oColumn.m_szColumnID);

                    if (oAttrData == null)
                    {
                        aTitle.Add("");
                        continue;
                    }

                    // A value found in the column's picklist is replaced by its display text. Each
                    // picklist entry holds at least one display value, because the parser keeps
                    // only entries of two or more items. With two or more values, the first two
                    // are joined by a caret. Example: entry ["A","Active","Green"] turns the value
                    // A into Active^Green.
                    if (oColumn.m_oPickListHash != null && oColumn.m_oPickListHash.get(oAttrData.m_szValue) != null)
                    {
                        List<String> aValues = oColumn.m_oPickListHash.get(oAttrData.m_szValue);

                        aTitle.Add(aValues.Count > 1 ? aValues[0] + "^" + aValues[1] : aValues[0]);
                        continue;
                    }


                    // Values with no picklist, or no match in it, are shown as stored.
                    aTitle.Add(oAttrData.m_szValue);
                }

                return aTitle;
            }
            catch (Exception ex)
            {
                App.e("GmeReader.GetSearchReportResultDD", ex);
            }

            return null;
        }

        // ----------------------------------------------------------------------
        //
        // ----------------------------------------------------------------------

        protected SearchReportSearchTerm ParseSearchReportSearchTerm(JSONObject oTerm)
        {
            // The term object is created before the try, so a parse error still returns it with
            // whatever fields were set; this method never returns null.
            SearchReportSearchTerm oTS = new SearchReportSearchTerm();

            try
            {

                oTS.m_szColumn = JsonUtils.getString(oTerm, "column");
                oTS.m_szTerm = JsonUtils.getString(oTerm, "term");
                oTS.m_szOp = JsonUtils.getString(oTerm, "op");

                // Right and left subterms recurse through this method, so the nesting depth
                // follows the JSON.
                JSONObject oRT = JsonUtils.getChild(oTerm, "right_term");
                if (oRT != null)
                    oTS.m_oRightTerm = ParseSearchReportSearchTerm(oRT);

                JSONObject oLT = JsonUtils.getChild(oTerm, "left_term");
                if (oLT != null)
                    oTS.m_oLeftTerm = ParseSearchReportSearchTerm(oLT);
            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParseSearchReportSearchTerm", ex);
            }

            return oTS;
        }

        protected SearchReportColumn ParseSearchReportColumn(JSONObject oColumnNode)
        {
            // Returns a column only when its id and name are non-empty. Any exception, such as
            // int.Parse failing on a non-numeric defaultsearch, makes the whole column null, and
            // callers then skip it.
            try
            {
                SearchReportColumn oColumn = new SearchReportColumn();
                oColumn.m_szColumnID = JsonUtils.getString(oColumnNode, "id");
                if (oColumn.m_szColumnID.Length == 0)
                    return null;

                oColumn.m_szName = JsonUtils.getString(oColumnNode, "name");
                if (oColumn.m_szName.Length == 0)
                    return null;

                // Unknown or missing type strings leave m_nType at the SearchReportColumn default;
                // matching is exact and case-sensitive.
                String _szType = JsonUtils.getString(oColumnNode, "type");
                if ("text".CompareTo(_szType) == 0)
                    oColumn.m_nType = SearchReportColumnBase.TYPE_TEXT;
                else if ("timestamp".CompareTo(_szType) == 0)
                    oColumn.m_nType = SearchReportColumnBase.TYPE_TIMESTAMP;
                else if ("date".CompareTo(_szType) == 0)
                    oColumn.m_nType = SearchReportColumnBase.TYPE_DATE;
                else if ("time".CompareTo(_szType) == 0)
                    oColumn.m_nType = SearchReportColumnBase.TYPE_TIME;
                else if ("int".CompareTo(_szType) == 0)
                    oColumn.m_nType = SearchReportColumnBase.TYPE_INT;
                else if ("double".CompareTo(_szType) == 0)
                    oColumn.m_nType = SearchReportColumnBase.TYPE_DOUBLE;
                else if ("bool".CompareTo(_szType) == 0)
                    oColumn.m_nType = SearchReportColumnBase.TYPE_BOOLEAN;

                // Subtype is first set from the subtype key; a picklist array further down can
                // override it.
                String _szSubType = JsonUtils.getString(oColumnNode, "subtype");
                if ("photo".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_PHOTO;
                else if ("photo_fid".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_PHOTO_FID;
                else if ("note".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_NOTE;
                else if ("pick_edit".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_PICKLIST_EDIT;
                else if ("time_15m".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_TIME_15M;
                else if ("station".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_STATION;
                else if ("pos_increment".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_POSINCREMENT;
                else if ("patrol_no".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_PATROL_NO;
                else if ("tag".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_TAG;

                // Display mode is read from the show key. This parser accepts hide, where the
                // update-column parser accepts readonly instead.
                String _szDisplay = JsonUtils.getString(oColumnNode, "show");
                if ("gone".CompareTo(_szDisplay) == 0)
                    oColumn.m_nDisplay = SearchReportColumnBase.DISPLAY_GONE;
                else if ("hide".CompareTo(_szDisplay) == 0)
                    oColumn.m_nDisplay = SearchReportColumnBase.DISPLAY_HIDE;
                else if ("show".CompareTo(_szDisplay) == 0)
                    oColumn.m_nDisplay = SearchReportColumnBase.DISPLAY_SHOW;
                else if ("desc".CompareTo(_szDisplay) == 0)
                    oColumn.m_nDisplay = SearchReportColumnBase.DISPLAY_SHOW_DESC;

                // An empty defaultsearch keeps the default value; a non-numeric one throws and
                // discards the column.
                String _szSearch = JsonUtils.getString(oColumnNode, "defaultsearch");
                if (_szSearch.Length > 0)
                    oColumn.m_nDefaultSearch = int.Parse(_szSearch);

                oColumn.m_szDefaultValue = JsonUtils.getString(oColumnNode, "defaultvalue");
                // Require search is true only when requiresearch is exactly "1".
                oColumn.m_bRequireSearch = "1".CompareTo(JsonUtils.getString(oColumnNode, "requiresearch")) == 0;
                // The picklist id is read here, before the picklist array, because that block
                // checks it to choose the subtype.
                oColumn.m_szPickListID = JsonUtils.getString(oColumnNode, "picklist_id");

                oColumn.m_szFormat = JsonUtils.getString(oColumnNode, "format");
                oColumn.m_szAddDefault = JsonUtils.getString(oColumnNode, "add_default");
                // Add entries become keys with empty values, so only membership is recorded.
                JSONArray aAdd = JsonUtils.getArray(oColumnNode, "add");
                if (aAdd != null)
                {
                    oColumn.m_oAddListHash = new ListHash<String>();
                    for (int j = 0; j < aAdd.Length(); j++)
                        oColumn.m_oAddListHash.put(JsonUtils.getString(aAdd, j), "");
                }
                // A picklist array forces the subtype: it becomes PICKLIST unless it was
                // pick_edit, and any non-empty picklist id overrides both with PICKLIST_SEARCH.
                // Example: subtype pick_edit with picklist_id set ends as PICKLIST_SEARCH.
                JSONArray aValues = JsonUtils.getArray(oColumnNode, "picklist");
                if (aValues != null)
                {
                    if (oColumn.m_nSubType != SearchReportColumnBase.SUBTYPE_PICKLIST_EDIT)
                        oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_PICKLIST;

                    oColumn.m_oPickListHash = new ListHash<List<String>>();
                    if (oColumn.m_szPickListID.Length > 0)
                        oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_PICKLIST_SEARCH;

                    for (int j = 0; j < aValues.Length(); j++)
                    {
                        // Each entry is an array whose first item is the stored value and whose
                        // remaining items are display values; entries with fewer than two items
                        // are skipped. Example: ["A","Active","Green"] maps A to [Active, Green].
                        JSONArray aKV = JsonUtils.getArray(aValues, j);
                        if (aKV != null && aKV.Length() >= 2)
                        {
                            List<String> aVs = new List<String>();
                            for (int k = 1; k < aKV.Length(); k++)
                                aVs.Add(JsonUtils.getString(aKV, k));
                            oColumn.m_oPickListHash.put(JsonUtils.getString(aKV, 0), aVs);
                        }
                    }
                }

                // picklist_set and picklist_filter entries keep only their first two items, as key
                // and value. Shorter entries are skipped and extra items are ignored.
                aValues = JsonUtils.getArray(oColumnNode, "picklist_set");
                if (aValues != null)
                {
                    oColumn.m_oPickListSetHash = new ListHash<String>();
                    for (int j = 0; j < aValues.Length(); j++)
                    {
                        JSONArray aKV = JsonUtils.getArray(aValues, j);
                        if (aKV != null && aKV.Length() >= 2)
                            oColumn.m_oPickListSetHash.put(JsonUtils.getString(aKV, 0), JsonUtils.getString(aKV, 1));
                    }
                }

                aValues = JsonUtils.getArray(oColumnNode, "picklist_filter");
                if (aValues != null)
                {
                    oColumn.m_oPickListFilterHash = new ListHash<String>();
                    for (int j = 0; j < aValues.Length(); j++)
                    {
                        JSONArray aKV = JsonUtils.getArray(aValues, j);
                        if (aKV != null && aKV.Length() >= 2)
                            oColumn.m_oPickListFilterHash.put(JsonUtils.getString(aKV, 0), JsonUtils.getString(aKV, 1));
                    }
                }

                // A picklist query holds its own column definitions, which are parsed recursively
                // with this method and keyed by id. It may also carry a page size, with -1 as the
                // default.
                JSONObject oPL = JsonUtils.getChild(oColumnNode, "picklist_qry");
                if (oPL != null)
                {
                    JSONArray aColumns = JsonUtils.getArray(oPL, "columns");
                    oColumn.m_aPickListColumns = new ListHash<SearchReportColumn>();
                    for (int j = 0; j < aColumns.Length(); j++)
                    {
                        JSONObject _oColumnNode = JsonUtils.getChild(aColumns, j);
                        if (_oColumnNode != null)
                        {
                            SearchReportColumn _oColumn = ParseSearchReportColumn(_oColumnNode);
                            if (_oColumn != null)
                                oColumn.m_aPickListColumns.put(_oColumn.m_szColumnID, _oColumn);
                        }
                    }

                    JSONObject oConfig = JsonUtils.getChild(oPL, "config");
                    if (oConfig != null)
                        oColumn.m_nDefaultPicklistPageSize = JsonUtils.getInt(oConfig, "page_size", -1);
                }

                // Rules are optional. When ParseSearchReportRules throws internally it returns
                // null, which leaves m_aRules null.
                JSONArray aRules = JsonUtils.getArray(oColumnNode, "rules");
                if (aRules != null)
                    oColumn.m_aRules = ParseSearchReportRules(aRules);

                return oColumn;
            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParseSearchReportColum", ex);
            }

            return null;
        }

        protected SearchReportUpdateColumn ParseSearchReportUpdate(JSONObject oColumnNode)
        {
            // Parses insert, update, delete and other columns. It applies the same id, name, type,
            // subtype and picklist handling as ParseSearchReportColumn, and adds a default value,
            // an enable list and set rules. Picklist query columns are still parsed as
            // SearchReportColumn. Returns null when the id or name is empty or anything throws.
            try
            {
                SearchReportUpdateColumn oColumn = new SearchReportUpdateColumn();
                oColumn.m_szColumnID = JsonUtils.getString(oColumnNode, "id");
                if (oColumn.m_szColumnID.Length == 0)
                    return null;

                oColumn.m_szName = JsonUtils.getString(oColumnNode, "name");
                if (oColumn.m_szName.Length == 0)
                    return null;

                oColumn.m_szDefault = JsonUtils.getString(oColumnNode, "default");

                String _szType = JsonUtils.getString(oColumnNode, "type");
                if ("text".CompareTo(_szType) == 0)
                    oColumn.m_nType = SearchReportColumnBase.TYPE_TEXT;
                else if ("timestamp".CompareTo(_szType) == 0)
                    oColumn.m_nType = SearchReportColumnBase.TYPE_TIMESTAMP;
                else if ("date".CompareTo(_szType) == 0)
                    oColumn.m_nType = SearchReportColumnBase.TYPE_DATE;
                else if ("time".CompareTo(_szType) == 0)
                    oColumn.m_nType = SearchReportColumnBase.TYPE_TIME;
                else if ("int".CompareTo(_szType) == 0)
                    oColumn.m_nType = SearchReportColumnBase.TYPE_INT;
                else if ("double".CompareTo(_szType) == 0)
                    oColumn.m_nType = SearchReportColumnBase.TYPE_DOUBLE;
                else if ("bool".CompareTo(_szType) == 0)
                    oColumn.m_nType = SearchReportColumnBase.TYPE_BOOLEAN;

                String _szSubType = JsonUtils.getString(oColumnNode, "subtype");
                if ("photo".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_PHOTO;
                else if ("photo_fid".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_PHOTO_FID;
                else if ("note".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_NOTE;
                else if ("pick_edit".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_PICKLIST_EDIT;
                else if ("time_15m".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_TIME_15M;
                else if ("station".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_STATION;
                else if ("pos_increment".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_POSINCREMENT;
                else if ("patrol_no".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_PATROL_NO;
                else if ("tag".CompareTo(_szSubType) == 0)
                    oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_TAG;

                // Display mode comes from the view key and recognises readonly; the value hide has
                // no effect here.
                String _szDisplay = JsonUtils.getString(oColumnNode, "view");
                if ("gone".CompareTo(_szDisplay) == 0)
                    oColumn.m_nDisplay = SearchReportColumnBase.DISPLAY_GONE;
                else if ("readonly".CompareTo(_szDisplay) == 0)
                    oColumn.m_nDisplay = SearchReportColumnBase.DISPLAY_READ_ONLY;
                else if ("show".CompareTo(_szDisplay) == 0)
                    oColumn.m_nDisplay = SearchReportColumnBase.DISPLAY_SHOW;
                else if ("desc".CompareTo(_szDisplay) == 0)
                    oColumn.m_nDisplay = SearchReportColumnBase.DISPLAY_SHOW_DESC;

                // Add entries record membership only, each stored with an empty value.
                oColumn.m_szAddDefault = JsonUtils.getString(oColumnNode, "add_default");
                JSONArray aAdd = JsonUtils.getArray(oColumnNode, "add");
                if (aAdd != null)
                {
                    oColumn.m_oAddListHash = new ListHash<String>();
                    for (int j = 0; j < aAdd.Length(); j++)
                        oColumn.m_oAddListHash.put(JsonUtils.getString(aAdd, j), "");
                }

                // Read before the picklist block, which switches the subtype to PICKLIST_SEARCH
                // when this id is non-empty.
                oColumn.m_szPickListID = JsonUtils.getString(oColumnNode, "picklist_id");
                oColumn.m_szFormat = JsonUtils.getString(oColumnNode, "format");

                // Uses the same override order as report columns: PICKLIST unless pick_edit, then
                // PICKLIST_SEARCH whenever a picklist id is present.
                JSONArray aValues = JsonUtils.getArray(oColumnNode, "picklist");
                if (aValues != null)
                {
                    if (oColumn.m_nSubType != SearchReportColumnBase.SUBTYPE_PICKLIST_EDIT)
                        oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_PICKLIST;

                    oColumn.m_oPickListHash = new ListHash<List<String>>();
                    if (oColumn.m_szPickListID.Length > 0)
                        oColumn.m_nSubType = SearchReportColumnBase.SUBTYPE_PICKLIST_SEARCH;

                    for (int j = 0; j < aValues.Length(); j++)
                    {
                        JSONArray aKV = JsonUtils.getArray(aValues, j);
                        if (aKV != null && aKV.Length() >= 2)
                        {
                            List<String> aVs = new List<String>();
                            for (int k = 1; k < aKV.Length(); k++)
                                aVs.Add(JsonUtils.getString(aKV, k));
                            oColumn.m_oPickListHash.put(JsonUtils.getString(aKV, 0), aVs);
                        }
                    }
                }

                aValues = JsonUtils.getArray(oColumnNode, "picklist_set");
                if (aValues != null)
                {
                    oColumn.m_oPickListSetHash = new ListHash<String>();
                    for (int j = 0; j < aValues.Length(); j++)
                    {
                        JSONArray aKV = JsonUtils.getArray(aValues, j);
                        if (aKV != null && aKV.Length() >= 2)
                            oColumn.m_oPickListSetHash.put(JsonUtils.getString(aKV, 0), JsonUtils.getString(aKV, 1));
                    }
                }

                aValues = JsonUtils.getArray(oColumnNode, "picklist_filter");
                if (aValues != null)
                {
                    oColumn.m_oPickListFilterHash = new ListHash<String>();
                    for (int j = 0; j < aValues.Length(); j++)
                    {
                        JSONArray aKV = JsonUtils.getArray(aValues, j);
                        if (aKV != null && aKV.Length() >= 2)
                            oColumn.m_oPickListFilterHash.put(JsonUtils.getString(aKV, 0), JsonUtils.getString(aKV, 1));
                    }
                }

                JSONObject oPL = JsonUtils.getChild(oColumnNode, "picklist_qry");
                if (oPL != null)
                {
                    JSONArray aColumns = JsonUtils.getArray(oPL, "columns");
                    oColumn.m_aPickListColumns = new ListHash<SearchReportColumn>();
                    for (int j = 0; j < aColumns.Length(); j++)
                    {
                        JSONObject _oColumnNode = JsonUtils.getChild(aColumns, j);
                        if (_oColumnNode != null)
                        {
                            SearchReportColumn _oColumn = ParseSearchReportColumn(_oColumnNode);
                            if (_oColumn != null)
                                oColumn.m_aPickListColumns.put(_oColumn.m_szColumnID, _oColumn);
                        }
                    }

                    JSONObject oConfig = JsonUtils.getChild(oPL, "config");
                    if (oConfig != null)
                        oColumn.m_nDefaultPicklistPageSize = JsonUtils.getInt(oConfig, "page_size", -1);
                }

                // Enable entries become keys mapped to "1", recording which column ids this column
                // names.
                JSONArray aEnable = JsonUtils.getArray(oColumnNode, "enable");
                if (aEnable != null)
                {
                    oColumn.m_oEnableColumnsHash = new ListHash<String>();
                    for (int j = 0; j < aEnable.Length(); j++)
                        oColumn.m_oEnableColumnsHash.put(JsonUtils.getString(aEnable, j), "1");
                }

                JSONArray aRules = JsonUtils.getArray(oColumnNode, "rules");
                if (aRules != null)
                    oColumn.m_aRules = ParseSearchReportRules(aRules);


                // Each set rule copies its if, column and value strings unchanged, and non-object
                // entries are skipped. An empty array still yields an empty list rather than null.
                JSONArray aSetRules = JsonUtils.getArray(oColumnNode, "set_rules");
                if (aSetRules != null)
                {
                    oColumn.m_aSetRules = new List<SearchReportColumnSetRule>();

                    for (int j = 0; j < aSetRules.Length(); j++)
                    {
                        JSONObject oSetRule = JsonUtils.getChild(aSetRules, j);
                        if (oSetRule == null)
                            continue;

                        SearchReportColumnSetRule sr = new SearchReportColumnSetRule();
                        sr.m_szIf = JsonUtils.getString(oSetRule, "if");
                        sr.m_szColumn = JsonUtils.getString(oSetRule, "column");
                        sr.m_szValue = JsonUtils.getString(oSetRule, "value");

                        oColumn.m_aSetRules.Add(sr);
                    }
                }

                return oColumn;
            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParseSearchReports", ex);
            }

            return null;
        }

        protected List<SearchReportColumnRule> ParseSearchReportRules(JSONArray aRules)
        {
            // Builds the rule list in array order, recursing through if_then for nested rules. Any
            // exception at any depth makes that call return null. A nested failure therefore
            // leaves only that rule's m_aIfThen null, while a top-level failure discards every
            // rule.
            List<SearchReportColumnRule> aRS = new List<SearchReportColumnRule>();

            try
            {
                for (int i = 0; i < aRules.Length(); i++)
                {
                    SearchReportColumnRule oRule = new SearchReportColumnRule();

                    JSONObject oRuleNode = JsonUtils.getChild(aRules, i);
                    oRule.m_szOp = JsonUtils.getString(oRuleNode, "op");
                    oRule.m_szArg1 = JsonUtils.getString(oRuleNode, "arg1");
                    oRule.m_szArg2 = JsonUtils.getString(oRuleNode, "arg2");
                    oRule.m_szErrorMessage = JsonUtils.getString(oRuleNode, "msg");

                    JSONArray aIfThen = JsonUtils.getArray(oRuleNode, "if_then");
                    if (aIfThen != null)
                    {
                        oRule.m_aIfThen = ParseSearchReportRules(aIfThen);
                    }

                    aRS.Add(oRule);
                }

                return aRS;
            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParseSearchReportRules", ex);
            }

            return null;
        }

        // ----------------------------------------------------------------------
        // ParseNotifications
        // ----------------------------------------------------------------------

        public override Boolean SyncNotifications(string szMapID)
        {
            // Pulls notifications in pages of 100, starting at index 0. The loop stops on a
            // missing reply, a missing array or a short page: 100 items move the index to 100 and
            // fetch again, while 42 items stop. Only the array length is read here, and it returns
            // true unless an exception occurs, even if the first request got no reply.
            try
            {
                if (szMapID == null)
                    return false;

                AppData oAppData = AppData.get();

                // The time returned by SelectLastTime on the notification database is passed with
                // every page request.
                string szTime = oAppData.getNotificationDB().SelectLastTime();
                int nIndex = 0;
                int nCount = 100;
                bool bCont = true;
                while (bCont)
                {
                    JSONObject oNotificationsJSON = oAppData.GetNotifications(szMapID, nIndex, nCount, szTime, null);
                    if (oNotificationsJSON == null)
                        break;

                    JSONArray aNA = JsonUtils.getArray(oNotificationsJSON, "notifications");
                    if (aNA == null || aNA.Length() < nCount)
                        break;

                    nIndex += nCount;
                }
            }
            catch (Exception ex)
            {
                App.e("GmeReader.SyncNotifications", ex);
                return false;
            }

            return true;
        }

        public override List<Notification> ParseNotifications(string szMapID, int nStartIndex, int nCount)
        {
            // Reads a page straight from the local notification database. szMapID is only checked
            // for null and is not part of the query.
            try
            {
                if (szMapID == null)
                    return null;

                AppData oAppData = AppData.get();
                return oAppData.getNotificationDB().Select(nStartIndex, nCount);
            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParseNotifications", ex);
            }

            return null;
        }

        // ----------------------------------------------------------------------
        // ParseProperties
        // ----------------------------------------------------------------------

        protected void ParseProperties(ProjectData oProject, GeoSource oGeoSource, JSONObject oProps, PlaceMarkData oData, Dictionary<int, ListHash<string>> oPedegreeHash)
        {
            // Replaces any earlier property list, so each call starts fresh for oData. The method
            // then fills the name, style, properties, file list and meta data for one placemark
            // from its properties object.
            oData.m_oProp = new ListHash<string>();

            if (oProject.m_bAWS)
            {
                String _szSystemID = JsonUtils.getString(oProps, PlaceMarkData.ToFieldName("system id"));
                String _szComponentID = JsonUtils.getString(oProps, PlaceMarkData.ToFieldName("component id"));

                // AWS handling applies when system id and component id are both non-empty, or when
                // a metadata field exists at all. Other AWS features fall through to the normal
                // schema handling with their properties unchanged.
                if ((_szSystemID.Length > 0 && _szComponentID.Length > 0) || oProps.ContainsKey(PlaceMarkData.ToFieldName("metadata")))
                {
                    oData.m_oAwsProp = new ListHash<String>();

                    // Every property is copied under its display key from ToPropName, so later
                    // lookups such as component id, attributes and metadata use those keys.
                    JSONArray aNames = oProps.Names();
                    for (int i = 0; i < aNames.Length(); i++)
                    {
                        String _szPropName = aNames.OptString(i);
                        String _szKey = PlaceMarkData.ToPropName(_szPropName);
                        String _szValue = JsonUtils.getString(oProps, _szPropName);

                        oData.m_oAwsProp.put(_szKey, _szValue);
                    }

                    // The attributes property holds JSON text for an array of objects. Each object
                    // becomes a PlaceMarkDataAttr keyed by attributeId, with its type and value. A
                    // malformed string throws out of this method into ParsePlacemark's handler.
                    String _szAttributes = oData.m_oAwsProp.get("attributes");
                    if (_szAttributes != null && _szAttributes.Length > 0)
                    {
                        JSONTokener oJSONTokener = new JSONTokener(_szAttributes);
                        
                        JSONArray aAttributes = (JSONArray)oJSONTokener.NextValue();
                        if (aAttributes != null)
                        {
                            oData.m_oAwsAttr = new ListHash<PlaceMarkDataAttr>();
                            for (int i = 0; i < aAttributes.Count; i++)
                            {
                                JSONObject oAttrObject = aAttributes.GetJSONObject(i);
                                oData.m_oAwsAttr.put(oAttrObject.GetString("attributeId"), new PlaceMarkDataAttr(oAttrObject.GetString("attributeType"), oAttrObject.GetString("attributeValue")));
                            }
                        }
                    }

                    // From here on, oProps is the parsed metadata object, or an empty object when
                    // metadata is missing or empty. Title, style and schema properties for these
                    // features therefore come from metadata, not from the top-level properties.
                    oProps = null;
                    String _szMetadata = oData.m_oAwsProp.get("metadata");
                    if (_szMetadata != null && _szMetadata.Length > 0)
                    {
                        JSONTokener oJSONTokener = new JSONTokener(_szMetadata);
                        oProps = (JSONObject)oJSONTokener.NextValue();
                    }

                    if (oProps == null)
                        oProps = new JSONObject();
                }
            }

            // The first name comes from the key that ToPropName gives for Title; the fallbacks at
            // the end can replace it.
            oData.m_szName = JsonUtils.getString(oProps, PlaceMarkData.ToPropName("Title"));

            // An open schema takes every property present. Otherwise only the source's schema
            // fields are read, each mapped to its display key.
            if (oGeoSource.m_bOpenSchema)
            {
                JSONArray aNames = oProps.Names();
                if (aNames == null)
                    return;

                for (int i = 0; i < aNames.Length(); i++)
                {
                    String _szPropName = aNames.OptString(i);
                    String _szKey = PlaceMarkData.ToPropName(_szPropName);
                    String _szValue = JsonUtils.getString(oProps,_szPropName);

                    // Style, Meta Data and File List keys are consumed here and not stored in
                    // m_oProp; every other key is stored.
                    if ("Style".Equals(_szKey))
                    {
                        oData.m_szStyle = _szValue;
                    }
                    else if ("Meta Data".Equals(_szKey))
                    {
                        // Meta data is parsed with bLines false, so annotation line arrays are not
                        // read at placemark level.
                        ParseMeta(_szValue, oData, oPedegreeHash, false);
                    }
                    else if ("File List".Equals(_szKey))
                    {
                        // The file list is read as an array under the raw property name; an empty
                        // or missing array leaves m_oFileList as it was.
                        JSONArray aJSON = JsonUtils.getArray(oProps,_szPropName);
                        if (aJSON == null || aJSON.Length() <= 0)
                            continue;
                        oData.m_oFileList = new ListHash<PlaceMarkFile>();
                        for (int j = 0; j < aJSON.Length(); j++)
                        {
                            PlaceMarkFile oFile = new PlaceMarkFile();
                            JSONObject oJSON = JsonUtils.getChild(aJSON, j);

                            oFile.m_szFileID = JsonUtils.getString(oJSON, PlaceMarkData.ToFieldName("File ID"));
                            oFile.m_szFileName = JsonUtils.getString(oJSON, PlaceMarkData.ToFieldName("File"));
                            oFile.m_szFileType = JsonUtils.getString(oJSON, PlaceMarkData.ToFieldName("File Type"));
                            oFile.m_szMasterFormID = JsonUtils.getString(oJSON, PlaceMarkData.ToFieldName("MasterFormID"));
                            oFile.m_szHtmlFormID = JsonUtils.getString(oJSON, PlaceMarkData.ToFieldName("HtmlFormID"));

                            // Files are keyed by file id. Each file's own meta uses its position j
                            // in the array as its index, and annotation lines are read only when
                            // the file type is exactly Form.
                            oData.m_oFileList.put(oFile.m_szFileID, oFile);

                            JSONObject oFileMeta = JsonUtils.getChild(oJSON, PlaceMarkData.ToFieldName("File Meta"));
                            if (oFileMeta != null)
                                ParseFileMeta(oFileMeta, oData, j, oFile.m_szFileType == "Form");
                        }
                    }
                    else 
                    {
                        oData.m_oProp.put(_szKey, _szValue);
                    }
                }
            }
            else
            {
                // Schema keys are raw field names and schema values are display keys, so a
                // property is read by field name and stored by display name. Meta Data is parsed
                // only when the field name equals ToFieldName of Meta Data.
                for (int i = 0; i < oGeoSource.m_oSchema.size(); i++)
                {
                    String _szPropName = oGeoSource.m_oSchema.getKey(i);
                    String _szKey = oGeoSource.m_oSchema.get(_szPropName);
                    String _szValue = JsonUtils.getString(oProps,_szPropName);

                    if ("Style".Equals(_szKey))
                    {
                        oData.m_szStyle = _szValue;
                    }
                    else if ("Meta Data".Equals(_szKey))
                    {
                        if (PlaceMarkData.ToFieldName("Meta Data").Equals(_szPropName))
                            ParseMeta(_szValue, oData, oPedegreeHash, false);
                    }
                    else
                    {
                        oData.m_oProp.put(_szKey, _szValue);
                    }
                }
            }

            // Determine title

            if (oData.m_szName == null || oData.m_szName.Length == 0)
                oData.m_szName = oData.m_oProp.get("Type");

            // When Title and the Type property are both empty, the first non-empty property value
            // in list order becomes the name. If there is none, the name ends as an empty string,
            // never null.
            if (oData.m_szName == null || oData.m_szName.Length == 0)
            {
                for (int i = 0; i < oData.m_oProp.size(); i++)
                {
                    oData.m_szName = oData.m_oProp.get(i);
                    if (oData.m_szName != null && oData.m_szName.Length > 0)
                        break;
                }
            }

            if (oData.m_szName == null)
                oData.m_szName = "";
        }

        protected void ParsePlacemarks(GeoSource oGmeSource, ProjectData oProject, JSONArray aFeatures, List<PlaceMarkData> oOverlays, ListHash<GeoStyle> oStyleHash)
        {

            // oData lives outside the loop so that the catch block can log the feature that
            // failed.
            JSONObject oData = null;
            // One pedigree hash is shared across all features. It is cleared before each
            // feature, so no feature sees the previous feature's pedigrees.
            Dictionary<int, ListHash<string>> oPedegreeHash = new Dictionary<int, ListHash<string>>();

            // Each feature gets its own try, so one bad feature is logged with its table id and
            // index and the rest still parse. Features for which ParsePlacemark returns null are
            // dropped silently.
            for (int i = 0; i < aFeatures.Length(); i++)
            {
                try
                {
                    oData = JsonUtils.getChild(aFeatures, i);
                    if (oData == null)
                        continue;

                    oPedegreeHash.Clear();
                    PlaceMarkData oPlacemarkData = ParsePlacemark(oGmeSource, oProject, oData, oStyleHash, oPedegreeHash);
                    if (oPlacemarkData == null)
                        continue;

                    oOverlays.Add(oPlacemarkData);
                }
                catch (Exception ex)
                {
                    App.e("GmeReader.ParsePlacemarks", ex);
                    // The message gives the table id and the array index in parentheses, for
                    // example (4) for the fifth feature, and is followed by the raw feature JSON.
                    string szError = "Invalid placemark: " + oGmeSource.m_szTableID + " (" + i + ")";
                    App.e("GmeReader.ParsePlacemarks", szError);
                    if (oData != null)
                        App.e("GmeReader.ParsePlacemarks", oData.ToString());
                }
            }
        }

        public override PlaceMarkData ParsePlacemark(ProjectData oProject, string szJSON)
        {
            // Logs the JSON text, parses it into an object, and passes it to the overload that
            // finds the source from the feature id. Returns null on malformed JSON, on text that
            // is not an object, or when no source matches.
            try 
            { 
		        Dictionary<int, ListHash<string>> oPedegreeHash = new Dictionary<int, ListHash<string>>();

                App.e("GmeReader.ParsePlacemark", szJSON);
                JSONTokener oJSONTokener = new JSONTokener(szJSON);
                JSONObject oData = (JSONObject)oJSONTokener.NextValue();
                return ParsePlacemark(oProject, oData);
            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParsePlacemark", ex);
            }

            return null;
        }

        public PlaceMarkData ParsePlacemark(ProjectData oProject, JSONObject oNode)
        {
            // Resolves which GeoSource owns a feature, then parses the feature with that source's
            // styles and a fresh pedigree dictionary. Returns null when no project source matches
            // the derived id.
            try 
            { 
		        Dictionary<int, ListHash<string>> oPedegreeHash = new Dictionary<int, ListHash<string>>();
                // The source id is the part of the feature id before the first dot; for example,
                // an id of layer1.42 gives layer1. An id with no dot is used whole.
                String[] aA = JsonUtils.getString(oNode, "id").Split('.');

                String _szID = aA[0];
                if (oProject.m_bAWS)
                {
                    JSONObject oProp = JsonUtils.getChild(oNode, "properties");
                    if (oProp != null)
                    {
                        // For AWS projects a non-empty layer id property wins. Otherwise an id of
                        // exactly 36 characters has each underscore turned into a hyphen, and one
                        // literal id is mapped to a fixed source id.
                        String _szLayerID = JsonUtils.getString(oProp, PlaceMarkData.ToFieldName("layer id"));

                        if (_szLayerID.Length > 0)
                            _szID = _szLayerID;
                        else if (_szID.Length == 36)
                            _szID = _szID.Replace("_", "-");
                        else if (_szID == "onecall_tickets")
                            _szID = "dcea63bc-8e48-46ae-98ea-b6daf6b0a2e1";
                    }
                }
                GeoSource oGmeSource = oProject.getSource(_szID);
                if (oGmeSource == null)
                    return null;

                return ParsePlacemark(oGmeSource, oProject, oNode, oGmeSource.m_oStyles, oPedegreeHash);
            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParsePlacemark", ex);
            }

            return null;
        }

        protected PlaceMarkData ParsePlacemark(GeoSource oGmeSource, ProjectData oProject, JSONObject oNode, ListHash<GeoStyle> oStyleHash, Dictionary<int, ListHash<string>> oPedegreeHash)
        {
            // Builds one placemark in three steps: id, then properties, then geometry. Properties
            // must come first, because ParseMeta may set TYPE_POLY_CIRCLE and pedigree entries,
            // and the GPS Date property is filled there; the geometry code reads all of these.
            // Returns null for an empty id or any exception, which is logged with the feature
            // JSON.
            try
            {
                PlaceMarkData oData = new PlaceMarkData();
                oData.m_szTableID = oGmeSource.m_szTableID;

                //Layer Id
                oData.m_szPlaceMarkID = JsonUtils.getString(oNode, "id");
                if (oData.m_szPlaceMarkID.Length == 0)
                    return null;

                // Feature Properties

                JSONObject oProps = JsonUtils.getChild(oNode, "properties");
                ParseProperties(oProject, oGmeSource, oProps, oData, oPedegreeHash);

                // Parse coordinates
                oData.m_aGeoList = new List<List<GeoPointEx>>();

                // m_aGeoList receives one list per ParseCoordinates call, even when that call
                // finds no points, so its length matches m_aGeoTypes.
                JSONObject oGeoNode = JsonUtils.getChild(oNode, "geometry");

                String _szGeoType = JsonUtils.getString(oGeoNode, "type");
                // An unknown or missing geometry type leaves the geometry empty and the type as
                // ParseProperties left it.
                if ("LineString".Equals(_szGeoType))
                {
                    oData.m_aGeoTypes = new int[1] { PlaceMarkData.TYPE_LINE };
                    oData.m_nType = PlaceMarkData.TYPE_LINE;
                    ParseCoordinates(oData, oProject, oGeoNode, oData.m_nType, 0, oPedegreeHash);
                }
                else if ("MultiLineString".Equals(_szGeoType))
                {
                    // Each part becomes a line entry. Outside AWS projects a single-part
                    // MultiLineString is reported as a plain line, while AWS projects keep
                    // TYPE_MULTI even for one part.
                    oData.m_nType = PlaceMarkData.TYPE_MULTI;
                    JSONArray aCoords = JsonUtils.getArray(oGeoNode, "coordinates");
                    {
                        oData.m_aGeoTypes = new int[aCoords.Length()];
                        if (!oProject.m_bAWS && aCoords.Length() == 1)
                            oData.m_nType = PlaceMarkData.TYPE_LINE;
                        for (int i = 0; i < aCoords.Length(); i++)
                        {
                            oData.m_aGeoTypes[i] = PlaceMarkData.TYPE_LINE;
                            ParseCoordinates(oData, oProject, oGeoNode, PlaceMarkData.TYPE_MULTI_LINE, i, oPedegreeHash);
                        }
                    }
                }
                else if ("Point".Equals(_szGeoType))
                {
                    oData.m_aGeoTypes = new int[1] { PlaceMarkData.TYPE_POINT };
                    oData.m_nType = PlaceMarkData.TYPE_POINT;
                    ParseCoordinates(oData, oProject, oGeoNode, oData.m_nType, 0, oPedegreeHash);
                }
                else if ("Polygon".Equals(_szGeoType))
                {
                    oData.m_aGeoTypes = new int[1] { PlaceMarkData.TYPE_POLY };
                    // A circle set by ParseMeta through a center is kept; otherwise the type
                    // becomes a polygon. Only ring 0, the outer ring in GeoJSON, is read, because
                    // nLevel is 0.
                    if (oData.m_nType != PlaceMarkData.TYPE_POLY_CIRCLE)
                        oData.m_nType = PlaceMarkData.TYPE_POLY;
                    ParseCoordinates(oData, oProject, oGeoNode, oData.m_nType, 0, oPedegreeHash);
                }
                else if ("MultiPolygon".Equals(_szGeoType))
                {
                    // p carries the circle marker over to every part. Each part is read at its own
                    // index with TYPE_MULTI_POLY, which takes only that polygon's first ring, and
                    // a single part outside AWS collapses to p itself.
                    int p = oData.m_nType == PlaceMarkData.TYPE_POLY_CIRCLE ? PlaceMarkData.TYPE_POLY_CIRCLE : PlaceMarkData.TYPE_POLY;

                    oData.m_nType = PlaceMarkData.TYPE_MULTI;
                    JSONArray aCoords = JsonUtils.getArray(oGeoNode, "coordinates");
                    oData.m_aGeoTypes = new int[aCoords.Length()];
                    if (!oProject.m_bAWS && aCoords.Length() == 1)
                        oData.m_nType = p;
                    for (int i = 0; i < aCoords.Length(); i++)
                    {
                        oData.m_aGeoTypes[i] = p;
                        ParseCoordinates(oData, oProject, oGeoNode, PlaceMarkData.TYPE_MULTI_POLY, i, oPedegreeHash);
                    }
                }
                else if ("GeometryCollection".Equals(_szGeoType))
                {
                    // Each member geometry is parsed at level 0 with its own type. Members that
                    // are not LineString, Point or Polygon are tagged TYPE_MULTI, and their
                    // coordinates array is walked directly as a list of positions.
                    oData.m_nType = PlaceMarkData.TYPE_MULTI;
                    JSONArray aCoords = JsonUtils.getArray(oGeoNode, "geometries");
                    oData.m_aGeoTypes = new int[aCoords.Length()];
                    for (int i = 0; i < aCoords.Length(); i++)
                    {
                        oGeoNode = JsonUtils.getChild(aCoords, i);
                        _szGeoType = JsonUtils.getString(oGeoNode, "type");
                        if ("LineString".Equals(_szGeoType))
                        {
                            oData.m_aGeoTypes[i] = PlaceMarkData.TYPE_LINE;
                        }
                        else if ("Point".Equals(_szGeoType))
                        {
                            oData.m_aGeoTypes[i] = PlaceMarkData.TYPE_POINT;
                        }
                        else if ("Polygon".Equals(_szGeoType))
                        {
                            oData.m_aGeoTypes[i] = PlaceMarkData.TYPE_POLY;
                        }
                        else
                        {
                            oData.m_aGeoTypes[i] = PlaceMarkData.TYPE_MULTI;
                        }
                        ParseCoordinates(oData, oProject, oGeoNode, oData.m_aGeoTypes[i], 0, oPedegreeHash);
                    }
                }

                return oData;
            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParsePlacemarks", ex);
                // There is no index available here, so the message ends in empty parentheses and
                // is followed by the feature JSON.
                string szError = "Invalid placemark: " + oGmeSource.m_szTableID + " ()";
                App.e("GmeReader.ParsePlacemarks", szError);
                if (oNode != null)
                    App.e("GmeReader.ParsePlacemarks", oNode.ToString());
            }

            return null;

        }

        protected uint GetColor(GeoSource oSource, PlaceMarkData oData, ListHash<GeoStyle> oStyleHash)
        {
            // Chooses a display color for a placemark from its style, then falls back to AWS
            // component and system styles, and finally to an Other style. With no style hash, the
            // source default color is returned unchanged and m_szStyle is left alone.
            uint nColor = oSource.m_nDefaultColor;
            GeoStyle oGeoStyle = null;

            if (oStyleHash == null)
                return nColor;

            try
            {
                String _szStyle = oData.m_szStyle;
                // m_szStyle carries a leading marker character that is dropped before the lookup;
                // for example, #roads looks up roads. A one-character style is ignored.
                if (_szStyle != null && _szStyle.Length > 1)
                {
                    oGeoStyle = oStyleHash.get(_szStyle.Substring(1));
                }

                if (oGeoStyle == null && oData.m_oAwsProp != null)
                {
                    // 911 data
                    String _szComponentID = oData.m_oAwsProp.get("component id");
                    String _szSystemID = oData.m_oAwsProp.get("system id");

                    oGeoStyle = oStyleHash.get(_szComponentID);
                    if (oGeoStyle == null)
                        oGeoStyle = oStyleHash.get(_szSystemID);
                }

                // A found style gives the point fill, line stroke or polygon fill color according
                // to geometry kind, and m_szStyle is left as it was. If none of the three kinds
                // matches, the code continues below with the found style.
                if (oGeoStyle != null)
                {
                    if (oData.isPoint())
                    {
                        return oGeoStyle.m_nPointFillColor;
                    }
                    else if (oData.isLine())
                    {
                        return oGeoStyle.m_nLineStrokeColor;
                    }
                    else if (oData.isPoly())
                    {
                        return oGeoStyle.m_nPolyFillColor;
                    }
                }

                // With no style at all, Other is used. It is created with white and stored in the
                // passed style hash the first time it is needed, so later placemarks sharing that
                // hash find it.
                if (oGeoStyle == null)
                {
                    nColor = 0xFFFFFFFF;
                    oGeoStyle = oStyleHash.get("Other");
                    if (oGeoStyle == null)
                    {
                        oGeoStyle = new GeoStyle("Other", nColor);
                        oStyleHash.put("Other", oGeoStyle);
                    }
                }
                // This path returns the style's point fill color and rewrites m_szStyle to # plus
                // the style id, so the placemark keeps the chosen style.
                nColor = oGeoStyle.m_nPointFillColor;
                oData.m_szStyle = "#" + oGeoStyle.m_szID;
            }
            catch (Exception ex)
            {
                // On an exception, whichever of the default color or white was last assigned is
                // returned.
                App.e("GmeReader.GetColor", ex);
            }

            return nColor;
        }

        protected void ParseCoordinates(PlaceMarkData oData, ProjectData oProject, JSONObject oGeoNode, int nType, int nLevel, Dictionary<int, ListHash<string>> oPedegreeHash)
        {
            // Appends one new point list to m_aGeoList on every call and fills it from the part of
            // a GeoJSON geometry chosen by nType and nLevel. Positions are [longitude, latitude,
            // altitude] and become GeoPointEx(latitude, longitude); for example, [-80.1, 26.2, 5]
            // gives latitude 26.2, longitude -80.1 and altitude 5. Errors are logged and leave the
            // list partly filled.
            try
            {
                GeoPointEx oPoint = null;
                GeoPointPedigree oPedPoint = null;
                List<GeoPointEx> aGeoList = new List<GeoPointEx>();
                oData.m_aGeoList.Add(aGeoList);

                if (nType == PlaceMarkData.TYPE_POINT)
                {
                    JSONArray aCoords = JsonUtils.getArray(oGeoNode, "coordinates");
                    if (aCoords != null && aCoords.Length() > 1)
                    {
                        // A pedigree entry at index 0 from the meta data turns the point into a
                        // GeoPointPedigree carrying those properties.
                        if (oPedegreeHash.ContainsKey(0))
                        {
                            oPedPoint = new GeoPointPedigree(JsonUtils.getDouble(aCoords, 1), JsonUtils.getDouble(aCoords, 0));
                            oPedPoint.m_oProperties = oPedegreeHash[0];
                            oPoint = oPedPoint;
                        }
                        else
                        {
                            // Without such an entry, a non-empty GPS Date property builds the
                            // pedigree from the placemark's own properties, copying the value for
                            // each key in the project's pedigree property hash. With neither, a
                            // plain point is created.
                            String _szProp = oData.m_oProp.get("GPS Date");
                            if (_szProp != null && _szProp.Length > 0)
                            {
                                oPedPoint = new GeoPointPedigree(JsonUtils.getDouble(aCoords, 1), JsonUtils.getDouble(aCoords, 0));
                                oPedPoint.m_oProperties = new ListHash<string>();
                                oPoint = oPedPoint;

                                ListHash<String> _oPedHash = oProject.getPedigreePropHash(oData);
                                for (int i = 0; i < _oPedHash.size(); i++)
                                {
                                    String _szKey = _oPedHash.getKey(i);
                                    oPedPoint.m_oProperties.put(_szKey, oData.m_oProp.get(_szKey));
                                }
                            }
                            else
                                oPoint = new GeoPointEx(JsonUtils.getDouble(aCoords, 1), JsonUtils.getDouble(aCoords, 0));
                        }
                        aGeoList.Add(oPoint);
                        // A third coordinate is taken as altitude; positions with two values keep
                        // the point's default altitude.
                        if (aCoords.Length() > 2)
                            oPoint.setAltitude(JsonUtils.getDouble(aCoords, 2));
                    }
                }
                else
                {
                    JSONArray aCoords = JsonUtils.getArray(oGeoNode, "coordinates");
                    if (aCoords == null)
                        return;
                    // Polygons and multi parts first step into the part at nLevel, and MULTI_POLY
                    // then steps once more into that polygon's first ring. Lines and other types
                    // read the coordinates array directly. Example: MultiPolygon at level 1 reads
                    // coordinates[1][0].
                    switch (nType)
                    {
                        case PlaceMarkData.TYPE_POLY:
                        case PlaceMarkData.TYPE_POLY_CIRCLE:
                        case PlaceMarkData.TYPE_MULTI_LINE:
                        case PlaceMarkData.TYPE_MULTI_POLY:
                            aCoords = JsonUtils.getArray(aCoords, nLevel);
                            if (aCoords == null)
                                return;
                            if (nType == PlaceMarkData.TYPE_MULTI_POLY)
                            {
                                aCoords = JsonUtils.getArray(aCoords, 0);
                                if (aCoords == null)
                                    return;
                            }
                            break;
                    }

                    for (int i = 0; i < aCoords.Length(); i++)
                    {
                        JSONArray aPoints = JsonUtils.getArray(aCoords, i);
                        // Positions with fewer than two numbers are skipped without ending the
                        // loop.
                        if (aPoints != null && aPoints.Length() > 1)
                        {
                            // Pedigree entries are matched by point index inside this part, so in
                            // multi geometries the same index applies in every part.
                            if (oPedegreeHash.ContainsKey(i))
                            {
                                oPedPoint = new GeoPointPedigree(JsonUtils.getDouble(aPoints, 1), JsonUtils.getDouble(aPoints, 0));
                                oPedPoint.m_oProperties = oPedegreeHash[i];
                                oPoint = oPedPoint;
                            }
                            else
                                oPoint = new GeoPointEx(JsonUtils.getDouble(aPoints, 1), JsonUtils.getDouble(aPoints, 0));

                            aGeoList.Add(oPoint);
                            if (aPoints.Length() > 2)
                                oPoint.setAltitude(JsonUtils.getDouble(aPoints, 2));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParseCoordinates", ex);
            }
        }

        // this fancy because it's reading the JSON of a response
        public List<List<GeoPointEx>> ParseSimpleCoordinates(JSONObject oGeoNode)
        {
            // Converts a GeoJSON geometry into a single point list wrapped in an outer list, with
            // no placemark, pedigree or altitude. Multi geometries contribute only their first
            // part, and a MultiPolygon only that part's first ring. Returns null when non-point
            // coordinates are missing or an exception occurs.
            try
            {
                GeoPointEx oPoint = null;
                List<GeoPointEx> aGeoList = new List<GeoPointEx>();
                List<List<GeoPointEx>> aJSON = new List<List<GeoPointEx>>();
                aJSON.Add(aGeoList);

                // Point is the default, so a missing or unrecognised type reads the coordinates as
                // one position.
                int nType = PlaceMarkData.TYPE_POINT;
                String _szGeoType = JsonUtils.getString(oGeoNode, "type");
                if ("LineString".Equals(_szGeoType))
                {
                    nType = PlaceMarkData.TYPE_LINE;
                }
                else if ("MultiLineString".Equals(_szGeoType))
                {
                    nType = PlaceMarkData.TYPE_MULTI_LINE;
                }
                else if ("Point".Equals(_szGeoType))
                {
                    nType = PlaceMarkData.TYPE_POINT;
                }
                else if ("Polygon".Equals(_szGeoType))
                {
                    nType = PlaceMarkData.TYPE_POLY;
                }
                else if ("MultiPolygon".Equals(_szGeoType))
                {
                    nType = PlaceMarkData.TYPE_MULTI_POLY;
                }

                if (nType == PlaceMarkData.TYPE_POINT)
                {
                    JSONArray aCoords = JsonUtils.getArray(oGeoNode, "coordinates");
                    if (aCoords != null && aCoords.Length() > 1)
                    {
                        oPoint = new GeoPointEx(JsonUtils.getDouble(aCoords, 1), JsonUtils.getDouble(aCoords, 0));
                        aGeoList.Add(oPoint);
                    }
                }
                else
                {
                    JSONArray aCoords = JsonUtils.getArray(oGeoNode, "coordinates");
                    if (aCoords == null)
                        return null;
                    switch (nType)
                    {
                        case PlaceMarkData.TYPE_POLY:
                        case PlaceMarkData.TYPE_POLY_CIRCLE:
                        case PlaceMarkData.TYPE_MULTI_LINE:
                        case PlaceMarkData.TYPE_MULTI_POLY:
                            // Index 0 is fixed here, unlike in ParseCoordinates, so later parts of
                            // multi geometries are ignored.
                            aCoords = JsonUtils.getArray(aCoords, 0);
                            if (aCoords == null)
                                return null;
                            if (nType == PlaceMarkData.TYPE_MULTI_POLY)
                            {
                                aCoords = JsonUtils.getArray(aCoords, 0);
                                if (aCoords == null)
                                    return null;
                            }
                            break;
                    }

                    for (int i = 0; i < aCoords.Length(); i++)
                    {
                        JSONArray aPoints = JsonUtils.getArray(aCoords, i);
                        if (aPoints != null && aPoints.Length() > 1)
                        {
                            oPoint = new GeoPointEx(JsonUtils.getDouble(aPoints, 1), JsonUtils.getDouble(aPoints, 0));
                            aGeoList.Add(oPoint);
                        }
                    }
                }

                return aJSON;
            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParseSimpleCoordinates", ex);
            }

            return null;
        }

        // ----------------------------------------------------------------------
        // Layer Value Filtering
        // ----------------------------------------------------------------------

        public override void FilterNodes(JSONArray aFeatures, string szPropName, List<string> oList)
        {
            // Collects every non-empty value of one property across features into oList,
            // duplicates included. For each feature the value is looked for in order: the
            // top-level properties, then the parsed metadata JSON, then every entry of its File
            // List. The first level that yields a value ends the search for that feature, although
            // each file entry may add its own value.
            try
            {

                JSONObject oData = null;
                // The display name is converted to its field name once, and that same field name
                // is used at every level, including file entries.
                String _szKey = PlaceMarkData.ToFieldName(szPropName);

                for (int i = 0; i < aFeatures.Length(); i++)
                {
                    oData = JsonUtils.getChild(aFeatures, i);
                    if (oData == null)
                        continue;

                    JSONObject oProps = JsonUtils.getChild(oData, "properties");
                    String _szValue = JsonUtils.getString(oProps, _szKey);

                    if (_szValue.Length > 0)
                    {
                        oList.Add(_szValue);
                        continue;
                    }

                    _szValue = JsonUtils.getString(oProps, "metadata");
                    if (_szValue.Length == 0)
                        continue;

                    // The metadata property is JSON text. A malformed string throws and stops
                    // collection for the remaining features, though values already added stay in
                    // oList.
                    JSONTokener oJSONTokener = new JSONTokener(_szValue);
                    oProps = (JSONObject)oJSONTokener.NextValue();
                    if (oProps == null)
                        continue;

                    _szValue = JsonUtils.getString(oProps, _szKey);
                    if (_szValue.Length > 0)
                    {
                        oList.Add(_szValue);
                        continue;
                    }

                    JSONArray aJSON = JsonUtils.getArray(oProps, PlaceMarkData.ToFieldName("File List"));
                    if (aJSON == null)
                        continue;

                    for (int j = 0; j < aJSON.Length(); j++)
                    {
                        JSONObject oJSON = JsonUtils.getChild(aJSON, j);
                        _szValue = JsonUtils.getString(oJSON, _szKey);
                        if (_szValue.Length > 0)
                            oList.Add(_szValue);
                    }
                }
            }
            catch (Exception ex)
            {
                App.e("GmeReader.FilterNodes", ex);
            }

            return;
        }

        public override void FilterNodes(JSONArray aFeatures, string szPropName, ListHash<string> oHash)
        {
            // Uses the same search order as the list overload, but each value is put into oHash as
            // a key mapped to "1" instead of being appended to a list.
            try
            {
                JSONObject oData = null;
                String _szKey = PlaceMarkData.ToFieldName(szPropName);

                for (int i = 0; i < aFeatures.Length(); i++)
                {
                    oData = JsonUtils.getChild(aFeatures, i);
                    if (oData == null)
                        continue;

                    JSONObject oProps = JsonUtils.getChild(oData, "properties");
                    String _szValue = JsonUtils.getString(oProps, _szKey);

                    if (_szValue.Length > 0)
                    {
                        oHash.put(_szValue, "1");
                        continue;
                    }

                    _szValue = JsonUtils.getString(oProps, "metadata");
                    if (_szValue.Length == 0)
                        continue;

                    JSONTokener oJSONTokener = new JSONTokener(_szValue);
                    oProps = (JSONObject)oJSONTokener.NextValue();
                    if (oProps == null)
                        continue;

                    _szValue = JsonUtils.getString(oProps, _szKey);
                    if (_szValue.Length > 0)
                    {
                        oHash.put(_szValue, "1");
                        continue;
                    }

                    JSONArray aJSON = JsonUtils.getArray(oProps, PlaceMarkData.ToFieldName("File List"));
                    if (aJSON == null)
                        continue;

                    for (int j = 0; j < aJSON.Length(); j++)
                    {
                        JSONObject oJSON = JsonUtils.getChild(aJSON, j);
                        _szValue = JsonUtils.getString(oJSON, _szKey);
                        if (_szValue.Length > 0)
                            oHash.put(_szValue, "1");
                    }
                }
            }
            catch (Exception ex)
            {
                App.e("GmeReader.FilterNodes", ex);
            }

            return;
        }

        // ----------------------------------------------------------------------
        // FilterNodes
        // ----------------------------------------------------------------------

        protected JSONArray FilterNodes(JSONArray aFeatures, GeoBBox oFilterBBox)
        {
            // Returns a new array holding the features whose geometry box satisfies inEnvelope
            // against the filter box; the input features are not modified. If an exception occurs,
            // the features kept so far are returned.
            JSONArray aFilterFeatures = new JSONArray();
            try
            {
                JSONObject oData = null;
                for (int i = 0; i < aFeatures.Length(); i++)
                {
                    oData = JsonUtils.getChild(aFeatures, i);
                    if (oData == null)
                        continue;

                    JSONObject oGeoNode = JsonUtils.getChild(oData, "geometry");
                    // The box is computed from the geometry alone; properties play no part in the
                    // filter.
                    GeoBBox oBBox = FilterNode(oGeoNode);
                    if (oFilterBBox.inEnvelope(oBBox))
                    {
                        aFilterFeatures.Put(oData);
                    }
                }
            }
            catch (Exception ex)
            {
                App.e("GmeReader.FilterNodes", ex);
            }

            return aFilterFeatures;
        }
        
        public GeoBBox FilterNode(JSONObject oGeoNode)
        {
            // Grows one GeoBBox over every position of the geometry, using the same part and ring
            // selection as ParseCoordinates: polygons use the outer ring, MultiPolygon parts use
            // each part's first ring, and collection members are walked one level deep. The box
            // starts empty and is returned even when parsing fails partway.
            GeoBBox oBBox = new GeoBBox();
            try
            {
                String _szGeoType = JsonUtils.getString(oGeoNode, "type");
                if ("LineString".Equals(_szGeoType))
                {
                    FilterNode(oGeoNode, PlaceMarkData.TYPE_LINE, 0, oBBox);
                }
                else if ("MultiLineString".Equals(_szGeoType))
                {
                    JSONArray aCoords = JsonUtils.getArray(oGeoNode, "coordinates");
                    for (int i = 0; i < aCoords.Length(); i++)
                    {
                        FilterNode(oGeoNode, PlaceMarkData.TYPE_MULTI_LINE, i, oBBox);
                    }
                }
                else if ("Point".Equals(_szGeoType))
                {
                    FilterNode(oGeoNode, PlaceMarkData.TYPE_POINT, 0, oBBox);
                }
                else if ("Polygon".Equals(_szGeoType))
                {
                    JsonUtils.getArray(oGeoNode, "coordinates");
                    FilterNode(oGeoNode, PlaceMarkData.TYPE_POLY, 0, oBBox);
                }
                else if ("MultiPolygon".Equals(_szGeoType))
                {
                    JSONArray aCoords = JsonUtils.getArray(oGeoNode, "coordinates");
                    for (int i = 0; i < aCoords.Length(); i++)
                    {
                        FilterNode(oGeoNode, PlaceMarkData.TYPE_MULTI_POLY, i, oBBox);
                    }
                }
                else if ("GeometryCollection".Equals(_szGeoType))
                {
                    // Collection members reuse oGeoNode, so each member is measured on its own
                    // node. Members of unknown type are walked as a flat list of positions.
                    JSONArray aCoords = JsonUtils.getArray(oGeoNode, "geometries");
                    for (int i = 0; i < aCoords.Length(); i++)
                    {
                        oGeoNode = JsonUtils.getChild(aCoords, i);
                        _szGeoType = JsonUtils.getString(oGeoNode, "type");
                        if ("LineString".Equals(_szGeoType))
                        {
                            FilterNode(oGeoNode, PlaceMarkData.TYPE_LINE, 0, oBBox);
                        }
                        else if ("Point".Equals(_szGeoType))
                        {
                            FilterNode(oGeoNode, PlaceMarkData.TYPE_POINT, 0, oBBox);
                        }
                        else if ("Polygon".Equals(_szGeoType))
                        {
                            FilterNode(oGeoNode, PlaceMarkData.TYPE_POLY, 0, oBBox);
                        }
                        else
                        {
                            FilterNode(oGeoNode, PlaceMarkData.TYPE_MULTI, 0, oBBox);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.e("GmeReader.FilterNode", ex);
            }

            return oBBox;
        }

        protected Boolean FilterNode(JSONObject oGeoNode, int nType, int nLevel, GeoBBox oBBox)
        {
            // Adds the positions of one part to oBBox. Returns false when the coordinates or the
            // selected part are missing, or when a position has fewer than two numbers. In that
            // last case the rest of the part is not added, while positions before it already were.
            try
            {
                if (nType == PlaceMarkData.TYPE_POINT)
                {
                    JSONArray aCoords = JsonUtils.getArray(oGeoNode, "coordinates");
                    if (aCoords == null || aCoords.Length() < 2)
                        return false;

                    double nLongitude = JsonUtils.getDouble(aCoords, 0);
                    double nLatitude = JsonUtils.getDouble(aCoords, 1);
                    // A zero minimum longitude is treated as an empty box, so the first position
                    // sets all four bounds. Example: a first point at longitude 10, latitude 20
                    // sets both ranges to that point; a later point at 12, 18 widens longitude to
                    // 10..12 and latitude to 18..20.
                    if (oBBox.m_nLonMin == 0)
                    {
                        oBBox.m_nLonMin = nLongitude;
                        oBBox.m_nLatMin = nLatitude;
                        oBBox.m_nLonMax = nLongitude;
                        oBBox.m_nLatMax = nLatitude;
                    }
                    else
                    {
                        oBBox.m_nLonMin = Math.Min(oBBox.m_nLonMin, nLongitude);
                        oBBox.m_nLatMin = Math.Min(oBBox.m_nLatMin, nLatitude);
                        oBBox.m_nLonMax = Math.Max(oBBox.m_nLonMax, nLongitude);
                        oBBox.m_nLatMax = Math.Max(oBBox.m_nLatMax, nLatitude);
                    }
                }
                else
                {
                    JSONArray aCoords = JsonUtils.getArray(oGeoNode, "coordinates");
                    if (aCoords == null)
                        return false;
                    switch (nType)
                    {
                        case PlaceMarkData.TYPE_POLY:
                        case PlaceMarkData.TYPE_POLY_CIRCLE:
                        case PlaceMarkData.TYPE_MULTI_LINE:
                        case PlaceMarkData.TYPE_MULTI_POLY:
                            // Uses the same selection as ParseCoordinates: step into part nLevel,
                            // and for MULTI_POLY into that part's first ring.
                            aCoords = JsonUtils.getArray(aCoords, nLevel);
                            if (aCoords == null)
                                return false;
                            if (nType == PlaceMarkData.TYPE_MULTI_POLY)
                            {
                                aCoords = JsonUtils.getArray(aCoords, 0);
                                if (aCoords == null)
                                    return false;
                            }
                            break;
                    }

                    for (int i = 0; i < aCoords.Length(); i++)
                    {
                        JSONArray aPoints = JsonUtils.getArray(aCoords, i);
                        if (aPoints == null || aPoints.Length() < 2)
                            return false;

                        double nLongitude = JsonUtils.getDouble(aPoints, 0);
                        double nLatitude = JsonUtils.getDouble(aPoints, 1);
                        if (oBBox.m_nLonMin == 0)
                        {
                            oBBox.m_nLonMin = nLongitude;
                            oBBox.m_nLatMin = nLatitude;
                            oBBox.m_nLonMax = nLongitude;
                            oBBox.m_nLatMax = nLatitude;
                        }
                        else
                        {
                            oBBox.m_nLonMin = Math.Min(oBBox.m_nLonMin, nLongitude);
                            oBBox.m_nLatMin = Math.Min(oBBox.m_nLatMin, nLatitude);
                            oBBox.m_nLonMax = Math.Max(oBBox.m_nLonMax, nLongitude);
                            oBBox.m_nLatMax = Math.Max(oBBox.m_nLatMax, nLatitude);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.e("GmeReader.Filter", ex);
            }

            return true;
        }

        // ----------------------------------------------------------------------
        // Meta Data Functions 
        // ----------------------------------------------------------------------

        public override void ParseMeta(string szMeta, PlaceMarkData oData, Dictionary<int, ListHash<string>> oPedegreeHash, Boolean bLines)
        {
            // Reads placemark meta data JSON text: style, circle center, file-level meta and
            // pedigrees. File-level fields go to ParseFileMeta with index -1 rather than a file
            // position. Null or empty text returns without touching the pedigree dictionary, and
            // malformed text throws before the dictionary is cleared.
            try
            {
                if (szMeta == null || szMeta.Length == 0)
                    return;

                JSONTokener oJSONTokener = new JSONTokener(szMeta);
                JSONObject oJSON = (JSONObject)oJSONTokener.NextValue();
                if (oJSON == null)
                    return;

                // Style

                String _szStyle = JsonUtils.getString(oJSON, "style");
                // Only styles longer than one character replace m_szStyle, which matches GetColor
                // dropping the first character before its lookup.
                if (_szStyle != null && _szStyle.Length > 1)
                {
                    oData.m_szStyle = _szStyle;
                }


                // Center

                JSONArray aArray = JsonUtils.getArray(oJSON, "center");
                // A center array makes the placemark a circle. Center values are [longitude,
                // latitude] and are swapped into GeoPointEx(latitude, longitude); the polygon
                // branches of ParsePlacemark keep this type.
                if (aArray != null)
                {
                    double nLon = JsonUtils.getDouble(aArray, 0);
                    double nLat = JsonUtils.getDouble(aArray, 1);
                    oData.m_oCircleCenter = new GeoPointEx(nLat, nLon);
                    oData.m_nType = PlaceMarkData.TYPE_POLY_CIRCLE;
                }

                // File Meta

                ParseFileMeta(oJSON, oData, -1, bLines);

                // Pedegree

                oPedegreeHash.Clear();
                // The dictionary is cleared before filling, so only this meta's pedigrees apply.
                // Each entry maps its index to a hash of pairs built from the first two items of
                // each prop entry, and shorter entries are skipped. Example: index 3 with prop
                // [["Accuracy","2.5"]] attaches Accuracy 2.5 to point 3 of each part. A repeated
                // index replaces the earlier entry.
                JSONArray aPedDef = JsonUtils.getArray(oJSON, "pedigrees");
                if (aPedDef != null)
                {
                    for (int i = 0; i < aPedDef.Length(); i++)
                    {
                        JSONObject oPedigreeNode = JsonUtils.getChild(aPedDef, i);
                        if (oPedigreeNode != null)
                        {
                            ListHash<string> _oPedHash = new ListHash<string>();
                            int _nIndex = JsonUtils.getInt(oPedigreeNode, "index");
                            oPedegreeHash[_nIndex] = _oPedHash;

                            JSONArray aProp = JsonUtils.getArray(oPedigreeNode, "prop");
                            if (aProp != null)
                            {
                                for (int j = 0; j < aProp.Length(); j++)
                                {
                                    JSONArray aPair = JsonUtils.getArray(aProp, j);
                                    if (aPair != null && aPair.Length() >= 2)
                                    {
                                        String _szKey = JsonUtils.getString(aPair, 0);
                                        String _szValue = JsonUtils.getString(aPair, 1);
                                        _oPedHash.put(_szKey, _szValue);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParseMeta", ex);
            }
        }

        public void ParseFileMeta(JSONObject oJSON, PlaceMarkData oData, int nFileIndex, Boolean bLines)
        {
            // Stores the note, extra display fields and annotations for one file index of a
            // placemark; -1 is the placemark-level index passed by ParseMeta. Each field is stored
            // only when non-empty. Any throw while reading annotations abandons the whole
            // annotation list, so setAnnotations is not called.
            try
            {
                if (oJSON == null)
                    return;

                // Note

                String _szNote = JsonUtils.getString(oJSON, "note");
                if (_szNote != null && _szNote.Length > 0)
                {
                    oData.setNoteProperty(nFileIndex, _szNote);
                }

                // Sketch and form fields are copied as strings under their own key names; absent
                // or empty fields are not passed on.
                String _szStr = JsonUtils.getString(oJSON, "sk_width");
                if (_szStr != null && _szStr.Length > 0)
                {
                    oData.setMetaExtraProperty(nFileIndex, "sk_width", _szStr);
                }

                _szStr = JsonUtils.getString(oJSON, "sk_height");
                if (_szStr != null && _szStr.Length > 0)
                {
                    oData.setMetaExtraProperty(nFileIndex, "sk_height", _szStr);
                }

                _szStr = JsonUtils.getString(oJSON, "compass");
                if (_szStr != null && _szStr.Length > 0)
                {
                    oData.setMetaExtraProperty(nFileIndex, "compass", _szStr);
                }

                _szStr = JsonUtils.getString(oJSON, "show_toolbar");
                if (_szStr != null && _szStr.Length > 0)
                {
                    oData.setMetaExtraProperty(nFileIndex, "show_toolbar", _szStr);
                }

                _szStr = JsonUtils.getString(oJSON, "form_map_loc");
                if (_szStr != null && _szStr.Length > 0)
                {
                    oData.setMetaExtraProperty(nFileIndex, "form_map_loc", _szStr);
                }

                _szStr = JsonUtils.getString(oJSON, "form_photo_loc");
                if (_szStr != null && _szStr.Length > 0)
                {
                    oData.setMetaExtraProperty(nFileIndex, "form_photo_loc", _szStr);
                }

                // Annotations

                JSONArray aAnnots = JsonUtils.getArray(oJSON, "annots");
                // A present annots array, even an empty one, is handed over as a fresh list for
                // this index.
                if (aAnnots != null)
                {
                    List<Annotation> aAnnotations = new List<Annotation>();
                    for (int i = 0; i < aAnnots.Length(); i++)
                    {
                        Annotation oAnnot = new Annotation();
                        JSONObject oAnnotNode = aAnnots.GetJSONObject(i);

                        oAnnot.m_szID = JsonUtils.getString(oAnnotNode, "id");

                        String _szType = JsonUtils.getString(oAnnotNode, "type");
                        // Unrecognised or missing types give 0; matching is exact and
                        // case-sensitive.
                        oAnnot.m_nType = 0;
                        if ("rect".Equals(_szType))
                            oAnnot.m_nType = 2;
                        else if ("line".Equals(_szType))
                            oAnnot.m_nType = 3;
                        else if ("check".Equals(_szType))
                            oAnnot.m_nType = 4;
                        else if ("circ_valve".Equals(_szType))
                            oAnnot.m_nType = 5;
                        else if ("circ_meter".Equals(_szType))
                            oAnnot.m_nType = 6;
                        else if ("circ_tee".Equals(_szType))
                            oAnnot.m_nType = 7;
                        else if ("circ_elbow".Equals(_szType))
                            oAnnot.m_nType = 8;
                        else if ("image".Equals(_szType))
                            oAnnot.m_nType = 9;
                        else if ("signature".Equals(_szType))
                            oAnnot.m_nType = 10;
                        else if ("pencil".Equals(_szType))
                            oAnnot.m_nType = 11;
                        else if ("sign_image".Equals(_szType))
                            oAnnot.m_nType = 12;

                        String _szColor = JsonUtils.getString(oAnnotNode, "color");
                        // Colors are hex digits after a leading #; for example, #FF8000 gives
                        // 0xFF8000. A bad hex string is ignored and the default color is kept.
                        if (_szColor != null && _szColor.Length > 1 && _szColor.StartsWith("#"))
                        {
                            try
                            {
                                oAnnot.m_nColor = uint.Parse(_szColor.Substring(1), NumberStyles.HexNumber);
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // Alpha and line width parse failures are swallowed here, so the
                        // annotation keeps its defaults and the loop continues.
                        String _szAlpha = JsonUtils.getString(oAnnotNode, "alpha");
                        if (_szAlpha != null && _szAlpha.Length > 0)
                        {
                            try
                            {
                                oAnnot.m_nAlpha = int.Parse(_szAlpha);
                            }
                            catch (Exception)
                            {
                            }
                        }

                        String _szLineWidth = JsonUtils.getString(oAnnotNode, "line_width");
                        if (_szLineWidth != null && _szLineWidth.Length > 0)
                        {
                            try
                            {
                                oAnnot.m_nLineWidth = int.Parse(_szLineWidth);
                            }
                            catch (Exception)
                            {
                            }
                        }

                        String _szPage = JsonUtils.getString(oAnnotNode, "p");
                        // An empty page means page 0. A non-numeric page throws to the outer
                        // handler and drops every annotation for this file.
                        oAnnot.m_nPageIndex = _szPage.Length == 0 ? 0 : int.Parse(_szPage);

                        // Rectangle bounds are parsed with the invariant culture, so a dot decimal
                        // such as 12.5 parses under any device locale. A missing or non-numeric
                        // coordinate throws, with the same effect as a bad page.
                        oAnnot.m_oRectNative.Left = float.Parse(JsonUtils.getString(oAnnotNode, "x1"), CultureInfo.InvariantCulture);
                        oAnnot.m_oRectNative.Top = float.Parse(JsonUtils.getString(oAnnotNode, "y1"), CultureInfo.InvariantCulture);
                        oAnnot.m_oRectNative.Right = float.Parse(JsonUtils.getString(oAnnotNode, "x2"), CultureInfo.InvariantCulture);
                        oAnnot.m_oRectNative.Bottom = float.Parse(JsonUtils.getString(oAnnotNode, "y2"), CultureInfo.InvariantCulture);

                        // Freehand lines are read only when bLines is set, which ParseProperties
                        // does for files of type Form. Each line is a list of [x, y] pairs
                        // flattened into one float array twice as long; for example, [[1,2],[3,4]]
                        // becomes {1, 2, 3, 4}.
                        if (bLines)
                        {
                            JSONArray aLines = oAnnotNode.OptJSONArray("lines", null);
                            if (aLines != null)
                            {
                                oAnnot.m_ppLines = new float[aLines.Length()][];
                                for (int j = 0; j < aLines.Length(); j++)
                                {
                                    JSONArray aLine = aLines.GetJSONArray(j);
                                    float[] aPoints = new float[aLine.Length() * 2];
                                    oAnnot.m_ppLines[j] = aPoints;
                                    for (int k = 0; k < aLine.Length(); k++)
                                    {
                                        JSONArray aPoint = aLine.GetJSONArray(k);
                                        aPoints[k * 2] = (float)JsonUtils.getDouble(aPoint, 0);
                                        aPoints[k * 2 + 1] = (float)JsonUtils.getDouble(aPoint, 1);
                                    }
                                }
                            }
                        }

                        aAnnotations.Add(oAnnot);
                    }

                    // The list goes to setAnnotations with the same index used for the note and
                    // extra fields.
                    oData.setAnnotations(nFileIndex, aAnnotations);
                }

            }
            catch (Exception ex)
            {
                App.e("GmeReader.ParseFileMeta", ex);
            }
        }
    }
}
