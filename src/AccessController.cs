using Sylavia.Shared;
using Sylavia.Views;

namespace Sylavia;

/// <summary>
/// The account's plan as the server last reported it, for the account page, and the web pages
/// where it is bought and managed.
/// </summary>
public sealed class AccessController(Shell shell)
{
    public APIClient.Access? Current { get; private set; }
    public event Action? Changed;

    public async Task Refresh()
    {
        // Signed out there is no plan, and the last account's must not show for the next one.
        if (APIClient.CurrentUser is null)
        {
            Set(null);
            return;
        }
        try { Set((await APIClient.FetchMe()).Access); }
        // The plan already shown stays; the account page reports the failure itself.
        catch (Exception e) { TunnelEventLog.Write("读取套餐失败: " + e.Message); }
    }

    /// <summary>
    /// A purchase is paid for in the browser, so the app learns of it only by asking. Runs while a
    /// purchase is pending, and ends it once the plan reads paid.
    /// </summary>
    public async Task SyncPurchase()
    {
        if (SharedSettings.PurchaseStartedAt is null || APIClient.CurrentUser is null) return;
        try
        {
            var access = await APIClient.SyncBilling();
            Set(access);
            if (access?.State == "paid") SharedSettings.PurchaseStartedAt = null;
        }
        catch (Exception e) { TunnelEventLog.Write("同步购买失败: " + e.Message); }
    }

    public async void OpenManageSubscription()
    {
        try
        {
            if (await APIClient.ManageSubscriptionUrl() is { } url) SupportInfo.OpenWeb(url);
        }
        catch (Exception e) { await shell.Alert(null, ErrorMessage.Text(e), L.Get("ok")); }
    }

    private void Set(APIClient.Access? access)
    {
        Current = access;
        Changed?.Invoke();
    }
}
