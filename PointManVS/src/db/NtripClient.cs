/*
 * Fetches NTRIP source tables and streams correction bytes over TCP on a background task.
 * NtripClient keeps one NtripSocketThread reference; each start method builds a new one for either
 * a source-table request or a correction feed, and the client's other methods read or set that
 * thread's flags. RunInBackground picks the work, and every result, data chunk or error code
 * returns through a callback posted to the main thread. The caller's latest GGA sentence reaches
 * the thread under a lock.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

using Xamarin.Forms;

using Brimeto.Ssi.NtripClient.Describe;

using PointManVS.auth;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.db
{
	public class NtripClient
	{
		/// <summary>
		/// Error codes passed to the callbacks: 0 none, 1 authentication or bad reply, 2 network, 3
		/// test connected, 4 test got no data.
		/// </summary>
		public const int NTRIP_ERR_NONE = 0;
		public const int NTRIP_ERR_AUTH = NTRIP_ERR_NONE + 1;
		public const int NTRIP_ERR_NETWORK = NTRIP_ERR_AUTH + 1;
		public const int NTRIP_ERR_TEST_OK = NTRIP_ERR_NETWORK + 1;
		public const int NTRIP_ERR_TEST_NODATA = NTRIP_ERR_TEST_OK + 1;

		protected NtripSocketThread m_oThread;
		protected string m_szLastGGA;

		public NtripClient ()
		{
		}

		/// <summary>
		/// Stores the sentence so a later start can copy it. It also hands the sentence to an
		/// existing thread through that thread's locked LastGGA property.
		/// </summary>
		public void setNmeaGGA(string szNmeaGGA)
		{
			try {
				m_szLastGGA = szNmeaGGA;
				if (m_oThread != null) {
					m_oThread.LastGGA = szNmeaGGA;
				}
			} catch (Exception e) {
				App.e ("NtripClient.setNmeaGGA", e);
			}
		}

		/// <summary>
		/// Returns false only when creating or starting the thread throws. The table or error
		/// arrives later through onSourceTable.
		/// </summary>
		public bool startGetSources (DiffProfile oProfile, NtripClient_OnSourceTable onSourceTable)
		{
			try {
				m_oThread = new NtripSocketThread (oProfile, onSourceTable);
				m_oThread.Execute ();
				App.e ("NtripClient.startGetSources", "Started Ntrip get sources");
			} catch (Exception e) {
				App.e ("NtripClient.startGetSources", e);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Unlike start, this does not copy the stored GGA into the new thread. With a DIP profile,
		/// RunInBackground streams raw bytes without sending any request.
		/// </summary>
		public bool startDIP (DiffProfile oProfile, bool bTestConnection, NtripClient_OnCorrectionData onCorrectionData)
		{
			try {
				m_oThread = new NtripSocketThread (oProfile, bTestConnection, onCorrectionData);
				m_oThread.Execute ();
				App.e ("NtripClient.startDIP", "Started DIP");
			} catch (Exception e) {
				App.e ("NtripClient.startDIP", e);
				return false;
			}

			return true;
		}

		public bool start (DiffProfile oProfile, bool bTestConnection, NtripClient_OnCorrectionData onCorrectionData)
		{	
			try {
				m_oThread = new NtripSocketThread (oProfile, bTestConnection, onCorrectionData);
				// Setting this before Execute makes a GGA that is already known available on the
				// first loop pass.
				m_oThread.LastGGA = m_szLastGGA;
				m_oThread.Execute ();
				App.e ("NtripClient.start", "Started Ntrip");
			} catch (Exception e) {
				App.e ("NtripClient.start", e);
				return false;
			}

			return true;
		}

		/// <summary>
		/// m_bRun is set only inside the Run methods. Just after a start this can still be false
		/// until the background work begins, and it turns false once CloseThread runs.
		/// </summary>
		public bool isConnected ()
		{
			try {
				if (m_oThread != null) {
					if (m_oThread.m_bRun == true) {
						return true;
					}
				}
			} catch (Exception e) {
				App.e ("NtripClient.isConnected", e);
			}
			return false;
		}

		public bool isPausedFeed ()
		{
			try {
				if (m_oThread != null) {
					if (m_oThread.m_bRun == true && m_oThread.m_bPauseFeed == true) {
						return true;
					}
				}
			} catch (Exception e) {
				App.e ("NtripClient.isPaused", e);
			}
			return false;
		}

		/// <summary>
		/// Changes the flag only while the thread runs and returns false otherwise. CloseThread
		/// resets the flag to false.
		/// </summary>
		public bool PauseFeed (bool bPauseFeed)
		{
			try {
				if (m_oThread != null) {
					if (m_oThread.m_bRun == true) {
						m_oThread.m_bPauseFeed = bPauseFeed;
						App.e ("NtripClient.PauseFeed", "Feed: " + bPauseFeed.ToString());
						return true;
					}
				}
			} catch (Exception e) {
				App.e ("NtripClient.PauseFeed", e);
			}
			return false;
		}

		/// <summary>
		/// CloseThread clears m_bRun and closes the socket, which ends the receive loop. Dropping
		/// the reference then makes isConnected and PauseFeed report false.
		/// </summary>
		public void stop ()
		{
			try {
				if (m_oThread != null) {
					m_oThread.CloseThread ();
					m_oThread = null;
					App.e ("NtripClient.stop", "Stopped Ntrip");
				}
			} catch (Exception e) {
				App.e ("NtripClient.stop", e);
			}
		}
	}

	public class NtripSocketThread : AsyncTask
	{
		public bool m_bRun;
		public bool m_bPauseFeed;
		public bool m_bTestConnection;
		protected DiffProfile m_oProfile;
		protected Socket m_oSocket;
		protected bool m_bGetSourceTable;
		protected NtripClient_OnSourceTable OnSourceTable;
		protected NtripClient_OnCorrectionData OnCorrectionData;
		/// <summary>
		/// Set when the matching stream entry has NMEA == 1; only then does RunCorrection send the
		/// GGA.
		/// </summary>
		protected bool m_bSendGGA;
		/// <summary>
		/// Format label passed to the correction callback with each chunk. It is DIP unless a
		/// matching mount point supplies its own format.
		/// </summary>
		protected string m_szFormat = "";
		protected ENtripAuthType m_eAuth = ENtripAuthType.Basic;
		private string t_szLastGGA;
		/// <summary>
		/// Locked because setNmeaGGA writes it on the caller's thread while the receive loop reads
		/// it on the background thread.
		/// </summary>
		public string LastGGA {
			get {
				lock (m_oLock) {
					return t_szLastGGA;
				}
			}
			set {
				lock (m_oLock) {
					t_szLastGGA = value;
				}
			}
		}

		protected object m_oLock = new object ();

		public NtripSocketThread (DiffProfile oProfile, NtripClient_OnSourceTable oSourceListener)
		{
			m_oProfile = oProfile;
			OnSourceTable = oSourceListener;
			m_bGetSourceTable = true;
		}

		/// <summary>
		/// For NTRIP profiles, this finds the first data stream whose mount point compares equal to
		/// the profile's mount. It takes that stream's GGA flag, format and auth type; with no
		/// match the defaults stay.
		/// </summary>
		public NtripSocketThread (DiffProfile oProfile, bool bTestConnection, NtripClient_OnCorrectionData onCorrectionData)
		{
			m_oProfile = oProfile;
			m_szFormat = "DIP";
			OnCorrectionData = onCorrectionData;
			m_bGetSourceTable = false;
			m_bTestConnection = bTestConnection;
			if (oProfile.m_nType == DiffProfile.DIFF_TYPE_NTRIP) {
				for (int i = 0; i < oProfile.m_aDataStreams.Count; i++) {
					NtripDataStream dataStream = oProfile.m_aDataStreams[i];
					if (oProfile.m_szMount.CompareTo (dataStream.MountPoint) == 0) {
						m_bSendGGA = dataStream.NMEA == 1;
						m_szFormat = dataStream.Format;
						m_eAuth = dataStream.Authentication;
						break;
					}
				}
			}
		}

		protected override bool RunInBackground()
		{
			try {
				if (m_bGetSourceTable == true) {
					return RunGetSourceTable ();
				} else if (m_oProfile.m_nType == DiffProfile.DIFF_TYPE_DIP) {
					return RunDipCorrection ();
				} else {
					return RunCorrection ();
				}
			} catch (Exception e) {
				App.e ("NtripSocketThread.run", e);
			}

			return false;
		}

		/// <summary>
		/// Connects, sends the mount-point request and checks the reply header. It then forwards
		/// correction chunks until stopped, until the caster closes the connection, or until 30
		/// seconds pass with no data.
		/// </summary>
		protected bool RunCorrection ()
		{
			try {
				m_bRun = true;
				IPEndPoint address = null;
				try {
					// Uses the first DNS address. If the lookup throws a socket error, StrUtils
					// builds the endpoint from the server name instead.
					address = new IPEndPoint (Dns.GetHostEntry (m_oProfile.m_szServer).AddressList [0], m_oProfile.m_nPort);
				} catch (SocketException) {
					address = StrUtils.getIPEndpointFromServerName (m_oProfile.m_szServer, m_oProfile.m_nPort);
				}

				if (address != null) {
					m_oSocket = new Socket (address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					m_oSocket.Blocking = true;
					// The one-second receive timeout keeps the loops turning when no data comes,
					// so m_bRun, the GGA timer and the idle check are re-checked about once a
					// second.
					m_oSocket.ReceiveTimeout = 1000;
					m_oSocket.SendTimeout = 20000;
					m_oSocket.Connect (address);
					m_oSocket.Send (BuildRequest(m_oProfile.m_szMount));

					int nHeaderIndex = -1;
					int nDataSize = -1;
					int nReadSize = -1;
					MemoryStream oReceived = new MemoryStream ();
					string szContent = "";
					byte[] aBytes = new byte[2048];
					// ASCII decoding gives one character per byte, so indexes into szContent also
					// index the bytes in oReceived.
					while (m_bRun && nHeaderIndex == -1) {
						int nRead = 0;
						try {
							nRead = m_oSocket.Receive (aBytes);
							if (nRead == 0) {
								break;
							}
							oReceived.Write (aBytes, 0, nRead);
						} catch (SocketException ex) {
							if (ex.SocketErrorCode != SocketError.WouldBlock && ex.SocketErrorCode != SocketError.TimedOut) {
								throw ex;
							}
						}

						if (nRead > 0) {
							szContent += Encoding.ASCII.GetString (aBytes, 0, nRead);
						}

						// Example: "\r\n\r\n" starting at index 40 gives nHeaderIndex 44. With 60
						// characters received so far, nDataSize is 16 bytes of correction data
						// that arrived with the header.
						if (nHeaderIndex == -1 && szContent.Contains ("\r\n\r\n")) {
							nHeaderIndex = szContent.IndexOf ("\r\n\r\n") + 4;
							nDataSize = szContent.Length - nHeaderIndex;
							nReadSize = nRead - nDataSize;
							break;
						} else if (szContent.Length > 300) {
							if (szContent.Contains ("ICY 200 OK")) {
								nHeaderIndex = szContent.LastIndexOf ("\r\n") + 2;
								nDataSize = szContent.Length - nHeaderIndex;
								nReadSize = nRead - nDataSize;
							}
							break;
						}
					}

					// Any reply without ICY 200 OK counts as an authentication error, including a
					// connection closed before the header.
					if (nHeaderIndex == -1 || !szContent.Contains ("ICY 200 OK")) {
						onCorrectionData (null, NtripClient.NTRIP_ERR_AUTH);
						App.e ("NtripSocketThread.RunCorrection", szContent);
						CloseThread ();
						return false;
					}

					if (m_bTestConnection == true) {
						onCorrectionData (null, NtripClient.NTRIP_ERR_TEST_OK);
						App.e ("NtripSocketThread.RunCorrection", "Test OK");
						CloseThread ();
						return false;
					}

					// Delivers the bytes that followed the header in the same reads first, so they
					// are not lost.
					if (nDataSize > 0) {
						byte[] aBytes2 = new byte[nDataSize];
						Buffer.BlockCopy (oReceived.ToArray (), nHeaderIndex, aBytes2, 0, nDataSize);
						onCorrectionData (aBytes2, NtripClient.NTRIP_ERR_NONE);
					}

					long lLastSentGGA = 0;
					// TickCount masked with Int32.MaxValue stays non-negative; every time
					// difference below is in milliseconds.
					long lLastReceived = Environment.TickCount & Int32.MaxValue;
					while (m_bRun) {
						if (m_bSendGGA == true) {
							string szGGA = LastGGA;
							if (szGGA != null && szGGA.Length > 0) {
								long lTime = Environment.TickCount & Int32.MaxValue;
								// The GGA goes out on the first pass that has one, then at most
								// once every 600000 ms (ten minutes), each time ending with CRLF.
								if (lLastSentGGA == 0 || lTime - lLastSentGGA > 600000) {
									string szDump = szGGA + "\r\n";
									App.e ("NtripSocketThread.RunCorrection.SendGGA", szDump);
									m_oSocket.Send (Encoding.ASCII.GetBytes (szDump));
									lLastSentGGA = Environment.TickCount & Int32.MaxValue;
								}
							}
						}

						int nRead = 0;
						try {
							nRead = m_oSocket.Receive (aBytes);
							if (nRead == 0) {
								App.e ("NtripSocketThread.RunCorrection", "Connection closed");
								onCorrectionData (null, NtripClient.NTRIP_ERR_NETWORK);
								break;
							}
							lLastReceived = Environment.TickCount & Int32.MaxValue;
						} catch (SocketException ex) {
							// A timeout or would-block only means no data this second. Any other
							// socket error goes to the outer catch, which reports a network error.
							if (ex.SocketErrorCode != SocketError.WouldBlock && ex.SocketErrorCode != SocketError.TimedOut) {
								throw ex;
							}
						}

						if (nRead > 0) {
							// Copies only the bytes read, because the next receive reuses aBytes.
							byte[] aBytes2 = new byte[nRead];
							Buffer.BlockCopy (aBytes, 0, aBytes2, 0, nRead);
							onCorrectionData (aBytes2, NtripClient.NTRIP_ERR_NONE);
						}

						// Example: with the last data at 100000 ms and now 130001 ms, the
						// difference 30001 exceeds 30000, so the feed is reported lost.
						if ((Environment.TickCount & Int32.MaxValue) - lLastReceived > 30000) {
							App.e ("NtripSocketThread.RunCorrection", "No correction data in 30 seconds, close");
							onCorrectionData (null, NtripClient.NTRIP_ERR_NETWORK);
							break;
						}
					}

					CloseThread ();
					return true;
				}
			} catch (Exception e) {
				App.e ("NtripSocketThread.RunCorrection", e);
			}

			onCorrectionData (null, NtripClient.NTRIP_ERR_NETWORK);
			CloseThread ();
			return false;
		}

		/// <summary>
		/// Connects to the DIP server and forwards raw bytes with no request or header; test mode
		/// decides after a single receive attempt.
		/// </summary>
		protected bool RunDipCorrection ()
		{
			try {
				m_bRun = true;
				IPEndPoint address = null;
				try {
					address = new IPEndPoint (Dns.GetHostEntry (m_oProfile.m_szServer).AddressList [0], m_oProfile.m_nPort);
				} catch (SocketException) {
					address = StrUtils.getIPEndpointFromServerName (m_oProfile.m_szServer, m_oProfile.m_nPort);
				}

				if (address != null) {
					m_oSocket = new Socket (address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					m_oSocket.ReceiveTimeout = 1000;
					m_oSocket.SendTimeout = 20000;
					m_oSocket.Blocking = true;
					m_oSocket.Connect (address);

					byte[] aBytes = new byte[2048];
					long lLastReceived = Environment.TickCount & Int32.MaxValue;
					while (m_bRun) {
						int nRead = 0;
						try {
							nRead = m_oSocket.Receive (aBytes);
							// In test mode a closed connection does not stop here; it falls
							// through and is reported as NTRIP_ERR_TEST_NODATA.
							if (nRead == 0 && m_bTestConnection == false) {
								App.e ("NtripSocketThread.RunDipCorrection", "Connection closed");
								onCorrectionData (null, NtripClient.NTRIP_ERR_NETWORK);
								break;
							}
							lLastReceived = Environment.TickCount & Int32.MaxValue;
						} catch (SocketException ex) {
							if (ex.SocketErrorCode != SocketError.WouldBlock && ex.SocketErrorCode != SocketError.TimedOut) {
								throw ex;
							}
						}

						// Test mode ends after the first receive: any bytes within the one-second
						// timeout give TEST_OK, and none give TEST_NODATA.
						if (m_bTestConnection == true) {
							if (nRead > 0) {
								onCorrectionData (null, NtripClient.NTRIP_ERR_TEST_OK);
							} else {
								onCorrectionData (null, NtripClient.NTRIP_ERR_TEST_NODATA);
							}
							App.e ("NtripSocketThread.RunCorrection", "Test OK");
							CloseThread ();
							return false;
						} else {
							if (nRead > 0) {
								byte[] aBytes2 = new byte[nRead];
								Buffer.BlockCopy (aBytes, 0, aBytes2, 0, nRead);
								onCorrectionData (aBytes2, NtripClient.NTRIP_ERR_NONE);
							}

							if ((Environment.TickCount & Int32.MaxValue) - lLastReceived > 30000) {
								App.e ("NtripSocketThread.RunDipCorrection", "No correction data in 30 seconds, close");
								onCorrectionData (null, NtripClient.NTRIP_ERR_NETWORK);
								break;
							}
						}
					}

					CloseThread ();
					return true;
				}
			} catch (Exception e) {
				App.e ("NtripSocketThread.RunDipCorrection", e);
			}

			onCorrectionData (null, NtripClient.NTRIP_ERR_NETWORK);
			CloseThread ();
			return false;
		}

		/// <summary>
		/// Requests the source table with GET / and reads until the header and the Content-Length
		/// body are complete. It then parses the STR, CAS and NET lines into an NtripSourceTable.
		/// </summary>
		protected bool RunGetSourceTable ()
		{
			try {
				m_bRun = true;
				IPEndPoint address = null;
				try {
					address = new IPEndPoint (Dns.GetHostEntry (m_oProfile.m_szServer).AddressList [0], m_oProfile.m_nPort);
				} catch (SocketException) {
					address = StrUtils.getIPEndpointFromServerName (m_oProfile.m_szServer, m_oProfile.m_nPort);
				}

				if (address != null) {
					m_oSocket = new Socket (address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					m_oSocket.Blocking = true;
					m_oSocket.ReceiveTimeout = 1000;
					m_oSocket.SendTimeout = 20000;
					m_oSocket.Connect (address);
					m_oSocket.Send (BuildRequest (""));

					int nHeaderIndex = -1;
					int nContentSize = 0;
					string szContent = "";
					byte[] aBytes = new byte[2048];
					long lLastReceived = Environment.TickCount & Int32.MaxValue;
					// Example: a header ending at index 120 with Content-Length 500 keeps reading
					// until szContent holds 620 characters.
					while (m_bRun && (nHeaderIndex == -1 || (nHeaderIndex > 0 && szContent.Length < nHeaderIndex + nContentSize))) {
						int nRead = 0;
						try {
							nRead = m_oSocket.Receive (aBytes);
						} catch (SocketException ex) {
							if (ex.SocketErrorCode != SocketError.WouldBlock && ex.SocketErrorCode != SocketError.TimedOut) {
								throw ex;
							}
						}

						// A zero count comes from a timeout as well as from a closed connection,
						// and neither stops the loop at once; only 10 seconds without data does.
						if (nRead == 0) {
							if ((Environment.TickCount & Int32.MaxValue) - lLastReceived > 10000) {
								App.e ("NtripSocketThread.RunGetSourceTable", "No read data in 10 seconds, close");
								break;
							}
						} else {
							lLastReceived = Environment.TickCount & Int32.MaxValue;
						}

						if (nRead > 0) {
							szContent += Encoding.ASCII.GetString (aBytes, 0, nRead);
						}

						if (nHeaderIndex == -1 && szContent.Contains ("\r\n\r\n")) {
							nHeaderIndex = szContent.IndexOf ("\r\n\r\n") + 4;
							// Both spellings of the length header are accepted. With neither,
							// reading stops and nContentSize stays 0, which counts as a failed
							// request.
							if (szContent.Contains ("Content-Length: ")) {
								int nContIndex = szContent.IndexOf ("Content-Length: ") + 16;
								int nLfIndex = szContent.IndexOf ("\r\n", nContIndex);
								nContentSize = Int32.Parse (szContent.Substring (nContIndex, nLfIndex - nContIndex));
							} else if (szContent.Contains ("content-length: ")) {
								int nContIndex = szContent.IndexOf ("content-length: ") + 16;
								int nLfIndex = szContent.IndexOf ("\r\n", nContIndex);
								nContentSize = Int32.Parse (szContent.Substring (nContIndex, nLfIndex - nContIndex));
							} else {
								break;
							}
						}
					}

					CloseThread ();
					// A missing length or any status other than SOURCETABLE 200 OK is reported as
					// an authentication error.
					if (nContentSize == 0 || !szContent.StartsWith("SOURCETABLE 200 OK")) {
						onSourceTable (null, NtripClient.NTRIP_ERR_AUTH);
						App.e ("NtripSocketThread.RunGetSourceTable", szContent);
						return false;
					} else {
						App.e ("NtripSocketThread.SourceTable", szContent);
						string szTable = szContent.Substring (nHeaderIndex);
						NtripSourceTable oTable = new NtripSourceTable ();
						// Splitting on LF only leaves any trailing CR on each line passed to
						// FromString.
						foreach (string szLine in szTable.Split ('\n')) {
							if (szLine.StartsWith ("STR")) {
								oTable.m_aDataStreams.Add (NtripDataStream.FromString (szLine));
							} else if (szLine.StartsWith ("CAS")) {
								oTable.m_aCasters.Add (NtripCaster.FromString (szLine));
							} else if (szLine.StartsWith ("NET")) {
								oTable.m_aNetworks.Add (NtripNetwork.FromString (szLine));
							}
						}

						onSourceTable (oTable, NtripClient.NTRIP_ERR_NONE);
						return true;
					}
				}
			} catch (Exception e) {
				App.e ("NtripSocketThread.RunGetSourceTable", e);
			}

			onSourceTable (null, NtripClient.NTRIP_ERR_NETWORK);
			CloseThread ();
			return false;
		}

		/// <summary>
		/// Builds an HTTP/1.1 GET for /mount, or for / when asking for the source table. Basic auth
		/// is added only when a user name is set and the auth type is Basic, and the password comes
		/// from the account store when the profile marks it stored. Example: user a with password b
		/// gives Authorization: Basic YTpi.
		/// </summary>
		protected byte[] BuildRequest (string szRequest)
		{
			string szDump = "GET /" + szRequest + " HTTP/1.1\r\n";
			szDump += "User-Agent: NTRIP PointMan\r\n";
			if (m_oProfile.m_szUser != null && m_oProfile.m_szUser != "" && m_eAuth == ENtripAuthType.Basic) {
				string szPass = m_oProfile.m_szPass;
				if (m_oProfile.m_bPassStored == true) {
					NtripAuth oAuth = NtripAuth.get ();
					string szAccName = oAuth.GetAccountName (m_oProfile);
					szPass = oAuth.GetAccount (szAccName).m_szPwd;
				}

				byte[] aBytes = Encoding.ASCII.GetBytes(m_oProfile.m_szUser + ":" + szPass);

				string szEncoded = System.Convert.ToBase64String(aBytes, 0, aBytes.Length);

				szDump += "Authorization: Basic " + szEncoded + "\r\n";
			}
			szDump += "Accept: */*\r\n";
			szDump += "Connection: close\r\n";
			szDump += "\r\n";

			return Encoding.ASCII.GetBytes (szDump);
		}
			
		/// <summary>
		/// Posts the callback to the main thread with the current format and logs any exception it
		/// throws there. Because the callback is posted, it can run after CloseThread.
		/// </summary>
		public void onCorrectionData (byte[] aData, int nError)
		{
			Device.BeginInvokeOnMainThread (() => {
				try {
					App.e ("NtripSocketThread.onCorrectionData", "data");
					OnCorrectionData (aData, m_szFormat, nError);
				} catch (Exception e) {
					App.e ("NtripSocketThread.onCorrectionData", e);
				}
			});
		}

		public void onSourceTable (NtripSourceTable oTable, int nError)
		{
			Device.BeginInvokeOnMainThread (() => {
				try {
					OnSourceTable (oTable, nError);
				} catch (Exception e) {
					App.e ("NtripSocketThread.onSourceTable", e);
				}
			});
		}

		/// <summary>
		/// Clears both flags first so the loops end, then shuts down and closes the socket. A null
		/// socket is skipped, so a repeated call only resets the flags.
		/// </summary>
		public void CloseThread () {
			try {
				m_bRun = false;
				m_bPauseFeed = false;
				if (m_oSocket != null) {
					m_oSocket.Shutdown (SocketShutdown.Both);
					m_oSocket.Close ();
				}
				m_oSocket = null;
			} catch (Exception e) {
				App.e ("NtripSocketThread.CloseThread", e);
			}
		}
	}
}
