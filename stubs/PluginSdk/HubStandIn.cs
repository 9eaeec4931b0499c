// Stand-in for the HS4 hub: INI settings under Config/, a console log, the feature-page registry and
// the hub's web server (feature pages, plug-in postbacks and the JSON getstatus request).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HomeSeer.PluginSdk.Logging;

namespace HomeSeer.PluginSdk
{
    internal sealed class HubStandIn : IHsController
    {
        private readonly string _root;
        private readonly int _port = 80;
        private readonly string _devicesFile;
        private readonly object _iniGate = new object();
        private readonly List<string[]> _pages = new List<string[]>();

        public HubStandIn(string root, string[] args)
        {
            _root = root;
            foreach (var arg in args ?? Array.Empty<string>())
            {
                if (arg.StartsWith("port=", StringComparison.OrdinalIgnoreCase))
                    _port = int.Parse(arg.Substring(5));
                else if (arg.StartsWith("devices=", StringComparison.OrdinalIgnoreCase))
                    _devicesFile = Path.GetFullPath(arg.Substring(8));
            }
        }

        public void WriteLog(ELogType logType, string message, string pluginName, string pluginId)
        {
            // HS4 keeps log entries in its own log, shown on its Log page; this stub only prints
            // them to the console, so tests capture them by swapping Console.Out.
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " HS4 " + logType + " [" + pluginName + "] " + message);
        }

        public void RegisterFeaturePage(string pluginId, string pageFile, string linkText)
        {
            lock (_pages)
                _pages.Add(new[] { pluginId, pageFile, linkText });
        }

        public string GetINISetting(string section, string key, string defaultValue, string fileName)
        {
            lock (_iniGate)
            {
                var lines = ReadIni(fileName);
                int i = FindKey(lines, section, key);
                return i < 0 ? defaultValue : lines[i].Substring(lines[i].IndexOf('=') + 1);
            }
        }

        public void SaveINISetting(string section, string key, string value, string fileName)
        {
            lock (_iniGate)
            {
                var lines = ReadIni(fileName);
                int i = FindKey(lines, section, key);
                if (i >= 0)
                {
                    lines[i] = key + "=" + value;
                }
                else
                {
                    int s = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
                    if (s < 0)
                    {
                        lines.Add("[" + section + "]");
                        s = lines.Count - 1;
                    }
                    lines.Insert(s + 1, key + "=" + value);
                }
                Directory.CreateDirectory(Path.Combine(_root, "Config"));
                File.WriteAllLines(IniPath(fileName), lines);
            }
        }

        private string IniPath(string fileName) => Path.Combine(_root, "Config", fileName);

        private List<string> ReadIni(string fileName)
        {
            return File.Exists(IniPath(fileName)) ? File.ReadAllLines(IniPath(fileName)).ToList() : new List<string>();
        }

        private static int FindKey(List<string> lines, string section, string key)
        {
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                if (t.StartsWith("["))
                    inSection = t.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
                else if (inSection && t.Contains('=') && t.Substring(0, t.IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>Serves http://127.0.0.1:port/ until Ctrl+C or SIGTERM.</summary>
        public void Serve(AbstractPlugin plugin)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
            listener.Start();
            WriteLog(ELogType.Info, "Web server at http://127.0.0.1:" + _port + "/ (Ctrl+C stops)", plugin.Name, plugin.Id);
            using var stop = new ManualResetEventSlim();
            ConsoleCancelEventHandler onCancel = (s, e) => { e.Cancel = true; stop.Set(); };
            Console.CancelKeyPress += onCancel;
            using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var ctx = await listener.GetContextAsync();
                    _ = Task.Run(() => Handle(plugin, ctx));
                }
            });
            stop.Wait();
            Console.CancelKeyPress -= onCancel;
            listener.Close();
        }

        private void Handle(AbstractPlugin plugin, HttpListenerContext ctx)
        {
            string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
            string type = "text/html; charset=utf-8";
            byte[] body;
            try
            {
                if (ctx.Request.HttpMethod == "POST" && path.StartsWith("/" + plugin.Id + "/"))
                {
                    string data = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    // The user is always "admin" with rights 0 here, where HS4 passes the name and
                    // rights of the web user who made the request.
                    body = Encoding.UTF8.GetBytes(plugin.PostBackProc(path.Substring(plugin.Id.Length + 2), data, "admin", 0) ?? "");
                    type = "text/plain; charset=utf-8";
                }
                else if (path == "/JSON" && ctx.Request.QueryString["request"] == "getstatus")
                {
                    // Answers getstatus with only a Devices array read from the devices= file, or
                    // an empty array without one, where HS4 builds the answer from the devices it
                    // currently holds.
                    string devices = _devicesFile == null ? "[]" : File.ReadAllText(_devicesFile);
                    body = Encoding.UTF8.GetBytes("{\"Devices\":" + devices + "}");
                    type = "application/json";
                }
                else if (path == "/")
                {
                    var links = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><title>HS4</title></head><body><h1>Feature pages</h1><ul>");
                    lock (_pages)
                        foreach (var p in _pages)
                            links.Append("<li><a href=\"/" + p[0] + "/" + p[1] + "\">" + WebUtility.HtmlEncode(p[0] + ": " + p[2]) + "</a></li>");
                    body = Encoding.UTF8.GetBytes(links.Append("</ul></body></html>").ToString());
                }
                else
                {
                    string file = Path.Combine(_root, "html", path.TrimStart('/'));
                    if (!File.Exists(file))
                    {
                        ctx.Response.StatusCode = 404;
                        body = Encoding.UTF8.GetBytes("Not found: " + path);
                    }
                    else
                    {
                        body = File.ReadAllBytes(file);
                        type = ContentType(file);
                    }
                }
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                body = Encoding.UTF8.GetBytes(ex.Message);
            }
            ctx.Response.ContentType = type;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        private static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".css": return "text/css";
                case ".js": return "text/javascript";
                case ".png": return "image/png";
                case ".json": return "application/json";
                default: return "text/html; charset=utf-8";
            }
        }
    }
}
