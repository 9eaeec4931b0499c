/*
 * Keeps a map from HomeSeer location pairs to PelbeBex room names, with an exclude flag per pair,
 * and uses it to rewrite device JSON for export. The map lives in a lock-guarded in-memory cache
 * that EnsureLoaded loads lazily from room_conversion.json. SetMany merges UI changes into the
 * cache and saves the whole map back. Every pair is keyed by MakeKey on the trimmed Location and
 * Location2. ApplyToDevices drops excluded devices and sets the resolved room on the rest.
 * DiscoverPairs and BuildRoomTableRows list the pairs found in devices, plus stored mappings, for
 * the management UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HSPI_PelbeBexExport
{
    /// <summary>Maps HomeSeer <c>Location</c> / <c>Location2</c> to PelbeBex room names in exports.</summary>
    public sealed class RoomConversionEntry
    {
        /// <summary>
        /// Entries in the cache hold trimmed values, and an empty PelbebexRoom stays there only
        /// when Exclude is true, because SetMany and LoadFromDisk drop all other empty rooms.
        /// </summary>
        public string Location { get; set; }
        public string Location2 { get; set; }
        public string PelbebexRoom { get; set; }
        /// <summary>
        /// When true, devices with this pair are left out of the ApplyToDevices output.
        /// </summary>
        public bool Exclude { get; set; }
    }

    /// <summary>Row posted from the Room conversion UI.</summary>
    public sealed class RoomConversionSetItem
    {
        public string Location { get; set; }
        public string Location2 { get; set; }
        public string PelbebexRoom { get; set; }
        public bool Exclude { get; set; }

        public RoomConversionSetItem()
        {
        }

        public RoomConversionSetItem(string location, string location2, string pelbebexRoom, bool exclude)
        {
            Location = location;
            Location2 = location2;
            PelbebexRoom = pelbebexRoom;
            Exclude = exclude;
        }
    }

    /// <summary>Persistent HS location → PelbeBex room mapping store and export transforms.</summary>
    public static class RoomConversion
    {
        /// <summary>
        /// Key written on each exported device to hold the resolved room.
        /// </summary>
        public const string RoomField = "pelbebex_room";
        /// <summary>
        /// This key and the next keep the original HomeSeer values after ApplyToDevices overwrites
        /// location and location2.
        /// </summary>
        public const string HsLocationField = "hs_location";
        public const string HsLocation2Field = "hs_location2";
        /// <summary>
        /// Room name used when a device has neither location field set.
        /// </summary>
        public const string DefaultUnassigned = "Unassigned";

        /// <summary>
        /// Guards _cache and _path; methods copy data out under it before working on that data.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by MakeKey and compared ordinally, so keys are case-sensitive: "Kitchen" and
        /// "kitchen" are separate mappings. Null until the first successful load.
        /// </summary>
        private static Dictionary<string, RoomConversionEntry> _cache;
        /// <summary>
        /// Path the cache was loaded from; EnsureLoaded reloads when ResolveStorePath returns a
        /// different one.
        /// </summary>
        private static string _path;

        /// <summary>
        /// Builds Data/PelbeBexExport/room_conversion.json under the base directory, or under "."
        /// if that is null.
        /// </summary>
        public static string ResolveStorePath()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory ?? ".";
            return Path.Combine(Path.Combine(baseDir, "Data", "PelbeBexExport"), "room_conversion.json");
        }

        public static string MakeKey(string location, string location2)
        {
            // Trims both fields and joins them with a newline, so (" Kitchen ", null) and
            // ("Kitchen", "") both give "Kitchen\n".
            return NormalizeField(location) + "\n" + NormalizeField(location2);
        }

        public static string NormalizeField(string value)
        {
            // Null becomes "", so null and blank fields match each other.
            return (value ?? "").Trim();
        }

        public static void EnsureLoaded()
        {
            lock (Gate)
            {
                string path = ResolveStorePath();
                // The path comparison ignores case; a changed path drops the old cache and reads
                // the new file.
                if (_cache != null && string.Equals(_path, path, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _path = path;
                // LoadFromDisk throws on an unreadable file, and _cache then stays as it was; with
                // no earlier load it stays null, so the next call tries again.
                _cache = LoadFromDisk(path);
            }
        }

        /// <summary>Return current mappings, sorted by location.</summary>
        public static List<RoomConversionEntry> Snapshot()
        {
            EnsureLoaded();
            lock (Gate)
            {
                // Entries are copied so callers cannot change the cache; the sort ignores case, by
                // Location first and then Location2.
                return _cache.Values
                    .Select(e => new RoomConversionEntry
                    {
                        Location = e.Location,
                        Location2 = e.Location2,
                        PelbebexRoom = e.PelbebexRoom,
                        Exclude = e.Exclude
                    })
                    .OrderBy(e => e.Location, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(e => e.Location2, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        /// <summary>Persist assigned mappings from the management UI (merge into cache).</summary>
        public static void SetMany(IEnumerable<RoomConversionSetItem> items)
        {
            if (items == null)
            {
                return;
            }

            // May throw from LoadFromDisk, in which case nothing is changed or saved.
            EnsureLoaded();
            lock (Gate)
            {
                foreach (RoomConversionSetItem it in items)
                {
                    if (it == null)
                    {
                        continue;
                    }

                    string loc = NormalizeField(it.Location);
                    string loc2 = NormalizeField(it.Location2);
                    string room = NormalizeField(it.PelbebexRoom);
                    string key = MakeKey(loc, loc2);

                    // A row with no room and no exclude removes any stored mapping, which resets
                    // that pair to the default name; for example, ("Kitchen", "", "  ", false)
                    // deletes key "Kitchen\n". An excluded row is stored even with an empty room.
                    if (!it.Exclude && string.IsNullOrEmpty(room))
                    {
                        _cache.Remove(key);
                        continue;
                    }

                    // A new entry replaces any existing one, so within one call a later row with
                    // the same trimmed pair overwrites an earlier one.
                    _cache[key] = new RoomConversionEntry
                    {
                        Location = loc,
                        Location2 = loc2,
                        PelbebexRoom = room,
                        Exclude = it.Exclude
                    };
                }

                // The whole map is written once, after all rows and still under the lock; a failed
                // save is only logged, and the in-memory changes stay in force.
                SaveToDisk(_path, _cache);
            }
        }

        /// <summary>Default PelbeBex room when there is no map entry (single <c>location</c> only).</summary>
        public static string DefaultRoomName(string location, string location2)
        {
            // Tries Location first, then Location2, then "Unassigned": ("", "Upstairs") gives
            // "Upstairs", and (null, " ") gives "Unassigned".
            string loc = NormalizeField(location);
            string loc2 = NormalizeField(location2);
            if (!string.IsNullOrEmpty(loc))
            {
                return loc;
            }
            if (!string.IsNullOrEmpty(loc2))
            {
                return loc2;
            }
            return DefaultUnassigned;
        }

        /// <summary>Resolved PelbeBex room name for export (custom map or default).</summary>
        public static string ResolveRoomName(string location, string location2, RoomConversionEntry entry)
        {
            // A mapped room wins only when it is non-blank after trimming; an excluded entry with
            // an empty room falls back to the default name.
            if (entry != null && !string.IsNullOrEmpty(NormalizeField(entry.PelbebexRoom)))
            {
                return NormalizeField(entry.PelbebexRoom);
            }
            return DefaultRoomName(location, location2);
        }

        public static void ReadHsLocations(JObject d, out string location, out string location2)
        {
            // hs_location comes first, as ApplyToDevices has already overwritten location on a
            // row it converted before (getstatus rows are cached and shared); then the lowercase
            // key and then the PascalCase one. JSON nulls are skipped, and a missing field becomes "".
            location = NormalizeField(DeviceString(d, HsLocationField, "location", "Location"));
            location2 = NormalizeField(DeviceString(d, HsLocation2Field, "location2", "Location2"));
        }

        /// <summary>Unique HS location pairs present in the device payload.</summary>
        public static List<RoomConversionEntry> DiscoverPairs(IEnumerable<JObject> devices)
        {
            // The first device with each key supplies the pair; later devices with the same key
            // are skipped.
            var seen = new Dictionary<string, RoomConversionEntry>(StringComparer.Ordinal);
            if (devices == null)
            {
                return new List<RoomConversionEntry>();
            }

            foreach (JObject d in devices)
            {
                if (d == null)
                {
                    continue;
                }

                string loc;
                string loc2;
                ReadHsLocations(d, out loc, out loc2);
                string key = MakeKey(loc, loc2);
                if (seen.ContainsKey(key))
                {
                    continue;
                }

                // Discovered pairs carry an empty room and no exclude flag, and they are not added
                // to the store.
                seen[key] = new RoomConversionEntry
                {
                    Location = loc,
                    Location2 = loc2,
                    PelbebexRoom = "",
                    Exclude = false
                };
            }

            // Sorted case-insensitively by Location, then Location2, the same order as Snapshot.
            return seen.Values
                .OrderBy(e => e.Location, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Location2, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Apply mappings in place: preserve HS locations, set <c>pelbebex_room</c> on each device,
        /// and filter out excluded pairs.
        /// </summary>
        public static List<JObject> ApplyToDevices(List<JObject> devices)
        {
            if (devices == null)
            {
                return new List<JObject>();
            }

            EnsureLoaded();
            Dictionary<string, RoomConversionEntry> map;
            lock (Gate)
            {
                // Works from a copy of the map, so the lock is not held while devices are
                // processed.
                map = _cache.ToDictionary(kv => kv.Key, kv => new RoomConversionEntry
                {
                    Location = kv.Value.Location,
                    Location2 = kv.Value.Location2,
                    PelbebexRoom = kv.Value.PelbebexRoom,
                    Exclude = kv.Value.Exclude
                });
            }

            var output = new List<JObject>();
            foreach (JObject d in devices)
            {
                if (d == null)
                {
                    continue;
                }

                string loc;
                string loc2;
                ReadHsLocations(d, out loc, out loc2);
                string key = MakeKey(loc, loc2);
                RoomConversionEntry overrideEntry;
                // TryGetValue leaves overrideEntry null when the pair has no mapping.
                map.TryGetValue(key, out overrideEntry);

                // Excluded devices are left out of the returned list and are not modified.
                if (overrideEntry != null && overrideEntry.Exclude)
                {
                    continue;
                }

                string resolved = ResolveRoomName(loc, loc2, overrideEntry);
                // The originals are saved before location is overwritten, so a later pass reads
                // them back through ReadHsLocations and gives the same result. Example: Location
                // "Kitchen" and Location2 "1st Floor" mapped to "Cuisine" give hs_location
                // "Kitchen", hs_location2 "1st Floor", location and Location "Cuisine", location2
                // and Location2 "", and pelbebex_room "Cuisine".
                d[HsLocationField] = loc;
                d[HsLocation2Field] = loc2;
                d["location"] = resolved;
                d["Location"] = resolved;
                d["location2"] = "";
                d["Location2"] = "";
                d[RoomField] = resolved;

                // The same JObject instances are returned, changed in place, so the objects in the
                // caller's list change too.
                output.Add(d);
            }

            return output;
        }

        /// <summary>Table rows for the management UI: discovered devices plus orphan mappings.</summary>
        public static List<Dictionary<string, object>> BuildRoomTableRows(IEnumerable<JObject> devicesBeforeApply)
        {
            // Loads first, so a store read error surfaces before any other work.
            EnsureLoaded();
            List<RoomConversionEntry> discovered = DiscoverPairs(devicesBeforeApply);
            Dictionary<string, RoomConversionEntry> map;
            lock (Gate)
            {
                // Only the dictionary is copied and the entries are shared; this works because
                // SetMany and LoadFromDisk insert new entries rather than changing existing ones.
                map = _cache.ToDictionary(kv => kv.Key, kv => kv.Value);
            }

            var seenKeys = new HashSet<string>(StringComparer.Ordinal);
            var rows = new List<Dictionary<string, object>>();

            foreach (RoomConversionEntry pair in discovered)
            {
                RoomConversionEntry mapped;
                map.TryGetValue(MakeKey(pair.Location, pair.Location2), out mapped);
                AddRoomTableRow(rows, seenKeys, pair.Location, pair.Location2, mapped);
            }

            // Stored mappings whose pair appears on no device get their own rows; seenKeys skips
            // the pairs already listed from devices.
            foreach (KeyValuePair<string, RoomConversionEntry> kv in map)
            {
                AddRoomTableRow(rows, seenKeys, kv.Value.Location, kv.Value.Location2, kv.Value);
            }

            // The final order ignores the insertion order above: case-insensitive by location,
            // then location2.
            return rows
                .OrderBy(r => r["location"]?.ToString() ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r["location2"]?.ToString() ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Adds one UI row per distinct trimmed pair; a second row with the same key is ignored.
        /// </summary>
        private static void AddRoomTableRow(
            List<Dictionary<string, object>> rows,
            HashSet<string> seenKeys,
            string location,
            string location2,
            RoomConversionEntry overrideEntry)
        {
            string loc = NormalizeField(location);
            string loc2 = NormalizeField(location2);
            string key = MakeKey(loc, loc2);
            if (!seenKeys.Add(key))
            {
                return;
            }

            bool exclude = overrideEntry != null && overrideEntry.Exclude;
            // pelbebexRoom is the stored override, or "" when there is none; resolvedRoom is the
            // name an export would use. hasMapping is true for any stored entry, including an
            // exclusion with no room.
            string pelbebex = overrideEntry != null ? NormalizeField(overrideEntry.PelbebexRoom) : "";
            string resolved = ResolveRoomName(loc, loc2, overrideEntry);

            rows.Add(new Dictionary<string, object>
            {
                ["location"] = loc,
                ["location2"] = loc2,
                ["pelbebexRoom"] = pelbebex,
                ["exclude"] = exclude,
                ["resolvedRoom"] = resolved,
                ["hasMapping"] = overrideEntry != null
            });
        }

        /// <summary>
        /// Returns the text of the first key that holds a non-null token, or null if none does; for
        /// example, {"location": null, "Location": "Den"} with keys (hs_location, location,
        /// Location) gives "Den".
        /// </summary>
        private static string DeviceString(JObject d, params string[] keys)
        {
            if (d == null || keys == null)
            {
                return null;
            }

            foreach (string k in keys)
            {
                JToken t = d[k];
                if (t != null && t.Type != JTokenType.Null)
                {
                    // A string value gives its raw text; a number, object or array gives its JSON
                    // text.
                    return t.ToString();
                }
            }
            return null;
        }

        private static Dictionary<string, RoomConversionEntry> LoadFromDisk(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    // A missing file counts as an empty store, not as an error.
                    return new Dictionary<string, RoomConversionEntry>(StringComparer.Ordinal);
                }

                string json = File.ReadAllText(path);
                StoreDto raw = JsonConvert.DeserializeObject<StoreDto>(json);
                var result = new Dictionary<string, RoomConversionEntry>(StringComparer.Ordinal);
                // A file whose JSON yields no object or no Rooms list also loads as empty.
                if (raw?.Rooms == null)
                {
                    return result;
                }

                foreach (RoomConversionEntry e in raw.Rooms)
                {
                    if (e == null)
                    {
                        continue;
                    }

                    string loc = NormalizeField(e.Location);
                    string loc2 = NormalizeField(e.Location2);
                    string room = NormalizeField(e.PelbebexRoom);
                    // Same rule as SetMany: a non-excluded entry with a blank room is dropped on
                    // load.
                    if (!e.Exclude && string.IsNullOrEmpty(room))
                    {
                        continue;
                    }

                    string key = MakeKey(loc, loc2);
                    // Keys are rebuilt from the trimmed fields, so two saved entries that trim to
                    // the same pair collapse into one, and the later one wins.
                    result[key] = new RoomConversionEntry
                    {
                        Location = loc,
                        Location2 = loc2,
                        PelbebexRoom = room,
                        Exclude = e.Exclude
                    };
                }

                return result;
            }
            catch (Exception ex)
            {
                // An unreadable or malformed store is not taken as empty: the caller gets the
                // error and nothing is cached, so the next call reads the file again and no
                // SetMany overwrites the mappings in it.
                throw new IOException("Room conversion store " + path + " could not be read: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Writes the whole cache as indented JSON, sorted like Snapshot; errors are logged as
        /// warnings and not thrown.
        /// </summary>
        private static void SaveToDisk(string path, Dictionary<string, RoomConversionEntry> cache)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                StoreDto dto = new StoreDto
                {
                    Rooms = cache.Values
                        .OrderBy(e => e.Location, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(e => e.Location2, StringComparer.OrdinalIgnoreCase)
                        .ToList()
                };

                // Overwrites the file in place rather than through a temporary file.
                File.WriteAllText(path, JsonConvert.SerializeObject(dto, Formatting.Indented));
            }
            catch (Exception ex)
            {
                try
                {
                    PluginLog.Warn("RoomConversion.SaveToDisk failed: " + ex.Message);
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// File shape: an object with a Rooms array whose entries use the property names Location,
        /// Location2, PelbebexRoom and Exclude.
        /// </summary>
        private sealed class StoreDto
        {
            public List<RoomConversionEntry> Rooms { get; set; }
        }
    }
}
