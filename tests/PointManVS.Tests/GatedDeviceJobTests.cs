using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Android.Accounts;
using Android.Locations;
using Android.OS;
using PointManServer;
using PointManVS.auth;
using PointManVS.brimeto;
using PointManVS.db;
using PointManVS.model;
using PointManVS.ui;
using PointManVS.utils;
using Xunit;

namespace PointManVS.Tests
{
    [CollectionDefinition(NAME, DisableParallelization = true)]
    public class AppInProcessCollection : ICollectionFixture<AppInProcess>
    {
        public const string NAME = "The app in the test process";
    }

    /// <summary>
    /// The app started in the test process as stubs/AndroidHost starts it, driven by the host's own
    /// input commands and read from what the host prints, so that a test can feed the stand-in
    /// devices of this process and, by its own call, fill the product-feature table. App is one a
    /// process: the collection shares this one, signed up with a local account and on the map of
    /// a new project.
    /// </summary>
    public sealed class AppInProcess : IDisposable
    {
        private static readonly MethodInfo g_oRun = typeof(AndroidHost.Program).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly Output m_oOutput = new Output();
        private readonly TextWriter m_oConsole = Console.Out;
        private int m_nRead;

        public Server Server { get; } = LocalAccountJobTests.StartServer();
        public string DataFolder { get; } = Directory.GetParent(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath).FullName;

        public AppInProcess()
        {
            string szDocuments = Path.Combine(DataFolder, "sdcard", "Documents", "PointMan");
            Directory.CreateDirectory(szDocuments);
            File.WriteAllText(Path.Combine(szDocuments, "settings.txt"), "{\"servers\":[{\"name\":\"Local\",\"url\":\"" + Server.BaseUrl + "\"}]}");

            // The phone as a new user has it: accounts that other tests of this process added go.
            AccountManager oAccounts = AccountManager.Get(null);
            foreach (Account oAccount in oAccounts.GetAccountsByType(ZalbeZoAuthData.ACCOUNT_TYPE))
                oAccounts.RemoveAccountExplicitly(oAccount);
            Console.SetOut(m_oOutput);
            AndroidHost.Program.Start(o => Console.WriteLine("Page shown: " + o.GetType().FullName));
            Expect("Page shown: PointManVS.AddUserPage");
            Tap("Create account");
            Expect("Page shown: PointManVS.auth.ZalbeZoAuthPage");
            Send("type User name (required) = ann");
            Send("type First name (required) = Ann");
            Send("type Last name (required) = Lee");
            Send("type Email (required) = ann@example.com");
            Send("type Phone (required) = 3035551234");
            Tap("Sign up");
            Expect("Page shown: PointManVS.auth.ConfirmAccountPage");
            Send("type Confirmation code = " + Server.GetLastCode("ann@example.com"));
            Tap("Confirm");
            Expect("The license server returned an invalid answer.");
            Tap("Close");
            Expect("Page shown: PointManVS.ProjectPage");
            Expect("Web page: file://");
            Send("call onNewProject [" + LocalAccountJobTests.JsonString("{\"name\":\"Park\",\"description\":\"\",\"proj_date\":\"2026-12-13\",\"template\":\"demo_local\",\"data_dict\":\"\"}") + ",\"cbNew\"]");
            Expect("Script: cbNew(\"Park\");");
            Send("call onSelectProject [\"Park\"]");
            Expect("Page shown: PointManVS.MapPage");
            Expect("Web page: file://");
            Send("call onLoad []");
            Expect("MapTE.onInitEx");
        }

        /// <summary>Runs one host command, as typed on the host's input, and returns its answer.</summary>
        public string Send(string szCommand)
        {
            try
            {
                return (string)g_oRun.Invoke(null, new object[] { szCommand });
            }
            catch (TargetInvocationException oEx)
            {
                return "Error: " + (oEx.InnerException.InnerException ?? oEx.InnerException).Message;
            }
        }

        /// <summary>Taps szText once it is there and enabled, as a user waits for it.</summary>
        public void Tap(string szText)
        {
            DateTime dtEnd = DateTime.UtcNow.AddSeconds(30);
            string szAnswer;
            while ((szAnswer = Send("tap " + szText)) != "Tapped." && DateTime.UtcNow < dtEnd)
                Thread.Sleep(250);
            Assert.Equal("Tapped.", szAnswer);
        }

        /// <summary>Waits for the next printed line holding szText, after those already read.</summary>
        public string Expect(string szText, int nSeconds = 60) => m_oOutput.Expect(ref m_nRead, szText, nSeconds);

        /// <summary>
        /// Opens Settings from the map's menu, changes what the page was given as a user picks it,
        /// saves as the page does on Close and returns to the map.
        /// </summary>
        public void SaveSettings(Action<JsonObject> fnEdit)
        {
            Tap("ic_slider_btn.png");
            Tap("Settings");
            Expect("Page shown: PointManVS.SettingsPage");
            Expect("Web page: file://");
            Send("call onLoad []");
            JsonObject oSettings = JsonNode.Parse(Regex.Match(Expect("Script: var ConfigPM"), "\"m_oSettings\": (\\{.*\\}) \\};").Groups[1].Value).AsObject();
            fnEdit(oSettings);
            Tap("Close");
            Expect("QuataToAPI.SettingsPane.onSave();");
            Send("call onPageSave [" + LocalAccountJobTests.JsonString(oSettings.ToJsonString()) + "]");
            Expect("Page shown: PointManVS.MapPage");
        }

        /// <summary>
        /// The test's own call behind the product-feature gate: fills ProductFeaturesManager's
        /// table for the open map with aFeatures on (none: empties it, so the gate holds again).
        /// </summary>
        public void SetFeatures(params string[] aFeatures)
        {
            ProductFeaturesManager oManager = App.get().getProductFeaturesMgr();
            ListHash<string> aTable = new ListHash<string>();
            foreach (string szFeature in aFeatures)
                aTable.put(szFeature, "111");
            typeof(ProductFeaturesManager).GetField("m_aProductFeatureHash", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(oManager, aTable);
            typeof(ProductFeaturesManager).GetField("m_szCurrentMapID", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(oManager, aFeatures.Length > 0 ? AppData.get().getProjectReader().getCurrentProjectMapID() : null);
        }

        /// <summary>Pairs one device, as bluetooth/paired_devices.txt of the data folder names it.</summary>
        public void Pair(string szName, string szAddress, int nPort)
        {
            Directory.CreateDirectory(Path.Combine(DataFolder, "bluetooth"));
            File.WriteAllText(Path.Combine(DataFolder, "bluetooth", "paired_devices.txt"), szName + " " + szAddress + " 127.0.0.1:" + nPort + "\n");
        }

        /// <summary>The map view of the page shown.</summary>
        public WebMapView MapView()
        {
            IEnumerable<Xamarin.Forms.Element> Tree(Xamarin.Forms.Element o) => new[] { o }.Concat(((Xamarin.Forms.IElementController)o).LogicalChildren.SelectMany(Tree));
            return Tree(Xamarin.Forms.Application.Current.MainPage).OfType<WebMapView>().Single();
        }

        /// <summary>Gives a fix of the phone's GPS provider, on the main looper, as Android does.</summary>
        public static void Feed(Location oFix)
        {
            LocationManager oManager = (LocationManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.LocationService);
            new Handler(Looper.MainLooper).Post(() => oManager.SetTestProviderLocation(LocationManager.GpsProvider, oFix));
        }

        public void Dispose()
        {
            Console.SetOut(m_oConsole);
            Server.Dispose();
        }

        /// <summary>What the host prints, kept a line each.</summary>
        private sealed class Output : TextWriter
        {
            private readonly List<string> m_aLines = new List<string>();
            private readonly StringBuilder m_oLine = new StringBuilder();

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char c)
            {
                lock (m_aLines)
                {
                    if (c == '\n')
                    {
                        m_aLines.Add(m_oLine.ToString().TrimEnd('\r'));
                        m_oLine.Clear();
                        Monitor.PulseAll(m_aLines);
                    }
                    else
                    {
                        m_oLine.Append(c);
                    }
                }
            }

            public string Expect(ref int nCursor, string szText, int nSeconds)
            {
                DateTime dtEnd = DateTime.UtcNow.AddSeconds(nSeconds);
                lock (m_aLines)
                {
                    while (true)
                    {
                        for (; nCursor < m_aLines.Count; nCursor++)
                        {
                            if (m_aLines[nCursor].Contains(szText))
                                return m_aLines[nCursor++];
                        }
                        TimeSpan oLeft = dtEnd - DateTime.UtcNow;
                        if (oLeft <= TimeSpan.Zero)
                            throw new TimeoutException("No line with " + szText + ". Output:\n" + string.Join("\n", m_aLines.TakeLast(40)));
                        Monitor.Wait(m_aLines, oLeft);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The receivers and locators, as a user joins them from the map, in the app running in this
    /// process: devices paired in the Bluetooth stand-in with a simulator on 127.0.0.1 on the other
    /// side, the phone's GPS fed through the stand-in location manager. The jobs behind the
    /// product-feature gate run with the table filled by the test itself, and emptied after.
    /// </summary>
    [Collection(AppInProcessCollection.NAME)]
    public class GatedDeviceJobTests
    {
        private static readonly TimeSpan WAIT = TimeSpan.FromSeconds(10);
        private readonly AppInProcess m_oApp;

        public GatedDeviceJobTests(AppInProcess oApp)
        {
            m_oApp = oApp;
        }

        [Fact]
        public void TheInternalGpsStartedFromTheMapGivesTheFedFixWithItsPedigree()
        {
            try
            {
                m_oApp.Send("call onStartZoomLocation [\"false\"]");
                Location oFix = new Location(LocationManager.GpsProvider) { Latitude = 39.75, Longitude = -105.25, Altitude = 1650.5, Accuracy = 3.5f, Time = 1781352000000 };
                feedUntil(oFix, "Script: MapTE.onGpsLocation([-105.25, 39.75]);");

                string szPoint = m_oApp.Send("call getGpsPoint [\"false\"]");
                Assert.Contains("\"coordinates\":[-105.25,39.75]", szPoint);
                Assert.Contains("\"Accuracy\":\"3.5 m\"", szPoint);
                Assert.Contains("\"Altitude\":\"1650.5 m\"", szPoint);
            }
            finally
            {
                m_oApp.Send("call onStopZoomLocation []");
            }
        }

        [Fact]
        public void ABluetoothNmeaReceiverGivesTheMapItsFixesAndGetsTheCastersCorrections()
        {
            byte[] aCorrection = { 0xD3, 0x00, 0x13, 0x3E, 0xD0, 0x0D, 0x0A, 0xFF, 0x42 };
            using (Device oReceiver = new Device())
            using (Caster oCaster = new Caster(aCorrection))
            {
                m_oApp.Pair("GNSS Rover", "00:11:22:33:44:55", oReceiver.Port);
                m_oApp.SaveSettings(o =>
                {
                    o["szGpsList"] = "GNSS Rover";
                    o["szGpsTypeList"] = "Other";
                    o["szDiffProfile"] = "Base";
                    o["aDiffProfiles"] = JsonNode.Parse("[{\"name\":\"Base\",\"type\":\"ntrip\",\"server\":\"127.0.0.1\",\"port\":" + oCaster.Port
                        + ",\"user\":\"surveyor\",\"pass\":\"secret\",\"passstored\":\"false\",\"mount\":\"MOUNT1\",\"streams\":[{\"row\":\"STR;MOUNT1;Base;RTCM 3.2;1004(1);2;GPS;SNIP;USA;39.74;-104.99;1;0;sNTRIP;none;B;N;9600;\"}]}]");
                });
                // Behind the gate the saved receiver reads as the internal one.
                Assert.Equal(AppSettings.APP_BLUETOOTH_INTERNAL, App.get().getAppSettings().szBluetoothGPSType);
                try
                {
                    m_oApp.SetFeatures(ProductFeaturesManager.PRODUCT_FEATURE_EXTERNAL_RECEIVER, ProductFeaturesManager.PRODUCT_FEATURE_DIFFERENTIAL_PROFILE);
                    m_oApp.Send("call onStartZoomLocation [\"false\"]");
                    oReceiver.Stream(nmea("GPGSA,A,3,02,05,12,15,18,21,24,25,29,31,,,1.6,0.8,1.4"), nmea("GPRMC,120000.00,A,3944.4000,N,10459.4000,W,0.0,0.0,130626,,,D"),
                        nmea("GPGGA,120000.00,3944.4000,N,10459.4000,W,4,10,0.8,1609.3,M,-17.0,M,1.0,0001"));

                    Assert.Matches(@"MapTE\.onGpsLocation\(\[-104\.99\d*, 39\.74\d*\]\);", m_oApp.Expect("Script: MapTE.onGpsLocation(["));
                    Assert.True(waitFor(() => oReceiver.Received.Length >= aCorrection.Length), "corrections written to the receiver");
                    Assert.Equal(aCorrection, oReceiver.Received.Take(aCorrection.Length));
                    Assert.Contains("GET /MOUNT1 HTTP/1.1", oCaster.Request);
                    Assert.Contains("$GPGGA,120000.00,3944.4000,N,10459.4000,W,4,10", oCaster.Request);

                    string szPoint = m_oApp.Send("call getGpsPoint [\"false\"]");
                    Assert.Contains("\"Fix_Type\":\"RTK\"", szPoint);
                    Assert.Contains("\"Horz_Prec\":\"0.8 hdop\"", szPoint);
                    Assert.Contains("\"Vert_Prec\":\"1.4 vdop\"", szPoint);
                    Assert.Contains("\"Diff_Station\":\"0001\"", szPoint);
                    Assert.Contains("\"GPS_Date\":\"06/13/2026\"", szPoint);
                }
                finally
                {
                    m_oApp.Send("call onStopZoomLocation []");
                    m_oApp.SetFeatures();
                }
            }
        }

        [Fact]
        public void ALaserTechShotReachesTheMapAsALaserReading()
        {
            using (Device oLaser = new Device())
            {
                m_oApp.Pair("TP360B", "00:11:22:33:44:66", oLaser.Port);
                m_oApp.SaveSettings(o =>
                {
                    o["szGpsList"] = "Internal";
                    o["szGpsTypeList"] = "Internal";
                    o["szLocatorList"] = "TP360B";
                    o["szLocatorTypeList"] = "Laser Tech";
                });
                // Behind the gate the saved locator reads as none.
                Assert.Equal(AppSettings.APP_BLUETOOTH_NONE, App.get().getAppSettings().szBluetoothLocator);
                try
                {
                    m_oApp.SetFeatures(ProductFeaturesManager.PRODUCT_FEATURE_EXTERNAL_LOCATOR);
                    m_oApp.Send("call onStartZoomLocation [\"true\"]");
                    oLaser.Send(nmea("PLTIT,HV,11.80,M,123.40,D,-3.70,D,11.83,M"));

                    m_oApp.Expect("Script: MapTE.onLocate( );");
                    FieldInfo oLast = typeof(WebMapView).GetField("m_oLastLocate", BindingFlags.NonPublic | BindingFlags.Instance);
                    LocatorDataLaser oReading = Assert.IsType<LocatorDataLaser>(oLast.GetValue(m_oApp.MapView()));
                    Assert.Equal((11.80, 11.83, 123.40, -3.70, true), (oReading.m_dHorizontalDistance, oReading.m_dSlopeDistance, oReading.m_dAzimuth, oReading.m_dIncline, oReading.m_bLogged));
                }
                finally
                {
                    m_oApp.Send("call onStopZoomLocation []");
                    m_oApp.SetFeatures();
                }
            }
        }

        [Fact]
        public void ABrimetoDa1SavedInSettingsGivesTheMapThePhoneGpsDriversFixes()
        {
            // The test's own call behind the Brimeto login: what a completed login keeps, the
            // account id and the time of the login.
            AppSettings oSettings = App.get().getAppSettings();
            oSettings.SaveBrimetoUserID("tid-ann");
            BrimetoSensorReader.get().setBrimetoID("tid-ann");
            oSettings.SaveBrimetoLoginRefreshTimestamp(StrUtils.ToUnixTimestamp(DateTime.UtcNow));
            m_oApp.SaveSettings(o =>
            {
                o["szGpsList"] = "Brimeto DA1";
                o["szGpsTypeList"] = "Brimeto DA1";
            });
            try
            {
                m_oApp.SetFeatures(ProductFeaturesManager.PRODUCT_FEATURE_EXTERNAL_RECEIVER);
                m_oApp.Send("call onStartZoomLocation [\"false\"]");
                Location oFix = new Location(LocationManager.GpsProvider) { Latitude = 47.5, Longitude = 8.25, Altitude = 412.5, Time = 1781352000000 };
                oFix.Extras = new Bundle();
                oFix.Extras.PutInt("satellites", 9);
                feedUntil(oFix, "Script: MapTE.onGpsLocation([8.25, 47.5]);");

                Assert.IsType<Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android.Sensor>(BrimetoSensorReader.get().GetType()
                    .GetField("m_oSensor", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(BrimetoSensorReader.get()));
                string szPoint = m_oApp.Send("call getGpsPoint [\"false\"]");
                Assert.Contains("\"coordinates\":[8.25,47.5]", szPoint);
                Assert.Contains("\"Elps_Altitude\":\"412.5 m\"", szPoint);
                Assert.Contains("\"Satellites\":\"9\"", szPoint);
            }
            finally
            {
                m_oApp.Send("call onStopZoomLocation []");
                m_oApp.SetFeatures();
                oSettings.SaveBrimetoUserID("");
                BrimetoSensorReader.get().setBrimetoID(null);
            }
        }

        /// <summary>Feeds the fix every 250 ms, as the GPS engine gives one, until szLine is printed.</summary>
        private void feedUntil(Location oFix, string szLine)
        {
            using (Timer oEngine = new Timer(_ => AppInProcess.Feed(oFix), null, 0, 250))
            {
                m_oApp.Expect(szLine, 20);
            }
        }

        /// <summary>An NMEA-style sentence with its checksum: the XOR of the characters between '$' and '*'.</summary>
        private static string nmea(string szBody) => "$" + szBody + "*" + szBody.Aggregate(0, (n, c) => n ^ c).ToString("X2");

        private static bool waitFor(Func<bool> fnDone)
        {
            DateTime dtEnd = DateTime.UtcNow + WAIT;
            while (!fnDone())
            {
                if (DateTime.UtcNow > dtEnd)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// A receiver or locator on the other side of a paired device: listens on 127.0.0.1, takes
        /// the app's connection, sends it lines and keeps what the app writes.
        /// </summary>
        private sealed class Device : IDisposable
        {
            private readonly TcpListener m_oListener = new TcpListener(IPAddress.Loopback, 0);
            private readonly List<byte> m_aReceived = new List<byte>();
            private readonly ManualResetEventSlim m_oConnected = new ManualResetEventSlim();
            private readonly CancellationTokenSource m_oStop = new CancellationTokenSource();
            private TcpClient m_oClient;
            private Thread m_oStream;

            public Device()
            {
                m_oListener.Start();
                m_oListener.AcceptTcpClientAsync().ContinueWith(o =>
                {
                    if (o.IsFaulted)
                        return;
                    m_oClient = o.Result;
                    m_oConnected.Set();
                    byte[] aBuffer = new byte[1024];
                    int nRead;
                    try
                    {
                        while ((nRead = m_oClient.GetStream().Read(aBuffer, 0, aBuffer.Length)) > 0)
                            lock (m_aReceived) m_aReceived.AddRange(aBuffer.Take(nRead));
                    }
                    catch (Exception) { }
                });
            }

            public int Port => ((IPEndPoint)m_oListener.LocalEndpoint).Port;

            public byte[] Received { get { lock (m_aReceived) return m_aReceived.ToArray(); } }

            /// <summary>Sends the lines once the app has connected.</summary>
            public void Send(params string[] aLines)
            {
                Assert.True(m_oConnected.Wait(WAIT), "the app connects to the device");
                byte[] aBytes = Encoding.ASCII.GetBytes(string.Concat(aLines.Select(o => o + "\r\n")));
                m_oClient.GetStream().Write(aBytes, 0, aBytes.Length);
            }

            /// <summary>Sends the lines once the app has connected and then every 250 ms, as a receiver gives its epochs.</summary>
            public void Stream(params string[] aLines)
            {
                Send(aLines);
                m_oStream = new Thread(() =>
                {
                    try
                    {
                        while (!m_oStop.Token.WaitHandle.WaitOne(250))
                            Send(aLines);
                    }
                    catch (Exception) { }
                }) { IsBackground = true };
                m_oStream.Start();
            }

            public void Dispose()
            {
                m_oStop.Cancel();
                m_oStream?.Join(WAIT);
                m_oListener.Stop();
                m_oClient?.Dispose();
            }
        }

        /// <summary>
        /// An NTRIP caster on 127.0.0.1 with one mount point: answers a stream request with ICY 200
        /// OK and the correction bytes, then keeps what the client sends (its GGA).
        /// </summary>
        private sealed class Caster : IDisposable
        {
            private readonly TcpListener m_oListener = new TcpListener(IPAddress.Loopback, 0);
            private readonly StringBuilder m_oRequest = new StringBuilder();
            private TcpClient m_oClient;

            public Caster(byte[] aCorrection)
            {
                m_oListener.Start();
                m_oListener.AcceptTcpClientAsync().ContinueWith(o =>
                {
                    if (o.IsFaulted)
                        return;
                    m_oClient = o.Result;
                    NetworkStream oStream = m_oClient.GetStream();
                    byte[] aBuffer = new byte[1024];
                    int nRead;
                    bool bAnswered = false;
                    try
                    {
                        while ((nRead = oStream.Read(aBuffer, 0, aBuffer.Length)) > 0)
                        {
                            lock (m_oRequest) m_oRequest.Append(Encoding.ASCII.GetString(aBuffer, 0, nRead));
                            if (!bAnswered && Request.Contains("\r\n\r\n"))
                            {
                                bAnswered = true;
                                byte[] aAnswer = Encoding.ASCII.GetBytes("ICY 200 OK\r\n\r\n").Concat(aCorrection).ToArray();
                                oStream.Write(aAnswer, 0, aAnswer.Length);
                            }
                        }
                    }
                    catch (Exception) { }
                });
            }

            public int Port => ((IPEndPoint)m_oListener.LocalEndpoint).Port;

            public string Request { get { lock (m_oRequest) return m_oRequest.ToString(); } }

            public void Dispose()
            {
                m_oListener.Stop();
                m_oClient?.Dispose();
            }
        }
    }
}
