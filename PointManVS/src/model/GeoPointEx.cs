/*
 * A latitude/longitude point with an optional altitude, where GEOPOINT_BAD_ALT means no altitude
 * was given.
 */
using System.Collections.Generic;

namespace PointManVS.model
{
	public class GeoPointEx
	{
		private double m_dLat;
		private double m_dLon;
		private double m_dAlt;
		public const double GEOPOINT_BAD_ALT = 4.294967295e+009;
		public GeoPointEx(double dLat, double dLon, double dAlt)
		{
			m_dLat = dLat;
			m_dLon = dLon;
			m_dAlt = dAlt;
		}
		public GeoPointEx(double dLat, double dLon)
		{
			m_dLat = dLat;
			m_dLon = dLon;
			m_dAlt = GEOPOINT_BAD_ALT;
		}
		/// <summary>
		/// Fixed-point input in millionths of a degree: 45123456 becomes 45.123456; the d suffix
		/// forces floating division.
		/// </summary>
		public GeoPointEx(int nLatE6, int nLonE6)
		{
			m_dLat = nLatE6 / 1000000d;
			m_dLon = nLonE6 / 1000000d;
			m_dAlt = GEOPOINT_BAD_ALT;
		}
		public GeoPointEx(GeoPointEx p)
		{
			m_dLat = p.m_dLat;
			m_dLon = p.m_dLon;
			m_dAlt = p.m_dAlt;
		}
		public void setAltitude(double dAltitude)
		{
			m_dAlt = dAltitude;
		}
		public bool hasAltitude()
		{
			return (m_dAlt != GEOPOINT_BAD_ALT);
		}
		public double getAltitude()
		{
			return m_dAlt;
		}
		/// <summary>
		/// Unless a subclass overrides Equals, this matches only the same object instance, not
		/// another point with equal coordinates; null or no match returns -1.
		/// </summary>
		public int IndexOf(List<GeoPointEx> vp)
		{
			if (vp != null)
			{
				for (int i = 0; i < vp.Count; i++)
				{
					if (Equals(vp[i]))
					{
						return i;
					}
				}
			}
			return -1;
		}
		public virtual GeoPointEx Dup()
		{
			return new GeoPointEx(m_dLat, m_dLon, m_dAlt);
		}
		public override string ToString()
		{
			return "[Lat: " + m_dLat.ToString() + ", Lon: " + m_dLon.ToString() + "]";
		}
		public double getLat()
		{
			return m_dLat;
		}
		public double getLon()
		{
			return m_dLon;
		}
	};
}
