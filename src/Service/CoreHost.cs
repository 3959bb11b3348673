/*
 * Chooses how sing-box gets started. The request is validated first, then handed to the background
 * service if its pipe connects; otherwise this process starts sing-box itself, but only when it
 * runs as a Windows administrator, and throws ServiceUnavailableException when it does not.
 */
using System;
using System.Security.Principal;
using System.Threading.Tasks;
using Sylavia.Shared;
using Sylavia.Tunnel;

namespace Sylavia.Service;

/// <summary>启动 sing-box 的唯一入口——优先让服务起，服务不在且自己是管理员才自己起。</summary>
public static class CoreHost
{
    public static async Task<ICoreHandle> Start(CoreStartRequest request)
    {
        request.Validate();
        if (await ServiceClient.Shared.TryConnect())
            return await ServiceClient.Shared.StartCore(request);
        if (!IsElevated)
            throw new ServiceUnavailableException();
        TunnelEventLog.Write("没连上后台服务，Sylavia 是以管理员身份运行的，自己启动 sing-box");
        return await CoreProcess.Start(request.BuildConfig(), request.LogEnabled);
    }

    /// <summary>
    /// Always false off Windows, where TryConnect also returns false, so there a missing service
    /// always ends in ServiceUnavailableException.
    /// </summary>
    public static bool IsElevated =>
        OperatingSystem.IsWindows()
        && new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
}
