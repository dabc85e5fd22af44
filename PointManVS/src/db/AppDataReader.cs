/*
 * Declares, without bodies, the parsing operations a data reader provides. These turn a geo source
 * into placemarks for a tile, page, hit or single ID, and read forms, search reports, help files
 * and notifications for a map. Several report success as a bool and fill a list the caller passes
 * in.
 */
using System;
using System.Collections.Generic;

using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.db
{
    public abstract class AppDataReader
    {
        public abstract bool Parse(GeoSource oSource, ProjectData oProject, LayerMapTile oTile, List<PlaceMarkData> oOverlays, int? nPageIndex, TapHit oHit, String szPlaceMarkID, bool bNoHitLimit, long nAge);
        public abstract bool ParseForms(GeoSource oSource, ProjectData oProject, List<MasterForm> oForms, GeoPointEx oLocation);
        public abstract bool ParseSearchReports(GeoSource oSource, List<SearchReport> oReports);
        public abstract SearchReport ParseSearchReport(GeoSource oSource, String szReportID);
        public abstract bool ParseHelpFiles(String szMapID, List<HelpFile> oFiles);
        public abstract bool SyncNotifications(String szMapID);
        public abstract List<Notification> ParseNotifications(String szMapID, int nStartIndex, int nCount);
        /// <summary>
        /// The two FilterNodes overloads take the same features and property name and differ only
        /// in the collection that receives the values.
        /// </summary>
        public abstract void FilterNodes(JSONArray aFeatures, String szPropName, List<String> oList);
        public abstract void FilterNodes(JSONArray aFeatures, String szPropName, ListHash<String> oHash);
        public abstract PlaceMarkData ParsePlacemark(ProjectData oProject, String szJSON);
        public abstract void ParseMeta(String szMeta, PlaceMarkData oData, Dictionary<int, ListHash<string>> oPedegreeHash, bool bLines);
        public abstract JSONArray GetSearchReportResultDD(ProjectData oProject, PlaceMarkData oData);
    }
}
