using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Sylavia.Shared;

/// <summary>
/// Speed test for the edge IP candidate pool: fetches a host's trace page through each IP,
/// measures the round trip, and keeps the winners in FastestEdgeIps, which the race uses
/// when edge IPs are enabled.
/// </summary>
public static class EdgeProbe
{
    public sealed record Result(string Ip, int? Milliseconds, string? Failure);

    /// <summary>
    /// All IPs are probed concurrently; results are sorted fastest first, with failures last.
    /// </summary>
    public static async Task<List<Result>> Test(string host, IReadOnlyList<string> ips, TimeSpan timeout)
    {
        var probes = ips.Select(ip => TestOne(host, ip, timeout));
        return (await Task.WhenAll(probes)).OrderBy(r => r.Milliseconds ?? int.MaxValue).ToList();
    }

    static async Task<Result> TestOne(string host, string ip, TimeSpan timeout)
    {
        // One timeout covers connect, response and reading the body.
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            var watch = Stopwatch.StartNew();
            // A fresh handler per probe, so every timing includes connecting instead of reusing a
            // pooled connection.
            using var handler = new SocketsHttpHandler
            {
                UseProxy = false,
                UseCookies = false,
                ConnectCallback = ApiRoutes.ConnectTo(IPAddress.Parse(ip)),
            };
            using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            using var response = await client.GetAsync($"https://{host}/cdn-cgi/trace", cts.Token);
            var body = await response.Content.ReadAsStringAsync(cts.Token);
            // /cdn-cgi/trace names the host the request was handled for.
            return response.StatusCode == HttpStatusCode.OK && body.Contains($"h={host}")
                ? new Result(ip, (int)watch.ElapsedMilliseconds, null)
                : new Result(ip, null, $"HTTP {(int)response.StatusCode}");
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or SocketException)
        {
            return new Result(ip, null, e.GetType().Name);
        }
    }

    /// <summary>Tests the candidate pool and records the fastest two as FastestEdgeIps.</summary>
    public static async Task<List<string>> PickFastest(string host)
    {
        var results = await Test(host, ApiRoutes.EdgeIpCandidates, TimeSpan.FromSeconds(2.5));
        // Results are time-ordered, so this keeps at most the two fastest successes.
        var fastest = results.Where(r => r.Milliseconds is not null).Take(2).Select(r => r.Ip).ToList();
        // If every IP failed, the previous winners stay saved.
        if (fastest.Count is > 0) ApiRoutes.FastestEdgeIps = fastest;
        return fastest;
    }
}
