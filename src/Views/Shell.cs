using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Sylavia.Shared;
using Sylavia.Tunnel;

namespace Sylavia.Views;

/// <summary>
/// Everything inside the main window: the tab bar, the page of the chosen tab with any pages pushed
/// over it, and the alerts shown over all of it. Pages are plain control trees built from the
/// current state, so the shell rebuilds them whenever that state changes.
/// </summary>
public sealed class Shell : UserControl
{
    public enum Tab { Home, Account, Support, Settings }

    public ConnectionController Connection { get; } = new();
    public AuthSession Auth { get; } = new();
    public AccessController Access { get; }

    /// <summary>Set by ForgotPasswordPage after a reset, so the sign-in form starts with that address.</summary>
    public string? PrefillEmail { get; set; }

    /// <summary>Raised after the pages were rebuilt in a newly chosen language.</summary>
    public event Action? LanguageChanged;

    private readonly ContentControl content = new();
    private readonly Border tabBar = new();
    private readonly Grid overlay = new() { IsVisible = false };
    private readonly List<Control> pushed = [];
    private Tab tab = Tab.Home;
    private bool rebuildPending;

    /// <summary>Kept while signed out, so a rebuild doesn't wipe what is being typed.</summary>
    private SignInPage? signIn;

    /// <summary>Kept while the temporary password is being replaced, for the same reason.</summary>
    private Control? temporaryPassword;

    /// <summary>Kept across rebuilds, so the user's location is looked up once, not on every change.</summary>
    private NodeMapCard map;
    private bool mapShowsUser;

    public Shell()
    {
        Access = new AccessController(this);
        ApplyAppearance(Appearance.Selected);
        // Made after the appearance is applied: the card reads its colours when it is made.
        map = new NodeMapCard();

        var main = new DockPanel();
        DockPanel.SetDock(tabBar, Dock.Bottom);
        main.Children.Add(tabBar);
        main.Children.Add(content);
        Content = new Grid { Children = { main, overlay } };

        // Any of these can fire off the UI thread (the tunnel's loops, a refresh that ended the
        // session), so the rebuild is posted.
        Auth.Changed += PostRebuild;
        // Signing in lands on the account page, whose plan is read on entry. Signing out (or a
        // deleted account) leaves the account's pages and clears the plan, which rebuilds.
        Auth.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            if (Auth.User is null) pushed.Clear();
            _ = Access.Refresh();
        });
        Connection.Changed += PostRebuild;
        Access.Changed += PostRebuild;
        TunnelService.StatusChanged += PostRebuild;
        NoticeCenter.Changed += PostRebuild;
        AppUpdateChecker.Changed += PostRebuild;
        // Raised off the UI thread once the plan ended; OnForeground turns the flag it left into
        // the plan-ended message at once.
        TunnelService.AccessExpired += () => Dispatcher.UIThread.Post(() => _ = Connection.OnForeground());

        Rebuild();
    }

    /// <summary>The window came to the front: catch up with what changed while it was away.</summary>
    public void OnActivated()
    {
        _ = Connection.OnForeground();
        Auth.SyncFromStore();
        _ = AppUpdateChecker.Check();
        _ = Access.SyncPurchase();
    }

    public void SelectTab(Tab selected)
    {
        pushed.Clear();
        tab = selected;
        Rebuild();
        // The plan is read on entry, not on every rebuild of the account page.
        if (selected == Tab.Account && Auth.User is not null) _ = Access.Refresh();
    }

    /// <summary>The account tab's sign-in form, where anything that needs an account leads.</summary>
    public void ShowSignIn()
    {
        signIn?.ShowSignIn();
        SelectTab(Tab.Account);
    }

    public void Push(Control page)
    {
        pushed.Add(page);
        Rebuild();
    }

    public void Pop()
    {
        if (pushed.Count > 0) pushed.RemoveAt(pushed.Count - 1);
        Rebuild();
    }

    private void PostRebuild()
    {
        // Several changes in a row come to one rebuild.
        if (rebuildPending) return;
        rebuildPending = true;
        Dispatcher.UIThread.Post(Rebuild);
    }

    public void Rebuild()
    {
        rebuildPending = false;
        Background = Brand.Current.BackgroundBrush;
        // A build the server no longer serves gets nothing but the way to update.
        if (AppUpdateChecker.Required is { } required)
        {
            tabBar.IsVisible = false;
            content.Content = UpdateRequiredPage(required);
            return;
        }
        // A temporary password is replaced before anything else; sign-out is the page's only way off.
        if (Auth.MustChangePassword)
        {
            tabBar.IsVisible = false;
            content.Content = temporaryPassword ??= AccountPages.TemporaryPassword(this);
            return;
        }
        temporaryPassword = null;
        tabBar.IsVisible = true;
        tabBar.Child = TabBar();
        content.Content = pushed.Count > 0 ? pushed[^1] : TabPage();
    }

    private Control TabPage()
    {
        // Signed in: the next sign-out starts on a fresh form.
        if (Auth.User is not null) signIn = null;
        switch (tab)
        {
            case Tab.Account when Auth.User is null:
                signIn ??= new SignInPage(this);
                if (PrefillEmail is { } email)
                {
                    signIn.Prefill(email);
                    PrefillEmail = null;
                }
                return signIn;
            case Tab.Account:
                return AccountPages.Account(this, Auth.User!, Access.Current);
            case Tab.Support:
                return SupportPage.Build(this);
            case Tab.Settings:
                return SettingsPages.Settings(this);
            default:
                return HomePage.Build(this, MapForHome());
        }
    }

    /// <summary>The map card, taken out of the page it was in; on the node in use while
    /// connected, on the user's own location otherwise.</summary>
    private NodeMapCard MapForHome()
    {
        if (map.Parent is Border previous) previous.Child = null;
        if (TunnelService.Status == VpnStatus.Connected && HomePage.NodeInUse(Connection.Device) is { } node)
        {
            map.Show(NodeMapCard.NodePlace(node));
            mapShowsUser = false;
        }
        else if (!mapShowsUser)
        {
            map.ShowUserLocation();
            mapShowsUser = true;
        }
        return map;
    }

    private Control TabBar()
    {
        var brand = Brand.Current;
        var grid = new Avalonia.Controls.Primitives.UniformGrid { Rows = 1, Columns = 4 };
        foreach (var (each, key, icon) in new[]
                 {
                     (Tab.Home, "tab_home", "M16.56,5.44L15.11,6.89C16.84,7.94 18,9.83 18,12A6,6 0 0,1 12,18A6,6 0 0,1 6,12C6,9.83 7.16,7.94 8.88,6.88L7.44,5.44C5.36,6.88 4,9.28 4,12A8,8 0 0,0 12,20A8,8 0 0,0 20,12C20,9.28 18.64,6.88 16.56,5.44M13,3H11V13H13"),
                     (Tab.Account, "tab_account", "M12,4A4,4 0 0,1 16,8A4,4 0 0,1 12,12A4,4 0 0,1 8,8A4,4 0 0,1 12,4M12,14C16.42,14 20,15.79 20,18V20H4V18C4,15.79 7.58,14 12,14Z"),
                     (Tab.Support, "tab_support", "M15.07,11.25L14.17,12.17C13.45,12.89 13,13.5 13,15H11V14.5C11,13.39 11.45,12.39 12.17,11.67L13.41,10.41C13.78,10.05 14,9.55 14,9C14,7.89 13.1,7 12,7A2,2 0 0,0 10,9H8A4,4 0 0,1 12,5A4,4 0 0,1 16,9C16,9.88 15.64,10.67 15.07,11.25M13,19H11V17H13M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12C22,6.47 17.5,2 12,2Z"),
                     (Tab.Settings, "tab_settings", "M12,15.5A3.5,3.5 0 0,1 8.5,12A3.5,3.5 0 0,1 12,8.5A3.5,3.5 0 0,1 15.5,12A3.5,3.5 0 0,1 12,15.5M19.43,12.97C19.47,12.65 19.5,12.33 19.5,12C19.5,11.67 19.47,11.34 19.43,11L21.54,9.37C21.73,9.22 21.78,8.95 21.66,8.73L19.66,5.27C19.54,5.05 19.27,4.96 19.05,5.05L16.56,6.05C16.04,5.66 15.5,5.32 14.87,5.07L14.5,2.42C14.46,2.18 14.25,2 14,2H10C9.75,2 9.54,2.18 9.5,2.42L9.13,5.07C8.5,5.32 7.96,5.66 7.44,6.05L4.95,5.05C4.73,4.96 4.46,5.05 4.34,5.27L2.34,8.73C2.21,8.95 2.27,9.22 2.46,9.37L4.57,11C4.53,11.34 4.5,11.67 4.5,12C4.5,12.33 4.53,12.65 4.57,12.97L2.46,14.63C2.27,14.78 2.21,15.05 2.34,15.27L4.34,18.73C4.46,18.95 4.73,19.03 4.95,18.95L7.44,17.94C7.96,18.34 8.5,18.68 9.13,18.93L9.5,21.58C9.54,21.82 9.75,22 10,22H14C14.25,22 14.46,21.82 14.5,21.58L14.87,18.93C15.5,18.67 16.04,18.34 16.56,17.94L19.05,18.95C19.27,19.03 19.54,18.95 19.66,18.73L21.66,15.27C21.78,15.05 21.73,14.78 21.54,14.63L19.43,12.97Z"),
                 })
        {
            var color = each == tab ? brand.TealBrush : brand.SecondaryBrush;
            var button = new Button
            {
                Content = new StackPanel
                {
                    Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { UI.Icon(icon, 22, color), UI.Text(L.Get(key), 11, color: color, wrap: false).Also(t => t.HorizontalAlignment = HorizontalAlignment.Center) },
                },
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(4, 8), Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            };
            button.Click += (_, _) => SelectTab(each);
            grid.Children.Add(button);
        }
        return new Border
        {
            Background = brand.CardBrush, BorderBrush = brand.SeparatorBrush, BorderThickness = new Thickness(0, 1, 0, 0),
            Child = grid,
        };
    }

    private static Control UpdateRequiredPage(AppUpdateChecker.RequiredUpdate required) =>
        UI.Page(L.Get("update_required_title"), null, null,
            UI.Logo(72, 16).Also(l => l.HorizontalAlignment = HorizontalAlignment.Center),
            UI.Text(L.Get("error_update_required"), 15).Also(t => t.TextAlignment = TextAlignment.Center),
            UI.PrimaryButton(L.Get("update_now"), () => AppUpdateChecker.OpenUpdateUrl(required.UpdateUrl)));

    public Task<int> Alert(string? title, string message, params string[] buttons) => Alert(title, message, -1, buttons);

    /// <summary>A modal box over the window; gives the index of the button clicked. The button
    /// at destructiveIndex is drawn in the error colour.</summary>
    public Task<int> Alert(string? title, string message, int destructiveIndex, params string[] buttons)
    {
        var brand = Brand.Current;
        var result = new TaskCompletionSource<int>();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var box = new Border
        {
            Background = brand.CardBrush, CornerRadius = new CornerRadius(14), Padding = new Thickness(20, 18, 12, 8),
            MaxWidth = 360, Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 8 24 0 #40000000"),
        };
        var layer = new Border { Background = new SolidColorBrush(Colors.Black, 0.35), Child = box };
        for (var i = 0; i < buttons.Length; i++)
        {
            var index = i;
            row.Children.Add(UI.LinkButton(buttons[i], () =>
            {
                overlay.Children.Remove(layer);
                overlay.IsVisible = overlay.Children.Count > 0;
                result.TrySetResult(index);
            }, i == destructiveIndex ? Brand.ErrorBrush : null));
        }
        var stack = new StackPanel { Spacing = 10 };
        if (title is not null) stack.Children.Add(UI.Text(title, 17, FontWeight.SemiBold));
        stack.Children.Add(UI.Text(message, 14));
        stack.Children.Add(row);
        box.Child = stack;
        overlay.Children.Add(layer);
        overlay.IsVisible = true;
        return result.Task;
    }

    public void ChangeLanguage(AppLanguage language)
    {
        AppLanguage.Selected = language;
        // Messages already on screen are in the old language.
        Connection.ClearMessagesForLanguageChange();
        signIn = null;
        Rebuild();
        LanguageChanged?.Invoke();
    }

    public void ChangeAppearance(AppAppearance appearance)
    {
        Appearance.Selected = appearance;
        ApplyAppearance(appearance);
        map = new NodeMapCard();
        mapShowsUser = false;
        signIn = null;
        Rebuild();
    }

    /// <summary>Fluent follows RequestedThemeVariant; the pages, built from Brand, follow Brand.Current.</summary>
    private static void ApplyAppearance(AppAppearance appearance)
    {
        if (Application.Current is not { } app) return;
        app.RequestedThemeVariant = appearance switch
        {
            AppAppearance.Light => ThemeVariant.Light,
            AppAppearance.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
        Brand.Current = app.ActualThemeVariant == ThemeVariant.Dark ? Brand.Dark : Brand.Light;
    }

    /// <summary>Opens the web page to pay on. The plan is synced when the window next comes
    /// forward, until it reads paid.</summary>
    public async void Buy()
    {
        SharedSettings.PurchaseStartedAt = DateTimeOffset.UtcNow;
        try
        {
            if (await APIClient.WebPurchaseUrl() is { } url) SupportInfo.OpenWeb(url);
        }
        catch (Exception e) { await Alert(null, ErrorMessage.Text(e), L.Get("ok")); }
    }
}
