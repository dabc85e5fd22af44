/*
 * Wraps a native projection library behind one lazily created Proj4Droid object. GetContext
 * unpacks the bundled proj4db.zip asset into the cache directory, creates a native context and
 * points it at that data. NewTransform and NewCoordTransform need that context and wrap the native
 * handle in a Proj4Transform, which frees the handle on Dispose. The base virtual methods return
 * zero, -1 or null, so the real work happens only in the object get() creates.
 */
using System;
using System.IO;

using PointManVS.Droid.db;
using PointManVS.utils;

namespace PointManVS.db
{
	public class Proj4
	{
		public static Proj4 get ()
		{
			if (g_oThis == null) {
				g_oThis = new Proj4Droid ();
			}
			return g_oThis;
		}

		private static Proj4 g_oThis;
		protected IntPtr m_hContext = IntPtr.Zero;

		public Proj4 ()
		{
		}

		/// <summary>
		/// Returns null when no context can be made or when the native call gives a zero handle.
		/// </summary>
		public Proj4Transform NewTransform (string szSourceCrs, string szTargetCrs)
		{
			if (GetContext () == IntPtr.Zero) {
				return null;
			}
			return Proj4Transform.FromHandle (NewTransform (m_hContext, szSourceCrs, szTargetCrs));
		}

		public Proj4Transform NewCoordTransform (string szCoordTran)
		{
			if (GetContext () == IntPtr.Zero) {
				return null;
			}
			return Proj4Transform.FromHandle (NewCoordTransform (m_hContext, szCoordTran));
		}

		/// <summary>
		/// Transforms one fixed point and logs the source, the target and the three outputs; the
		/// using block frees the transform.
		/// </summary>
		public void Test ()
		{
			try {
				string src = "+proj=lcc +lat_1=42.1 +lat_2=43.66666666666666 +lat_0=41.5 +lon_0=-84.36666666666666 +x_0=-154241.7490584605 +y_0=-143552.223558936 +ellps=GRS80 +towgs84=0,0,0,0,0,0,0 +units=ft +no_defs";
				string dst = "EPSG:4326";
				using (Proj4Transform oTransform = NewTransform (src, dst)) {
					if (oTransform == null) {
						return;
					}
					double dX = 4056.85346315264;
					double dY = 5956.13844059642;
					double dZ = 1000;
					double[] aOut = new double[3];
					Transform (oTransform, dX, dY, dZ, aOut);

					App.e ("Proj4.Test", " " + src);
					App.e ("Proj4.Test", " " + dst);
					App.e ("Proj4.Test", " " + aOut [0].ToString () + ", " + aOut [1].ToString () + ", " + aOut [2].ToString ());
					App.e ("Proj4.Test", " ------------------------------------------------------------------");
				}
			} catch (Exception e) {
				App.e ("Proj4.Test", e);
			}
		}

		/// <summary>
		/// Unpacks only while m_hContext is zero. If NewContext fails, nothing is stored, so the
		/// next call copies and unpacks the archive again. An exception is logged, and the current
		/// handle, possibly zero, is returned.
		/// </summary>
		public IntPtr GetContext ()
		{
			try {
				if (m_hContext == IntPtr.Zero) {
					string szDbDir = Path.Combine (AppData.get ().getTopCacheDir (), "proj4db");
					string szDbFile = szDbDir + ".zip";

					App.e ("Proj4.GetContext", "Unpacking proj4 database...");
					using (Stream oStream = App.getAssetStream ("proj4db.zip")) {
						// File.Create overwrites any earlier copy of the archive.
						using (FileStream oFileStream = File.Create (szDbFile)) {
							oStream.CopyTo (oFileStream);
						}
					}
					FileUtils.UnpackZipFile (szDbFile, szDbDir);

					IntPtr hContext = NewContext ();
					if (hContext == IntPtr.Zero) {
						return IntPtr.Zero;
					}
					// The data path is set before the handle is stored, so a stored context always
					// has its data location.
					SetDataPath (hContext, szDbDir);
					m_hContext = hContext;
				}
			} catch (Exception e) {
				App.e ("Proj4.GetContext", e);
			}
			return m_hContext;
		}

		public virtual int Version ()
		{
			return -1;
		}

		public virtual IntPtr NewContext ()
		{
			return IntPtr.Zero;
		}

		public virtual void FreeContext (IntPtr nContext)
		{
		}

		public virtual void SetDataPath (IntPtr nContext, string szDataPath)
		{
		}

		public virtual IntPtr NewTransform (IntPtr nContext, string szSourceCrs, string szTargetCrs)
		{
			return IntPtr.Zero;
		}

		public virtual IntPtr NewCoordTransform (IntPtr nContext, string szCoordTran)
		{
			return IntPtr.Zero;
		}

		public virtual void FreeTransform (IntPtr nTransform)
		{
		}

		public virtual void Transform (IntPtr nTransform, double dLon, double dLat, double[] pdOut)
		{
		}

		public virtual void Transform (Proj4Transform oTransform, double dLon, double dLat, double[] pdOut)
		{
		}

		public virtual void Transform (IntPtr nTransform, double dLon, double dLat, double dAlt, double[] pdOut)
		{
		}

		public virtual void Transform (Proj4Transform oTransform, double dLon, double dLat, double dAlt, double[] pdOut)
		{
		}

		public virtual void Transform (IntPtr nTransform, double dLon, double dLat, double dAlt, double dTime, double[] pdOut)
		{
		}

		public virtual void Transform (Proj4Transform oTransform, double dLon, double dLat, double dAlt, double dTime, double[] pdOut)
		{
		}

		public virtual int GetContextError (IntPtr nContext)
		{
			return 0;
		}

		public virtual int GetTransformError (IntPtr nTransform)
		{
			return 0;
		}

		public virtual string GetErrorText (int nError)
		{
			return null;
		}
	}

	/// <summary>
	/// Owns one native transform handle. FromHandle returns null instead of wrapping a zero handle.
	/// </summary>
	public class Proj4Transform : IDisposable {

		/// <summary>
		/// Explicit cast that exposes the raw handle for the IntPtr overloads.
		/// </summary>
		public static explicit operator IntPtr (Proj4Transform o)
		{
			return o.m_hTransform;
		}

		public static Proj4Transform FromHandle (IntPtr hTransform)
		{
			if (hTransform == IntPtr.Zero) {
				return null;
			}
			return new Proj4Transform () { m_hTransform = hTransform };
		}

		/// <summary>
		/// Frees the handle through the Proj4 object returned by get().
		/// </summary>
		public void Dispose()
		{
			if (m_hTransform != IntPtr.Zero) {
				Proj4.get ().FreeTransform (m_hTransform);
			}
		}

		protected IntPtr m_hTransform = IntPtr.Zero;
	}
}
