/*
 * Connects to a paired Bluetooth GPS receiver and turns its NMEA stream into location updates for
 * one listener. start finds a bonded device whose name or address matches the saved setting, opens
 * an RFCOMM socket to it, and hands the socket to a BtSocketReaderThread. That thread reads lines
 * in the background and feeds them to an NmeaReader. The NmeaReader calls back onUpdateGPS with
 * parsed fixes and onGGA with raw GGA sentences. A GGA sentence starts or refreshes an
 * NtripClient, and the client's correction bytes are written back to the receiver over the same
 * socket. The outer class and the thread share state through public flags, which isConnected,
 * isPausedFeed, PauseFeed and stop read or set.
 */
using System;
using System.Collections.Generic;
using Android.Bluetooth;
using PointManVS.db;
using PointManVS.model;
using PointManVS.utils;
using System.Runtime.CompilerServices;
using Xamarin.Forms;


namespace PointManVS.Droid.db
{
	public class ExternalGpsReaderDroid : ExternalGpsReader
	{
        /// <summary>
        /// Fixed service UUID passed when creating the RFCOMM socket to the receiver.
        /// </summary>
        protected static Java.Util.UUID BLUETOOTH_UUID = Java.Util.UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");
        public BtSocketReaderThread m_oThread;
		protected BluetoothAdapter m_oBtAdapter;
		protected BluetoothDevice m_oBtDevice;

		/// <summary>
		/// Any exception while getting the default adapter is swallowed, so m_oBtAdapter stays null
		/// and start later fails with "Bluetooth hardware not found."
		/// </summary>
		public ExternalGpsReaderDroid()
		{
			try
			{ 
				m_oBtAdapter = BluetoothAdapter.DefaultAdapter;
			}
			catch(Exception e)
            {
			}
		}

		/// <summary>
		/// Returns true only once a socket is connected and the reader thread has been started. Any
		/// failure stores its message in m_szLastError, logs it and returns false.
		/// </summary>
		public override bool start(LocationListener oListener)
		{
			try
			{
				if (m_oBtAdapter == null) throw new Exception("Bluetooth hardware not found.");
				if (m_oBtAdapter.IsEnabled == false) throw new Exception("Bluetooth is not enabled");

				AppSettings oSettings = App.get().getAppSettings();

				string szBtAddr = oSettings.szBluetoothGPS;
				string szBluetoothGPSType = oSettings.szBluetoothGPSType;

				// These two types mean the position comes from the phone's own GPS, so the
				// external reader refuses to start.
				if(szBluetoothGPSType.Equals("Internal") || szBluetoothGPSType.Equals("Internal Linked"))
				{
					throw new Exception("Bluetooth gps configured to internal");
				}
				m_oBtDevice = null;
				BluetoothSocket oBtSocket = null;
				string szBtName;
				string szBtAdd;
                ICollection<BluetoothDevice> aDevices = m_oBtAdapter.BondedDevices;

				// Counts the devices visited so far, so that nameless devices get distinct
				// placeholders; for example, a third device with neither name nor address becomes
				// "Null 3".
				int pages = 0;

                foreach (BluetoothDevice oDevice in aDevices)
                {

                    // Each device has its own try, so a failed Connect on one matching device is
                    // logged and the loop moves on. m_oBtDevice is set only after Connect
                    // succeeds.
                    try
                    {
                        pages++;
                        BluetoothDevice d = oDevice;

                        szBtName = d.Name;
                        szBtAdd = d.Address;
                        App.e("ExternalGpsReader.start", "Name: " + (szBtName == null ? "null": szBtName));
                        App.e("ExternalGpsReader.start", "Address: " + (szBtAdd == null ? "null" : szBtAdd));
                        if (szBtName == null)
                            szBtName = szBtAdd;
                        if (szBtName == null)
                        {
                            szBtName = "Null " + pages;
                            szBtAdd = szBtName;
                        }
                        
                        // The setting may hold either the device's display name or its address, so
                        // both are compared.
                        if (szBtAddr.Equals(szBtName) || szBtAddr.Equals(szBtAdd))
                        {
                            d = m_oBtAdapter.GetRemoteDevice(d.Address);
                            oBtSocket = d.CreateInsecureRfcommSocketToServiceRecord(BLUETOOTH_UUID);
                            oBtSocket.Connect();
                            m_oBtDevice = d;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        App.e("BtOpen.Error", ex);
                    }

                }

                // Still null when no bonded device matched, or when every matching device failed
                // to connect.
                if(m_oBtDevice == null)
                {
                    throw new Exception("Paired bluetooth gps device not found.");
                }

                m_szDevName = m_oBtDevice.Name;
                // From here the thread owns the socket; it is closed either by the thread on end
                // of stream or by CloseThread.
                m_oThread = new BtSocketReaderThread(oBtSocket, oListener);
                m_oThread.Execute();

                App.e("ExternalGpsReader.start", "Started External GPS");
			}
			catch(Exception e)
			{
				m_szLastError = e.Message;
				App.e("ExternalGpsReader.start", e);
				return false;
			}
			return true;
		}

		/// <summary>
		/// m_bRun is true from the start of RunInBackground until its loop ends or CloseThread
		/// clears it.
		/// </summary>
		public override bool isConnected()
		{
			try
			{
				if (m_oThread != null && m_oThread.m_bRun) return true;
			}
			catch (Exception e)
			{
				App.e("ExternalGpsReader.isConnected", e);
			}
			return false;
		}
        public override bool isPausedFeed()
        {
            try
            {
                if (m_oThread != null && m_oThread.m_bRun && m_oThread.m_bPauseFeed) return true;
            }
            catch (Exception e)
            {
                App.e("ExternalGpsReader.isPaused", e);
            }
            return false;
        }
        /// <summary>
        /// Acts only while the thread runs. Resuming sets m_bCheckRunDiff, so the next GGA re-reads
        /// the differential profile setting. While paused, the thread stops any NTRIP client on the
        /// next line it reads.
        /// </summary>
        public override bool PauseFeed(bool bPauseFeed)
        {
            try
            {
                if (m_oThread != null && m_oThread.m_bRun)
                {
                    m_oThread.m_bPauseFeed = bPauseFeed;
                    if (bPauseFeed == false) m_oThread.m_bCheckRunDiff = true;
                    App.e("ExternalGpsReader.PauseFeed", "Feed: " + bPauseFeed.ToString());
                    return true;
                }
            }
            catch(Exception e)
            {
                App.e("ExternalGpsReader.PauseFeed", e);
            }
            return false;
        }
		/// <summary>
		/// m_oThread is kept after CloseThread, so isConnected then reports false because m_bRun
		/// was cleared.
		/// </summary>
		public override void stop()
		{
			try
			{
				if (m_oThread != null)
				{
					m_oThread.CloseThread();
					App.e("ExternalGpsReader.stop", "Stopped External GPS");
				}
				m_oBtDevice = null;
			}
			catch (Exception e)
			{
				App.e("ExternalGpsReader.stop", e);
			}
		}

        /// <summary>
        /// Background reader for the Bluetooth socket. It implements NmeaLocationListener so that
        /// its own NmeaReader calls back into it with fixes and GGA sentences.
        /// </summary>
        public class BtSocketReaderThread : AsyncTask, NmeaLocationListener
        {
            /// <summary>
            /// Starts true, so the first GGA decides m_bRunDiff from the settings. It is set true
            /// again by PauseFeed(false) and CloseThread.
            /// </summary>
            public bool m_bCheckRunDiff = true;
            /// <summary>
            /// Guards DiffFormat and DiffTime. These are written in onCorrectionData and read
            /// inside the main-thread lambda of onUpdateGPS.
            /// </summary>
            private object m_oLock = new object();


            public bool m_bRun;
            public bool m_bPauseFeed;
            /// <summary>
            /// True when the current differential profile needs an NTRIP client; computed in onGGA.
            /// </summary>
            public bool m_bRunDiff;

            private string t_szDiffFormat;
            public string DiffFormat
            {
                get
                {
                    lock (m_oLock)
                    {
                        return t_szDiffFormat;
                    }
                }
                set
                {
                    lock (m_oLock)
                    {
                        t_szDiffFormat = value;
                    }
                }
            }
            private long t_nDiffTime;
            public long DiffTime
            {
                get
                {

                    lock (m_oLock)
                    {
                        return t_nDiffTime;
                    }
                }
                set
                {
                    lock (m_oLock)
                    {
                        t_nDiffTime = value;
                    }
                }
            }

            protected BluetoothSocket m_oSocket;
            protected LocationListener m_oListener;
            protected NmeaReader m_oNmeaReader;
            protected NtripClient m_oNtripClient;

            public BtSocketReaderThread(BluetoothSocket oSocket, LocationListener oListener)
            {
                m_oSocket = oSocket;
                m_oListener = oListener;
                m_oNmeaReader = new NmeaReader();
            }

            /// <summary>
            /// Blocks on ReadLine until end of stream, error or stop, then cleans up and always
            /// returns false.
            /// </summary>
            protected override bool RunInBackground()
            {
                try
                {
                    String szIn = "";
                    // Set before reading, so isConnected reports true as soon as the loop begins.
                    m_bRun = true;
                    Java.IO.BufferedReader br = new Java.IO.BufferedReader(new Java.IO.InputStreamReader(m_oSocket.InputStream));
                    App.e("BtSocketReaderThread.run", "start run");
                    m_oNmeaReader.Init(this);
                    App.e("BtSocketReaderThread.run", "start run2");
                    while (m_bRun)
                    {
                        szIn = br.ReadLine();
                        // A null line means end of stream. m_bRun is checked again after the
                        // blocking read, so a line arriving after CloseThread is not parsed.
                        if (szIn == null || m_bRun == false) break;
                        if (!m_bPauseFeed)
                        {
                            m_oNmeaReader.ParseNmeaMessage(szIn);
                        }
                        else
                        {
                            // While paused, lines are read but discarded, and the NTRIP client is
                            // stopped. Because onGGA is not called during a pause, no new client
                            // is created until the feed resumes.
                            if(m_oNtripClient != null)
                            {
                                m_oNtripClient.stop();
                                m_oNtripClient = null;
                            }
                        }
                    }

                    // If m_bRun is still true here, the loop ended on end of stream, so the thread
                    // closes the socket itself. After CloseThread, the socket was already closed
                    // and nulled there.
                    if (m_bRun)
                    {
                        m_oSocket.Close();
                        m_oSocket = null;
                    }

                    App.e("BtSocketReaderThread.run", "clean exit");
                }
                catch(Exception e)
                {
                    App.e("BtSocketReaderThread.run", e);
                    // A read error is reported to the listener as a null location on the main
                    // thread. Any exception from the listener is ignored.
                    Device.BeginInvokeOnMainThread(() => {

                        try
                        {
                            m_oListener.onLocationChanged(null);
                        }
                        catch (Exception)
                        {
                        }
                    });
                }
                // Runs on every exit path so that no NTRIP client outlives the reader and both
                // flags end false.
                if (m_oNtripClient != null)
                {
                    m_oNtripClient.stop();
                    m_oNtripClient = null;
                }
                m_bPauseFeed = false;
                m_bRun = false;
                return false;
            }
            /// <summary>
            /// Parsed fixes are finished and delivered on the main thread. A fix is tagged with the
            /// correction format only if correction data was written within the last 3000 ms. For
            /// example, with DiffTime at 10000, a fix at tick 12500 is tagged but one at 13500 is
            /// not.
            /// </summary>
            public void onUpdateGPS(LocationEx oLocation)
            {
                Device.BeginInvokeOnMainThread(() => 
                {

                    try
                    {
                        if (m_bRunDiff)
                        {
                            // Masked the same way as in onCorrectionData, so both tick values stay
                            // non-negative when Environment.TickCount wraps and can be compared.
                            long nTick = Environment.TickCount & Int32.MaxValue;
                            if (nTick - DiffTime < 3000)
                            {
                                oLocation.m_szDiffSource = DiffFormat;
                            }
                        }
                        // false marks this as a non-internal GPS for the geoid lookup.
                        LocationManager.get().setGeoidCorrection(oLocation, false);
                        LocationManager.get().setLocationEpsg(oLocation);
                        LocationManager.get().setLocationCalibrationSite(oLocation);
                        m_oListener.onLocationChanged(oLocation);
                    }
                    catch (Exception e)
                    {
                        App.e("BtSocketReaderThread.onUpdateGPS", e);
                    }
                });
            }

            /// <summary>
            /// Lazily decides whether differential corrections are in use. It then starts an NTRIP
            /// client on the first GGA or passes later GGAs to the running client.
            /// </summary>
            public void onGGA(String szGGA)
            {
                try
                {
                    if (m_bCheckRunDiff)
                    {
                        AppSettings oSettings = App.get().getAppSettings();

                        // "None" and the two other named profiles need no NTRIP client. Any other
                        // profile name turns corrections on.
                        m_bRunDiff = !("None".CompareTo(oSettings.szDiffProfile) == 0 ||
                                        "Brimeto Catalyst".CompareTo(oSettings.szDiffProfile) == 0 ||
                                         "Brimeto RTX".CompareTo(oSettings.szDiffProfile) == 0);

                        m_bCheckRunDiff = false;
                    }

                    if (!m_bRunDiff || m_bRun == false) return;

                    // The first GGA gives the client its starting position before it connects. A
                    // DIP-type profile uses startDIP and every other type uses start; both deliver
                    // data to onCorrectionData.
                    if(m_oNtripClient == null)
                    {
                        m_oNtripClient = new NtripClient();
                        m_oNtripClient.setNmeaGGA(szGGA);
                        AppSettings oSettings = App.get().getAppSettings();
                        DiffProfile oProfile = oSettings.m_oDiffProfileHash.get(oSettings.szDiffProfile);
                        if(oProfile.m_nType == DiffProfile.DIFF_TYPE_DIP)
                        {
                            m_oNtripClient.startDIP(oProfile, false, onCorrectionData);
                        }
                        else
                        {
                            m_oNtripClient.start(oProfile, false, onCorrectionData);
                        }
                    }
                    else
                    {
                        m_oNtripClient.setNmeaGGA(szGGA);
                    }
                }
                catch (Exception e)
                {
                    App.e("BtSocketReaderThread.onGGA", e);
                }

            }

            //NtripClient_OnCorrectionData
            public void onCorrectionData(byte[] aData, string szFormat, int nError)
            {
                try
                {
                    // Error code 1 is logged as access denied, 2 as a network error, and any other
                    // non-zero value as unknown. Errors are only logged, and the client keeps
                    // running.
                    if (nError != 0)
                    {
                        if (nError == 2)
                        {
                            App.e("BtSocketReaderThread.onCorrectionData", "Network Error");
                        }
                        else if (nError == 1)
                        {
                            App.e("BtSocketReaderThread.onCorrectionData", "Access Denied");
                        }
                        else
                        {
                            App.e("BtSocketReaderThread.onCorrectionData", "Unknown Error");
                        }
                    }
                    else
                    {
                        // Correction bytes are written unchanged to the receiver. The format and
                        // time are recorded so that onUpdateGPS can tag fixes for the next 3000
                        // ms.
                        if (m_bRun == true)
                        {
                            m_oSocket.OutputStream.Write(aData, 0, aData.Length);
                            DiffFormat = szFormat;
                            DiffTime = Environment.TickCount & Int32.MaxValue;
                        }
                    }
                }
                catch (Exception e)
                {
                    App.e("BtSocketReaderThread.onCorrectionData", e);
                }
            }

            /// <summary>
            /// Clears m_bRun first so that the read loop and onCorrectionData stop using the
            /// socket. It then releases the client, socket and listener, and resets m_bCheckRunDiff
            /// so that a later session re-reads the profile.
            /// </summary>
            public void CloseThread()
            {
                try
                {
                   
                    m_bRun = false;
                    if (m_oNtripClient != null) m_oNtripClient.stop();
                    if (m_oSocket != null) m_oSocket.Close();
                    m_oNtripClient = null;
                    m_oSocket = null;
                    m_oListener = null;
                    m_bCheckRunDiff = true;
                }
                catch (Exception e)
                {
                    App.e("BtSocketReaderThread.CloseThread", e);
                }
            }

        }

    }
}
