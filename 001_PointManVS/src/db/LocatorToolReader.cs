using System;
using System.Globalization;

using PointManVS.model;
using Xamarin.Forms;

namespace PointManVS.db
{
    /// <summary>
    /// Reads a cable locator or laser over Bluetooth. The platform class (LocatorToolReaderDroid)
    /// connects or listens and hands every received line to Parse, which turns it into a
    /// LocatorData for the listener. The locator type is the index of its name in
    /// RemoteDevices.getLocatorTypes: None 0, Vivax 1, Fuji 2, Radiodetection 3, Dynatel 4,
    /// Subsite 5, Laser Tech 6.
    /// </summary>
    public abstract class LocatorToolReader
    {
        protected const int LOCTYPE_NONE = 0;
        protected const int LOCTYPE_VIVAX = 1;
        protected const int LOCTYPE_FUJI = 2;
        protected const int LOCTYPE_RD = 3;
        protected const int LOCTYPE_3MD = 4;
        protected const int LOCTYPE_SUBSITE = 5;
        protected const int LOCTYPE_LASERTECH = 6;

        private static LocatorToolReader g_oThis;

        protected string m_szLocator = "";
        protected string m_szLocType = "";
        protected int m_nLocType = LOCTYPE_NONE;
        protected string m_szLastError = "";
        protected string m_szDevName = "";
        protected LocatorToolReaderListener m_oListener = null;

        public static LocatorToolReader get()
        {
            if (g_oThis == null)
            {
                g_oThis = new PointManVS.Droid.db.LocatorToolReaderDroid();
            }
            return g_oThis;
        }

        public abstract bool start(LocatorToolReaderListener oListener);

        public abstract bool isConnected();

        public abstract bool isServerMode();

        public abstract bool isSettingsChange();

        public abstract bool isPausedFeed();

        public abstract bool PauseFeed(bool bPauseFeed);

        public abstract void stop();

        public string getDeviceName()
        {
            return m_szDevName;
        }

        /// <summary>
        /// Keeps the configured type name (isSettingsChange compares it) and its number. A name
        /// that is not in the list, such as the settings default "No Type", is None.
        /// </summary>
        protected void setLocatorType(string szLocType)
        {
            m_szLocType = szLocType;
            if (szLocType == AppSettings.APP_BLUETOOTH_LOCTYPE_VIVAX)
                m_nLocType = LOCTYPE_VIVAX;
            else if (szLocType == AppSettings.APP_BLUETOOTH_LOCTYPE_FUJI)
                m_nLocType = LOCTYPE_FUJI;
            else if (szLocType == AppSettings.APP_BLUETOOTH_LOCTYPE_RD)
                m_nLocType = LOCTYPE_RD;
            else if (szLocType == AppSettings.APP_BLUETOOTH_LOCTYPE_3MD)
                m_nLocType = LOCTYPE_3MD;
            else if (szLocType == AppSettings.APP_BLUETOOTH_LOCTYPE_SUBSITE)
                m_nLocType = LOCTYPE_SUBSITE;
            else if (szLocType == AppSettings.APP_BLUETOOTH_LOCTYPE_LASERTECH)
                m_nLocType = LOCTYPE_LASERTECH;
            else
                m_nLocType = LOCTYPE_NONE;
        }

        /// <summary>
        /// Decodes one trimmed line of the configured locator type and passes the reading to the
        /// listener on the main thread. Lines that carry no reading are dropped. Only the Laser
        /// Tech sentence is decoded: the line formats of the Vivax, Fuji, Radiodetection, Dynatel
        /// and Subsite locators are not known here, so their lines give no reading.
        /// </summary>
        public void Parse(string szLine)
        {
            LocatorData oData = null;
            if (m_nLocType == LOCTYPE_LASERTECH)
                oData = ParseLaserTech(szLine);

            if (oData == null)
                return;

            LocatorToolReaderListener oListener = m_oListener;
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (oListener != null)
                        oListener.onUpdateLocator(oData);
                }
                catch (Exception ex)
                {
                    App.e("LocatorToolReader.Parse", ex);
                }
            });
        }

        /// <summary>
        /// Laser Technology's published horizontal-vector sentence, sent once for each shot:
        /// "$PLTIT,HV,HD,unit,AZ,D,INC,D,SD,unit*cs" with the distances in feet (F), yards (Y) or
        /// metres (M) and the angles in degrees. A shot is logged at once. Other sentences
        /// (heights, missing line) give no reading.
        /// </summary>
        protected LocatorData ParseLaserTech(string szLine)
        {
            int nStar = szLine.IndexOf('*');
            string[] aFields = (nStar >= 0 ? szLine.Substring(0, nStar) : szLine).Split(',');
            if (aFields.Length < 10 || aFields[0] != "$PLTIT" || aFields[1] != "HV")
                return null;

            double dHorizontal = getMetres(aFields[2], aFields[3]);
            double dAzimuth = getNumber(aFields[4]);
            double dIncline = getNumber(aFields[6]);
            double dSlope = getMetres(aFields[8], aFields[9]);
            if (double.IsNaN(dHorizontal))
                return null;

            return new LocatorDataLaser(dHorizontal, double.IsNaN(dSlope) ? dHorizontal : dSlope,
                double.IsNaN(dAzimuth) ? 0 : dAzimuth, double.IsNaN(dIncline) ? 0 : dIncline, true);
        }

        protected double getMetres(string szValue, string szUnit)
        {
            double dValue = getNumber(szValue);
            if (szUnit == "F")
                return dValue * 0.3048;
            if (szUnit == "Y")
                return dValue * 0.9144;
            return dValue;
        }

        protected double getNumber(string szValue)
        {
            double dValue;
            if (!double.TryParse(szValue, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                return double.NaN;
            return dValue;
        }
    }
}
