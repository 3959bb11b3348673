/*
 * Supplies the support tab: site links with a language prefix, a pre-filled support email,
 * localized FAQ lists and the page that lays them out. Both contact rows go through the private
 * Open helper, which hands a URL or mailto link to the platform's default handler. OpenWeb ignores
 * any failure, while EmailSupport falls back to copying the address and showing an alert. The FAQ
 * list is picked by the selected language code each time the page is built.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Sylavia.Shared;

namespace Sylavia.Views;

/// <summary>
/// Where to send the user when they need help.
/// </summary>
public static class SupportInfo
{
    public const string Email = "support@sylavia.example";

    /// <summary>The marketing site, with any page appended and the language prefix the site uses.</summary>
    public static string SiteUrl(string page = "")
    {
        // Simplified and Traditional Chinese get their path prefix; any other language uses the
        // root. E.g. Traditional Chinese with page 'pricing' gives '/zh-hant/pricing' after the
        // host, and an empty page gives '/zh-hant/'.
        string code = AppLanguage.Selected.Code;
        string prefix = code switch
        {
            var c when c == AppLanguage.SimplifiedChinese.Code => "/zh-hans",
            var c when c == AppLanguage.TraditionalChinese.Code => "/zh-hant",
            _ => ""
        };
        return "https://sylavia.example" + (page.Length == 0 ? prefix + "/" : prefix + "/" + page);
    }

    public static void OpenWeb(string url)
    {
        // Any failure to launch a handler is swallowed, so the row just does nothing.
        try { Open(url); }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Builds a mailto link whose body opens with two blank lines for the user's message, then a
    /// separator line, the app version, the OS description and, when someone is signed in, the
    /// account email.
    /// </summary>
    public static async Task EmailSupport(Shell shell)
    {
        // The details a support reply needs, filled in for the user rather than asked for.
        var lines = new System.Collections.Generic.List<string>
        {
            "", "",
            "---",
            $"App: SylaviaVPN {APIClient.AppVersion} (windows)",
            $"System: {RuntimeInformation.OSDescription}"
        };
        if (APIClient.CurrentUser?.Email is { } account)
            lines.Add($"Account: {account}");

        // Subject and body are percent-encoded so spaces, newlines and colons survive inside the
        // mailto query.
        string url = $"mailto:{Email}?subject={Uri.EscapeDataString("SylaviaVPN support")}" +
            $"&body={Uri.EscapeDataString(string.Join("\n", lines))}";

        try { Open(url); }
        catch (Exception)
        {
            // No mail client at all (common on Windows) is the likely cause, so offer the
            // address itself rather than failing silently.
            var clipboard = TopLevel.GetTopLevel(shell)?.Clipboard;
            // Without a top-level window or clipboard the copy is skipped, but the alert below
            // still shows the address.
            if (clipboard is not null)
                await clipboard.SetTextAsync(Email);
            await shell.Alert(null,
                L.Format("no_email_app_copied", Email),
                L.Get("ok"));
        }
    }

    /// <summary>Opens the given URL or mailto with the platform default handler.</summary>
    private static void Open(string url)
    {
        // macOS goes through the open command; elsewhere shell execution lets the OS pick the
        // handler for the URL's scheme.
        if (OperatingSystem.IsMacOS())
            Process.Start("open", url);
        else
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}

/// <summary>
/// The support page's most asked questions, in the selected language.
/// </summary>
public static class HelpContent
{
    /// <summary>
    /// Any code other than the two Chinese ones falls back to English; the three lists hold the
    /// same seven questions in the same order.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<(string Title, string Detail)> Faqs() =>
        AppLanguage.Selected.Code switch { "zh-Hans" => SimplifiedChinese, "zh-Hant" => TraditionalChinese, _ => English };

    /// <summary>
    /// Each entry pairs a question with its answer, and the array order is the display order.
    /// </summary>
    private static readonly (string Title, string Detail)[] English =
    [
        ("What does SylaviaVPN do?",
            "Sylavia lets you keep using the websites and apps you use at home — Google, WhatsApp, Instagram, Gmail and more — while you travel in mainland China."),
        ("Should I set it up before I go?",
            "Yes. Install SylaviaVPN, create your account and connect once before you leave. App downloads and email may be hard to reach once you're in China, so getting set up in advance makes sure it works when you arrive."),
        ("Do Chinese apps go through the VPN?",
            "No. Chinese websites and apps such as WeChat, Alipay, Baidu and Didi connect directly, so they stay fast and behave as they do for local users. Everything else goes through the VPN."),
        ("Which server am I connected to?",
            "SylaviaVPN picks the fastest available server automatically and switches if one stops working. You don't need to choose."),
        ("What if I see \"device limit reached\"?",
            "Each account can be used on a limited number of devices. Go to Account → Devices and remove a device you no longer use, then connect again."),
        ("What if I can't connect, or websites won't load?",
            "Turn the VPN off and on again, and try another network, such as your phone's hotspot. Networks in China can be unstable at busy times, especially in the evening."),
        ("How do I delete my account?",
            "Go to Account → Delete Account and enter your password. Your account and all your devices are removed permanently.")
    ];

    private static readonly (string Title, string Detail)[] SimplifiedChinese =
    [
        ("SylaviaVPN 是做什么的？",
            "在中国大陆旅行、出差期间，SylaviaVPN 让你照常使用平时用的网站和 App，比如 Google、WhatsApp、Instagram、Gmail。"),
        ("需要出发前就装好吗？",
            "需要。请在出发前安装 SylaviaVPN、注册账号，并成功连接一次。到了中国以后，下载 App 和收邮件可能不太方便，提前准备好才能保证到了就能用。"),
        ("中国的 App 也会经过 VPN 吗？",
            "不会。微信、支付宝、百度、滴滴等中国网站和 App 直接连接，速度快，用起来和当地用户一样。其他网站和 App 才经过 VPN。"),
        ("我连的是哪台服务器？",
            "SylaviaVPN 会自动选择最快的可用服务器，某台服务器不能用时会自动切换，你不需要自己选。"),
        ("提示“设备数量已达上限”怎么办？",
            "每个账号能同时使用的设备数量有限。请到“账户 → 设备”里移除不再使用的设备，然后重新连接。"),
        ("连不上或者打不开网站怎么办？",
            "请先把 VPN 关掉再打开，也可以换一个网络试试，比如连手机热点。中国的网络在高峰时段（尤其是晚上）可能不太稳定。"),
        ("如何删除账号？", "到“账户 → 删除账号”，输入密码确认。账号和你的所有设备会被永久删除。")
    ];

    private static readonly (string Title, string Detail)[] TraditionalChinese =
    [
        ("SylaviaVPN 是做什麼的？",
            "在中國大陸旅行、出差期間，SylaviaVPN 讓你照常使用平時用的網站和 App，例如 Google、WhatsApp、Instagram、Gmail。"),
        ("需要出發前就裝好嗎？",
            "需要。請在出發前安裝 SylaviaVPN、註冊帳號，並成功連線一次。到了中國以後，下載 App 和收電子郵件可能不太方便，提前準備好才能確保一到就能用。"),
        ("中國的 App 也會經過 VPN 嗎？",
            "不會。微信、支付寶、百度、滴滴等中國網站和 App 直接連線，速度快，用起來和當地使用者一樣。其他網站和 App 才經過 VPN。"),
        ("我連的是哪台伺服器？",
            "SylaviaVPN 會自動選擇最快的可用伺服器，某台伺服器無法使用時會自動切換，你不需要自己選。"),
        ("提示「裝置數量已達上限」怎麼辦？",
            "每個帳號能同時使用的裝置數量有限。請到「帳號 → 裝置」移除不再使用的裝置，然後重新連線。"),
        ("連不上或者打不開網站怎麼辦？",
            "請先把 VPN 關掉再打開，也可以換一個網路試試，例如連手機熱點。中國的網路在尖峰時段（尤其是晚上）可能不太穩定。"),
        ("如何刪除帳號？", "到「帳號 → 刪除帳號」，輸入密碼確認。帳號和你的所有裝置會被永久刪除。")
    ];
}

/// <summary>
/// The support tab: the common questions, and the ways to reach a person.
/// </summary>
public static class SupportPage
{
    /// <summary>
    /// Two sections: every FAQ becomes a title-over-detail stack, then a contact section whose
    /// email row starts EmailSupport without awaiting it and whose website row opens the site root
    /// for the current language.
    /// </summary>
    public static Control Build(Shell shell) => UI.Page(L.Get("tab_support"), null, null,
        UI.Section(L.Get("faq_header"), null, null,
            HelpContent.Faqs().Select(faq => (Control)new StackPanel
            {
                // The margin supplies the padding each FAQ entry would otherwise lack inside its
                // section.
                Spacing = 4, Margin = new Avalonia.Thickness(16, 12),
                Children = { UI.Text(faq.Title, 15, Avalonia.Media.FontWeight.SemiBold), UI.Secondary(faq.Detail, 14) }
            }).ToArray()),
        UI.Section(L.Get("contact_header"), null, null,
            UI.Row(L.Get("email_support"), SupportInfo.Email,
                "M20,8L12,13L4,8V6L12,11L20,6M20,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V6C22,4.89 21.1,4 20,4Z",
                chevron: true, onClick: () => _ = SupportInfo.EmailSupport(shell)),
            UI.Row(L.Get("visit_website"), null,
                "M16.36,14C16.44,13.34 16.5,12.68 16.5,12C16.5,11.32 16.44,10.66 16.36,10H19.74C19.9,10.64 20,11.31 20,12C20,12.69 19.9,13.36 19.74,14M14.59,19.56C15.19,18.45 15.65,17.25 15.97,16H18.92C17.96,17.65 16.43,18.93 14.59,19.56M14.34,14H9.66C9.56,13.34 9.5,12.68 9.5,12C9.5,11.32 9.56,10.65 9.66,10H14.34C14.43,10.65 14.5,11.32 14.5,12C14.5,12.68 14.43,13.34 14.34,14M12,19.96C11.17,18.76 10.5,17.43 10.09,16H13.91C13.5,17.43 12.83,18.76 12,19.96M8,8H5.08C6.03,6.34 7.57,5.06 9.4,4.44C8.8,5.55 8.35,6.75 8,8M5.08,16H8C8.35,17.25 8.8,18.45 9.4,19.56C7.57,18.93 6.03,17.65 5.08,16M4.26,14C4.1,13.36 4,12.69 4,12C4,11.31 4.1,10.64 4.26,10H7.64C7.56,10.66 7.5,11.32 7.5,12C7.5,12.68 7.56,13.34 7.64,14M12,4.03C12.83,5.23 13.5,6.57 13.91,8H10.09C10.5,6.57 11.17,5.23 12,4.03M18.92,8H15.97C15.65,6.75 15.19,5.55 14.59,4.44C16.43,5.07 17.96,6.34 18.92,8M12,2C6.47,2 2,6.5 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2Z",
                chevron: true, onClick: () => SupportInfo.OpenWeb(SupportInfo.SiteUrl()))));
}
