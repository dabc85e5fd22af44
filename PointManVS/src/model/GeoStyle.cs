/*
 * Drawing style for points, lines and polygons, keyed by ID, with default radius, widths and
 * 32-bit colors.
 */
namespace PointManVS.model
{
	public class GeoStyle
	{
		public string m_szID;
		
		public bool m_bIsStyleAwsDD;
		public double m_nPointRadius = 6;
		public double m_nPointStrokeWidth = 2;
		public uint m_nPointFillColor = 0xffffffff;
		public uint m_nPointStrokeColor = 0xff000000;
		public double m_nLineStrokeWidth = 3;
		public uint m_nLineStrokeColor = 0xffffffff;
		public double m_nPolyStrokeWidth = 2;
		public uint m_nPolyFillColor = 0xffffffff;
		public uint m_nPolyStrokeColor = 0xffffffff;
		public string m_szIconUrl = "";
		public GeoStyle(string szID)
		{
			m_szID = szID;
		}
		public GeoStyle(string szID, uint nColor)
		{
			m_szID = szID;
			m_nPointFillColor = nColor;
			m_nLineStrokeColor = nColor;
			// Keeps the low 24 bits of nColor and sets the top byte to 0x4c. XOR equals OR here
			// because that byte was just cleared. Example: 0xffff0000 becomes 0x4cff0000.
			m_nPolyFillColor = ((nColor & 0xffffff) ^ 0x4c000000);
			m_nPolyStrokeColor = nColor;
		}
	};
}
