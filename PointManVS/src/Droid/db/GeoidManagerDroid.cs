/*
 * Holds at most one user-selected Geoid and answers altitude-correction queries from it.
 * setManagerGeoid replaces or clears that geoid. getGeoidCorrection, setSrcEPSG and getGeoidName
 * act only while m_bHasUserGeoid is true, which happens only after initGeoid succeeded.
 */
using System;
using PointManVS.db;
using PointManVS.model;
using Android.App;
using Android.OS;
using Android.Widget;
using System.Collections.Concurrent;


namespace PointManVS.Droid.db
{
    class GeoidManagerDroid : GeoidManager
    {
        private Geoid m_oUserGeoid;
        /// <summary>
        /// May be false while m_oUserGeoid is non-null, when initGeoid failed, so every reader
        /// checks both fields.
        /// </summary>
        private bool m_bHasUserGeoid;
        public GeoidManagerDroid()
        {
        }
        public override bool setManagerGeoid(string szGeoidID, string szGeoidName, string szGeoidEPSG)
        {
            bool bRet = true;
            try
            {
                if (szGeoidID != null && szGeoidID.Length > 0 && szGeoidID != null && szGeoidID.Length > 0 && szGeoidID != null && szGeoidID.Length > 0)
                {
                    // The previous geoid is destroyed before it is replaced. A failed init leaves
                    // the new object in place but flagged unusable, and the method returns false.
                    if (m_oUserGeoid != null) m_oUserGeoid.destroyGeoid();
                    m_oUserGeoid = new Geoid(szGeoidID, szGeoidName, szGeoidEPSG);
                    bool bInit = m_oUserGeoid.initGeoid();
                    if (!bInit) bRet = false;
                    m_bHasUserGeoid = bRet;
                }
                else
                {
                    // A null or empty ID clears the geoid and still returns true.
                    if (m_oUserGeoid != null) m_oUserGeoid.destroyGeoid();
                    m_oUserGeoid = null;
                    m_bHasUserGeoid = false;
                }
            }
            catch (Exception e)
            {
                App.e("GeoidManagerDroid.setManagerGeoid", e);
                bRet = false;
                m_bHasUserGeoid = false;
            }
            return bRet;
        }
        public override double getGeoidCorrection(double[] aCoords, bool bIsInternalGPS)
        {
            // NaN means no correction is available; LocationManagerDroid.setGeoidCorrection then
            // leaves the altitude unchanged.
            double dCorrection = Double.NaN;
            try
            {
                if (m_oUserGeoid != null && m_bHasUserGeoid)
                {
                    dCorrection = m_oUserGeoid.getUndulation(aCoords);
                }
            }
            catch (Exception e)
            {
                App.e("GeoidManagerDroid.getGeoidCorrection", e);
            }
            return dCorrection;
        }

        public override void setSrcEPSG(string szSrcEpsg)
        {
            try
            {
                // Falls back to EPSG:4326 when no source CRS is given.
                if (szSrcEpsg == null || szSrcEpsg.Length < 1) szSrcEpsg = "EPSG:4326";
                if (m_oUserGeoid != null && m_bHasUserGeoid)
                {
                    m_oUserGeoid.setSrcEPSG(szSrcEpsg);
                }
            }
            catch (Exception e)
            {
                App.e("GeoidManagerDroid.setSrcEPSG", e);
            }
        }

        public override string getGeoidName()
        {
            if (m_bHasUserGeoid == true && m_oUserGeoid != null) return m_oUserGeoid.m_szGeoidName;
            return null;
        }
    }
}
