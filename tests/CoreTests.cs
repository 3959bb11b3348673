/*
 * Tests the core process from start to exit, using the sample nodes and requests defined here and
 * a Clash API port on loopback. Sample builds the requests, finds free ports and polls for
 * conditions. CoreTests starts a core from a built config and watches its selected line through
 * GroupMonitor. Each core is then stopped with Dispose or killed from outside, and only the kill
 * may raise ExitedUnexpectedly. A config the core refuses must fail Start with the core's message,
 * and TunnelService.Start without the service must leave the tunnel stopped with LastError set.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Sylavia.Service;
using Sylavia.Shared;
using Sylavia.Tunnel;
using Xunit;

namespace Sylavia.Tests;

/// <summary>Nodes and requests shaped like the ones the stand-in server hands out.</summary>
static class Sample
{
    /// <summary>
    /// Every sample node shares this id, and the tunnel test reuses it for the saved device.
    /// </summary>
    public const string Uuid = "11111111-2222-3333-4444-555555555555";

    /// <summary>
    /// The three nodes cover the protocols the config builder is tested with: REALITY over vless,
    /// hysteria2 with a pinned certificate, and vless over ws.
    /// </summary>
    public static NodeConfig Reality => new("tokyo-reality", "tokyo-1", "vless-reality", "tokyo-1.sylavia.example", 443, Uuid,
        Flow: "xtls-rprx-vision",
        Tls: new(ServerName: "www.sylavia.example", Fingerprint: "chrome", Reality: new("c3RhbmQtaW4tcmVhbGl0eQ", "0123abcd")));
    public static NodeConfig Hysteria => new("hongkong-hy2", "hongkong-1", "hysteria2", "hongkong-1.sylavia.example", 8443, Uuid,
        Tls: new(ServerName: "hongkong-1.sylavia.example", CertificatePem: "-----BEGIN CERTIFICATE-----\nU3lsYXZpYQ\n-----END CERTIFICATE-----"));
    public static NodeConfig Ws => new("singapore-ws", "singapore-1", "vless-ws", "singapore-1.sylavia.example", 443, Uuid,
        Tls: new(ServerName: "cdn.sylavia.example"), Transport: new("ws", "/ws", "cdn.sylavia.example"));

    /// <summary>
    /// Order matters because the builder tags nodes by their index in this list, so Reality is
    /// node-0, Hysteria node-1 and Ws node-2.
    /// </summary>
    public static List<NodeConfig> Nodes => [Reality, Hysteria, Ws];

    /// <summary>
    /// ToHexString gives uppercase hex, which the request check needs: RuleTests shows that a
    /// lowercased secret is refused.
    /// </summary>
    public static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// When it is on, the API proxy takes the port after the Clash port and gets its own two
    /// secrets, because a proxy on the Clash port itself fails validation.
    /// </summary>
    public static CoreStartRequest Request(int clashPort, bool apiProxy = true) => new(
        Nodes, DomainRouting: true, OnlyProtocol: null, LogEnabled: false, AppProcessName: "Sylavia.exe",
        ApiHosts: ["api.sylavia.example"], CdnEdgeIps: null,
        ClashApi: new(clashPort, Secret()),
        ApiProxy: apiProxy ? new(clashPort + 1, Secret(), Secret()) : null);

    public static int FreePort()
    {
        // Binding port 0 lets the OS pick a free loopback port, which is read and released for the
        // caller.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Polls every 50 ms until the condition holds or the deadline passes, then checks once more,
    /// so a condition met at the last moment still counts; on timeout it returns false rather than
    /// throwing.
    /// </summary>
    public static async Task<bool> Until(Func<bool> condition, double seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(50);
        return condition();
    }
}

/// <summary>The core's life: started from a built config, watched through its Clash API, stopped
/// on purpose or ended from outside. Runs the sing-box stand-in, never a real core.</summary>
public class CoreTests
{
    [Fact]
    public async Task CoreStartsReportsItsLineAndStopsWhenDisposed()
    {
        var request = Sample.Request(Sample.FreePort());
        var core = await CoreProcess.Start(request.BuildConfig(), false);
        var unexpected = false;
        // Only a kill from outside should set this; Dispose must not.
        core.ExitedUnexpectedly += _ => unexpected = true;
        var monitor = new GroupMonitor(request.ClashApi);
        try
        {
            monitor.Start();
            Assert.True(await Sample.Until(() => GroupMonitor.CurrentLine == "node-0-tokyo-1-vless-reality"),
                $"current line: {GroupMonitor.CurrentLine}");
        }
        finally
        {
            monitor.Stop();
        }
        // Stopping the monitor also clears the static CurrentLine.
        Assert.Null(GroupMonitor.CurrentLine);

        var pid = core.ProcessId;
        core.Dispose();
        // GetProcessById throws ArgumentException when no process has the id, so this shows that
        // Dispose ended the core.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        await Task.Delay(300); // the exit event arrives on another thread
        Assert.False(unexpected);
    }

    [Fact]
    public async Task CoreEndedFromOutsideIsReported()
    {
        using var core = await CoreProcess.Start(Sample.Request(Sample.FreePort(), apiProxy: false).BuildConfig(), false);
        // RunContinuationsAsynchronously keeps the awaiting test off the thread that raises the
        // exit event.
        var exited = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        core.ExitedUnexpectedly += output => exited.TrySetResult(output);

        Process.GetProcessById(core.ProcessId).Kill();

        var output = await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("started", output); // the core's last lines go with the report
    }

    [Fact]
    public async Task ConfigTheCoreRefusesFailsTheStartWithItsOutput()
    {
        // A config with no urltest outbound tagged proxy is refused by the core, and Start carries
        // the core's message in the exception.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => CoreProcess.Start("""{ "outbounds": [ { "type": "direct", "tag": "direct" } ] }""", false));
        Assert.Contains("no urltest outbound tagged \"proxy\"", refused.Message);
    }

    [Fact]
    public async Task TunnelWithoutTheServiceStopsAndSaysWhy()
    {
        await using var server = await StandIn.Start(); // edge IP probing off: no traffic leaves
        // Saved so that Start finds a device config with nodes to build from.
        DeviceStore.Save(new StoredDevice("user-1", "device-1",
            new DeviceConfig(new("device-1", Sample.Uuid), Sample.Nodes), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        try
        {
            await TunnelService.Start();

            // Off Windows the request is refused before any core starts (the process name is no
            // .exe, and there is no service), and the tunnel says why.
            Assert.Equal(VpnStatus.Stopped, TunnelService.Status);
            Assert.Null(TunnelService.CoreProcessId);
            Assert.False(string.IsNullOrEmpty(TunnelService.LastError));
        }
        finally
        {
            // LastError is static, so it is cleared for the tests that follow.
            TunnelService.ClearLastError();
        }
    }
}
