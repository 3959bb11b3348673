/*
 * Describes an API route as a host reached through normal DNS or a fixed IP, and holds the
 * built-in host and edge IP lists.
 */
namespace Sylavia.Shared;

public sealed record ApiRoute(string Host, string? Ip)
{
    /// <summary>
    /// A direct route shows only its host; with an IP it reads "host via ip".
    /// </summary>
    public string Label => Ip is null ? Host : $"{Host} via {Ip}";
}

public static class NetworkDefaults
{
    public static readonly string[] ApiHosts = ["api.primary.example", "api.secondary.example", "api.tertiary.example"];

    /// <summary>
    /// Used only when no remote edge list is saved.
    /// </summary>
    public static readonly string[] EdgeIps = [
        "104.16.230.132", "104.16.231.132", "104.17.3.81", "104.17.136.90",
        "104.18.0.1", "104.18.32.47", "104.18.26.120", "104.19.48.5",
        "104.19.155.92", "104.20.20.5", "104.24.1.5", "104.25.1.5",
        "104.26.0.5", "104.27.0.5", "162.159.135.42", "162.159.192.1",
        "172.64.145.5", "172.66.40.5", "188.114.96.1", "188.114.97.1",
        "188.114.98.1", "188.114.99.1", "141.101.120.1", "190.93.244.1",
        "103.21.244.5",
    ];
}
