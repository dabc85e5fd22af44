/*
 * Builds a square hit box around a tap by offsetting the point by the margin each way; getGeoBBox
 * returns its corners as min/max bounds.
 */
namespace PointManVS.model
{

    public class TapHit
    {
        public GeoPointEx m_oClick;
        public GeoPointEx m_oBBox1;
        public GeoPointEx m_oBBox2;
        public TapHit(GeoPointEx p1, double dHitMargin)
        {
            double dLon1 = p1.getLon() - dHitMargin;
            double dLat1 = p1.getLat() - dHitMargin;
            double dLon2 = p1.getLon() + dHitMargin;
            double dLat2 = p1.getLat() + dHitMargin;

            m_oClick = p1;
            // GeoPointEx takes latitude first; lon 10, lat 20, margin 0.5 gives corners (19.5,
            // 9.5) and (20.5, 10.5).
            m_oBBox1 = new GeoPointEx(dLat1, dLon1);
            m_oBBox2 = new GeoPointEx(dLat2, dLon2);
        }

        public GeoBBox getGeoBBox()
        {
            return new GeoBBox{m_nLonMin = m_oBBox1.getLon(), m_nLatMin = m_oBBox1.getLat(), m_nLonMax = m_oBBox2.getLon(), m_nLatMax = m_oBBox2.getLat()};
        }
    }
}
