/*
 * Turns a list of NodeConfig entries plus Options into an indented sing-box JSON configuration
 * string. Build walks the nodes and asks Outbound to translate each supported protocol into an
 * outbound object, skipping unknown or incomplete ones. It also expands each vless-ws node into
 * one copy per CDN edge IP. All resulting tags feed a single urltest group tagged proxy, which the
 * remote DNS server, the API inbound rule and the route's final fallback all point at. Build then
 * assembles the DNS section, a TUN inbound and an optional local mixed inbound, ordered route
 * rules, two local rule sets and an optional Clash API controller.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sylavia.Shared;

/// <summary>
/// 把节点和选项翻译成 sing-box 配置。
/// 
/// 结构是一棵自上而下的转发树：
///   路由 拿到的是选中的节点的 tag（urltest 把组内选择透传出来）
///   proxy(urltest) → 全部节点 outbound
/// 
/// 防回环靠 sing-box 的内建保证：
///   · 每条出口的连接自动绑定物理网卡（auto_detect_interface），绑物理网卡的包不会再进 TUN。
/// 线路规则里既不列节点 IP，也不手写绕行规则。
/// </summary>
public static class SingBoxConfigBuilder
{
    /// <summary>
    /// Used both as the mixed inbound's tag and in the route rules that match on it, so the two
    /// stay aligned.
    /// </summary>
    public const string ApiInboundTag = "api-in";
    public const string UrlTestUrl = "https://www.gstatic.com/generate_204";
    public const string DomesticDns = "223.5.5.5";
    public const string RemoteDns = "1.1.1.1";
    public const string InterfaceName = "Sylavia";

    /// <summary>
    /// Only RuleSetDirectory is required. OnlyProtocol is compared by exact string equality with
    /// NodeConfig.Protocol, and null keeps every protocol. DomainRouting switches both DNS reverse
    /// mapping and the geosite-cn direct rule.
    /// </summary>
    public record Options(
        string RuleSetDirectory,
        string LogLevel = "info",
        bool DomainRouting = true,
        string? OnlyProtocol = null,
        string? AppProcessName = null,
        IReadOnlyList<string>? ApiHosts = null,
        IReadOnlyList<string>? CdnEdgeIps = null,
        ClashApiOptions? ClashApi = null,
        ApiProxyOptions? ApiProxy = null);

    public record ApiProxyOptions(int Port, string Username, string Password);

    public record ClashApiOptions(int Port, string Secret);

    public static string Build(IReadOnlyList<NodeConfig> nodes, Options options)
    {
        var outbounds = new List<JsonObject>();
        for (var i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i];
            // A node filtered out here still uses up its index i, so every tag keeps the node's
            // position in the original list.
            if (options.OnlyProtocol is not null && node.Protocol != options.OnlyProtocol)
            {
                continue;
            }

            // With a non-empty edge list, each vless-ws node becomes one outbound per edge IP. For
            // example, node 2 named hk with three edges yields tags node-2-e0-hk-vless-ws through
            // node-2-e2-hk-vless-ws. Only server is replaced by the edge IP. With null or empty
            // edges, the node takes the single-outbound path below.
            if (node.Protocol == "vless-ws" && options.CdnEdgeIps is { Count: > 0 } edges)
            {
                for (var e = 0; e < edges.Count; e++)
                {
                    var variant = Outbound(node, $"node-{i}-e{e}-{node.Name}-{node.Protocol}");
                    if (variant is not null)
                    {
                        variant["server"] = edges[e];
                        outbounds.Add(variant);
                    }
                }

                continue;
            }

            // The index in the tag keeps tags unique even when two nodes share a name and
            // protocol. A null result (unknown protocol or missing TLS fields) drops the node
            // without any error.
            var outbound = Outbound(node, $"node-{i}-{node.Name}-{node.Protocol}");
            if (outbound is not null)
            {
                outbounds.Add(outbound);
            }
        }

        // Raised when the filter and Outbound together left nothing, so the proxy group is never
        // built with no members.
        if (outbounds.Count == 0)
        {
            throw new NoUsableNodesException();
        }

        // The cast relies on Outbound always setting a string tag. This list order becomes the
        // member order of the urltest group.
        var tags = outbounds.Select(o => (string)o["tag"]!).ToList();

        // ---------------------------------------------------------------- DNS
        // 两条上行通道，各走各的：
        //   · dns-domestic —— API 域名和国内域名（geosite-cn），发向国内公共 DNS；
        //   · dns-remote   —— 其余域名，经代理出口解析。
        var dnsRules = new JsonArray();
        var apiHosts = options.ApiHosts;
        // API domains get their own rule ahead of geosite-cn, so they resolve via the domestic
        // server whether or not the rule set covers them.
        if (apiHosts is { Count: > 0 })
        {
            dnsRules.Add(new JsonObject
            {
                ["domain"] = Array(apiHosts.ToArray()),
                ["server"] = "dns-domestic",
            });
        }
        dnsRules.Add(new JsonObject
        {
            ["rule_set"] = Array("geosite-cn"),
            ["server"] = "dns-domestic",
        });
        // dns-remote reaches its server through the proxy outbound declared below, while
        // dns-domestic has no detour. final sends every name that no rule matched to dns-remote,
        // and ipv4_only matches the route rule that rejects IPv6 traffic.
        var dns = new JsonObject
        {
            ["servers"] = new JsonArray(
                new JsonObject { ["type"] = "udp", ["tag"] = "dns-domestic", ["server"] = DomesticDns },
                new JsonObject { ["type"] = "https", ["tag"] = "dns-remote", ["server"] = RemoteDns, ["detour"] = "proxy" }),
            ["rules"] = dnsRules,
            ["final"] = "dns-remote",
            ["strategy"] = "ipv4_only",
        };
        if (options.DomainRouting)
        {
            // 用 DNS 反查把连接追溯到原始域名，这样域名级路由照样生效。
            dns["reverse_mapping"] = true;
        }

        // ---------------------------------------------------------------- 节点
        var outboundList = new JsonArray();
        foreach (var outbound in outbounds)
        {
            outboundList.Add(outbound);
        }
        // The urltest group tagged proxy is the target of route final, the remote DNS detour and
        // the API rule. It probes UrlTestUrl every minute, and with tolerance 300 it keeps the
        // current member unless another one is more than 300 ms faster.
        outboundList.Add(new JsonObject
        {
            ["type"] = "urltest",
            ["tag"] = "proxy",
            ["outbounds"] = Array(tags.ToArray()),
            ["url"] = UrlTestUrl,
            ["interval"] = "1m",
            ["tolerance"] = 300,
            ["interrupt_exist_connections"] = true,
        });
        // Plain direct outbound, used by the process-name, private-IP, geoip-cn and geosite-cn
        // rules.
        outboundList.Add(new JsonObject { ["type"] = "direct", ["tag"] = "direct" });

        // ---------------------------------------------------------------- 分流
        var rules = new JsonArray();
        // Route rules match in order, so these two come first. Traffic from the API inbound either
        // matches an API host and goes to proxy, or hits the reject right after and never reaches
        // the general rules. With ApiHosts null, the allow rule carries an empty domain list.
        if (options.ApiProxy is not null)
        {
            // 独立的 mixed 入口：只放行 API 域名并分给代理，其余一律拒绝。
            rules.Add(new JsonObject
            {
                ["inbound"] = Array(ApiInboundTag),
                ["domain"] = Array((options.ApiHosts ?? []).ToArray()),
                ["outbound"] = "proxy",
            });
            rules.Add(new JsonObject
            {
                ["inbound"] = Array(ApiInboundTag),
                ["action"] = "reject",
            });
        }
        // 指定进程直连，按进程名分流。
        if (options.AppProcessName is not null)
        {
            // Sits before the DNS hijack and IP rules, so this process's traffic, including port
            // 53, goes direct.
            rules.Add(new JsonObject
            {
                ["process_name"] = Array(options.AppProcessName),
                ["outbound"] = "direct",
            });
        }
        // Port 53 queries are handed to the DNS module before any IP rule can send them to an
        // outbound.
        rules.Add(new JsonObject { ["port"] = 53, ["action"] = "hijack-dns" });
        // IPv6 traffic is rejected outright, in line with the ipv4_only DNS strategy.
        rules.Add(new JsonObject { ["ip_version"] = 6, ["action"] = "reject" });
        rules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" });
        rules.Add(new JsonObject { ["rule_set"] = Array("geoip-cn"), ["outbound"] = "direct" });
        // Without domain routing only IP-based rules remain. geosite-cn then still picks the DNS
        // server but no longer picks the outbound.
        if (options.DomainRouting)
        {
            // 国内域名直连。
            rules.Add(new JsonObject { ["rule_set"] = Array("geosite-cn"), ["outbound"] = "direct" });
        }

        // The TUN inbound captures system traffic through auto_route and strict_route. Anything no
        // rule matched ends at proxy, and hostnames in outbound server fields resolve via
        // dns-domestic.
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = options.LogLevel, ["timestamp"] = true },
            ["dns"] = dns,
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["type"] = "tun",
                ["tag"] = "tun-in",
                ["interface_name"] = InterfaceName,
                ["address"] = Array("172.19.0.1/30", "fdfe:dcba:9876::1/126"),
                ["auto_route"] = true,
                ["strict_route"] = true,
                ["stack"] = "gvisor",
            }),
            ["outbounds"] = outboundList,
            ["route"] = new JsonObject
            {
                ["rules"] = rules,
                ["rule_set"] = new JsonArray(
                    LocalRuleSet("geoip-cn", options.RuleSetDirectory),
                    LocalRuleSet("geosite-cn", options.RuleSetDirectory)),
                ["final"] = "proxy",
                ["default_domain_resolver"] = "dns-domestic",
                ["auto_detect_interface"] = true,
            },
        };

        // Appended to the inbounds array after the config object exists. Its tag equals
        // ApiInboundTag, which is what lets the two API rules added earlier apply.
        if (options.ApiProxy is { } apiProxy)
        {
            // 本机 mixed 入口：只监听 127.0.0.1，需用户名和密码。
            config["inbounds"]!.AsArray().Add(new JsonObject
            {
                ["type"] = "mixed",
                ["tag"] = ApiInboundTag,
                ["listen"] = "127.0.0.1",
                ["listen_port"] = apiProxy.Port,
                ["users"] = new JsonArray(new JsonObject
                {
                    ["username"] = apiProxy.Username,
                    ["password"] = apiProxy.Password,
                }),
            });
        }

        // The controller listens on loopback only, at the given port and with the given secret.
        if (options.ClashApi is { } clashApi)
        {
            config["experimental"] = new JsonObject
            {
                ["clash_api"] = new JsonObject
                {
                    ["external_controller"] = $"127.0.0.1:{clashApi.Port}",
                    ["secret"] = clashApi.Secret,
                },
            };
        }

        // Indented output; callers get the whole configuration as a single string.
        return config.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>把江湖上常见的节点协议翻译成 sing-box outbound；不认识的返回 null。</summary>
    private static JsonObject? Outbound(NodeConfig node, string tag)
    {
        switch (node.Protocol)
        {
            case "vless-reality":
            {
                // Both the Reality block and a TLS server name are required, and a missing one
                // drops the node. Flow is written only when non-empty, and the uTLS fingerprint
                // defaults to chrome.
                if (node.Tls?.Reality is not { } reality || node.Tls.ServerName is not { } name)
                {
                    return null;
                }

                var vless = new JsonObject
                {
                    ["type"] = "vless",
                    ["tag"] = tag,
                    ["server"] = node.Server,
                    ["server_port"] = node.Port,
                    ["uuid"] = node.Uuid,
                };
                if (!string.IsNullOrEmpty(node.Flow))
                {
                    vless["flow"] = node.Flow;
                }
                vless["tls"] = new JsonObject
                {
                    ["enabled"] = true,
                    ["server_name"] = name,
                    ["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = node.Tls.Fingerprint ?? "chrome" },
                    ["reality"] = new JsonObject
                    {
                        ["enabled"] = true,
                        ["public_key"] = reality.PublicKey,
                        ["short_id"] = reality.ShortId,
                    },
                };
                return vless;
            }
            case "hysteria2":
                // Requires both a server name and a PEM certificate. The node's Uuid doubles as
                // the password. The PEM is split on newline into an array of lines, so a
                // three-line PEM becomes three strings, and any carriage return stays at the end
                // of its line.
                return node.Tls?.ServerName is { } n
                    && node.Tls.CertificatePem is { } cert
                        ? new JsonObject
                        {
                            ["type"] = "hysteria2",
                            ["tag"] = tag,
                            ["server"] = node.Server,
                            ["server_port"] = node.Port,
                            ["password"] = node.Uuid,
                            ["tls"] = new JsonObject
                            {
                                ["enabled"] = true,
                                ["server_name"] = n,
                                ["alpn"] = Array("h3"),
                                ["certificate"] = Array(cert.Split('\n')),
                            },
                        }
                        : null;
            // VLESS + WebSocket + TLS：CDN 套嵌的内层子配置。
            // server_name 是订阅给出的 host；server 被 CDN 横切替换成边缘 IP 时随之换成该 IP。
            case "vless-ws":
                // Requires a server name and a transport whose Type is exactly ws. The Host header
                // falls back to the TLS server name when the transport gives none. Build may later
                // overwrite only server on the returned object.
                return node.Tls?.ServerName is { } serverName
                    && node.Transport is { Type: "ws" } ws
                        ? new JsonObject
                        {
                            ["type"] = "vless",
                            ["tag"] = tag,
                            ["server"] = node.Server,
                            ["server_port"] = node.Port,
                            ["uuid"] = node.Uuid,
                            ["tls"] = new JsonObject
                            {
                                ["enabled"] = true,
                                ["server_name"] = serverName,
                                ["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = node.Tls.Fingerprint ?? "chrome" },
                            },
                            ["transport"] = new JsonObject
                            {
                                ["type"] = "ws",
                                ["path"] = ws.Path,
                                ["headers"] = new JsonObject { ["Host"] = ws.Host ?? serverName },
                            },
                        }
                        : null;
            // Any other protocol string yields null, which Build treats as a node to skip.
            default:
                return null;
        }
    }

    /// <summary>
    /// Resolves the file as directory/tag.srs, so directory /rules with tag geoip-cn gives
    /// /rules/geoip-cn.srs. The tag is also the name the DNS and route rules refer to.
    /// </summary>
    private static JsonObject LocalRuleSet(string tag, string directory) => new()
    {
        ["type"] = "local",
        ["tag"] = tag,
        ["format"] = "binary",
        ["path"] = Path.Combine(directory, tag + ".srs"),
    };

    /// <summary>
    /// Wraps each string as a JsonValue node, giving a fresh array for each call. Every string list
    /// in the config is built through this helper.
    /// </summary>
    private static JsonArray Array(params string[] items) => new(items.Select(i => JsonValue.Create(i)).ToArray());

    /// <summary>
    /// Raised by Build when no node produced an outbound, carrying a fixed message.
    /// </summary>
    public sealed class NoUsableNodesException : Exception
    {
        public NoUsableNodesException() : base("没有可用的节点") { }
    }
}
