using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sylavia.Shared;

/// <summary>
/// Talks to the Sylavia server over HTTPS and holds the signed-in session. Every response is JSON (even
/// errors); auth via Authorization: Bearer &lt;accessToken&gt;, and the access token is refreshed against the
/// refresh token.
/// </summary>
public static partial class APIClient
{
    public static string AppVersion => typeof(APIClient).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static async Task<AppConfig> FetchAppConfig()
    {
        var response = await Send("/app-config", HttpMethod.Get);
        response.Check();
        var config = ApiJson.Decode<AppConfig>(response.Body);
        // Bank the full host list so the next launch starts from the last set the server sent, not just the
        // compiled-in seeds.
        ApiRoutes.SaveRemote(config.ApiHosts, config.EdgeIps);
        return config;
    }

    /// <summary>Raised when the server rejects this build (HTTP 426) and says a newer version is out. The
    /// argument is the download page (null if none), so the caller can say "go get the new version".</summary>
    public static event Action<string?>? UpdateRequired;

    private static string SessionFile => Path.Combine(FilePath.SharedDirectory, "session.dat");

    /// <summary>
    /// Every get re-reads and decrypts the file, so two reads can disagree; callers take one
    /// snapshot and compare it with a later read to detect a concurrent rotation. SessionLock
    /// serialises file access only, not a whole read-modify-write.
    /// </summary>
    private static StoredSession? Session
    {
        get
        {
            lock (SessionLock)
            {
                try
                {
                    var data = File.ReadAllBytes(SessionFile);
                    // Must mirror the setter: DPAPI-protected for the current user on Windows,
                    // plain UTF-8 JSON bytes elsewhere.
                    if (OperatingSystem.IsWindows()) { data = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser); }
                    return ApiJson.Decode<StoredSession>(Encoding.UTF8.GetString(data));
                }
                catch (Exception e) when (e is IOException or JsonException or CryptographicException or UnauthorizedAccessException)
                {
                    // A missing, corrupt or undecryptable file all count as signed out; nothing is
                    // thrown.
                    return null; // no session file or unreadable
                }
            }
        }
        set
        {
            lock (SessionLock)
            {
                // Clearing sits outside the try, so an I/O failure while deleting propagates; a
                // failed write is logged and propagates too, so the caller does not take it for success.
                if (value is null) { File.Delete(SessionFile); return; }
                try
                {
                    var data = Encoding.UTF8.GetBytes(ApiJson.Encode(value));
                    if (OperatingSystem.IsWindows()) { data = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser); }
                    FilePath.AtomicWrite(SessionFile, data);
                }
                catch (Exception e) { TunnelEventLog.Write("登录态写入失败: " + e.Message); throw; }
            }
        }
    }

    public static SessionUser? CurrentUser => Session?.User;
    public static bool MustChangePassword => Session?.MustChangePassword ?? false;

    public static event Action? SessionExpired;
    public static event Action? MustChangePasswordChanged;

    // --- auth ---
    public static Task Register(string email, string password, string? referralCode = null) =>
        PostAuth("/auth/register", email, password, referralCode is { Length: > 0 } ? referralCode : null);
    public static Task Login(string email, string password) => PostAuth("/auth/login", email, password);

    private static async Task PostAuth(string path, string email, string password, string? referralCode = null)
    {
        // Without a code the key is omitted entirely rather than sent as null.
        var body = referralCode is null
            ? ApiJson.Encode(new { email, password })
            : ApiJson.Encode(new { email, password, referralCode });
        var response = await Send(path, HttpMethod.Post, body);
        response.Check();
        var auth = ApiJson.Decode<AuthResponse>(response.Body);
        // Replaces any stored session outright, including its must-change-password flag.
        Session = new StoredSession(auth.User, auth.AccessToken, auth.RefreshToken, auth.MustChangePassword);
    }

    public static async Task RequestPasswordReset(string email)
    {
        var response = await Send("/auth/password-reset/request", HttpMethod.Post, ApiJson.Encode(new { email }));
        response.Check();
    }

    /// <summary>Sets a new password with the code emailed for it. Nothing to store.</summary>
    public static async Task ConfirmPasswordReset(string email, string code, string newPassword)
    {
        var response = await Send("/auth/password-reset/confirm", HttpMethod.Post, ApiJson.Encode(new { email, code, newPassword }));
        response.Check();
    }

    /// <summary>Best-effort: revoke the refresh token on the server, then drop the local sign-in regardless.</summary>
    public static async Task Logout()
    {
        var session = Session;
        if (session is not null)
        {
            // Sent without an access token, carrying only the refresh token, with a 10 s limit
            // instead of the 20 s default.
            try { await Send("/auth/logout", HttpMethod.Post, ApiJson.Encode(new { refreshToken = session.RefreshToken }), timeout: TimeSpan.FromSeconds(10)); }
            catch (Exception) { /* ignore: the local sign-in is dropped regardless */ }
        }
        // Cleared even when the server call failed or timed out.
        Session = null;
    }

    // --- tokens ---

    private static readonly object SessionLock = new();

    // Each refresh token works once and hands back a new pair, and re-presenting a spent one can end the
    // session. So two refreshes racing in parallel is worse than either failing: refreshes run one at a time.
    private static readonly SemaphoreSlim RefreshLock = new(1, 1);

    // The server's session-over answers to a refresh.
    private static readonly HashSet<string> SessionEndedCodes = new() { "INVALID_REFRESH_TOKEN", "TOKEN_REUSE_DETECTED" };
    /// <summary>
    /// Status codes for which SendDirect tries another route.
    /// </summary>
    private static readonly HashSet<int> CloudflareOriginErrors = new() { 521, 522, 523, 525, 526, 530 };

    /// <summary>
    /// Trade the stored refresh token for a fresh access token. Refreshes run one at a time, and one is
    /// skipped when another call already rotated the pair while this one waited.
    /// </summary>
    public static async Task RefreshAccessToken()
    {
        // Read before waiting, so that after the wait a different stored token shows another
        // caller already rotated the pair.
        var before = Session?.RefreshToken;
        await RefreshLock.WaitAsync();
        try
        {
            // Someone rotated while we waited: the token we came in with is spent, but the session is
            // alive, under a freshly stored pair. Letting this call through would spend that one too.
            if (before is not null && Session?.RefreshToken != before) { return; }
            // With no session at entry, before is null and PerformRefresh throws
            // NotAuthenticatedException.
            await PerformRefresh();
        }
        finally { RefreshLock.Release(); }
    }

    /// <summary>
    /// Only called while RefreshLock is held; the session can still change underneath through
    /// login, logout or ChangePassword.
    /// </summary>
    private static async Task PerformRefresh()
    {
        var current = Session ?? throw new NotAuthenticatedException();
        var response = await Send("/auth/refresh", HttpMethod.Post, ApiJson.Encode(new { refreshToken = current.RefreshToken }));
        if (response.Status == 401)
        {
            // The stored pair changed while this refresh was out: the session is still alive under it.
            var nowLive = Session;
            if (nowLive is not null && nowLive.RefreshToken != current.RefreshToken) { return; }
            var failure = new RequestFailedException(response.Status, response.Body);
            if (failure.ServerCode is { } code && SessionEndedCodes.Contains(code))
            {
                // The session is cleared and listeners told before throwing, so handlers already
                // see CurrentUser as null.
                ExpireSession();
                throw new NotAuthenticatedException();
            }
            // A plain 401 is not evidence the session is gone, so the sign-in is kept.
            throw failure;
        }
        response.Check();
        var tokens = ApiJson.Decode<Tokens>(response.Body);
        var session = Session;
        // It changed while we held the lock: don't overwrite the newer pair with this older one.
        if (session is null || session.RefreshToken != current.RefreshToken) { return; }
        // with keeps the user and must-change-password flag and swaps only the pair.
        Session = session with { AccessToken = tokens.AccessToken, RefreshToken = tokens.RefreshToken };
    }

    private static void ExpireSession()
    {
        Session = null;
        // Raised after the file is gone, so handlers reading CurrentUser get null.
        SessionExpired?.Invoke();
    }

    // --- account ---

    /// <summary>GET /me: the signed-in user's profile + current access state, as the server computes it.</summary>
    public static async Task<MeResponse> FetchMe()
    {
        var me = ApiJson.Decode<MeResponse>(await SendAuthorized("/me", HttpMethod.Get));
        // Pick up a change to the must-change-password flag the server reports on the profile.
        if (me.User.MustChangePassword is { } flag && Session is { } session && session.MustChangePassword != flag)
        {
            Session = session with { MustChangePassword = flag };
            MustChangePasswordChanged?.Invoke();
        }
        return me;
    }

    /// <summary>POST /billing/web-purchase-url: the web page to pay on.</summary>
    public static async Task<string?> WebPurchaseUrl() =>
        ApiJson.Decode<UrlResponse>(await SendAuthorized("/billing/web-purchase-url", HttpMethod.Post, "{}")).Url;

    /// <summary>GET /billing/manage-url: the web page to manage the subscription on.</summary>
    public static async Task<string?> ManageSubscriptionUrl() =>
        ApiJson.Decode<UrlResponse>(await SendAuthorized("/billing/manage-url", HttpMethod.Get)).Url;

    /// <summary>POST /billing/sync: ask the server to bring the account's billing up to date and return the
    /// resulting access state.</summary>
    public static async Task<Access?> SyncBilling() =>
        ApiJson.Decode<AccessResponse>(await SendAuthorized("/billing/sync", HttpMethod.Post, "{}")).Access;

    /// <summary>POST /auth/change-password: swaps the session's tokens for the fresh pair the server returns
    /// and clears the mustChangePassword flag.</summary>
    public static async Task ChangePassword(string currentPassword, string newPassword)
    {
        var body = new JsonObject { ["currentPassword"] = currentPassword, ["newPassword"] = newPassword };
        // Included only when a session is stored.
        if (Session?.RefreshToken is { } refresh) { body["refreshToken"] = refresh; }
        var response = await SendAuthorized("/auth/change-password", HttpMethod.Post, body.ToJsonString());
        var tokens = ApiJson.Decode<Tokens>(response);
        if (Session is { } session)
        {
            // With no session stored, the returned pair is discarded.
            Session = session with { AccessToken = tokens.AccessToken, RefreshToken = tokens.RefreshToken, MustChangePassword = false };
        }
        // Fires even when no session was stored to update.
        MustChangePasswordChanged?.Invoke();
    }

    /// <summary>DELETE /me, confirmed with the password; then drops the local sign-in.</summary>
    public static async Task DeleteAccount(string password)
    {
        await SendAuthorized("/me", HttpMethod.Delete, ApiJson.Encode(new { password }));
        // Reached only after the server accepted the delete; a failure throws first and keeps the
        // sign-in.
        Session = null;
    }

    // --- devices ---

    public static async Task<DeviceListResponse> ListDevices() =>
        ApiJson.Decode<DeviceListResponse>(await SendAuthorized("/devices", HttpMethod.Get));

    /// <summary>Registers this device and returns its tunnel config. The body carries the refresh token and,
    /// when known, the device fingerprint.</summary>
    public static async Task<RegisterDeviceResponse> RegisterDevice(string name, string? fingerprint)
    {
        var body = new JsonObject { ["name"] = name };
        if (Session?.RefreshToken is { } refresh) { body["refreshToken"] = refresh; }
        // The fingerprint key is omitted, not sent as null, when unknown.
        if (fingerprint is not null) { body["deviceFingerprint"] = fingerprint; }
        return ApiJson.Decode<RegisterDeviceResponse>(await SendAuthorized("/devices", HttpMethod.Post, body.ToJsonString()));
    }

    /// <summary>(Re)fetches a device's config (GET /devices/:id/config).</summary>
    public static async Task<DeviceConfig> FetchDeviceConfig(string deviceId) =>
        ApiJson.Decode<DeviceConfig>(await SendAuthorized("/devices/" + deviceId + "/config", HttpMethod.Get));

    /// <summary>GET /devices/:id/status: the server-computed time (UTC) access lasts until; null when the
    /// server names none or the body isn't a status.</summary>
    public static async Task<DateTimeOffset?> CheckDeviceStatus(string deviceId)
    {
        var body = await SendAuthorized("/devices/" + deviceId + "/status", HttpMethod.Get);
        try
        {
            // An AccessUntil that is present but doesn't parse also yields null.
            return ParseIsoDate(ApiJson.Decode<DeviceStatus>(body).AccessUntil);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Parses an ISO instant from the server, as UTC when it carries no offset.</summary>
    public static DateTimeOffset? ParseIsoDate(string? iso) =>
        iso is not null && DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d
            : null;

    /// <summary>DELETE /devices/:id.</summary>
    public static Task DeleteDevice(string id) => SendAuthorized("/devices/" + id, HttpMethod.Delete);

    // --- transport ---

    /// <summary>
    /// Authorized request: 401 ⇒ refresh the access token (only when the token that was used is still the
    /// current one) and resend once.
    /// </summary>
    private static async Task<string> SendAuthorized(string path, HttpMethod method, string? body = null)
    {
        if (Session?.AccessToken is not { } initialToken) { throw new NotAuthenticatedException(); }
        var tokenUsed = initialToken;
        var response = await Send(path, method, body, tokenUsed);
        // Access token expired: refresh and resend.
        if (response.Status == 401 && Session is not null)
        {
            // Refresh only when the rejected token is still current; if it differs, another call
            // already refreshed and the resend just uses the newer token.
            if (Session?.AccessToken == tokenUsed) { await RefreshAccessToken(); }
            // A refresh that ended the session leaves no token, so this throws instead of
            // resending.
            var retryToken = Session?.AccessToken ?? throw new NotAuthenticatedException();
            var retry = await Send(path, method, body, retryToken);
            // The resend gets no second refresh: a repeated 401 surfaces as
            // RequestFailedException.
            retry.Check();
            return retry.Body;
        }
        response.Check();
        return response.Body;
    }

    /// <summary>
    /// GET can always be resent. Other methods only when the failure came before the request
    /// reached the server (DNS, connect, TLS), so a resend can't repeat a side effect.
    /// </summary>
    private static bool SafeToResend(HttpMethod method, Exception e) =>
        method == HttpMethod.Get ||
        (e is HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError or
            HttpRequestError.NameResolutionError or HttpRequestError.SecureConnectionError });

    /// <summary>
    /// The transport path, most to least preferred: a custom base URL when one is set; the tunnel while it's
    /// preferred; the direct routes; and, when those fail in a way a resend is safe for, the tunnel once more.
    /// </summary>
    private static async Task<Response> Send(string path, HttpMethod method, string? body = null, string? accessToken = null, TimeSpan? timeout = null)
    {
        if (ApiRoutes.CustomBaseUrl is { } customBaseUrl)
        {
            // A custom base URL bypasses route switching and both tunnel paths; its failures reach
            // the caller unchanged.
            return await Exchange(ApiRoutes.ClientFor(null), customBaseUrl.TrimEnd('/') + path, method, body, accessToken, timeout);
        }
        // Resolved before the branches because the tunnel requests also address route.Host.
        var route = await ApiRoutes.Current();
        if (TunnelApi.Preferred)
        {
            try
            {
                var viaTunnel = await SendViaTunnel();
                TunnelApi.MarkWorked();
                return viaTunnel;
            }
            catch (Exception e) when (e is HttpRequestException or TimeoutException)
            {
                TunnelApi.MarkFailed();
                // A non-resendable request that failed over the tunnel is not tried again
                // directly.
                if (!SafeToResend(method, e)) { throw; }
            }
        }
        try
        {
            // A failure here falls back to the tunnel only when it is available, wasn't already
            // tried above (not Preferred), and a resend is safe.
            return await SendDirect(route, path, method, body, accessToken, timeout);
        }
        catch (Exception direct) when ((direct is HttpRequestException or TimeoutException)
            && TunnelApi.Available && !TunnelApi.Preferred && SafeToResend(method, direct))
        {
            Response viaTunnel;
            try { viaTunnel = await SendViaTunnel(); }
            catch (Exception tunnel) when (tunnel is HttpRequestException or TimeoutException)
            {
                TunnelEventLog.Write("接口直连和经隧道都不通：" + direct.GetType().Name + " / " + tunnel.GetType().Name);
                // Surfaces the direct failure, not the tunnel one, with its original stack trace;
                // the throw after it is never reached.
                ExceptionDispatchInfo.Throw(direct);
                throw;
            }
            TunnelEventLog.Write("接口直连不通（" + direct.GetType().Name + "），改经隧道，10 分钟内都先走隧道");
            TunnelApi.MarkWorked();
            return viaTunnel;
        }

        Task<Response> SendViaTunnel() =>
            Exchange(TunnelApi.Client, "https://" + route.Host + path, method, body, accessToken, timeout);
    }

    /// <summary>Sends on the given route; on an origin error or a transport failure, tries the next route
    /// once (a transport failure only when a resend is safe).</summary>
    private static async Task<Response> SendDirect(ApiRoute route, string path, HttpMethod method, string? body, string? accessToken, TimeSpan? timeout)
    {
        try
        {
            var response = await SendVia(route);
            // These statuses mean the edge answered but couldn't reach the origin, so another
            // route may still succeed. Any other status, including errors, is returned as is.
            if (!CloudflareOriginErrors.Contains(response.Status)) { return response; }
            var next = await ApiRoutes.Pick();
            // With no other route, the origin-error response itself is returned and the caller's
            // Check throws on it.
            return next is null || next == route ? response : await SendVia(next);
        }
        catch (Exception e) when (e is HttpRequestException or TimeoutException)
        {
            var next = await ApiRoutes.Pick();
            // throw keeps the original exception and stack.
            if (next is null || next == route || !SafeToResend(method, e)) { throw; }
            return await SendVia(next);
        }

        Task<Response> SendVia(ApiRoute r)
        {
            TunnelApi.ThrowIfSimulatedBlock();
            return Exchange(ApiRoutes.ClientFor(r.Ip), "https://" + r.Host + path, method, body, accessToken, timeout);
        }
    }

    private static async Task<Response> Exchange(HttpClient client, string requestUrl, HttpMethod method, string? body, string? accessToken, TimeSpan? timeout)
    {
        // The timeout is per attempt, not per Send: a direct try, the next route and the tunnel at
        // the default take up to 60 s together.
        using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(20));
        using var request = new HttpRequestMessage(method, requestUrl);
        request.Headers.Add("X-App-Platform", "windows");
        request.Headers.Add("X-App-Version", AppVersion);
        request.Headers.Add("X-App-Build", AppVersion);
        request.Headers.Add("Accept-Language", LanguageCode());
        if (accessToken is not null) { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken); }
        if (body is not null) { request.Content = new StringContent(body, Encoding.UTF8, "application/json"); }
        try
        {
            using var response = await client.SendAsync(request, cts.Token);
            var text = await response.Content.ReadAsStringAsync(cts.Token);
            // The update notice is raised and the 426 response is still returned, so Check throws
            // on it afterwards.
            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                string? updateUrl = null;
                // A body that isn't JSON, or an updateUrl that isn't a string, leaves the URL
                // null; the event still fires.
                try { updateUrl = JsonNode.Parse(text)?["updateUrl"]?.GetValue<string>(); }
                catch (Exception e) when (e is JsonException or InvalidOperationException) { }
                UpdateRequired?.Invoke(updateUrl);
            }
            return new Response((int)response.StatusCode, text);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            throw new TimeoutException("request timed out");
        }
    }

    /// <summary>
    /// Evaluated on every request, so a language change applies to the next call.
    /// </summary>
    public static Func<string> LanguageCode { get; set; } = () => "en";

    public record AppConfig(string MinimumBuild, string LatestBuild, string UpdateUrl,
        List<string>? ApiHosts = null, List<string>? EdgeIps = null, List<Notice>? Notices = null);

    public record Notice(string Id, string TitleEn, string BodyEn, string Level = "info", string? PublishedAt = null,
        string? TitleZhHans = null, string? BodyZhHans = null, string? TitleZhHant = null, string? BodyZhHant = null)
    {
        public bool IsImportant => Level == "important";

        /// <summary>Title and body in the given language, falling back to English.</summary>
        public (string Title, string Body) Text(string language)
        {
            // A translation is used only when both title and body exist, so one notice never mixes
            // languages.
            switch (language)
            {
                case "zh-Hans":
                    if (TitleZhHans is not null && BodyZhHans is not null) { return (TitleZhHans, BodyZhHans); }
                    break;
                case "zh-Hant":
                    if (TitleZhHant is not null && BodyZhHant is not null) { return (TitleZhHant, BodyZhHant); }
                    break;
            }
            return (TitleEn, BodyEn);
        }
    }

    public record SessionUser(string Id, string Email);

    private record StoredSession(SessionUser User, string AccessToken, string RefreshToken, bool MustChangePassword = false);

    private sealed record Response(int Status, string Body)
    {
        public void Check()
        {
            // Anything outside 2xx throws, redirects included.
            if (Status is < 200 or > 299) { throw new RequestFailedException(Status, Body); }
        }
    }

    public class APIException : Exception
    {
        public APIException(string message) : base(message) { }

        /// <summary>The HTTP status of the response that triggered this, for the few cases where it's
        /// what decides the outcome rather than ServerCode.</summary>
        public virtual int? StatusCode => null;
        /// <summary>Machine code from the {"error"} body, when the server gave one.</summary>
        public virtual string? ServerCode => null;

        /// <summary>The device is no longer recognised by the server (404, no code or DEVICE_NOT_FOUND).</summary>
        public bool MeansDeviceGone => StatusCode == 404 && (ServerCode is null || ServerCode == "DEVICE_NOT_FOUND");

        /// <summary>403 ACCESS_EXPIRED: the sign-in is still good, it's just that nothing on the account is
        /// paid for any more. Deliberately not MeansDeviceGone.</summary>
        public bool MeansAccessExpired => StatusCode == 403 && ServerCode == "ACCESS_EXPIRED";

        /// <summary>The server won't hand out a tunnel to this device until something is paid for.</summary>
        public bool NeedsPayment => MeansAccessExpired
            || ServerCode is "PAYMENT_REQUIRED" or "TRIAL_USED_ON_DEVICE" or "TRIAL_ALREADY_USED";
    }

    public sealed class NotAuthenticatedException : APIException { public NotAuthenticatedException() : base("not authenticated") { } }

    public sealed partial class RequestFailedException : APIException
    {
        private int status;

        public RequestFailedException(int status, string body) : base($"HTTP {status}")
        {
            this.status = status;
            Body = body;
        }

        public string Body { get; }
        public override int? StatusCode => status;
        /// <summary>
        /// Parsed on every read; a non-JSON body, or an "error" that isn't a string, gives null.
        /// </summary>
        public override string? ServerCode
        {
            get
            {
                // the { "error": "<CODE>" } envelope
                try { return JsonNode.Parse(Body)?["error"]?.GetValue<string>(); }
                catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return null; }
            }
        }
    }

    private record AuthResponse(SessionUser User, string AccessToken, string RefreshToken, bool MustChangePassword = false);
    private record Tokens(string AccessToken, string RefreshToken);
    public record MeResponse(MeResponse.UserInfo User, Access? Access = null)
    {
        public record UserInfo(string Id, string Email, string CreatedAt, int DeviceLimit, bool? MustChangePassword = null);
    }
    /// <summary>The account's access state as the server computes it.</summary>
    public record Access(string State, bool CanConnect, bool? Enforced = null,
        string? PaidUntil = null, string? PassEndsAt = null, Subscription? Subscription = null,
        string? TrialStartedAt = null, string? TrialEndsAt = null, long? TrialBytesUsed = null,
        long? TrialBytesLimit = null, int? DeviceLimit = null);

    public record Subscription(string ProductId, string Status, string? Store = null, string? PeriodEnd = null, bool WillRenew = false);
    private record UrlResponse(string Url);
    private record AccessResponse(Access Access);

    public record DeviceListResponse(List<DeviceListResponse.Device> Devices, int Limit)
    {
        public record Device(string Id, string Name, string CreatedAt);
    }

    public record RegisterDeviceResponse(RegisterDeviceResponse.DeviceInfo Device, DeviceConfig Config)
    {
        public record DeviceInfo(string Id, string Name);
    }

    /// <summary>GET /devices/:id/status: the server-computed time access lasts until.</summary>
    private record DeviceStatus(string? AccessUntil = null);
}
