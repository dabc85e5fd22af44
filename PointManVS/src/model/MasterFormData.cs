/*
 * Wraps a form data placemark, reading its title and started flag once at construction, and keeps
 * a list of child placemarks that can be sorted by title.
 */
using System;
using System.Collections.Generic;
namespace PointManVS.model
{
	public class MasterFormData
	{
		public String m_szTitle = "";

		public bool m_bIsFormStarted;

		public List<PlaceMarkData> m_aChildData = new List<PlaceMarkData>();

		public PlaceMarkData m_oData;

		public MasterFormData (PlaceMarkData oData)
		{
			m_szTitle = oData.getProperty ("Form Data Title");
			m_bIsFormStarted = MasterFormData.isFormStarted (oData);
			m_oData = oData;
		}

		public static bool isFormStarted (PlaceMarkData oData)
		{			
			try {
				String szStat = oData.getProperty ("Form Status");
				if (szStat == null || szStat.Length == 0)
					return false;
				
				// A missing or empty status, Pending, or an exception all count as not started;
				// any other status counts as started.
				return !"Pending".Equals (szStat);
			} catch (Exception e) {
				App.e ("MasterFormData.isFormStarted", e);
			}
			return false;
		}

		public void sortFormChildData ()
		{
			m_aChildData.Sort (delegate (PlaceMarkData o1, PlaceMarkData o2) {
				return o1.getProperty ("Form Data Title").CompareTo (o2.getProperty ("Form Data Title"));
			});
		}
	}
}
