/*
 * Extends the shared device and type lists with Android entries. Each device list is the base list
 * plus the names of bonded Bluetooth devices, and each type list is the base list plus a fixed set
 * of type names. The bonded names are read once and cached in m_aDeviceList until RefreshLists
 * clears the cache. While Bluetooth is off, the names come from a slash-joined string that was
 * saved in the app settings the last time it was on, so the pick lists keep showing known devices.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Android.Bluetooth;
using PointManVS.db;

namespace PointManVS.Droid.db
{
    public class RemoteDevicesDroid : RemoteDevices
    {
        /// <summary>
        /// Cache shared by the GPS, locator and tag reader device lists; null means it has not been
        /// loaded yet.
        /// </summary>
        protected List<String> m_aDeviceList = null;

        /// <summary>
        /// The next getPairedDevices call reads the adapter or the saved settings again.
        /// </summary>
        public override void RefreshLists()
        {
            m_aDeviceList = null;
        }

        /// <summary>
        /// Returns the base list with the cached names appended; an error while appending is logged
        /// and the partial list is still returned.
        /// </summary>
        public override List<String> getGpsDevices()
        {
            List<String> aList = base.getGpsDevices();
            try
            {
                foreach (String szDev in getPairedDevices())
                {
                    aList.Add(szDev);
                }
            }
            catch (Exception ex)
            {
                App.e("RemoteDevicesDroid.getGpsDevices", ex);
            }
            return aList;
        }

        /// <summary>
        /// Type names are appended in a fixed order after whatever the base class supplies.
        /// </summary>
        public override List<String> getGpsTypes()
        {
            List<String> aList = base.getGpsTypes();
            try
            {
                aList.Add("Bad Elf");
                aList.Add("BlueStar GPS");
                aList.Add("Emlid");
                aList.Add("Juniper Geode");
                aList.Add("Mock Location");
                aList.Add("Brimeto DA1");
                aList.Add("Brimeto R-Series");
                aList.Add("Brimeto SPS");
                aList.Add("Spectra Precision");
                aList.Add("Other");
            }
            catch (Exception ex)
            {
                App.e("RemoteDevicesDroid.getGpsTypes", ex);
            }
            return aList;
        }

        /// <summary>
        /// Uses the same paired-device names as the GPS list, since both read one cache.
        /// </summary>
        public override List<String> getLocatorDevices()
        {
            List<String> aList = base.getLocatorDevices();
            try
            {
                foreach (String szDev in getPairedDevices())
                {
                    aList.Add(szDev);
                }
            }
            catch (Exception ex)
            {
                App.e("RemoteDevicesDroid.getLocatorDevices", ex);
            }
            return aList;
        }

        /// <summary>
        /// Fixed locator type names, appended after the base entries.
        /// </summary>
        public override List<String> getLocatorTypes()
        {
            List<String> aList = base.getLocatorTypes();
            try
            {
                aList.Add("Vivax");
                aList.Add("Fuji");
                aList.Add("Radiodetection");
                aList.Add("Dynatel");
                aList.Add("Subsite");
                aList.Add("Laser Tech");
            }
            catch (Exception ex)
            {
                App.e("RemoteDevicesDroid.getLocatorTypes", ex);
            }
            return aList;
        }

        /// <summary>
        /// Same cached device names as the other device lists.
        /// </summary>
        public override List<String> getTagReaderDevices()
        {
            List<String> aList = base.getTagReaderDevices();
            try
            {
                foreach (String szDev in getPairedDevices())
                {
                    aList.Add(szDev);
                }
            }
            catch (Exception ex)
            {
                App.e("RemoteDevicesDroid.getTagReaderDevices", ex);
            }
            return aList;
        }

        public override List<String> getTagReaderTypes()
        {
            List<String> aList = base.getTagReaderTypes();
            try
            {
                aList.Add("TSL");
            }
            catch (Exception ex)
            {
                App.e("RemoteDevicesDroid.getTagReaderTypes", ex);
            }
            return aList;
        }

        /// <summary>
        /// The list is assigned before it is filled, so if reading fails part way, the partial list
        /// stays cached and is not read again until RefreshLists.
        /// </summary>
        protected List<String> getPairedDevices()
        {
            try
            {
                if (m_aDeviceList == null)
                {
                    m_aDeviceList = new List<string>();
                    getBtPairedDevices(m_aDeviceList);
                }
            }
            catch (Exception ex)
            {
                App.e("RemoteDevicesDroid.getPairedDevices", ex);
            }
            return m_aDeviceList;
        }

        /// <summary>
        /// Appends names to aList and, when the adapter is on, also saves them for use while it is
        /// off.
        /// </summary>
        protected void getBtPairedDevices(List<string> aList)
        {
            try
            {
                BluetoothAdapter oAdapter = BluetoothAdapter.DefaultAdapter;
                // On hardware without Bluetooth the default adapter is null; the resulting
                // exception is caught and logged, and the list stays empty.
                if (!oAdapter.IsEnabled)
                {
                    PointManVS.utils.IsolatedStorageSettings oSettings = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
                    // The device is now disabled (bluetooth-wise) and unavailable, so get the string we 
                    // saved last time it was enabled...
                    if (oSettings == null)
                    {
                        return;
                    }
                    else
                    {
                        String szDevices = "";
                        lock (oSettings)
                        {
                            szDevices = oSettings.GetString("App_BluetoothDevices", "");
                        }
                        if ((szDevices != null) && (szDevices.Length > 0))
                        {
                            // Empty tokens are skipped, so the trailing slash written below drops
                            // out; for example, "A/B/" splits into "A", "B" and "", which yields
                            // just A and B.
                            String[] aTokens = szDevices.Split("/");
                            for (int i = 0; i < aTokens.Length; i++)
                            {
                                if (aTokens[i].Length > 0)
                                {
                                    aList.Add(aTokens[i]);
                                }
                            }
                        }
                        return;
                    }
                }
                List<String> aSaveList = new List<String>();
                ICollection<BluetoothDevice> oPairedDevices = oAdapter.BondedDevices;
                int nCount = 0;
                foreach (BluetoothDevice oDev in oPairedDevices)
                {
                    ++nCount;
                    string szName = oDev.Name;
                    string szAddress = oDev.Address;
                    App.e("RemoteDevicesDroid.getBtPairedDevices", "Name: " + (szName == null ? "null" : szName));
                    App.e("RemoteDevicesDroid.getBtPairedDevices", "Address: " + (szAddress == null ? "null" : szAddress));
                    // Same fallback as the locator reader's matching: the address when there is no
                    // name, otherwise "Null n" with n the 1-based position.
                    if (szName == null)
                    {
                        szName = szAddress;
                    }
                    if (szName == null)
                    {
                        szName = "Null " + nCount.ToString();
                    }
                    aList.Add(szName);
                    aSaveList.Add(szName);
                }
                // Each name is followed by a slash, so two devices A and B are saved as "A/B/";
                // the lock guards the shared settings object during the write and the commit.
                PointManVS.utils.IsolatedStorageSettings oSettingsRW = PointManVS.utils.IsolatedStorageSettings.ApplicationSettings;
                if (oSettingsRW != null)
                {
                    StringBuilder oBuf = new StringBuilder();
                    for (int i = 0; i < aSaveList.Count; i++)
                    {
                        oBuf.Append(aSaveList[i]).Append("/");
                    }
                    lock (oSettingsRW)
                    {
                        oSettingsRW.PutString("App_BluetoothDevices", oBuf.ToString());
                        oSettingsRW.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                App.e("RemoteDevicesDroid.getBtPairedDevices", ex);
            }
        }
    }
}
