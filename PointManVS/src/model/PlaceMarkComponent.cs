/*
 * A data holder for one placemark component, keeping its UUID, name, style, geometry type and
 * report ID, with an optional list of new property names.
 */
using System;

namespace PointManVS.model
{
	public class PlaceMarkComponent
	{
		public String m_szComponentUUID; //component UUID in the url path (place mark geometry's refID)
		public String m_szComponentName;
		public GeoStyle m_oStyle;
		public int m_nGeoType; //one of GEO_TYPE_LINE,GEO_TYPE_POLYGON,GEO_TYPE_POINT
		public string m_szReportID;

		String[] m_aNewProps;

		public PlaceMarkComponent (String szComponentUUID, String szComponentName, GeoStyle oStyle, int nGeoType, string szReportID)
		{
			m_szComponentUUID = szComponentUUID;
			m_szComponentName = szComponentName;
			m_oStyle = oStyle;
			m_nGeoType = nGeoType;
			m_szReportID = szReportID;
		}

		/// <summary>
		/// Chains to the first constructor, then stores the new property names; if only the first
		/// constructor is used, getNewProperties returns null.
		/// </summary>
		public PlaceMarkComponent (String szComponentUUID, String szComponentName, GeoStyle oStyle, int nGeoType, string[] aNewProps, string szReportID) : this (szComponentUUID, szComponentName, oStyle, nGeoType, szReportID)
		{
			m_aNewProps = aNewProps;						
		}

		public String[] getNewProperties ()
		{
			return m_aNewProps;
		}
	}
}
