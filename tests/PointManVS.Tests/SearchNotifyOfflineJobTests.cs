using System;
using System.IO;
using System.Threading;
using PointManServer;
using Xunit;

namespace PointManVS.Tests
{
    /// <summary>
    /// Search reports, notifications and offline work of a server account, run as a user runs
    /// them through the host against the server stand-in's seed map demo_te.
    /// </summary>
    public class SearchNotifyOfflineJobTests
    {
        private const string REPORT_ID = "4e8d2c6a-0f1b-4d3e-a5c7-9b1d3f5e7a35";
        private const string MESSAGE_ID = "8a2c4e6f-1b3d-4f5a-b7c9-0d2e4f6a8b46";

        /// <summary>Opens the map's menu and waits until it lists szItem.</summary>
        private static void OpenMenuWith(HostSession oApp, string szItem)
        {
            DateTime dtEnd = DateTime.UtcNow.AddSeconds(30);
            oApp.Tap("ic_slider_btn.png");
            while (!oApp.Send("show").Contains(szItem) && DateTime.UtcNow < dtEnd)
                Thread.Sleep(500);
        }

        [Fact]
        public void AReportSearchGivesTheMatchingRowsAndANewRecordIsStored()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                ServerAccountJobTests.OpenServerMap(oApp);
                OpenMenuWith(oApp, "Search reports");
                oApp.Tap("Search reports");
                oApp.Expect("Page shown: PointManVS.SearchPage");
                oApp.Expect("search.html");
                oApp.Send("call onLoad []");
                oApp.Send("call getXHR [1, \"" + oServer.BaseUrl + "Search/Reports?MapID=demo_te&BaseData=1\", \"\"]");
                Assert.Contains("\"name\":\"Hydrants\"", oApp.Expect("getXHRCallback(1,"));
                string szQuery = Uri.EscapeDataString("{\"terms\":[{\"column\":\"Status\",\"term\":\"Active\",\"op\":\"eq\"}]}");
                oApp.Send("call getXHR [2, \"" + oServer.BaseUrl + "Search?id=" + REPORT_ID + "&MapID=demo_te&Query=" + szQuery + "&StartIndex=0&Count=15\", \"\"]");
                Assert.Contains("\"rows\":[[\"H-1\",\"Hydrant 1 Pearl St\",\"Active\",\"1200\"],[\"H-3\",\"Hydrant 3 Grant St\",\"Active\",\"1500\"]]", oApp.Expect("getXHRCallback(2,"));
                oApp.Send("call getXHR [3, \"" + oServer.BaseUrl + "Search/CreateRecord?id=" + REPORT_ID + "&MapID=demo_te\", "
                    + LocalAccountJobTests.JsonString("{\"row\":[\"H-4\",\"Hydrant 4 Oak St\",\"Active\",\"1100\"],\"pickrow\":[]}") + "]");
                oApp.Expect("getXHRCallback(3,");
                Assert.Contains("Hydrant 4 Oak St", File.ReadAllText(Path.Combine(oServer.DataDir, "search", "demo_te", REPORT_ID + ".json")));
            }
        }

        [Fact]
        public void TheUnreadMessageIsCountedListedMarkedReadAndDeleted()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                ServerAccountJobTests.OpenServerMap(oApp);
                OpenMenuWith(oApp, "Notifications (1)");
                oApp.Tap("Notifications (1)");
                oApp.Expect("Page shown: PointManVS.NotifyPage");
                oApp.Expect("search.html");
                oApp.Send("call onLoad []");
                oApp.Send("call getXHR [1, \"" + oServer.BaseUrl + "Notification?MapID=demo_te&StartIndex=0&Count=15\", \"\"]");
                Assert.Contains("\"subject\":\"Inspection due\"", oApp.Expect("getXHRCallback(1,"));
                string szMessages = Path.Combine(oServer.DataDir, "notifications", "demo.json");
                oApp.Send("call getXHR [2, \"" + oServer.BaseUrl + "Notification/Update?MapID=demo_te&MessageID=" + MESSAGE_ID + "&Read=1\", \"\"]");
                oApp.Expect("getXHRCallback(2,");
                Assert.Matches("\"read\":\\s*true", File.ReadAllText(szMessages));
                oApp.Send("call getXHR [3, \"" + oServer.BaseUrl + "Notification/Delete?MapID=demo_te&MessageID=" + MESSAGE_ID + "\", \"\"]");
                oApp.Expect("getXHRCallback(3,");
                Assert.DoesNotContain(MESSAGE_ID, File.ReadAllText(szMessages));
            }
        }

        [Fact]
        public void ADateRoundsToTheNearestQuarterHour()
        {
            DateTime dtDate = new DateTime(2026, 12, 17, 10, 52, 40);
            PointManVS.model.SearchReportColumnBase.getDateTime15m(ref dtDate);
            Assert.Equal(new DateTime(2026, 12, 17, 10, 45, 0), dtDate);
            dtDate = new DateTime(2026, 12, 17, 10, 53, 10);
            PointManVS.model.SearchReportColumnBase.getDateTime15m(ref dtDate);
            Assert.Equal(new DateTime(2026, 12, 17, 11, 0, 0), dtDate);
        }

        [Fact]
        public void AFeatureInsertedOfflineReachesTheServerWhenOnline()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                ServerAccountJobTests.OpenServerMap(oApp);
                OpenMenuWith(oApp, "Go offline");
                oApp.Tap("Go offline");
                oApp.Expect("QuataToAPI.GoOfflineDlg.show()");
                oApp.Send("call onGoOffline [\"{\\\"feature\\\":\\\"false\\\",\\\"feature_zoom\\\":\\\"0\\\",\\\"feature_files\\\":\\\"false\\\",\\\"form\\\":\\\"false\\\",\\\"form_data\\\":\\\"false\\\",\\\"feature_wms\\\":\\\"false\\\",\\\"feature_wms_zoom\\\":\\\"0\\\",\\\"report\\\":\\\"false\\\",\\\"report_list\\\":[]}\"]");
                oApp.Expect("Go offline complete.");
                oApp.Send("call getXHR [1, \"" + oServer.BaseUrl + "geo/FeaturesInsert?id=demo_te_p1&MapID=demo_te\", "
                    + LocalAccountJobTests.JsonString("{\"features\":[{\"type\":\"Feature\",\"id\":\"demo_te_p1.77\",\"geometry\":{\"type\":\"Point\",\"coordinates\":[-104.99,39.74]},\"properties\":{\"Title\":\"Offline oak\"}}]}") + "]");
                oApp.Expect("getXHRCallback(1,");
                string szStored = Path.Combine(oServer.DataDir, "features", "demo_te", "demo_te_p1.json");
                Assert.DoesNotContain("Offline oak", File.ReadAllText(szStored));
                OpenMenuWith(oApp, "Go online");
                oApp.Tap("Go online");
                oApp.Expect("Popup: [text] Online Mode");
                DateTime dtEnd = DateTime.UtcNow.AddSeconds(30);
                while (!File.ReadAllText(szStored).Contains("Offline oak") && DateTime.UtcNow < dtEnd)
                    Thread.Sleep(250);
                Assert.Contains("Offline oak", File.ReadAllText(szStored));
            }
        }
    }
}
