/*
 * Builds the settings screen and its smart-routing detail page as Avalonia controls using the UI
 * helpers. Settings hands the language and appearance choices to Shell callbacks, and its routing
 * row calls shell.Push with the page from RoutingInfo. In debug builds a further row opens a
 * DebugWindow, which gets the connection's device through a delegate.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Sylavia.Views;

public static class SettingsPages
{
    /// <summary>
    /// Each segmented picker is wrapped by UI.Also, which sets an 8-unit margin on it.
    /// </summary>
    public static Control Settings(Shell shell) => UI.Page(L.Get("tab_settings"), null, null,
        UI.Section(
            L.Get("language_header"),
            null, null,
            UI.Also(
                UI.Segmented(AppLanguage.All, AppLanguage.Selected, l => l.DisplayName, shell.ChangeLanguage),
                c => c.Margin = new Thickness(8))),
        UI.Section(
            L.Get("appearance"),
            null, null,
            UI.Also(
                UI.Segmented(Enum.GetValues<AppAppearance>(), Appearance.Selected, Appearance.Title, shell.ChangeAppearance),
                c => c.Margin = new Thickness(8))),
        UI.Section(
            L.Get("connection_mode"),
            null, null,
            UI.Row(L.Get("smart_routing"), chevron: true,
                onClick: () => shell.Push(RoutingInfo(shell)))),
        // Debug builds only; an empty placeholder keeps the page's list the same otherwise.
        BuildChannel.ShowsDebugTools
            ? UI.Group(UI.Row(L.Get("debug_tools"), chevron: true,
                onClick: () => new DebugWindow(() => shell.Connection.Device).Show()))
            : new Panel());

    /// <summary>
    /// shell.Pop goes to UI.Page, pairing this page with the shell.Push call in Settings.
    /// </summary>
    public static Control RoutingInfo(Shell shell) => UI.Page(L.Get("smart_routing"), shell.Pop, null,
        UI.Also(new StackPanel { Spacing = 16, Margin = new Thickness(4, 0) }, s =>
        {
            // The title uses size 17 semibold, and the two paragraphs below use size 15 secondary
            // text.
            s.Children.Add(UI.Text(L.Get("routing_info_title"), 17, FontWeight.SemiBold));
            s.Children.Add(UI.Secondary(L.Get("routing_info_outside"), 15));
            s.Children.Add(UI.Secondary(L.Get("routing_info_china"), 15));
        }));
}
