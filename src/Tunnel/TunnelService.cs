using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Sylavia.Service;
using Sylavia.Shared;

namespace Sylavia.Tunnel;

/// <summary>
/// Orchestrates the tunnel. sing-box is started through the service host;
/// this class decides WHEN, stands sing-box up, and keeps it aligned with the
/// backend — re-fetching device config and device status on a timer, and
/// re-checking the status right after the device's `expiresAt`.
/// </summary>
public static class TunnelService
{
    static readonly TimeSpan ConfigRefreshInterval = TimeSpan.FromMinutes(30);
    static readonly TimeSpan DeviceStatusCheckInterval = TimeSpan.FromMinutes(3);
    static readonly TimeSpan ExpiryCheckDelay = TimeSpan.FromSeconds(5);
    static readonly TimeSpan ExpiryCheckMaxAhead = TimeSpan.FromDays(3);

    /// <summary>
    /// One gate for Start, Stop and ApplyIfChanged, so a reload never overlaps a start or a
    /// teardown. It is a SemaphoreSlim rather than lock because the holders await inside it.
    /// StopOnExit does not take it.
    /// </summary>
    static readonly SemaphoreSlim LifecycleLock = new(1, 1);
    static CancellationTokenSource? expiryCheck;
    static ICoreHandle? core;                       // sing-box, running in the service
    static GroupMonitor? groupMonitor;              // polls the Clash API
    static IReadOnlyList<NodeConfig> appliedNodes = [];  // what the running core is built from
    static List<string> edgeIps = [];
    static string? deviceId;
    static CancellationTokenSource? loops;          // drives the two background loops

    public static VpnStatus Status { get; private set; } = VpnStatus.Stopped;
    public static event Action? StatusChanged;

    /// <summary>When the tunnel came up (local time), for the tray's status line.</summary>
    public static DateTimeOffset? ConnectedAt { get; private set; }

    /// <summary>Why the tunnel ended last time, or null — shown in the window.</summary>
    public static string? LastError { get; private set; }

    /// <summary>Clears the error the user has already been shown.</summary>
    public static void ClearLastError() => LastError = null;

    /// <summary>sing-box's PID.</summary>
    public static int? CoreProcessId => core?.ProcessId;

    /// <summary>Raised when the backend says the access window is over.</summary>
    public static event Action? AccessExpired;

    static void SetStatus(VpnStatus status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }

    /// <summary>Reads the locally cached device and brings up sing-box in the service.</summary>
    public static async Task Start()
    {
        await LifecycleLock.WaitAsync();
        try
        {
            // Only a fully stopped tunnel can start. A second Start while connecting or connected
            // returns without doing anything.
            if (Status != VpnStatus.Stopped) return;
            LastError = null;
            SetStatus(VpnStatus.Connecting);

            var stored = DeviceStore.Load()
                         ?? throw new InvalidOperationException("本地没有设备缓存（还没在 App 里登录并连接过）");
            deviceId = stored.DeviceId;

            await PickEdgeIps(stored.Config.Nodes);

            core = await StartCore(stored.Config.Nodes);
            TunnelEventLog.Write(
                $"隧道已启动（sing-box 进程 {core.ProcessId}），节点 [{string.Join(", ", appliedNodes.Select(n => n.Name))}]，设备 {stored.DeviceId}，" +
                $"按域名直连 {(SharedSettings.DomainRoutingEnabled ? "开" : "关")}，协议 {SharedSettings.ProtocolMode}");

            ConnectedAt = DateTimeOffset.Now;
            SetStatus(VpnStatus.Connected);
            loops = new CancellationTokenSource();
            _ = ConfigRefreshLoop(loops.Token);
            _ = DeviceStatusLoop(loops.Token);
        }
        catch (Exception ex)
        {
            TunnelEventLog.Write("启动失败：" + ex.Message);
            LastError = ex is ServiceUnavailableException
                ? L.Get("error_service_unavailable")
                : ex.Message;
            // This runs inside the lock and undoes whatever part of the startup had already come
            // up. Status ends at Stopped, so Start can be tried again.
            CloseEverything();
        }
        finally { LifecycleLock.Release(); }
    }

    /// <summary>Tears everything down.</summary>
    public static async Task Stop(string reason)
    {
        await LifecycleLock.WaitAsync();
        try
        {
            if (Status == VpnStatus.Stopped) return;
            TunnelEventLog.Write("隧道停止，原因：" + reason);
            SetStatus(VpnStatus.Stopping);
            // The teardown runs on a pool thread, not the caller's. StatusChanged may then be
            // raised from that pool thread.
            await Task.Run(CloseEverything);
        }
        finally { LifecycleLock.Release(); }
    }

    /// <summary>App quitting: tear down synchronously so no process is left behind.</summary>
    public static void StopOnExit()
    {
        if (Status == VpnStatus.Stopped) return;
        TunnelEventLog.Write("隧道停止，原因：App 退出");
        CloseEverything();
    }

    static async Task<ICoreHandle> StartCore(IReadOnlyList<NodeConfig> nodes)
    {
        // Two distinct loopback ports: one for the Clash API, one for the
        // proxy inbound the tunnel's own backend calls go through (TunnelApi).
        var clashApi = new SingBoxConfigBuilder.ClashApiOptions(
            FreeLocalPort(), Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
        // FreeLocalPort releases each port it finds, so the OS may hand the same one out twice.
        // Drawing again until the two differ keeps both inbounds bindable.
        int proxyPort = FreeLocalPort();
        while (proxyPort == clashApi.Port) proxyPort = FreeLocalPort();
        var apiProxy = TunnelApi.Prepare(proxyPort);

        var handle = await CoreHost.Start(new CoreStartRequest(
            Nodes: nodes.ToList(),
            DomainRouting: SharedSettings.DomainRoutingEnabled,
            OnlyProtocol: SharedSettings.ProtocolMode == "auto" ? null : SharedSettings.ProtocolMode,
            SharedSettings.SingBoxLogEnabled,
            AppProcessName: Path.GetFileName(Environment.ProcessPath),
            ApiHosts: ApiHostsForDns(),
            CdnEdgeIps: edgeIps,
            ClashApi: clashApi,
            ApiProxy: apiProxy));
        // The handler is hooked before the proxy is activated. This catches a core that dies right
        // away.
        handle.ExitedUnexpectedly += OnCoreExited;
        TunnelApi.Activate(apiProxy);
        // This is set only after CoreHost.Start returned. A failed start never records nodes the
        // core wasn't built from.
        appliedNodes = nodes;

        groupMonitor = new GroupMonitor(clashApi);
        groupMonitor.Start();
        return handle;
    }

    /// <summary>The API hosts to hand to the core's DNS setup. When the
    /// configured API base URL points to another DNS host, that host is
    /// added too.</summary>
    static List<string> ApiHostsForDns()
    {
        var hosts = ApiRoutes.Hosts.ToList();
        // Only a DNS host name that isn't already listed is added. An IP-literal base URL adds
        // nothing.
        if (Uri.TryCreate(SharedSettings.ApiBaseUrl, UriKind.Absolute, out var uri)
            && !hosts.Contains(uri.Host)
            && uri.HostNameType == UriHostNameType.Dns)
        {
            hosts.Add(uri.Host);
        }
        return hosts;
    }

    /// <summary>
    /// Speed-tests the edge IPs of the VLESS-WS node's server (EdgeProbe) when
    /// enabled and the protocol mode allows it. An empty result means CDN
    /// connections go by domain name. Other protocols skip the test.
    /// </summary>
    static async Task PickEdgeIps(IReadOnlyList<NodeConfig> nodes)
    {
        // This is reset first, so a skipped or failed test never reuses IPs from an earlier run.
        edgeIps = [];
        var mode = SharedSettings.ProtocolMode;
        if (!SharedSettings.EdgeIpEnabled || (mode != "auto" && mode != "vless-ws")) return;

        // Only the first vless-ws node's server is tested.
        string? subscriptionHost = nodes.FirstOrDefault(n => n.Protocol == "vless-ws")?.Server;
        if (subscriptionHost is null) return;

        edgeIps = await EdgeProbe.PickFastest(subscriptionHost);
        TunnelEventLog.Write("优选 IP：" + (edgeIps.Count == 0
            ? "都不通，CDN 用域名"
            : string.Join(", ", edgeIps)));
    }

    /// <summary>Grabs a free loopback TCP port. There is a small window between
    /// releasing it and sing-box binding it.</summary>
    static int FreeLocalPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static void StopCore()
    {
        TunnelApi.Clear();
        groupMonitor?.Stop();
        groupMonitor = null;
        if (core != null)
        {
            // The handler is detached before Dispose, so this deliberate shutdown isn't reported
            // as an unexpected exit.
            core.ExitedUnexpectedly -= OnCoreExited;
            core.Dispose();
            core = null;
        }
    }

    static void OnCoreExited(string output)
    {
        TunnelEventLog.Write("sing-box 意外退出：" + output);
        LastError = L.Get("sing_box_exited");
        // This Stop is not awaited. It waits on the lock, and it returns early if the tunnel is
        // already Stopped. LastError is set before it, and Stop keeps it.
        _ = Stop("sing-box 意外退出");
    }

    static void CloseEverything()
    {
        // The background loops and any armed expiry check are cancelled first, so they issue no
        // further checks once the teardown begins.
        loops?.Cancel();
        loops = null;
        expiryCheck?.Cancel();
        expiryCheck = null;
        StopCore();
        ConnectedAt = null;
        // Stopped is set last, so listeners see a tunnel that is fully torn down.
        SetStatus(VpnStatus.Stopped);
    }

    /// <summary>
    /// The app changed the cached device config and asks for a reapply; only
    /// acts when it is the device the tunnel is running for.
    /// </summary>
    public static async Task NotifyConfigChanged()
    {
        var stored = DeviceStore.Load();
        // This also bails when no tunnel was started yet, since deviceId is then null.
        // ApplyIfChanged ignores the call unless the tunnel is Connected.
        if (stored == null || stored.DeviceId != deviceId) return;
        try
        {
            await ApplyIfChanged(stored.Config.Nodes, "App 通知");
        }
        catch (Exception ex)
        {
            TunnelEventLog.Write("App 通知后重载失败: " + ex.Message);
        }
    }

    static async Task ConfigRefreshLoop(CancellationToken token)
    {
        try
        {
            // There is no initial delay; the first refresh runs right away.
            await RefreshConfig();             // catch changes made while we were down
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(ConfigRefreshInterval, token);
                await RefreshConfig();
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Refetches the node config (every 30 minutes). A failed
    /// refresh keeps the connection running; a device deleted on the backend or
    /// an expired access window stops the tunnel here too.</summary>
    static async Task RefreshConfig()
    {
        // The static field is copied to a local, so this one call uses a single device even if
        // another Start replaces it meanwhile.
        var id = deviceId;
        if (id == null) return;
        try
        {
            var config = await APIClient.FetchDeviceConfig(id);
            // The cache is updated before applying, so the next Start uses the fresh config even
            // if the reload below fails.
            DeviceStore.UpdateConfig(config, id);
            await ApplyIfChanged(config.Nodes, "定期刷新");
        }
        catch (APIClient.APIException ex) when (ex.MeansDeviceGone) { await StopBecauseDeviceIsGone("刷新节点"); }
        catch (APIClient.APIException ex) when (ex.MeansAccessExpired) { await StopBecauseAccessExpired("刷新节点"); }
        catch (Exception ex)
        {
            TunnelEventLog.Write("刷新节点失败，保留现有连接: " + ex.Message);
        }
    }

    /// <summary>
    /// Restarts the core with the new node parameters when they differ from
    /// the ones the current core was built from. An empty node list keeps the
    /// current config; a failed restart stops the tunnel.
    /// </summary>
    static async Task ApplyIfChanged(IReadOnlyList<NodeConfig> nodes, string source)
    {
        await LifecycleLock.WaitAsync();
        try
        {
            // An unchanged node set causes no restart.
            if (Status != VpnStatus.Connected || ApiJson.SameNodes(nodes, appliedNodes)) return;
            if (nodes.Count == 0)
            {
                TunnelEventLog.Write(source + "：后端返回的节点列表是空的，保留现有配置");
                return;
            }

            // The old core is stopped before the new one starts. If the new start fails, nothing
            // is left running, so the tunnel is closed.
            await Task.Run(StopCore);
            try { core = await StartCore(nodes); }
            catch (Exception ex)
            {
                // The new config wouldn't start — the old one is already down,
                // so the tunnel is too; say why rather than sit on "Connected".
                TunnelEventLog.Write(source + "：用新节点参数重启 sing-box 失败：" + ex.Message);
                LastError = ex.Message;
                CloseEverything();
                return;
            }
            TunnelEventLog.Write(source + "：节点参数有变化，已重载，现在是 [" + string.Join(", ", nodes.Select(n => n.Name)) + "]");
        }
        finally { LifecycleLock.Release(); }
    }

    /// <summary>
    /// Device-status poll while connected (every 3 min); each fresh `expiresAt`
    /// also (re)arms a check a few seconds after it passes.
    /// </summary>
    static async Task DeviceStatusLoop(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // A false result ends polling for good. Only a later Start begins it again.
                if (!await CheckDeviceStatus("设备状态检查", token)) return;
                await Task.Delay(DeviceStatusCheckInterval, token);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// One device-status check: stops the tunnel when the device is gone or
    /// access expired, carries on through other errors (just wait for the next
    /// check). Returns false once the tunnel was torn down.
    /// </summary>
    static async Task<bool> CheckDeviceStatus(string source, CancellationToken token)
    {
        var id = deviceId;
        if (id == null) return false;
        try
        {
            var until = await APIClient.CheckDeviceStatus(id);
            // Skipped when the loop was cancelled while the request was in flight. The tunnel is
            // already down then.
            if (!token.IsCancellationRequested) ScheduleExpiryCheck(until, token);
            return true;
        }
        catch (APIClient.APIException ex) when (ex.MeansDeviceGone)
        {
            await StopBecauseDeviceIsGone(source);
            return false;
        }
        catch (APIClient.APIException ex) when (ex.MeansAccessExpired)
        {
            await StopBecauseAccessExpired(source);
            return false;
        }
        catch (Exception) { return true; }                // network or unexpected: just wait for next check
    }

    /// <summary>
    /// (Re)arms a one-shot check that fires a few seconds after `until`, so the
    /// access window closes promptly instead of waiting for the next poll.
    /// Only armed when that is less than `ExpiryCheckMaxAhead` away.
    /// </summary>
    static void ScheduleExpiryCheck(DateTimeOffset? until, CancellationToken loopToken)
    {
        // At most one expiry check is pending; each status reply replaces the previous one.
        expiryCheck?.Cancel();
        expiryCheck = null;
        if (until is not { } deadline) return;

        // If the deadline is 10 min ahead, the delay is 10 min 5 s. If it passed 3 s ago, the
        // delay is 2 s. If it passed 5 s or more ago, the result is ≤ 0 and nothing is armed.
        // Deadlines 3 days or more ahead are left to the 3-minute poll, which re-arms the check as
        // they get closer.
        var delay = deadline - DateTimeOffset.UtcNow + ExpiryCheckDelay;
        if (delay <= TimeSpan.Zero || delay >= ExpiryCheckMaxAhead) return;

        // The check is linked to the loop token, so cancelling the loops also cancels this pending
        // check.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(loopToken);
        expiryCheck = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, cts.Token);
                TunnelEventLog.Write("到期时间到了，查一次设备状态");
                await CheckDeviceStatus("到期检查", cts.Token);
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>Shared ending for an access window that closed (trial over or
    /// paid period passed): records when, stops the tunnel and raises
    /// AccessExpired.</summary>
    static async Task StopBecauseAccessExpired(string source)
    {
        TunnelEventLog.Write(source + "：试用结束或付费到期（ACCESS_EXPIRED），主动断开");
        // The time is recorded before the tunnel stops.
        DeviceStore.AccessExpiredAt = DateTimeOffset.UtcNow;
        await Stop("试用结束或付费到期");
        // Raised after Stop returns, once the lock has been released.
        AccessExpired?.Invoke();
    }

    static async Task StopBecauseDeviceIsGone(string source)
    {
        TunnelEventLog.Write(source + "：设备 " + deviceId + " 在后端已被吊销，主动断开");
        // The revoked device id is recorded before the tunnel stops.
        DeviceStore.RevokedDeviceId = deviceId;
        await Stop("设备已吊销");
    }
}
