/*
 * Checks the rules under the app without any server or core running: CoreStartRequest.Validate
 * limits, the JSON the config builder emits, how exceptions map to localised error keys, language
 * lookup in L.Get, and build version order. Build parses the builder's output so assertions can
 * walk outbounds, inbounds, DNS and route rules. Outbounds leaves out the fixed proxy and direct
 * outbounds, so for these samples only the per-node outbounds remain.
 */
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Sylavia.Service;
using Sylavia.Shared;
using Xunit;
using Options = Sylavia.Shared.SingBoxConfigBuilder.Options;

namespace Sylavia.Tests;

/// <summary>The rules the jobs rest on: what a core may be started with, what config it gets, and
/// what the user is told.</summary>
public class RuleTests
{
    /// <summary>
    /// Each case changes one field of a valid request. The true rows sit on the accepted edge of a
    /// limit (100 nodes, 20 API hosts, 8 edge IPs, port 1024); the false rows go one step past it
    /// or are malformed.
    /// </summary>
    [Theory]
    [InlineData("as is", true)]
    [InlineData("100 nodes", true)]
    [InlineData("20 api hosts", true)]
    [InlineData("8 edge ips", true)]
    [InlineData("port 1024, no lists, no proxy", true)]
    [InlineData("no nodes", false)]
    [InlineData("101 nodes", false)]
    [InlineData("unknown protocol", false)]
    [InlineData("process not an exe", false)]
    [InlineData("21 api hosts", false)]
    [InlineData("bad api host", false)]
    [InlineData("9 edge ips", false)]
    [InlineData("edge not an ip", false)]
    [InlineData("clash port 1023", false)]
    [InlineData("lowercase secret", false)]
    [InlineData("proxy on the clash port", false)]
    [InlineData("proxy without api hosts", false)]
    public void CoreStartRequestIsCheckedBeforeAnyCoreStarts(string change, bool valid)
    {
        // Starts with one edge IP so the edge cases change a list that already exists; with Clash
        // port 20000 the API proxy sits on 20001.
        var ok = Sample.Request(20000) with { CdnEdgeIps = ["192.0.2.1"] };
        var request = change switch
        {
            "as is" => ok,
            "100 nodes" => ok with { Nodes = Enumerable.Repeat(Sample.Reality, 100).ToList() },
            "20 api hosts" => ok with { ApiHosts = Hosts(20) },
            "8 edge ips" => ok with { CdnEdgeIps = Enumerable.Range(1, 8).Select(i => $"192.0.2.{i}").ToList() },
            "port 1024, no lists, no proxy" => ok with { ClashApi = ok.ClashApi with { Port = 1024 }, ApiHosts = null, CdnEdgeIps = null, ApiProxy = null },
            "no nodes" => ok with { Nodes = [] },
            "101 nodes" => ok with { Nodes = Enumerable.Repeat(Sample.Reality, 101).ToList() },
            "unknown protocol" => ok with { OnlyProtocol = "vmess" },
            "process not an exe" => ok with { AppProcessName = "Sylavia" },
            "21 api hosts" => ok with { ApiHosts = Hosts(21) },
            "bad api host" => ok with { ApiHosts = ["api.sylavia.example/x"] },
            "9 edge ips" => ok with { CdnEdgeIps = Enumerable.Range(1, 9).Select(i => $"192.0.2.{i}").ToList() },
            "edge not an ip" => ok with { CdnEdgeIps = ["cdn.sylavia.example"] },
            "clash port 1023" => ok with { ClashApi = ok.ClashApi with { Port = 1023 } },
            "lowercase secret" => ok with { ClashApi = ok.ClashApi with { Secret = ok.ClashApi.Secret.ToLowerInvariant() } },
            "proxy on the clash port" => ok with { ApiProxy = ok.ApiProxy! with { Port = 20000 } },
            "proxy without api hosts" => ok with { ApiHosts = null },
            _ => throw new ArgumentOutOfRangeException(nameof(change)),
        };

        // Record.Exception returns null when Validate doesn't throw, and IsType demands exactly
        // ArgumentException, not a subclass.
        var error = Record.Exception(request.Validate);

        if (valid) Assert.Null(error);
        else Assert.IsType<ArgumentException>(error);

        static List<string> Hosts(int n) => Enumerable.Range(1, n).Select(i => $"api{i}.sylavia.example").ToList();
    }

    static JsonNode Build(IReadOnlyList<NodeConfig> nodes, Options options) =>
        JsonNode.Parse(SingBoxConfigBuilder.Build(nodes, options))!;

    /// <summary>
    /// Only RuleSetDirectory is set; the plain checks below show what the other defaults produce:
    /// domain routing on, one inbound, no experimental block.
    /// </summary>
    static Options Plain => new(RuleSetDirectory: "rules");

    /// <summary>
    /// Every outbound except the fixed proxy group and direct, in config order.
    /// </summary>
    static List<JsonNode> Outbounds(JsonNode config) =>
        config["outbounds"]!.AsArray().Select(o => o!).Where(o => (string?)o["tag"] is not ("proxy" or "direct")).ToList();

    [Fact]
    public void NodeTagsKeepTheirIndexAndEdgesGetOneOutboundEach()
    {
        var all = Build(Sample.Nodes, Plain);
        // A tag is made from the node's list index, its second field and its protocol; for
        // example, the second sample gives node-1-hongkong-1-hysteria2.
        Assert.Equal(["node-0-tokyo-1-vless-reality", "node-1-hongkong-1-hysteria2", "node-2-singapore-1-vless-ws"],
            Outbounds(all).Select(o => (string)o["tag"]!));

        // Only vless-ws, over two CDN edges: the skipped nodes still count for the index.
        var edges = Build(Sample.Nodes, Plain with { OnlyProtocol = "vless-ws", CdnEdgeIps = ["192.0.2.1", "192.0.2.2"] });
        var outbounds = Outbounds(edges);
        // Edge outbounds add e and the edge's index after the node index, so node 2 over edges 0
        // and 1 gives node-2-e0 and node-2-e1.
        Assert.Equal(["node-2-e0-singapore-1-vless-ws", "node-2-e1-singapore-1-vless-ws"], outbounds.Select(o => (string)o["tag"]!));
        Assert.Equal(["192.0.2.1", "192.0.2.2"], outbounds.Select(o => (string)o["server"]!));
        // The edge only replaces where to connect; TLS and the ws Host still name the node.
        Assert.All(outbounds, o => Assert.Equal("cdn.sylavia.example", (string)o["tls"]!["server_name"]!));
        Assert.All(outbounds, o => Assert.Equal("cdn.sylavia.example", (string)o["transport"]!["headers"]!["Host"]!));

        // The urltest group holds exactly the node outbounds.
        var proxy = edges["outbounds"]!.AsArray().Single(o => (string?)o!["tag"] == "proxy")!;
        // Same tags in the same order, so a skipped node leaves no tag behind in the group.
        Assert.Equal(outbounds.Select(o => (string)o["tag"]!), proxy["outbounds"]!.AsArray().Select(t => (string)t!));
    }

    [Fact]
    public void NodesMissingWhatTheirProtocolNeedsAreDropped()
    {
        // Each broken node lacks the one part its protocol needs or names an unknown protocol;
        // null! gets the nulls past the nullable checks.
        List<NodeConfig> broken =
        [
            Sample.Reality with { Tls = Sample.Reality.Tls! with { Reality = null! } },
            Sample.Hysteria with { Tls = Sample.Hysteria.Tls! with { CertificatePem = null! } },
            Sample.Ws with { Transport = null! },
            Sample.Ws with { Transport = new("grpc", "/ws") },
            Sample.Ws with { Tls = null! },
            Sample.Reality with { Protocol = "vmess" },
        ];

        var config = Build([.. broken, Sample.Hysteria], Plain);
        // The six broken nodes use indexes 0 to 5, so the one good Hysteria node keeps index 6.
        Assert.Equal(["node-6-hongkong-1-hysteria2"], Outbounds(config).Select(o => (string)o["tag"]!));

        // With nothing usable, the builder throws NoUsableNodesException, and an OnlyProtocol
        // filter that matches no node counts the same.
        Assert.Throws<SingBoxConfigBuilder.NoUsableNodesException>(() => Build(broken, Plain));
        Assert.Throws<SingBoxConfigBuilder.NoUsableNodesException>(() => Build([Sample.Reality], Plain with { OnlyProtocol = "hysteria2" }));
    }

    [Fact]
    public void OptionsAddAndRemoveTheirParts()
    {
        // True when some route rule's first rule_set is geosite-cn, which shows domain routing is
        // in the config.
        static bool RoutesGeositeCn(JsonNode c) =>
            c["route"]!["rules"]!.AsArray().Any(r => r!["rule_set"]?[0]?.GetValue<string>() == "geosite-cn");

        var plain = Build(Sample.Nodes, Plain);
        Assert.True(plain["dns"]!["reverse_mapping"]!.GetValue<bool>());
        Assert.True(RoutesGeositeCn(plain));
        Assert.Single(plain["inbounds"]!.AsArray());
        Assert.Null(plain["experimental"]);

        var full = Build(Sample.Nodes, Plain with
        {
            DomainRouting = false,
            ApiHosts = ["api.sylavia.example"],
            ApiProxy = new(20001, "USER", "PASS"),
            ClashApi = new(20000, "SECRET"),
        });
        // With domain routing off and the API options set, reverse mapping and the geosite-cn rule
        // are gone.
        Assert.Null(full["dns"]!["reverse_mapping"]);
        Assert.False(RoutesGeositeCn(full));

        // The API proxy becomes a mixed inbound on loopback at ApiProxy's port.
        var apiIn = full["inbounds"]!.AsArray().Single(i => (string?)i!["tag"] == "api-in")!;
        Assert.Equal("mixed", (string?)apiIn["type"]);
        Assert.Equal("127.0.0.1", (string?)apiIn["listen"]);
        Assert.Equal(20001, (int?)apiIn["listen_port"]);
        // The API inbound is decided first: API hosts go to the proxy, anything else is refused.
        var rules = full["route"]!["rules"]!.AsArray();
        Assert.Equal("""{"inbound":["api-in"],"domain":["api.sylavia.example"],"outbound":"proxy"}""", rules[0]!.ToJsonString());
        // This reject only spares the API hosts because the rule before it has already sent them
        // to the proxy.
        Assert.Equal("""{"inbound":["api-in"],"action":"reject"}""", rules[1]!.ToJsonString());

        // The Clash API is bound to loopback at its port and carries the secret as given.
        Assert.Equal("127.0.0.1:20000", (string?)full["experimental"]!["clash_api"]!["external_controller"]);
        Assert.Equal("SECRET", (string?)full["experimental"]!["clash_api"]!["secret"]);
    }

    /// <summary>
    /// Each row pairs an exception with the key ErrorMessage.Text must pick. Socket errors split
    /// into no internet (host not found) and can't reach (refused). Known API error codes pick
    /// their own key, and unknown ones or non-JSON bodies fall back by status: 500 and 502 to
    /// error_server, 400 to error_generic.
    /// </summary>
    public static TheoryData<Exception, string> Errors => new()
    {
        { new AuthSession.SessionNotSavedException(), "error_session_not_saved" },
        { new HttpRequestException("dns", new SocketException((int)SocketError.HostNotFound)), "error_no_internet" },
        { new HttpRequestException("refused", new SocketException((int)SocketError.ConnectionRefused)), "error_cannot_reach_server" },
        { new TimeoutException(), "error_cannot_reach_server" },
        { new APIClient.NotAuthenticatedException(), "error_session_ended" },
        { new SingBoxConfigBuilder.NoUsableNodesException(), "error_no_servers" },
        { new ServiceUnavailableException(), "error_service_unavailable" },
        { Failed(401, "INVALID_CREDENTIALS"), "error_invalid_credentials" },
        { Failed(403, "DEVICE_LIMIT_REACHED"), "error_device_limit" },
        { Failed(403, "ACCESS_EXPIRED"), "error_plan_ended" },
        { Failed(400, "MISSING_CREDENTIALS"), "error_missing_password" },
        { Failed(426, "APP_UPDATE_REQUIRED"), "error_update_required" },
        // Codes this build doesn't know fall back by status.
        { Failed(500, "SOMETHING_NEW"), "error_server" },
        { new APIClient.RequestFailedException(502, "<html>bad gateway</html>"), "error_server" },
        { Failed(429, "TOO_MANY_ATTEMPTS"), "error_too_many_attempts" },
        { Failed(400, "SOMETHING_NEW"), "error_generic" },
        { new InvalidOperationException(), "error_generic" },
    };

    /// <summary>
    /// The $$ raw string needs doubled braces to interpolate, so the single braces stay as JSON and
    /// give {"error":"CODE"}.
    /// </summary>
    static APIClient.RequestFailedException Failed(int status, string code) => new(status, $$"""{"error":"{{code}}"}""");

    [Theory]
    [MemberData(nameof(Errors))]
    public void ErrorsAreToldInTheUsersWords(Exception error, string key)
    {
        // L.Get returns the key itself when no table has it, so a different value shows the key
        // has text.
        Assert.NotEqual(key, L.Get(key)); // the string exists
        Assert.Equal(L.Get(key), ErrorMessage.Text(error));
    }

    [Fact]
    public void TextsFollowTheSelectedLanguage()
    {
        // The language is kept in SharedSettings, so the earlier value is put back for the tests
        // that follow.
        var saved = SharedSettings.AppLanguage;
        try
        {
            AppLanguage.Selected = AppLanguage.SimplifiedChinese;
            Assert.Equal("出了点问题，请重试。", L.Get("error_generic"));
            Assert.Equal("出了点问题，请重试。", ErrorMessage.Text(new InvalidOperationException()));
            // Missing from every table: the key itself. (No key is missing from one table only, so
            // the fallback to English can't be reached with the shipped strings.)
            Assert.Equal("no_such_key", L.Get("no_such_key"));
        }
        finally
        {
            SharedSettings.AppLanguage = saved;
        }
    }

    /// <summary>
    /// Versions compare number by number: 1.10 is above 1.9, a missing part equals zero so 1.0
    /// equals 1.0.0, and 2.beta compares equal to 2.0.
    /// </summary>
    [Theory]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("1.0", "1.0.0", 0)]
    [InlineData("2.beta", "2.0", 0)]
    [InlineData("1.2.3", "1.3", -1)]
    public void BuildsCompareNumberByNumber(string a, string b, int expected)
    {
        // Only the sign is checked, both ways round, so the order must be antisymmetric whatever
        // the magnitude.
        Assert.Equal(expected, Math.Sign(AppUpdateChecker.Compare(a, b)));
        Assert.Equal(-expected, Math.Sign(AppUpdateChecker.Compare(b, a)));
    }
}
