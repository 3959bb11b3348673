using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Headless;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Sylavia.Shared;
using SylaviaServer;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Sylavia.Tests.TestApp))]

namespace Sylavia.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// The stand-in API server hosted in this process on a free loopback port, with the app's data in
/// a temporary folder pointed at it. Each test starts its own, so no state leaks between tests.
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    static readonly string DataHome = Path.Combine(Path.GetTempPath(), "sylavia-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>Runs before any test: the app's data goes to a fresh folder, and no request may
    /// leave this machine even before a server is up.</summary>
    [ModuleInitializer]
    internal static void PointAppAtThisMachine()
    {
        // .NET gives no LocalApplicationData for a folder that doesn't exist.
        Directory.CreateDirectory(Path.Combine(DataHome, "Sylavia"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        WriteAppSettings("http://127.0.0.1:9");
    }

    static void WriteAppSettings(string baseUrl) => File.WriteAllText(
        Path.Combine(DataHome, "Sylavia", "settings.json"),
        new JsonObject { ["apiBaseURL"] = baseUrl, ["edgeIpDisabled"] = true }.ToJsonString());

    readonly WebApplication app;
    readonly string settingsPath;

    public string BaseUrl { get; }
    public Store Store => app.Services.GetRequiredService<Store>();

    StandIn(WebApplication app, string baseUrl, string settingsPath)
    {
        this.app = app;
        BaseUrl = baseUrl;
        this.settingsPath = settingsPath;
    }

    public static async Task<StandIn> Start(Action<JsonObject>? configure = null)
    {
        // The previous test's sign-in, device and settings go.
        foreach (var file in Directory.GetFiles(Path.Combine(DataHome, "Sylavia")))
            File.Delete(file);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var baseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        WriteAppSettings(baseUrl);

        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "server.json")))!.AsObject();
        configure?.Invoke(settings);
        var settingsPath = Path.Combine(DataHome, "server-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(settingsPath, settings.ToJsonString());

        var app = ServerApp.Build(["--urls", baseUrl], settingsPath);
        await app.StartAsync();
        return new StandIn(app, baseUrl, settingsPath);
    }

    /// <summary>The server re-reads its settings on every request.</summary>
    public void Configure(Action<JsonObject> change)
    {
        var settings = JsonNode.Parse(File.ReadAllText(settingsPath))!.AsObject();
        change(settings);
        File.WriteAllText(settingsPath, settings.ToJsonString());
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
