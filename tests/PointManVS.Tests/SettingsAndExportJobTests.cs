using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PointManServer;
using Xunit;

namespace PointManVS.Tests
{
    /// <summary>
    /// Settings and export, run as a user runs them through the host, on the Android stand-in's
    /// disk-kept preferences and recorded intents.
    /// </summary>
    public class SettingsAndExportJobTests
    {
        /// <summary>Opens settings from the map's menu and returns the settings the page is given.</summary>
        internal static JsonObject OpenSettings(HostSession oApp)
        {
            oApp.Tap("ic_slider_btn.png");
            oApp.Tap("Settings");
            oApp.Expect("Page shown: PointManVS.SettingsPage");
            oApp.Expect("settings.html");
            oApp.Send("call onLoad []");
            string szScript = oApp.Expect("\"m_oSettings\": ");
            // The 15 skips the key text itself, so reading starts at the settings object; the
            // reader takes one JSON value, and any script text after the object is left unread.
            Utf8JsonReader oReader = new Utf8JsonReader(Encoding.UTF8.GetBytes(szScript.Substring(szScript.IndexOf("\"m_oSettings\": ") + 15)));
            return JsonNode.Parse(ref oReader).AsObject();
        }

        [Fact]
        public void ASettingSavedOnTheSettingsPageIsReadBackAfterARestart()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            {
                string szData;
                using (HostSession oApp = new HostSession(oServer.BaseUrl))
                {
                    LocalAccountJobTests.OpenLocalProject(oApp, oServer);
                    JsonObject oSettings = OpenSettings(oApp);
                    // Settings values are kept as strings, so the default compares as "false", not
                    // as a boolean.
                    Assert.Equal("false", (string)oSettings["bSetLocationViaGPSOnOpen"]);
                    oSettings["bSetLocationViaGPSOnOpen"] = "true";
                    oApp.Tap("Close");
                    oApp.Expect("QuataToAPI.SettingsPane.onSave");
                    // The page sends its settings back as one JSON string inside an argument
                    // array, so the object is serialized again as a string element.
                    oApp.Send("call onPageSave " + JsonSerializer.Serialize(new[] { oSettings.ToJsonString() }));
                    oApp.Expect("Page shown: PointManVS.MapPage");
                    szData = oApp.DataFolder;
                }
                // A new session on the same data folder stands in for a restart; only what was
                // written to disk carries over.
                using (HostSession oApp = new HostSession(oServer.BaseUrl, szData))
                {
                    oApp.Expect("Page shown: PointManVS.LoginPage");
                    oApp.Tap("Close");
                    oApp.Expect("Page shown: PointManVS.MapPage");
                    Assert.Equal("true", (string)OpenSettings(oApp)["bSetLocationViaGPSOnOpen"]);
                }
            }
        }

        [Fact]
        public void FeaturesAreExportedAsKmlKmzShpAndCsvAndSentAsAttachments()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                LocalAccountJobTests.OpenLocalProject(oApp, oServer);
                string szFeatures = "[" + string.Join(",",
                    "{\"type\":\"Feature\",\"id\":\"demo_local_p1.1\",\"geometry\":{\"type\":\"Point\",\"coordinates\":[-104.99,39.74]},\"properties\":{\"Title\":\"Oak\"}}",
                    "{\"type\":\"Feature\",\"id\":\"demo_local_p1.2\",\"geometry\":{\"type\":\"Point\",\"coordinates\":[-104.98,39.75]},\"properties\":{\"Title\":\"Elm\"}}",
                    "{\"type\":\"Feature\",\"id\":\"demo_local_p2.1\",\"geometry\":{\"type\":\"LineString\",\"coordinates\":[[-104.99,39.74],[-104.98,39.75]]},\"properties\":{\"Title\":\"Fence\"}}",
                    "{\"type\":\"Feature\",\"id\":\"demo_local_p3.1\",\"geometry\":{\"type\":\"Polygon\",\"coordinates\":[[[-104.99,39.74],[-104.98,39.74],[-104.98,39.75],[-104.99,39.74]]]},\"properties\":{\"Title\":\"Pond\"}}") + "]";
                // Every argument goes as a string, so the feature and format lists are JSON text
                // inside the array.
                oApp.Send("call onSendFiles " + JsonSerializer.Serialize(new[] { szFeatures, "[\"kml\",\"kmz\",\"shp\",\"csv\"]", "park", "[]", "false", "", "false" }));
                string szIntent = oApp.Expect("Intent started: ");
                Assert.Contains("act=android.intent.action.SEND_MULTIPLE typ=message/rfc822", szIntent);

                string szSend = Path.Combine(oApp.DataFolder, "sdcard", "PointManTE21", "Cache", "send");
                // Shapefiles and CSVs are split per geometry type; KMZ is attached, while the KML
                // is only checked on disk.
                foreach (string szFile in new[] { "park.kmz", "park Point.shp", "park Point.dbf", "park Line.shp", "park Polygon.shp", "park Point.csv" })
                    Assert.Contains("content://com.lorvadex.pointman.vs" + Path.Combine(szSend, szFile), szIntent);
                // Single() fails if the KML is written more than once anywhere under send.
                string szKml = File.ReadAllText(Directory.GetFiles(szSend, "park.kml", SearchOption.AllDirectories).Single());
                Assert.All(new[] { "Oak", "Elm", "Fence", "Pond", "-104.99,39.74" }, sz => Assert.Contains(sz, szKml));
                using (ZipArchive oKmz = ZipFile.OpenRead(Path.Combine(szSend, "park.kmz")))
                using (StreamReader oDoc = new StreamReader(oKmz.Entries.First(o => o.Name.EndsWith(".kml")).Open()))
                    Assert.Contains("Fence", oDoc.ReadToEnd());
                // Latin1 maps every byte to a character, so the binary DBF header cannot break
                // decoding.
                Assert.Contains("Elm", File.ReadAllText(Path.Combine(szSend, "park Point.dbf"), Encoding.Latin1));
                Assert.Contains("Pond", File.ReadAllText(Path.Combine(szSend, "park Polygon.csv")));
            }
        }
    }
}
