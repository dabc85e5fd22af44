using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;
using PointManServer;
using Xunit;

namespace PointManVS.Tests
{
    /// <summary>
    /// The jobs on a local project's map, run as a user runs them: the app started by the host,
    /// driven by its input commands, against the server stand-in. The app's own code gates none of
    /// them (the data dictionary and user layers are gated by the web client, which is not here).
    /// </summary>
    public class LocalMapJobTests
    {
        [Fact]
        public void AMapConfigUpdateFromSettingsAddsASystemToTheDataDictionary()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                LocalAccountJobTests.OpenLocalProject(oApp, oServer);
                SettingsAndExportJobTests.OpenSettings(oApp);
                string szUpdate = "{\"geo_styles\":[{\"id\":\"default\",\"color\":\"#FF0000\"}],"
                    + "\"systems\":[{\"name\":\"Survey\",\"uuid\":\"\",\"style\":\"default\",\"components\":[{\"name\":\"Point\",\"geo\":\"Point\"}]},"
                    + "{\"name\":\"Water\",\"uuid\":\"\",\"style\":\"default\",\"components\":[{\"name\":\"Valve\",\"geo\":\"Point\"}]}],"
                    + "\"new_reports\":[{\"id\":\"water-valve\",\"system\":\"Water\",\"component\":\"Valve\",\"report\":{\"insert\":[{\"id\":\"Size\",\"name\":\"Size\",\"type\":\"text\",\"view\":\"show\",\"default\":\"\"}]}}],"
                    + "\"edit_reports\":[],\"delete_reports\":[]}";
                oApp.Send("call getXHR [1, \"" + oServer.BaseUrl + "MapConfig/Update?MapID=Park\", " + LocalAccountJobTests.JsonString(szUpdate) + "]");
                oApp.Expect("getXHRCallback(1,");

                string szMap = Directory.GetDirectories(oApp.DataFolder, "Park", SearchOption.AllDirectories).Single(o => File.Exists(Path.Combine(o, "config.txt")));
                Assert.Contains("\"name\":\"Water\"", File.ReadAllText(Path.Combine(szMap, "config.txt")));
                Assert.Contains("\"id\":\"water-valve\"", File.ReadAllText(Path.Combine(szMap, "search", "search.txt")));
                Assert.Contains("Size", File.ReadAllText(Directory.GetFiles(Path.Combine(szMap, "search"), "*water-valve*").Single()));
                Assert.Contains(Directory.GetFiles(oApp.DataFolder, "search.db", SearchOption.AllDirectories), o => tables(o).Contains("Twater_valve"));

                // A later update that deletes the report takes its table out of the search database.
                string szDelete = szUpdate.Substring(0, szUpdate.IndexOf("\"new_reports\"")) + "\"new_reports\":[],\"edit_reports\":[],\"delete_reports\":[\"water-valve\"]}";
                oApp.Send("call getXHR [2, \"" + oServer.BaseUrl + "MapConfig/Update?MapID=Park\", " + LocalAccountJobTests.JsonString(szDelete) + "]");
                oApp.Expect("getXHRCallback(2,");
                Assert.DoesNotContain(Directory.GetFiles(oApp.DataFolder, "search.db", SearchOption.AllDirectories), o => tables(o).Contains("Twater_valve"));
            }
        }

        [Fact]
        public void AKmlOfPointsAndALineBecomesTwoUserLayersWithTheirFeatures()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                File.WriteAllText(Path.Combine(oApp.DataFolder, "sdcard", "trees.kml"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
                    + "<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document>\n"
                    + "<Placemark><name>Oak</name><ExtendedData><Data name=\"Height\"><value>12</value></Data></ExtendedData><Point><coordinates>-104.99,39.74,0</coordinates></Point></Placemark>\n"
                    + "<Placemark><name>Elm</name><ExtendedData><Data name=\"Height\"><value>9</value></Data></ExtendedData><Point><coordinates>-104.98,39.75,0</coordinates></Point></Placemark>\n"
                    + "<Placemark><name>Path</name><ExtendedData><Data name=\"Surface\"><value>Gravel</value></Data></ExtendedData><LineString><coordinates>-104.99,39.74,0 -104.98,39.75,0</coordinates></LineString></Placemark>\n"
                    + "<Placemark><name>Trail</name><LineString><coordinates>\n\t-104.97,39.76,0\n\t-104.96,39.77,0\n\t-104.95,39.78,0\n</coordinates></LineString></Placemark>\n"
                    + "</Document></kml>\n");
                LocalAccountJobTests.OpenLocalProject(oApp, oServer);
                oApp.Send("call onShowFileDlg [\"f1\", \".kml,.kmz\", \"cbFile\"]");
                Assert.Contains("trees.kml", oApp.Expect("Script: QuataToAPI.OpenFileDlg.show("));
                oApp.Send("call browseFileSelect [\"trees.kml\", \"false\"]");
                string szImport = Regex.Match(oApp.Expect("Script: cbFile(\"f1\", "), "cbFile\\(\"f1\", (\"[^\"]*\")").Groups[1].Value;

                oApp.Send("call getXHR [1, \"" + oServer.BaseUrl + "UsrLayer/CreateLayer?MapID=Park\", "
                    + LocalAccountJobTests.JsonString("{\"file1\":" + szImport + ",\"layer_name\":\"Trees\",\"is_published_pm\":\"true\",\"base_color\":\"#00FF00\"}") + "]");
                oApp.Expect("getXHRCallback(1,");
                oApp.Send("call getXHR [2, \"" + oServer.BaseUrl + "UsrLayer?MapID=Park\", \"\"]");
                string szLayers = oApp.Expect("getXHRCallback(2,");
                string[] aLayers = Regex.Matches(szLayers, "\"layer_id\":\"(Layer_\\d+)\"").Select(o => o.Groups[1].Value).ToArray();
                Assert.Equal(2, aLayers.Length);
                Assert.Contains("Trees Point", szLayers);
                Assert.Contains("Trees Line", szLayers);

                // As the page does after an import: the map is opened again with its new layers.
                oApp.Send("call onRebootMap []");
                oApp.Expect("Page shown: PointManVS.MapPage");
                oApp.Expect("Web page: file://");
                oApp.Send("call onLoad []");
                oApp.Expect("MapTE.onInitEx");
                string szFeatures = "";
                for (int i = 0; i < aLayers.Length; i++)
                {
                    oApp.Send("call getXHR [" + (3 + i) + ", \"" + oServer.BaseUrl + "geo/Features?id=" + aLayers[i] + "&MapID=Park&bbox=39,-106,40,-104&startIndex=0&count=100\", \"\"]");
                    szFeatures += oApp.Expect("getXHRCallback(" + (3 + i) + ",");
                }
                Assert.Contains("\"type\":\"Point\"},\"properties\":{\"Title\":\"Oak\",\"Name\":\"Oak\",\"Height\":\"12\"}", szFeatures);
                Assert.Contains("\"type\":\"Point\"},\"properties\":{\"Title\":\"Elm\",\"Name\":\"Elm\",\"Height\":\"9\"}", szFeatures);
                Assert.Contains("\"type\":\"LineString\"},\"properties\":{\"Title\":\"Path\",\"Name\":\"Path\",\"Surface\":\"Gravel\"}", szFeatures);
                Assert.Contains("[[-104.97,39.76],[-104.96,39.77],[-104.95,39.78]]", szFeatures);
            }
        }

        [Fact]
        public void AnAnalyticsEventFromTheBridgeReachesTheAnalyticsSink()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                LocalAccountJobTests.OpenLocalProject(oApp, oServer);
                oApp.Send("call logAnalyticsEvent [\"layer_toggled\", \"layer_name\", \"Trees\"]");

                // The sink writes each event to the app's log, which the user sends with "Send log".
                string szLog = Path.Combine(oApp.DataFolder, "sdcard", "Documents", "PointMan_Log.txt");
                DateTime dtEnd = DateTime.UtcNow.AddSeconds(10);
                while (!(File.Exists(szLog) && read(szLog).Contains("AnalyticsManagerDroid.logEvent:  layer_toggled layer_name=Trees")) && DateTime.UtcNow < dtEnd)
                    Thread.Sleep(100);
                Assert.Contains("AnalyticsManagerDroid.logEvent:  layer_toggled layer_name=Trees", read(szLog));
            }
        }

        private static string read(string szFile)
        {
            using (FileStream oStream = new FileStream(szFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader oReader = new StreamReader(oStream))
                return oReader.ReadToEnd();
        }

        private static string[] tables(string szDatabase)
        {
            using (SqliteConnection oConnection = new SqliteConnection("Data Source=" + szDatabase + ";Mode=ReadOnly"))
            {
                oConnection.Open();
                SqliteCommand oCommand = oConnection.CreateCommand();
                oCommand.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
                using (SqliteDataReader oReader = oCommand.ExecuteReader())
                    return Enumerable.Range(0, int.MaxValue).TakeWhile(_ => oReader.Read()).Select(_ => oReader.GetString(0)).ToArray();
            }
        }
    }
}
