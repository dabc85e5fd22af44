/*
 * Holds a form definition: its ID, name, file reference, auto-fill rules in m_oLocalPreData, user
 * settings and its form data entries. getBlankFormData creates a new placemark tagged with this
 * form's ID and name. setFormData fills a form placemark's properties from the auto-fill rules,
 * using a feature and the app. sortFormData orders the entries and their children by title.
 */
using System;
using System.Collections.Generic;

using PointManVS.utils;

namespace PointManVS.model
{
	public class MasterForm
	{
		
		public const string META_FORM_SHOW_TOOLBAR = "show_toolbar";
		public const string META_FORM_MAP_LOCATIONS = "form_map_loc";
		public const string META_FORM_PHOTO_LOCATIONS = "form_photo_loc";

		//Meta-Data
		public string m_szMasterFormID = "";
		public string m_szName = "";

		public string m_szFileID = "";
		public string m_szFileUrl = "";

		//LocalPreData -> auto fields....
		public ListHash<string> m_oLocalPreData = new ListHash<string>();

		//User DefinedProperties
		public ListHash<string> m_oFormMeta = new ListHash<string>();

		//Form Data
		public List<MasterFormData> m_aFormData = new List<MasterFormData>();

		public MasterForm ()
		{
		}

		public void sortFormData ()
		{
			m_aFormData.Sort (delegate (MasterFormData o1, MasterFormData o2) {
				return o1.m_szTitle.CompareTo (o2.m_szTitle);
			});

			int nSize = m_aFormData.Count;
			for (int i = 0; i < nSize; ++i) {			
				m_aFormData [i].sortFormChildData ();
			}
		}

		public PlaceMarkData getBlankFormData()
		{			
			try{
				PlaceMarkData oData = new PlaceMarkData ();
				oData.m_oProp = new ListHash<string> ();
				oData.m_nType = 4;
				oData.m_aGeoTypes = new int[]{ 4 };
				oData.m_aGeoList = new List<List<GeoPointEx>> ();
				List<GeoPointEx> aGeoList = new List<GeoPointEx> ();
				oData.m_aGeoList.Add (aGeoList);

				double lon1 = -142.0669;
				double lat1 = 24.6982;

				double lon2 = -79.6978;
				double lat2 = 59.6576;


				// One closed ring of five points, with the first point repeated as the last,
				// traces a fixed box from longitude -142.0669 to -79.6978 and latitude 24.6982 to
				// 59.6576, in the order north-west, north-east, south-east, south-west.
				aGeoList.Add (new GeoPointEx (lat2, lon1));
				aGeoList.Add (new GeoPointEx (lat2, lon2));
				aGeoList.Add (new GeoPointEx (lat1, lon2));
				aGeoList.Add (new GeoPointEx (lat1, lon1));	
				aGeoList.Add (new GeoPointEx (lat2, lon1));	

				// These properties link the placemark back to this form; MasterFormData reads its
				// title from Form Data Title.
				oData.setProperty ("MasterFormID", m_szMasterFormID);
				oData.setProperty ("Form Data Title", m_szName);

				return oData;
			}catch(Exception e){
				// On any exception the error is logged and null is returned.
				App.e ("MasterForm.getBlankFormData", e);
			}
			return null;
		}



		public void setFormData (PlaceMarkData oFormData, PlaceMarkData oFeature, App oApp)
		{			
			try {			
				if (oFormData == null || oFeature == null || oApp == null)
					return;
				
				int nSize = m_oLocalPreData.size ();
				// Each auto-fill entry maps a property key to a token, and the token picks the
				// value written under that key; a token matching none of the cases leaves the key
				// untouched.
				for (int i = 0; i < nSize; ++i) {
					String szVal = m_oLocalPreData.get (i);
					if (szVal.Equals ("@fid")) {
						String szFID = oFeature.m_szPlaceMarkID;
						// Only the part after the last dot is kept, e.g. layer.42 gives 42; an ID
						// without a dot writes nothing.
						int nIdx = szFID.LastIndexOf ('.');
						if (nIdx >= 0) {
							szFID = szFID.Substring (nIdx + 1);
							oFormData.m_oProp.put (m_oLocalPreData.getKey (i), szFID);
						}
						continue;
					}
					if (szVal.Equals ("@today")) {
						String szVal1 = PlaceMarkData.getTimeNow ();						
						oFormData.m_oProp.put (m_oLocalPreData.getKey (i), szVal1);					
						continue;
					}

					if (szVal.Equals ("@today_date")) {
						String szVal1 = PlaceMarkData.getDateNow ();						
						oFormData.m_oProp.put (m_oLocalPreData.getKey (i), szVal1);					
						continue;
					}

					if (szVal.Equals ("@user")) {
						String szVal1 = oApp.getUserName ();					
						oFormData.m_oProp.put (m_oLocalPreData.getKey (i), szVal1);					
						continue;
					}
					if (szVal.Equals ("@lat")) {
						// Coordinates are written only for point features, taken from the first
						// point of the first geometry part.
						if (oFeature.isPoint ()) {
							GeoPointEx oPt = oFeature.m_aGeoList [0] [0];
							oFormData.m_oProp.put (m_oLocalPreData.getKey (i), oPt.getLat () + "");
						}
						continue;
					}
					if (szVal.Equals ("@lon")) {
						if (oFeature.isPoint ()) {
							GeoPointEx oPt = oFeature.m_aGeoList [0] [0];
							oFormData.m_oProp.put (m_oLocalPreData.getKey (i), oPt.getLon () + "");
						}
						continue;
					}

					if (szVal.Equals ("@uuid")) {
						String szVal1 = UidUtils.globalUid ();						
						oFormData.m_oProp.put (m_oLocalPreData.getKey (i), szVal1);			
						continue;
					}
					if (szVal.Equals ("@empty")) {
						oFormData.m_oProp.put (m_oLocalPreData.getKey (i), "");		
						continue;
					}
			}

			}catch(Exception e){
				// An exception ends the loop, so entries after the failing one are not written.
				App.e ("MasterForm.setFormData", e);
			}
		}
	}
}
