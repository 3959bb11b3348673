/*
 * Carries everything the app sends to start sing-box, checks each value's range, and turns the
 * request into a configuration string through SingBoxConfigBuilder. CoreHost.Start calls Validate
 * before choosing between the service and the direct start. BuildConfig maps the fields onto
 * builder options, and the log flag picks the level.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Sylavia.Shared;

namespace Sylavia.Service;

/// <summary>App → 服务：启动 sing-box 的整份指令，配置由 BuildConfig 生成。</summary>
public sealed record CoreStartRequest(
    List<NodeConfig> Nodes,
    bool DomainRouting,
    string? OnlyProtocol,
    bool LogEnabled,
    string? AppProcessName,
    List<string>? ApiHosts,
    List<string>? CdnEdgeIps,
    SingBoxConfigBuilder.ClashApiOptions ClashApi,
    SingBoxConfigBuilder.ApiProxyOptions? ApiProxy = null)
{
    private static readonly HashSet<string> Protocols = ["vless-reality", "hysteria2", "vless-ws"];
    /// <summary>
    /// Needs 1 to 64 letters, digits, underscores, dots or hyphens followed by .exe; e.g. app.exe
    /// passes, but "my app.exe" fails on the space.
    /// </summary>
    private static readonly Regex ProcessNamePattern = new(@"^[A-Za-z0-9_.\-]{1,64}\.exe$");
    private static readonly Regex HostPattern = new(@"^[A-Za-z0-9.\-]{1,253}$");
    /// <summary>
    /// Exactly 32 uppercase hex digits, which is the form TunnelApi.Prepare produces from 16 random
    /// bytes.
    /// </summary>
    private static readonly Regex SecretPattern = new(@"^[0-9A-F]{32}$");

    /// <summary>起 sing-box 前校验各项取值范围。</summary>
    public void Validate()
    {
        // An empty list is rejected as well as one with more than 100 nodes; 1 to 100 pass.
        if (Nodes.Count is > 100 or 0)
            throw new System.ArgumentException("节点数量不对");
        if (OnlyProtocol is not null && !Protocols.Contains(OnlyProtocol))
            throw new System.ArgumentException("协议不对");
        if (AppProcessName is not null && !ProcessNamePattern.IsMatch(AppProcessName))
            throw new System.ArgumentException("进程名不对");
        // A null list passes; a non-null list fails when it has more than 20 entries or any entry
        // falls outside the host pattern.
        if (ApiHosts is { Count: > 20 } || (ApiHosts?.Any(host => !HostPattern.IsMatch(host)) ?? false))
            throw new System.ArgumentException("后端域名不对");
        if (CdnEdgeIps is { Count: > 8 } || (CdnEdgeIps?.Any(ip => !System.Net.IPAddress.TryParse(ip, out _)) ?? false))
            throw new System.ArgumentException("优选 IP 不对");
        // Ports below 1024 are refused here and for the proxy entry below.
        if (ClashApi.Port is < 1024 or > 65535 || !SecretPattern.IsMatch(ClashApi.Secret))
            throw new System.ArgumentException("clash API 参数不对");
        // The proxy entry needs a port different from the clash API port, credentials shaped like
        // secrets, and at least one API host; e.g. both ports set to 9090 fails, and so does a
        // null or empty ApiHosts.
        if (ApiProxy is not null && (ApiProxy.Port is < 1024 or > 65535 || ApiProxy.Port == ClashApi.Port
                                     || !SecretPattern.IsMatch(ApiProxy.Username) || !SecretPattern.IsMatch(ApiProxy.Password)
                                     || ApiHosts is not { Count: > 0 }))
            throw new System.ArgumentException("本地代理入口参数不对");
    }

    /// <summary>
    /// LogEnabled true gives level "debug", false gives "info".
    /// </summary>
    public string BuildConfig() => SingBoxConfigBuilder.Build(Nodes, new SingBoxConfigBuilder.Options(
        RuleSetDirectory: FilePath.RuleSetDirectory,
        LogLevel: LogEnabled ? "debug" : "info",
        DomainRouting: DomainRouting,
        OnlyProtocol: OnlyProtocol,
        AppProcessName: AppProcessName,
        ApiHosts: ApiHosts,
        CdnEdgeIps: CdnEdgeIps,
        ClashApi: ClashApi,
        ApiProxy: ApiProxy));
}
