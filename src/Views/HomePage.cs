using System.Collections.Generic;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Sylavia.Shared;
using Sylavia.Tunnel;

namespace Sylavia.Views;

/// <summary>
/// The connect tab: where the traffic goes, the one button that connects, and what the user has to
/// know now (an error, a notice from the server, an update).
/// </summary>
public static class HomePage
{
    /// <summary>The node the core sends through: the one the urltest group's current tag names,
    /// else the first one of the config.</summary>
    public static NodeConfig? NodeInUse(StoredDevice? device)
    {
        if (device?.Config.Nodes is not { Count: > 0 } nodes) return null;
        // Tags are "node-{index}-…", the index counting in the config's node list.
        var match = Regex.Match(GroupMonitor.CurrentLine ?? "", @"^node-(\d+)-");
        return match.Success && int.TryParse(match.Groups[1].Value, out var index) && index < nodes.Count
            ? nodes[index]
            : nodes[0];
    }

    public static Control Build(Shell shell, NodeMapCard map)
    {
        var connection = shell.Connection;
        var status = TunnelService.Status;
        var items = new List<Control>();

        if (AppUpdateChecker.Available is { } offer)
            items.Add(UI.Group(new StackPanel
            {
                Spacing = 2, Margin = new Thickness(16, 12, 8, 4),
                Children =
                {
                    UI.Text(L.Format("update_available", offer.Build), 15, FontWeight.SemiBold),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Margin = new Thickness(-8, 0, 0, 0),
                        Children =
                        {
                            UI.LinkButton(L.Get("update_now"), () => AppUpdateChecker.OpenUpdateUrl(offer.UpdateUrl)),
                            // Putting it off raises no change of its own.
                            UI.LinkButton(L.Get("update_later"), () => { AppUpdateChecker.DismissAvailable(); shell.Rebuild(); }, Brand.Current.SecondaryBrush),
                        },
                    },
                },
            }));

        if (NoticeCenter.Current is { } notice)
        {
            var (title, body) = notice.Text(AppLanguage.Selected.Code);
            var card = new StackPanel { Spacing = 4, Margin = new Thickness(16, 12, 8, 4) };
            if (notice.IsImportant)
                card.Children.Add(UI.Text(L.Get("notice_important").ToUpperInvariant(), 11, FontWeight.Bold, Brand.ErrorBrush));
            card.Children.Add(UI.Text(title, 15, FontWeight.SemiBold));
            card.Children.Add(UI.Secondary(body, 14));
            card.Children.Add(UI.LinkButton(L.Get("notice_dismiss"), () => NoticeCenter.Dismiss(notice.Id))
                .Also(b => b.Margin = new Thickness(-8, 0, 0, 0)));
            items.Add(UI.Group(card));
        }

        items.Add(new Border { Height = 220, Child = map });
        items.Add(UI.Text(L.Get(status switch
        {
            VpnStatus.Connected => "phase_connected",
            VpnStatus.Connecting => "phase_connecting",
            VpnStatus.Stopping => "phase_disconnecting",
            _ => "phase_disconnected",
        }), 17, FontWeight.SemiBold).Also(t => t.HorizontalAlignment = HorizontalAlignment.Center));

        var button = UI.PrimaryButton(L.Get(status == VpnStatus.Connected ? "disconnect_vpn" : "connect_vpn"), () =>
        {
            if (TunnelService.Status == VpnStatus.Connected) _ = connection.Disconnect();
            else if (shell.Auth.User is { } user) _ = connection.Connect(user);
            // Connecting needs an account.
            else shell.ShowSignIn();
        });
        // Clickable only in a settled state, as in the tray.
        button.IsEnabled = !connection.IsBusy && status is VpnStatus.Stopped or VpnStatus.Connected;
        items.Add(button);

        // Why the tunnel stopped on its own (the core exited) is known only to the tunnel.
        var error = connection.ErrorMessage ?? TunnelService.LastError;
        if (error is not null || connection.NoticeMessage is not null)
        {
            var messages = new StackPanel { Spacing = 4 };
            if (error is not null) messages.Children.Add(UI.ErrorText(error));
            if (connection.NoticeMessage is { } noticeText) messages.Children.Add(UI.Secondary(noticeText));
            items.Add(messages);
        }
        if (connection.DeviceLimitReached)
            items.Add(UI.Group(UI.Row(L.Get("devices"), chevron: true, onClick: () => shell.Push(new DevicesPage(shell)))));
        if (connection.TrialBlocked)
            items.Add(UI.Group(UI.Row(L.Get("plan_get_pass_or_subscribe"), chevron: true, onClick: shell.Buy)));

        return UI.Page(L.Get("tab_home"), null, null, items.ToArray());
    }
}
