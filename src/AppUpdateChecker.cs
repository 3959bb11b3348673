/*
 * Decides whether the running build must or may be updated. Check throttles fetches of the app
 * config, passes its notices to NoticeCenter, and sets Required when the build is below the
 * minimum. Otherwise it sets Available for a newer build not yet dismissed, then raises Changed.
 * APIClient's update-required signal also sets Required directly.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Sylavia.Shared;
namespace Sylavia;

public static class AppUpdateChecker
{
    public record RequiredUpdate(string UpdateUrl);
    public record AvailableUpdate(string Build, string UpdateUrl);

    public static RequiredUpdate? Required { get; private set; }
    public static AvailableUpdate? Available { get; private set; }

    public static event Action? Changed;

    static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(10);
    static DateTimeOffset lastCheck = DateTimeOffset.MinValue;

    static AppUpdateChecker() =>
        APIClient.UpdateRequired += url =>
        {
            Required = new RequiredUpdate(url);
            Changed?.Invoke();
        };

    public static async Task Check(bool force = false)
    {
        var now = DateTimeOffset.UtcNow;
        if (!force && now - lastCheck < MinInterval) return;
        // The timestamp is recorded before fetching, so a failed fetch still holds off unforced
        // checks for ten minutes.
        lastCheck = now;

        APIClient.AppConfig conf;
        try { conf = await APIClient.FetchAppConfig(); }
        catch (Exception) { return; }

        NoticeCenter.Update(conf.Notices);

        var current = APIClient.AppVersion;
        if (conf.MinimumBuild is { } min && Compare(current, min) < 0)
        {
            Required = new RequiredUpdate(conf.UpdateUrl);
        }
        else
        {
            Required = null;
            // A build equal to SharedSettings.UpdatePromptedBuild was dismissed earlier and is not
            // offered again.
            if (conf.LatestBuild is { } latest && Compare(current, latest) < 0
                && SharedSettings.UpdatePromptedBuild != latest)
            {
                Available = new AvailableUpdate(latest, conf.UpdateUrl);
            }
        }
        Changed?.Invoke();
    }

    // “以后再说”只暂时保存到本机，没有点更新就仍能进入 App；以后出现更高版本再提示。
    public static void DismissAvailable()
    {
        if (Available is { } offer) SharedSettings.UpdatePromptedBuild = offer.Build;
        Available = null;
    }

    public static void OpenUpdateUrl(string url)
    {
        try
        {
            // Failures to launch the URL are only logged, never thrown to the caller.
            if (OperatingSystem.IsMacOS()) Process.Start("open", url);
            else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            TunnelEventLog.Write($"打开更新地址失败: {ex.Message}");
        }
    }

    // "6.0" 补零后逐段比较：1.10 > 1.9，而字符串比较会得到相反结果。
    public static int Compare(string a, string b)
    {
        var pa = Parts(a); var pb = Parts(b);
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            // Missing segments count as zero and the difference of the first unequal segment is
            // returned, e.g. "2.0.1" vs "2.0" gives 1 - 0 = 1.
            int d = (i < pa.Length ? pa[i] : 0) - (i < pb.Length ? pb[i] : 0);
            if (d != 0) return d;
        }
        return 0;
    }

    /// <summary>
    /// Segments that are not integers parse as 0, so "1.x" compares equal to "1.0".
    /// </summary>
    internal static int[] Parts(string s) =>
        s.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
}
