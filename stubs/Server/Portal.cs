// Stand-in for the portal server that the app talks to (registration, OAuth sign-in, the MobileApi JSON
// methods, the web pages and files the app shows or downloads) and for its UDP telemetry listener, with a route for
// the portal's operator (device events for a client).
// It binds only 127.0.0.1, keeps all state in memory and computes every answer from what it was sent.
// `dotnet run --project stubs/Server` serves HTTP on 127.0.0.1:5080 and UDP on 127.0.0.1:8800;
// tests call Portal.Start(0, 0) for free ports.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PortalServer
{
    public static class Portal
    {
        public static void Main(string[] args)
        {
            using (var portal = Start(5080, 8800))
            {
                Console.WriteLine($"Portal stand-in: HTTP {portal.Address}, UDP 127.0.0.1:{portal.UdpPort}. Ctrl+C stops.");
                portal.WaitForShutdown();
            }
        }

        /// <summary>Starts the HTTP server and the UDP listener on 127.0.0.1; a port of 0 takes a free one.</summary>
        public static PortalHost Start(int httpPort, int udpPort)
        {
            var state = new PortalState(AppContext.BaseDirectory);
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, httpPort));
            var app = builder.Build();
            Map(app, state);
            app.StartAsync().GetAwaiter().GetResult();
            var bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            return new PortalHost(app, new Uri(bound).Port, new UdpListener(state, udpPort), state);
        }

        static void Map(WebApplication app, PortalState state)
        {
            app.MapPost("/oauth/token", async (HttpContext ctx) =>
            {
                var form = await ctx.Request.ReadFormAsync();
                var reply = state.Token(form["grant_type"], form["username"], form["password"], form["refresh_token"], form["client_id"], form["client_secret"]);
                return reply == null ? Json(new { error = "invalid_grant" }, 401) : Json(reply);
            });
            app.MapPost("/MobileApi/{method}", async (HttpContext ctx, string method) =>
            {
                if (ctx.Request.HasFormContentType)
                {
                    var form = await ctx.Request.ReadFormAsync();
                    return Json(state.FormCall(method, name => form[name].ToString()));
                }
                string body;
                using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync();
                }
                var (status, reply) = state.JsonCall(method, ctx.Request.Headers.Authorization.ToString(), body);
                return Json(reply, status);
            });
            app.MapGet("/MobileApi/GetTripScoreAndPoints/{key}", (string key) => Html(state.TripPage(key)));
            app.MapGet("/MobileApi/GetDriverFeedback/{key}", (string key) => Html(state.FeedbackPage(key)));
            app.MapGet("/MobileApi/GetImageForTrip/{clientId}/{tripId}", (string clientId, string tripId) =>
            {
                var png = state.TripImage(clientId, tripId);
                return png == null ? Results.NotFound() : Results.Bytes(png, "image/png");
            });
            app.MapGet("/mobile_content/achievements/{type}/{file}", (string type, string file) =>
            {
                // {value}_on.png or {value}_off.png: blank placeholders, white when reached, grey when not.
                var parts = file.Split('_');
                if (parts.Length != 2 || !int.TryParse(parts[0], out _) || (parts[1] != "on.png" && parts[1] != "off.png"))
                    return Results.NotFound();
                return Results.Bytes(Content.BlankPng(64, parts[1] == "on.png" ? (byte)255 : (byte)200), "image/png");
            });
            // The operator's side (the server listens on loopback only): ClientId and Type (RequestLogFiles or ReOrientationRequest) as form fields.
            app.MapPost("/StandIn/DeviceEvent", async (HttpContext ctx) =>
            {
                var form = await ctx.Request.ReadFormAsync();
                return state.QueueDeviceEvent(form["ClientId"], form["Type"]) ? Json(new { Result = "Ok" }) : Json(new { Result = "NOk", Reason = "UnknownClientOrType" }, 400);
            });
            app.MapGet("/MobileApi/DownloadDongleFirmware", () => Results.Bytes(state.Firmware.Zip(), "application/zip", state.Firmware.BuildId + ".zip"));
        }

        static IResult Json(object value, int status = 200)
        {
            return Results.Text(System.Text.Json.JsonSerializer.Serialize(value), "application/json", Encoding.UTF8, status);
        }

        static IResult Html(string page)
        {
            return page == null ? Results.NotFound() : Results.Text(page, "text/html", Encoding.UTF8);
        }
    }

    /// <summary>A running portal: its bound ports and state; disposing stops it.</summary>
    public sealed class PortalHost : IDisposable
    {
        readonly WebApplication app;
        readonly UdpListener udp;

        internal PortalHost(WebApplication app, int httpPort, UdpListener udp, PortalState state)
        {
            this.app = app;
            this.udp = udp;
            HttpPort = httpPort;
            State = state;
        }

        public int HttpPort { get; }
        public int UdpPort => udp.Port;
        /// <summary>The value for the app's Settings.ServerAddress.</summary>
        public string Address => "http://127.0.0.1:" + HttpPort;
        public PortalState State { get; }

        public void WaitForShutdown()
        {
            app.WaitForShutdown();
        }

        public void Dispose()
        {
            udp.Dispose();
            app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
        }
    }

    /// <summary>Logs every datagram and answers it "Ok".</summary>
    sealed class UdpListener : IDisposable
    {
        readonly UdpClient client;
        readonly CancellationTokenSource stop = new CancellationTokenSource();

        internal UdpListener(PortalState state, int port)
        {
            client = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)client.Client.LocalEndPoint).Port;
            Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    try
                    {
                        var received = await client.ReceiveAsync(stop.Token);
                        state.Udp(received.RemoteEndPoint, Encoding.UTF8.GetString(received.Buffer));
                        await client.SendAsync(Encoding.UTF8.GetBytes("Ok"), received.RemoteEndPoint, stop.Token);
                    }
                    catch (OperationCanceledException) { }
                    catch (ObjectDisposedException) { }
                    catch (SocketException) { }
                }
            });
        }

        internal int Port { get; }

        public void Dispose()
        {
            stop.Cancel();
            client.Dispose();
        }
    }
}
