using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HSPI_PelbeBexExport.Tests
{
    /// <summary>
    /// Starts the plug-in once, as the hub does (the exe's Main → HSPI.Connect), on a free port
    /// with its own device file, and points its API base URL at that stand-in hub.
    /// </summary>
    public sealed class HubFixture
    {
        /// <summary>
        /// The plug-in runs in this process, so this is also the hub's root; the Config, Data and
        /// html paths in the tests are built from it.
        /// </summary>
        public static readonly string Root = AppContext.BaseDirectory;
        public static readonly string DevicesFile = Path.Combine(Root, "test-devices.json");
        /// <summary>
        /// Ref 2 is a child of ref 1 and linked back to it, and ref 5 names parent 99, which is not
        /// in the list; the job tests expect refs 1 to 4 from getdevices.
        /// </summary>
        public const string Devices = @"[
 {""ref"":1,""name"":""Kitchen Dimmer"",""location"":""Kitchen"",""location2"":""Main"",""status"":""On"",""device_type_string"":""Z-Wave Switch Multilevel"",""relationship"":2,""associated_devices"":[2]},
 {""ref"":2,""name"":""Kitchen Dimmer Power"",""location"":""Kitchen"",""location2"":""Main"",""status"":""5 W"",""device_type_string"":""Power"",""relationship"":4,""parent_ref"":1,""associated_devices"":[1]},
 {""ref"":3,""name"":""Front Door"",""location"":""Entry"",""location2"":"""",""status"":""Locked"",""device_type_string"":""Z-Wave Door Lock"",""relationship"":2},
 {""ref"":4,""name"":""Den Speaker"",""location"":""Den"",""location2"":""Upstairs"",""status"":""Paused"",""device_type_string"":""Media Player"",""relationship"":2},
 {""ref"":5,""name"":""Orphan Feature"",""location"":""Den"",""location2"":""Upstairs"",""status"":""1"",""device_type_string"":""Light"",""relationship"":4,""parent_ref"":99}
]";

        private static readonly HttpClient Http = new HttpClient();
        public static readonly int Port;
        public static string BaseUrl => "http://127.0.0.1:" + Port;

        static HubFixture()
        {
            // Deleting these first means every file the tests later find there was written by this
            // run's start-up.
            foreach (var dir in new[] { "Config", "Data", "html", "bin/PelbeBexExport" })
                if (Directory.Exists(Path.Combine(Root, dir)))
                    Directory.Delete(Path.Combine(Root, dir), true);
            File.WriteAllText(DevicesFile, Devices);
            Port = FreePort();

            // Main takes one string[] argument, so args wraps the array in an object[]; Main
            // blocks in the hub's Serve loop, hence a background thread that does not keep the
            // test process alive.
            var main = typeof(HSPI).Assembly.EntryPoint;
            var args = new object[] { new[] { "port=" + Port, "devices=" + DevicesFile } };
            new Thread(() => main.Invoke(null, args)) { IsBackground = true }.Start();
            // Polls the index every 100 ms; the exception filter lets the 301st failure (about 30
            // s) escape, which fails the static constructor and with it every test.
            for (int i = 0; ; i++)
            {
                try { Http.GetStringAsync(BaseUrl + "/").GetAwaiter().GetResult(); break; }
                catch when (i < 300) { Thread.Sleep(100); }
            }
            Post("{\"action\":\"setconfig\",\"apiBaseUrl\":\"" + BaseUrl + "\"}");
        }

        /// <summary>A loopback port that nothing listens on.</summary>
        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused loopback port; the listener is stopped before
            // returning, so the port is free for the hub, or refuses connections when a test wants
            // an unreachable address.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Returns the body for any status; the status itself comes back through code.
        /// </summary>
        public static string Get(string path, out HttpStatusCode code)
        {
            var response = Http.GetAsync(BaseUrl + path).GetAwaiter().GetResult();
            code = response.StatusCode;
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// The hub hands POSTs under /PelbeBexExport/ to the plug-in's PostBackProc with the page
        /// name; the status code is not looked at.
        /// </summary>
        public static string Post(string json, string page = "index.html")
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            return Http.PostAsync(BaseUrl + "/PelbeBexExport/" + page, content).GetAwaiter().GetResult()
                .Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Throws when the answer is not a JSON object, such as the bare text error.
        /// </summary>
        public static JObject Action(string json) => JObject.Parse(Post(json));

        public static int[] Refs(JObject answer) => answer["devices"].Select(d => (int)d["ref"]).ToArray();

        /// <summary>
        /// Leaves a store file cut short, as an interrupted save does, unloads the store as a start
        /// finds it, then checks that a save answers the error and leaves the file as it was.
        /// </summary>
        public static void SaveKeepsABrokenStore(Type store, string file, string save)
        {
            string path = Path.Combine(Root, "Data", "PelbeBexExport", file);
            string before = File.Exists(path) ? File.ReadAllText(path) : null;
            const string broken = "{\"7\":{\"Exclude\":true,\"Rooms\":[{\"Location\":\"Gar";
            // The store's private static cache; setting it to null makes the next call read the
            // file again instead of answering from memory.
            var cache = store.GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                File.WriteAllText(path, broken);
                cache.SetValue(null, null);
                Assert.NotNull(Action(save)["error"]);
                Assert.Equal(broken, File.ReadAllText(path));
            }
            finally
            {
                // Restores the file, or removes it if there was none, then empties the cache again
                // so later tests read the restored file.
                if (before == null)
                    File.Delete(path);
                else
                    File.WriteAllText(path, before);
                cache.SetValue(null, null);
            }
        }
    }
}
