/*
 * get() returns one lazily created ShpWriterDroid. The base Create takes the shapefile type, name,
 * header list and rows, and does nothing.
 */
using System.Collections.Generic;

using PointManVS.utils;

namespace PointManVS.db {
	class ShpWriter {
		private static ShpWriter g_oThis;
		public static ShpWriter get ()
		{
			if (g_oThis == null) {
				g_oThis = new PointManVS.Droid.db.ShpWriterDroid ();
			}
			return g_oThis;
		}

		public virtual void Create (string szType,
								string szShapefileName, 
								List<string> aShpHeaderList, 
								List<ListHash<string>> aaShpParameterData)
		{
		}
	}
}
