/*
 * Keeps per-device export overrides, each an exclude flag and an optional forced device type, in a
 * JSON file and applies them to device rows given as JObjects. Every public entry point first
 * calls EnsureLoaded, which reads the file once into a static cache guarded by one lock. Reads
 * hand out copies, and SetMany or Clear rewrite the whole file. AnnotateDevices marks rows with
 * the override fields, and ApplyExcludeFilter drops excluded devices together with devices below
 * them through parent links. An entry is kept only while it excludes or names a recognised type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HSPI_PelbeBexExport
{
    /// <summary>
    /// Per-device export override, persisted under the plugin data folder.
    /// </summary>
    public sealed class DeviceOverride
    {
        public bool Exclude { get; set; }
        /// <summary>Normalized DeviceType; null = use auto classification.</summary>
        public string DeviceType { get; set; }
    }

    /// <summary>
    /// One requested change for SetMany; an item that neither excludes nor names a recognised type
    /// deletes the stored override for Ref.
    /// </summary>
    public sealed class DeviceOverrideSetItem
    {
        public int Ref { get; set; }
        public bool Exclude { get; set; }
        public string DeviceType { get; set; }

        public DeviceOverrideSetItem()
        {
        }

        public DeviceOverrideSetItem(int refId, bool exclude, string deviceType)
        {
            Ref = refId;
            Exclude = exclude;
            DeviceType = deviceType;
        }
    }

    public static class DeviceOverrides
    {
        /// <summary>
        /// Property names that AnnotateDevices sets on, or removes from, each device row.
        /// </summary>
        public const string ExcludeField = "pelbebex_exclude";
        public const string DeviceTypeField = "pelbebex_device_type";

        /// <summary>
        /// Canonical spellings: NormalizeDeviceType matches input against these ignoring case and
        /// returns the array's own entry, so stored types use exactly these spellings.
        /// </summary>
        public static readonly string[] AllowedDeviceTypes = new[]
        {
            "OnOff", "Dimming", "Color", "ColorTemp",
            "WindowCovering", "Sensor", "SWitch", "Lock",
            "Door", "Thermostat", "Fan", "Outlet", "Media", "Router", "Maintenance"
        };

        /// <summary>
        /// Guards both _cache and _path; _cache stays null until a load succeeds.
        /// </summary>
        private static readonly object Gate = new object();
        private static Dictionary<int, DeviceOverride> _cache;
        private static string _path;

        public static string ResolveStorePath()
        {
            return Path.Combine(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? ".", "Data", "PelbeBexExport"),
                "device_overrides.json");
        }

        /// <summary>
        /// Reads the file only when nothing is cached yet or the resolved path differs, compared
        /// ignoring case; otherwise it returns at once.
        /// </summary>
        public static void EnsureLoaded()
        {
            lock (Gate)
            {
                var path = ResolveStorePath();
                if (_cache != null && string.Equals(_path, path, StringComparison.OrdinalIgnoreCase))
                    return;
                _path = path;
                _cache = LoadFromDisk(path);
            }
        }

        /// <summary>
        /// Entries are new DeviceOverride objects, so callers can change them without touching the
        /// cache or the file.
        /// </summary>
        public static Dictionary<int, DeviceOverride> Snapshot()
        {
            EnsureLoaded();
            lock (Gate)
                return _cache.ToDictionary(kv => kv.Key, kv => new DeviceOverride
                {
                    Exclude = kv.Value.Exclude,
                    DeviceType = kv.Value.DeviceType
                });
        }

        public static DeviceOverride Get(int refId)
        {
            EnsureLoaded();
            lock (Gate)
                return _cache.TryGetValue(refId, out var v)
                    ? new DeviceOverride { Exclude = v.Exclude, DeviceType = v.DeviceType }
                    : null;
        }

        /// <summary>
        /// All items are applied under one lock and the file is written once afterwards, even when
        /// nothing changed; for a repeated Ref the later item wins.
        /// </summary>
        public static void SetMany(IEnumerable<DeviceOverrideSetItem> items)
        {
            if (items == null)
                return;
            EnsureLoaded();
            lock (Gate)
            {
                foreach (var item in items)
                {
                    if (item == null)
                        continue;
                    var normalized = NormalizeDeviceType(item.DeviceType);
                    // Example: {Ref 12, Exclude false, DeviceType "auto"} normalizes to null, so
                    // any entry for 12 is removed rather than stored empty; an unrecognised type
                    // such as "toaster" does the same.
                    if (!item.Exclude && string.IsNullOrEmpty(normalized))
                    {
                        _cache.Remove(item.Ref);
                        continue;
                    }
                    _cache[item.Ref] = new DeviceOverride
                    {
                        Exclude = item.Exclude,
                        DeviceType = normalized
                    };
                }
                SaveToDisk(_path, _cache);
            }
        }

        public static void Clear(int refId)
        {
            EnsureLoaded();
            lock (Gate)
            {
                if (_cache.Remove(refId))
                    SaveToDisk(_path, _cache);
            }
        }

        /// <summary>
        /// Adds <c>pelbebex_exclude</c> / <c>pelbebex_device_type</c> markers to device rows.
        /// </summary>
        public static void AnnotateDevices(IList<JObject> devices)
        {
            if (devices == null)
                return;
            EnsureLoaded();
            lock (Gate)
            {
                foreach (var d in devices)
                {
                    // Rows whose ref is missing or not an integer are left untouched.
                    var refToken = d["ref"] ?? d["Ref"];
                    if (refToken == null ||
                        !int.TryParse(refToken.ToString(), out var refId))
                        continue;
                    // A row without an override loses both markers, so markers from an earlier
                    // call or a since-removed override do not linger.
                    if (!_cache.TryGetValue(refId, out var ov) || ov == null)
                    {
                        d.Remove(ExcludeField);
                        d.Remove(DeviceTypeField);
                        continue;
                    }
                    if (ov.Exclude)
                        d[ExcludeField] = true;
                    else
                        d.Remove(ExcludeField);
                    if (!string.IsNullOrEmpty(ov.DeviceType))
                        d[DeviceTypeField] = ov.DeviceType;
                    else
                        d.Remove(DeviceTypeField);
                }
            }
        }

        /// <summary>
        /// Removes excluded refs plus descendants whose <c>parent_ref</c> is in the exclusion set.
        /// </summary>
        public static List<JObject> ApplyExcludeFilter(List<JObject> devices)
        {
            if (devices == null)
                return new List<JObject>();
            EnsureLoaded();
            // The exclusion set is copied under the lock so that propagation below runs without
            // holding it.
            HashSet<int> excluded;
            lock (Gate)
                excluded = new HashSet<int>(_cache.Where(kv => kv.Value != null && kv.Value.Exclude).Select(kv => kv.Key));
            // With nothing excluded, the same list instance is returned, not a copy.
            if (excluded.Count == 0)
                return devices;

            var links = new List<ParentLink>();
            foreach (var d in devices)
            {
                var r = ParseInt(d["ref"] ?? d["Ref"]);
                if (r == null)
                    continue;
                // The first present key among parent_ref, parent_id and Parent supplies the
                // parent; a missing or non-numeric one leaves the device as a root.
                var p = ParseInt(d["parent_ref"] ?? d["parent_id"] ?? d["Parent"]);
                links.Add(new ParentLink { Ref = r.Value, Parent = p });
            }

            // Passes repeat until one adds nothing, so exclusion reaches every depth whatever the
            // list order. Example: 5 is excluded, 9 has parent 7, 7 has parent 5, and 9 is listed
            // first. Pass one adds only 7, pass two adds 9, and pass three changes nothing and
            // ends the loop.
            var changed = true;
            while (changed)
            {
                changed = false;
                foreach (var link in links)
                {
                    if (excluded.Contains(link.Ref))
                        continue;
                    if (link.Parent != null && excluded.Contains(link.Parent.Value))
                    {
                        excluded.Add(link.Ref);
                        changed = true;
                    }
                }
            }

            // Rows without a parseable ref are kept.
            return devices.Where(d =>
            {
                var r = ParseInt(d["ref"] ?? d["Ref"]);
                return r == null || !excluded.Contains(r.Value);
            }).ToList();
        }

        /// <summary>
        /// Blank input, "auto" in any case, "(auto)" and unrecognised text all give null, meaning
        /// automatic classification. Otherwise it returns the canonical spelling, with "blind" or
        /// "shade" mapped to WindowCovering and "light" to Dimming.
        /// </summary>
        public static string NormalizeDeviceType(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            var t = raw.Trim();
            if (t.Equals("auto", StringComparison.OrdinalIgnoreCase) || t == "(auto)")
                return null;
            foreach (var allowed in AllowedDeviceTypes)
            {
                if (string.Equals(allowed, t, StringComparison.OrdinalIgnoreCase))
                    return allowed;
            }
            if (t.Equals("switch", StringComparison.OrdinalIgnoreCase))
                return "SWitch";
            if (t.Equals("blind", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("shade", StringComparison.OrdinalIgnoreCase))
                return "WindowCovering";
            if (t.Equals("light", StringComparison.OrdinalIgnoreCase))
                return "Dimming";
            return null;
        }

        /// <summary>
        /// Parses the token's text, so a JSON number 42 and a string "42" both give 42.
        /// </summary>
        private static int? ParseInt(JToken tok)
        {
            if (tok == null || tok.Type == JTokenType.Null)
                return null;
            return int.TryParse(tok.ToString(), out var v) ? v : null;
        }

        private static Dictionary<int, DeviceOverride> LoadFromDisk(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return new Dictionary<int, DeviceOverride>();
                var raw = File.ReadAllText(path);
                var parsed = JsonConvert.DeserializeObject<Dictionary<string, DeviceOverride>>(raw) ??
                             new Dictionary<string, DeviceOverride>();
                var dict = new Dictionary<int, DeviceOverride>();
                foreach (var kv in parsed)
                {
                    // Non-integer keys and null entries are skipped, and each type is normalized
                    // and dropped by the same rule as in SetMany, so a file entry holding only
                    // "auto" loads as no override.
                    if (!int.TryParse(kv.Key, out var id) || kv.Value == null)
                        continue;
                    kv.Value.DeviceType = NormalizeDeviceType(kv.Value.DeviceType);
                    if (!kv.Value.Exclude && string.IsNullOrEmpty(kv.Value.DeviceType))
                        continue;
                    dict[id] = kv.Value;
                }
                return dict;
            }
            catch (Exception ex)
            {
                // An unreadable or malformed store is not taken as empty: the caller gets the
                // error and nothing is cached, so the next call reads the file again and no
                // SetMany overwrites the overrides in it.
                throw new IOException("Device override store " + path + " could not be read: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Writes the whole cache with string keys, creating the folder first if needed.
        /// </summary>
        private static void SaveToDisk(string path, Dictionary<int, DeviceOverride> cache)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var serial = cache.ToDictionary(
                    kv => kv.Key.ToString(),
                    kv => new DeviceOverride { Exclude = kv.Value.Exclude, DeviceType = kv.Value.DeviceType });
                File.WriteAllText(path, JsonConvert.SerializeObject(serial, Formatting.Indented));
            }
            catch (Exception ex)
            {
                // A failed write is only logged, so the cache keeps the change while the file may
                // still hold older content; an exception from logging is swallowed too.
                try { PluginLog.Warn("DeviceOverrides.SaveToDisk failed: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// One row's ref and parsed parent, gathered once so that propagation passes do not parse
        /// JSON again.
        /// </summary>
        private sealed class ParentLink
        {
            public int Ref;
            public int? Parent;
        }
    }
}
