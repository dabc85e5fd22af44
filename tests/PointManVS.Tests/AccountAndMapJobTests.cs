using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using PointManServer;
using Xunit;

namespace PointManVS.Tests
{
    /// <summary>
    /// The jobs of a local account, run as a user runs them: the app started by the host, driven
    /// by its input commands, against the server stand-in on a free port.
    /// </summary>
    public class LocalAccountJobTests
    {
        internal static Server StartServer()
        {
            Server oServer = new Server(0, Directory.CreateTempSubdirectory("pointman-server-").FullName) { Log = TextWriter.Null };
            oServer.Start();
            return oServer;
        }

        /// <summary>Signs up szUser from the first page and confirms the e-mail with the mailed code.</summary>
        internal static void SignUp(HostSession oApp, Server oServer, string szUser, bool bWrongCodeFirst = false)
        {
            oApp.Expect("Page shown: PointManVS.AddUserPage");
            oApp.Tap("Create account");
            oApp.Expect("Page shown: PointManVS.auth.ZalbeZoAuthPage");
            oApp.Send("type User name (required) = " + szUser);
            oApp.Send("type First name (required) = Ann");
            oApp.Send("type Last name (required) = Lee");
            oApp.Send("type Email (required) = " + szUser + "@example.com");
            oApp.Send("type Phone (required) = 3035551234");
            oApp.Tap("Sign up");
            oApp.Expect("Page shown: PointManVS.auth.ConfirmAccountPage");
            string szCode = oServer.GetLastCode(szUser + "@example.com");
            if (bWrongCodeFirst)
            {
                oApp.Send("type Confirmation code = " + (szCode == "000000" ? "111111" : "000000"));
                oApp.Tap("Confirm");
                oApp.Expect("Popup: [text] The confirmation code is not valid.");
            }
            oApp.Send("type Confirmation code = " + szCode);
            oApp.Tap("Confirm");
            oApp.Expect("Page shown: PointManVS.LoginPage");
        }

        /// <summary>Signs up, passes the licence dialog of the first login and opens a new project from the template.</summary>
        internal static void OpenLocalProject(HostSession oApp, Server oServer)
        {
            SignUp(oApp, oServer, "ann");
            oApp.Expect("The license server returned an invalid answer.");
            oApp.Tap("Close");
            oApp.Expect("Page shown: PointManVS.ProjectPage");
            oApp.Expect("Web page: file://");
            oApp.Send("call onNewProject [\"{\\\"name\\\":\\\"Park\\\",\\\"description\\\":\\\"Trees\\\",\\\"proj_date\\\":\\\"2026-12-13\\\",\\\"template\\\":\\\"demo_local\\\",\\\"data_dict\\\":\\\"\\\"}\",\"cbNew\"]");
            oApp.Expect("Script: cbNew(\"Park\");");
            oApp.Send("call onSelectProject [\"Park\"]");
            oApp.Expect("Page shown: PointManVS.MapPage");
            oApp.Expect("Web page: file://");
            oApp.Send("call onLoad []");
            oApp.Expect("MapTE.onInitEx");
        }

        [Fact]
        public void SignUpConfirmsTheEmailWithTheMailedCode()
        {
            using (Server oServer = StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                SignUp(oApp, oServer, "ann", bWrongCodeFirst: true);
                Assert.Contains("Local\\ann", oApp.Send("show"));
                Assert.Matches("\"emailconfirmed\"\\s*:\\s*\"true\"", File.ReadAllText(Path.Combine(oApp.DataFolder, "sdcard", "Documents", "PointMan", "registration.txt")));
            }
        }

        [Fact]
        public void LocalProjectsAreCreatedEditedDeletedAndOpened()
        {
            using (Server oServer = StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                SignUp(oApp, oServer, "ann");
                oApp.Tap("Close");
                oApp.Expect("Page shown: PointManVS.ProjectPage");
                oApp.Expect("Web page: file://");
                Assert.Contains("\"id\":\"demo_local\"", oApp.Send("call getProjectTemplates []"));
                oApp.Send("call onNewProject [\"{\\\"name\\\":\\\"Park\\\",\\\"description\\\":\\\"Trees\\\",\\\"proj_date\\\":\\\"2026-12-13\\\",\\\"template\\\":\\\"demo_local\\\",\\\"data_dict\\\":\\\"\\\"}\",\"cbNew\"]");
                oApp.Expect("Script: cbNew(\"Park\");");
                oApp.Send("call onEditProject [\"{\\\"id\\\":\\\"Park\\\",\\\"name\\\":\\\"Park\\\",\\\"description\\\":\\\"Oaks\\\",\\\"proj_date\\\":\\\"2026-12-14\\\"}\",\"cbEdit\"]");
                oApp.Expect("Script: cbEdit( );");
                Assert.Contains("\"proj_date\":\"2026-12-14\"", oApp.Send("call getProjects []"));
                oApp.Send("call onDeleteProject [\"{\\\"id\\\":\\\"Park\\\"}\",\"cbDelete\"]");
                oApp.Expect("Script: cbDelete( );");
                Assert.DoesNotContain("Park", oApp.Send("call getProjects []"));
                oApp.Send("call onNewProject [\"{\\\"name\\\":\\\"Yard\\\",\\\"description\\\":\\\"\\\",\\\"proj_date\\\":\\\"2026-12-13\\\",\\\"template\\\":\\\"demo_local\\\",\\\"data_dict\\\":\\\"\\\"}\",\"cbNew\"]");
                oApp.Expect("Script: cbNew(\"Yard\");");
                oApp.Send("call onSelectProject [\"Yard\"]");
                oApp.Expect("Page shown: PointManVS.MapPage");
            }
        }

        [Fact]
        public void APointCollectedInLocalModeIsKeptInTheMapCache()
        {
            using (Server oServer = StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                OpenLocalProject(oApp, oServer);
                string szPoint = oApp.Send("call getManualPoint [-104.99, 39.74]").Substring("Returned: ".Length);
                string szFeature = szPoint.Replace("\"properties\":{}", "\"properties\":{\"Title\":\"Oak\",\"Folder\":\"C:\\\\trees\\\\\"}").Insert(1, "\"type\":\"Feature\",\"id\":\"demo_local_p1.7\",");
                oApp.Send("call getXHR [1, \"" + oServer.BaseUrl + "geo/FeaturesInsert?id=demo_local_p1&MapID=Park\", " + JsonString("{\"features\":[" + szFeature + "]}") + "]");
                oApp.Expect("getXHRCallback(1,");
                oApp.Send("call getXHR [2, \"" + oServer.BaseUrl + "geo/Features?id=demo_local_p1&MapID=Park&bbox=39,-106,40,-104&startIndex=0&count=100\", \"\"]");
                string szAnswer = oApp.Expect("getXHRCallback(2,");
                Assert.Contains("demo_local_p1.7", szAnswer);
                Assert.Contains("Oak", szAnswer);
                Assert.Contains("trees", szAnswer);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task TheLicenceServersRefusalLeavesTheFreeProductAndTheShopSellsNothing()
        {
            using (Server oServer = StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                OpenLocalProject(oApp, oServer);
                Assert.Equal("Returned: false", oApp.Send("call getIsFeatureEnabled [\"collecting_epsg\"]"));
                oApp.Send("call onRenew []");
                oApp.Expect("Page shown: PointManVS.ShopPage");
                string szShop = Regex.Match(oApp.Send("show"), @"\[web\] (\S+)").Groups[1].Value;
                Assert.StartsWith(oServer.BaseUrl.Replace("/api/", "/shop/?deviceid="), szShop);
                string szPage = await new HttpClient().GetStringAsync(szShop);
                Assert.DoesNotContain("checkout", szPage, StringComparison.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void AboutShowsTheVersionAndTheDeviceId()
        {
            using (Server oServer = StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                OpenLocalProject(oApp, oServer);
                oApp.Tap("ic_slider_btn.png");
                oApp.Tap("About");
                Assert.Matches(@"Version \S+ / ID: [0-9a-f-]{36}", oApp.Expect("ID: "));
            }
        }

        internal static string JsonString(string sz) => System.Text.Json.JsonSerializer.Serialize(sz);
    }

    /// <summary>The jobs of a server account, run as a user runs them, against the server stand-in.</summary>
    public class ServerAccountJobTests
    {
        /// <summary>
        /// Adds the seed server user from the first page, with one wrong password first; the app
        /// then logs in with it.
        /// </summary>
        internal static void AddServerAccount(HostSession oApp)
        {
            oApp.Expect("Page shown: PointManVS.AddUserPage");
            oApp.Tap("Sign in to a server");
            oApp.Expect("Page shown: PointManVS.auth.ZalbeZoAuthPage");
            oApp.Pick("TE");
            oApp.Send("type User name = demo");
            oApp.Send("type Password = wrong");
            oApp.Tap("Sign in");
            oApp.Expect("Popup: [text] Sign in failed. Check your user name and password.");
            oApp.Send("type Password = demo");
            oApp.Tap("Sign in");
            oApp.Expect("Page shown: PointManVS.ProjectPage");
            oApp.Expect("Web page: file://");
        }

        /// <summary>Adds the server account, logs in and opens the seed map.</summary>
        internal static void OpenServerMap(HostSession oApp)
        {
            AddServerAccount(oApp);
            oApp.Send("call onSelectProject [\"demo_te\"]");
            oApp.Expect("Page shown: PointManVS.MapPage");
            oApp.Expect("Web page: file://");
            oApp.Send("call onLoad []");
            oApp.Expect("MapTE.onInitEx");
        }

        [Fact]
        public void AServerAccountIsAddedWithItsPassword()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                AddServerAccount(oApp);
                oApp.Tap("Close");
                oApp.Expect("Page shown: PointManVS.LoginPage");
                Assert.Contains("[picker] TE\\demo", oApp.Send("show"));
            }
        }

        [Fact]
        public void EachAccountLogsInToItsProjectsAndLogsOutFromTheMap()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                LocalAccountJobTests.SignUp(oApp, oServer, "ann");
                oApp.Tap("Close");
                oApp.Expect("Page shown: PointManVS.ProjectPage");
                oApp.Tap("Close");
                oApp.Expect("Page shown: PointManVS.LoginPage");
                oApp.Pick("Add user");
                AddServerAccount(oApp);
                Assert.Contains("demo_te", oApp.Send("call getProjects []"));
                oApp.Send("call onSelectProject [\"demo_te\"]");
                oApp.Expect("Page shown: PointManVS.MapPage");
                oApp.Tap("ic_slider_btn.png");
                oApp.Tap("Log out");
                oApp.Expect("Page shown: PointManVS.LoginPage");
                oApp.Pick("Local\\ann");
                oApp.Tap("Sign in");
                oApp.Tap("Close");
                oApp.Expect("Page shown: PointManVS.ProjectPage");
            }
        }

        [Fact]
        public void TheMapLoadsItsConfigAndFeaturesThroughTheBridge()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                OpenServerMap(oApp);
                oApp.Send("call getXHR [1, \"" + oServer.BaseUrl + "MapConfig?MapID=demo_te\", \"\"]");
                Assert.Contains("\"write\":true", oApp.Expect("getXHRCallback(1,"));
                oApp.Send("call getXHR [2, \"" + oServer.BaseUrl + "geo/Features?id=demo_te_p1&MapID=demo_te&bbox=39,-106,40,-104&startIndex=0&count=100\", \"\"]");
                Assert.Contains("demo_te_p1.1", oApp.Expect("getXHRCallback(2,"));
                // A name given twice, as a multi-value field is, leaves the request whole.
                oApp.Send("call getXHR [3, \"" + oServer.BaseUrl + "geo/Features?id=demo_te_p1&MapID=demo_te&bbox=38,-106,40,-104&startIndex=0&count=100&fields=Title&fields=Type\", \"\"]");
                Assert.Contains("demo_te_p1.1", oApp.Expect("getXHRCallback(3,"));
            }
        }

        [Fact]
        public void APointCollectedWithAServerAccountIsStoredOnTheServer()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                OpenServerMap(oApp);
                string szPoint = oApp.Send("call getManualPoint [-104.99, 39.74]").Substring("Returned: ".Length);
                string szFeature = szPoint.Replace("\"properties\":{}", "\"properties\":{\"Title\":\"Oak\"}").Insert(1, "\"type\":\"Feature\",\"id\":\"demo_te_p1.9\",");
                oApp.Send("call getXHR [1, \"" + oServer.BaseUrl + "geo/FeaturesInsert?id=demo_te_p1&MapID=demo_te\", "
                    + LocalAccountJobTests.JsonString("{\"features\":[" + szFeature + "]}") + "]");
                oApp.Expect("getXHRCallback(1,");
                string szStored = File.ReadAllText(Path.Combine(oServer.DataDir, "features", "demo_te", "demo_te_p1.json"));
                Assert.Contains("demo_te_p1.9", szStored);
                Assert.Contains("Oak", szStored);
            }
        }
    }
}
