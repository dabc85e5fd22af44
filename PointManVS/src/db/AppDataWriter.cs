/*
 * Declares, without bodies, how edits are written back: saving placemarks, map files, form data
 * and search report rows, and building the JSON for a feature and its metadata. Every Save method
 * returns a bool and takes an AppDataCore.AppDataListener_onComplete callback. WriteJSON,
 * WriteFeature and GetMetaData return JSON, and GetFileMetaData returns a bool.
 */
using System;
using System.Collections.Generic;

using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.db
{
    public abstract class AppDataWriter
    {
        /// <summary>
        /// Each value is a separate bit (1, 2, 4), so no two are equal and a mask built by OR-ing
        /// them keeps each one testable. Save receives one of these as nType.
        /// </summary>
        public const int TYPE_SAVE_UPDATE               = 1;
        public const int TYPE_SAVE_NEW_PLACEMARK        = 2;
        public const int TYPE_SAVE_DELETE_PLACEMARK     = 4;

        public abstract bool Save(GeoSource oSource, PlaceMarkData oData, int nType, AppDataCore.AppDataListener_onComplete fnCallback);
        public abstract JSONObject WriteJSON(GeoSource oSource, PlaceMarkData oData);
        public abstract JSONObject WriteFeature(GeoSource oSource, PlaceMarkData oData);
        public abstract JSONObject GetMetaData(PlaceMarkData oData, bool bIncludeStyle);
        public abstract bool GetFileMetaData(int nFileIndex, JSONObject oJSON, PlaceMarkData oData);
        public abstract bool SaveNewMapFile(GeoSource oSource, String szNewID, String szStringName, String oString, AppDataCore.AppDataListener_onComplete fnCallback);
        public abstract bool SaveRotateMapFile(GeoSource oSource, String oRotatedString, String szMapStringID, int nDegrees, AppDataCore.AppDataListener_onComplete fnCallback);
        public abstract bool SaveUpdateMapFile(GeoSource oSource, String szMapStringID, String oString, AppDataCore.AppDataListener_onComplete fnCallback);
        public abstract bool SaveDeleteMapFile(GeoSource oSource, String szMapStringID, AppDataCore.AppDataListener_onComplete fnCallback);
        public abstract bool SaveUpdateFormData(GeoSource oSource, String szMasterFormID, String szFID, String szMapStringID, string oFile, String szFormPreDataID, String szFormStatus, AppDataCore.AppDataListener_onComplete fnCallback);
        public abstract bool SaveDeleteFormData(String szMapID, String szMasterFormID, String szFID, String szFormPreDataID, AppDataCore.AppDataListener_onComplete fnCallback);
        public abstract bool SaveNewSearchReportRow(String szMapID, String szReportID, List<String> aRow, List<String> aPickRow, AppDataCore.AppDataListener_onComplete fnCallback);
        public abstract bool SaveUpdateSearchReportRow(String szMapID, String szReportID, List<String> aRow, List<String> aPickRow, AppDataCore.AppDataListener_onComplete fnCallback);
        public abstract bool SaveUpdateSearchReportRows(String szMapID, String szReportID, List<List<String>> aRows, List<List<String>> aPickRows, AppDataCore.AppDataListener_onComplete fnCallback);
        public abstract bool SaveUpdateListSearchReportRow(String szMapID, String szReportID, JSONObject oJSON, AppDataCore.AppDataListener_onComplete fnCallback);
        public abstract bool SaveDeleteSearchReportRow(String szMapID, String szReportID, String szRowID, AppDataCore.AppDataListener_onComplete fnCallback);
    }
}
