/*
 * Describes one outbound node as a record, with optional TLS (including Reality keys) and
 * transport parts left null when unused, and so left out when encoded with the ApiJson options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sylavia.Shared;

/// <summary>sing-box 出站节点配置。</summary>
public record NodeConfig(
    string Id,
    string Name,
    string Protocol,
    string Server,
    int Port,
    string Uuid,
    string Region = null,
    string DisplayName = null,
    string Flow = null,
    NodeConfig.TlsInfo Tls = null,
    NodeConfig.TransportInfo Transport = null)
{
    public record TlsInfo(string ServerName = null, string Fingerprint = null, RealityInfo Reality = null, string CertificatePem = null);
    public record RealityInfo(string PublicKey, string ShortId);
    public record TransportInfo(string Type, string Path, string Host = null);
}
