using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Brimeto.Ssi.NtripClient.Describe;
using PointManVS.db;
using PointManVS.json;
using PointManVS.model;
using Xunit;

namespace PointManVS.Tests
{
    /// <summary>
    /// The NTRIP client against a caster on 127.0.0.1, with the profile made as the settings
    /// page makes it and the client started as the app starts it.
    /// </summary>
    public class NtripClientTests
    {
        /// <summary>
        /// The STR record whose fields are checked below. "B" in the authentication field becomes
        /// ENtripAuthType.Basic, and "N" in the fee field becomes false.
        /// </summary>
        private const string SZ_STR = "STR;MOUNT1;Home Base;RTCM 3.2;1004(1),1006(10);2;GPS+GLO;SNIP;DEU;48.12;11.58;1;0;sNTRIP;none;B;N;9600;misc";
        /// <summary>
        /// The client must send this sentence to the caster with CRLF appended.
        /// </summary>
        private const string SZ_GGA = "$GPGGA,120000.00,4807.2000,N,01134.8000,E,1,08,0.9,520.0,M,47.0,M,,*4C";
        /// <summary>
        /// Bounds every wait here, including the caster's thread joins.
        /// </summary>
        private static readonly TimeSpan WAIT = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The client's callbacks come through Device.BeginInvokeOnMainThread, which needs the
        /// Android host's Forms.Init.
        /// </summary>
        static NtripClientTests()
        {
            // Forms.Init runs only once per process; another test class may already have run it.
            if (!Xamarin.Forms.Forms.IsInitialized)
            {
                Xamarin.Forms.Forms.Init(new Android.App.Activity(), null);
            }
        }

        [Fact]
        public void GetsSourceTableThenStreamsMountPointCorrections()
        {
            string szBody = SZ_STR + "\r\n"
                + "CAS;127.0.0.1;2101;Test Caster;Test Operator;0;DEU;48.12;11.58;0.0.0.0;0;http://caster.example/\r\n"
                + "NET;TESTNET;Net Operator;B;N;http://net.example/;none;http://net.example/reg;none\r\n"
                + "ENDSOURCETABLE\r\n";
            // Both chunks must come out of the client byte for byte and in order.
            byte[] aChunk1 = { 0xD3, 0x00, 0x13, 0x3E, 0xD0, 0x0D, 0x0A, 0xFF };
            byte[] aChunk2 = { 0xD3, 0x00, 0x04, 0x4C, 0xE0, 0x00, 0x80, 0x01 };
            using Caster oCaster = new Caster((szRequest, oStream) =>
            {
                // Only the source-table request is "GET / ". Every other request is treated as a
                // mount-point request.
                if (szRequest.StartsWith("GET / "))
                {
                    // Content-Length is the string length, which equals the byte count because the
                    // body is ASCII.
                    write(oStream, Encoding.ASCII.GetBytes("SOURCETABLE 200 OK\r\nServer: Test Caster/1.0\r\nContent-Type: text/plain\r\nContent-Length: " + szBody.Length + "\r\n\r\n" + szBody));
                }
                else
                {
                    // The header and the first chunk go out in one write, so the client must split
                    // the data off the header within the same read.
                    write(oStream, Encoding.ASCII.GetBytes("ICY 200 OK\r\n\r\n").Concat(aChunk1).ToArray());
                    // Casters send a message about once a second; this gap is longer than the
                    // client's one-second receive timeout.
                    Thread.Sleep(1500);
                    write(oStream, aChunk2);
                }
            });
            DiffProfile oProfile = profile(oCaster.Port);

            var oTables = new BlockingCollection<(NtripSourceTable, int)>();
            new NtripClient().startGetSources(oProfile, (oTable, nError) => oTables.Add((oTable, nError)));
            Assert.True(oTables.TryTake(out var oResult, WAIT));
            Assert.Equal(NtripClient.NTRIP_ERR_NONE, oResult.Item2);
            NtripSourceTable oSources = oResult.Item1;
            NtripDataStream oStr = Assert.Single(oSources.m_aDataStreams);
            Assert.Equal(("MOUNT1", "Home Base", "RTCM 3.2", 2, "GPS+GLO", "DEU"), (oStr.MountPoint, oStr.Identifier, oStr.Format, oStr.Carrier, oStr.NavSystem, oStr.Country));
            Assert.Equal((48.12f, 11.58f, 1, ENtripAuthType.Basic, false, SZ_STR), (oStr.Latitude, oStr.Longitude, oStr.NMEA, oStr.Authentication, oStr.Fee, oStr.ROW));
            NtripCaster oCas = Assert.Single(oSources.m_aCasters);
            // The CAS host and port become one IPEndPoint. An NMEA field of 0 becomes false.
            Assert.Equal((new IPEndPoint(IPAddress.Loopback, 2101), "Test Caster", "Test Operator", false, "0.0.0.0"), (oCas.Host, oCas.Identifier, oCas.Operator, oCas.NMEA, oCas.FallbackHost));
            NtripNetwork oNet = Assert.Single(oSources.m_aNetworks);
            // A web stream of "none" becomes null.
            Assert.Equal(("TESTNET", "Net Operator", ENtripAuthType.Basic, false, new Uri("http://net.example/"), null), (oNet.Identifier, oNet.Operator, oNet.Authentication, oNet.Fee, oNet.WebAddress, oNet.WebStream));

            // As the settings page keeps the streams found and the user picks a mount point; the
            // GPS reader then starts the client with the last GGA.
            oProfile.m_aDataStreams.AddRange(oSources.m_aDataStreams);
            // Selects the mount point requested below as "GET /MOUNT1".
            oProfile.m_szMount = "MOUNT1";
            var aData = new List<byte>();
            var aFormats = new HashSet<string>();
            var aErrors = new ConcurrentQueue<(string, int)>();
            NtripClient oClient = new NtripClient();
            // Set before start, so the GGA is ready for the first exchange with the caster.
            oClient.setNmeaGGA(SZ_GGA);
            try
            {
                // A null aBytes means an error report; otherwise the bytes come with the stream's
                // format.
                oClient.start(oProfile, false, (aBytes, szFormat, nError) =>
                {
                    if (aBytes == null) { aErrors.Enqueue((szFormat, nError)); return; }
                    // Locked because the callback runs on another thread while the test reads
                    // aData.
                    lock (aData) { aData.AddRange(aBytes); aFormats.Add(szFormat); }
                });
                // Waits for 16 bytes, 8 from each chunk.
                Assert.True(waitFor(() => { lock (aData) { return aData.Count >= aChunk1.Length + aChunk2.Length; } }), "correction data");
                // The 1500 ms gap between chunks must not be reported as an error.
                Assert.Empty(aErrors);
                Assert.Equal(aChunk1.Concat(aChunk2), aData);
                // The format is the "RTCM 3.2" field of the chosen mount's STR record.
                Assert.Equal(new[] { "RTCM 3.2" }, aFormats);
                Assert.True(waitFor(() => oCaster.Received.Contains(SZ_GGA + "\r\n")), "GGA sent to the caster");
            }
            finally
            {
                // Stopped in finally, so the client's connection ends even when an assert fails.
                oClient.stop();
            }
            string szReceived = oCaster.Received;
            Assert.Contains("GET / HTTP/1.1\r\n", szReceived);
            Assert.Contains("GET /MOUNT1 HTTP/1.1\r\n", szReceived);
            // Built from the profile's user and pass as ASCII "user:pass" in Base64.
            Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("surveyor:secret")) + "\r\n", szReceived);
        }

        [Fact]
        public void RefusesCasterAnswerWithoutSourcetableOrIcyOk()
        {
            // The body is a valid source table, so the refusal must rest on the status line alone.
            string szBody = SZ_STR + "\r\nENDSOURCETABLE\r\n";
            using Caster oCaster = new Caster((szRequest, oStream) =>
                write(oStream, Encoding.ASCII.GetBytes("HTTP/1.1 401 Unauthorized\r\nContent-Length: " + szBody.Length + "\r\n\r\n" + szBody)));
            DiffProfile oProfile = profile(oCaster.Port);
            oProfile.m_szMount = "MOUNT1";

            var oTables = new BlockingCollection<(NtripSourceTable, int)>();
            new NtripClient().startGetSources(oProfile, (oTable, nError) => oTables.Add((oTable, nError)));
            Assert.True(oTables.TryTake(out var oTableResult, WAIT));
            // Refused with a null table and NTRIP_ERR_AUTH.
            Assert.Equal(((NtripSourceTable)null, NtripClient.NTRIP_ERR_AUTH), oTableResult);

            var oData = new BlockingCollection<(byte[], int)>();
            NtripClient oClient = new NtripClient();
            try
            {
                oClient.start(oProfile, false, (aBytes, szFormat, nError) => oData.Add((aBytes, nError)));
                Assert.True(oData.TryTake(out var oDataResult, WAIT));
                // Streaming reports the same refusal as null bytes with NTRIP_ERR_AUTH.
                Assert.Equal(((byte[])null, NtripClient.NTRIP_ERR_AUTH), oDataResult);
            }
            finally
            {
                oClient.stop();
            }
        }

        [Fact]
        public void StreamsAVersion1CasterAcrossReadsAndReportsItsClose()
        {
            // 200 bytes running 1, 2, ... 10, 1, 2, ..., with no zero byte.
            byte[] aChunk = Enumerable.Range(0, 200).Select(o => (byte)(o % 10 + 1)).ToArray();
            using Caster oCaster = new Caster((szRequest, oStream) =>
            {
                // A version-1 caster: no blank line after ICY 200 OK, its data in several reads,
                // then the connection closed.
                write(oStream, Encoding.ASCII.GetBytes("ICY 200 OK\r\n"));
                Thread.Sleep(300);
                write(oStream, aChunk);
                Thread.Sleep(300);
                write(oStream, aChunk);
                oStream.Close();
            });
            DiffProfile oProfile = profile(oCaster.Port);
            oProfile.m_szMount = "MOUNT1";

            var aData = new List<byte>();
            var oErrors = new BlockingCollection<int>();
            NtripClient oClient = new NtripClient();
            try
            {
                oClient.start(oProfile, false, (aBytes, szFormat, nError) =>
                {
                    if (aBytes == null) { oErrors.Add(nError); return; }
                    lock (aData) { aData.AddRange(aBytes); }
                });
                // The caster closing the connection is reported as NTRIP_ERR_NETWORK.
                Assert.True(oErrors.TryTake(out int nError, WAIT));
                Assert.Equal(NtripClient.NTRIP_ERR_NETWORK, nError);
                // All 400 bytes arrive in order, with none taken as part of the header.
                lock (aData) { Assert.Equal(aChunk.Concat(aChunk), aData); }
            }
            finally
            {
                oClient.stop();
            }
        }

        /// <summary>
        /// The profile as the settings page sends it to getNtripMountPoints.
        /// </summary>
        private static DiffProfile profile(int nPort)
        {
            // The port is filled in per test. The user and pass become the Basic authorization,
            // and mount and streams start empty.
            string szJson = "{\"name\":\"Base\",\"type\":\"ntrip\",\"server\":\"127.0.0.1\",\"port\":" + nPort
                + ",\"user\":\"surveyor\",\"pass\":\"secret\",\"passstored\":\"false\",\"mount\":\"\",\"streams\":[]}";
            return DiffProfile.fromJSON((JSONObject)new JSONTokener(szJson).NextValue());
        }

        private static void write(NetworkStream oStream, byte[] aBytes)
        {
            oStream.Write(aBytes, 0, aBytes.Length);
            oStream.Flush();
        }

        private static bool waitFor(Func<bool> fnDone)
        {
            DateTime oEnd = DateTime.UtcNow + WAIT;
            while (!fnDone())
            {
                if (DateTime.UtcNow > oEnd) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// A caster on 127.0.0.1: reads each request's header, answers it through fnAnswer, then
        /// keeps whatever else the client sends. Received holds all that came in.
        /// </summary>
        private sealed class Caster : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, which Port reads after Start.
            /// </summary>
            private readonly TcpListener m_oListener = new TcpListener(IPAddress.Loopback, 0);
            private readonly List<TcpClient> m_aClients = new List<TcpClient>();
            private readonly List<Thread> m_aThreads = new List<Thread>();
            private readonly StringBuilder m_oReceived = new StringBuilder();
            private readonly Action<string, NetworkStream> m_fnAnswer;

            public Caster(Action<string, NetworkStream> fnAnswer)
            {
                m_fnAnswer = fnAnswer;
                m_oListener.Start();
                start(accept);
            }

            public int Port => ((IPEndPoint)m_oListener.LocalEndpoint).Port;

            public string Received { get { lock (m_oReceived) { return m_oReceived.ToString(); } } }

            private void start(ThreadStart fnRun)
            {
                // Background threads cannot keep the test process alive if one is stuck.
                Thread oThread = new Thread(fnRun) { IsBackground = true };
                lock (m_aThreads) { m_aThreads.Add(oThread); }
                oThread.Start();
            }

            private void accept()
            {
                try
                {
                    while (true)
                    {
                        // Throws once Dispose stops the listener; the catch then ends the loop.
                        TcpClient oClient = m_oListener.AcceptTcpClient();
                        lock (m_aClients) { m_aClients.Add(oClient); }
                        start(() => serve(oClient));
                    }
                }
                catch (Exception) { }
            }

            private void serve(TcpClient oClient)
            {
                try
                {
                    NetworkStream oStream = oClient.GetStream();
                    byte[] aBytes = new byte[2048];
                    string szRequest = "";
                    int nRead;
                    // Read returns 0 once the client closes its end.
                    while ((nRead = oStream.Read(aBytes, 0, aBytes.Length)) > 0)
                    {
                        string szRead = Encoding.ASCII.GetString(aBytes, 0, nRead);
                        lock (m_oReceived) { m_oReceived.Append(szRead); }
                        // The header is gathered until the blank line, and fnAnswer runs once per
                        // connection. After that, szRequest is null, so later bytes such as the
                        // GGA only go into Received.
                        if (szRequest != null && (szRequest += szRead).Contains("\r\n\r\n"))
                        {
                            // The answer runs on this thread, so its sleeps also delay reading
                            // what the client sends.
                            m_fnAnswer(szRequest, oStream);
                            szRequest = null;
                        }
                    }
                }
                catch (Exception) { }
            }

            public void Dispose()
            {
                // Stop and Close must come before the joins. Otherwise the accept and read loops
                // stay blocked, and each join fails after WAIT.
                m_oListener.Stop();
                lock (m_aClients) { m_aClients.ForEach(o => o.Close()); }
                lock (m_aThreads) { m_aThreads.ForEach(o => Assert.True(o.Join(WAIT), "caster thread ended")); }
            }
        }
    }
}
