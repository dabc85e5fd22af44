/*
 * Static geometry helpers for latitude/longitude points (GeoPointEx, read through getLat and
 * getLon) and for flat screen or grid coordinates. Ground measures (lengths, perimeters, circle
 * and triangle sizes, the scale factors of the GeoPointEx PolyArea) all funnel through
 * DistanceBetween into distanceBetween and computeDistanceAndBearing, an iterative ellipsoid
 * solution that returns meters. Polygon area and centroid work on parallel X/Y arrays through the
 * shoelace-style helpers; PolyCentroid chains PolyArea, IsPolyClockwise and PolyCentroidCx/Cy,
 * passing the signed area along. No mutable state is shared, and every output array must be
 * allocated by the caller at the right size. GetSiteCalibration2D fits a 2D similarity transform
 * by least squares with MathNet and returns it as a Helmert projection string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.Locations;
using PointManVS.model;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PointManVS.utils
{
    public class GeoUtils
    {
        // max points for a circle
        public const int CIRCLE_POINTS = 30;

        /// <summary>
        /// Appends CIRCLE_POINTS + 1 points (31) to vp, tracing an ellipse around p whose two
        /// semi-axes, in degrees, both span dRadiusInMeters on the ground. The last point repeats
        /// the angle-0 point, so the ring is closed.
        /// </summary>
        public static void BuildCirclePoints(double dRadiusInDegrees, double dRadiusInMeters, GeoPointEx p, List<GeoPointEx> vp)
        {
            // Null input adds nothing to vp and does not throw.
            if (p == null || vp == null)
                return;

            int nCirclePoints = CIRCLE_POINTS;

            double dRadiusInMeter_1 = p.getLat();
            double dRadiusInMeter_2 = p.getLat();

            float[] afDistance_1 = new float[1];
            float[] afDistance_2 = new float[1];

            // Measures in meters how far a step of dRadiusInDegrees reaches along the first
            // coordinate (afDistance_1) and along the second (afDistance_2), starting from the
            // point given by the two locals. One-element arrays ask distanceBetween for the
            // distance only.
            distanceBetween(dRadiusInMeter_1, dRadiusInMeter_2, dRadiusInMeter_1 + dRadiusInDegrees, dRadiusInMeter_2, afDistance_1);
            distanceBetween(dRadiusInMeter_1, dRadiusInMeter_2, dRadiusInMeter_1, dRadiusInMeter_2 + dRadiusInDegrees, afDistance_2);

            // Ratio of wanted meters to measured meters; e.g. a 500 m radius with a 1° step
            // measuring 111000 m gives 500 / 111000 ≈ 0.0045.
            double dSphericalRadius_1 = dRadiusInMeters / afDistance_1[0];
            double dSphericalRadius_2 = dRadiusInMeters / afDistance_2[0];

            // Scaling the degree radius by each ratio gives the ellipse semi-axis in degrees for
            // that axis; with the numbers above, 1 × 0.0045 ≈ 0.0045°.
            double dWorldRadius_1 = dRadiusInDegrees * dSphericalRadius_1;
            double dWorldRadius_2 = dRadiusInDegrees * dSphericalRadius_2;

            // Quadrant boundaries at 90°, 180° and 270°, used to fold each bearing before the
            // arctangent and to unfold it afterwards.
            double t1 = Math.PI / 2;
            double t2 = Math.PI;
            double t3 = t1 + t2;

            // Angular step between points: 2π / 30, i.e. 12°.
            double dBearing, dAlpha, dAngle = 2 * Math.PI / nCirclePoints;

            // calculate points
            double dX, dY;

            for (int n = 0; n < nCirclePoints; n++)
            {
                dBearing = dAngle * n;

                // Folds the bearing so that tan(dAlpha) has the same magnitude as tan(dBearing);
                // e.g. 120° gives 90 − 30 = 60°, and 210° gives 30°.
                if (dBearing >= t3)
                {
                    dAlpha = (t3 - (dBearing - t3));
                }
                else if (dBearing >= t2)
                {
                    dAlpha = (dBearing - t2);
                }
                else if (dBearing >= t1)
                {
                    dAlpha = (t1 - (dBearing - t1));
                }
                else
                {
                    dAlpha = dBearing;
                }

                double b = dRadiusInDegrees * Math.Sin(dAlpha);
                double a = dRadiusInDegrees * Math.Cos(dAlpha);

                // The ratio b / a is tan(dAlpha), so the radius cancels out of m. That is why
                // overwriting dRadiusInDegrees at the end of each pass does not change later
                // angles. m is the angle with the tangent stretched by the ratio of the two axis
                // scales.
                double m = Math.Atan((b * dSphericalRadius_1) / (a * dSphericalRadius_2));

                // Unfolds m back into the bearing's quadrant: 120° becomes 180° − m, 210° becomes
                // 180° + m, and 300° becomes 360° − m. With equal axis scales each point lands
                // exactly at its bearing.
                if (dBearing >= t3)
                {
                    m = t3 + (t1 - m);
                }
                else if (dBearing >= t2)
                {
                    m = t2 + m;
                }
                else if (dBearing >= t1)
                {
                    m = t1 + (t1 - m);
                }

                // Polar radius of an ellipse whose semi-axis along cos(m) is dWorldRadius_2 and
                // along sin(m) is dWorldRadius_1: r = AB / √((B cos m)² + (A sin m)²).
                dRadiusInDegrees = (dWorldRadius_2 * dWorldRadius_1) / Math.Sqrt(Math.Pow(dWorldRadius_1 * Math.Cos(m), 2) + Math.Pow(dWorldRadius_2 * Math.Sin(m), 2));

                // Angles run counterclockwise from the +longitude direction, with longitude as x
                // and latitude as y.
                dX = p.getLon() + dRadiusInDegrees * Math.Cos(m);
                dY = p.getLat() + dRadiusInDegrees * Math.Sin(m);

                vp.Add(new GeoPointEx(dY, dX));
            }

            // At m = 0 the radius reduces to dWorldRadius_2, so this closing point equals the n =
            // 0 point.
            dRadiusInDegrees = (dWorldRadius_2 * dWorldRadius_1) / Math.Sqrt(Math.Pow(dWorldRadius_1 * Math.Cos(0), 2) + Math.Pow(dWorldRadius_2 * Math.Sin(0), 2));
            dX = p.getLon() + dRadiusInDegrees * Math.Cos(0);
            dY = p.getLat() + dRadiusInDegrees * Math.Sin(0);

            vp.Add(new GeoPointEx(dY, dX));
        }

        /// <summary>
        /// Writes an ellipse inscribed in bbox [left, top, right, bottom] into circle as x/y pairs.
        /// circle must hold at least (CIRCLE_POINTS + 1) × 2 = 62 floats, because the closing point
        /// goes into the last pair.
        /// </summary>
        public static void BuildCirclePoints(float[] bbox, float[] circle)
        {
            if (bbox == null || circle == null)
                return;

            int i, nCirclePoints = CIRCLE_POINTS;

            float dBBoxLeft = bbox[0];
            float dBBoxTop = bbox[1];
            float dBBoxRight = bbox[2];
            float dBBoxBottom = bbox[3];

            // Half-width and half-height of the box. For bbox 0, 0, 100, 50 these give radii 50
            // and 25 and an origin of (50, 25).
            double dXRadius = (dBBoxRight - dBBoxLeft) / 2;
            double dYRadius = (dBBoxBottom - dBBoxTop) / 2;

            double dXOrigin = dBBoxRight - dXRadius;
            double dYOrigin = dBBoxBottom - dYRadius;

            double dAngle = 2 * Math.PI / nCirclePoints;

            double dX = 0, dY = 0, dDistance;

            for (i = 0; i < nCirclePoints; ++i)
            {
                double dAlpha = dAngle * i;

                // Polar radius of the ellipse at dAlpha. With the box above, 0° gives 1250 / 25 =
                // 50, i.e. (100, 25), and 90° gives 1250 / 50 = 25, i.e. (50, 50). The points are
                // evenly spaced in polar angle, not in arc length.
                dDistance = dXRadius * dYRadius / Math.Sqrt(Math.Pow(dYRadius * Math.Cos(dAlpha), 2) + Math.Pow(dXRadius * Math.Sin(dAlpha), 2));

                dX = dXOrigin + dDistance * Math.Cos(dAlpha);
                dY = dYOrigin + dDistance * Math.Sin(dAlpha);

                circle[i * 2 + 0] = (float)dX;
                circle[i * 2 + 1] = (float)dY;
            }

            dDistance = dXRadius * dYRadius / Math.Sqrt(Math.Pow(dYRadius * Math.Cos(0), 2) + Math.Pow(dXRadius * Math.Sin(0), 2));

            dX = dXOrigin + dDistance * Math.Cos(0);
            dY = dYOrigin + dDistance * Math.Sin(0);

            // Stores the angle-0 point again in slot 30, closing the ring.
            i = nCirclePoints;
            circle[i * 2 + 0] = (float)dX;
            circle[i * 2 + 1] = (float)dY;
        }

        /// <summary>
        /// Finds where the 45° and 225° rays meet the ellipse inscribed in bbox and writes those
        /// two corners into inner. inner[0..1] is the larger-x/larger-y corner, which is the
        /// opposite order to bbox's left/top first; inner needs four floats.
        /// </summary>
        public static void BuildCircleInnerBBox(float[] bbox, float[] inner, float dMargin)
        {
            if (bbox == null || inner == null)
                return;

            float dBBoxLeft = bbox[0];
            float dBBoxTop = bbox[1];
            float dBBoxRight = bbox[2];
            float dBBoxBottom = bbox[3];

            double dXRadius = (dBBoxRight - dBBoxLeft) / 2;
            double dYRadius = (dBBoxBottom - dBBoxTop) / 2;

            double dXOrigin = dBBoxRight - dXRadius;
            double dYOrigin = dBBoxBottom - dYRadius;

            double dX, dY, dAngle = Math.PI / 4;
            double dDistance;

            dAngle = Math.PI / 4;
            // For bbox 0, 0, 100, 50 the distance is 1250 / √(312.5 + 1250) ≈ 31.62, giving the
            // corner (72.36, 47.36). The 225° corner is the mirror point (27.64, 2.64).
            dDistance = dXRadius * dYRadius / Math.Sqrt(Math.Pow(dYRadius * Math.Cos(dAngle), 2) + Math.Pow(dXRadius * Math.Sin(dAngle), 2));

            dX = dXOrigin + dDistance * Math.Cos(dAngle);
            dY = dYOrigin + dDistance * Math.Sin(dAngle);

            // dMargin is added to the larger corner and subtracted from the smaller one, so a
            // positive margin widens the rectangle on every side.
            inner[0] = (float)dX + dMargin;
            inner[1] = (float)dY + dMargin;

            dAngle = Math.PI / 4 + Math.PI;
            dDistance = dXRadius * dYRadius / Math.Sqrt(Math.Pow(dYRadius * Math.Cos(dAngle), 2) + Math.Pow(dXRadius * Math.Sin(dAngle), 2));

            dX = dXOrigin + dDistance * Math.Cos(dAngle);
            dY = dYOrigin + dDistance * Math.Sin(dAngle);

            inner[2] = (float)dX - dMargin;
            inner[3] = (float)dY - dMargin;
        }

        /// <summary>
        /// Returns the point reached by moving dDistanceInMeters from p along azimuth dAzimuth,
        /// given in degrees clockwise from north. It uses great-circle formulas on a sphere, not
        /// the ellipsoid used by distanceBetween. Null p gives null.
        /// </summary>
        public static GeoPointEx GetDistancePoint(GeoPointEx p, double dAzimuth, double dDistanceInMeters)
        {
            if (p == null)
                return null;

            // Sphere radius in meters, equal to the WGS84 equatorial radius.
            double R = 6378137;
            double brng = ToRadians(dAzimuth);
            double lat1 = ToRadians(p.getLat());
            double lon1 = ToRadians(p.getLon());
            
            // Destination latitude from the angular distance d / R; e.g. 1000 m gives about
            // 0.000157 rad.
            double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(dDistanceInMeters / R) + Math.Cos(lat1) * Math.Sin(dDistanceInMeters / R) * Math.Cos(brng));
            // Adds the longitude change to lon1 in place. The sum is not wrapped, so results near
            // the antimeridian can fall outside ±180°.
            lon1 += Math.Atan2(Math.Sin(brng) * Math.Sin(dDistanceInMeters / R) * Math.Cos(lat1), Math.Cos(dDistanceInMeters / R) - Math.Sin(lat1) * Math.Sin(lat2));

            return new GeoPointEx(ToDegrees(lat2), ToDegrees(lon1));
        }

        /// <summary>
        /// Writes into vertx/verty (each needs four slots) a quadrilateral that surrounds segment
        /// (px1, py1)–(px2, py2) by dBufferMargin. The result is suited to IsPointInPoly with nvert
        /// = 4.
        /// </summary>
        public static void GetLineBuffer(double px1, double py1, double px2, double py2, double dBufferMargin, double[] vertx, double[] verty)
        {
            double x_max = Math.Max(px1, px2);
            double y_max = Math.Max(py1, py2);

            double a, g, b, h, c, i, d, f;

            // Sorts the ends by x so that the *_max1 values belong to the end with the larger x.
            // When px1 equals px2, px1 is taken as that end.
            double x_min = (px1 == x_max) ? px2 : px1;
            double y_min = (px1 == x_max) ? py2 : py1;
            double x_max1 = (px1 == x_max) ? px1 : px2;
            double y_max1 = (px1 == x_max) ? py1 : py2;

            // Steep segment (|dy| > |dx|): the corners are offset sideways in x and pushed past
            // each end in y. y_max1 == y_max means the right-hand end is the higher one, or level
            // with the other.
            if (Math.Abs(y_max1 - y_min) > Math.Abs(x_max1 - x_min))
            {
                // E.g. (0,0)–(2,10) with margin 1 gives (1,−1), (−1,−1), (1,11), (3,11).
                if (y_max1 == y_max)
                {
                    a = x_min + dBufferMargin;
                    g = y_min - dBufferMargin;

                    b = x_min - dBufferMargin;
                    h = y_min - dBufferMargin;

                    c = x_max1 - dBufferMargin;
                    i = y_max1 + dBufferMargin;

                    d = x_max1 + dBufferMargin;
                    f = y_max1 + dBufferMargin;
                }
                else
                {
                    a = x_min - dBufferMargin;
                    g = y_min + dBufferMargin;

                    b = x_min + dBufferMargin;
                    h = y_min + dBufferMargin;

                    c = x_max1 + dBufferMargin;
                    i = y_max1 - dBufferMargin;

                    d = x_max1 - dBufferMargin;
                    f = y_max1 - dBufferMargin;
                }
            }
            else
            {
                // Shallow segment: both branches give the same corners. E.g. (0,0)–(10,2) with
                // margin 1 gives (−1,−1), (−1,1), (11,3), (11,1).
                if (y_max1 == y_max)
                {
                    a = x_min - dBufferMargin;
                    g = y_min - dBufferMargin;

                    b = x_min - dBufferMargin;
                    h = y_min + dBufferMargin;

                    c = x_max1 + dBufferMargin;
                    i = y_max1 + dBufferMargin;

                    d = x_max1 + dBufferMargin;
                    f = y_max1 - dBufferMargin;
                }
                else
                {
                    a = x_min - dBufferMargin;
                    g = y_min - dBufferMargin;

                    b = x_min - dBufferMargin;
                    h = y_min + dBufferMargin;

                    c = x_max1 + dBufferMargin;
                    i = y_max1 + dBufferMargin;

                    d = x_max1 + dBufferMargin;
                    f = y_max1 - dBufferMargin;
                }
            }

            vertx[0] = a;
            vertx[1] = b;
            vertx[2] = c;
            vertx[3] = d;

            verty[0] = g;
            verty[1] = h;
            verty[2] = i;
            verty[3] = f;
        }
		
        /// <summary>
        /// Even-odd ray-crossing test: counts how many polygon edges a ray from (testx, testy)
        /// toward +x crosses, and an odd count means inside. Points exactly on an edge may fall
        /// either way.
        /// </summary>
        public static bool IsPointInPoly (int nvert, int[] vertx, int[] verty, int testx, int testy) 
        {
			int i, j = 0;
			bool c = false;
			
			// j trails i, so the first edge tested runs from the last vertex back to vertex 0 and
			// the ring closes without repeating a point.
			for (i = 0, j = nvert-1; i < nvert; j = i++) {
				// The first test needs the two y values to lie on opposite sides of testy, so they
				// differ and the division never divides by zero. In this int overload the division
				// truncates toward zero.
				if ( ((verty[i]>testy) != (verty[j]>testy)) && (testx < (vertx[j]-vertx[i]) * (testy-verty[i]) / (verty[j]-verty[i]) + vertx[i]) )
					c = !c;
			}
			
			return c;
		}

		/// <summary>
		/// Same crossing test as the int overload, but the edge crossing x is computed without
		/// truncation.
		/// </summary>
		public static bool IsPointInPoly (int nvert, double[] vertx, double[] verty, double testx, double testy) 
		{
			int i, j = 0;
			bool c = false;
			
			for (i = 0, j = nvert-1; i < nvert; j = i++) {
				if ( ((verty[i]>testy) != (verty[j]>testy)) && (testx < (vertx[j]-vertx[i]) * (testy-verty[i]) / (verty[j]-verty[i]) + vertx[i]) )
					c = !c;
			}
			
			return c;
		}
		
		/// <summary>
		/// Plain Euclidean distance. dx * dx is computed in int, so a difference beyond about 46340
		/// overflows before the square root is taken.
		/// </summary>
		public static double Distance(int x1, int y1, int x2, int y2)
		{
			int dx = x2 - x1;
			int dy = y2 - y1;
			return Math.Sqrt(dx * dx + dy * dy);			
		}
		
		public static double Distance(double x1, double y1, double x2, double y2)
		{
			double dx = x2 - x1;
			double dy = y2 - y1;
			return Math.Sqrt(dx * dx + dy * dy);			
		}
		
		/// <summary>
		/// Each axis difference is scaled first, which turns, for example, degree differences into
		/// meters when given meters-per-degree factors.
		/// </summary>
		public static double Distance(double x1, double y1, double x2, double y2, double dScaleX, double dScaleY)
		{
			double dx = (x2 - x1) * dScaleX;
			double dy = (y2 - y1) * dScaleY;
			return Math.Sqrt(dx * dx + dy * dy);			
		}
		
		/// <summary>
		/// Ground distance in meters between two GeoPointEx, from the ellipsoid solver, with float
		/// precision. Null input gives 0.
		/// </summary>
		public static double DistanceBetween(GeoPointEx p1, GeoPointEx p2)
		{
			if (p1 == null || p2 == null)
				return 0;

            float[] af_Dist = new float[1];

            // calc distance
            distanceBetween(p1.getLat(), p1.getLon(), p2.getLat(), p2.getLon(), af_Dist);

			return af_Dist[0];		
		}
		
		/** 
		 * Calculate Point Height (mountain height)
		 * dElevationAngleDegrees: Point elevation angle to mountain in degrees.
		 * dFlatDistance: Flat distance to mountain in meters.
		 */		
		public static double Height(double dElevationAngleDegrees, double dFlatDistance)
		{
		    // Opposite side of a right triangle: 45° and 100 m give 100 m, 30° and 100 m give
		    // about 57.7 m.
		    return Math.Tan(ToRadians(dElevationAngleDegrees)) * dFlatDistance;
		}
		
		/**
		 * Converts degrees to radians.  
		 */
		public static double ToRadians(double dAngle) 
		{
		    return (Math.PI / 180) * dAngle; 
		}
		
		/**
		 * Converts radians to degrees.  
		 */
		public static double ToDegrees(double dRadians) 
		{
		    return (180 / Math.PI) * dRadians;
		}
		
		private static double ToMeters(double dFeet)
		{
		    // 328.08399 ft / 3.2808399 = 100 m.
		    double METER_TO_FEET_CONSTANT = 3.2808399; // ft
		    return dFeet / METER_TO_FEET_CONSTANT;
		}

        private static double ToArcSeconds(double dRadians)
        {
            // The factor is 180 × 3600 / π, so 0.001 rad gives about 206.26 arcseconds.
            return dRadians * 206264.80624709636;
        }

        /// <summary>
        /// Treats the ground distance from pCenter to p as the radius and returns a flat circle
        /// area in m²; R = 100 m gives about 31416 m².
        /// </summary>
        public static double CircleArea(GeoPointEx pCenter, GeoPointEx p)
		{
			if (pCenter == null || p == null)
				return 0;
			
			double R = DistanceBetween(pCenter, p);
			
			return Math.PI * R * R;
		}

        /// <summary>
        /// 2πR with R measured on the ground; R = 100 m gives about 628.3 m.
        /// </summary>
        public static double CircleCircumference(GeoPointEx pCenter, GeoPointEx p)
        {
            if (pCenter == null || p == null)
                return 0;

            double R = DistanceBetween(pCenter, p);

            return Math.PI * (2 * R);
        }

        /// <summary>
        /// Adds the ground distances of consecutive pairs only, with no edge from the last point
        /// back to the first. The whole outline is counted only when the list repeats its first
        /// point at the end. Fewer than three points give 0.
        /// </summary>
        public static double PolyPerimeter(List<GeoPointEx> vp)
        {
            if (vp == null || vp.Count < 3)
                return 0;

            GeoPointEx p1 = vp[0], p2 = null;

            double dPerm = 0;

            for (int i = 1; i < vp.Count; ++i)
            {
                p2 = vp[i];

                dPerm += GeoUtils.DistanceBetween(p1, p2);

                p1 = p2;
            }

            return dPerm;
        }

        /// <summary>
        /// Length in meters of the open polyline through vp in list order. Fewer than two points
        /// give 0.
        /// </summary>
        public static double LineDistance(List<GeoPointEx> vp)
        {
            if (vp == null || vp.Count < 2)
                return 0;

            GeoPointEx p1 = vp[0], p2 = null;

            double dDistance = 0;

            for (int i = 1; i < vp.Count; ++i)
            {
                p2 = vp[i];

                dDistance += GeoUtils.DistanceBetween(p1, p2);

                p1 = p2;
            }

            return dDistance;
        }

        /**
		 * returns the area of triangle based on vertices given.
		 */
		public static double TriangleArea(GeoPointEx p1, GeoPointEx p2, GeoPointEx p3)
		{
		    if (p1 == null || p2 == null || p3 == null)
				return 0;
			
		    double dist_0_1 = DistanceBetween(p1, p2);
		    double dist_1_2 = DistanceBetween(p2, p3);
		    double dist_0_2 = DistanceBetween(p3, p1);
				
		    // calculate the semiperimeter  
		    double s = 0.5 * (dist_0_1 + dist_1_2 + dist_0_2);
		    // Heron's formula on the three ground side lengths; sides 3, 4 and 5 give s = 6 and
		    // √(6·3·2·1) = 6. With nearly collinear points, float rounding can make the product
		    // slightly negative, and Math.Sqrt then returns NaN.
		    return Math.Sqrt(s * (s - dist_0_1) * (s - dist_1_2) * (s - dist_0_2));
		}

        /// <summary>
        /// Flat-earth area in m²: it measures meters per degree along the bounding box's edges,
        /// rescales every vertex by those factors and applies the array shoelace PolyArea. The same
        /// ring rules apply as there: the closing point must be repeated in the list.
        /// </summary>
        public static double PolyArea(List<GeoPointEx> vp)
        {
            if (vp == null || vp.Count < 3)
                return 0;
            
            int nCount = vp.Count;

            GeoPointEx p = vp[0];

            double x = p.getLon();
            double y = p.getLat();

            double dbxMax = x, dbyMax = y, dbxMin = x, dbyMin = y;

            for (int i = 1; i < nCount; ++i)
            {
                p = vp[i];

                x = p.getLon();
                y = p.getLat();

                dbxMax = Math.Max(dbxMax, x);
                dbyMax = Math.Max(dbyMax, y);

                dbxMin = Math.Min(dbxMin, x);
                dbyMin = Math.Min(dbyMin, y);
            }

            // bounding rect
            double dHeight = dbyMax - dbyMin;
            double dWidth = dbxMax - dbxMin;

            // pNorth→pSouth runs down the box's maximum-longitude edge (its height) and
            // pNorth→pEast runs along its maximum-latitude edge (its width).
            GeoPointEx pNorth = new GeoPointEx(dbyMax, dbxMax);

            GeoPointEx pSouth = new GeoPointEx(dbyMin, dbxMax);
            GeoPointEx pEast = new GeoPointEx(dbyMax, dbxMin);

            double dDistance1 = GeoUtils.DistanceBetween(pNorth, pSouth);
            double dDistance2 = GeoUtils.DistanceBetween(pNorth, pEast);

            // Meters per degree on each axis. If every point shares one latitude or one longitude,
            // both the distance and the extent are zero and the scale becomes NaN.
            double dScaleY = dDistance1 / dHeight;
            double dScaleX = dDistance2 / dWidth;

            double[] vD1_X = new double[nCount];
            double[] vD1_Y = new double[nCount];

            for (int i = 0; i < nCount; ++i)
            {
                p = vp[i];

                // Converts the absolute coordinates, not offsets, into meters. The shoelace sum
                // does not depend on where the origin is.
                vD1_Y[i] = p.getLat() * dScaleY;
                vD1_X[i] = p.getLon() * dScaleX;
            }

            // calc area from distance
            return GeoUtils.PolyArea(vD1_X, vD1_Y, nCount);
        }

        /// <summary>
        /// Shoelace-style sign test with longitude as x and latitude as y, summed over consecutive
        /// pairs (j is always i − 1) without wrapping, so a closed ring should repeat its first
        /// point. A positive sum means clockwise. Fewer than three points give false.
        /// </summary>
        public static bool IsPolyClockwise(List<GeoPointEx> vp)
        {
            if (vp == null || vp.Count < 3)
                return false;

            double sum = 0.0;

            int nCount = vp.Count;
            GeoPointEx p1, p2;

            int j = 0;

            for (int i = 1; i < nCount; i++)
            {
                p1 = vp[j];

                j++;

                p2 = vp[i];

                // For (lon,lat) (0,0)→(0,1)→(1,1)→(1,0)→(0,0) the terms are 0, 2, 0 and 0, so the
                // sum is 2 and the ring is clockwise.
                sum += (p2.getLon() - p1.getLon()) * (p2.getLat() + p1.getLat());
            }

            return (sum > 0.0);
        }

        /**
         * Find bounding vertizes and retrieve the polygon center
         */
        public static GeoPointEx BoundingCenter(List<GeoPointEx> vp)
        {
            // Center of the bounding box of vp, which may lie outside a concave polygon. Fewer
            // than two points give null.
            if (vp == null || vp.Count < 2)
                return null;

            int nCount = vp.Count;

            GeoPointEx p = vp[0];

            double x = p.getLon();
            double y = p.getLat();

            double dbxMax = x, dbyMax = y, dbxMin = x, dbyMin = y;

            for (int i = 1; i < nCount; ++i)
            {
                p = vp[i];

                x = p.getLon();
                y = p.getLat();

                dbxMax = Math.Max(dbxMax, x);
                dbyMax = Math.Max(dbyMax, y);

                dbxMin = Math.Min(dbxMin, x);
                dbyMin = Math.Min(dbyMin, y);
            }

            // bounding rect
            double dHeight = dbyMax - dbyMin;
            double dWidth = dbxMax - dbxMin;

            double dLat = dbyMax - dHeight * .5;
            double dLon = dbxMax - dWidth * .5;

            return new GeoPointEx(dLat, dLon);
        }

        /// <summary>
        /// Looks for a label point that falls inside the polygon. A horizontal line at the box's
        /// middle latitude is crossed with each edge, and the point returned lies midway between
        /// two crossing edges on that line. Fewer than two crossings, or fewer than two points,
        /// give null.
        /// </summary>
        public static GeoPointEx SafeBoundingCenter(List<GeoPointEx> vp)
        {
            if (vp == null || vp.Count < 2)
                return null;

            // count intersections with a sweep line roughly through the middle of the bounding rect
            int nCount = vp.Count;

            GeoPointEx p = vp[0];

            double x = p.getLon();
            double y = p.getLat();

            double dbxMax = x, dbyMax = y, dbxMin = x, dbyMin = y;

            for (int i = 1; i < nCount; ++i)
            {
                p = vp[i];

                x = p.getLon();
                y = p.getLat();

                dbxMax = Math.Max(dbxMax, x);
                dbyMax = Math.Max(dbyMax, y);

                dbxMin = Math.Min(dbxMin, x);
                dbyMin = Math.Min(dbyMin, y);
            }

            int n = 0;
            double p1 = 0, p2 = 0, p3 = 0;
            double x0 = 0, y0 = 0;

            // p still holds the last vertex after the first loop, so the first edge tested runs
            // from the last vertex to vp[1]. For a ring that repeats its first point, this is the
            // edge vp[0]→vp[1].
            x = p.getLon();
            y = p.getLat();
		    
		    // bounding rect
		    double dHeight = dbyMax - dbyMin;

            double mid = dbyMax - dHeight * .5;

            for (int i = 1; i < nCount; ++i)
            {
                p = vp[i];

                x0 = p.getLon();
                y0 = p.getLat();

                // LinesIntersect uses strict bounds, so an edge that only touches the middle line
                // at a vertex, or lies along it, is not counted.
                if (LinesIntersect(dbxMax, mid, dbxMin, mid, x, y, x0, y0))
                {
                    n++;
                    // Each crossing is recorded as the midpoint longitude of the crossing edge,
                    // not the exact intersection. p3 is overwritten by every crossing after the
                    // second, so it ends up holding the last one.
                    if (n == 1) p1 = (x + x0) * .5;
                    else if (n == 2) p2 = (x + x0) * .5;
                    else p3 = (x + x0) * .5;
                }

                x = x0;
                y = y0;
            }

            // Fewer than two crossings leave no span on the middle line to place the point in.
            if (n < 2)
                return null;

            // pick the closest intersection point
            if (n > 2 && Math.Abs(p1 - p2) > Math.Abs(p1 - p3))
                p2 = p3;

            // set the label to that
            double lat = mid;
            // E.g. crossing edges centered at longitudes 10 and 14 give longitude 12 at the middle
            // latitude.
            double lon = (p1 + p2) * .5;

            return new GeoPointEx(lat, lon);
        }

        /**
         * Does segment 1 from point a -> b interesct with segment 2 from point p -> q
         * parameter explains fraction along segment of point of intersection 
         */
        public static bool LinesIntersect(double a, double b, double c, double d, double p, double q, double r, double s)
        {
            // Segment 1 runs (a,b)→(c,d) and segment 2 runs (p,q)→(r,s). A zero determinant means
            // the segments are parallel or collinear and counts as no intersection.
            double det = (c - a) * (s - q) - (r - p) * (d - b);

            if (det == 0)
                return false;

            double lambda = ((s - q) * (r - a) + (p - r) * (s - b)) / det;
            // For (0,0)→(2,2) against (0,2)→(2,0): det = −8, and lambda = gamma = −4 / −8 = 0.5,
            // so the crossing is at the midpoint of each segment.
            double gamma = ((b - d) * (r - a) + (c - a) * (s - b)) / det;

            // Open intervals: a crossing exactly at an endpoint of either segment is not reported.
            return (0 < lambda && lambda < 1 && 0 < gamma && gamma < 1);
        }

        // the geometric centroid
        public static GeoPointEx PolyCentroid(List<GeoPointEx> vp)
        {
            // Area centroid computed directly in degrees, with longitude as x and latitude as y,
            // without metric scaling. At least four points are needed, i.e. a triangle whose first
            // point is repeated at the end.
            if (vp == null || vp.Count < 4)
                return null;

            int nCount = vp.Count;

            double[] vD1_X = new double[nCount];
            double[] vD1_Y = new double[nCount];
            
            GeoPointEx p;

            for (int i = 0; i < nCount; ++i)
            {
                p = vp[i];

                vD1_X[i] = p.getLon();
                vD1_Y[i] = p.getLat();
            }

            double dArea = GeoUtils.PolyArea(vD1_X, vD1_Y, nCount);
            // PolyArea returns the absolute value, but the Cx/Cy sums carry the orientation's sign
            // and are negative for a clockwise ring. Negating the area keeps the quotients
            // positive-consistent, so both orientations give the same centroid.
            if (GeoUtils.IsPolyClockwise(vp))
                dArea = -dArea;
            
            // Cy gives the latitude and Cx the longitude. Both divide by 6 × dArea, so a zero-area
            // ring gives a non-finite result.
            double dLat = GeoUtils.PolyCentroidCy(vD1_X, vD1_Y, nCount, dArea);
            double dLon = GeoUtils.PolyCentroidCx(vD1_X, vD1_Y, nCount, dArea);

            return new GeoPointEx(dLat, dLon);
        }

        /*
         * Find Polygon Area from a given counted vertices
         * X, Y : An array of coordinates to calculate it's area
         * nCount : Number of items in X, Y
         */
        public static double PolyArea(double[] X, double[] Y, int nCount)
        {
            // Trapezoid form of the shoelace sum over consecutive pairs, without wrapping from the
            // last item to the first. For the closed square (0,0),(1,0),(1,1),(0,1),(0,0) the
            // terms add up to −2, so the area is |−2 / 2| = 1.
            double dArea = 0;

            for (int i = 1, j = 0; i < nCount; ++i, j++)
            {
                dArea += (X[j] + X[i]) * (Y[j] - Y[i]);
            }

            return Math.Abs(dArea / 2);
        }

        /* 
         * Find Polygon Area Center : X Coordinate
         * X, Y : An array of coordinates to calculate it's area
         * nCount : Number of items in X, Y
         * dArea : Calculated area from PolyArea function
         */
        public static double PolyCentroidCx(double[] X, double[] Y, int nCount, double dArea)
        {
            double dCoordX = 0;

            for (int i = 1, j = 0; i < nCount; ++i, j++)
            {
                // Standard centroid numerator: each edge adds (x_j + x_i) times its cross product.
                // The caller's dArea must carry the sign of the orientation.
                dCoordX += (X[j] + X[i]) * (X[j] * Y[i] - X[i] * Y[j]);
            }

            return dCoordX / (6 * dArea);
        }

        /*
         * Find Polygon Area Center : Y Coordinate
         * X, Y : An array of coordinates to calculate it's area
         * nCount : Number of items in X, Y
         * dArea : Calculated area from PolyArea function
         */
        public static double PolyCentroidCy(double[] X, double[] Y, int nCount, double dArea)
        {
            double dCoordY = 0;

            for (int i = 1, j = 0; i < nCount; ++i, j++)
            {
                // Same as PolyCentroidCx but weighted by the y sums. For the closed unit square
                // with area 1 it gives 3 / 6 = 0.5.
                dCoordY += (Y[j] + Y[i]) * (X[j] * Y[i] - X[i] * Y[j]);
            }

            return dCoordY / (6 * dArea);
        }

        /**
         *   Calculate the distance between two points, specified in degrees.
         */
        public static void distanceBetween(double dLat1, double dLon1, double dLat2, double dLon2, float[] aDist)
        {
            // Inputs are in degrees. aDist[0] always receives meters; a length of 2 or more also
            // gets the initial bearing, and 3 or more the final bearing, both in degrees.
            computeDistanceAndBearing(dLat1, dLon1, dLat2, dLon2, aDist);  
        }
        
        /// <summary>
        /// Solves the ellipsoid inverse problem on the WGS84 axes by refining lambda, the longitude
        /// difference on the auxiliary sphere, for at most 20 passes. It then turns sigma into
        /// meters and, if results has room, the two bearings.
        /// </summary>
        private static void computeDistanceAndBearing(double lat1, double lon1, double lat2, double lon2, float[] results)
		{
		    // Based on http://www.ngs.noaa.gov/PUBS_LIB/inverse.pdf
		    // Using the "Revised Vincenty Inverse Formulae" for ellipsoids
		    int MAXITERS = 20;
		    // Convert lat/long to radians
		    lat1 *= Math.PI / 180.0;
		    lat2 *= Math.PI / 180.0;
		    lon1 *= Math.PI / 180.0;
		    lon2 *= Math.PI / 180.0;

		    // a = semi-major axis, b = semi-minor axis
		    double a = 6378137.0;
		    double b = 6356752.3142;
		    // Flattening, about 1/298.257.
		    double f = (a - b) / a;
		    double aSqMinusBSqOverBSq = (a * a - b * b) / (b * b);

		    double L = lon2 - lon1;
		    double A = 0.0;
		    // Reduced latitudes on the auxiliary sphere.
		    double U1 = Math.Atan((1.0 - f) * Math.Tan(lat1));
		    double U2 = Math.Atan((1.0 - f) * Math.Tan(lat2));

		    double cosU1 = Math.Cos(U1);
		    double cosU2 = Math.Cos(U2);
		    double sinU1 = Math.Sin(U1);
		    double sinU2 = Math.Sin(U2);
		    double cosU1cosU2 = cosU1 * cosU2;
		    double sinU1sinU2 = sinU1 * sinU2;

		    double sigma = 0.0;
		    double deltaSigma = 0.0;
		    double cosSqAlpha = 0.0;
		    double cos2SM = 0.0;
		    double cosSigma = 0.0;
		    double sinSigma = 0.0;
		    double cosLambda = 0.0;
		    double sinLambda = 0.0;

		    double lambda = L; // initial guess

		    for (int iter = 0; iter < MAXITERS; iter++)
		    {
                double lambdaOrig = lambda;
				
			    cosLambda = Math.Cos(lambda);
			    sinLambda = Math.Sin(lambda);

			    double t1 = cosU2 * sinLambda;
			    double t2 = cosU1 * sinU2 - sinU1 * cosU2 * cosLambda;
			    double sinSqSigma = t1 * t1 + t2 * t2; // (14)
			    sinSigma = Math.Sqrt(sinSqSigma);
			    cosSigma = sinU1sinU2 + cosU1cosU2 * cosLambda; // (15)
			    sigma = Math.Atan2(sinSigma, cosSigma); // (16)

			    // Coincident points make sinSigma zero; sinAlpha is then set to 0 rather than
			    // dividing.
			    double sinAlpha = (sinSigma == 0) ? 0.0 : cosU1cosU2 * sinLambda / sinSigma; // (17)
			    cosSqAlpha = 1.0 - sinAlpha * sinAlpha;
			    // cosSqAlpha is zero for lines along the equator; cos2SM is then set to 0 to avoid
			    // dividing by zero.
			    cos2SM = (cosSqAlpha == 0) ? 0.0 : cosSigma - 2.0 * sinU1sinU2 / cosSqAlpha; // (18)

			    double uSquared = cosSqAlpha * aSqMinusBSqOverBSq; // defn
			    A = 1 + (uSquared / 16384.0) * // (3)
			    (4096.0 + uSquared * (-768 + uSquared * (320.0 - 175.0 * uSquared)));
			    double B = (uSquared / 1024.0) * // (4)
			    (256.0 + uSquared * (-128.0 + uSquared * (74.0 - 47.0 * uSquared)));
			    double C = (f / 16.0) * cosSqAlpha * (4.0 + f * (4.0 - 3.0 * cosSqAlpha)); // (10)

			    double cos2SMSq = cos2SM * cos2SM;
			    deltaSigma = B * sinSigma * // (6)
			    (cos2SM + (B / 4.0) *
					    (cosSigma * (-1.0 + 2.0 * cos2SMSq) -
					    (B / 6.0) * cos2SM *
					    (-3.0 + 4.0 * sinSigma * sinSigma) *
					    (-3.0 + 4.0 * cos2SMSq)));

			    lambda = L + (1.0 - C) * f * sinAlpha *
			            (sigma + C * sinSigma *
			                    (cos2SM + C * cosSigma *
			                            (-1.0 + 2.0 * cos2SM * cos2SM))); // (11)

			    // Stops once the relative change in lambda drops below 1e-12. If lambda is exactly
			    // 0, as for equal longitudes, delta is not finite, the test never passes and all
			    // 20 passes run, with the values from the last pass used.
			    double delta = (lambda - lambdaOrig) / lambda;
			    if (Math.Abs(delta) < 1.0e-12) {
				    break;
			    }
		    }

		    // Geodesic length in meters, narrowed to float.
		    float distance = (float) (b * A * (sigma - deltaSigma));
		    results[0] = distance;
		    if (results.Length > 1) {
			    // 57.295776 is 180/π in float, converting the azimuth from radians to degrees.
			    float initialBearing = (float) Math.Atan2(cosU2 * sinLambda,
			    		cosU1 * sinU2 - sinU1 * cosU2 * cosLambda);
			    initialBearing *= 57.295776f;
			    results[1] = initialBearing;
			    if (results.Length > 2) {
    				
				    float finalBearing = (float) Math.Atan2(cosU1 * sinLambda,
				    		-sinU1 * cosU2 + cosU1 * sinU2 * cosLambda);
				    finalBearing *= 57.295776f;
				    results[2] = finalBearing;
			    }
		    }
		}

        /// <summary>
        /// Result holder for GetSiteCalibration2D: per-point residuals and the overall residual,
        /// both scaled by 1.96, plus the Helmert projection string.
        /// </summary>
        public class SiteCalibrationResult
        {
            public double[] m_aResiduals95;
            public double m_dSiteResidual95;
            public string m_szProj4;
        }

        /// <summary>
        /// Fits E = a·x − b·y + tx and N = b·x + a·y + ty by least squares, mapping site
        /// coordinates ([i,0] = Y, [i,1] = X) onto GPS ([i,0] = northing, [i,1] = easting). It
        /// returns the residuals and a proj4 Helmert string, or null on bad input or any exception.
        /// </summary>
        public static GeoUtils.SiteCalibrationResult GetSiteCalibration2D(double[,] aGpsNorthingEasting, double[,] aSiteYX)
        {
            try
            {
				if (aGpsNorthingEasting == null || aSiteYX == null)
					return null;
					
				// At least three point pairs and equal counts are required.
				if (aGpsNorthingEasting.GetLength(0) < 3 || aSiteYX.GetLength(0) < 3 || aGpsNorthingEasting.GetLength(0) != aSiteYX.GetLength(0))
					return null;

                double[,] a_dGpsNorthingEasting = new double[aGpsNorthingEasting.GetLength(0) * 2, 1];

                // Stacks the observations as one column: easting in the even rows and northing in
                // the odd rows, matching the design rows built below.
                for (int i = 0, j = 0; i < aGpsNorthingEasting.GetLength(0); ++i, j += 2)
                {
                    a_dGpsNorthingEasting[j, 0] = aGpsNorthingEasting[i, 1]; // East
                    a_dGpsNorthingEasting[j + 1, 0] = aGpsNorthingEasting[i, 0]; // North
                }

                double[,] a_dSiteYX = new double[aSiteYX.GetLength(0) * 2, 4];

                // Each point gives two design rows, [x, −y, 1, 0] for easting and [y, x, 0, 1] for
                // northing, over the unknowns [a, b, tx, ty].
                for (int i = 0, j = 0; i < aSiteYX.GetLength(0); ++i, j += 2)
                {
                    a_dSiteYX[j, 0] = aSiteYX[i, 1];
                    a_dSiteYX[j, 1] = aSiteYX[i, 0] * -1;
                    a_dSiteYX[j, 2] = 1;
                    a_dSiteYX[j, 3] = 0;

                    a_dSiteYX[j + 1, 0] = aSiteYX[i, 0];
                    a_dSiteYX[j + 1, 1] = aSiteYX[i, 1];
                    a_dSiteYX[j + 1, 2] = 0;
                    a_dSiteYX[j + 1, 3] = 1;
                }
                
                DenseMatrix E0 = DenseMatrix.OfArray(a_dGpsNorthingEasting);
                DenseMatrix X = DenseMatrix.OfArray(a_dSiteYX);
                MathNet.Numerics.LinearAlgebra.Matrix<double> Xt = X.Transpose();

				// Normal equations: T = (XᵀX)⁻¹XᵀE. Residual holds, in the same interleaved order,
				// fitted minus observed values.
				MathNet.Numerics.LinearAlgebra.Matrix<double> Transform = (Xt * X).Inverse() * (Xt * E0);
                MathNet.Numerics.LinearAlgebra.Matrix<double> Residual = X * Transform - E0;

                // A cloned invariant culture with a space as the list separator is used only for
                // the matrix text passed to App.e below.
                CultureInfo ci1 = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                ci1.TextInfo.ListSeparator = " ";

                App.e("debug", "E");
                App.e("debug", E0.ToString("#0.0000\t", ci1));
                App.e("debug", "X");
                App.e("debug", X.ToString("#0.0000\t", ci1));
                App.e("debug", "Xt");
                App.e("debug", Xt.ToString("#0.0000\t", ci1));
                App.e("debug", "Transform T");
                App.e("debug", Transform.ToString("#0.0000000000000000\t", ci1));
                App.e("debug", "Residual R");
                App.e("debug", Residual.ToString("#0.0000000000000000\t", ci1));

                double a, b, c, d, e;
                double rotation, scale;
                double xcoef, ycoef;

                a = Transform[0, 0];
                b = Transform[1, 0];
                c = Transform[2, 0];
                d = Transform[3, 0];

                App.e("debug", "a: " + a.ToString("#0.0000########"));
                App.e("debug", "b: " + b.ToString("#0.0000########"));
                App.e("debug", "tx: " + c.ToString("#0.0000########"));
                App.e("debug", "ty: " + d.ToString("#0.0000########"));

                // Math.Atan keeps the rotation within ±90°, so when a is negative the scale below
                // also comes out negative.
                rotation = Math.Atan(b / a);

                bool bIsClockwise = GeoUtils.ToDegrees(rotation) < 0;
                // Since a = s·cos θ and b = s·sin θ, dividing a by cos θ recovers s. E.g. a = b =
                // 0.7071 gives θ = 45° and s = 1.
                scale = a / Math.Cos(rotation);

                e = 0;
                double[] aResiduals95 = new double[aSiteYX.GetLength(0)];

                for (int n = 0; n < aSiteYX.GetLength(0); ++n)
                {
                    xcoef = Residual[n * 2, 0];
                    ycoef = Residual[n * 2 + 1, 0];

                    double xcoef_1 = xcoef * xcoef;
                    double ycoef_1 = ycoef * ycoef;
                    double xycoef_1 = xcoef_1 + ycoef_1;
                    double xycoef_2 = Math.Sqrt(xycoef_1);

                    App.e("debug", "res_68: " + xycoef_2.ToString("#0.0000########"));

                    // Horizontal residual length of point n, multiplied by 1.96.
                    aResiduals95[n] = xycoef_2 * 1.96;

                    App.e("debug", "res_95: " + aResiduals95[n].ToString("#0.0000########"));
                    
                    e += xcoef_1 + ycoef_1;
                }

                // Square root of the sum of all squared residuals (not their mean), multiplied by
                // 1.96.
                double dSiteResidual95 = Math.Sqrt(e) * 1.96;

                App.e("debug", "solution_res: " + dSiteResidual95.ToString("#0.0000########"));

                App.e("debug", "scale: " + scale.ToString("#0.0000########"));
                App.e("debug", "rotation_rad: " + rotation.ToString("#0.0000########"));
                App.e("debug", "clockwise: " + bIsClockwise.ToString());

                // The sign of the rotation chooses the convention name. bIsClockwise is true
                // exactly when rotation < 0.
                string strRotationRule = bIsClockwise ? "coordinate_frame" : "position_vector";

                string strTX = c.ToString("#0.0000########", CultureInfo.InvariantCulture);
                string strTY = d.ToString("#0.0000########", CultureInfo.InvariantCulture);
                string strScale = scale.ToString("#0.0000########", CultureInfo.InvariantCulture);
                // theta is written in arcseconds, not radians, despite the variable name.
                string strRotationRad = ToArcSeconds(rotation).ToString("#0.0000########", CultureInfo.InvariantCulture);

                // A pure shift of (100, 200) with a = 1 and b = 0 gives "+proj=helmert
                // +convention=position_vector +x=100.0000 +y=200.0000 +s=1.0000 +theta=0.0000".
                string strProj4 = "+proj=helmert +convention=" + strRotationRule + " +x=" + strTX + " +y=" + strTY + " +s=" + strScale + " +theta=" + strRotationRad;

				App.e("GeoUtils.GetSiteCalibration2D", strProj4);

				return new GeoUtils.SiteCalibrationResult()
				{
                    m_aResiduals95 = aResiduals95,
                    m_dSiteResidual95 = dSiteResidual95,
                    m_szProj4 = strProj4
                };
            }
            catch (Exception ex)
            {
                // Any exception, including from the matrix steps or formatting, is passed to App.e
                // and the method falls through to return null.
                App.e("GeoUtils.GetSiteCalibration2D", ex);
            }

            return null;
        }
    }
}
