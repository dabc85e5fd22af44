/*
 * Stores a longitude/latitude box; inEnvelope uses strict comparisons, so boxes that only touch at
 * an edge don't overlap, and null returns false.
 */
namespace PointManVS.model
{
	public class GeoBBox
	{
		public double m_nLonMin;
		public double m_nLatMin;
		public double m_nLonMax;
		public double m_nLatMax;
		public bool inEnvelope(GeoBBox o)
		{
			if (o == null)
			{
				return false;
			}
			return ((m_nLonMin < o.m_nLonMax) && (m_nLonMax > o.m_nLonMin) && (m_nLatMin < o.m_nLatMax) && (m_nLatMax > o.m_nLatMin));
		}
	};
}
