/*
 * Holds a geographic point with optional string properties, created on the first setProperty call;
 * accuracy is read from the "Accuracy" property, and copies and text output include all
 * properties.
 */
using System;

namespace PointManVS.model
{
	public class GeoPointPedigree : GeoPointEx
	{
		/// <summary>
		/// Null until setProperty first runs, so every reader checks it first.
		/// </summary>
		public PointManVS.utils.ListHash<string> m_oProperties;

		public GeoPointPedigree(double dLat, double dLon) : base(dLat, dLon)
		{
		}

		public GeoPointPedigree(GeoPointEx oGeoPoint) : base(oGeoPoint.getLat(), oGeoPoint.getLon(), oGeoPoint.getAltitude())
		{
		}

		public double getAccuracy()
		{
			if (m_oProperties != null)
			{
				string szAccuracy = m_oProperties.get("Accuracy");
				if (szAccuracy != null && szAccuracy.Length > 0)
				{
					try
					{
						return double.Parse(szAccuracy);
					}
					catch (Exception)
					{
					}
				}
			}
			// Reached with no properties, a missing or empty "Accuracy", or text double.Parse
			// rejects, such as "abc".
			return 0.0;
		}

		public override GeoPointEx Dup()
		{
			// Copies latitude, longitude and altitude, then re-adds each property in index order.
			GeoPointPedigree oPoint = new GeoPointPedigree((GeoPointEx) this);
			if (m_oProperties != null)
			{
				for (int t = 0; t < m_oProperties.size(); t++)
				{
					oPoint.setProperty(m_oProperties.getKey(t), m_oProperties.get(t));
				}
			}
			return oPoint;
		}

		public override string ToString()
		{
			string szText = "[Lat: " + getLat().ToString() + ", Lon: " + getLon().ToString();
			if (m_oProperties != null)
			{
				for (int t = 0; t < m_oProperties.size(); t++)
				{
					szText = (szText + ", " + m_oProperties.getKey(t)) + ": " + m_oProperties.get(t);
				}
			}
			return szText + "]";
		}

		public void setProperty(string szKey, string szValue)
		{
			if (m_oProperties == null)
			{
				m_oProperties = new PointManVS.utils.ListHash<string>();
			}
			m_oProperties.put(szKey, szValue);
		}
	}
}
