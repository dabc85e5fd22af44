using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PointManServer;
using PointManVS.db;
using PointManVS.model;
using Xunit;

namespace PointManVS.Tests
{
    /// <summary>
    /// A form, a photo and a map sketch added to a collected feature, and the geoid and site
    /// calibration of settings, run as a user runs them through the host against the server
    /// stand-in. The web pages have no script engine, so the test makes the bridge calls their
    /// script would make.
    /// </summary>
    public class FormAndGeoidJobTests
    {
        private const string MASTER_FORM = "6b0e5f2a-8c1d-4e3f-9a7b-2d4c6e8f0a13";
        private const string GEOID = "2d4f6a8c-5e7b-4c1d-9f3a-6b8d0e2f4a57";

        [Fact]
        public void AFormFilledInOnACollectedFeatureReachesTheServerAndItsFileList()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                ServerAccountJobTests.OpenServerMap(oApp);
                // The page adds the form to the feature under a new file id and opens it.
                string szFeature = NewPointWithFile(oApp, oServer, "Inspection.jdf", "Form", out string szFileID).Replace("\"File_Type\":\"Form\"",
                    "\"File_Type\":\"Form\",\"MasterFormID\":\"" + MASTER_FORM + "\"");
                oApp.Send("call onNewForm " + JsonSerializer.Serialize(new[] { "cbForm", "Inspection", "", "-1", szFeature }));
                oApp.Expect("viewer0.html");
                oApp.Send("call onLoad []");
                oApp.Expect("Script: PM_Init(false);");
                oApp.Send("call onInitComplete []");
                oApp.Expect("Script: PM_GetFileLists( );");
                string szFields = "[{\"name\":\"Inspector\",\"type\":\"text\",\"subtype\":\"\",\"value\":\"Ann\"},{\"name\":\"Form_Status\",\"type\":\"text\",\"subtype\":\"\",\"value\":\"Complete\"}]";
                oApp.Send("call onGetFileLists " + JsonSerializer.Serialize(new[] { "[[612,792]]", szFields }));
                oApp.Expect("Script: PM_InitFormChangeEvents( );");
                oApp.Tap("Close");
                oApp.Expect("Script: QuataToAPI.FormToolbarDlg.onSave();");
                oApp.Send("call onFormSaveComplete " + JsonSerializer.Serialize(new[] { "true", szFields, "", "" }));
                oApp.Expect("Page shown: PointManVS.MapPage");
                Assert.Contains(szFileID, oApp.Expect("Script: cbForm(true, "));

                Assert.Contains("<TextField0 xfdf:original=\"Inspector\">Ann</TextField0>", File.ReadAllText(Path.Combine(oServer.DataDir, "formdata", "demo_te", szFileID + ".xml")));
                Assert.Contains("\"masterform_id\":\"" + MASTER_FORM + "\"", File.ReadAllText(Path.Combine(oServer.DataDir, "files", szFileID)));
                JsonNode oStored = StoredPoint(oServer);
                Assert.Equal((szFileID, "Inspection.jdf", MASTER_FORM), ((string)oStored["File_ID"], (string)oStored["File"], (string)oStored["MasterFormID"]));
            }
        }

        [Fact]
        public void APhotoTakenOnTheMapBecomesTheFeaturesMapFileWithItsNote()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                ServerAccountJobTests.OpenServerMap(oApp);
                oApp.Send("call takePhoto [\"cbPhoto\"]");
                oApp.Expect("Screen shown: PointManVS.Droid.ui.CameraFragmentEx");
                oApp.Tap("Capture");
                oApp.Expect("Screen closed: PointManVS.Droid.ui.CameraFragmentEx");
                Assert.StartsWith("Script: cbPhoto(true, ", oApp.Expect("Script: cbPhoto("));

                // The page adds the photo to the feature under a new file id and opens it.
                string szFeature = NewPointWithFile(oApp, oServer, "photo.jpg", "Photo", out string szFileID);
                oApp.Send("call onNewPhoto " + JsonSerializer.Serialize(new[] { "cbImage", "New Photo", "-1", szFeature }));
                SaveImage(oApp, "Cracked cap", szFileID);

                using (Android.Graphics.Bitmap oPhoto = Android.Graphics.BitmapFactory.DecodeFile(Path.Combine(oServer.DataDir, "files", szFileID)))
                    Assert.Equal((2000, 1500), (oPhoto.Width, oPhoto.Height));
                Assert.Equal("Cracked cap", (string)JsonNode.Parse((string)StoredPoint(oServer)["Meta_Data"])["note"]);
            }
        }

        [Fact]
        public void AMapSketchBecomesTheFeaturesMapFile()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                ServerAccountJobTests.OpenServerMap(oApp);
                // The feature is an area of two separate parts.
                string szFeature = NewPointWithFile(oApp, oServer, "sketch.jpg", "Sketch", out string szFileID).Replace("{\"type\":\"Point\",\"coordinates\":[-104.9607,39.7203]}",
                    "{\"type\":\"MultiPolygon\",\"coordinates\":[[[[-104.961,39.72],[-104.96,39.72],[-104.96,39.721],[-104.961,39.72]]],[[[-104.95,39.72],[-104.949,39.72],[-104.949,39.721],[-104.95,39.72]]]]}");
                oApp.Send("call onNewSketch " + JsonSerializer.Serialize(new[] { "cbImage", "map", "-1", szFeature }));
                oApp.Expect("Page shown: PointManVS.BurnMapPage");
                oApp.Tap("Capture");
                string szScript = SaveImage(oApp, "", szFileID);
                // Each part comes back as a polygon of its own.
                JsonArray aPolygons = JsonIn(szScript)["geometry"]["coordinates"].AsArray();
                Assert.Equal(new[] { 1, 1 }, aPolygons.Select(o => o.AsArray().Count));

                // The map view as it is on the host's 1080 x 1920 screen, below the page's title.
                using (Android.Graphics.Bitmap oSketch = Android.Graphics.BitmapFactory.DecodeFile(Path.Combine(oServer.DataDir, "files", szFileID)))
                {
                    Assert.Equal(1080, oSketch.Width);
                    Assert.InRange(oSketch.Height, 1, 1920);
                }
            }
        }

        [Fact]
        public void AGeoidDownloadedFromSettingsCorrectsTheHeight()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                ServerAccountJobTests.OpenServerMap(oApp);
                JsonObject oSettings = SettingsAndExportJobTests.OpenSettings(oApp);
                oApp.Send("call downloadGeoid [\"" + GEOID + "\", \"9f1b3d5e-7a2c-4e6f-8b0d-1c3e5a7b9d68\"]");
                oApp.Expect("Script: QuataToAPI.GeoidDlg.onGeoidDownloadComplete(true);");
                // The page lists the geoids the server gives with its map lists and picks one.
                oSettings["aGeoidModels"] = JsonNode.Parse(File.ReadAllText(Path.Combine(oServer.DataDir, "geoids.json")))["geoids"].DeepClone();
                oSettings["szGeoidModel"] = "Demo Geoid (Denver)";
                oApp.Tap("Close");
                oApp.Expect("QuataToAPI.SettingsPane.onSave");
                oApp.Send("call onPageSave " + JsonSerializer.Serialize(new[] { oSettings.ToJsonString() }));
                oApp.Expect("Page shown: PointManVS.MapPage");
                // Saving set the app's geoid on the downloaded grid (a grid that does not load
                // stops the save with "Invalid Geoid"); the model itself reads back as "None"
                // behind the product-feature gate ("geoid"), the list is kept.
                Assert.Contains("\"geoidid\":\"" + GEOID + "\"", SettingsAndExportJobTests.OpenSettings(oApp)["aGeoidModels"].ToJsonString());

                // Behind the gate the host's GPS fixes (its gps command) get no geoid correction,
                // so the app's own geoid and location managers correct a height in this process,
                // on the grid the host downloaded.
                string szGrid = Path.Combine(oApp.DataFolder, "sdcard", "Documents", "PointMan", "Geoid", GEOID, "demo_denver.bin");
                Directory.CreateDirectory(Path.Combine(AppData.getTopLevelGeoidDir(), GEOID));
                File.Copy(szGrid, Path.Combine(AppData.getTopLevelGeoidDir(), GEOID, "demo_denver.bin"), true);
                object oGeoids = Static("GeoidManager", "get");
                try
                {
                    Assert.True((bool)Call(oGeoids, "setManagerGeoid", GEOID, "Demo Geoid (Denver)", "EPSG:4326"));
                    Call(oGeoids, "setSrcEPSG", "");
                    LocationEx oFix = new LocationEx("gps");
                    oFix.setGpsLongitude(-104.9607);
                    oFix.setGpsLatitude(39.7203);
                    oFix.setGpsElpsAltitude(1590.0);
                    Call(Static("LocationManager", "get"), "setGeoidCorrection", oFix, true);
                    Assert.Equal(1590.0 + 16.98, oFix.getGpsAltitude(), 2);
                    Assert.Equal("Demo Geoid (Denver)", oFix.m_szGeoidName);
                }
                finally
                {
                    Call(oGeoids, "setManagerGeoid", "", "None", "");
                }
            }
        }

        [Fact]
        public void TheSiteCalibrationFromSettingsStoresItsResidualsAndProjString()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                ServerAccountJobTests.OpenServerMap(oApp);
                SettingsAndExportJobTests.OpenSettings(oApp);
                // Four control points (GPS position and site northing/easting) about 200 m apart,
                // the third a few centimetres off, on the ring of the calibration feature.
                string[,] aPoints = { { "-104.9620", "39.7195", "5000.00", "1000.00" }, { "-104.9596", "39.7195", "5000.00", "1205.70" },
                    { "-104.9596", "39.7213", "5199.90", "1205.75" }, { "-104.9620", "39.7213", "5199.90", "1000.00" } };
                StringBuilder oRing = new StringBuilder();
                StringBuilder oPedigrees = new StringBuilder();
                for (int i = 0; i < 4; i++)
                {
                    oRing.Append("[" + aPoints[i, 0] + "," + aPoints[i, 1] + "],");
                    oPedigrees.Append((i > 0 ? "," : "") + "{\"index\":" + i + ",\"prop\":[[\"GPS_Longitude\",\"" + aPoints[i, 0] + "\"],[\"GPS_Latitude\",\"" + aPoints[i, 1]
                        + "\"],[\"Site_Northing\",\"" + aPoints[i, 2] + "\"],[\"Site_Easting\",\"" + aPoints[i, 3] + "\"]]}");
                }
                oRing.Append("[" + aPoints[0, 0] + "," + aPoints[0, 1] + "]");
                string szSite = "{\"type\":\"Feature\",\"id\":\"demo_te_p3.5\",\"geometry\":{\"type\":\"Polygon\",\"coordinates\":[[" + oRing + "]]},\"properties\":{\"Title\":\"Site A\","
                    + "\"Base_EPSG_WKT\":\"EPSG:26913\",\"Units\":\"Metric\",\"Meta_Data\":" + LocalAccountJobTests.JsonString("{\"pedigrees\":[" + oPedigrees + "]}") + "}}";

                string szCalibrated = oApp.Send("call getSiteCalibration " + JsonSerializer.Serialize(new[] { szSite, "EPSG:4326" })).Substring("Returned: ".Length);
                oApp.Send("call getXHR [1, \"" + oServer.BaseUrl + "geo/FeaturesInsert?id=demo_te_p3&MapID=demo_te\", " + LocalAccountJobTests.JsonString("{\"features\":[" + szCalibrated + "]}") + "]");
                oApp.Expect("getXHRCallback(1,");
                oApp.Send("call updateSiteCalibration " + JsonSerializer.Serialize(new[] { szCalibrated }));

                oApp.Send("call getXHR [2, \"" + oServer.BaseUrl + "geo/Features?id=demo_te_p3&MapID=demo_te&bbox=39,-106,40,-104&startIndex=0&count=100\", \"\"]");
                string szAnswer = oApp.Expect("getXHRCallback(2,");
                JsonNode oStored = JsonIn(szAnswer)["features"].AsArray()
                    .Single(o => (string)o["id"] == "demo_te_p3.5")["properties"];
                Assert.Matches(@"^\d+\.\d+ m$", (string)oStored["Residual"]);
                Assert.StartsWith("+proj=helmert ", (string)oStored["Proj_String"]);
                Assert.All(JsonNode.Parse((string)oStored["Meta_Data"])["pedigrees"].AsArray().Take(4), o => Assert.Matches(@"""CP_Residual"",""\d+(\.\d+)? m""", o.ToJsonString()));
            }
        }

        /// <summary>
        /// Inserts the point demo_te_p1.9 on the open server map and returns it as the page gives
        /// it once a file is added: its File, a new File_ID (the bridge's generateUUID) and File_Type.
        /// </summary>
        private static string NewPointWithFile(HostSession oApp, Server oServer, string szFile, string szFileType, out string szFileID)
        {
            string szPoint = "{\"type\":\"Feature\",\"id\":\"demo_te_p1.9\",\"geometry\":{\"type\":\"Point\",\"coordinates\":[-104.9607,39.7203]},\"properties\":{\"Title\":\"Hydrant\"}}";
            oApp.Send("call getXHR [1, \"" + oServer.BaseUrl + "geo/FeaturesInsert?id=demo_te_p1&MapID=demo_te\", " + LocalAccountJobTests.JsonString("{\"features\":[" + szPoint + "]}") + "]");
            oApp.Expect("getXHRCallback(1,");
            szFileID = oApp.Send("call generateUUID []").Substring("Returned: ".Length);
            return szPoint.Replace("\"Title\":\"Hydrant\"", "\"Title\":\"Hydrant\",\"File\":\"" + szFile + "\",\"File_ID\":\"" + szFileID + "\",\"File_Type\":\"" + szFileType + "\"");
        }

        /// <summary>
        /// Closes ImagePage with the note szNote, as the page's script answers the save; the map's
        /// callback cbImage then names the saved file.
        /// </summary>
        private static string SaveImage(HostSession oApp, string szNote, string szFileID)
        {
            oApp.Expect("Page shown: PointManVS.ImagePage");
            // As a user waits for the image to load before closing the page.
            oApp.Expect("photo.html");
            oApp.Tap("Close");
            oApp.Expect("Script: QuataToAPI.FormToolbarDlg.onSave();");
            oApp.Send("call onFormSaveComplete " + JsonSerializer.Serialize(new[] { "true", "[]", "", szNote }));
            string szScript = oApp.Expect("Script: cbImage(true, ");
            Assert.Contains(szFileID, szScript);
            return szScript;
        }

        /// <summary>The JSON object a script line carries, from its first '{' to its last '}'.</summary>
        private static JsonNode JsonIn(string szLine) => JsonNode.Parse(szLine.Substring(szLine.IndexOf('{'), szLine.LastIndexOf('}') - szLine.IndexOf('{') + 1));

        /// <summary>The properties of demo_te_p1.9 as the server keeps them.</summary>
        private static JsonNode StoredPoint(Server oServer) => JsonNode.Parse(File.ReadAllText(Path.Combine(oServer.DataDir, "features", "demo_te", "demo_te_p1.json")))["features"]
            .AsArray().Single(o => (string)o["id"] == "demo_te_p1.9")["properties"];

        /// <summary>A static method of an internal class of the app's db namespace.</summary>
        private static object Static(string szClass, string szMethod) => typeof(AppData).Assembly.GetType("PointManVS.db." + szClass).GetMethod(szMethod, Type.EmptyTypes).Invoke(null, null);

        private static object Call(object o, string szMethod, params object[] aArgs) => o.GetType().GetMethod(szMethod).Invoke(o, aArgs);
    }
}
