using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sylavia.Shared;

namespace Sylavia.Tunnel;

/// <summary>
/// Asks sing-box's Clash API which member of the "proxy" urltest group carries the traffic, for
/// the debug window's current line and the home map's node.
/// </summary>
public sealed class GroupMonitor(SingBoxConfigBuilder.ClashApiOptions clashApi)
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    /// <summary>No proxy: the API listens on loopback, and the tunnel itself may be the system proxy.</summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>The outbound tag in use, such as "node-0-tokyo-vless-reality"; null while unknown.</summary>
    public static string? CurrentLine { get; private set; }

    private CancellationTokenSource? polling;

    public void Start()
    {
        polling = new CancellationTokenSource();
        _ = Poll(polling.Token);
    }

    public void Stop()
    {
        polling?.Cancel();
        polling = null;
        CurrentLine = null;
    }

    private async Task Poll(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var line = await Fetch(token);
                // A poll that was out when Stop ran must not bring back the cleared line.
                if (!token.IsCancellationRequested) CurrentLine = line;
                await Task.Delay(PollInterval, token);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task<string?> Fetch(CancellationToken token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{clashApi.Port}/proxies/proxy");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", clashApi.Secret);
            using var response = await Http.SendAsync(request, token);
            response.EnsureSuccessStatusCode();
            return JsonNode.Parse(await response.Content.ReadAsStringAsync(token))?["now"]?.GetValue<string>();
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or InvalidOperationException
                                      || (e is OperationCanceledException && !token.IsCancellationRequested))
        {
            return null;
        }
    }
}
