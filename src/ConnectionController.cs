/*
 * Runs the client's connection lifecycle. Connect resets the status flags, then EnsureDevice
 * either reuses the stored device for the signed-in user with fresh config or registers a new one,
 * and then the tunnel is started. Failures become ErrorMessage and the two server-code flags.
 * OnForeground handles stored expiry and revocation markers before refreshing config, and
 * SessionWasRevoked chooses which notice follows a lost device. The UI reads the public properties
 * and is told of changes through Changed, while Logout and DeleteAccount tear down the tunnel and
 * local device record.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Sylavia.Shared;
using static Sylavia.Shared.APIClient;
using Sylavia.Tunnel;

namespace Sylavia;

/// 客户端的 ConnectionController：注册设备 → 拉取/绑定配置 → 启动/停止服务。
public sealed class ConnectionController
{
    /// <summary>
    /// Checked only by Connect to refuse re-entry; Logout sets it but does not check it.
    /// </summary>
    public bool IsBusy { get; private set; }
    public string? ErrorMessage { get; set; }
    public string? NoticeMessage { get; set; }

    /// 已登录设备（本地配置 + sub-url）；未登录返回 null。
    public StoredDevice? Device { get; private set; } = DeviceStore.Load();

    /// 最近一次连接失败是不是「设备数量已达上限」——UI 据此显示删除设备的入口。
    public bool DeviceLimitReached { get; private set; }

    /// 最近一次连接失败是不是「该设备试用额度已用完」——UI 据此引导登录/购买。
    public bool TrialBlocked { get; private set; }

    /// <summary>
    /// Carries no payload; subscribers re-read the public properties after it fires.
    /// </summary>
    public event Action? Changed;

    private void NotifyChanged() => Changed?.Invoke();

    /// 连接（必须已登录）。
    public async Task Connect(SessionUser user)
    {
        // A second Connect during an attempt returns at once and leaves all state as it is.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        NoticeMessage = null;
        // Both flags are cleared before each attempt, so they only describe the latest failure.
        DeviceLimitReached = false;
        TrialBlocked = false;
        NotifyChanged();

        try
        {
            await EnsureDevice(user);
            await TunnelService.Start();

            // Start can finish without throwing yet still record an error, and that text is
            // surfaced the same way.
            if (TunnelService.LastError is { } err)
            {
                ErrorMessage = err;
            }
        }
        catch (Exception e)
        {
            ErrorMessage = Sylavia.ErrorMessage.Text(e);
            // Only an APIException carries a server code, so a network exception leaves both flags
            // false.
            var code = (e as APIException)?.ServerCode;
            DeviceLimitReached = code == "DEVICE_LIMIT_REACHED";
            TrialBlocked = code is "TRIAL_USED_ON_DEVICE" or "TRIAL_ALREADY_USED";
        }
        finally
        {
            // Runs on success and on failure, so the UI always sees IsBusy drop back to false.
            IsBusy = false;
            NotifyChanged();
        }
    }

    public Task Disconnect() => TunnelService.Stop("用户断开");

    /// 试用阻断从设备区挪到账户区的登录表单后，清掉那里显示的需购买/数量上限提示。
    public void ClearDeviceLimitError()
    {
        // Does nothing unless the limit flag is set, so an unrelated ErrorMessage is kept.
        if (!DeviceLimitReached)
        {
            return;
        }
        DeviceLimitReached = false;
        ErrorMessage = null;
        NotifyChanged();
    }

    /// 本机稳定指纹：HKLM MachineGuid（随系统安装随机生成、升级/更新保留）
    /// 经盐化 SHA-256 后入库；盐 "sylavia-trial:" 与服务端契约绑定，改了会让所有老设备被判新设备。
    private static string? DeviceFingerprint
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                // With a null fingerprint, RegisterDevice is still called, just without one.
                return null;
            }
            try
            {
                // The 64-bit registry view is requested explicitly, so a 32-bit process reads the
                // same MachineGuid key.
                using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                using var crypto = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (crypto?.GetValue("MachineGuid") is not string guid || string.IsNullOrWhiteSpace(guid))
                {
                    return null;
                }
                return FingerprintFor(guid);
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
            {
                // Permission or I/O failures only drop the fingerprint instead of aborting
                // registration, while other exceptions propagate.
                return null;
            }
        }
    }

    /// <summary>
    /// Always gives 64 lowercase hex characters, and the same id always gives the same fingerprint.
    /// </summary>
    public static string FingerprintFor(string machineId) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("sylavia-trial:" + machineId)));

    /// 切界面语言时清掉已有的提示——否则已经是旧语言的字符串会继续留在界面上
    /// （切换只影响之后抛出来的错误）。
    public void ClearMessagesForLanguageChange()
    {
        ErrorMessage = null;
        NoticeMessage = null;
        // Raises no Changed event itself.
        TunnelService.ClearLastError();
    }

    private static string DeviceName
    {
        get
        {
            var v = Environment.OSVersion.Version;
            // Windows 11 still reports major version 10, so build 22000 separates them. 10.0.22631
            // gives "11", 10.0.19045 gives "10", and any other major version gives the full
            // version string.
            var ver = (v.Major == 10 && v.Build >= 22000) ? "11" : (v.Major == 10 ? "10" : v.ToString());
            return Environment.MachineName + " (Windows " + ver + ")";
        }
    }

    /// 本地有设备且属于当前账号就复用（拉最新配置）；否则注册新的。
    private async Task EnsureDevice(SessionUser user)
    {
        var stored = DeviceStore.Load();
        // A record left by a different account is cleared, and a new device is registered for this
        // user.
        if (stored is not null && stored.UserId == user.Id)
        {
            try
            {
                var config = await APIClient.FetchDeviceConfig(stored.DeviceId);
                // The with-copy keeps UserId and DeviceId and replaces only the config and the
                // millisecond timestamp.
                var updated = stored with { Config = config, SavedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                DeviceStore.Save(updated);
                Device = updated;
                return;
            }
            catch (APIException e) when (e.MeansAccessExpired)
            {
                // 试用到期/付费到期：保留设备（本地配置 + sub-url 都在），提醒用户。
                Device = stored;
                // Rethrown so Connect shows the expiry, while the device stays selected.
                throw;
            }
            catch (APIException e) when (e.MeansDeviceGone)
            {
                DeviceStore.Clear();
                // If the session is still valid, execution falls through to register a fresh
                // device below.
                Device = null;
                if (await SessionWasRevoked())
                {
                    NoticeMessage = L.Get("notice_device_removed_sign_in");
                    throw new NotAuthenticatedException();
                }
            }
            catch (Exception e) when (e is not NotAuthenticatedException and not APIException { StatusCode: < 500 })
            {
                // 网络问题或服务器故障：沿用上一份配置先连着。会话结束、账号停用这类回答交给 Connect 显示。
                Device = stored;
                // Any other non-auth failure except responses below 500 lands here. A 503, for
                // example, reuses the stored config, while a 4xx not matched above propagates to
                // Connect.
                return;
            }
        }
        else
        {
            DeviceStore.Clear();
        }

        // Reached when no stored device matches, or when the stored one was gone but the session
        // survived.
        var registered = await APIClient.RegisterDevice(DeviceName, DeviceFingerprint);
        var device = new StoredDevice(user.Id, registered.Device.Id, registered.Config, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        DeviceStore.Save(device);
        // A revocation marker aimed at the replaced device is dropped so OnForeground does not act
        // on it.
        DeviceStore.RevokedDeviceId = null;
        Device = device;
    }

    /// 回到前台：处理到期/吊销标记，否则拉一次最新配置。
    public async Task OnForeground()
    {
        // The expiry marker is handled before the revocation marker. Each one is cleared and ends
        // the call without fetching config.
        if (DeviceStore.AccessExpiredAt is not null)
        {
            DeviceStore.AccessExpiredAt = null;
            ErrorMessage = L.Get("error_plan_ended");
            NotifyChanged();
            return;
        }

        if (DeviceStore.RevokedDeviceId is { } revokedId)
        {
            DeviceStore.RevokedDeviceId = null;
            // The marker only matters when it names the device currently stored; otherwise it is
            // just discarded.
            if (DeviceStore.Load()?.DeviceId == revokedId)
            {
                await HandleDeviceGone();
            }
            return;
        }

        var stored = DeviceStore.Load();
        if (stored is null)
        {
            return;
        }

        try
        {
            var config = await APIClient.FetchDeviceConfig(stored.DeviceId);
            DeviceStore.UpdateConfig(config, stored.DeviceId);
            // Device is re-read from the store after UpdateConfig rather than built here.
            Device = DeviceStore.Load();
            await TunnelService.NotifyConfigChanged();
        }
        catch (APIException e) when (e.MeansDeviceGone)
        {
            await HandleDeviceGone();
        }
        catch (APIException e) when (e.MeansAccessExpired && TunnelService.Status != VpnStatus.Stopped)
        {
            // Only taken while the tunnel is not stopped. With the tunnel stopped, expiry falls
            // into the silent catch below.
            await TunnelService.Stop("试用结束或付费到期");
            ErrorMessage = L.Get("error_plan_ended");
        }
        catch
        {
        }

        // Reached after success and after every caught failure, so the UI always re-reads the
        // outcome.
        NotifyChanged();
    }

    private async Task HandleDeviceGone()
    {
        await TunnelService.Stop("设备已吊销");
        DeviceStore.Clear();
        Device = null;
        var sessionRevoked = await SessionWasRevoked();
        // The notice depends on whether the refresh session also ended, which decides between
        // signing in again and just reconnecting.
        NoticeMessage = L.Get(sessionRevoked ? "notice_device_removed_disconnected_sign_in" : "notice_device_removed_disconnected_reconnect");
        NotifyChanged();
    }

    /// 区分「被管理员吊销/账号删了」和「普通过期」——后者 access 会话还在（服务端会续期），
    /// 前者只有 refresh 会话也失效。NotAuthenticatedException 即代表两份会话都没了。
    private static async Task<bool> SessionWasRevoked()
    {
        try
        {
            await APIClient.RefreshAccessToken();
            // A working refresh means the session is alive, so the lost device is not treated as a
            // revocation.
            return false;
        }
        catch (NotAuthenticatedException)
        {
            return true;
        }
        catch
        {
            return false;    // 网络问题，状态不明确——走默认提示
        }
    }

    public async Task Logout(AuthSession auth)
    {
        IsBusy = true;
        NotifyChanged();

        try
        {
            await TunnelService.Stop("退出登录");

            if (DeviceStore.Load() is { } d)
            {
                try
                {
                    // Server-side removal is best effort, and its failure does not stop the local
                    // logout.
                    await APIClient.DeleteDevice(d.DeviceId);
                }
                catch
                {
                }
            }

            DeviceStore.Clear();
            Device = null;
            await auth.Logout();
        }
        finally
        {
            IsBusy = false;
            NotifyChanged();
        }
    }

    public async Task DeleteAccount(string password, AuthSession auth)
    {
        // Runs first, so a failure such as a rejected password changes no local state.
        await APIClient.DeleteAccount(password);
        await TunnelService.Stop("删除账号");
        DeviceStore.Clear();
        DeviceStore.RevokedDeviceId = null;
        DeviceStore.AccessExpiredAt = null;
        Device = null;
        NoticeMessage = null;
        auth.AccountDeleted();
        NotifyChanged();
    }
}
