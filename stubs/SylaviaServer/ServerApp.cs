// A stand-in for the product's API server: the routes the client (src/Shared/APIClient.cs) calls, over the
// in-memory Store. Errors are {"error":"CODE"} with an HTTP status. Binds to loopback addresses only.
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SylaviaServer;

/// <summary>
/// Build rejects any semicolon-separated URL from the urls setting that is not loopback before the
/// host is made, then registers the settings file and one Store built from it as singletons, so
/// every route shares that Store's accounts and tokens. A middleware runs first on each request: it
/// reads settings.Current afresh, turns away builds older than MinimumBuild, and writes any
/// ApiError thrown further down as its status with an error-code JSON body. Routes read bodies
/// leniently, take only string fields, and resolve the bearer token through Store.Authenticate
/// before touching account data; /app-config keeps only loopback edge IPs.
/// </summary>
public static class ServerApp
{
    /// <summary>
    /// Builds the app with all routes. Listens where --urls says (loopback only; default http://127.0.0.1:5080).
    /// Settings: settingsPath, else --settings, else server.json in the project folder, else the copy next to
    /// the dll. The Store is a singleton: app.Services.GetRequiredService&lt;Store&gt;().
    /// </summary>
    public static WebApplication Build(string[] args, string? settingsPath = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(ServerApp).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!IsLoopback(url)) { throw new ArgumentException($"the stand-in binds to loopback only, not {url}"); }
        }
        builder.WebHost.UseUrls(urls);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

        var settings = new SettingsFile(settingsPath ?? builder.Configuration["settings"] ?? DefaultSettingsPath());
        builder.Services.AddSingleton(settings);
        builder.Services.AddSingleton(new Store(settings));
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            try
            {
                RejectOldBuilds(context, settings.Current);
                await next(context);
            }
            catch (ApiError e)
            {
                context.Response.StatusCode = e.Status;
                await context.Response.WriteAsJsonAsync(new ErrorBody(e.Code, e.UpdateUrl));
            }
        });
        MapRoutes(app, settings);
        return app;
    }

    private sealed record ErrorBody(string Error, string? UpdateUrl);

    private static void MapRoutes(WebApplication app, SettingsFile settings)
    {
        app.MapGet("/health", () => new { status = "ok" });
        // No apiHosts: the client would then stop treating the base URL as a custom one.
        app.MapGet("/app-config", (HttpRequest request) =>
        {
            var s = settings.Current;
            return new
            {
                s.MinimumBuild,
                s.LatestBuild,
                UpdateUrl = Absolute(request, s.UpdateUrl),
                EdgeIps = (s.EdgeIps ?? []).Where(ip => IPAddress.TryParse(ip, out var a) && IPAddress.IsLoopback(a)).ToList(),
                Notices = s.Notices ?? [],
            };
        });

        // --- auth
        app.MapPost("/auth/register", async (HttpRequest r, Store store) =>
        {
            var b = await Body(r);
            return store.Register(Str(b, "email"), Str(b, "password"), Str(b, "referralCode"));
        });
        app.MapPost("/auth/login", async (HttpRequest r, Store store) =>
        {
            var b = await Body(r);
            return store.Login(Str(b, "email"), Str(b, "password"));
        });
        app.MapPost("/auth/refresh", async (HttpRequest r, Store store) => store.Refresh(Str(await Body(r), "refreshToken")));
        app.MapPost("/auth/logout", async (HttpRequest r, Store store) =>
        {
            store.Logout(Str(await Body(r), "refreshToken"));
            return new { };
        });
        app.MapPost("/auth/password-reset/request", async (HttpRequest r, Store store) =>
        {
            store.RequestPasswordReset(Str(await Body(r), "email"));
            return new { };
        });
        app.MapPost("/auth/password-reset/confirm", async (HttpRequest r, Store store) =>
        {
            var b = await Body(r);
            store.ConfirmPasswordReset(Str(b, "email"), Str(b, "code"), Str(b, "newPassword"));
            return new { };
        });
        app.MapPost("/auth/change-password", async (HttpRequest r, Store store) =>
        {
            var b = await Body(r);
            return store.ChangePassword(Caller(r, store), Str(b, "currentPassword"), Str(b, "newPassword"));
        });

        // --- account
        app.MapGet("/me", (HttpRequest r, Store store) => store.Me(Caller(r, store)));
        app.MapDelete("/me", async (HttpRequest r, Store store) =>
        {
            var caller = Caller(r, store);
            store.DeleteAccount(caller, Str(await Body(r), "password"));
            return new { };
        });

        // --- devices
        app.MapGet("/devices", (HttpRequest r, Store store) => store.ListDevices(Caller(r, store)));
        app.MapPost("/devices", async (HttpRequest r, Store store) =>
        {
            var caller = Caller(r, store);
            var b = await Body(r);
            return store.AddDevice(caller, Str(b, "name"), Str(b, "deviceFingerprint"));
        });
        app.MapGet("/devices/{id}/config", (string id, HttpRequest r, Store store) => store.DeviceConfigFor(Caller(r, store), id));
        app.MapGet("/devices/{id}/status", (string id, HttpRequest r, Store store) => store.DeviceStatusFor(Caller(r, store), id));
        app.MapDelete("/devices/{id}", (string id, HttpRequest r, Store store) =>
        {
            store.DeleteDevice(Caller(r, store), id);
            return new { };
        });

        // --- billing (a stand-in: nothing can be paid here)
        app.MapPost("/billing/web-purchase-url", (HttpRequest r, Store store) =>
        {
            Caller(r, store);
            return new { url = Absolute(r, "/billing") };
        });
        app.MapGet("/billing/manage-url", (HttpRequest r, Store store) =>
        {
            Caller(r, store);
            return new { url = Absolute(r, "/billing") };
        });
        app.MapPost("/billing/sync", (HttpRequest r, Store store) => new { access = store.Access(Caller(r, store)) });
        app.MapGet("/billing", () => Page("Billing",
            "This is a stand-in for the SylaviaVPN API server. Payments can't be made here; tests mark accounts as paid directly."));
        app.MapGet("/download", () => Page("Download",
            "This is a stand-in for the SylaviaVPN API server. There is no newer build to download here."));

        app.MapFallback(() => Results.Json(new { error = "NOT_FOUND" }, statusCode: 404));
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>426 for builds older than minimumBuild (X-App-Build); /health and /app-config stay open, and a
    /// request without the header (a browser, curl) is let through.</summary>
    private static void RejectOldBuilds(HttpContext context, Settings settings)
    {
        var path = context.Request.Path;
        if (path.Equals("/health", StringComparison.OrdinalIgnoreCase) || path.Equals("/app-config", StringComparison.OrdinalIgnoreCase)) { return; }
        var build = context.Request.Headers["X-App-Build"].ToString();
        if (build.Length > 0 && CompareBuilds(build, settings.MinimumBuild) < 0)
        {
            throw new ApiError(426, "APP_UPDATE_REQUIRED", Absolute(context.Request, settings.UpdateUrl));
        }
    }

    /// <summary>Part by part, numerically; missing or non-numeric parts count as 0 ("1.10" > "1.9").</summary>
    public static int CompareBuilds(string a, string b)
    {
        static int[] Parts(string s) => s.Trim().Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var (pa, pb) = (Parts(a), Parts(b));
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var d = (i < pa.Length ? pa[i] : 0).CompareTo(i < pb.Length ? pb[i] : 0);
            if (d != 0) { return d; }
        }
        return 0;
    }

    /// <summary>The account id of the request's bearer token, or a 401.</summary>
    private static string Caller(HttpRequest request, Store store)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : null;
        return store.Authenticate(token);
    }

    /// <summary>The request's JSON object body; a missing or malformed body reads as empty.</summary>
    private static async Task<JsonObject> Body(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    private static string? Str(JsonObject body, string key) =>
        body[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>A path like "/billing" becomes a URL on this server, as the request reached it.</summary>
    private static string Absolute(HttpRequest request, string url) =>
        url.StartsWith('/') ? $"{request.Scheme}://{request.Host}{url}" : url;

    private static IResult Page(string title, string text) => Results.Content(
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>SylaviaVPN {title} (stand-in)</title></head>" +
        $"<body style=\"font-family:sans-serif;max-width:40em;margin:4em auto\"><h1>{title}</h1><p>{text}</p></body></html>",
        "text/html; charset=utf-8");

    private static bool IsLoopback(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) { return false; }
        return uri.IsLoopback && (uri.Host == "localhost" || IPAddress.TryParse(uri.Host.Trim('[', ']'), out _));
    }

    /// <summary>server.json in the project folder (so edits there apply to a running server), else the copy
    /// next to the dll.</summary>
    private static string DefaultSettingsPath()
    {
        var projectDir = typeof(ServerApp).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "ProjectDirectory")?.Value;
        var inProject = projectDir is null ? null : Path.Combine(projectDir, "server.json");
        return inProject is not null && File.Exists(inProject) ? inProject : Path.Combine(AppContext.BaseDirectory, "server.json");
    }
}
