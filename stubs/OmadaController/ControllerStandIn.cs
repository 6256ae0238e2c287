/*
 * Stand-in for the network-switch controller that SOLNOTECOmada talks to; the real controller is
 * not served by any registry. It is a small HTTPS server on this machine (a self-signed
 * certificate made at start) that answers the paths the client calls, from the switches and ports
 * it is given: controller info, the client-credentials token (a wrong client id or secret is
 * rejected), sites, devices, the switch-ports search, the poe-setting and enable-setting PATCH and
 * the cable-test start. A port set by the client changes here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace OmadaStandIn
{
    /// <summary>
    /// Serves an imitation of the switch controller's open API over local HTTPS, built from
    /// in-memory switches. StandInSwitch.Make builds the ports and Start serves them. Tests read
    /// and change those same port objects through PortOf, while client requests change them under a
    /// lock on Switches.
    /// </summary>
    public class StandInPort
    {
        public int Number;
        public string Name = string.Empty;
        public bool Enabled = true;
        public bool Powered;
        public int CableTests;
    }

    public class StandInSwitch
    {
        public string Mac;
        public string Name;
        public string Model = "SG2210P";
        public string Ip;
        public List<StandInPort> Ports = new List<StandInPort>();

        /// <summary>A switch with ports 1..count, named "Port n", powered where powered says so.</summary>
        public static StandInSwitch Make(string mac, string name, string ip, int count, params int[] powered)
        {
            StandInSwitch result = new StandInSwitch { Mac = mac, Name = name, Ip = ip };
            for (int n = 1; n <= count; n++) result.Ports.Add(new StandInPort { Number = n, Name = "Port " + n, Powered = powered.Contains(n) });
            return result;
        }
    }

    public class ControllerStandIn : IDisposable
    {
        public const string ControllerId = "c0ffee00c0ffee00c0ffee00c0ffee00";
        public const string SiteId = "site0000000000000001";
        public readonly List<StandInSwitch> Switches;
        public int Port { get; private set; }

        private readonly string clientId;
        private readonly string clientSecret;
        private readonly HashSet<string> tokens = new HashSet<string>();
        private WebApplication app;

        private ControllerStandIn(string clientId, string clientSecret, List<StandInSwitch> switches)
        {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            Switches = switches;
        }

        /// <summary>Serves on host (a name or address of this machine) and port; port 0 picks a free one.</summary>
        public static ControllerStandIn Start(string host, int port, string clientId, string clientSecret, List<StandInSwitch> switches)
        {
            ControllerStandIn controller = new ControllerStandIn(clientId, clientSecret, switches);
            X509Certificate2 certificate = selfSigned(host);
            IPAddress address = Dns.GetHostAddresses(host).OrderBy(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 0 : 1).First();
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(address, port, l => l.UseHttps(certificate)));
            controller.app = builder.Build();
            controller.map();
            controller.app.StartAsync().GetAwaiter().GetResult();
            controller.Port = new Uri(controller.app.Urls.First()).Port;
            return controller;
        }

        public StandInPort PortOf(int switchIndex, int number)
        {
            lock (Switches) return Switches[switchIndex].Ports.First(p => p.Number == number);
        }

        public void Dispose()
        {
            app?.StopAsync().GetAwaiter().GetResult();
            app = null;
        }

        private static X509Certificate2 selfSigned(string host)
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(host);
                request.CertificateExtensions.Add(names.Build());
                using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
            }
        }

        private void map()
        {
            string sitePath = "/openapi/v2/" + ControllerId + "/sites/" + SiteId;
            app.MapGet("/api/info", () => answer(0, new JsonObject { ["omadacId"] = ControllerId, ["controllerVer"] = "5.15.0" }));
            app.MapPost("/openapi/authorize/token", async (HttpRequest request) =>
            {
                JsonNode body = await JsonNode.ParseAsync(request.Body);
                if ((string)body?["omadacId"] != ControllerId || (string)body?["client_id"] != clientId || (string)body?["client_secret"] != clientSecret)
                    return answer(-44106, null, "Invalid client credentials.");
                string token = Guid.NewGuid().ToString("N");
                lock (tokens) tokens.Add(token);
                return answer(0, new JsonObject { ["accessToken"] = token, ["tokenType"] = "bearer", ["expiresIn"] = 7200 });
            });
            app.Use(async (context, next) =>
            {
                string header = context.Request.Headers.Authorization.ToString();
                bool known;
                // A token issued here stays valid until the server stops, although the token
                // answer says it expires in 7200 seconds. The real controller stops accepting an
                // access token after its expiry time.
                lock (tokens) known = header.StartsWith("AccessToken=") && tokens.Contains(header.Substring(12));
                if (context.Request.Path.StartsWithSegments("/openapi/v2") && !known)
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsJsonAsync(answer(-44112, null, "The access token has expired."));
                    return;
                }
                await next();
            });
            app.MapGet("/openapi/v2/" + ControllerId + "/sites", (HttpRequest r) => page(r, new[] { new JsonObject { ["id"] = SiteId, ["name"] = "Default" } }));
            app.MapGet(sitePath + "/devices", (HttpRequest r) => page(r, snapshot(s => new[] { new JsonObject
            {
                ["mac"] = s.Mac, ["name"] = s.Name, ["type"] = "switch", ["deviceType"] = "switch", ["model"] = s.Model, ["showModel"] = s.Model,
                ["ip"] = s.Ip, ["sn"] = "SN" + s.Mac.Replace("-", ""), ["fwVersion"] = "1.0.0", ["operationStatus"] = 1
            } })));
            app.MapGet(sitePath + "/switch-ports/_search", (HttpRequest r) => page(r, snapshot(s => s.Ports.Select(p => new JsonObject
            {
                ["switchMac"] = s.Mac, ["switchName"] = s.Name, ["port"] = p.Number, ["name"] = p.Name, ["poe"] = 1, ["inUse"] = p.Powered ? 1 : 0,
                ["poePower"] = p.Powered ? 4.5 : 0.0, ["availMaxCls"] = "class4",
                ["pePlus"] = new JsonObject { ["inUse"] = p.Powered, ["portStatus"] = p.Enabled ? 1 : 0, ["poePower"] = p.Powered ? 4.5 : 0.0 }
            }))));
            app.MapMethods(sitePath + "/switches/{mac}/ports/{number:int}/poe-setting", new[] { "PATCH" }, async (string mac, int number, HttpRequest request) =>
            {
                JsonNode body = await JsonNode.ParseAsync(request.Body);
                return withPort(mac, number, p =>
                {
                    if (!p.Enabled) return answer(-39737, null, "The port is disabled.");
                    p.Powered = (int)body["poe"] == 1;
                    return answer(0, null);
                });
            });
            app.MapMethods(sitePath + "/switches/{mac}/ports/{number:int}/enable-setting", new[] { "PATCH" }, async (string mac, int number, HttpRequest request) =>
            {
                JsonNode body = await JsonNode.ParseAsync(request.Body);
                return withPort(mac, number, p => { p.Enabled = (bool)body["enable"]; return answer(0, null); });
            });
            app.MapPost(sitePath + "/switches/{mac}/cable-test-actions/_start", async (string mac, HttpRequest request) =>
            {
                JsonNode body = await JsonNode.ParseAsync(request.Body);
                JsonObject result = null;
                foreach (JsonNode number in body["ports"].AsArray())
                {
                    // Here a cable test only counts up CableTests for each listed port and answers
                    // at once. The real controller runs the cable test on the switch itself.
                    result = withPort(mac, (int)number, p => { p.CableTests++; return answer(0, null); });
                    if ((int)result["errorCode"] != 0) break;
                }
                return result ?? answer(-1, null, "No ports.");
            });
        }

        private JsonObject withPort(string mac, int number, Func<StandInPort, JsonObject> change)
        {
            lock (Switches)
            {
                StandInPort port = Switches.FirstOrDefault(s => string.Equals(s.Mac, mac, StringComparison.OrdinalIgnoreCase))?.Ports.FirstOrDefault(p => p.Number == number);
                return port == null ? answer(-1001, null, "No such port.") : change(port);
            }
        }

        private List<JsonObject> snapshot(Func<StandInSwitch, IEnumerable<JsonObject>> rows)
        {
            lock (Switches) return Switches.SelectMany(rows).ToList();
        }

        private static JsonObject page(HttpRequest request, IEnumerable<JsonObject> rows)
        {
            int number = int.TryParse(request.Query["page"], out int p) ? Math.Max(1, p) : 1;
            int size = int.TryParse(request.Query["pageSize"], out int s) ? Math.Max(1, s) : 10;
            List<JsonObject> all = rows.ToList();
            return answer(0, new JsonObject
            {
                ["totalRows"] = all.Count, ["currentPage"] = number, ["currentSize"] = size,
                ["data"] = new JsonArray(all.Skip((number - 1) * size).Take(size).ToArray<JsonNode>())
            });
        }

        private static JsonObject answer(int errorCode, JsonObject result, string message = "Success.")
        {
            return new JsonObject { ["errorCode"] = errorCode, ["msg"] = message, ["result"] = result };
        }
    }
}
