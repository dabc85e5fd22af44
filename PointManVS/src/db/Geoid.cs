/*
 * Computes geoid undulation heights for coordinates from a set of binary grid files. initGeoid
 * must run first: it reads the header of every .bin file in the geoid's directory into a map keyed
 * by file path. setSrcEPSG then builds the Proj4 transform from the input coordinate system to the
 * geoid's own. getUndulation transforms a point and picks the grid file that covers it best
 * through getBinFile and getGridScore. It keeps that file open across calls and interpolates from
 * the stored grid values by a direct read, a cubic spline or bilinear weighting, while
 * destroyGeoid releases the open transform and reader.
 */
using System;
using System.Linq;
using PointManVS.utils;
using System.IO;

namespace PointManVS.db {
    class Geoid {
        /// <summary>
        /// Geoid ID that turns on the fixed-box file override in getBinFile.
        /// </summary>
        public const string GEOID_12B_ID = "8b518326-4087-44aa-a991-ca375cc7514c";

        public string m_szGeoidID;
        public string m_szGeoidName;
        public string m_szGeoidEPSG;

        /// <summary>
        /// Transform into the geoid's EPSG; while it is null, getUndulation returns NaN without
        /// reading any file.
        /// </summary>
        Proj4Transform m_oGeoidTran = null;

        /// <summary>
        /// Path of the grid file currently open in m_oBinReader; getUndulation compares each newly
        /// chosen path to it and reopens the reader only when it changes, so consecutive points in
        /// the same grid reuse one stream.
        /// </summary>
        string m_szBinFilePath = null;
        BinaryReader m_oBinReader = null;

        /// <summary>
        /// Header of each grid file, keyed by full path in the order Directory.GetFiles returned
        /// them; that order decides ties in getBinFile.
        /// </summary>
        ListHash<GeoidHeaderData> m_aHeaderDataHash = null;

        public Geoid(String szGeoidID, String szGeoidName, String szGeoidEPSG) {
            m_szGeoidID = szGeoidID;
            m_szGeoidName = szGeoidName;
            m_szGeoidEPSG = szGeoidEPSG;
        }

        /// <summary>
        /// Disposes any previous transform before building the new one. Proj4.get() returns a
        /// shared object, and every call into it in this class is made inside a lock on that
        /// object, so transform creation and use are serialized across threads. With a null or
        /// empty geoid EPSG no new transform is built. Exceptions are logged, not thrown.
        /// </summary>
        public void setSrcEPSG(string szSrcEPSG) {
            try {
                if (m_oGeoidTran != null) {
                    m_oGeoidTran.Dispose();
                }
                if (m_szGeoidEPSG != null && m_szGeoidEPSG.Length > 0) {
                    Proj4 oProj4 = Proj4.get();
                    lock (oProj4) {
                        m_oGeoidTran = oProj4.NewTransform(szSrcEPSG, m_szGeoidEPSG);
                    }
                }
            }
            catch (System.Exception e) {
                App.e("Geoid.setSrcEpsg", e);
            }
        }
        
        /// <summary>
        /// Returns true only when the directory named by the geoid ID exists under the top-level
        /// geoid directory and every header is read without error; a missing directory returns
        /// false without creating the map.
        /// </summary>
        public bool initGeoid() {
            bool bSuccess = false;
            try {
                string szTopLevelGeoidDir = AppData.getTopLevelGeoidDir();
                string szGeoidDir = Path.Combine(szTopLevelGeoidDir, m_szGeoidID);
                if (Directory.Exists(szGeoidDir)) {
                    m_aHeaderDataHash = new ListHash<GeoidHeaderData>();
                    String[] aszFiles = Directory.GetFiles(szGeoidDir, "*.bin");
                    foreach (String szFile in aszFiles) {
                        // Each file starts with a 44-byte header of four little-endian doubles (32
                        // bytes) and three int32 values (12 bytes); the grid values follow as
                        // 4-byte floats, which is why every seek in the interpolation methods adds
                        // 44.
                        using (BinaryReader binReader = new BinaryReader(File.Open(szFile, FileMode.Open, FileAccess.Read, FileShare.Read))) {
                            double dSLAT = binReader.ReadDouble();
                            double dWLON = binReader.ReadDouble();
                            double dDLAT = binReader.ReadDouble();
                            double dDLON = binReader.ReadDouble();
                            int nNLAT = binReader.ReadInt32();
                            int nNLON = binReader.ReadInt32();
                            int nIKIND = binReader.ReadInt32();
                            // Only kind 1 is accepted; the first file of any other kind ends
                            // initialization with false, keeping the headers already added.
                            if (nIKIND != 1) {
                                App.e("Geoid.initializeGeoid", szFile + " invalid geoid file format.");
                                return false;
                            }
                            GeoidHeaderData oHead = new GeoidHeaderData();
                            oHead.m_dSLAT = dSLAT;
                            oHead.m_dWLON = dWLON;
                            oHead.m_dDLAT = dDLAT;
                            oHead.m_dDLON = dDLON;
                            oHead.m_nNLAT = nNLAT;
                            oHead.m_nNLON = nNLON;
                            oHead.m_nIKIND = nIKIND;
                            // Keyed by the full path, so later lookups use the same string that is
                            // passed to the file stream.
                            m_aHeaderDataHash.put(szFile, oHead);
                        }
                    }
                    bSuccess = true;
                }
            }
            catch (System.Exception e) {
                App.e("Geoid.initGeoid", e);
            }
            return bSuccess;
        }

        /// <summary>
        /// After this call getUndulation returns NaN because the transform is null, and the reader
        /// and transform are disposed so no file handle stays open.
        /// </summary>
        public void destroyGeoid() {
            this.m_szGeoidID = null;
            this.m_szGeoidName = null;
            this.m_szGeoidEPSG = null;
            this.m_szBinFilePath = null;
            this.m_aHeaderDataHash = null;
            if (m_oGeoidTran != null) {
                m_oGeoidTran.Dispose();
                m_oGeoidTran = null;
            }
            if (m_oBinReader != null) {
                m_oBinReader.Dispose();
                m_oBinReader = null;
            }
        }

        /// <summary>
        /// aCoords[0] and aCoords[1] are the horizontal coordinates in the source EPSG; the height
        /// fed to the transform is 0. Returns NaN when no transform is set, no grid covers the
        /// point, or any step throws.
        /// </summary>
        public double getUndulation(double[] aCoords) {
            double dUndulationHeight = double.NaN;
            try {
                if (m_oGeoidTran != null) {
                    Proj4 oProj4 = Proj4.get();
                    double[] aTranCoords = new double[3];
                    lock (oProj4) {
                        oProj4.Transform(m_oGeoidTran, aCoords[0], aCoords[1], 0d, aTranCoords);
                    }
                    // Negative longitudes are shifted into the 0–360 range used for grid lookup:
                    // −123.5 becomes 236.5. From here on index 0 is longitude and index 1
                    // latitude.
                    aTranCoords[0] = aTranCoords[0] < 0 ? aTranCoords[0] + 360 : aTranCoords[0]; 
                    String szFilePath = getBinFile(aTranCoords);
                    // The reader is swapped only when the chosen file differs from the cached one;
                    // a null path closes the old reader and leaves none open, so no interpolation
                    // runs.
                    if (szFilePath != m_szBinFilePath) {
                        m_szBinFilePath = szFilePath;
                        m_oBinReader?.Dispose();
                        m_oBinReader = null;
                        if (m_szBinFilePath != null) {
                            m_oBinReader = new BinaryReader(new System.IO.FileStream(m_szBinFilePath, FileMode.Open, FileAccess.Read, FileShare.Read));
                        }
                    }
                    if (m_szBinFilePath != null && m_oBinReader != null) {
                        dUndulationHeight = interpolateUndulation(aTranCoords);
                    }
                }
            }
            catch (System.Exception e) {
                App.e("Geoid.getUndulation", e);
            }
            return dUndulationHeight;
        }

        /// <summary>
        /// Returns the path of the best-covering grid file, or null. The first file scoring 4 is
        /// returned at once; otherwise the highest positive score wins, and on ties the earlier
        /// file is kept because the comparison is strict. If every file scores 0, the result is
        /// null.
        /// </summary>
        protected String getBinFile(double[] aCoords) {
            String szBinFilePath = null;
            try {
                if (this.m_aHeaderDataHash != null) {
                    ListHash<int> aoGridScore = new ListHash<int>();

                    // For this geoid ID, points with latitude 49–58 and longitude 230–234 go
                    // straight to the first file whose path contains the given name, skipping
                    // scoring; if no path matches, the scoring below runs as usual.
                    if ((aCoords[1] >= 49 && aCoords[1] <= 58) && (aCoords[0] <= 234 && aCoords[0] >= 230) &&
                        m_szGeoidID == GEOID_12B_ID) {
                        for (int i = 0; i < m_aHeaderDataHash.size(); i++) {
                            if (m_aHeaderDataHash.getKey(i).Contains("g2012ba4.bin")) {
                                return m_aHeaderDataHash.getKey(i);
                            }
                        }
                    }

                    for (int i = 0; i < m_aHeaderDataHash.size(); i++) {
                        GeoidHeaderData oHeaderData = m_aHeaderDataHash.get(i);
                        if (oHeaderData.m_nIKIND != 1) {
                            App.e("Geoid.getBinFile", m_aHeaderDataHash.getKey(i) + " invalid geoid header format");
                        }
                        else {
                            // Upper bounds are the last grid node: with SLAT 24, DLAT 0.5 and NLAT
                            // 21, dLatMax is 24 + 0.5 × 20 = 34.
                            double dLatMax = oHeaderData.m_dSLAT + oHeaderData.m_dDLAT * (oHeaderData.m_nNLAT - 1);
                            double dLonMax = oHeaderData.m_dWLON + oHeaderData.m_dDLON * (oHeaderData.m_nNLON - 1);
                            int nScore = getGridScore(oHeaderData.m_dSLAT, oHeaderData.m_dWLON, dLatMax, dLonMax, 
                                oHeaderData.m_dDLAT, oHeaderData.m_dDLON, aCoords);
                            if (nScore == 4) {
                                return m_aHeaderDataHash.getKey(i);
                            }
                            aoGridScore.put(m_aHeaderDataHash.getKey(i), nScore);
                        }
                    }
                    int nCurScore = 0;
                    for (int i = 0; i < aoGridScore.size(); i++) {
                        if (aoGridScore.get(i) > nCurScore) {
                            nCurScore = aoGridScore.get(i);
                            szBinFilePath = aoGridScore.getKey(i);
                        }
                    }



                }

            }
            catch (System.Exception e) {
                App.e("Geoid.getBinFile", e);
            }
            return szBinFilePath;
        }

        /// <summary>
        /// Ranks how far inside a grid a point lies, in grid cells: 0 outside the bounds, 4 when
        /// more than two cells from every edge, 3 when more than one cell from every edge, 2 when
        /// within one cell of edges along one axis only, 1 when within one cell of both a latitude
        /// and a longitude edge. Example with latitude bounds 40–50, step 0.5 and longitude well
        /// inside: lat 41.2 is 1.2 from the edge, above 1.0, giving 4; lat 40.7 gives 3; lat 40.3
        /// is within 0.5, giving 2.
        /// </summary>
        private int getGridScore(double dLatMin, double dLonMin, double dLatMax, double dLonMax, double dDeltaLat,
            double dDeltaLon, double[] aCoords) {
            int nScore = 0;
            try {
                double dCurLon = aCoords[0];
                double dCurLat = aCoords[1];

                if (dCurLat <= dLatMax && dCurLat >= dLatMin && dCurLon <= dLonMax && dCurLon >= dLonMin) {
                    if (dCurLat - dLatMin > 2 * dDeltaLat && dLatMax - dCurLat > 2 * dDeltaLat && 
                        dCurLon - dLonMin > 2 * dDeltaLon && dLonMax - dCurLon > 2 * dDeltaLon) {
                        nScore = 4;
                    }
                    else if (dCurLat - dLatMin > dDeltaLat && dLatMax - dCurLat > dDeltaLat && 
                        dCurLon - dLonMin > dDeltaLon && dLonMax - dCurLon > dDeltaLon) {
                        nScore = 3;
                    }
                    else {
                        bool bIsLatMaxDiffSmall = false;
                        bool bIsLatMinDiffSmall = false;
                        bool bIsLonMinDiffSmall = false;
                        bool bIsLonMaxDiffSmall = false;

                        if (dLatMax - dCurLat <= dDeltaLat) {
                            bIsLatMaxDiffSmall = true;
                        }
                        if (dCurLat - dLatMin <= dDeltaLat) {
                            bIsLatMinDiffSmall = true;
                        }
                        if (dLonMax - dCurLon <= dDeltaLon) {
                            bIsLonMaxDiffSmall = true;
                        }
                        if (dCurLon - dLonMin <= dDeltaLon) {
                            bIsLonMinDiffSmall = true;
                        }

                        if ((bIsLatMaxDiffSmall && !bIsLonMinDiffSmall && !bIsLonMaxDiffSmall) ||
                            (bIsLatMinDiffSmall && !bIsLonMinDiffSmall && !bIsLonMaxDiffSmall) ||
                            (bIsLonMinDiffSmall && !bIsLatMaxDiffSmall && !bIsLatMinDiffSmall) ||
                            (bIsLonMaxDiffSmall && !bIsLatMaxDiffSmall && !bIsLatMinDiffSmall)) {
                            nScore = 2;
                        }
                        else if ((bIsLatMaxDiffSmall && bIsLonMinDiffSmall) ||
                            (bIsLatMinDiffSmall && bIsLonMinDiffSmall) ||
                            (bIsLatMinDiffSmall && bIsLonMaxDiffSmall) ||
                            (bIsLatMaxDiffSmall && bIsLonMaxDiffSmall)) {
                            nScore = 1;
                        }
                    }
                
                }
            }
            catch (System.Exception e) {
                App.e("Geoid.getGridScore", e);
            }
            return nScore;
        }

        /// <summary>
        /// Uses the header of the currently open file. Row and column are the floor of the point's
        /// offset from the grid origin in cells: with SLAT 24, DLAT 0.25 and latitude 25.1 the
        /// offset is 4.4 and the row 4. A point within 0.0001 of that node is read directly;
        /// otherwise a 6×6 spline is used when row and column are at least 3 and below their counts
        /// minus 3, a 4×4 spline with a margin of 2, and bilinear weighting nearer the edges.
        /// </summary>
        protected double interpolateUndulation(double[] aCoords) {
            double dUndulationHeight = double.NaN;
            try {
                GeoidHeaderData oHeaderData = m_aHeaderDataHash.get(m_szBinFilePath);
                double dCurLon = aCoords[0];
                double dCurLat = aCoords[1];

                if (oHeaderData != null && oHeaderData.m_nIKIND == 1) {
                    double dLatMin = oHeaderData.m_dSLAT;
                    double dLatDiff = oHeaderData.m_dDLAT;
                    int nNzLat = oHeaderData.m_nNLAT;
                    double dLonMin = oHeaderData.m_dWLON; ;
                    double dLonDiff = oHeaderData.m_dDLON;
                    int nNzLon = oHeaderData.m_nNLON;
                    // Points outside the grid extent return NaN before any index is computed.
                    if (dCurLat < dLatMin || dCurLat > dLatMin + oHeaderData.m_dDLAT * oHeaderData.m_nNLAT 
                        || dCurLon < dLonMin || dCurLon > dLonMin + oHeaderData.m_dDLAT * oHeaderData.m_nNLON) {
                        return dUndulationHeight;
                    }
                   
                    double dLat_rel = ((dCurLat - dLatMin) / dLatDiff);
                    double dLon_rel = ((dCurLon - dLonMin) / dLonDiff);
                    int nRefLat_row = System.Convert.ToInt32(System.Math.Floor(dLat_rel));
                    int nRefLon_col = System.Convert.ToInt32(System.Math.Floor(dLon_rel));
                    
                    double dRefLat = dLatMin + dLatDiff * nRefLat_row;
                    double dRefLon = dLonMin + dLonDiff * nRefLon_col;

                    if (System.Math.Abs(dCurLat - dRefLat) <= 0.0001 && System.Math.Abs(dCurLon - dRefLon) <= 0.0001) {
                        // Values are stored row by row, NLON floats per latitude row after the
                        // 44-byte header: row 4, column 10 in a 100-column grid sits at byte 44 +
                        // 4 × 410 = 1684.
                        long lBuffSeek = 44 + 4 * (nRefLat_row * nNzLon + nRefLon_col);
                        if (m_oBinReader != null) {
                            m_oBinReader.BaseStream.Seek(lBuffSeek, SeekOrigin.Begin);
                            dUndulationHeight = System.BitConverter.ToSingle(m_oBinReader.ReadBytes(4), 0);
                        }
                    }
                    else if (nRefLat_row >= 3 && nRefLat_row < (nNzLat - 3) && 
                        nRefLon_col >= 3 && nRefLon_col < (nNzLon - 3)) {
                        dUndulationHeight = splineGridInterpolate(6, dCurLat, dCurLon, nRefLat_row, nRefLon_col);
                    }
                    else if (nRefLat_row >= 2 && nRefLat_row < (nNzLat - 2) && 
                        nRefLon_col >= 2 && nRefLon_col < (nNzLon - 2)) {
                        dUndulationHeight = splineGridInterpolate(4, dCurLat, dCurLon, nRefLat_row, nRefLon_col);
                    }
                    else {
                        dUndulationHeight = bilinearInterpolate(dCurLat, dCurLon, nRefLat_row, nRefLon_col);
                    }
                }
            }
            catch (System.Exception e) {
                App.e("Geoid.interpolateUndulation", e);
            }
            
            return dUndulationHeight;
        }

        /**
            nRefRow, nRefCol : base row and column of data array
         */
        private double splineGridInterpolate(int nSize, double dCurLat, double dCurLon, int nRefRow, int nRefCol) {
            double dUndulationHeight = double.NaN;
            try {
                double[,] aNval = new double[nSize, nSize];
                
                GeoidHeaderData oHeaderData = m_aHeaderDataHash.get(m_szBinFilePath);
                if (oHeaderData != null && oHeaderData.m_nIKIND == 1) {
                    double dLat_rel = (dCurLat - oHeaderData.m_dSLAT) / oHeaderData.m_dDLAT;
                    double dLon_rel = (dCurLon - oHeaderData.m_dWLON) / oHeaderData.m_dDLON;

                    int nMagInt = nSize / 2;
                    // The fractional cell position is offset by nSize/2 so spline() lands on the
                    // segment between the reference node and the next: fraction 0.25 with nSize 6
                    // gives 3.25, which uses window indices 2 and 3, that is rows ref and ref+1.
                    double dLatNormInt = dLat_rel - System.Math.Floor(dLat_rel) + nMagInt;
                    double dLonNormInt = dLon_rel - System.Math.Floor(dLon_rel) + nMagInt;
                    // Integer division makes this −2 for nSize 6 and −1 for nSize 4; the same
                    // offset applies to columns.
                    int nSrow = nSize / -2 + 1;
                    int nScol = nSrow;
                    if (m_oBinReader != null) {
                        for (int i = 0; i < nSize; i++) {
                            // Each row's seek lands on its first window column; the nSize floats
                            // read after it are consecutive columns of that row, since nScol never
                            // changes.
                            long lBuffSeek = 44 + 4 * ((nRefRow + nSrow) * oHeaderData.m_nNLON + (nRefCol + nScol));
                            m_oBinReader.BaseStream.Seek(lBuffSeek, SeekOrigin.Begin);
                            for (int j = 0; j < nSize; j++) {
                                byte[] aBytes = m_oBinReader.ReadBytes(4);
                                aNval[i, j] = System.BitConverter.ToSingle(aBytes, 0);
                            }
                            nSrow += 1;
                        }
                    }

                    double[] aMVal = new double[nSize];
                    double[] aMVal2 = new double[nSize];
                    double[] aTVal = new double[nSize];
                    // aTVal[i] ends up as row i's value at the point's longitude; the latitude
                    // spline after the loop combines those row values into the result.
                    for (int i = 0; i < nSize; i++) {
                        for (int j = 0; j < nSize; j++) {
                            aMVal[j] = aNval[i, j];
                            aMVal2 = initSpline(aMVal, nSize);
                            aTVal[i] = spline(dLonNormInt, aMVal, nSize, aMVal2);
                        }
                    }
                    aMVal2 = initSpline(aTVal, nSize);
                    dUndulationHeight = spline(dLatNormInt, aTVal, nSize, aMVal2);


                }
            }
            catch (System.Exception e) {
                App.e("Geoid.splineNInterpolate", e);
            }
            return dUndulationHeight;
        }

        /**
           nRefRow, nRefCol : base row and column of data array
       */
        private double bilinearInterpolate(double dCurLat, double dCurLon, int nRefRow, int nRefCol) {
            double dUndulationHeight = double.NaN;
            try {
                GeoidHeaderData oHeaderData = m_aHeaderDataHash.get(m_szBinFilePath);
                if (oHeaderData != null && oHeaderData.m_nIKIND == 1) {
                    double dLatMax = oHeaderData.m_dSLAT + oHeaderData.m_dDLAT * (oHeaderData.m_nNLAT - 1);
                    double dLat_rel = (dCurLat - oHeaderData.m_dSLAT) / oHeaderData.m_dDLAT;
                    double dLon_rel = (dCurLon - oHeaderData.m_dWLON) / oHeaderData.m_dDLON;

                    double dLatNormInt = dLat_rel - System.Math.Floor(dLat_rel);
                    double dLonNormInt = dLon_rel - System.Math.Floor(dLon_rel);
                    double dPos1 = 1 - dLatNormInt;
                    double dPos2 = 1 - dLonNormInt;

                    // On the last latitude row there is no row above, so only the two nodes in
                    // that row are blended along longitude; the divisor dLonNormInt + dPos2 equals
                    // 1.
                    if (dLatMax - dCurLat < 0.0001) {
                        long lBuffSeek = 44 + (long)(4 * (nRefRow * oHeaderData.m_nNLON + System.Math.Floor(dLon_rel)));
                        if (m_oBinReader != null) {
                            m_oBinReader.BaseStream.Seek(lBuffSeek, SeekOrigin.Begin);
                            double dNval00 = System.BitConverter.ToSingle(m_oBinReader.ReadBytes(4), 0);
                            lBuffSeek = 44 + (long)(4 * (nRefRow * oHeaderData.m_nNLON + System.Math.Floor(dLon_rel) + 1));
                            m_oBinReader.BaseStream.Seek(lBuffSeek, SeekOrigin.Begin);
                            double dNval01 = System.BitConverter.ToSingle(m_oBinReader.ReadBytes(4), 0);
                            dUndulationHeight = dNval00 * dPos2 / (dLonNormInt + dPos2) + dNval01 * dLonNormInt / (dLonNormInt + dPos2);
                        }
                    }
                    else {

                        long lBuffSeek = 44 + (long)(4 * (nRefRow * oHeaderData.m_nNLON + System.Math.Floor(dLon_rel)));
                        if (m_oBinReader != null) {
                            m_oBinReader.BaseStream.Seek(lBuffSeek, SeekOrigin.Begin);
                            double dNval00 = System.BitConverter.ToSingle(m_oBinReader.ReadBytes(4), 0);
                            lBuffSeek = 44 + (long)(4 * (nRefRow * oHeaderData.m_nNLON + (System.Math.Floor(dLon_rel) + 1)));
                            m_oBinReader.BaseStream.Seek(lBuffSeek, SeekOrigin.Begin);
                            double dNval01 = System.BitConverter.ToSingle(m_oBinReader.ReadBytes(4), 0);
                            lBuffSeek = 44 + (long)(4 * ((nRefRow + 1) * oHeaderData.m_nNLON + System.Math.Floor(dLon_rel)));
                            m_oBinReader.BaseStream.Seek(lBuffSeek, SeekOrigin.Begin);
                            double dNval10 = System.BitConverter.ToSingle(m_oBinReader.ReadBytes(4), 0);
                            lBuffSeek = 44 + (long)(4 * ((nRefRow + 1) * oHeaderData.m_nNLON + (System.Math.Floor(dLon_rel) + 1)));
                            m_oBinReader.BaseStream.Seek(lBuffSeek, SeekOrigin.Begin);
                            double dNval11 = System.BitConverter.ToSingle(m_oBinReader.ReadBytes(4), 0);

                            dUndulationHeight = dNval00 * dPos1 * dPos2 + dNval01 * dLonNormInt * dPos1 + dNval10 * dPos2 * dLatNormInt + dNval11 * dLonNormInt * dLatNormInt;
                        }
                    }
                }
            }
            catch (System.Exception e) {
                App.e("Geoid.bilinearInterpolate", e);
            }
            return dUndulationHeight; 
        }

        /// <summary>
        /// Computes the second-derivative moments of a natural cubic spline through aVals at unit
        /// spacing, with both end moments 0. The system 0.5·m[i−1] + 2·m[i] + 0.5·m[i+1] =
        /// 3·(y[i+1] − 2y[i] + y[i−1]) is tridiagonal: the first loop eliminates forward, storing
        /// the factors in adSaveLocMoment, and the second loop back-substitutes from the end.
        /// </summary>
        private double[] initSpline(double[] aVals, long nSize) {
            double[] aMomentVal = new double[nSize];
            try {
                double[] adSaveLocMoment = new double[nSize];
                adSaveLocMoment[0] = 0;
                aMomentVal[0] = 0;
                long i;

                for (i = 1; i < nSize - 1; i++) {
                    double dSaveMomentNum = adSaveLocMoment[i - 1] / 2 + 2;
                    adSaveLocMoment[i] = -0.5 / dSaveMomentNum;
                    aMomentVal[i] = (3 * (aVals[i + 1] - 2 * aVals[i] + aVals[i - 1]) - (aMomentVal[i - 1] / 2)) / dSaveMomentNum;
                }

                aMomentVal[nSize - 1] = 0;

                for (i = nSize - 2; i > 0; i--) {
                    aMomentVal[i] = adSaveLocMoment[i] * aMomentVal[i + 1] + aMomentVal[i];
                }
            }
            catch (System.Exception e) {
                App.e("Geoid.initSpline", e);
            }
            return aMomentVal;
        }

        /// <summary>
        /// Evaluates the spline at dRelLoc, a position in node units. Inside the range it takes the
        /// segment between nodes k−1 and k, with k the integer part, and evaluates the cubic in its
        /// fractional part t: t 0 returns aVals[k−1] and t 1 returns aVals[k]. Outside the range
        /// the expression is linear in dRelLoc. Callers pass positions of at least nSize/2, so k −
        /// 1 stays inside the arrays.
        /// </summary>
        private double spline(double dRelLoc, double[] aVals, long nSize, double[] aMoments) {
            int nAbsLoc;
            double dLocWeight, dFitVal = double.NaN;
            try {
                if (dRelLoc < 0) {
                    dFitVal = (aVals[0] + (dRelLoc - 2) * (aVals[1] - aVals[0] - aMoments[1] / 6));
                }
                else if (dRelLoc >= nSize) {
                    dFitVal = aVals[nSize - 1] + (dRelLoc - nSize - 1) * (aVals[nSize - 1] - aVals[nSize - 2] + aMoments[nSize - 2] / 6);
                }
                else {
                    nAbsLoc = (int)(dRelLoc);
                    dLocWeight = dRelLoc - nAbsLoc;
                    dFitVal = aVals[nAbsLoc - 1] + dLocWeight * (aVals[nAbsLoc] - aVals[nAbsLoc - 1] - aMoments[nAbsLoc - 1] / 3
                        - aMoments[nAbsLoc] / 6 + dLocWeight * (aMoments[nAbsLoc - 1] / 2 + dLocWeight * (aMoments[nAbsLoc] - aMoments[nAbsLoc - 1]) / 6));
                }
            }
            catch (System.Exception e) {
                App.e("Geoid.spline", e);
            }
            return dFitVal;
        }

        /// <summary>
        /// Header of one grid file: SLAT and WLON are the latitude and longitude of the first node,
        /// DLAT and DLON the node spacing, NLAT and NLON the node counts; NaN and −1 mark fields
        /// not yet read.
        /// </summary>
        protected class GeoidHeaderData {
            public Double m_dSLAT = double.NaN;
            public Double m_dWLON = double.NaN;
            public Double m_dDLAT = double.NaN;
            public Double m_dDLON = double.NaN;
            public int m_nNLAT = -1;
            public int m_nNLON = -1;
            public int m_nIKIND = -1;
        }
    }
}
