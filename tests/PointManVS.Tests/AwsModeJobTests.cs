using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using PointManServer;
using Xunit;

namespace PointManVS.Tests
{
    /// <summary>
    /// The jobs of a server account with a services table ("AWS" mode), run as a user runs them,
    /// against the server stand-in's "AWS" entry and its user "aws".
    /// </summary>
    public class AwsModeJobTests
    {
        private const string DICTIONARY = "c2d4e6f8-1a3b-4c5d-8e7f-9a0b1c2d3e4f";
        /// <summary>
        /// The seeded "aws" account must list this project; two tests depend on it.
        /// </summary>
        private const string DEMO_MAP = "p3f6b2a1c8d4e4b7a9c5d2e1f0a9b8c7d_Demo_AWS";

        /// <summary>Adds the seed user of the "AWS" server from the first page; the app logs in with it.</summary>
        private static void AddAwsAccount(HostSession oApp)
        {
            // Each Expect waits for that output, so the steps must come in this order.
            oApp.Expect("Page shown: PointManVS.AddUserPage");
            oApp.Tap("Sign in to a server");
            oApp.Expect("Page shown: PointManVS.auth.ZalbeZoAuthPage");
            oApp.Pick("AWS");
            oApp.Send("type User name = aws");
            oApp.Send("type Password = aws");
            oApp.Tap("Sign in");
            oApp.Expect("Page shown: PointManVS.ProjectPage");
            // ProjectPage's local web page has to be loaded before any script calls are made to
            // it.
            oApp.Expect("Web page: file://");
        }

        /// <summary>A string the app keeps in its settings (the shared preferences files), or null.</summary>
        private static string Setting(HostSession oApp, string szKey)
        {
            // Every preferences file is searched; if a key appears in several files, the first
            // match wins.
            string szDir = Path.Combine(oApp.DataFolder, "data", "com.lorvadex.pointman", "shared_prefs");
            return Directory.GetFiles(szDir, "*.xml").SelectMany(o => XDocument.Load(o).Root.Elements("string"))
                .Where(o => (string)o.Attribute("name") == szKey).Select(o => o.Value).FirstOrDefault();
        }

        /// <summary>The projects ProjectPage lists, as its script gets them.</summary>
        private static JsonArray Projects(HostSession oApp)
        {
            // The bridge reply is "Returned: " followed by JSON; the prefix is cut off before
            // parsing.
            return (JsonArray)JsonNode.Parse(oApp.Send("call getProjects []").Substring("Returned: ".Length))["projects"];
        }

        private static string Call(string szMethod, string szJson, string szCallback)
        {
            // The JSON payload is passed as an encoded string, but the callback name is quoted as
            // it stands, so it must not contain quotes.
            return "call " + szMethod + " [" + LocalAccountJobTests.JsonString(szJson) + ",\"" + szCallback + "\"]";
        }

        [Fact]
        public void AnAccountWithServicesKeepsItsPrincipalAndServices()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                AddAwsAccount(oApp);
                Assert.Equal("aws", Setting(oApp, "Auth_Principle_AWS_aws"));
                JsonNode oServices = JsonNode.Parse(Setting(oApp, "Auth_Services_AWS_aws"));
                // The dictionary service keeps BaseUrl with its trailing slash, while the project
                // service keeps it without one.
                Assert.Equal(oServer.BaseUrl, (string)oServices["dictionary"]);
                Assert.Equal(oServer.BaseUrl.TrimEnd('/'), (string)oServices["project"]);
                Assert.Contains(DEMO_MAP, Projects(oApp).ToJsonString());
            }
        }

        [Fact]
        public void ProjectsAreCreatedEditedAndDeletedOnTheServer()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                AddAwsAccount(oApp);
                oApp.Send(Call("onNewProject", "{\"name\":\"Park\",\"description\":\"Trees\",\"proj_date\":\"2026-12-13\",\"template\":\"\",\"data_dict\":\"" + DICTIONARY + "\"}", "cbNew"));
                // The new project's id is the text between the first two double quotes of the
                // callback line.
                string szID = oApp.Expect("Script: cbNew(").Split('"')[1];
                JsonNode oProject = Projects(oApp).Single(o => (string)o["id"] == szID);
                Assert.Equal("Trees", (string)oProject["description"]);
                // Edit and delete address the project by uuid, whereas the listing is matched by
                // id.
                oApp.Send(Call("onEditProject", "{\"uuid\":\"" + (string)oProject["uuid"] + "\",\"name\":\"Park\",\"description\":\"Oaks\",\"proj_date\":\"2026-12-14\"}", "cbEdit"));
                oApp.Expect("Script: cbEdit( );");
                Assert.Equal("Oaks", (string)Projects(oApp).Single(o => (string)o["id"] == szID)["description"]);
                oApp.Send(Call("onDeleteProject", "{\"uuid\":\"" + (string)oProject["uuid"] + "\"}", "cbDelete"));
                oApp.Expect("Script: cbDelete( );");
                Assert.DoesNotContain(szID, Projects(oApp).ToJsonString());
            }
        }

        [Fact]
        public void TheDataDictionaryGainsASystemAndAComponentFromTheSettingsPage()
        {
            using (Server oServer = LocalAccountJobTests.StartServer())
            using (HostSession oApp = new HostSession(oServer.BaseUrl))
            {
                AddAwsAccount(oApp);
                oApp.Send("call onSelectProject [\"" + DEMO_MAP + "\"]");
                oApp.Expect("Page shown: PointManVS.MapPage");
                SettingsAndExportJobTests.OpenSettings(oApp);
                // "rest/" is appended without a separator, so BaseUrl must end with a slash.
                string szRest = oServer.BaseUrl + "rest/";
                // The first getXHR argument is a request number that getXHRCallback echoes back,
                // which lets each answer be matched to its request.
                oApp.Send("call getXHR [1, \"" + szRest + "systems/create\", " + LocalAccountJobTests.JsonString("{\"id\":\"5a6b7c8d-9e0f-4a1b-8c2d-3e4f5a6b7c8d\",\"name\":\"Water\",\"dictionaryId\":\"" + DICTIONARY + "\"}") + "]");
                Assert.Contains("Water", oApp.Expect("getXHRCallback(1,"));
                // The component's systemId is the system created just above, so that system has to
                // exist first.
                oApp.Send("call getXHR [2, \"" + szRest + "components/create\", " + LocalAccountJobTests.JsonString("{\"id\":\"6b7c8d9e-0f1a-4b2c-9d3e-4f5a6b7c8d9e\",\"name\":\"Hydrant\",\"systemId\":\"5a6b7c8d-9e0f-4a1b-8c2d-3e4f5a6b7c8d\",\"geometryType\":\"Point\"}") + "]");
                Assert.Contains("Hydrant", oApp.Expect("getXHRCallback(2,"));
                oApp.Send("call getXHR [3, \"" + szRest + "dictionaries/" + DICTIONARY + "\", \"\"]");
                string szDictionary = oApp.Expect("getXHRCallback(3,");
                // Water must appear before Hydrant in the answer, and "." does not match across
                // newlines.
                Assert.Matches("\"name\":\"Water\".*\"name\":\"Hydrant\"", szDictionary);
            }
        }
    }
}
