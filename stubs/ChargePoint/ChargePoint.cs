// Stand-in for a charge point's HTTP/JSON API, not the device itself. One instance is one device
// with its state in memory; it serves only the requests the project's code makes, in the shapes
// its callers parse (Network.cs and both NorraLia.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ChargePointStandIn
{
    /// <summary>
    /// A charge point with one password, listening on one address and port only.
    /// </summary>
    public class ChargePoint
    {
        private const string FirmwareVersion = "5.22.3-12345-standin";
        private const string StartPage = "/web/index.html";

        private readonly HttpListener _listener = new();
        private readonly object _lock = new();
        private readonly string _serial;
        private readonly string _password;
        private readonly HashSet<string> _sessions = new();
        private readonly List<string> _whitelist = new() { "04A1B2C3D4" };
        private readonly List<string> _requestLog = new();
        private readonly List<(int Connector, string Row)> _chargingSessions = new();
        private readonly JsonObject _settings;
        private string _token = "";
        private bool _rebootRequired;
        private string _fwFile = "";
        private int _fwPos;
        private int _fwTotal;

        /// <summary>
        /// Starts with default settings, one whitelisted tag and a few finished charging sessions.
        /// </summary>
        public ChargePoint(string address, int port, string serial, string password)
        {
            _serial = serial;
            _password = password;
            _listener.Prefixes.Add("http://" + address + ":" + port + "/");

            _settings = JsonNode.Parse("""
                {"groups":[
                 {"key":"authorization","label":"Authorization","sub_groups":[
                  {"key":"rfid","label":"RFID","fields":[
                   {"key":"AuthorizationMode_custom","label":"Authorization mode","type":"enum","mode":"rw","value":1,
                    "options":[{"value":0,"label":"Free charging"},{"value":1,"label":"Local whitelist"}]}]}]},
                 {"key":"charging","label":"Charging","sub_groups":[
                  {"key":"limits","label":"Current limits","fields":[
                   {"key":"OperatorCurrentLimit_vehicleif","label":"Operator current limit","type":"int","mode":"rw","value":16},
                   {"key":"OperatorCurrentLimit_vehicleif_2","label":"Operator current limit (Connector 2)","type":"int","mode":"rw","value":16}]}]},
                 {"key":"system","label":"System","sub_groups":[
                  {"key":"identification","label":"Identification","fields":[
                   {"key":"ChargePointName_custom","label":"Charge point name","type":"string","mode":"rw","value":"Charge point"},
                   {"key":"SerialNumberROManufacturer_custom","label":"Serial number","type":"string","mode":"r","value":""}]}]}]}
                """)!.AsObject();
            Field("SerialNumberROManufacturer_custom")!["value"] = serial;

            DateTime day = DateTime.Today;
            _chargingSessions.Add((1, "1;" + day.AddDays(-2).ToString("yyyy-MM-dd") + ";08:15:00;01:30:00;11040;04A1B2C3D4"));
            _chargingSessions.Add((1, "2;" + day.AddDays(-1).ToString("yyyy-MM-dd") + ";17:40:00;02:05:00;15320;04A1B2C3D4"));
            _chargingSessions.Add((2, "1;" + day.AddDays(-1).ToString("yyyy-MM-dd") + ";12:00:00;00:45:00;5210;04A1B2C3D4"));
        }

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(ListenAsync);
        }

        public void Stop()
        {
            _listener.Close();
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            byte[] body;
            using (MemoryStream ms = new())
            {
                request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }

            int status;
            string contentType;
            byte[] reply;
            lock (_lock)
            {
                bool loggedIn = _sessions.Contains(request.Headers["Authorization"] ?? "");
                try
                {
                    (status, contentType, reply) = Answer(request, body, loggedIn);
                }
                catch (Exception)
                {
                    (status, contentType, reply) = Text(400, "text/plain", "Bad request");
                }
                _requestLog.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + request.HttpMethod + " " + request.RawUrl + " " + status);
            }

            context.Response.StatusCode = status;
            if (status == 302)
                context.Response.RedirectLocation = StartPage;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply);
            context.Response.Close();
        }

        /// <summary>
        /// Runs under the lock, so each request sees and leaves a consistent state.
        /// </summary>
        private (int, string, byte[]) Answer(HttpListenerRequest request, byte[] body, bool loggedIn)
        {
            string path = request.Url!.AbsolutePath;
            string method = request.HttpMethod;

            // The root page redirects to the web interface's start page in a nested path.
            if (method == "GET" && path == "/")
                return Text(302, "text/html", "");
            if (method == "GET" && path == StartPage)
                return Text(200, "text/html", "<!DOCTYPE html><html><body>Charge point " + _serial + "</body></html>");
            if (method == "GET" && path == "/json/dashboard.json")
                return Json(loggedIn ? Dashboard() : new JsonObject { ["logged_in"] = false, ["manufacturerSerial"] = _serial });
            if (method == "GET" && path == "/json/login")
            {
                _token = RandomHex(16);
                return Text(200, "application/json", "{\"token\": \"" + _token + "\"}");
            }
            if (method == "POST" && path == "/json/login")
                return Login(Encoding.UTF8.GetString(body));
            if (method == "GET" && path == "/json/settings.json")
            {
                if (!loggedIn)
                    return Json(new JsonObject { ["logged_in"] = false });
                return Json(new JsonObject
                {
                    ["name"] = "settings",
                    ["result"] = new JsonObject { ["reboot_required"] = _rebootRequired },
                    ["groups"] = _settings["groups"]!.DeepClone()
                });
            }

            if (!loggedIn)
                return Text(401, "text/plain", "Unauthorized");

            switch (method + " " + path)
            {
                case "POST /json/settings.json":
                    return Json(ChangeSettings(Encoding.UTF8.GetString(body)));
                case "GET /json/whitelist.json":
                    return Json(new JsonObject { ["type"] = "local", ["tags"] = new JsonArray(_whitelist.Select(t => (JsonNode?)t).ToArray()) });
                case "POST /json/whitelist.json":
                    return Json(ChangeWhitelist(Encoding.UTF8.GetString(body)));
                case "GET /export/csv":
                    string connector = request.QueryString["connector"] ?? "";
                    string csv = "Session Number;Start Date;Start Time;Duration;Energy [Wh];RFID-Tag\r\n";
                    foreach ((int _, string row) in _chargingSessions.Where(s => s.Connector.ToString() == connector))
                        csv += row + "\r\n";
                    return Text(200, "text/csv", csv);
                case "GET /export/logs":
                    return (200, "application/zip", ZipOfRequestLog());
                case "POST /firmware/update":
                    return Json(FirmwareUpload(request.ContentType ?? "", body));
                case "GET /firmware/status":
                    return Json(FirmwareStatus());
            }
            return Text(404, "text/plain", "Not found");
        }

        private JsonObject Dashboard()
        {
            string limit1 = Field("OperatorCurrentLimit_vehicleif")!["value"]!.ToJsonString() + " A";
            string limit2 = Field("OperatorCurrentLimit_vehicleif_2")!["value"]!.ToJsonString() + " A";
            JsonObject meterTable = new()
            {
                ["fields"] = new JsonArray(Item("c1", "Name"), Item("c2", "Connector 1"), Item("c3", "Connector 2")),
                ["items"] = new JsonArray(
                    new JsonObject { ["key"] = "PowerInWatt_meter", ["c1"] = "Power", ["c2"] = "Total: 0 [W]", ["c3"] = "Total: 0 [W]" },
                    new JsonObject { ["key"] = "OcppMeterCurrent_meter", ["c1"] = "Current", ["c2"] = "0.0 A", ["c3"] = "0.0 A" })
            };
            return new JsonObject
            {
                ["name"] = "dashboard",
                ["groups"] = new JsonArray(
                    Group("system", "System",
                        Item("AppVersion_mon", "Firmware version", FirmwareVersion),
                        Item("SerialNumberROManufacturer_custom", "Serial number", _serial)),
                    Group("vehicle", "Vehicle interface",
                        Item("Type2StateConnector1_vehicleif", "Connector state", "A, no vehicle connected"),
                        Item("Type2StateConnector1_vehicleif_2", "Connector state (Connector 2)", "A, no vehicle connected"),
                        Item("ErrorsList_custom", "Errors", "No errors"),
                        Item("ErrorsList_custom_2", "Errors (Connector 2)", "No errors"),
                        Item("SignaledCurrentLimit_vehicleif", "Signaled current limit", limit1),
                        Item("SignaledCurrentLimit_vehicleif_2", "Signaled current limit (Connector 2)", limit2),
                        Item("OcppMeterCurrent_meter", "Current", "0.0 A"),
                        Item("OcppMeterCurrent_meter_2", "Current (Connector 2)", "0.0 A")),
                    Group("meter", "Meter", Item("FirstMeterTable_meter", "Meter values", meterTable)))
            };
        }

        private (int, string, byte[]) Login(string body)
        {
            string given = JsonNode.Parse(body)?["password"]?.GetValue<string>() ?? "";
            string expected = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(_password + _token)));
            if (given != expected)
                return Json(new JsonObject { ["logged_in"] = false });

            string id = RandomHex(16);
            _sessions.Add(id);
            return Json(new JsonObject { ["logged_in"] = true, ["session"] = new JsonObject { ["id"] = id } });
        }

        /// <summary>
        /// A reboot request ends every session. Otherwise each value must fit its writable field,
        /// or nothing is stored; every change but a current limit needs a reboot.
        /// </summary>
        private JsonObject ChangeSettings(string body)
        {
            JsonNode request = JsonNode.Parse(body)!;
            if (request["reboot_requested"]?.GetValue<bool>() == true)
            {
                _sessions.Clear();
                _rebootRequired = false;
                return new JsonObject { ["rebooting"] = true, ["success"] = true };
            }

            List<(JsonObject, JsonNode)> changes = new();
            foreach (JsonNode? param in request["params"]!.AsArray())
            {
                JsonObject? field = Field(param!["key"]!.GetValue<string>());
                JsonNode? value = param["value"];
                if (field == null || value == null || !field["mode"]!.GetValue<string>().Contains('w') || !Fits(field, value))
                    return new JsonObject { ["success"] = false };
                changes.Add((field, value.DeepClone()));
            }
            foreach ((JsonObject field, JsonNode value) in changes)
            {
                field["value"] = value;
                if (!field["key"]!.GetValue<string>().StartsWith("OperatorCurrentLimit"))
                    _rebootRequired = true;
            }
            return new JsonObject { ["result"] = new JsonObject { ["reboot_required"] = _rebootRequired }, ["success"] = true };
        }

        private static bool Fits(JsonObject field, JsonNode value)
        {
            JsonValueKind kind = value.GetValueKind();
            switch (field["type"]!.GetValue<string>())
            {
                case "int":
                    return kind == JsonValueKind.Number && value.AsValue().TryGetValue(out int _);
                case "enum":
                    return kind == JsonValueKind.Number && field["options"]!.AsArray().Any(o => o!["value"]!.GetValue<int>() == value.GetValue<int>());
                default:
                    return kind == JsonValueKind.String;
            }
        }

        private JsonObject ChangeWhitelist(string body)
        {
            JsonNode request = JsonNode.Parse(body, documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true })!;
            switch (request["command"]?.GetValue<string>())
            {
                case "clear":
                    _whitelist.Clear();
                    break;
                case "add":
                    foreach (JsonNode? tag in request["tags"]!.AsArray())
                    {
                        if (!_whitelist.Contains(tag!.GetValue<string>()))
                            _whitelist.Add(tag.GetValue<string>());
                    }
                    break;
                default:
                    return new JsonObject { ["success"] = false };
            }
            return new JsonObject { ["success"] = true };
        }

        private byte[] ZipOfRequestLog()
        {
            using MemoryStream ms = new();
            using (ZipArchive zip = new(ms, ZipArchiveMode.Create))
            {
                using StreamWriter writer = new(zip.CreateEntry("requests.log").Open());
                foreach (string line in _requestLog)
                    writer.WriteLine(line);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Records the file of the multipart field firmwareFile and starts installing it.
        /// </summary>
        private JsonObject FirmwareUpload(string contentType, byte[] body)
        {
            string boundary = Regex.Match(contentType, "boundary=(.+)").Groups[1].Value;
            // Latin-1 keeps one character per byte, so lengths in the text are lengths in bytes.
            string text = Encoding.Latin1.GetString(body);
            foreach (string part in text.Split("--" + boundary))
            {
                int headerEnd = part.IndexOf("\r\n\r\n");
                if (headerEnd < 0 || !part.Substring(0, headerEnd).Contains("name=\"firmwareFile\""))
                    continue;
                _fwFile = Regex.Match(part.Substring(0, headerEnd), "filename=\"(.*?)\"").Groups[1].Value;
                _fwTotal = part.Length - headerEnd - 4 - 2;
                _fwPos = 0;
                return new JsonObject { ["success"] = true };
            }
            return new JsonObject { ["success"] = false };
        }

        /// <summary>
        /// Each poll installs another quarter of the file, until state 1 reports it finished.
        /// </summary>
        private JsonObject FirmwareStatus()
        {
            if (_fwFile == "")
                return new JsonObject { ["state"] = 0, ["label"] = "No update", ["currentPos"] = 0, ["total"] = 0, ["rebooting"] = false };

            _fwPos = Math.Min(_fwTotal, _fwPos + Math.Max(1, _fwTotal / 4));
            bool done = _fwPos >= _fwTotal;
            return new JsonObject
            {
                ["state"] = done ? 1 : 0,
                ["label"] = done ? "Update with " + _fwFile + " finished" : "Installing " + _fwFile + ": " + (100L * _fwPos / _fwTotal) + " %",
                ["currentPos"] = _fwPos,
                ["total"] = _fwTotal,
                ["rebooting"] = false
            };
        }

        private JsonObject? Field(string key)
        {
            return _settings["groups"]!.AsArray()
                .SelectMany(g => g!["sub_groups"]!.AsArray())
                .SelectMany(s => s!["fields"]!.AsArray())
                .Select(f => f!.AsObject())
                .FirstOrDefault(f => f["key"]!.GetValue<string>() == key);
        }

        private static JsonObject Group(string key, string label, params JsonObject[] fields)
        {
            return new JsonObject { ["key"] = key, ["label"] = label, ["fields"] = new JsonArray(fields) };
        }

        private static JsonObject Item(string key, string label, JsonNode? value = null)
        {
            JsonObject item = new() { ["key"] = key, ["label"] = label };
            if (value != null)
                item["value"] = value;
            return item;
        }

        private static string RandomHex(int bytes)
        {
            return Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
        }

        private static (int, string, byte[]) Json(JsonObject reply)
        {
            return Text(200, "application/json", reply.ToJsonString());
        }

        private static (int, string, byte[]) Text(int status, string contentType, string text)
        {
            return (status, contentType, Encoding.UTF8.GetBytes(text));
        }
    }
}
