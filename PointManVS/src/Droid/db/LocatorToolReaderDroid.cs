/*
 * Connects to a paired Bluetooth locator over an RFCOMM socket and feeds its text output, one
 * trimmed line at a time, to the base reader's Parse. start checks the adapter and the app
 * settings, finds the bonded device whose name or address matches the configured locator, and then
 * either connects to it as a client or opens a listening server socket. It hands that socket to a
 * BtSocketReaderThread. The thread's m_bRun and m_bPauseFeed flags are the shared state:
 * isConnected, isPausedFeed and PauseFeed read or set them, and stop clears m_bRun and closes the
 * socket through CloseThread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Android.Bluetooth;

using PointManVS.db;
using PointManVS.utils;
using Xamarin.Forms;

namespace PointManVS.Droid.db
{
    public class LocatorToolReaderDroid : LocatorToolReader
    {
        /// <summary>
        /// Null when there is no default adapter or it could not be read; start checks this before
        /// anything else.
        /// </summary>
        protected BluetoothAdapter m_oBtAdapter = null;
        /// <summary>
        /// Set by start only after the matching paired device was connected (client) or a server
        /// socket was opened; it stays null on failure, and start turns that into an error.
        /// </summary>
        protected BluetoothDevice m_oBtDevice = null;

        /// <summary>
        /// Reader created by each successful start; the status methods treat a null thread, or one
        /// whose m_bRun is false, as disconnected.
        /// </summary>
        protected BtSocketReaderThread m_oThread = null;
        /// <summary>
        /// Service UUID used both for the outgoing client socket and for the listening server
        /// socket's service record.
        /// </summary>
        protected static Java.Util.UUID BLUETOOTH_UUID = Java.Util.UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");
        protected static Java.Util.UUID BLUETOOTH_UUID2 = Java.Util.UUID.FromString("00001105-0000-1000-8000-00805F9B34FB");

        /// <summary>
        /// Any exception while reading the default adapter is swallowed, leaving m_oBtAdapter null
        /// so that start reports missing hardware instead of the constructor failing.
        /// </summary>
        public LocatorToolReaderDroid()
        {
            try
            {
                m_oBtAdapter = BluetoothAdapter.DefaultAdapter;
            }
            catch (Exception ) { }
        }

        /// <summary>
        /// Returns true once the reader thread has been started. Every failure is caught, its
        /// message is stored in m_szLastError and false is returned, so callers must check the
        /// result rather than catch.
        /// </summary>
        public override bool start(LocatorToolReaderListener oListener)
        {
            try
            {
                if (m_oBtAdapter == null)
                {
                    throw (new Exception("Bluetooth hardware not found."));
                }
                if (!m_oBtAdapter.IsEnabled)
                {
                    throw (new Exception("Bluetooth is not enabled"));
                }

                AppSettings oSettings = App.get().getAppSettings();
                String szLocator = oSettings.szBluetoothLocator;
                String szLocType = oSettings.szBluetoothLocatorType;
                // The literal "None" disables the locator; if the setting is null, Equals throws
                // and the outer catch turns that into a false return.
                if (szLocator.Equals("None"))
                {
                    throw (new Exception("Bluetooth locator configured to none."));
                }
                // Must run before the checks below, because the server-mode test here and the
                // reader thread's command write both read m_nLocType.
                setLocatorType(szLocType);
                bool bServer = false;
                // Type code 3 selects server mode: the app listens for the locator to connect
                // instead of dialling out.
                if (m_nLocType == 3)
                {
                    bServer = true;
                }
                App.e("LocatorType", szLocType + ": " + bServer.ToString());

                // Cleared so that a device from an earlier start cannot satisfy the not-found
                // check below.
                m_oBtDevice = null;
                BluetoothSocket oSocket = null;
                BluetoothServerSocket oSSocket = null;
                String szName;
                String szAddress;
                ICollection<BluetoothDevice> oPairedDevices = m_oBtAdapter.BondedDevices;
                int nCount = 0;
                // Walks the bonded devices in the adapter's order and stops at the first match; a
                // later device with the same name is tried only if opening the first one throws.
                foreach (BluetoothDevice oDev in oPairedDevices)
                {
                    try
                    {
                        nCount++;
                        szName = oDev.Name;
                        szAddress = oDev.Address;
                        App.e("LocatorToolReader.start", "Name: " + (szName == null ? "null" : szName));
                        App.e("LocatorToolReader.start", "Address: " + (szAddress == null ? "null" : szAddress));
                        // Uses the same fallback naming as RemoteDevicesDroid.getBtPairedDevices,
                        // so names from that list can match here. A device with no name is matched
                        // by its address, and one with neither is matched as "Null n" with n its
                        // 1-based position; for example, the third bonded device becomes "Null 3".
                        if (szName == null)
                        {
                            szName = szAddress;
                        }
                        if (szName == null)
                        {
                            szName = "Null " + nCount.ToString();
                            szAddress = szName;
                        }
                        if (szLocator.Equals(szName) || szLocator.Equals(szAddress))
                        {
                            App.e("LocatorToolReader.open", "Name: " + szName);
                            App.e("LocatorToolReader.open", "Address: " + szAddress);
                            if (bServer)
                            {
                                // Server mode only opens the listener; the accept happens later
                                // inside the reader thread, so start returns before any locator
                                // has connected.
                                oSSocket = m_oBtAdapter.ListenUsingInsecureRfcommWithServiceRecord("PointMan", BLUETOOTH_UUID);
                            }
                            else
                            {
                                oSocket = oDev.CreateInsecureRfcommSocketToServiceRecord(BLUETOOTH_UUID);
                                // Discovery is cancelled before Connect because a running
                                // discovery slows down or disrupts RFCOMM connections; Connect
                                // blocks until the link is up or it throws.
                                m_oBtAdapter.CancelDiscovery();
                                oSocket.Connect();
                            }
                            m_szLocator = szLocator;
                            m_oBtDevice = oDev;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed socket open or connect is logged and the loop moves on to the
                        // next bonded device; if none succeeds, m_oBtDevice stays null and start
                        // fails below.
                        App.e("BtOpen", ex);
                    }
                }
                if (m_oBtDevice == null)
                {
                    throw (new Exception("Paired bluetooth locate device not found."));
                }
                m_szDevName = m_oBtDevice.Name;

                m_oListener = oListener;
                // Only one of oSSocket and oSocket is set here, depending on server mode, and the
                // thread keeps whichever one it receives.
                m_oThread = new BtSocketReaderThread(this, oSSocket, oSocket, oListener);
                // Execute runs RunInBackground off the calling thread, so start does not wait for
                // any data.
                m_oThread.Execute();
            }
            catch (Exception ex)
            {
                m_szLastError = ex.Message;
                App.e("LocatorToolReader.start", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// AsyncTask that holds the socket for one session: it reads lines until it is stopped or
        /// disconnected, then notifies the listener and closes the server socket.
        /// </summary>
        public class BtSocketReaderThread: AsyncTask
        {
            /// <summary>
            /// Set to true by RunInBackground itself, not by start, so right after Execute it can
            /// still read false and isConnected can briefly report false.
            /// </summary>
            public bool m_bRun = false;

            /// <summary>
            /// While true, lines are still read and logged but not passed to Parse, so the socket
            /// keeps draining while parsing is suspended.
            /// </summary>
            public bool m_bPauseFeed = false;
            protected BluetoothSocket m_oSocket = null;
            /// <summary>
            /// Public so that isServerMode can test it; it is non-null only in server mode, until
            /// the thread exits.
            /// </summary>
            public BluetoothServerSocket m_oSSocket = null;
            protected LocatorToolReaderListener m_oListener = null;
            protected LocatorToolReaderDroid m_oThis = null;
            
            public BtSocketReaderThread(LocatorToolReaderDroid oThis, BluetoothServerSocket oSSocket,
                    BluetoothSocket oSocket, LocatorToolReaderListener oListener)
            {
                m_oThis = oThis;
                m_oSocket = oSocket;
                m_oSSocket = oSSocket;
                m_oListener = oListener;
            }

            /// <summary>
            /// The outer loop exists for server mode: after an I/O error on an accepted connection,
            /// the thread closes that socket and goes back to accepting, while every other exit
            /// path breaks out.
            /// </summary>
            protected override Boolean RunInBackground()
            {
                m_bRun = true;
                while (m_bRun)
                {
                    try
                    {
                        if (m_oSSocket != null)
                        {
                            // Accept waits at most 2000 ms per call. The timeout IOException is
                            // ignored so the loop can recheck m_bRun, which lets CloseThread stop
                            // a thread that is still waiting for a connection.
                            while ((m_bRun) && (m_oSocket == null))
                            {
                                try
                                {
                                    m_oSocket = m_oSSocket.Accept(2000);
                                }
                                catch (Java.IO.IOException ) { }
                            }
                        }
                        String szLine = null;
                        Java.IO.BufferedReader oBufInput = null;
                        if (m_oSocket != null)
                        {
                            oBufInput = new Java.IO.BufferedReader(new Java.IO.InputStreamReader(m_oSocket.InputStream));
                        }
                        // For locator type code 5, a fixed command line is written to the device
                        // once per connection, before reading starts.
                        if (m_oSocket != null && m_oThis.m_nLocType == 5)
                        {
                            Stream stream = m_oSocket.OutputStream;
                            byte[] b = Encoding.UTF8.GetBytes("$UGAGP,1\r\n");
                            stream.Write(b, 0, b.Length);
                        }
                        while (m_bRun && oBufInput != null)
                        {
                            // ReadLine blocks; closing the socket from CloseThread makes it return
                            // or throw, which is how stop ends this loop.
                            szLine = oBufInput.ReadLine();
                            // A null line means the remote end closed the stream.
                            if (szLine == null || !m_bRun)
                            {
                                break;
                            }
                            App.e("Bluetooth", szLine);
                            if (!m_bPauseFeed)
                            {
                                try {
                                    // Parse exceptions are caught per line, so one malformed line
                                    // does not end the session.
                                    szLine = szLine.Trim();
                                    m_oThis.Parse(szLine);
                                }
                                catch (Exception ex)
                                {
                                    App.e("BtSocketReaderThread.run", ex);
                                }
                            }
                        }
                        // Reached at end of stream or after m_bRun was cleared; both end the
                        // session, even in server mode.
                        App.e("BtSocketReaderThread.run", "clean exit");
                        break;
                    }
                    catch (Java.IO.IOException ex)
                    {
                        App.e("BtSocketReaderThread.run", ex);
                        // Reconnects only in server mode while still running; a client connection
                        // that fails is not redialled.
                        if ((m_bRun) && (m_oSSocket != null) && (m_oSocket != null))
                        {
                            try
                            {
                                m_oSocket.Close();
                            }
                            catch (Exception ) { }
                            m_oSocket = null;
                            // With m_oSocket null, the accept loop above runs again on the next
                            // pass.
                            continue;
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        App.e("BtSocketReaderThread.run", ex);
                        break;
                    }
                }
                // The listener is told that the session ended through a null update posted to the
                // UI thread; any exception from the callback is logged.
                Device.BeginInvokeOnMainThread(() => {
                    try
                    {
                        m_oListener.onUpdateLocator(null);
                    }
                    catch (Exception ex)
                    {
                        App.e("BtSocketReaderThread.run.exit", ex);
                    }
                });
                // The flags are reset so that isConnected and isPausedFeed report false; clearing
                // the server socket also makes isServerMode report false.
                m_bPauseFeed = false;
                m_bRun = false;
                if (m_oSSocket != null)
                {
                    try
                    {
                        m_oSSocket.Close();
                    }
                    catch (Exception ) { }
                    m_oSSocket = null;
                }
                return true;
            }

            /// <summary>
            /// Runs on the caller's thread: clearing m_bRun and closing the socket ends the read
            /// loop in RunInBackground without waiting for it.
            /// </summary>
            public void CloseThread()
            {
                try
                {
                    m_bRun = false;
                    if (m_oSocket != null)
                    {
                        m_oSocket.Close();
                        m_oSocket = null;
                    }
                    m_oListener = null;
                }
                catch (Exception ex)
                {
                    App.e("BtSocketReaderThread.CloseThread", ex);
                }
            }
        }

        public override Boolean isConnected()
        {
            try
            {
                // Connected means a reader thread exists and its loop is running, which includes a
                // server still waiting for the locator to connect.
                if ((m_oThread != null) && (m_oThread.m_bRun))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                App.e("LocatorToolReader.isConnected", ex);
            }
            return false;
        }

        public override bool isServerMode()
        {
            try
            {
                if ((m_oThread != null) && (m_oThread.m_oSSocket != null))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                App.e("LocatorToolReader.isServerMode", ex);
            }
            return false;
        }

        /// <summary>
        /// Returns true when the running reader was opened with a locator type or device that
        /// differs from the current settings, so the caller can restart it; returns false when no
        /// reader is running.
        /// </summary>
        public override bool isSettingsChange()
        {
            try
            {
                if ((m_oThread != null) && (m_oThread.m_bRun))
                {
                    AppSettings oSettings = App.get().getAppSettings();
                    String szLocator = oSettings.szBluetoothLocator;
                    String szLocType = oSettings.szBluetoothLocatorType;
                    if (szLocType.CompareTo(m_szLocType) != 0)
                    {
                        return true;
                    }
                    if (szLocator.CompareTo(m_szLocator) != 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                App.e("LocatorToolReader.isSettingsChange", ex);
            }
            return false;
        }

        public override Boolean isPausedFeed()
        {
            try
            {
                if ((m_oThread != null) && (m_oThread.m_bRun) && (m_oThread.m_bPauseFeed))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                App.e("LocatorToolReader.isPaused", ex);
            }
            return false;
        }

        /// <summary>
        /// Takes effect only while the reader runs and returns false otherwise; the thread clears
        /// the flag again when it exits.
        /// </summary>
        public override bool PauseFeed(bool bPauseFeed)
        {
            try
            {
                if ((m_oThread != null) && (m_oThread.m_bRun))
                {
                    m_oThread.m_bPauseFeed = bPauseFeed;
                    return true;
                }
            }
            catch (Exception ex)
            {
                App.e("LocatorToolReader.isPaused", ex);
            }
            return false;
        }
       
        /// <summary>
        /// Does not wait for the reader thread to exit; m_oThread is kept, so the status methods
        /// report false once its loop has ended.
        /// </summary>
        public override void stop()
        {
            try
            {
                if (m_oThread != null) {
                    m_oThread.CloseThread();
                }
                m_oBtDevice = null;
            }
            catch (Exception ex)
            {
                App.e("LocatorToolReader.stop", ex);
            }
        }
    }
}
