/*
 * Holds the signed-in user for the UI, mirroring APIClient.CurrentUser and raising Changed
 * whenever it is set or the must-change-password flag flips. Login and Register read the saved
 * user back after the server call, and a session expiry clears it.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Sylavia.Shared;
namespace Sylavia;

public sealed class AuthSession
{
    public APIClient.SessionUser? User { get; private set; } = APIClient.CurrentUser;
    public event Action? Changed;
    private string? signInPassword;

    // 只在这次登录内存中保留临时密码，供改密页直接完成改密；退出或重启后为 null。
    public bool MustChangePassword => User != null && APIClient.MustChangePassword;
    public string? TemporaryPassword => MustChangePassword ? signInPassword : null;

    public AuthSession()
    {
        APIClient.SessionExpired += () => SetUser(null);
        APIClient.MustChangePasswordChanged += () => Changed?.Invoke();
    }

    public async Task Login(string email, string password)
    {
        await APIClient.Login(email, password);
        signInPassword = password;
        LoadSavedUser();
    }

    public async Task Register(string email, string password, string? referralCode = null)
    {
        await APIClient.Register(email, password, referralCode);
        LoadSavedUser();
    }

    void LoadSavedUser()
    {
        // Throws SessionNotSavedException when APIClient has no saved user after the server call,
        // leaving User unchanged.
        SetUser(APIClient.CurrentUser ?? throw new SessionNotSavedException());
    }

    public void SyncFromStore()
    {
        var user = APIClient.CurrentUser;
        // Raises Changed only when the stored user differs from the current one.
        if (user != User) SetUser(user);
    }

    public async Task Logout()
    {
        await APIClient.Logout();
        // Runs only after the server logout completes, so a failing logout leaves User set.
        SetUser(null);
    }

    public void AccountDeleted() => SetUser(null);

    void SetUser(APIClient.SessionUser? user)
    {
        User = user;
        Changed?.Invoke();
    }

    // 登录包含服务端响应和本机凭据保存，二者完成前不能让账户页显示成已登录。
    public sealed class SessionNotSavedException : Exception
    {
        public SessionNotSavedException() : base("session not saved") { }
    }
}
