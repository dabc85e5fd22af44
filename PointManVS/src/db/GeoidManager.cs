/*
 * Provides one process-wide geoid manager: get() creates a GeoidManagerDroid on its first call and
 * returns that same instance afterwards. The base methods here only store the geoid identity or
 * return NaN or null, leaving real results to overriding subclasses.
 */
using System;
using PointManVS.utils;

namespace PointManVS.db {
    class GeoidManager {
        static GeoidManager g_oMgr = null;

        public static GeoidManager get() {
            if (g_oMgr == null) {
                g_oMgr = new Droid.db.GeoidManagerDroid();
            }
            return g_oMgr;
        }

        public String m_szGeoidID = null;
        private String m_szGeoidName = null;
        private String m_szGeoidEPSG = null;

        public GeoidManager() {
        }

        /// <summary>
        /// The base version holds no geoid data and returns NaN for any coordinates and either GPS
        /// flag.
        /// </summary>
        public virtual double getGeoidCorrection(double[] aCoords, bool bIsInternalGPS) {
            return double.NaN;
        }

        public virtual bool setManagerGeoid(string szGeoidID, string szGeoidName, string szGeoidEPSG) {
            this.m_szGeoidID = szGeoidID;
            this.m_szGeoidName = szGeoidName;
            this.m_szGeoidEPSG = szGeoidEPSG;
            return true;
        }

        public virtual void setSrcEPSG(string szCollectingEPSG) {
        }

        public virtual string getGeoidName() {
            return null;
        }
    }
}
