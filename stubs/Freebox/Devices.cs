// Stands in for the Freebox Server (api_version), the Freebox Players (remote_control over HTTP, _hid._udp by mDNS) and the content host (https static files).
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Makaretu.Dns;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace Freebox
{
    public sealed class Devices : IDisposable
    {
        const string ApiVersion = "{\"uid\":\"0123456789abcdef0123456789abcdef\",\"device_name\":\"Freebox Server\",\"api_version\":\"8.0\",\"api_base_url\":\"/api/\",\"device_type\":\"FreeboxServer1,1\"}";

        public List<string> Keys { get; } = new List<string>();
        WebApplication web;
        MulticastService mdns;
        ServiceDiscovery discovery;

        public static Devices Start(bool server, IEnumerable<(string name, string code)> players, string contentDir)
        {
            var list = players.ToList();
            var devices = new Devices();
            if (server || list.Count > 0 || contentDir != null)
            {
                var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
                builder.Logging.ClearProviders();
                builder.WebHost.ConfigureKestrel(k =>
                {
                    if (server || list.Count > 0) k.Listen(IPAddress.Loopback, 80);
                    if (contentDir != null) k.Listen(IPAddress.Loopback, 443, o => o.UseHttps(X509Certificate2.CreateFromPemFile(
                        Environment.GetEnvironmentVariable("CONTENT_CERT"), Environment.GetEnvironmentVariable("CONTENT_KEY"))));
                });
                var app = builder.Build();
                if (contentDir != null)
                    app.MapWhen(c => c.Request.IsHttps && c.Request.Host.Host == "content.example",
                        b => b.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(contentDir)) }));
                app.Run(c => devices.Answer(c, server, list));
                app.StartAsync().GetAwaiter().GetResult();
                devices.web = app;
            }
            if (list.Count > 0)
            {
                devices.mdns = new MulticastService { IgnoreDuplicateMessages = false };
                // Makaretu multicasts an identical answer at most once a second (RFC 6762 6); the app asks twice within that, so answer every query.
                ((RecentMessages)typeof(MulticastService).GetField("sentMessages", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(devices.mdns)).Interval = TimeSpan.Zero;
                devices.discovery = new ServiceDiscovery(devices.mdns);
                for (int i = 0; i < list.Count; i++)
                    devices.discovery.Advertise(new ServiceProfile(list[i].name, "_hid._udp", (ushort)(24322 + i), new[] { IPAddress.Parse("127.0.0." + (i + 2)) }));
                devices.mdns.Start();
            }
            return devices;
        }

        Task Answer(HttpContext c, bool server, List<(string name, string code)> players)
        {
            var host = c.Request.Host.Host;
            var path = c.Request.Path.Value;
            if (host == "mafreebox.freebox.fr" && path == "/api_version" && server && HttpMethods.IsGet(c.Request.Method))
            {
                c.Response.ContentType = "application/json";
                return c.Response.WriteAsync(ApiVersion);
            }
            var q = c.Request.Query;
            if (host.StartsWith("hd") && host.EndsWith(".freebox.fr") && path == "/pub/remote_control" && int.TryParse(host[2..^11], out int n))
            {
                c.Response.StatusCode = n < 1 || n > players.Count ? 404 : players[n - 1].code == q["code"] ? 200 : 403;
                var line = $"hd{n} key={q["key"]} long={q["long"]} code={q["code"]} -> {c.Response.StatusCode}";
                lock (Keys) Keys.Add(line);
                Console.WriteLine(line);
                return Task.CompletedTask;
            }
            // Every other path gets 404 here, including the API under /api/ that a real Freebox
            // Server answers.
            c.Response.StatusCode = 404;
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            if (discovery != null) { discovery.Unadvertise(); discovery.Dispose(); mdns.Dispose(); discovery = null; }
            if (web != null) { web.StopAsync().GetAwaiter().GetResult(); ((IDisposable)web).Dispose(); web = null; }
        }
    }
}
