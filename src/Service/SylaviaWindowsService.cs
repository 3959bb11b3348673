/*
 * Hosts the pipe server as a Windows service. Starting runs ServiceServer.Run on a background task
 * with a cancellation token. Stopping or system shutdown cancels that token, stops sing-box, waits
 * up to five seconds for the server task, and then logs the reason.
 */
using System;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Sylavia.Shared;
using Sylavia.Tunnel;

namespace Sylavia.Service;

[SupportedOSPlatform("windows")]
public sealed class SylaviaWindowsService : ServiceBase
{
    public const string Name = "SylaviaService";
    private readonly ServiceServer server = new();
    private CancellationTokenSource? cts;
    private Task? running;

    public SylaviaWindowsService()
    {
        ServiceName = Name;
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        TunnelEventLog.Write("服务启动（Sylavia " + APIClient.AppVersion + "）");
        // Runs before the server task starts taking commands.
        CoreProcess.ProtectWorkingDirectory();
        cts = new CancellationTokenSource();
        running = Task.Run(() => server.Run(cts.Token));
    }

    protected override void OnStop() => Shutdown("服务停止");
    protected override void OnShutdown() => Shutdown("关机");

    private void Shutdown(string reason)
    {
        cts?.Cancel();
        server.StopCore();
        // The wait is bounded so that stopping cannot hang; an exception from a faulted server
        // task is swallowed here.
        try { running?.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
        TunnelEventLog.Write(reason);
    }

    /// <summary>入口：被服务管理器拉起——阻塞到服务停止。</summary>
    public static void RunAsService()
    {
        FilePath.IsService = true;
        Run(new SylaviaWindowsService());
    }
}
