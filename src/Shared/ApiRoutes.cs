using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Sylavia.Shared;

/// <summary>
/// Shared API-host selection: races the known hosts (and, when enabled, the hosts reached
/// through edge IPs) and remembers the winning route.
/// </summary>
public static class ApiRoutes
{
    /// <summary>
    /// A saved route older than this makes Current race again; a failed race still falls back to
    /// the saved route.
    /// </summary>
    static readonly TimeSpan RepickInterval = TimeSpan.FromHours(6);
    static readonly SemaphoreSlim PickLock = new(1, 1);
    /// <summary>
    /// MinValue makes the first Pick's elapsed time huge, so neither the 3- nor the 30-second
    /// window applies before a real race.
    /// </summary>
    static DateTimeOffset lastPickAt = DateTimeOffset.MinValue;
    static bool lastPickFailed;

    /// <summary>Remotely supplied hosts plus the built-in ones.</summary>
    public static IReadOnlyList<string> Hosts => SharedSettings.GetList("remoteApiHosts")
        .Concat(NetworkDefaults.ApiHosts).Distinct().ToList();

    /// <summary>The edge IPs worth probing: the remote list if one was saved, otherwise the
    /// built-in set.</summary>
    public static IReadOnlyList<string> EdgeIpCandidates
    {
        get
        {
            var remote = SharedSettings.GetList("remoteEdgeIps");
            return remote.Count > 0 ? remote : NetworkDefaults.EdgeIps;
        }
    }

    /// <summary>Replaces the lists wholesale — the server's answer is authoritative, so a
    /// refresh can retire entries as well as add them.</summary>
    public static void SaveRemote(IReadOnlyList<string>? apiHosts, IReadOnlyList<string>? edgeIps)
    {
        // A null list leaves that setting unchanged; an empty list clears it, after which only the
        // built-in hosts or edge IPs are used.
        if (apiHosts is not null) SharedSettings.SetList("remoteApiHosts", apiHosts);
        if (edgeIps is not null) SharedSettings.SetList("remoteEdgeIps", edgeIps);
    }

    /// <summary>The edge IPs that answered fastest in the last speed test.</summary>
    public static IReadOnlyList<string> FastestEdgeIps
    {
        get => SharedSettings.GetList("fastestEdgeIps");
        set => SharedSettings.SetList("fastestEdgeIps", value);
    }

    /// <summary>An explicit saved base URL, or null when none is saved or it points at one of
    /// the known hosts.</summary>
    public static string? CustomBaseUrl
    {
        get
        {
            var saved = SharedSettings.SavedApiBaseUrl;
            if (saved is null) return null;
            // Hosts includes remote hosts, so a saved URL for any listed host is not custom; an
            // unparsable saved string is returned as custom.
            return Uri.TryCreate(saved, UriKind.Absolute, out var parsed) && Hosts.Contains(parsed.Host)
                ? null
                : saved;
        }
    }

    public static string CurrentLabel => CustomBaseUrl is { } custom
        ? $"{custom} (custom)"
        : SavedRoute?.Label ?? "not picked yet";

    static ApiRoute? SavedRoute
    {
        get
        {
            var list = SharedSettings.GetList("apiRoute");
            // Only a two-element list is a route; an empty IP string stands for a direct route
            // because the list holds no null.
            return list is [var host, var ip] ? new ApiRoute(host, ip.Length > 0 ? ip : null) : null;
        }
        set
        {
            SharedSettings.SetList("apiRoute", value is null ? [] : [value.Host, value.Ip ?? ""]);
            // Any write restamps the pick time that Current compares against RepickInterval.
            SharedSettings.RoutePickedAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// The route to use right now: the saved winner if it was picked within the re-pick
    /// interval, otherwise a fresh race. A saved route whose host is no longer listed is
    /// ignored.
    /// </summary>
    public static async Task<ApiRoute> Current()
    {
        var saved = SavedRoute;
        // A route whose host was retired by SaveRemote is not reused, however fresh.
        if (saved is not null && Hosts.Contains(saved.Host))
        {
            return DateTimeOffset.UtcNow - SharedSettings.RoutePickedAt <= RepickInterval
                ? saved
                : await Pick() ?? saved;
        }
        // Hosts always contains the built-in hosts, so Hosts[0] exists as the last-resort direct
        // route.
        return await Pick() ?? new ApiRoute(Hosts[0], null);
    }

    /// <summary>Probes every route in parallel and keeps the first healthy one. Calls are
    /// serialised behind PickLock, and a very recent pick is reused instead of racing again.</summary>
    public static async Task<ApiRoute?> Pick()
    {
        // One race at a time; the finally releases the lock even if Race throws.
        await PickLock.WaitAsync();
        try
        {
            // A recent total failure is itself the answer — no re-probing for 30 seconds.
            if (lastPickFailed && DateTimeOffset.UtcNow - lastPickAt < TimeSpan.FromSeconds(30))
                return null;

            var elapsed = DateTimeOffset.UtcNow - lastPickAt;
            // Callers that queued on PickLock behind a race get its saved result instead of racing
            // again.
            if (elapsed < TimeSpan.FromSeconds(3))
            {
                return SavedRoute;
            }

            var chosen = await Race();
            // Stamped after the race, so both windows count from when it finished.
            lastPickAt = DateTimeOffset.UtcNow;
            lastPickFailed = chosen is null;
            if (chosen is not null)
            {
                // A failed probe wave keeps the saved route.
                SavedRoute = chosen;
            }
            return chosen;
        }
        finally
        {
            PickLock.Release();
        }
    }

    /// <summary>Probes the hosts directly and, when edge IPs are enabled, every host through
    /// each edge IP, all in one parallel race with a head start for the direct names.
    /// Returns at the first success.</summary>
    static async Task<ApiRoute?> Race()
    {
        var hosts = Hosts;
        var edgeCandidates = new List<string>();
        // Cached winners first; without any, two random picks from the candidate pool.
        if (SharedSettings.EdgeIpEnabled)
        {
            edgeCandidates.AddRange(FastestEdgeIps);
            if (edgeCandidates.Count == 0)
            {
                // Ordering by a random key shuffles; Take(2) caps the edge probes at two per host.
                edgeCandidates.AddRange(
                    EdgeIpCandidates
                        .OrderBy(_ => Random.Shared.Next())
                        .Take(2));
            }
        }

        // Self-timeout for the whole race; cancelled early once a route wins.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(9));
        var pending = new List<Task<ApiRoute?>>();
        for (var i = 0; i < hosts.Count; i++)
        {
            // Direct probes are staggered 100 ms apart in list order: with three hosts at 0, 100
            // and 200 ms.
            pending.Add(Check(new ApiRoute(hosts[i], null), 100 * i, cts.Token));
        }
        // Edge-IP probes start once the direct names have had their head start.
        foreach (var host in hosts)
        {
            foreach (var ip in edgeCandidates)
            {
                // Every edge probe waits 100 ms per host plus 500 ms: 800 ms with three hosts.
                pending.Add(Check(new ApiRoute(host, ip), 100 * hosts.Count + 500, cts.Token));
            }
        }
        while (pending.Count > 0)
        {
            var done = await Task.WhenAny(pending);
            pending.Remove(done);
            var winner = await done;
            // Cancelling ends the losing probes, including those still in their start delay.
            if (winner is not null) { await cts.CancelAsync(); return winner; }
        }

        // Every probe failed, or the 9-second timeout cancelled them.
        return null;
    }

    /// <summary>
    /// Waits its turn, then asks the route's /health endpoint; a 200 means the route works.
    /// </summary>
    static async Task<ApiRoute?> Check(ApiRoute route, int delayMs, CancellationToken token)
    {
        try
        {
            // The delay observes the token, so probes that have not started are skipped once the
            // race ends.
            await Task.Delay(delayMs, token);
            TunnelApi.ThrowIfSimulatedBlock();
            // The client has no timeout of its own; the race token bounds this request.
            using var response = await ClientFor(route.Ip).GetAsync($"https://{route.Host}/health", token);
            return response.StatusCode == HttpStatusCode.OK ? route : null;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { return null; }
    }

    /// <summary>Dials a chosen tunnel edge directly instead of trusting DNS.</summary>
    public static Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>> ConnectTo(IPAddress address) =>
        async (context, token) =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                // Only the address is replaced; the port comes from the URL, and TLS still names
                // the route's host.
                await socket.ConnectAsync(address, context.DnsEndPoint.Port, token);
                // The stream owns the socket from here on; until then, failure disposes it below.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch { socket.Dispose(); throw; }
        };

    /// <summary>
    /// Keyed by IP, empty for direct; entries are never removed, so clients and their connections
    /// persist across races.
    /// </summary>
    static readonly ConcurrentDictionary<string, HttpClient> Clients = new();

    /// <summary>One cached client per edge IP; the empty key uses normal DNS resolution.</summary>
    public static HttpClient ClientFor(string? ip) =>
        Clients.GetOrAdd(ip ?? "", key =>
        {
            var handler = new SocketsHttpHandler { UseProxy = false, UseCookies = false };
            // A non-empty key must parse as an IP address.
            if (key.Length > 0)
                handler.ConnectCallback = ConnectTo(IPAddress.Parse(key));
            // No client timeout: callers bound requests with their own tokens.
            return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        });
}
