using System;
using System.Threading;
using Avalonia;
using Sylavia.Service;
using Sylavia.Tunnel;

namespace Sylavia;

internal static class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Service mode returns before the mutex is taken, so it never blocks or is blocked by the
        // app.
        if (args.Contains("--service") && OperatingSystem.IsWindows())
        {
            SylaviaWindowsService.RunAsService();
            return;
        }

        // 单实例：同一台电脑只允许开一个 App。两个进程会同时占 TUN/路由/API 端口，
        // 还会在 UI 目录互相覆盖日志文件；第二个实例直接退出。
        using var instance = new Mutex(initiallyOwned: true, @"Local\com.sylavia.vpn", out var isFirstInstance);
        if (!isFirstInstance)
        {
            return;
        }

        try
        {
            // The finally block also runs after a normal window close, not only on exceptions.
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // 兜底：异常退出也要把 TUN 清掉，别把计算机的网络带走。
            TunnelService.StopOnExit();
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
