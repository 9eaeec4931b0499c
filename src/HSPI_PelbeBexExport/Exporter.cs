/*
 * Sorts device JSON rows into coarse export categories, filters a device list down to the rows to
 * export, and fetches bulk device state with a short in-memory cache. FetchGetStatus returns rows
 * from the getstatus request, and FilterDevices picks root or standalone rows as primaries.
 * MatchesCategory and Classify test each primary against the ordered Rules table, and a matching
 * primary pulls in its children and qualifying associated devices. Every field reader accepts
 * several key spellings. The cache fields are static, shared by all callers, and read or written
 * only under GetStatusCacheGate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PelbeBex.HS4Shared;
using Newtonsoft.Json.Linq;

namespace HSPI_PelbeBexExport
{
    public static class Exporter
    {
        // Legacy string checks first (device_type_string), then HS JSON is_light / status.
        private static readonly ClassifyRule[] Rules = new[]
        {
            new ClassifyRule(new[] { "media", "audio", "speaker", "player", "music", "sonos", "tv", "television", "receiver", "amp", "av" },
                new[] { "media", "audio", "speaker", "player", "music", "sonos", "tv", "television", "receiver", "amp", "av" }, ExportCategory.Media),
            new ClassifyRule(new[] { "router", "network", "wifi", "mesh", "access point", "maintenance", "filter", "service", "clean", "reset", "health" },
                new[] { "router", "network", "wifi", "mesh", "access point", "ap", "maintenance", "filter", "service", "clean", "reset", "health" }, ExportCategory.Network),
            new ClassifyRule(new[] { "blind", "shade", "window covering", "window cover", "curtain", "drape", "awning", "cover" },
                new[] { "blind", "shade", "curtain", "drape", "awning" }, ExportCategory.Blinds),
            new ClassifyRule(new[] { "pet door", "cat door", "smart pet", "microchip pet" },
                new[] { "pet door", "cat door", "house cat door", "smart pet" }, ExportCategory.Doors),
            new ClassifyRule(new[] { "lock", "lock mechanism", "door lock" },
                new[] { "lock", "deadbolt", "lock " }, ExportCategory.Locks),
            new ClassifyRule(new[] { "door", "garage", "opener", "garage door" },
                new[] { "garage door", "garage", "opener" }, ExportCategory.Doors),
            new ClassifyRule(new[] { "sensor", "motion", "temperature", "humidity", "occupancy", "contact", "open close" },
                new[] { "sensor", "motion", "temp", "humidity", "occupancy", "contact", "door", "window" }, ExportCategory.Sensors),
            new ClassifyRule(new[] { "light", "dimmer", "dimmable", "bulb", "lamp" },
                new[] { "light", "dimmer", "lamp", "bulb" }, ExportCategory.Lights),
            new ClassifyRule(new[] { "outlet", "plug", "receptacle" },
                new[] { "outlet", "plug" }, ExportCategory.Lights),
            new ClassifyRule(new[] { "switch", "relay", "button" },
                new[] { "switch", "relay", "button" }, ExportCategory.Switches),
            new ClassifyRule(new[] { "thermostat", "climate", "hvac", "heating", "cooling" },
                new[] { "thermostat", "climate", "hvac", "heat", "cool" }, ExportCategory.Thermostats),
            new ClassifyRule(new[] { "fan", "ceiling fan", "ventilation" },
                new[] { "fan", "vent" }, ExportCategory.Fans)
        };

        /// <summary>
        /// A cached result is reused only while it is younger than this; after that the next call
        /// fetches again.
        /// </summary>
        private static readonly TimeSpan GetStatusCacheTtl = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Cache key, fetch time and list always change together under the gate, so a reader never
        /// sees a list paired with another key.
        /// </summary>
        private static string _getStatusCacheKey;
        private static DateTime _getStatusCachedAtUtc;
        private static List<JObject> _getStatusCachedDevices;
        private static readonly object GetStatusCacheGate = new object();

        /// <summary>
        /// Classify takes TypeHints from device_type_string and NameHints from the name. A hit in
        /// either list selects Category.
        /// </summary>
        private sealed class ClassifyRule
        {
            public string[] TypeHints;
            public string[] NameHints;
            public ExportCategory Category;

            public ClassifyRule(string[] typeHints, string[] nameHints, ExportCategory category)
            {
                TypeHints = typeHints;
                NameHints = nameHints;
                Category = category;
            }
        }

        /// <summary>Coarse category for export filtering. mDNS endpoints and unknown rows return None.</summary>
        public static ExportCategory Classify(JObject dev)
        {
            // A missing type string becomes empty, so no type hint can match and only the name
            // hints and later fallbacks apply.
            var typeHint = (DeviceString(dev, "device_type_string", "Device_Type_String", "deviceTypeString") ?? "").ToLowerInvariant();
            var nameLower = (DeviceString(dev, "name", "Name") ?? "").ToLowerInvariant();

            // This check runs before the rules, so a row named "mdns sensor" is None even though
            // "sensor" would match.
            if (nameLower.Contains("mdns") || typeHint.Contains("mdns"))
                return ExportCategory.None;

            foreach (var r in Rules)
            {
                // First matching rule wins, so rule order matters: "door lock" hits Locks before
                // the Doors rule, and a name containing "door" reaches Sensors only if no earlier
                // rule matched. A hint matches only where a word starts with it, so "temp" finds
                // "temperature" but "av" is not found inside "z-wave" nor "amp" inside "lamp".
                if (r.TypeHints.Any(h => StartsWord(typeHint, h)) || r.NameHints.Any(h => StartsWord(nameLower, h)))
                    return r.Category;
            }

            // A type string that is present but matches no hint ends here as None, for example
            // "controller" with no matching name. The is_light and status fallbacks only serve
            // rows with no type string at all.
            if (!string.IsNullOrWhiteSpace(typeHint))
                return ExportCategory.None;

            // `??` stops at the first key that exists, even if its value is JSON null, which is
            // why the null type is checked next.
            var isLightToken = dev["is_light"] ?? dev["Is_Light"] ?? dev["isLight"];
            if (isLightToken != null && isLightToken.Type != JTokenType.Null)
            {
                bool? isLight = null;
                // A JSON boolean is read directly; a string such as "True" parses
                // case-insensitively. Other values, such as 1, leave isLight null and fall through
                // to the status checks.
                if (isLightToken.Type == JTokenType.Boolean)
                    isLight = isLightToken.Value<bool>();
                else if (bool.TryParse(isLightToken.ToString(), out var parsedBool))
                    isLight = parsedBool;

                if (isLight == true)
                    return ExportCategory.Lights;
                if (isLight == false)
                    return ExportCategory.Switches;
            }

            // Status is matched exactly against "on"/"off" but only by substring for "dim" and
            // "%". "Dim 40%" gives Lights, while "online" matches neither.
            var st = (DeviceString(dev, "status", "Status") ?? "").Trim().ToLowerInvariant();
            var str = (DeviceString(dev, "string", "String") ?? "").ToLowerInvariant();
            if (st == "on" || st == "off" || st.Contains("dim") || str.Contains("dim") || st.Contains("%") || str.Contains("%"))
                return ExportCategory.Lights;

            return ExportCategory.None;
        }

        /// <summary>
        /// One pattern per hint, built once: Regex's static cache holds far fewer patterns than the
        /// rules have hints, so it would parse each hint again for every device.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Regex> WordStartPatterns = new ConcurrentDictionary<string, Regex>();

        /// <summary>
        /// The regex is case-sensitive, so it relies on the caller lowering the text and on every
        /// hint being lowercase. Only the start is anchored, so a hint ending in a space, like
        /// "lock ", also requires a following space.
        /// </summary>
        private static bool StartsWord(string text, string hint) =>
            WordStartPatterns.GetOrAdd(hint, h => new Regex(@"\b" + Regex.Escape(h))).IsMatch(text);

        public static bool MatchesCategory(JObject dev, ExportOptions options)
        {
            // A None category is never allowed, whatever the options say.
            if (options == null) return false;
            var cat = Classify(dev);
            if (cat == ExportCategory.None)
                return false;
            return options.Allows(cat);
        }

        /// <summary>Legacy: single checkboxes.</summary>
        public static bool MatchesCategory(JObject dev, bool lights, bool switches, bool blinds, bool sensors)
        {
            // Categories without a flag here, such as Media or Locks, keep whatever defaults the
            // ExportOptions initializer gives them.
            return MatchesCategory(dev, new ExportOptions
            {
                Lights = lights,
                Switches = switches,
                Blinds = blinds,
                Sensors = sensors
            });
        }

        /// <summary>
        /// Excludes child rows from primary matching; matches primaries by category; includes their linked children,
        /// and associated devices that are children or match the category.
        /// </summary>
        public static List<JObject> FilterDevices(List<JObject> devices, ExportOptions options)
        {
            // Null input yields an empty list, not null.
            if (devices == null || options == null)
                return new List<JObject>();

            // Rows without a positive ref are dropped first. includeRefs only ever holds positive
            // refs, so they could never be returned anyway.
            devices = devices.Where(d => DeviceRef(d) > 0).ToList();

            // Collected separately so a ref is barred from being a primary if any row carrying it
            // is a child, even when another row with the same ref looks standalone.
            var childRefs = new HashSet<int>();
            foreach (var raw in devices)
            {
                if (!IsChild(raw)) continue;
                childRefs.Add(DeviceRef(raw));
            }

            var primaryRefs = new HashSet<int>();
            foreach (var raw in devices)
            {
                var r = DeviceRef(raw);
                if (r <= 0 || childRefs.Contains(r)) continue;
                if (!IsRootOrStandalone(raw))
                    continue;
                primaryRefs.Add(r);
            }

            // With duplicate refs, the last row wins in byRef. childrenByParent groups rows by
            // parent ref, so children are found without rescanning the list.
            var byRef = new Dictionary<int, JObject>();
            var childrenByParent = new Dictionary<int, List<JObject>>();
            foreach (var raw in devices)
            {
                var r = DeviceRef(raw);
                if (r > 0)
                    byRef[r] = raw;
                var p = ParentRef(raw);
                if (p.HasValue && p.Value > 0)
                {
                    if (!childrenByParent.TryGetValue(p.Value, out var list))
                    {
                        list = new List<JObject>();
                        childrenByParent[p.Value] = list;
                    }

                    list.Add(raw);
                }
            }

            var includeRefs = new HashSet<int>();
            foreach (var pr in primaryRefs)
            {
                if (!byRef.TryGetValue(pr, out var primary))
                    continue;
                // Only the primary is tested against the category. Its linked children are added
                // below whatever their own category is.
                if (!MatchesCategory(primary, options))
                    continue;

                includeRefs.Add(pr);
                if (childrenByParent.TryGetValue(pr, out var linked))
                {
                    foreach (var ln in linked)
                    {
                        var lr = DeviceRef(ln);
                        if (lr > 0)
                            includeRefs.Add(lr);
                    }
                }

                // Entries are parsed from their text, so numbers and numeric strings both work. An
                // associated device is added alone; its own children are not pulled in. For
                // example, with Lights only, light 10 associates [12], and 12 is a switch that is
                // not a child, so 12 stays out.
                var assoc = (primary["associated_devices"] ?? primary["AssociatedDevices"]) as JArray;
                if (assoc != null)
                {
                    foreach (var a in assoc)
                    {
                        if (!int.TryParse(a.ToString(), out var ar) || ar <= 0)
                            continue;
                        if (!byRef.TryGetValue(ar, out var associated))
                            continue;
                        if (IsChild(associated) || MatchesCategory(associated, options))
                            includeRefs.Add(ar);
                    }
                }
            }

            // Output keeps input order, and every row sharing an included ref is returned.
            return devices.Where(d => includeRefs.Contains(DeviceRef(d))).ToList();
        }

        /// <summary>Legacy boolean flags → ExportOptions.</summary>
        public static List<JObject> FilterDevices(List<JObject> devices, bool lights, bool switches, bool blinds, bool sensors)
        {
            return FilterDevices(devices, new ExportOptions
            {
                Lights = lights,
                Switches = switches,
                Blinds = blinds,
                Sensors = sensors
            });
        }

        /// <summary>Clear getstatus memory cache.</summary>
        public static void InvalidateGetStatusCache()
        {
            // The next FetchGetStatus call after this always goes to the network.
            lock (GetStatusCacheGate)
            {
                _getStatusCacheKey = null;
                _getStatusCachedDevices = null;
                _getStatusCachedAtUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Bulk device state from the getstatus request.
        /// Results are cached in memory for about 15 seconds per base URL and token.
        /// </summary>
        public static List<JObject> FetchGetStatus(string baseUrl, string token, bool forceRefresh = false)
        {
            // The trimmed URL and the token form the key, so a trailing slash does not split the
            // cache, and a null token acts like an empty one.
            var key = (baseUrl ?? "").TrimEnd('/') + "\n" + token;
            lock (GetStatusCacheGate)
            {
                // A hit needs no forced refresh, a stored list, the same key and an age under the
                // TTL.
                if (!forceRefresh &&
                    _getStatusCachedDevices != null &&
                    string.Equals(_getStatusCacheKey, key, StringComparison.Ordinal) &&
                    DateTime.UtcNow - _getStatusCachedAtUtc < GetStatusCacheTtl)
                {
                    // Callers get a new list so they cannot add or remove cached entries. The
                    // JObjects inside are the same instances as in the cache.
                    return new List<JObject>(_getStatusCachedDevices);
                }
            }

            try
            {
                // A null baseUrl throws here and ends as a null return.
                var url = baseUrl.TrimEnd('/') + "/JSON?request=getstatus";
                if (!string.IsNullOrEmpty(token))
                    url += "&token=" + Uri.EscapeDataString(token);
                var json = HsJsonHttpClient.GetString(url);
                var root = JObject.Parse(json);
                List<JObject> result;
                // Entries that are not JSON objects are skipped. A reply with neither key is
                // cached as an empty list.
                if (root["Devices"] is JArray arr1)
                    result = arr1.OfType<JObject>().ToList();
                else if (root["devices"] is JArray arr2)
                    result = arr2.OfType<JObject>().ToList();
                else
                    result = new List<JObject>();

                // Two threads fetching at once both store, and the later one's result stays
                // cached.
                lock (GetStatusCacheGate)
                {
                    _getStatusCacheKey = key;
                    _getStatusCachedAtUtc = DateTime.UtcNow;
                    _getStatusCachedDevices = result;
                }

                return new List<JObject>(result);
            }
            catch
            {
                // Failures return null rather than an empty list and store nothing, so callers can
                // tell them apart and the next call retries.
                return null;
            }
        }

        /// <summary>
        /// Relationship 4 or any nonzero parent ref, including a negative one, marks a child.
        /// </summary>
        internal static bool IsChild(JObject d)
        {
            var rel = Relationship(d);
            if (rel == 4)
                return true;
            var p = ParentRef(d);
            return p.HasValue && p.Value != 0;
        }

        /// <summary>
        /// Rows with no readable relationship count as root or standalone. Known codes other than 0
        /// to 3, such as 5, do not.
        /// </summary>
        internal static bool IsRootOrStandalone(JObject d)
        {
            if (IsChild(d))
                return false;
            var rel = Relationship(d);
            if (!rel.HasValue)
                return true;
            return rel == 0 || rel == 1 || rel == 2 || rel == 3;
        }

        /// <summary>
        /// Parsed from text, so "4" and 4 both work. A non-numeric value gives null, which callers
        /// treat like a missing field.
        /// </summary>
        private static int? Relationship(JObject d)
        {
            var t = d["relationship"] ?? d["Relationship"];
            if (t == null || t.Type == JTokenType.Null)
                return null;
            if (int.TryParse(t.ToString(), out var r))
                return r;
            return null;
        }

        /// <summary>
        /// These internal wrappers expose the private readers to other code in the assembly without
        /// changing them.
        /// </summary>
        internal static int DeviceRefPublic(JObject d) => DeviceRef(d);

        internal static int? RelationshipPublic(JObject d) => Relationship(d);

        internal static int? ParentRefPublic(JObject d) => ParentRef(d);

        /// <summary>
        /// A missing, null or non-numeric ref gives 0, which FilterDevices treats as having no ref.
        /// </summary>
        private static int DeviceRef(JObject d)
        {
            var t = d["ref"] ?? d["Ref"];
            if (t != null && int.TryParse(t.ToString(), out var r))
                return r;
            return 0;
        }

        private static int? ParentRef(JObject d)
        {
            // A key present with a null value stops the `??` chain, so parent_id is not consulted
            // and the result is null.
            var t = d["parent_ref"] ?? d["parent_id"] ?? d["Parent"];
            if (t == null || t.Type == JTokenType.Null)
                return null;
            if (int.TryParse(t.ToString(), out var p))
                return p;
            return null;
        }

        /// <summary>
        /// Unlike the `??` chains, a key holding JSON null is skipped here and the next spelling is
        /// tried.
        /// </summary>
        private static string DeviceString(JObject d, params string[] keys)
        {
            foreach (var k in keys)
            {
                var t = d[k];
                if (t != null && t.Type != JTokenType.Null)
                    return t.ToString();
            }
            return null;
        }
    }
}
