// A stand-in for the product's API server: its settings (server.json), re-read on every use so a test or a
// run can edit the file while the server is up.
using System.Text.Json;

namespace SylaviaServer;

public sealed record Settings(
    string MinimumBuild = "1.0.0",
    string LatestBuild = "1.0.0",
    string UpdateUrl = "",
    List<Notice>? Notices = null,
    List<string>? EdgeIps = null,
    double TrialDays = 7,
    double AccessTokenMinutes = 15,
    int DeviceLimit = 3,
    List<Node>? Nodes = null,
    List<SeedAccount>? Accounts = null);

/// <summary>A notice for /app-config, with APIClient.Notice's fields.</summary>
public sealed record Notice(string Id, string TitleEn, string BodyEn, string Level = "info", string? PublishedAt = null,
    string? TitleZhHans = null, string? BodyZhHans = null, string? TitleZhHant = null, string? BodyZhHant = null);

/// <summary>A tunnel node as the client's NodeConfig reads it; Uuid is filled in per device.</summary>
public sealed record Node(string Id, string Name, string Protocol, string Server, int Port, string? Uuid = null,
    string? Region = null, string? DisplayName = null, string? Flow = null, Tls? Tls = null, Transport? Transport = null);

public sealed record Tls(string? ServerName = null, string? Fingerprint = null, Reality? Reality = null, string? CertificatePem = null);
public sealed record Reality(string PublicKey, string ShortId);
public sealed record Transport(string Type, string Path, string? Host = null);

/// <summary>An account created when the server starts.</summary>
public sealed record SeedAccount(string Email, string Password, bool MustChangePassword = false);

/// <summary>Reads server.json on every access. A read that fails while someone is rewriting the file falls
/// back to the last good copy; the first read must succeed.</summary>
public sealed class SettingsFile
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private Settings? last;

    public SettingsFile(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
        _ = Current; // fail fast on a missing or broken file
    }

    public string Path { get; }

    public Settings Current
    {
        get
        {
            try
            {
                var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path), Json)
                    ?? throw new JsonException("server.json is empty");
                last = settings;
                return settings;
            }
            catch (Exception e) when (e is IOException or JsonException && last is not null)
            {
                return last!;
            }
        }
    }
}
