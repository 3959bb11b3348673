// Stand-in for the sing-box VPN core, for machines where the real core can't run (it creates a
// TUN adapter and rewrites the system routes). It only reads the config the app writes and
// answers the Clash API for the "proxy" urltest group; it makes no tunnel, opens no outbound
// connection and routes nothing.
//
// Usage: sing-box.exe run -c CONFIG [-D DIR]   (DIR is accepted and ignored)
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string? configPath = null;
if (args.Length == 0 || args[0] != "run")
    return Fail("usage: sing-box.exe run -c CONFIG [-D DIR]");
for (var i = 1; i < args.Length; i++)
{
    if (args[i] is "-c" or "--config" && i + 1 < args.Length) configPath = args[++i];
    else if (args[i] is "-D" or "--directory" && i + 1 < args.Length) i++;
    else return Fail($"unknown argument: {args[i]}");
}
if (configPath is null)
    return Fail("missing -c CONFIG");

JsonNode? config;
try
{
    config = JsonNode.Parse(File.ReadAllText(configPath));
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
{
    return Fail($"cannot read config {configPath}: {ex.Message}");
}

var group = (config?["outbounds"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(o =>
    o["type"]?.GetValueKind() == JsonValueKind.String && (string?)o["type"] == "urltest" &&
    o["tag"]?.GetValueKind() == JsonValueKind.String && (string?)o["tag"] == "proxy");
if (group is null)
    return Fail("config has no urltest outbound tagged \"proxy\"");
var members = (group["outbounds"] as JsonArray)?.Select(n => n?.GetValueKind() == JsonValueKind.String ? (string?)n : null)
    .OfType<string>().ToList() ?? [];

var stop = new CancellationTokenSource();
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });
using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Cancel(); });

var api = config?["experimental"]?["clash_api"] as JsonObject;
var controller = api?["external_controller"]?.ToString();
HttpListener? listener = null;
if (controller is not null)
{
    // Always bind loopback, whatever host the config names; only the port is taken from it.
    if (!int.TryParse(controller[(controller.LastIndexOf(':') + 1)..], out var port) || port is < 1 or > 65535)
        return Fail($"bad clash_api.external_controller: {controller}");
    var secret = api?["secret"]?.ToString() ?? "";
    listener = new HttpListener();
    listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    try { listener.Start(); }
    catch (Exception ex) when (ex is HttpListenerException or SocketException) { return Fail($"cannot listen on 127.0.0.1:{port}: {ex.Message}"); }
    _ = Task.Run(() => Serve(listener, secret, members));
    controller = $"127.0.0.1:{port}";
}

Console.WriteLine($"sing-box stand-in: started, {members.Count} outbounds in proxy group, " +
    (listener is null ? "no Clash API" : $"Clash API on {controller}"));
Console.Out.Flush();

try { await Task.Delay(Timeout.Infinite, stop.Token); } catch (OperationCanceledException) { }
listener?.Close();
Console.WriteLine("sing-box stand-in: stopped");
return 0;

static async Task Serve(HttpListener listener, string secret, List<string> members)
{
    while (listener.IsListening)
    {
        HttpListenerContext ctx;
        try { ctx = await listener.GetContextAsync(); }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }

        // Unlike sing-box, whose urltest group reports in "now" the member its latency tests
        // picked and adds fields such as history, this stub always reports the first listed member
        // and gives only name, type, now and all; it also answers 404 to every other Clash API
        // path, such as /proxies or /version, which sing-box serves.
        var (status, body) = secret.Length > 0 && ctx.Request.Headers["Authorization"] != $"Bearer {secret}"
            ? (401, new JsonObject { ["message"] = "Unauthorized" })
            : ctx.Request.HttpMethod == "GET" && ctx.Request.Url?.AbsolutePath.TrimEnd('/') == "/proxies/proxy"
                ? (200, new JsonObject
                {
                    ["name"] = "proxy",
                    ["type"] = "URLTest",
                    ["now"] = members.FirstOrDefault() ?? "",
                    ["all"] = new JsonArray(members.Select(m => (JsonNode)JsonValue.Create(m)).ToArray()),
                })
                : (404, new JsonObject { ["message"] = "Resource not found" });
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        try { await ctx.Response.OutputStream.WriteAsync(bytes); ctx.Response.Close(); }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException) { }
    }
}

static int Fail(string message)
{
    Console.Error.WriteLine($"sing-box stand-in: {message}");
    return 1;
}
