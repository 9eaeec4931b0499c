/*
 * Runs an in-process self-check of device classification and filtering, per-device overrides and
 * room conversion, collecting every failed expectation as a message instead of stopping at the
 * first. Synthetic devices are built as JObjects by Dev and passed through Exporter,
 * DeviceOverrides and RoomConversion, whose results are compared with the expected refs,
 * categories and fields. Overrides and room mappings are static state shared with the real export.
 * Those two sections therefore snapshot the entries for their test keys, change them, and restore
 * them in finally blocks. The result is one string, either "PASS: …" or "FAIL:" followed by one
 * line per failed check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HSPI_PelbeBexExport
{
    public static class ExporterSelfTest
    {
        /// <summary>
        /// Checks run in order against shared static state. An exception thrown by a check escapes
        /// Run instead of becoming a FAIL line, but the finally blocks still restore overrides and
        /// rooms first.
        /// </summary>
        public static string Run()
        {
            var failures = new List<string>();

            // Records the message rather than throwing, so every later check still runs and the
            // final report lists all failures together.
            void Assert(bool condition, string message)
            {
                if (!condition)
                {
                    failures.Add(message);
                }
            }

            // Per the asserts below, relationship 2 marks a root or standalone device and 4 marks
            // a child linked to its root through parent_ref.
            var light = Dev(100, "Kitchen Light", "Z-Wave Light", relationship: 2);
            var child = Dev(101, "Kitchen Light Level", "Status", relationship: 4, parentRef: 100);
            // parentRef 999 matches no device in the list, so this child has no root to be
            // exported with.
            var orphan = Dev(201, "Orphan Child", "Status", relationship: 4, parentRef: 999);
            var raw = new List<JObject> { light, child, orphan };
            var filtered = Exporter.FilterDevices(raw, new ExportOptions());
            // Refs are read back by casting the "ref" token to int; the ordering only makes the
            // list easy to inspect, since the checks use Contains.
            var refs = filtered.Select(d => (int)d["ref"]).OrderBy(x => x).ToList();

            Assert(refs.Contains(100), "root relationship=2 light should be included");
            Assert(refs.Contains(101), "relationship=4 child of matching root should be included");
            Assert(!refs.Contains(201), "orphan relationship=4 child should not be included alone");

            Assert(!Exporter.IsChild(light), "relationship=2 must not be treated as child");
            Assert(Exporter.IsRootOrStandalone(light), "relationship=2 should be root/standalone");
            Assert(Exporter.IsChild(child), "relationship=4 should be child");

            // Dev is called without relationship here, so these devices carry no "relationship"
            // key and test Classify from name and type string alone.
            Assert(Exporter.Classify(Dev(1, "Front Entry Lock", "Door Lock")) == ExportCategory.Locks, "lock → Locks");
            Assert(Exporter.Classify(Dev(2, "Hall Thermostat", "Thermostat")) == ExportCategory.Thermostats, "thermostat → Thermostats");
            Assert(Exporter.Classify(Dev(3, "Ceiling Fan", "Fan")) == ExportCategory.Fans, "fan → Fans");
            Assert(Exporter.Classify(Dev(4, "Living Room Sonos", "Media Player")) == ExportCategory.Media, "media → Media");
            Assert(Exporter.Classify(Dev(5, "Bedroom Curtain", "Window Covering")) == ExportCategory.Blinds, "curtain → Blinds");
            Assert(Exporter.Classify(Dev(6, "Motion Occupancy", "Occupancy Sensor")) == ExportCategory.Sensors, "occupancy → Sensors");
            Assert(Exporter.Classify(Dev(7, "Window Contact", "Contact Sensor")) == ExportCategory.Sensors, "contact → Sensors");

            // All-categories filtering (standalone devices, no child tangles)
            var allCats = new List<JObject>
            {
                Dev(10, "Front Entry Lock", "Door Lock", relationship: 2),
                Dev(11, "Hall Thermostat", "Thermostat", relationship: 2),
                Dev(12, "Ceiling Fan", "Fan", relationship: 2),
                Dev(13, "Living Room Sonos", "Media Player", relationship: 2),
                Dev(14, "Bedroom Curtain", "Window Covering", relationship: 2),
                Dev(15, "Motion Occupancy", "Occupancy Sensor", relationship: 2),
            };
            // The checks assume a default ExportOptions enables all six categories, so all six
            // standalone devices are expected through.
            var allOpts = new ExportOptions();
            var fAll = Exporter.FilterDevices(allCats, allOpts);
            Assert(fAll.Count == 6, $"all categories on expected 6 devices, got {fAll.Count}");

            // Turning off only Locks should drop exactly ref 10, taking the count from 6 to 5.
            var lockOff = new ExportOptions { Locks = false };
            var fNoLock = Exporter.FilterDevices(allCats, lockOff);
            Assert(!fNoLock.Any(d => (int)d["ref"] == 10), "lock excluded when Locks=false");
            Assert(fNoLock.Count == 5, $"Locks=false expected 5 devices, got {fNoLock.Count}");

            // mDNS Envoy: root + real child included; junk assoc stub excluded
            var envoyRoot = Dev(20, "Envoy Root", "Temperature Sensor", relationship: 2);
            var prodChild = Dev(21, "Production", "Temperature Sensor", relationship: 4, parentRef: 20);
            // The root's associated_devices lists the real child 21 and the two stub refs 9001 and
            // 9002; only 20 and 21 are expected to survive, giving a count of 2.
            envoyRoot["associated_devices"] = new JArray { 21, 9001, 9002 };
            var mdns1 = Dev(9001, "AKEnphaseEnvoy mDNS", "Envoy.mDNS", relationship: 2);
            var mdns2 = Dev(9002, "AKEnphaseEnvoy mDNS", "Envoy.mDNS", relationship: 2);
            var withEnvoy = new List<JObject> { envoyRoot, prodChild, mdns1, mdns2 };

            var fm = Exporter.FilterDevices(withEnvoy, new ExportOptions());
            Assert(fm.Any(d => (int)d["ref"] == 20), "envoy root included");
            Assert(fm.Any(d => (int)d["ref"] == 21), "real child included");
            Assert(!fm.Any(d => (int)d["ref"] == 9001), "mDNS junk assoc not included");
            Assert(fm.Count == 2, $"assoc junk filter expected 2, got {fm.Count}");

            // Refs -1 and 0 are expected to be dropped even as plain lights, leaving only ref 30.
            var badRefs = Exporter.FilterDevices(new List<JObject>
            {
                Dev(-1, "Bad", "Light", relationship: 2),
                Dev(0, "Zero", "Light", relationship: 2),
                Dev(30, "Good", "Light", relationship: 2),
            }, new ExportOptions());
            Assert(badRefs.Count == 1 && (int)badRefs[0]["ref"] == 30, "ref<=0 devices excluded");

            var mdns = Dev(40, "AKEnphaseEnvoy mDNS", "Envoy.mDNS", relationship: 2);
            // A value of 0 is set so that, if a zero value counted as light-like, the Envoy.mDNS
            // type would still be expected to win and classify as None.
            mdns["value"] = 0;
            Assert(Exporter.Classify(mdns) == ExportCategory.None, "Envoy.mDNS not classified as light");
            var mdnsOnly = new List<JObject> { mdns };
            var mdnsFiltered = Exporter.FilterDevices(mdnsOnly, new ExportOptions());
            Assert(mdnsFiltered.Count == 0, "Envoy.mDNS not exported");

            // Same stub with an empty type string and empty status, so neither field gives a
            // category and it must still classify as None.
            var mdnsEmpty = Dev(41, "AKEnphaseEnvoy mDNS", "", relationship: 2);
            mdnsEmpty["value"] = 0;
            mdnsEmpty["status"] = "";
            Assert(Exporter.Classify(mdnsEmpty) == ExportCategory.None, "empty-type mDNS stub not classified as light");
            Assert(Exporter.FilterDevices(new List<JObject> { mdnsEmpty }, new ExportOptions()).Count == 0, "empty-type mDNS stub not exported");

            // An unknown name, empty type and value 0 must not be enough to produce Lights.
            var lightish = Dev(42, "Mystery Device", "", relationship: 2);
            lightish["value"] = 0;
            Assert(Exporter.Classify(lightish) == ExportCategory.None, "value=0 alone is not Lights");

            // Device overrides
            var priorOverrides = new[] { 500, 501 }.ToDictionary(r => r, DeviceOverrides.Get);
            // priorOverrides holds DeviceOverrides.Get for refs 500 and 501, with a null value
            // where the user had no override; it is used only by the restore in finally.
            try
            {
                // Ref 500 is excluded with an empty type; ref 501 is not excluded but forced to
                // type "Lock". Ref 502 gets no override.
                DeviceOverrides.SetMany(new[]
                {
                    new DeviceOverrideSetItem(500, true, ""),
                    new DeviceOverrideSetItem(501, false, "Lock"),
                });
                var ovList = new List<JObject>
                {
                    Dev(500, "Skip Me", "Light", relationship: 2),
                    Dev(501, "Force Lock", "Light", relationship: 2),
                    Dev(502, "Normal", "Light", relationship: 2),
                };
                // Annotation writes the override fields onto the same JObjects, which is why the
                // checks read ovList directly afterwards.
                DeviceOverrides.AnnotateDevices(ovList);
                Assert(ovList[0]["pelbebex_exclude"]?.Value<bool>() == true, "exclude annotate sets pelbebex_exclude");
                Assert(ovList[1]["pelbebex_device_type"]?.ToString() == "Lock", "type override annotate sets pelbebex_device_type");
                // A device with no override must have no pelbebex_exclude key at all, not a false
                // value.
                Assert(ovList[2]["pelbebex_exclude"] == null, "no override clears exclude field");
                // Only the exclude flag removes a device; a type-only override such as 501's must
                // pass through.
                var afterOv = DeviceOverrides.ApplyExcludeFilter(ovList);
                Assert(!afterOv.Any(d => (int)d["ref"] == 500), "ApplyExcludeFilter drops excluded ref");
                Assert(afterOv.Any(d => (int)d["ref"] == 501), "type-only override is not excluded");
            }
            finally
            {
                // Overrides live in static state shared with the real export, so refs 500 and 501
                // are cleared here, even when a check threw, and the user's own overrides of those
                // refs are put back; skipping this would leave a device excluded or forced to "Lock".
                DeviceOverrides.Clear(500);
                DeviceOverrides.Clear(501);
                // Only refs whose snapshot was non-null are set again. A ref with no prior
                // override keeps the empty state left by Clear.
                DeviceOverrides.SetMany(priorOverrides.Where(kv => kv.Value != null)
                    .Select(kv => new DeviceOverrideSetItem(kv.Key, kv.Value.Exclude, kv.Value.DeviceType)));
            }

            // Room conversion (excluded rooms → filter devices)
            Assert(RoomConversion.DefaultRoomName("Kitchen", "Upstairs") == "Kitchen", "default room prefers location");
            // Fallback order is location, then location2, then the literal "Unassigned" when both
            // are empty.
            Assert(RoomConversion.DefaultRoomName("", "Upstairs") == "Upstairs", "default room falls back to location2");
            Assert(RoomConversion.DefaultRoomName("", "") == "Unassigned", "default room Unassigned");
            // The Utility key uses an empty location2, so that pair is matched by location alone.
            var testPairs = new[] { RoomConversion.MakeKey("Bathroom", "Upstairs"), RoomConversion.MakeKey("Utility", "") };
            // Saves the user's existing mappings for exactly these two pairs, compared by MakeKey,
            // so the finally block can put them back.
            var priorRooms = RoomConversion.Snapshot().Where(e => testPairs.Contains(RoomConversion.MakeKey(e.Location, e.Location2))).ToList();
            try
            {
                // Bathroom/Upstairs maps to "Bath Up"; Utility gets an empty name and is excluded.
                RoomConversion.SetMany(new[]
                {
                    new RoomConversionSetItem("Bathroom", "Upstairs", "Bath Up", false),
                    new RoomConversionSetItem("Utility", "", "", true),
                });
                var rcDevices = new List<JObject>
                {
                    new JObject
                    {
                        // Built inline rather than with Dev because Dev cannot set location or
                        // location2.
                        ["ref"] = 1, ["name"] = "Light", ["location"] = "Bathroom",
                        ["location2"] = "Upstairs", ["device_type_string"] = "Light", ["relationship"] = 2,
                    },
                    new JObject
                    {
                        ["ref"] = 2, ["name"] = "Pump", ["location"] = "Utility",
                        ["location2"] = "", ["device_type_string"] = "Switch", ["relationship"] = 2,
                    },
                    new JObject
                    {
                        ["ref"] = 3, ["name"] = "Hall", ["location"] = "Hall",
                        ["location2"] = "", ["device_type_string"] = "Light", ["relationship"] = 2,
                    },
                };
                // Expected trace: ref 2 (Utility) is dropped. Ref 1 has its location rewritten to
                // "Bath Up", location2 set to "", the original room kept in hs_location and
                // pelbebex_room set. Ref 3 has no mapping and keeps "Hall" through the default
                // rule.
                var afterRc = RoomConversion.ApplyToDevices(rcDevices);
                Assert(afterRc.Count == 2, "excluded Utility room dropped from export");
                Assert(!afterRc.Any(d => (int)d["ref"] == 2), "Utility device omitted");
                var bathLight = afterRc.First(d => (int)d["ref"] == 1);
                Assert(bathLight["location"]?.ToString() == "Bath Up", "mapped room rewrites location");
                Assert(bathLight["location2"]?.ToString() == "", "location2 cleared after conversion");
                Assert(bathLight["hs_location"]?.ToString() == "Bathroom", "hs_location preserved");
                Assert(bathLight["pelbebex_room"]?.ToString() == "Bath Up", "pelbebex_room set");
                var hall = afterRc.First(d => (int)d["ref"] == 3);
                Assert(hall["location"]?.ToString() == "Hall", "unmapped pair uses default location-first");
            }
            finally
            {
                // Resets both room entries to an empty name and not excluded, then puts back the
                // user's own mappings of those pairs, because the earlier SetMany leaves shared
                // static state behind; without this, "Utility" would stay excluded in the real
                // export after the check runs, even when a check threw.
                RoomConversion.SetMany(new[]
                {
                    new RoomConversionSetItem("Bathroom", "Upstairs", "", false),
                    new RoomConversionSetItem("Utility", "", "", false),
                }.Concat(priorRooms.Select(e => new RoomConversionSetItem(e.Location, e.Location2, e.PelbebexRoom, e.Exclude))));
            }

            // Failures are joined one per line after "FAIL:", each prefixed with "- ".
            return failures.Count == 0
                ? $"PASS: ExporterSelfTest ({CheckedAreasLabel()} checks)"
                : "FAIL:\n- " + string.Join("\n- ", failures);
        }

        /// <summary>
        /// Fixed text naming the four areas covered, shown inside the PASS message.
        /// </summary>
        private static string CheckedAreasLabel() => "classify/filter/overrides/rooms";

        /// <summary>
        /// Keys are added only for arguments given, so a device built without relationship or
        /// parentRef has no "relationship" or "parent_ref" key at all, not a null one.
        /// </summary>
        private static JObject Dev(int refId, string name, string type,
            int? relationship = null, int? parentRef = null)
        {
            var o = new JObject
            {
                ["ref"] = refId,
                ["name"] = name,
                ["device_type_string"] = type,
            };
            if (relationship.HasValue)
            {
                o["relationship"] = relationship.Value;
            }
            if (parentRef.HasValue)
            {
                o["parent_ref"] = parentRef.Value;
            }
            return o;
        }
    }
}
