using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform;
using Sylavia.Shared;
using Sylavia.Tunnel;

namespace Sylavia.Views;

/// <summary>The app's one window, holding the shell; App hides it rather than closing it.</summary>
public sealed class MainWindow : Window
{
    private readonly Shell shell = new();

    /// <summary>Raised after the shell switched language, so the tray can follow.</summary>
    public event Action? LanguageChanged;

    public MainWindow()
    {
        Title = "SylaviaVPN";
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Sylavia/Assets/Sylavia.ico")));
        Width = 440;
        Height = 780;
        MinWidth = 360;
        MinHeight = 560;
        Content = shell;
        shell.LanguageChanged += () => LanguageChanged?.Invoke();

        // Read on every request, so the server answers in the language chosen now.
        APIClient.LanguageCode = () => AppLanguage.Selected.Code;
        _ = AppUpdateChecker.Check();
        Activated += (_, _) => shell.OnActivated();
    }

    /// <summary>The tray's connect item: the window stays where it is unless an account is
    /// needed first.</summary>
    public async Task TogglePower()
    {
        if (TunnelService.Status is VpnStatus.Connecting or VpnStatus.Connected)
            await shell.Connection.Disconnect();
        else if (TunnelService.Status == VpnStatus.Stopped && shell.Auth.User is { } user)
            await shell.Connection.Connect(user);
        else if (shell.Auth.User is null)
        {
            shell.ShowSignIn();
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }
    }
}
