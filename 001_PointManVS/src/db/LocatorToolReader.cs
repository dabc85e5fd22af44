using System;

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
        /// Receives one trimmed line of the configured locator type. The line formats of the
        /// locators are not known here (the code shows none of them), so no line gives a reading
        /// yet and nothing is passed to the listener.
        /// </summary>
        public void Parse(string szLine)
        {
        }
    }
}
