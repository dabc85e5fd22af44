using System;
using System.Globalization;
using Android.Content;

namespace PointManVS.utils
{
    /// <summary>
    /// The app's key-value settings store, kept in the Android SharedPreferences file
    /// STORE_NAME. Puts are gathered in one editor and saved by Commit; reads see the saved
    /// values. One instance serves the whole app, and callers lock on it to keep related reads
    /// and writes together.
    /// </summary>
    public class IsolatedStorageSettings
    {
        /// <summary>
        /// SharedPreferences file name, apart from the legacy AppSettings.APP_STORE
        /// </summary>
        private const string STORE_NAME = "IsolatedStorageSettings";

        private static IsolatedStorageSettings      g_oSettings     = null;
        private static readonly object              g_oLock         = new object();

        /// <summary>
        /// The app's settings store, opened on first use
        /// </summary>
        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (g_oLock)
                {
                    if (g_oSettings == null)
                    {
                        g_oSettings = new IsolatedStorageSettings(Android.App.Application.Context.GetSharedPreferences(STORE_NAME, FileCreationMode.Private));
                    }

                    return g_oSettings;
                }
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="oPrefs"></param>
        protected IsolatedStorageSettings(ISharedPreferences oPrefs)
        {
            m_oPrefs = oPrefs;
        }

        /// <summary>
        /// Saved value, or the default when the key has none
        /// </summary>
        public bool GetBoolean(string szKey, bool bDefault)
        {
            return m_oPrefs.GetBoolean(szKey, bDefault);
        }

        public int GetInt(string szKey, int nDefault)
        {
            return m_oPrefs.GetInt(szKey, nDefault);
        }

        public float GetFloat(string szKey, float fDefault)
        {
            return m_oPrefs.GetFloat(szKey, fDefault);
        }

        public string GetString(string szKey, string szDefault)
        {
            return m_oPrefs.GetString(szKey, szDefault);
        }

        /// <summary>
        /// A long is kept as its invariant text
        /// </summary>
        public long GetLong(string szKey, long nDefault)
        {
            string szValue = m_oPrefs.GetString(szKey, null);
            return szValue != null ? long.Parse(szValue, CultureInfo.InvariantCulture) : nDefault;
        }

        /// <summary>
        /// A double is kept as its round-trip invariant text, so it is read back exactly
        /// </summary>
        public double GetDouble(string szKey, double dDefault)
        {
            string szValue = m_oPrefs.GetString(szKey, null);
            return szValue != null ? double.Parse(szValue, CultureInfo.InvariantCulture) : dDefault;
        }

        /// <summary>
        /// Puts a value; it is saved by the next Commit
        /// </summary>
        public void PutBoolean(string szKey, bool bValue)
        {
            lock (g_oLock)
            {
                getEditor().PutBoolean(szKey, bValue);
            }
        }

        public void PutInt(string szKey, int nValue)
        {
            lock (g_oLock)
            {
                getEditor().PutInt(szKey, nValue);
            }
        }

        public void PutFloat(string szKey, float fValue)
        {
            lock (g_oLock)
            {
                getEditor().PutFloat(szKey, fValue);
            }
        }

        public void PutString(string szKey, string szValue)
        {
            lock (g_oLock)
            {
                getEditor().PutString(szKey, szValue);
            }
        }

        public void PutLong(string szKey, long nValue)
        {
            lock (g_oLock)
            {
                getEditor().PutString(szKey, nValue.ToString(CultureInfo.InvariantCulture));
            }
        }

        public void PutDouble(string szKey, double dValue)
        {
            lock (g_oLock)
            {
                getEditor().PutString(szKey, dValue.ToString("R", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Saves the values put since the last Commit
        /// </summary>
        public void Commit()
        {
            lock (g_oLock)
            {
                if (m_oEditor != null)
                {
                    m_oEditor.Commit();
                    m_oEditor = null;
                }
            }
        }

        /// <summary>
        /// The editor gathering the puts, opened by the first put after a Commit
        /// </summary>
        protected ISharedPreferencesEditor getEditor()
        {
            if (m_oEditor == null)
            {
                m_oEditor = m_oPrefs.Edit();
            }

            return m_oEditor;
        }

        /// <summary>
        /// The SharedPreferences file
        /// </summary>
        protected ISharedPreferences                m_oPrefs;

        /// <summary>
        /// Puts not yet committed, or null
        /// </summary>
        protected ISharedPreferencesEditor          m_oEditor       = null;
    }
}
