using Newtonsoft.Json.Linq;
using Xunit;
using static HSPI_PelbeBexExport.Tests.HubFixture;

namespace HSPI_PelbeBexExport.Tests
{
    /// <summary>The rules the jobs rest on: classification, filtering, overrides, rooms, fetching.</summary>
    public class RuleTests
    {
        public RuleTests() => Assert.True(Port > 0);

        /// <summary>
        /// parent_ref and associated_devices are added only when given, so a device without them
        /// has no such keys at all.
        /// </summary>
        private static JObject Dev(int refId, string name, string type, int relationship, int? parentRef = null, params int[] associated)
        {
            var d = new JObject { ["ref"] = refId, ["name"] = name, ["device_type_string"] = type, ["relationship"] = relationship };
            if (parentRef.HasValue)
                d["parent_ref"] = parentRef.Value;
            if (associated.Length > 0)
                d["associated_devices"] = new JArray(associated);
            return d;
        }

        [Fact]
        public void ClassifyMatchesHintsAtWordStartsAndFallsBackOnlyWithoutTypeString()
        {
            Assert.Equal(ExportCategory.Locks, Exporter.Classify(Dev(1, "Front", "Door Lock", 2)));
            Assert.Equal(ExportCategory.Sensors, Exporter.Classify(Dev(1, "Hall Motion", "Z-Wave Sensor Binary", 2)));
            Assert.Equal(ExportCategory.Lights, Exporter.Classify(Dev(1, "Floor Lamp", "", 2)));
            Assert.Equal(ExportCategory.Thermostats, Exporter.Classify(Dev(1, "Den", "Indoor Climate", 2)));
            Assert.Equal(ExportCategory.Sensors, Exporter.Classify(Dev(1, "Den Temperature", "", 2)));
            Assert.Equal(ExportCategory.None, Exporter.Classify(Dev(2, "Porch light mDNS", "", 2)));
            var isLight = Dev(3, "Thing", "", 2);
            // is_light given as the string false makes an otherwise unmatched device a switch.
            isLight["is_light"] = "false";
            Assert.Equal(ExportCategory.Switches, Exporter.Classify(isLight));
            var byStatus = Dev(4, "Thing", "", 2);
            byStatus["status"] = "Off";
            // The same device is Lights by its Off status while its type string is empty, and None
            // once the type string is Gizmo, so the name and status fallbacks apply only without a
            // type string.
            Assert.Equal(ExportCategory.Lights, Exporter.Classify(byStatus));
            byStatus["device_type_string"] = "Gizmo";
            Assert.Equal(ExportCategory.None, Exporter.Classify(byStatus));
        }

        [Fact]
        public void ChildrenAndAssociatedDevicesFollowTheirRoot()
        {
            var devices = new List<JObject>
            {
                Dev(10, "Hall Light", "Light", 2, null, 12, 13),
                Dev(11, "Hall Light Level", "Status", 4, 10),
                Dev(12, "Hall Light Power", "Status", 4),
                Dev(13, "Gizmo", "Gizmo", 2),
                Dev(20, "Front Lock", "Door Lock", 2),
                Dev(21, "Front Lock Battery", "Battery", 4, 20),
                Dev(30, "Orphan", "Light", 4, 99),
            };
            // With locks off: 11 follows its parent 10, and 12 has no parent but is in 10's
            // associated list, while 13, also associated but a root of type Gizmo, is left out;
            // lock 20 takes its battery 21 with it, and orphan 30 (parent 99) is dropped.
            var refs = Exporter.FilterDevices(devices, new ExportOptions { Locks = false }).Select(d => (int)d["ref"]);
            Assert.Equal(new[] { 10, 11, 12 }, refs);
        }

        [Fact]
        public void ExcludedDevicesTakeTheirDescendantsInAnyOrder()
        {
            DeviceOverrides.SetMany(new[] { new DeviceOverrideSetItem(700, true, null) });
            try
            {
                // Listed child before parent (702, 701, 700), so the exclusion must reach 702
                // through 701 whatever the order; 703 is unrelated and stays.
                var devices = new List<JObject> { Dev(702, "C", "", 4, 701), Dev(701, "B", "", 4, 700), Dev(700, "A", "", 2), Dev(703, "D", "", 2) };
                Assert.Equal(new[] { 703 }, DeviceOverrides.ApplyExcludeFilter(devices).Select(d => (int)d["ref"]));
            }
            finally
            {
                DeviceOverrides.Clear(700);
            }
        }

        [Fact]
        public void DeviceTypeNamesNormalise()
        {
            // Input is trimmed and matched without regard to case, aliases such as Shade and light
            // map to a canonical name, and (auto) or an unknown name gives null; the expected
            // strings are the canonical spellings, casing included.
            Assert.Equal("Lock", DeviceOverrides.NormalizeDeviceType(" lock "));
            Assert.Equal("SWitch", DeviceOverrides.NormalizeDeviceType("switch"));
            Assert.Equal("WindowCovering", DeviceOverrides.NormalizeDeviceType("Shade"));
            Assert.Equal("Dimming", DeviceOverrides.NormalizeDeviceType("light"));
            Assert.Null(DeviceOverrides.NormalizeDeviceType("(auto)"));
            Assert.Null(DeviceOverrides.NormalizeDeviceType("Toaster"));
        }

        [Fact]
        public void RoomNamesDefaultToLocationThenLocation2ThenUnassigned()
        {
            // Location is trimmed; a blank location falls back to location2, and both blank or
            // null give Unassigned.
            Assert.Equal("Kitchen", RoomConversion.DefaultRoomName(" Kitchen ", "Up"));
            Assert.Equal("Up", RoomConversion.DefaultRoomName("", "Up"));
            Assert.Equal("Unassigned", RoomConversion.DefaultRoomName(" ", null));
            // A blank PelbebexRoom falls back to the default name even on an excluded entry; a set
            // one replaces it.
            Assert.Equal("Den", RoomConversion.ResolveRoomName("Den", "", new RoomConversionEntry { PelbebexRoom = " ", Exclude = true }));
            Assert.Equal("Lounge", RoomConversion.ResolveRoomName("Den", "", new RoomConversionEntry { PelbebexRoom = "Lounge" }));
        }

        [Fact]
        public void GetStatusIsCachedAndSettingsFlushTheCache()
        {
            try
            {
                // setconfig first, so the test starts from an empty getstatus cache.
                Post("{\"action\":\"setconfig\",\"apiBaseUrl\":\"" + BaseUrl + "\"}");
                Assert.Contains(4, Refs(Action("{\"action\":\"getdevices\"}")));
                // Removes ref 4 from the hub's file; the next getdevices still lists it, so the
                // answer comes from the cache, which also keeps hs_location2.
                File.WriteAllText(DevicesFile, new JArray(JArray.Parse(Devices).Where(d => (int)d["ref"] != 4)).ToString());
                var cached = Action("{\"action\":\"getdevices\"}");
                Assert.Contains(4, Refs(cached));
                Assert.Equal("Main", (string)cached["devices"][0]["hs_location2"]);
                // Saving the config again empties the cache, so the next fetch reads the changed
                // file.
                Post("{\"action\":\"setconfig\",\"apiBaseUrl\":\"" + BaseUrl + "\"}");
                Assert.DoesNotContain(4, Refs(Action("{\"action\":\"getdevices\"}")));
            }
            finally
            {
                // Puts the file back and flushes once more, so later tests fetch the full list.
                File.WriteAllText(DevicesFile, Devices);
                Post("{\"action\":\"setconfig\",\"apiBaseUrl\":\"" + BaseUrl + "\"}");
            }
        }

        [Fact]
        public void WebRoutesReplaceAFolderLeftAtTheShortUrlAndTheCatalogLinksThere()
        {
            string slug = Path.Combine(Root, "html", "pelbebex", "export");
            // File.Delete does nothing when the file is missing; a folder is then placed where the
            // short URL's file belongs, which the hub cannot serve because it only serves existing
            // files.
            File.Delete(slug);
            File.Delete(slug + ".html");
            Directory.CreateDirectory(Path.Combine(slug, "old"));
            // Must replace that folder with a redirect file at both the bare and the .html path.
            PelbeBex.HS4Shared.PelbeBexWebRoutes.EnsurePluginWebRoutes(Root, "PelbeBexExport");
            Assert.Contains("url=/PelbeBexExport/index.html", File.ReadAllText(slug));
            Assert.Contains("url=/PelbeBexExport/index.html", File.ReadAllText(slug + ".html"));
            var export = PelbeBex.HS4Shared.PelbeBexWebRoutes.BuildPluginCatalog(Root).Single(p => (string)p["id"] == "PelbeBexExport");
            // The catalog's url for the plug-in is fetched through the hub and must lead to the
            // same redirect.
            Assert.Contains("url=/PelbeBexExport/index.html", Get((string)export["url"], out var code));
            Assert.Equal(System.Net.HttpStatusCode.OK, code);
        }

        [Fact]
        public void UnreachableApiBaseUrlAnswersTheError()
        {
            // A port nothing listens on, so the getstatus fetch is refused.
            int closedPort = FreePort();
            try
            {
                Post("{\"action\":\"setconfig\",\"apiBaseUrl\":\"http://127.0.0.1:" + closedPort + "\"}");
                Assert.StartsWith("Failed to fetch getstatus", (string)Action("{\"action\":\"getdevices\"}")["error"]);
                Assert.StartsWith("Failed to fetch getstatus", (string)Action("{\"action\":\"getdevicelist\"}")["error"]);
            }
            finally
            {
                Post("{\"action\":\"setconfig\",\"apiBaseUrl\":\"" + BaseUrl + "\"}");
            }
        }
    }
}
