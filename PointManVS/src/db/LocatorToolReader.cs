using System;
using System.Globalization;

using PointManVS.model;
using Xamarin.Forms;

namespace PointManVS.db
{
    /// <summary>
    /// Reads a cable locator or laser over Bluetooth. The platform class (LocatorToolReaderDroid)
    /// connects or listens and hands every received line to Parse. The locator type is the index of its name in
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
        /// Receives one trimmed line of the configured locator type. Of the types, only Laser
        /// Tech publishes its serial format (the TruPulse user's manual, "Serial Data Interface"):
        /// a shot is sent as the horizontal vector message
        /// $PLTIT,HV,HD,units,AZ,units,INC,units,SD,units*csum, distances in F (feet), Y (yards)
        /// or M (meters), angles in D (degrees), csum the hex XOR of the characters between '$'
        /// and '*'. It goes to the listener on the main thread as a logged LocatorDataLaser in
        /// meters and degrees. A message without distances (inclination only), another message
        /// type, a wrong checksum and the lines of the other types give no reading.
        /// </summary>
        public void Parse(string szLine)
        {
            if (m_nLocType != LOCTYPE_LASERTECH || szLine == null || !szLine.StartsWith("$PLTIT,HV,"))
                return;

            int nStar = szLine.LastIndexOf('*');
            int nCheck;
            if (nStar < 0 || nStar + 3 != szLine.Length ||
                !int.TryParse(szLine.Substring(nStar + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nCheck))
                return;
            int nSum = 0;
            for (int i = 1; i < nStar; i++)
                nSum ^= szLine[i];
            string[] aFields = szLine.Substring(1, nStar - 1).Split(',');
            if (nCheck != nSum || aFields.Length < 10)
                return;

            // A value with its unit field, in meters or degrees; NaN when empty or of another unit.
            Func<int, bool, double> fnValue = (nField, bAngle) =>
            {
                double dValue;
                string szUnit = aFields[nField + 1];
                if (!double.TryParse(aFields[nField], NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                    return double.NaN;
                if (bAngle)
                    return szUnit == "D" ? dValue : double.NaN;
                return szUnit == "M" ? dValue : szUnit == "F" ? dValue * 0.3048 : szUnit == "Y" ? dValue * 0.9144 : double.NaN;
            };
            double dHorizontalDistance = fnValue(2, false);
            double dAzimuth = fnValue(4, true);
            double dIncline = fnValue(6, true);
            double dSlopeDistance = fnValue(8, false);
            if (double.IsNaN(dHorizontalDistance) || double.IsNaN(dAzimuth) || double.IsNaN(dIncline) || double.IsNaN(dSlopeDistance))
                return;

            LocatorData oData = new LocatorDataLaser(dHorizontalDistance, dSlopeDistance, dAzimuth, dIncline, true);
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
    }
}
