// A stand-in for the product's API server: all of its state (accounts, sessions, devices, reset codes),
// in memory, behind one lock. Billing is not real: accounts start unpaid and only tests call MarkPaid.
using System.Security.Cryptography;

namespace SylaviaServer;

/// <summary>A refusal the client reads as {"error":"CODE"} with this HTTP status.</summary>
public sealed class ApiError(int status, string code, string? updateUrl = null) : Exception(code)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public string? UpdateUrl { get; } = updateUrl;
}

// Response shapes (camelCase JSON; null members are left out).
public sealed record UserRef(string Id, string Email);
public sealed record AuthResult(UserRef User, string AccessToken, string RefreshToken, bool MustChangePassword);
public sealed record TokenPair(string AccessToken, string RefreshToken);
public sealed record AccessView(string State, bool CanConnect, string? PaidUntil = null,
    string? TrialStartedAt = null, string? TrialEndsAt = null, string? PassEndsAt = null, SubscriptionView? Subscription = null);
public sealed record SubscriptionView(string ProductId, string Status, string Store, string PeriodEnd, bool WillRenew);
public sealed record MeUser(string Id, string Email, string CreatedAt, int DeviceLimit, bool MustChangePassword);
public sealed record MeResult(MeUser User, AccessView Access);
public sealed record DeviceItem(string Id, string Name, string CreatedAt);
public sealed record DeviceList(List<DeviceItem> Devices, int Limit);
public sealed record DeviceRef(string Id, string Uuid);
public sealed record DeviceConfig(DeviceRef Device, List<Node> Nodes, string GeneratedAt);
public sealed record NewDevice(DeviceItemRef Device, DeviceConfig Config);
public sealed record DeviceItemRef(string Id, string Name);
public sealed record DeviceStatus(string? AccessUntil);

public sealed class Store
{
    private sealed class Account
    {
        public required string Id, Email;
        public required byte[] Salt, PasswordHash;
        public required DateTimeOffset CreatedAt;
        public DateTimeOffset? TrialStartedAt; // null: this email had its trial before
        public DateTimeOffset? PaidUntil;
        public bool WebSubscription; // paid by a renewing web subscription rather than a pass
        public bool MustChangePassword;
    }

    private sealed class Session
    {
        public required string AccountId, AccessToken, RefreshToken;
        public required DateTimeOffset AccessIssuedAt;
    }

    private sealed record Device(string Id, string AccountId, string Name, string Uuid, string? Fingerprint, DateTimeOffset CreatedAt);

    private sealed class ResetCode
    {
        public required string Code;
        public required DateTimeOffset ExpiresAt;
        public int WrongAttempts;
    }

    private const int MinPasswordLength = 8;
    private const int MaxResetAttempts = 5;
    private static readonly TimeSpan ResetCodeLifetime = TimeSpan.FromMinutes(15);

    private readonly object gate = new();
    private readonly SettingsFile settingsFile;
    private readonly Dictionary<string, Account> accounts = new(); // by normalised email
    private readonly List<Session> sessions = new();
    private readonly Dictionary<string, string> spentRefreshTokens = new(); // token -> account id
    private readonly List<Device> devices = new();
    private readonly Dictionary<string, ResetCode> resetCodes = new(); // by normalised email
    private readonly HashSet<string> trialUsedEmails = new();

    internal Store(SettingsFile settingsFile)
    {
        this.settingsFile = settingsFile;
        var now = DateTimeOffset.UtcNow;
        foreach (var seed in settingsFile.Current.Accounts ?? [])
        {
            var account = NewAccount(seed.Email, seed.Password, now);
            account.MustChangePassword = seed.MustChangePassword;
        }
    }

    private Settings Settings => settingsFile.Current;

    // ---------------------------------------------------------------- test hooks

    /// <summary>Billing stand-in, for tests only: the account counts as paid until the given time, by a pass
    /// that ends then, or by a web subscription whose period ends then and renews.</summary>
    public void MarkPaid(string email, DateTimeOffset until, bool webSubscription = false)
    {
        lock (gate)
        {
            var account = AccountByEmail(email);
            account.PaidUntil = until;
            account.WebSubscription = webSubscription;
        }
    }

    /// <summary>For tests: the live password-reset code for an email (also printed to the console), or null.</summary>
    public string? PendingResetCode(string email)
    {
        lock (gate) { return resetCodes.TryGetValue(Normalise(email), out var r) ? r.Code : null; }
    }

    // ---------------------------------------------------------------- auth

    public AuthResult Register(string? email, string? password, string? referralCode)
    {
        email = Normalise(email);
        var at = email.IndexOf('@');
        if (at <= 0 || email.IndexOf('.', at) < at + 2 || email.EndsWith('.')) { throw new ApiError(400, "INVALID_EMAIL"); }
        if ((password ?? "").Length < MinPasswordLength) { throw new ApiError(400, "PASSWORD_TOO_SHORT"); }
        lock (gate)
        {
            if (accounts.ContainsKey(email)) { throw new ApiError(409, "EMAIL_ALREADY_EXISTS"); }
            if (!string.IsNullOrEmpty(referralCode) && !accounts.Values.Any(a => a.Id == referralCode))
            {
                throw new ApiError(400, "INVALID_REFERRAL_CODE");
            }
            return StartSession(NewAccount(email, password!, DateTimeOffset.UtcNow));
        }
    }

    public AuthResult Login(string? email, string? password)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) { throw new ApiError(400, "MISSING_CREDENTIALS"); }
        lock (gate)
        {
            if (!accounts.TryGetValue(Normalise(email), out var account) || !PasswordMatches(account, password))
            {
                throw new ApiError(401, "INVALID_CREDENTIALS");
            }
            return StartSession(account);
        }
    }

    /// <summary>Each refresh token works once. Presenting a spent one ends every session of its account.</summary>
    public TokenPair Refresh(string? refreshToken)
    {
        lock (gate)
        {
            var session = sessions.FirstOrDefault(s => s.RefreshToken == refreshToken);
            if (session is null)
            {
                if (refreshToken is not null && spentRefreshTokens.TryGetValue(refreshToken, out var accountId))
                {
                    sessions.RemoveAll(s => s.AccountId == accountId);
                    throw new ApiError(401, "TOKEN_REUSE_DETECTED");
                }
                throw new ApiError(401, "INVALID_REFRESH_TOKEN");
            }
            spentRefreshTokens[session.RefreshToken] = session.AccountId;
            session.RefreshToken = NewToken();
            session.AccessToken = NewToken();
            session.AccessIssuedAt = DateTimeOffset.UtcNow;
            return new TokenPair(session.AccessToken, session.RefreshToken);
        }
    }

    public void Logout(string? refreshToken)
    {
        lock (gate) { sessions.RemoveAll(s => s.RefreshToken == refreshToken); }
    }

    /// <summary>The account id behind a bearer token that is known and younger than accessTokenMinutes.</summary>
    public string Authenticate(string? accessToken)
    {
        var maxAge = TimeSpan.FromMinutes(Settings.AccessTokenMinutes);
        lock (gate)
        {
            var session = accessToken is null ? null : sessions.FirstOrDefault(s => s.AccessToken == accessToken);
            if (session is null || DateTimeOffset.UtcNow - session.AccessIssuedAt > maxAge) { throw new ApiError(401, "UNAUTHORIZED"); }
            return session.AccountId;
        }
    }

    public void RequestPasswordReset(string? email)
    {
        email = Normalise(email);
        string code;
        lock (gate)
        {
            if (!accounts.ContainsKey(email)) { return; }
            code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            resetCodes[email] = new ResetCode { Code = code, ExpiresAt = DateTimeOffset.UtcNow + ResetCodeLifetime };
        }
        // In place of the email the real server would send.
        Console.WriteLine($"password reset code for {email}: {code}");
    }

    public void ConfirmPasswordReset(string? email, string? code, string? newPassword)
    {
        email = Normalise(email);
        lock (gate)
        {
            if (!resetCodes.TryGetValue(email, out var reset) || reset.ExpiresAt < DateTimeOffset.UtcNow || !accounts.TryGetValue(email, out var account))
            {
                throw new ApiError(400, "INVALID_OR_EXPIRED_CODE");
            }
            // After five wrong codes this one is dead; a new request makes a new one.
            if (reset.WrongAttempts >= MaxResetAttempts) { throw new ApiError(429, "TOO_MANY_ATTEMPTS"); }
            if (code?.Trim() != reset.Code)
            {
                reset.WrongAttempts++;
                throw new ApiError(400, "INVALID_OR_EXPIRED_CODE");
            }
            if ((newPassword ?? "").Length < MinPasswordLength) { throw new ApiError(400, "PASSWORD_TOO_SHORT"); }
            SetPassword(account, newPassword!);
            account.MustChangePassword = false;
            resetCodes.Remove(email);
            sessions.RemoveAll(s => s.AccountId == account.Id);
        }
    }

    /// <summary>Ends the account's sessions (other devices included) and starts a fresh one.</summary>
    public TokenPair ChangePassword(string accountId, string? currentPassword, string? newPassword)
    {
        lock (gate)
        {
            var account = AccountById(accountId);
            if (!PasswordMatches(account, currentPassword ?? "")) { throw new ApiError(400, "INVALID_PASSWORD"); }
            if (newPassword == currentPassword) { throw new ApiError(400, "SAME_PASSWORD"); }
            if ((newPassword ?? "").Length < MinPasswordLength) { throw new ApiError(400, "PASSWORD_TOO_SHORT"); }
            SetPassword(account, newPassword!);
            account.MustChangePassword = false;
            sessions.RemoveAll(s => s.AccountId == account.Id);
            var fresh = StartSession(account);
            return new TokenPair(fresh.AccessToken, fresh.RefreshToken);
        }
    }

    // ---------------------------------------------------------------- account

    public MeResult Me(string accountId)
    {
        var settings = Settings;
        lock (gate)
        {
            var a = AccountById(accountId);
            return new MeResult(new MeUser(a.Id, a.Email, Iso(a.CreatedAt), settings.DeviceLimit, a.MustChangePassword), AccessOf(a, settings));
        }
    }

    public AccessView Access(string accountId)
    {
        var settings = Settings;
        lock (gate) { return AccessOf(AccountById(accountId), settings); }
    }

    public void DeleteAccount(string accountId, string? password)
    {
        if (string.IsNullOrEmpty(password)) { throw new ApiError(400, "MISSING_PASSWORD"); }
        lock (gate)
        {
            var account = AccountById(accountId);
            if (!PasswordMatches(account, password)) { throw new ApiError(400, "INVALID_PASSWORD"); }
            accounts.Remove(account.Email);
            resetCodes.Remove(account.Email);
            devices.RemoveAll(d => d.AccountId == account.Id);
            sessions.RemoveAll(s => s.AccountId == account.Id);
        }
    }

    // ---------------------------------------------------------------- devices

    public DeviceList ListDevices(string accountId)
    {
        var limit = Settings.DeviceLimit;
        lock (gate)
        {
            AccountById(accountId);
            var list = devices.Where(d => d.AccountId == accountId)
                .Select(d => new DeviceItem(d.Id, d.Name, Iso(d.CreatedAt))).ToList();
            return new DeviceList(list, limit);
        }
    }

    public NewDevice AddDevice(string accountId, string? name, string? fingerprint)
    {
        var settings = Settings;
        lock (gate)
        {
            var account = AccountById(accountId);
            var access = AccessOf(account, settings);
            if (account.TrialStartedAt is null && access.State != "paid") { throw new ApiError(403, "TRIAL_ALREADY_USED"); }
            if (!access.CanConnect) { throw new ApiError(403, "ACCESS_EXPIRED"); }
            if (devices.Count(d => d.AccountId == accountId) >= settings.DeviceLimit) { throw new ApiError(403, "DEVICE_LIMIT_REACHED"); }
            var device = new Device(Guid.NewGuid().ToString(), accountId,
                string.IsNullOrWhiteSpace(name) ? "Unnamed device" : name.Trim(),
                Guid.NewGuid().ToString(), fingerprint, DateTimeOffset.UtcNow);
            devices.Add(device);
            return new NewDevice(new DeviceItemRef(device.Id, device.Name), ConfigOf(device, settings));
        }
    }

    public DeviceConfig DeviceConfigFor(string accountId, string deviceId)
    {
        var settings = Settings;
        lock (gate)
        {
            var (device, _) = ConnectableDevice(accountId, deviceId, settings);
            return ConfigOf(device, settings);
        }
    }

    public DeviceStatus DeviceStatusFor(string accountId, string deviceId)
    {
        var settings = Settings;
        lock (gate)
        {
            var (_, access) = ConnectableDevice(accountId, deviceId, settings);
            return new DeviceStatus(access.PaidUntil ?? access.TrialEndsAt);
        }
    }

    public void DeleteDevice(string accountId, string deviceId)
    {
        lock (gate)
        {
            AccountById(accountId);
            if (devices.RemoveAll(d => d.Id == deviceId && d.AccountId == accountId) == 0) { throw new ApiError(404, "DEVICE_NOT_FOUND"); }
        }
    }

    // ---------------------------------------------------------------- helpers (callers hold the lock)

    private Account NewAccount(string email, string password, DateTimeOffset trialStart)
    {
        email = Normalise(email);
        var account = new Account
        {
            Id = Guid.NewGuid().ToString(),
            Email = email,
            Salt = [],
            PasswordHash = [],
            CreatedAt = DateTimeOffset.UtcNow,
            // An email gets one trial, ever: deleting the account and registering again doesn't renew it.
            TrialStartedAt = trialUsedEmails.Add(email) ? trialStart : null,
        };
        SetPassword(account, password);
        accounts[email] = account;
        return account;
    }

    private AuthResult StartSession(Account account)
    {
        var session = new Session
        {
            AccountId = account.Id,
            AccessToken = NewToken(),
            RefreshToken = NewToken(),
            AccessIssuedAt = DateTimeOffset.UtcNow,
        };
        sessions.Add(session);
        return new AuthResult(new UserRef(account.Id, account.Email), session.AccessToken, session.RefreshToken, account.MustChangePassword);
    }

    private (Device, AccessView) ConnectableDevice(string accountId, string deviceId, Settings settings)
    {
        var account = AccountById(accountId);
        var device = devices.FirstOrDefault(d => d.Id == deviceId && d.AccountId == accountId)
            ?? throw new ApiError(404, "DEVICE_NOT_FOUND");
        var access = AccessOf(account, settings);
        if (!access.CanConnect) { throw new ApiError(403, "ACCESS_EXPIRED"); }
        return (device, access);
    }

    private static AccessView AccessOf(Account a, Settings settings)
    {
        var now = DateTimeOffset.UtcNow;
        if (a.PaidUntil is { } paidUntil && paidUntil > now)
        {
            return a.WebSubscription
                ? new AccessView("paid", true, PaidUntil: Iso(paidUntil),
                    Subscription: new SubscriptionView("web-monthly", "active", "web", Iso(paidUntil), WillRenew: true))
                : new AccessView("paid", true, PaidUntil: Iso(paidUntil), PassEndsAt: Iso(paidUntil));
        }
        if (a.TrialStartedAt is { } start && start.AddDays(settings.TrialDays) is var end && end > now)
        {
            return new AccessView("trial", true, TrialStartedAt: Iso(start), TrialEndsAt: Iso(end));
        }
        return new AccessView("expired", false);
    }

    private static DeviceConfig ConfigOf(Device device, Settings settings) =>
        new(new DeviceRef(device.Id, device.Uuid),
            (settings.Nodes ?? []).Select(n => n with { Uuid = device.Uuid }).ToList(),
            Iso(DateTimeOffset.UtcNow));

    private Account AccountById(string id) =>
        accounts.Values.FirstOrDefault(a => a.Id == id) ?? throw new ApiError(401, "UNAUTHORIZED");

    private Account AccountByEmail(string email) =>
        accounts.TryGetValue(Normalise(email), out var a) ? a : throw new KeyNotFoundException("no account for " + email);

    private static void SetPassword(Account account, string password)
    {
        account.Salt = RandomNumberGenerator.GetBytes(16);
        account.PasswordHash = Hash(password, account.Salt);
    }

    private static bool PasswordMatches(Account account, string password) =>
        CryptographicOperations.FixedTimeEquals(Hash(password, account.Salt), account.PasswordHash);

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    private static string Normalise(string? email) => (email ?? "").Trim().ToLowerInvariant();
    private static string NewToken() => RandomNumberGenerator.GetHexString(64, lowercase: true);
    internal static string Iso(DateTimeOffset time) => time.ToUniversalTime().ToString("O");
}
