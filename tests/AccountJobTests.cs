using System.Text.Json.Nodes;
using Sylavia.Shared;
using Sylavia.Tunnel;
using Xunit;

namespace Sylavia.Tests;

/// <summary>The account jobs through AuthSession and ConnectionController, as the app's Shell holds
/// them, against the stand-in server.</summary>
public class AccountJobTests
{
    const string Demo = "demo@sylavia.example", DemoPassword = "demo12345";

    [Fact]
    public async Task ConnectRegistersTheDeviceAndStoresItsConfig()
    {
        await using var server = await StandIn.Start();
        var auth = new AuthSession();
        var connection = new ConnectionController();
        await auth.Login(Demo, DemoPassword);
        connection.NoticeMessage = L.Get("notice_device_removed_disconnected_reconnect");

        await connection.Connect(auth.User!);

        // A new connect answers the device-removed notice.
        Assert.Null(connection.NoticeMessage);
        var stored = DeviceStore.Load();
        Assert.NotNull(stored);
        Assert.Equal(auth.User!.Id, stored.UserId);
        Assert.Equal(stored.DeviceId, connection.Device?.DeviceId);
        Assert.Equal(3, stored.Config.Nodes.Count);
        Assert.All(stored.Config.Nodes, n => Assert.Equal(stored.Config.Device.Uuid, n.Uuid));
        // No tunnel service on this machine: the tunnel stops and the controller shows why.
        Assert.Equal(VpnStatus.Stopped, TunnelService.Status);
        Assert.NotNull(connection.ErrorMessage);
        Assert.Equal(TunnelService.LastError, connection.ErrorMessage);

        // Connecting again reuses the stored device rather than registering another.
        await connection.Connect(auth.User!);
        Assert.Equal(stored.DeviceId, DeviceStore.Load()?.DeviceId);
        Assert.Single((await APIClient.ListDevices()).Devices);
        TunnelService.ClearLastError();
    }

    static string SessionFile => Path.Combine(FilePath.SharedDirectory, "session.dat");

    // Plain JSON off Windows (DPAPI-protected on it).
    static string RefreshToken(byte[] session) => JsonNode.Parse(session)!["refreshToken"]!.GetValue<string>();

    [Fact]
    public async Task ExpiredAccessTokenIsRefreshedAndASpentRefreshTokenEndsTheSession()
    {
        await using var server = await StandIn.Start(s => s["accessTokenMinutes"] = 0.05); // 3 s
        var auth = new AuthSession();
        await auth.Login(Demo, DemoPassword);
        var signedIn = File.ReadAllBytes(SessionFile);
        await Task.Delay(TimeSpan.FromSeconds(3.5));

        await APIClient.FetchMe(); // 401, refresh, resend
        var rotated = RefreshToken(File.ReadAllBytes(SessionFile));
        Assert.NotEqual(RefreshToken(signedIn), rotated);
        await APIClient.ListDevices(); // a fresh token needs no refresh
        Assert.Equal(rotated, RefreshToken(File.ReadAllBytes(SessionFile)));

        // Put back the sign-in's tokens, whose refresh token the refresh above spent: the server
        // takes its reuse as theft and ends the session.
        File.WriteAllBytes(SessionFile, signedIn);
        var expired = false;
        Action onExpired = () => expired = true;
        APIClient.SessionExpired += onExpired;
        try
        {
            await Assert.ThrowsAsync<APIClient.NotAuthenticatedException>(APIClient.FetchMe);
        }
        finally
        {
            APIClient.SessionExpired -= onExpired;
        }
        Assert.True(expired);
        Assert.Null(auth.User);
        Assert.Null(APIClient.CurrentUser);
    }

    [Fact]
    public async Task ConnectPastTheDeviceLimitSaysSo()
    {
        await using var server = await StandIn.Start(s => s["deviceLimit"] = 1);
        var auth = new AuthSession();
        var connection = new ConnectionController();
        await auth.Login(Demo, DemoPassword);
        await connection.Connect(auth.User!);

        DeviceStore.Clear(); // as if from a second computer
        await connection.Connect(auth.User!);

        Assert.True(connection.DeviceLimitReached);
        Assert.False(connection.TrialBlocked);
        Assert.Equal(L.Get("error_device_limit"), connection.ErrorMessage);
        TunnelService.ClearLastError();
    }

    [Fact]
    public async Task DeleteAccountClearsTheDeviceAndTheSignIn()
    {
        await using var server = await StandIn.Start();
        const string email = "gone@sylavia.example", password = "password1";
        var auth = new AuthSession();
        var connection = new ConnectionController();
        await auth.Register(email, password);
        await connection.Connect(auth.User!);

        // A wrong password deletes nothing, here or on the server.
        await Assert.ThrowsAsync<APIClient.RequestFailedException>(() => connection.DeleteAccount("wrong-password", auth));
        Assert.NotNull(DeviceStore.Load());
        Assert.NotNull(auth.User);

        await connection.DeleteAccount(password, auth);

        Assert.Null(DeviceStore.Load());
        Assert.Null(connection.Device);
        Assert.Null(auth.User);
        Assert.Null(APIClient.CurrentUser);
        var refused = await Assert.ThrowsAsync<APIClient.RequestFailedException>(() => auth.Login(email, password));
        Assert.Equal("INVALID_CREDENTIALS", refused.ServerCode);

        // The email's one trial is spent: a new account under it may not connect.
        await auth.Register(email, password);
        await connection.Connect(auth.User!);
        Assert.True(connection.TrialBlocked);
        Assert.False(connection.DeviceLimitReached);
        Assert.Equal(L.Get("error_trial_used_by_email"), connection.ErrorMessage);
        TunnelService.ClearLastError();
    }

    [Fact]
    public async Task OutdatedBuildIsToldToUpdate()
    {
        await using var server = await StandIn.Start(s =>
        {
            s["minimumBuild"] = "9.0.0"; // APIClient.AppVersion is 1.0.0
            s["latestBuild"] = "1.0.0";  // so the reset below offers no update either
            s["notices"] = new JsonArray();
        });
        _ = AppUpdateChecker.Required; // its static constructor subscribes to APIClient.UpdateRequired
        var auth = new AuthSession();
        try
        {
            var refused = await Assert.ThrowsAsync<APIClient.RequestFailedException>(() => auth.Login(Demo, DemoPassword));
            Assert.Equal("APP_UPDATE_REQUIRED", refused.ServerCode);
            Assert.Null(auth.User);
            Assert.Equal(server.BaseUrl + "/download", AppUpdateChecker.Required?.UpdateUrl);
        }
        finally
        {
            server.Configure(s => s["minimumBuild"] = "1.0.0");
            await AppUpdateChecker.Check(force: true);
        }
        Assert.Null(AppUpdateChecker.Required);
    }
}
