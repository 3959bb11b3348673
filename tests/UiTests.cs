using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Sylavia.Shared;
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

    static IEnumerable<TextBlock> Texts(Window window) =>
        window.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible);

    static bool Shows(Window window, string text) => Texts(window).Any(t => t.Text == text);

    static void Click(Window window, string label)
    {
        var button = window.GetLogicalDescendants().OfType<Button>()
            .Last(b => b.IsEffectivelyVisible && b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == label));
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    static void Type(Window window, string watermark, string text) =>
        window.GetLogicalDescendants().OfType<TextBox>().First(t => t.Watermark == watermark && t.IsEffectivelyVisible).Text = text;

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
        Assert.Equal("fresh@sylavia.example", APIClient.CurrentUser?.Email);
    }

    [AvaloniaFact]
    public async Task ConnectButtonAsksForAnAccountThenRegistersTheDevice()
    {
        await using var server = await StandIn.Start();
        var window = Open();

        Click(window, L.Get("connect_vpn"));
        Assert.True(Shows(window, L.Get("forgot_password")));

        await SignIn(window, "demo@sylavia.example", "demo12345");
        Click(window, L.Get("tab_home"));
        Click(window, L.Get("connect_vpn"));
        await Until(() => DeviceStore.Load() is not null);
        // The core can't start on this OS, and the home tab says why.
        var shell = (Shell)window.Content!;
        await Until(() => shell.Connection.ErrorMessage is { } error && Shows(window, error));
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

        Type(window, L.Get("six_digit_code"), server.Store.PendingResetCode("demo@sylavia.example")!);
        Type(window, L.Get("new_password_hint"), "newpass123");
        Type(window, L.Get("confirm_new_password"), "newpass123");
        Click(window, L.Get("reset_password"));
        await Until(() => Shows(window, L.Get("sign_in_with_new_password")));
        Click(window, L.Get("ok"));

        await Until(() => window.GetLogicalDescendants().OfType<TextBox>()
            .Any(t => t.Watermark == L.Get("email") && t.Text == "demo@sylavia.example" && t.IsEffectivelyVisible));
        Type(window, L.Get("password"), "newpass123");
        Click(window, L.Get("sign_in"));
        await Until(() => Shows(window, L.Get("sign_out")));
    }

    [AvaloniaFact]
    public async Task RequiredUpdateReplacesTheTabs()
    {
        await using var server = await StandIn.Start(s => s["minimumBuild"] = "9.0.0");
        var window = Open();
        try
        {
            await AppUpdateChecker.Check(force: true);
            await Until(() => Shows(window, L.Get("error_update_required")));
            Assert.False(Shows(window, L.Get("tab_settings")));

            // Once the server stops requiring it, the app is reachable again.
            server.Configure(s => s["minimumBuild"] = "1.0.0");
            await AppUpdateChecker.Check(force: true);
            await Until(() => Shows(window, L.Get("tab_settings")));
        }
        finally
        {
            server.Configure(s => s["minimumBuild"] = "1.0.0");
            await AppUpdateChecker.Check(force: true);
        }
    }

    [AvaloniaFact]
    public async Task DismissingTheNoticeHidesIt()
    {
        await using var server = await StandIn.Start(s => s["notices"]![0]!["id"] = "notice-" + Guid.NewGuid());
        var window = Open();
        await AppUpdateChecker.Check(force: true);
        var title = NoticeCenter.Current!.Text("en").Title;
        await Until(() => Shows(window, title));

        Click(window, L.Get("notice_dismiss"));
        await Until(() => !Shows(window, title));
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
        Click(window, AppLanguage.TraditionalChinese.DisplayName);

        Assert.Equal("zh-Hant", AppLanguage.Selected.Code);
        Assert.True(relabelled);
        foreach (var key in new[] { "tab_home", "tab_account", "tab_support", "tab_settings" })
            Assert.True(Shows(window, L.Get(key)));
        Assert.False(Shows(window, "Settings"));
    }
}
