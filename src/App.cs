using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Sylavia.Tunnel;
using Sylavia.Views;

namespace Sylavia;

/// <summary>
/// Owns the main window and the tray icon; the icon stays in the notification area while the window
/// is hidden.
/// </summary>
public class App : Application
{
    private MainWindow? window;
    private TrayIcon? tray;
    private NativeMenuItem? openItem;
    private NativeMenuItem? powerItem;
    private NativeMenuItem? quitItem;

    // Quitting from the tray sets this so the close-to-hide handler lets the
    // window close for real.
    private bool quitting;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Keep running while the window is hidden in the background.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            window = new MainWindow();
            // Closing the window hides it to the background (tray) instead.
            window.Closing += (_, e) =>
            {
                // Only a quit from the tray gets past here, so every other close leaves the
                // process running.
                if (quitting) return;
                e.Cancel = true;
                window.Hide();
            };

            desktop.MainWindow = window;

            SetUpTray(desktop);
            // Switching language in the window relabels the tray menu too.
            window.LanguageChanged += UpdateTray;

            // Keep the tray in step with the tunnel on coarse changes. The
            // service half can arrive off the UI thread, so hop to it.
            TunnelService.StatusChanged += () =>
                Avalonia.Threading.Dispatcher.UIThread.Post(UpdateTray);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The notification-area icon: shows the window, and connects or
    /// disconnects the tunnel without bringing it forward.</summary>
    private void SetUpTray(IClassicDesktopStyleApplicationLifetime desktop)
    {
        openItem = new NativeMenuItem();
        openItem.Click += (_, _) => ShowWindow();

        powerItem = new NativeMenuItem();
        powerItem.Click += async (_, _) =>
        {
            if (window is not null) await window.TogglePower();
        };

        quitItem = new NativeMenuItem();
        quitItem.Click += (_, _) =>
        {
            // Set before Shutdown so that the Closing handler lets the window close instead of
            // hiding it.
            quitting = true;
            // Hide the icon right away so it doesn't linger in the tray while
            // the process winds down.
            if (tray is not null) tray.IsVisible = false;
            desktop.Shutdown();
        };

        tray = new TrayIcon
        {
            Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(
                new Uri("avares://Sylavia/Assets/Sylavia.ico"))),
            Menu = new NativeMenu { Items = { openItem, powerItem, new NativeMenuItemSeparator(), quitItem } },
            IsVisible = true,
        };
        // Clicking the icon brings the window up.
        tray.Clicked += (_, _) => ShowWindow();

        // Attaching the icon to the application is what puts it in the notification area.
        TrayIcon.SetIcons(this, [tray]);
        // The menu items are created without headers, so they get their labels here before the
        // menu is first opened.
        UpdateTray();
    }

    private void ShowWindow()
    {
        if (window is null) return;
        window.Show();
        // Show alone leaves a minimized window minimized, so it is restored before being brought
        // forward.
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>The tray's labels and the connection toggle track both the
    /// chosen language and the tunnel state.</summary>
    private void UpdateTray()
    {
        // Language and status events can call this before SetUpTray has built the items.
        if (tray is null || openItem is null || powerItem is null || quitItem is null) return;

        var status = TunnelService.Status;
        // A connection still being set up counts as active, so the item already reads as
        // disconnect.
        var active = status is VpnStatus.Connecting or VpnStatus.Connected;

        tray.ToolTipText = "SylaviaVPN · " + L.Get(status switch
        {
            VpnStatus.Connected => "phase_connected",
            VpnStatus.Connecting => "phase_connecting",
            VpnStatus.Stopping => "phase_disconnecting",
            _ => "phase_disconnected",
        });
        openItem.Header = L.Get("tray_open");
        powerItem.Header = L.Get(active ? "disconnect_vpn" : "connect_vpn");
        // The toggle is greyed out while connecting or stopping, and clickable only in a settled
        // state.
        powerItem.IsEnabled = status is VpnStatus.Stopped or VpnStatus.Connected;
        quitItem.Header = L.Get("tray_quit");
    }
}
