using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static HSPI_PelbeBexExport.Tests.HubFixture;

namespace HSPI_PelbeBexExport.Tests
{
    /// <summary>One test a job of the plug-in, over HTTP against the stand-in hub.</summary>
    public class JobTests
    {
        /// <summary>
        /// Reading Port runs HubFixture's static constructor, so the plug-in is up before any test
        /// body runs; the assert only confirms a port was picked.
        /// </summary>
        public JobTests() => Assert.True(Port > 0);

        [Fact]
        public void StartInstallsAssetsRegistersPagesAndReportsOk()
        {
            // The hub's index lists every registered feature page as a link to /pluginId/pageFile.
            string index = Get("/", out var code);
            Assert.Equal(HttpStatusCode.OK, code);
            foreach (var page in new[] { "index.html", "room-conversion.html", "export-options.html", "help.html" })
                Assert.Contains("/PelbeBexExport/" + page, index);
            // The fixture deleted html and Data before start-up, so these files and the startup
            // log come from this run's start.
            Assert.True(File.Exists(Path.Combine(Root, "html", "pelbebex", "export.html")));
            Assert.Contains("canonical-redirect", File.ReadAllText(Path.Combine(Root, "html", "PelbeBexExport", "pelbebex-export.html")));
            string log = File.ReadAllText(Path.Combine(Root, "Data", "PelbeBexExport", "startup.log"));
            Assert.Contains("AssemblyResolve hooked", log);
            Assert.Contains("Initialize() complete Status=Ok", log);
        }

        [Fact]
        public void GetDevicesExportsMatchingRootsWithChildrenAndRooms()
        {
            var answer = Action("{\"action\":\"getdevices\"}");
            // Ref 5 names parent 99, which is not among the devices, and is left out.
            Assert.Equal(new[] { 1, 2, 3, 4 }, Refs(answer));
            var light = answer["devices"][0];
            // The hub's location2 is kept as hs_location2 while the exported location2 is empty.
            Assert.Equal("Kitchen", (string)light["pelbebex_room"]);
            Assert.Equal("Main", (string)light["hs_location2"]);
            Assert.Equal("", (string)light["location2"]);
        }

        [Fact]
        public void GetDeviceListGivesParentNamesAndRoomRows()
        {
            var answer = Action("{\"action\":\"getdevicelist\"}");
            Assert.Equal(4, (int)answer["count"]);
            var child = answer["devices"].First(d => (int)d["ref"] == 2);
            // Ref 2 takes its parent_name from ref 1.
            Assert.Equal("Kitchen Dimmer", (string)child["parent_name"]);
            Assert.Equal("Main", (string)child["hsLocation2"]);
            // One row per room in this data, Kitchen/Main covering both refs 1 and 2, expected
            // sorted by name.
            Assert.Equal(new[] { "Den", "Entry", "Kitchen" }, answer["roomRows"].Select(r => (string)r["location"]).ToArray());
        }

        [Fact]
        public void SetFilterTurnsCategoriesOffInIniAndExport()
        {
            try
            {
                var filter = Action("{\"action\":\"setfilter\",\"exportMedia\":false}");
                Assert.False((bool)filter["exportMedia"]);
                Assert.True((bool)Action("{\"action\":\"getfilter\"}")["exportLights"]);
                Assert.Contains("export_media=False", File.ReadAllText(Path.Combine(Root, "Config", "PelbeBexExport.ini")));
                // With media off, ref 4, the Media Player, drops out; with lights off instead,
                // dimmer ref 1 drops out together with its child ref 2, leaving 3 and 4.
                Assert.Equal(new[] { 1, 2, 3 }, Refs(Action("{\"action\":\"getdevices\"}")));
                Action("{\"action\":\"setfilter\",\"exportMedia\":true,\"exportLights\":false}");
                Assert.Equal(new[] { 3, 4 }, Refs(Action("{\"action\":\"getdevices\"}")));
            }
            finally
            {
                // Both flags back on, as the fixture starts.
                Post("{\"action\":\"setfilter\",\"exportMedia\":true,\"exportLights\":true}");
            }
        }

        [Fact]
        public void SetOverridesExcludesAndRetypesDevices()
        {
            try
            {
                // deviceType is sent in lower case and expected back as Lock, both from
                // getoverrides and in device_overrides.json.
                var saved = Action("{\"action\":\"setoverrides\",\"overrides\":[{\"ref\":1,\"exclude\":true},{\"ref\":3,\"exclude\":false,\"deviceType\":\"lock\"}]}");
                Assert.Equal(2, (int)saved["saved"]);
                var overrides = Action("{\"action\":\"getoverrides\"}")["overrides"];
                Assert.True((bool)overrides["1"]["exclude"]);
                Assert.Equal("Lock", (string)overrides["3"]["deviceType"]);
                Assert.Contains("\"Lock\"", File.ReadAllText(Path.Combine(Root, "Data", "PelbeBexExport", "device_overrides.json")));
                var answer = Action("{\"action\":\"getdevices\"}");
                // Excluding ref 1 also removes its child ref 2.
                Assert.Equal(new[] { 3, 4 }, Refs(answer));
                Assert.Equal("Lock", (string)answer["devices"][0]["pelbebex_device_type"]);
                Assert.Contains("Outlet", Action("{\"action\":\"allowedtypes\"}")["deviceTypes"].Values<string>());
            }
            finally
            {
                // Entries with only a ref are posted to leave refs 1 and 3 without overrides, the
                // state the broken-store check below starts from.
                Post("{\"action\":\"setoverrides\",\"overrides\":[{\"ref\":1},{\"ref\":3}]}");
            }
            SaveKeepsABrokenStore(typeof(DeviceOverrides), "device_overrides.json", "{\"action\":\"setoverrides\",\"overrides\":[{\"ref\":3,\"exclude\":true}]}");
        }

        [Fact]
        public void SetRoomMapRenamesAndExcludesRooms()
        {
            try
            {
                Action("{\"action\":\"setroommap\",\"rooms\":[{\"location\":\"Kitchen\",\"location2\":\"Main\",\"pelbebexRoom\":\"Cooking\"},{\"location\":\"Den\",\"location2\":\"Upstairs\",\"exclude\":true}]}");
                var rooms = Action("{\"action\":\"getroommap\"}")["rooms"];
                // The excluded Den room still resolves to its default name, Den.
                Assert.Equal(new[] { "Den", "Cooking" }, rooms.Select(r => (string)r["resolvedRoom"]).ToArray());
                Assert.True(File.Exists(Path.Combine(Root, "Data", "PelbeBexExport", "room_conversion.json")));
                var answer = Action("{\"action\":\"getdevices\"}");
                // The Den exclusion takes ref 4 out of the export, and the Kitchen devices carry
                // the new room name as location.
                Assert.Equal(new[] { 1, 2, 3 }, Refs(answer));
                Assert.Equal("Cooking", (string)answer["devices"][0]["location"]);
            }
            finally
            {
                Post("{\"action\":\"setroommap\",\"rooms\":[{\"location\":\"Kitchen\",\"location2\":\"Main\"},{\"location\":\"Den\",\"location2\":\"Upstairs\"}]}");
            }
            SaveKeepsABrokenStore(typeof(RoomConversion), "room_conversion.json", "{\"action\":\"setroommap\",\"rooms\":[{\"location\":\"Den\",\"exclude\":true}]}");
        }

        [Fact]
        public void SetConfigStoresTokenAndLoggingAndClearsToken()
        {
            try
            {
                var config = Action("{\"action\":\"setconfig\",\"apiBaseUrl\":\"" + BaseUrl + "\",\"apiToken\":\"abc\",\"hsLogging\":false,\"hsLogLevel\":\"debug\"}");
                Assert.True((bool)config["apiTokenConfigured"]);
                // An empty apiToken leaves the stored token as it was; only clearApiToken empties
                // it, as the last step shows.
                Action("{\"action\":\"setconfig\",\"apiBaseUrl\":\"" + BaseUrl + "\",\"apiToken\":\"\"}");
                var read = Action("{\"action\":\"getconfig\"}");
                Assert.Equal("abc", (string)read["apiToken"]);
                Assert.False((bool)read["hsLogging"]);
                // hsLogLevel was sent as debug and is expected back as Debug.
                Assert.Equal("Debug", (string)read["hsLogLevel"]);
                Assert.Equal(BaseUrl, (string)read["apiBaseUrl"]);
                Assert.Equal(4, Refs(Action("{\"action\":\"getdevices\"}")).Length);
                Action("{\"action\":\"setconfig\",\"apiBaseUrl\":\"" + BaseUrl + "\",\"clearApiToken\":true}");
                Assert.Equal("", (string)Action("{\"action\":\"getconfig\"}")["apiToken"]);
            }
            finally
            {
                Post("{\"action\":\"setconfig\",\"apiBaseUrl\":\"" + BaseUrl + "\",\"clearApiToken\":true,\"hsLogging\":true,\"hsLogLevel\":\"Info\"}");
            }
        }

        [Fact]
        public void FeaturePagesAreServedAndInstallAssembliesWritten()
        {
            // The four links are the feature pages the plug-in registered.
            var links = Regex.Matches(Get("/", out _), "href=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(4, links.Count);
            foreach (var link in links)
            {
                Assert.Contains("<title>PelbeBex Export", Get(link, out var code));
                Assert.Equal(HttpStatusCode.OK, code);
            }
            // The fixture deleted bin/PelbeBexExport before start-up, so these DLLs were written
            // by this run's start.
            Assert.True(File.Exists(Path.Combine(Root, "bin", "PelbeBexExport", "PluginSdk.dll")));
            Assert.True(File.Exists(Path.Combine(Root, "bin", "PelbeBexExport", "Newtonsoft.Json.dll")));
        }

        [Fact]
        public void SelfTestPassesAndKeepsTheUsersOverridesAndRooms()
        {
            try
            {
                // Ref 500 and room Utility are not among the test devices; they stand for a user's
                // own entries, which the self-test must leave in place.
                Post("{\"action\":\"setoverrides\",\"overrides\":[{\"ref\":500,\"deviceType\":\"Fan\"}]}");
                Post("{\"action\":\"setroommap\",\"rooms\":[{\"location\":\"Utility\",\"pelbebexRoom\":\"Laundry\"}]}");
                Assert.StartsWith("PASS: ", ExporterSelfTest.Run());
                Assert.Equal("Fan", (string)Action("{\"action\":\"getoverrides\"}")["overrides"]["500"]["deviceType"]);
                Assert.Equal("Laundry", (string)Action("{\"action\":\"getroommap\"}")["rooms"].Single(r => (string)r["location"] == "Utility")["pelbebexRoom"]);
            }
            finally
            {
                Post("{\"action\":\"setoverrides\",\"overrides\":[{\"ref\":500}]}");
                Post("{\"action\":\"setroommap\",\"rooms\":[{\"location\":\"Utility\"}]}");
            }
        }

        [Fact]
        public void PostbackTimingIsLoggedWhenSwitchedOn()
        {
            string ini = Path.Combine(Root, "Config", "PelbeBexExport.ini");
            var console = Console.Out;
            var captured = new StringWriter();
            try
            {
                // Written straight into the file; the hub rereads the INI on every GetINISetting,
                // and its FindKey matches a key only under its section, so the appended line
                // counts under the file's last section.
                File.AppendAllText(ini, "postback_timing=1\n");
                // Console.Out is process-wide, so this also captures the hub's WriteLog lines
                // written from the request thread.
                Console.SetOut(captured);
                Post("{\"action\":\"getfilter\"}");
            }
            finally
            {
                Console.SetOut(console);
                // Drops the added line again; the assert below runs afterwards on the captured
                // text.
                File.WriteAllLines(ini, File.ReadAllLines(ini).Where(l => !l.StartsWith("postback_timing")));
            }
            Assert.Contains("PostBack timing plugin=PelbeBexExport action=getfilter", captured.ToString());
        }

        [Fact]
        public void UnknownPageOrActionAndBadJsonAnswerErrors()
        {
            // help.html takes no actions and an unknown action gives the bare text error, while
            // unparsable JSON gives a JSON object with an error field.
            Assert.Equal("error", Post("{\"action\":\"getdevices\"}", "help.html"));
            Assert.Equal("error", Post("{\"action\":\"nosuchaction\"}"));
            Assert.NotNull(JObject.Parse(Post("{not json"))["error"]);
        }
    }
}
