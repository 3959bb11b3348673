/*
 * Drives the real MainWindow headlessly against a fresh StandIn API server per test, finding
 * controls by their visible text or watermark in the logical tree, as a user would. Click raises a
 * button's Click event and Type sets a TextBox's text; both then drain the UI dispatcher so
 * handlers and rebuilds have run before the next step. Until keeps draining and polling while
 * server round trips finish. Labels are looked up through L, so the tests hold in the selected
 * language. Tests that change static state, such as the required build or the tunnel's LastError,
 * put it back before they end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Avalonia.Threading;
using Sylavia.Shared;
using Sylavia.Tunnel;
using Sylavia.Views;
using Xunit;

namespace Sylavia.Tests;

/// <summary>The screens, through MainWindow and its Shell as App builds them.</summary>
public class UiTests
{
    static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Only effectively visible text counts, so hidden pages left in the tree give no false
    /// matches.
    /// </summary>
    static IEnumerable<TextBlock> Texts(Window window) =>
        window.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible);

    static bool Shows(Window window, string text) => Texts(window).Any(t => t.Text == text);

    static void Click(Window window, string label)
    {
        // Last takes the match that comes later in the logical tree, so a label shown twice
        // resolves to the later button, such as an alert's over the page's.
        var button = window.GetLogicalDescendants().OfType<Button>()
            .Last(b => b.IsEffectivelyVisible && b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == label));
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Drains queued UI work so whatever the click starts is on screen before the next check.
        Dispatcher.UIThread.RunJobs();
    }

    static void Type(Window window, string watermark, string text)
    {
        // Takes the first visible box with that watermark; setting Text replaces any earlier
        // entry, which the retry steps rely on.
        window.GetLogicalDescendants().OfType<TextBox>().First(t => t.Watermark == watermark && t.IsEffectivelyVisible).Text = text;
        // TextChanged, which enables a page's Save, is raised from the dispatcher.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Up to 400 rounds of 25 ms, about ten seconds, then a final assert so a timeout fails the
    /// test.
    /// </summary>
    static async Task Until(Func<bool> condition)
    {
        // Jobs run before the first look, so no rebuild that is already queued is missed.
        for (var i = 0; i < 400; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition()) return;
            await Task.Delay(25);
        }
        Assert.True(condition());
    }

    static async Task SignIn(Window window, string email, string password)
    {
        Click(window, L.Get("tab_account"));
        Type(window, L.Get("email"), email);
        Type(window, L.Get("password"), password);
        Click(window, L.Get("sign_in"));
        // && binds tighter than ||, so the wait ends either when no indeterminate progress bar
        // shows and the sign-in button is gone, or when the invalid-credentials error appears.
        await Until(() => !window.GetLogicalDescendants().OfType<ProgressBar>().Any(p => p.IsEffectivelyVisible && p.IsIndeterminate)
                          && !Shows(window, L.Get("sign_in")) || Shows(window, L.Get("error_invalid_credentials")));
    }

    [AvaloniaFact]
    public async Task SignInFormShowsTheErrorThenReachesTheAccountPage()
    {
        await using var server = await StandIn.Start();
        var window = Open();

        await SignIn(window, "demo@sylavia.example", "wrong-password");
        Assert.True(Shows(window, L.Get("error_invalid_credentials")));

        // Only the password is retyped; the email entered before stays in the form.
        Type(window, L.Get("password"), "demo12345");
        Click(window, L.Get("sign_in"));
        await Until(() => Shows(window, "demo@sylavia.example") && Shows(window, L.Get("sign_out")));
        // The plan is read on entry to the account page.
        await Until(() => Shows(window, L.Get("plan_trial")));
    }

    [AvaloniaFact]
    public async Task RegisteringThroughTheFormSignsIn()
    {
        await using var server = await StandIn.Start();
        var window = Open();

        Click(window, L.Get("tab_account"));
        Click(window, L.Get("no_account_register"));
        Type(window, L.Get("email"), "fresh@sylavia.example");
        Type(window, L.Get("password"), "password1");
        Click(window, L.Get("create_account"));

        await Until(() => Shows(window, L.Get("sign_out")));
        // The signed-in user is held statically in APIClient and must match the email just
        // registered.
        Assert.Equal("fresh@sylavia.example", APIClient.CurrentUser?.Email);
    }

    [AvaloniaFact]
    public async Task ConnectButtonAsksForAnAccountThenRegistersTheDevice()
    {
        await using var server = await StandIn.Start();
        var window = Open();

        Click(window, L.Get("connect_vpn"));
        // Connecting while signed out leads to the account form, recognised by its forgot-password
        // link.
        Assert.True(Shows(window, L.Get("forgot_password")));

        await SignIn(window, "demo@sylavia.example", "demo12345");
        Click(window, L.Get("tab_home"));
        Click(window, L.Get("connect_vpn"));
        // A saved device shows it was registered before the tunnel start was tried.
        await Until(() => DeviceStore.Load() is not null);
        // The core can't start on this OS, and the home tab says why.
        var shell = (Shell)window.Content!;
        await Until(() => shell.Connection.ErrorMessage is { } error && Shows(window, error));

        // What the tunnel itself last reported shows too, as when the core exits on its own.
        shell.Connection.ErrorMessage = null;
        // With the connection's own error cleared, TunnelService.LastError is the only source left
        // for the message the rebuilt page shows.
        shell.Rebuild();
        Assert.True(Shows(window, TunnelService.LastError!));
        // LastError is static, so it is cleared before later tests.
        TunnelService.ClearLastError();
    }

    [AvaloniaFact]
    public async Task ForgottenPasswordIsResetThroughTheFormAndPrefillsTheSignIn()
    {
        await using var server = await StandIn.Start();
        var window = Open();

        Click(window, L.Get("tab_account"));
        Type(window, L.Get("email"), "demo@sylavia.example");
        Click(window, L.Get("forgot_password"));
        Click(window, L.Get("send_code"));
        await Until(() => Shows(window, L.Get("reset_password")));

        // The server's pending code is read directly so the first attempt can use any other code:
        // 111111 when the real code is 000000, and 000000 otherwise.
        var code = server.Store.PendingResetCode("demo@sylavia.example")!;
        Type(window, L.Get("six_digit_code"), code == "000000" ? "111111" : "000000");
        Type(window, L.Get("new_password_hint"), "newpass123");
        Type(window, L.Get("confirm_new_password"), "newpass123");
        Click(window, L.Get("reset_password"));
        await Until(() => Shows(window, L.Get("code_invalid")));

        Type(window, L.Get("six_digit_code"), code);
        Click(window, L.Get("reset_password"));
        await Until(() => Shows(window, L.Get("sign_in_with_new_password")));
        Click(window, L.Get("ok"));

        // After OK, the sign-in form comes back with the email from the reset filled in.
        await Until(() => window.GetLogicalDescendants().OfType<TextBox>()
            .Any(t => t.Watermark == L.Get("email") && t.Text == "demo@sylavia.example" && t.IsEffectivelyVisible));
        Type(window, L.Get("password"), "newpass123");
        Click(window, L.Get("sign_in"));
        await Until(() => Shows(window, L.Get("sign_out")));
    }

    [AvaloniaFact]
    public async Task RequiredUpdateReplacesTheTabs()
    {
        // A minimumBuild above the app's own build makes the server require an update.
        await using var server = await StandIn.Start(s => s["minimumBuild"] = "9.0.0");
        var window = Open();
        try
        {
            await AppUpdateChecker.Check(force: true);
            await Until(() => Shows(window, L.Get("error_update_required")));
            // The tabs are replaced, so the settings tab label is gone.
            Assert.False(Shows(window, L.Get("tab_settings")));

            // Once the server stops requiring it, the app is reachable again.
            server.Configure(s => s["minimumBuild"] = "1.0.0");
            await AppUpdateChecker.Check(force: true);
            await Until(() => Shows(window, L.Get("tab_settings")));
        }
        finally
        {
            // Put back even on failure, since what the update check found outlives this test.
            server.Configure(s => s["minimumBuild"] = "1.0.0");
            await AppUpdateChecker.Check(force: true);
        }
    }

    [AvaloniaFact]
    public async Task DismissingTheNoticeHidesIt()
    {
        // A new notice id on each run, so no dismissal kept from an earlier run applies to it.
        await using var server = await StandIn.Start(s => s["notices"]![0]!["id"] = "notice-" + Guid.NewGuid());
        var window = Open();
        await AppUpdateChecker.Check(force: true);
        var title = NoticeCenter.Current!.Text("en").Title;
        await Until(() => Shows(window, title));

        Click(window, L.Get("notice_dismiss"));
        await Until(() => !Shows(window, title));
        // Dismissing also clears NoticeCenter.Current.
        Assert.Null(NoticeCenter.Current);
    }

    [AvaloniaFact]
    public async Task LanguageChangeRelabelsTheTabs()
    {
        await using var server = await StandIn.Start();
        var window = Open();
        var relabelled = false;
        window.LanguageChanged += () => relabelled = true;

        Click(window, L.Get("tab_settings"));
        // The language is picked by its display name on the settings page.
        Click(window, AppLanguage.TraditionalChinese.DisplayName);

        Assert.Equal("zh-Hant", AppLanguage.Selected.Code);
        Assert.True(relabelled);
        // L.Get now returns the Traditional Chinese labels, and each tab must show one.
        foreach (var key in new[] { "tab_home", "tab_account", "tab_support", "tab_settings" })
            Assert.True(Shows(window, L.Get(key)));
        Assert.False(Shows(window, "Settings"));
    }

    [AvaloniaFact]
    public async Task ChangingThePasswordRefusesAWrongOneThenSaves()
    {
        await using var server = await StandIn.Start();
        var window = Open();
        await SignIn(window, "demo@sylavia.example", "demo12345");
        Click(window, L.Get("change_password"));

        Type(window, L.Get("current_password"), "wrong-password");
        Type(window, L.Get("new_password"), "newpass123");
        Type(window, L.Get("confirm_new_password"), "newpass123");
        Click(window, L.Get("save"));
        // A wrong current password is refused and the form stays open, so only the current
        // password is retyped next.
        await Until(() => Shows(window, L.Get("error_invalid_password")));

        Type(window, L.Get("current_password"), "demo12345");
        Click(window, L.Get("save"));
        await Until(() => Shows(window, L.Get("password_changed_title")));
        Click(window, L.Get("ok"));
        Assert.True(Shows(window, L.Get("sign_out")));
        // A fresh sign-in with the new password shows the server stored it; the test fails if
        // Login throws.
        await new AuthSession().Login("demo@sylavia.example", "newpass123");
    }

    [AvaloniaFact]
    public async Task TemporaryPasswordMustBeReplacedBeforeTheTabs()
    {
        await using var server = await StandIn.Start();
        var window = Open();

        await SignIn(window, "temp@sylavia.example", "temp12345");
        await Until(() => Shows(window, L.Get("set_new_password_title")));
        // The temporary-password account must set a new password before any tab appears.
        Assert.False(Shows(window, L.Get("tab_home")));

        Type(window, L.Get("new_password"), "newpass123");
        Type(window, L.Get("confirm_new_password"), "newpass123");
        Click(window, L.Get("save"));
        await Until(() => Shows(window, L.Get("tab_home")) && Shows(window, L.Get("delete_account")));
        Assert.False(Shows(window, L.Get("set_new_password_title")));
    }

    /// <summary>
    /// Shared setup: signs in as the demo user and runs Connect so the device is registered and
    /// saved locally, then clears the tunnel's LastError so it doesn't reach the test's checks.
    /// </summary>
    static async Task<(MainWindow, Shell)> SignedInAndConnected()
    {
        var window = Open();
        await SignIn(window, "demo@sylavia.example", "demo12345");
        var shell = (Shell)window.Content!;
        await shell.Connection.Connect(shell.Auth.User!);
        TunnelService.ClearLastError();
        Assert.NotNull(DeviceStore.Load());
        return (window, shell);
    }

    [AvaloniaFact]
    public async Task RemovingAnotherDeviceKeepsThisComputer()
    {
        await using var server = await StandIn.Start();
        var (window, _) = await SignedInAndConnected();
        // Registers a second device through the API directly, as if from another computer.
        await APIClient.RegisterDevice("Other computer", null);

        Click(window, L.Get("devices"));
        await Until(() => Shows(window, "Other computer"));
        Click(window, L.Get("remove")); // the last row's
        Assert.True(Shows(window, L.Format("remove_device_confirm", "Other computer")));
        Click(window, L.Get("remove")); // the alert's
        await Until(() => !Shows(window, "Other computer"));

        // Only this computer's device, the one saved locally, is left on the server.
        Assert.Equal(DeviceStore.Load()!.DeviceId, Assert.Single((await APIClient.ListDevices()).Devices).Id);
    }

    [AvaloniaFact]
    public async Task SigningOutDeletesThisDeviceAndShowsTheForm()
    {
        await using var server = await StandIn.Start();
        var (window, shell) = await SignedInAndConnected();
        // Read while still signed in, so the server's store can be queried afterwards.
        var accountId = shell.Auth.User!.Id;

        Click(window, L.Get("sign_out"));
        Click(window, L.Get("sign_out")); // the alert's
        await Until(() => Shows(window, L.Get("forgot_password")));

        // Sign-out removes the device both from local storage and from the server.
        Assert.Null(DeviceStore.Load());
        Assert.Empty(server.Store.ListDevices(accountId).Devices);
    }

    [AvaloniaFact]
    public async Task AppearanceIsAppliedAndStored()
    {
        await using var server = await StandIn.Start();
        var window = Open();
        Click(window, L.Get("tab_settings"));

        Click(window, Appearance.Title(AppAppearance.Dark));
        // Dark sets the Avalonia theme variant, switches the brand palette and stores the choice
        // in shared settings.
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
        Assert.Same(Brand.Dark, Brand.Current);
        Assert.Equal("Dark", SharedSettings.Appearance);

        Click(window, Appearance.Title(AppAppearance.System));
        // System maps to ThemeVariant.Default, which leaves the theme to the platform.
        Assert.Equal(ThemeVariant.Default, Application.Current.RequestedThemeVariant);
        Assert.Equal(AppAppearance.System, Appearance.Selected);

        // A choice made while the file can't be read (held by the service) leaves the others there.
        using (File.Open(Path.Combine(FilePath.SharedDirectory, "settings.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Click(window, Appearance.Title(AppAppearance.Light));
        // Checked through the API base URL that StandIn wrote into the file.
        Assert.Equal(server.BaseUrl, SharedSettings.ApiBaseUrl);
    }

    [AvaloniaFact]
    public async Task UpdatePutOffIsNotOfferedAgain()
    {
        await using var server = await StandIn.Start(); // latestBuild 1.1.0
        var window = Open();
        await AppUpdateChecker.Check(force: true);
        var offer = L.Format("update_available", "1.1.0");
        await Until(() => Shows(window, offer));

        Click(window, L.Get("update_later"));
        Assert.False(Shows(window, offer));
        // Putting the update off stores the offered build, and a forced check then finds nothing
        // to offer for it.
        Assert.Equal("1.1.0", SharedSettings.UpdatePromptedBuild);
        await AppUpdateChecker.Check(force: true);
        Assert.Null(AppUpdateChecker.Available);
    }

    [AvaloniaFact]
    public async Task PaidPlansShowTheirDatesAndAPendingPurchaseIsTakenUp()
    {
        await using var server = await StandIn.Start();
        var window = Open();
        await SignIn(window, "demo@sylavia.example", "demo12345");
        await Until(() => Shows(window, L.Get("plan_trial")));

        // Paid in the browser while the app waited.
        SharedSettings.PurchaseStartedAt = DateTimeOffset.UtcNow;
        var until = DateTimeOffset.UtcNow.AddDays(30);
        // Formatted the way the account page formats the ISO date, so the expected text matches.
        var date = AccountPages.FormatIsoDate(until.ToString("O"))!;
        server.Store.MarkPaid("demo@sylavia.example", until, webSubscription: true);
        window.Activate();
        await Until(() => Shows(window, L.Format("plan_renews_on", date)) && Shows(window, L.Get("plan_manage_subscription")));
        Assert.Null(SharedSettings.PurchaseStartedAt);

        // Marked paid again without a web subscription: the plan now ends on the date instead of
        // renewing, and the manage link is gone.
        server.Store.MarkPaid("demo@sylavia.example", until);
        // Switching to the account tab again reads the plan anew.
        Click(window, L.Get("tab_account"));
        await Until(() => Shows(window, L.Format("plan_ends_on", date)));
        Assert.False(Shows(window, L.Get("plan_manage_subscription")));
    }
}
