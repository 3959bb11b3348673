using System;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;

namespace Sylavia.Shared;

public static class TunnelApi
{
    private static readonly TimeSpan PreferTunnelFor = TimeSpan.FromMinutes(10);
    private static volatile SingBoxConfigBuilder.ApiProxyOptions? active;
    private static HttpClient? client;
    private static DateTimeOffset preferUntil = DateTimeOffset.MinValue;

    public static bool Available => active is not null;

    /// <summary>sing-box 启动后的一段时间内优先走隧道（接口多半解析到了被封的直连 IP）。</summary>
    public static bool Preferred => active is not null && DateTimeOffset.UtcNow < preferUntil;

    public static string StatusLabel => active is null ? "tunnel off"
        : Preferred ? $"via tunnel (until {preferUntil.ToLocalTime():HH:mm:ss})" : "direct (tunnel ready)";

    /// <summary>调试开关开着时直接抛错——和没网没区别，调用方走正常的失败路径。</summary>
    public static void ThrowIfSimulatedBlock()
    {
        if (SharedSettings.SimulateDirectBlocked)
            throw new HttpRequestException(HttpRequestError.ConnectionError, "模拟接口直连被封（调试开关）");
    }

    /// <summary>
    /// Username and password are each 16 random bytes written as 32 uppercase hex characters, which
    /// matches the secret pattern in CoreStartRequest.Validate.
    /// </summary>
    public static SingBoxConfigBuilder.ApiProxyOptions Prepare(int port) => new(
        port,
        Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
        Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));

    /// <summary>sing-box 就绪：起个走本机代理入口的客户端。</summary>
    public static void Activate(SingBoxConfigBuilder.ApiProxyOptions proxy)
    {
        var handler = new SocketsHttpHandler { UseCookies = false, UseProxy = true };
        handler.Proxy = new WebProxy($"http://127.0.0.1:{proxy.Port}")
        {
            Credentials = new NetworkCredential(proxy.Username, proxy.Password),
        };
        // The replacement is stored before the old client is disposed.
        var previous = client;
        // No client-level timeout is set; requests run until they complete or are cancelled.
        client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        active = proxy;
        previous?.Dispose();
    }

    public static void Clear()
    {
        active = null;
        preferUntil = DateTimeOffset.MinValue;
        var previous = client;
        client = null;
        previous?.Dispose();
    }

    /// <summary>
    /// E.g. a success at 12:00 UTC keeps Preferred true until 12:10, as long as the tunnel stays
    /// active.
    /// </summary>
    public static void MarkWorked() => preferUntil = DateTimeOffset.UtcNow + PreferTunnelFor;
    public static void MarkFailed() => preferUntil = DateTimeOffset.MinValue;

    /// <summary>
    /// With no tunnel active this throws a connection-error HttpRequestException, the same kind as
    /// ThrowIfSimulatedBlock.
    /// </summary>
    public static HttpClient Client => client
        ?? throw new HttpRequestException(HttpRequestError.ConnectionError, "隧道没连着");
}
