/*
 * Maps between geographic points and web-map tile indices on the spherical Mercator grid, which
 * uses 256-pixel tiles. The point overload of getTile finds which tile holds a longitude and
 * latitude at a zoom level. The index overload starts from a known column and a row counted from
 * the north. Both build a tile with an ID from buildTileID and two corner points that bound the
 * tile in degrees. The bounds are computed on rows counted from the south, so each overload flips
 * the row once.
 */
using System;

namespace PointManVS.model
{

	//http://www.maptiler.org/google-maps-coordinates-tile-bounds-projection/#10
	public class LayerMapTile
	{
		public string m_szTileID;
		public int m_nX;
		public int m_nY;
		public int m_nZ;
		/// <summary>
		/// Set only by getTile: m_oBBox1 is the north-west corner and m_oBBox2 the south-east
		/// corner, each given as latitude then longitude.
		/// </summary>
		public GeoPointEx m_oBBox1;
		public GeoPointEx m_oBBox2;
		public string m_oImageFile; //name of the file

		public const int MAX_ZOOM = 22; //http://wiki.openstreetmap.org/wiki/Zoom_levels

		private const double TILE_SIZE = 256.0;
		private const double INITIAL_RESOLUTION = 156543.03392804097; //(2 * Math.PI * 6378137) / TILE_SIZE; 
		private const double ORIGIN_SHIFT = 2.0037508342789244E7; //2 * Math.PI * 6378137 / 2.0; // 20037508.342789244

		private LayerMapTile(int x, int y, int z)
		{
			m_szTileID = buildTileID(x, y, z);
			m_nX = x;
			m_nY = y;
			m_nZ = z;
		}

		/// <summary>
		/// Joins zoom, column and row with underscores, e.g. z 3, x 2, y 5 gives 3_2_5.
		/// </summary>
		public static string buildTileID(int x, int y, int z)
		{
			return z + "_" + x + "_" + y;
		}

		public static LayerMapTile getTile(GeoPointEx p1, int nZoom)
		{
			double z = nZoom;
			double resolution = Math.Pow(2, z);

			double mx = (p1.getLon() * ORIGIN_SHIFT) / 180.0;
			double tmp = (Math.PI / 360.0) * (90.0 + p1.getLat());
			double my = Math.Log(Math.Tan(tmp)) / (Math.PI / 180.0);
			my = (my * ORIGIN_SHIFT) / 180.0;

			double res = INITIAL_RESOLUTION / resolution;
			double px = (mx + ORIGIN_SHIFT) / res;
			double py = (my + ORIGIN_SHIFT) / res;


			// Ceiling minus one puts a pixel lying exactly on a tile edge into the lower tile: at
			// zoom 0 the point 0,0 gives px 128, so ceil(0.5)-1 = 0, and px 256 also gives 0.
			int tx = (int)((Math.Ceiling((px / TILE_SIZE)) - 1));
			int ty = (int)((Math.Ceiling((py / TILE_SIZE)) - 1));

			int x = tx;
			// Flips the south-origin row to the north-origin row that is stored; at zoom 1, ty 1
			// becomes y 0.
			int y = (int) (resolution - 1) - ty;


			double dMinX1 = tx * TILE_SIZE * res - ORIGIN_SHIFT;
			double dMinY1 = ty * TILE_SIZE * res - ORIGIN_SHIFT;

			double dMaxX1 = (tx + 1) * TILE_SIZE * res - ORIGIN_SHIFT;
			double dMaxY1 = (ty + 1) * TILE_SIZE * res - ORIGIN_SHIFT;

			double x1 = dMinX1 / ORIGIN_SHIFT * 180.0;
			double y1 = dMinY1 / ORIGIN_SHIFT * 180.0;
			y1 = 180.0 / Math.PI * (2d * Math.Atan(Math.Exp(y1 * Math.PI / 180.0)) - Math.PI / 2d);

			double x2 = dMaxX1 / ORIGIN_SHIFT * 180.0;
			double y2 = dMaxY1 / ORIGIN_SHIFT * 180.0;
			y2 = 180.0 / Math.PI * (2d * Math.Atan(Math.Exp(y2 * Math.PI / 180.0)) - Math.PI / 2d);

			LayerMapTile tile = new LayerMapTile(x, y, nZoom);
			tile.m_oBBox1 = new GeoPointEx(y2, x1);
			tile.m_oBBox2 = new GeoPointEx(y1, x2);
			return tile;
		}

		public static LayerMapTile getTile(int x, int y, int nZoom)
		{
			double z = nZoom;
            double dYZoomPie = Math.Pow(2, z);
			double res = INITIAL_RESOLUTION / dYZoomPie;
			int tx = x;
			int ty = y;

			int x1 = tx;
			// Flips the given north-origin row to the south-origin row that the bounds math uses;
			// at zoom 1, y 0 gives 1.
			int y1 = (int)((-1) * (ty - (dYZoomPie - 1))); 

			double dMinX1 = x1 * TILE_SIZE * res - ORIGIN_SHIFT;
			double dMinY1 = y1 * TILE_SIZE * res - ORIGIN_SHIFT;

			double dMaxX1 = (x1 + 1) * TILE_SIZE * res - ORIGIN_SHIFT;
			double dMaxY1 = (y1 + 1) * TILE_SIZE * res - ORIGIN_SHIFT;

			double cx1 = dMinX1 / ORIGIN_SHIFT * 180.0;
			double cy1 = dMinY1 / ORIGIN_SHIFT * 180.0;
			cy1 = 180.0 / Math.PI * (2d * Math.Atan(Math.Exp(cy1 * Math.PI / 180.0)) - Math.PI / 2d);

			double cx2 = dMaxX1 / ORIGIN_SHIFT * 180.0;
			double cy2 = dMaxY1 / ORIGIN_SHIFT * 180.0;
			cy2 = 180.0 / Math.PI * (2d * Math.Atan(Math.Exp(cy2 * Math.PI / 180.0)) - Math.PI / 2d);

			LayerMapTile tile = new LayerMapTile(x, y, nZoom);
			tile.m_oBBox1 = new GeoPointEx(cy2, cx1);
			tile.m_oBBox2 = new GeoPointEx(cy1, cx2);
			return tile;
		}
	}
}
