using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

using PointManVS.db;
using PointManVS.utils;

namespace PointManVS.Droid.db
{
    /// <summary>
    /// Writes the .shp/.shx/.dbf of one geometry kind through the native shapelib ("shp"). A point
    /// pass gets one row per point. A line or polygon pass gets the feature's own row followed by
    /// one row per vertex whose "Place Mark ID" is the feature's id plus "_n"; the feature row
    /// gives the attributes and the vertex rows the geometry.
    /// </summary>
    class ShpWriterDroid : ShpWriter
    {
        // shapelib shape types and dbf field type
        private const int SHPT_NULL = 0;
        private const int SHPT_POINT = 1;
        private const int SHPT_ARC = 3;
        private const int SHPT_POLYGON = 5;
        private const int FTString = 0;
        private const int MAX_FIELD_WIDTH = 254;
        private const int MAX_FIELD_NAME = 10;

        /// <summary>
        /// The shapelib release whose API (shapefil.h) this writer is built against; the library
        /// itself has no version call.
        /// </summary>
        private const int SHAPELIB_VERSION = 150;

        [DllImport("shp")]
        private extern static IntPtr SHPCreate([MarshalAs(UnmanagedType.LPUTF8Str)] string szShapeFile, int nShapeType);
        [DllImport("shp")]
        private extern static IntPtr SHPCreateSimpleObject(int nShapeType, int nVertices, double[] adX, double[] adY, double[] adZ);
        [DllImport("shp")]
        private extern static int SHPRewindObject(IntPtr hShp, IntPtr pObject);
        [DllImport("shp")]
        private extern static int SHPWriteObject(IntPtr hShp, int nShape, IntPtr pObject);
        [DllImport("shp")]
        private extern static void SHPDestroyObject(IntPtr pObject);
        [DllImport("shp")]
        private extern static void SHPClose(IntPtr hShp);
        [DllImport("shp")]
        private extern static IntPtr SHPTypeName(int nShapeType);
        [DllImport("shp")]
        private extern static IntPtr DBFCreate([MarshalAs(UnmanagedType.LPUTF8Str)] string szDbfFile);
        [DllImport("shp")]
        private extern static int DBFAddField(IntPtr hDbf, [MarshalAs(UnmanagedType.LPUTF8Str)] string szName, int nType, int nWidth, int nDecimals);
        [DllImport("shp")]
        private extern static int DBFWriteStringAttribute(IntPtr hDbf, int nShape, int nField, [MarshalAs(UnmanagedType.LPUTF8Str)] string szValue);
        [DllImport("shp")]
        private extern static int DBFWriteNULLAttribute(IntPtr hDbf, int nShape, int nField);
        [DllImport("shp")]
        private extern static void DBFClose(IntPtr hDbf);

        /// <summary>
        /// Version of the shapelib the writer uses. It calls into the library first, so a missing
        /// native shapelib shows here.
        /// </summary>
        public static int Version()
        {
            SHPTypeName(SHPT_POINT);
            return SHAPELIB_VERSION;
        }

        /// <summary>
        /// One shape: its attribute row and its vertices.
        /// </summary>
        protected class ShpFeature
        {
            public ListHash<string> m_oRow;
            public string m_szID;
            public List<double> m_aX = new List<double>();
            public List<double> m_aY = new List<double>();
        }

        /// <summary>
        /// szType is "point", "line" or "polygon"; szShapefileName is the path without extension.
        /// The dbf has one text column per header.
        /// </summary>
        public override void Create(string szType,
                                string szShapefileName,
                                List<string> aShpHeaderList,
                                List<ListHash<string>> aaShpParameterData)
        {
            IntPtr hShp = IntPtr.Zero;
            IntPtr hDbf = IntPtr.Zero;
            try
            {
                int nShapeType = SHPT_POINT;
                if (szType.Equals("line"))
                    nShapeType = SHPT_ARC;
                else if (szType.Equals("polygon"))
                    nShapeType = SHPT_POLYGON;

                List<ShpFeature> aFeatures = getFeatures(nShapeType, aaShpParameterData);

                // The extension is given so shapelib does not take a dot in the name for one.
                hShp = SHPCreate(szShapefileName + ".shp", nShapeType);
                hDbf = DBFCreate(szShapefileName + ".dbf");
                if (hShp == IntPtr.Zero || hDbf == IntPtr.Zero)
                    throw new Exception("Cannot create shapefile " + szShapefileName);

                List<string> aFieldNames = new List<string>();
                for (int n = 0; n < aShpHeaderList.Count; n++)
                {
                    string szHeader = aShpHeaderList[n];
                    int nWidth = 1;
                    foreach (ShpFeature oFeature in aFeatures)
                    {
                        string szValue = oFeature.m_oRow.get(szHeader);
                        if (szValue != null)
                            nWidth = Math.Max(nWidth, Encoding.UTF8.GetByteCount(szValue));
                    }
                    string szName = getFieldName(szHeader, aFieldNames);
                    aFieldNames.Add(szName);
                    if (DBFAddField(hDbf, szName, FTString, Math.Min(nWidth, MAX_FIELD_WIDTH), 0) < 0)
                        throw new Exception("Cannot add field " + szName);
                }

                foreach (ShpFeature oFeature in aFeatures)
                {
                    int nShape = writeShape(hShp, nShapeType, oFeature);
                    if (nShape < 0)
                        throw new Exception("Cannot write shape " + oFeature.m_szID);
                    for (int n = 0; n < aShpHeaderList.Count; n++)
                    {
                        string szValue = oFeature.m_oRow.get(aShpHeaderList[n]);
                        if (szValue == null)
                            DBFWriteNULLAttribute(hDbf, nShape, n);
                        else
                            DBFWriteStringAttribute(hDbf, nShape, n, szValue);
                    }
                }
            }
            catch (Exception e)
            {
                App.e("ShpWriterDroid.Create", e);
            }
            finally
            {
                if (hShp != IntPtr.Zero)
                    SHPClose(hShp);
                if (hDbf != IntPtr.Zero)
                    DBFClose(hDbf);
            }
        }

        /// <summary>
        /// Groups the rows into shapes. For lines and polygons a row whose "Place Mark ID" is the
        /// current feature's id plus "_n" (n = its vertex count so far) is a vertex of it; any other
        /// row starts a new feature.
        /// </summary>
        protected List<ShpFeature> getFeatures(int nShapeType, List<ListHash<string>> aaRows)
        {
            List<ShpFeature> aFeatures = new List<ShpFeature>();
            ShpFeature oCurrent = null;
            foreach (ListHash<string> oRow in aaRows)
            {
                string szID = oRow.get("Place Mark ID");
                if (nShapeType != SHPT_POINT && oCurrent != null && szID != null
                    && szID.Equals(oCurrent.m_szID + "_" + oCurrent.m_aX.Count))
                {
                    addVertex(oCurrent, oRow);
                    continue;
                }
                oCurrent = new ShpFeature();
                oCurrent.m_oRow = oRow;
                oCurrent.m_szID = szID;
                aFeatures.Add(oCurrent);
                if (nShapeType == SHPT_POINT)
                    addVertex(oCurrent, oRow);
            }
            return aFeatures;
        }

        protected void addVertex(ShpFeature oFeature, ListHash<string> oRow)
        {
            double dLon;
            double dLat;
            if (parseDouble(oRow.get("Longitude"), out dLon) && parseDouble(oRow.get("Latitude"), out dLat))
            {
                oFeature.m_aX.Add(dLon);
                oFeature.m_aY.Add(dLat);
            }
        }

        /// <summary>
        /// Writes one shape and returns its index (also its dbf record), or -1. A feature without
        /// coordinates is written as a null shape; a polygon ring is closed again, as the rows leave
        /// out the repeated first vertex.
        /// </summary>
        protected int writeShape(IntPtr hShp, int nShapeType, ShpFeature oFeature)
        {
            int nType = (oFeature.m_aX.Count > 0) ? nShapeType : SHPT_NULL;
            List<double> aX = new List<double>(oFeature.m_aX);
            List<double> aY = new List<double>(oFeature.m_aY);
            if (nType == SHPT_POLYGON && (aX[0] != aX[aX.Count - 1] || aY[0] != aY[aY.Count - 1]))
            {
                aX.Add(aX[0]);
                aY.Add(aY[0]);
            }
            IntPtr pObject = SHPCreateSimpleObject(nType, aX.Count, aX.ToArray(), aY.ToArray(), null);
            if (pObject == IntPtr.Zero)
                return -1;
            try
            {
                if (nType == SHPT_POLYGON)
                    SHPRewindObject(hShp, pObject);
                return SHPWriteObject(hShp, -1, pObject);
            }
            finally
            {
                SHPDestroyObject(pObject);
            }
        }

        /// <summary>
        /// dbf field names hold at most 10 characters; a name that is taken after cutting gets a
        /// number at its end.
        /// </summary>
        protected string getFieldName(string szHeader, List<string> aUsed)
        {
            string szName = (szHeader.Length > MAX_FIELD_NAME) ? szHeader.Substring(0, MAX_FIELD_NAME) : szHeader;
            for (int n = 1; aUsed.Exists(s => s.Equals(szName, StringComparison.OrdinalIgnoreCase)); n++)
            {
                string szNum = n.ToString();
                string szBase = (szHeader.Length > MAX_FIELD_NAME - szNum.Length) ? szHeader.Substring(0, MAX_FIELD_NAME - szNum.Length) : szHeader;
                szName = szBase + szNum;
            }
            return szName;
        }

        /// <summary>
        /// The rows hold numbers as double.ToString() made them; both the invariant and the current
        /// culture are accepted.
        /// </summary>
        protected static bool parseDouble(string szValue, out double dValue)
        {
            dValue = 0;
            if (szValue == null || szValue.Length == 0)
                return false;
            return double.TryParse(szValue, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue)
                || double.TryParse(szValue, NumberStyles.Float, CultureInfo.CurrentCulture, out dValue);
        }
    }
}
