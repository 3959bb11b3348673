/*
 * Runs a command loop over a named pipe, serving one client at a time. Run creates a fresh pipe
 * per connection, admits only a client whose executable path matches this process's own, and hands
 * it to Serve. Serve reads newline-delimited JSON commands, dispatches them to Handle, and writes
 * each reply tagged with the request id. The core process sits in a field guarded by coreLock:
 * start replaces it, while stop and every client disconnect clear it through StopCore. The current
 * client's writer is shared with the core's exit handler, so all writes go through a semaphore.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sylavia.Shared;
using Sylavia.Tunnel;

namespace Sylavia.Service;

/// <summary>
///     服务端：系统服务里跑的就是它。
///     它守着一条命名管道，界面把要起的配置发过来，它生成真实配置、拉起 sing-box。
///     进程的生命周期也归它管 —— 一旦停止，
///     它会顺手把 sing-box 也停掉，退出的任何路径都一样。
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServiceServer
{
    /// <summary>
    /// Guards every read and write of core, which Handle, StopCore and the exit handler all change.
    /// </summary>
    private readonly object coreLock = new();
    private CoreProcess? core;
    /// <summary>
    /// Set only while Serve is talking to a client; while it is null, Write drops the message.
    /// </summary>
    private StreamWriter? writer;
    // A reply from Serve and an exit notice from the core's handler can be written at once.
    private readonly SemaphoreSlim writeLock = new(1, 1);

    /// <summary>
    ///     一次处理一个客户端：界面退出就断开接着等下一个。
    ///     不能并发 —— 界面一启动先 stop 再 start，并发处理就会互相打断。
    /// </summary>
    public async Task Run(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // 每个连接建一对新句柄。共用「等待→断开→再等」这个循环改不了句柄：
            // 一旦还有线程卡在已经释放的句柄上，下一次连接必然立刻出错，等于服务挂掉。
            var pipe = CreatePipe();
            try
            {
                try
                {
                    // Cancellation while waiting leaves the loop; the finally still disposes the
                    // unused pipe, and StopCore below still runs.
                    await pipe.WaitForConnectionAsync(token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // GUI 的重启动作可能发生在旧版本自己收到 shutdown 之前。
                // 检查在已连接的句柄上做，避免判断通过后又被其他句柄接走。
                if (!IsTrustedClient(pipe, out var clientPath))
                {
                    TunnelEventLog.Write("拒绝了一个连接：" + clientPath + "（不是本机安装的 Sylavia）");
                    // The rejected client gets no reply; the finally disposes its pipe and the
                    // loop waits for the next connection.
                    continue;
                }

                TunnelEventLog.Write("界面连上了");
                await Serve(pipe, token);
                // The core is released whenever Serve returns, so a session never leaves one held
                // for the next client.
                if (StopCore()) TunnelEventLog.Write("界面断开了，已停止 sing-box");
                else TunnelEventLog.Write("界面断开了");
            }
            finally
            {
                if (pipe is not null) await pipe.DisposeAsync();
            }
        }

        // Covers the loop ending through cancellation while a core is still held.
        StopCore();
    }

    private static NamedPipeServerStream CreatePipe()
    {
        // 服务账户（LocalSystem）只用来把 sing-box 起在正确的用户态里，不能因为
        // 管道 ACL 没授权它就拿不到句柄 —— 否则界面收不到任何回复，永远卡在
        // 「正在启动」一闪就报错退出。这里不依赖『创建者天然拥有访问权』这个默认行为，
        // 把本机已认证用户、LocalSystem、管理员都显式列出来。
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // A limit of one server instance means only one handle for this name exists at a time,
        // which matches the one-client-at-a-time loop.
        return NamedPipeServerStreamAcl.Create(
            SylaviaWindowsService.Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            0, 0, security, HandleInheritability.None, 0);
    }

    /// <summary>
    ///     命名管道自身只提供「本次连接现在存在」这个事实。
    ///     这里用连接端的真实进程路径确认它就是本机安装的 Sylavia 主程序。
    ///     路径比较就足以区分旧客户端与本次构建，且不依赖 GUI 先保存自己的版本。
    /// </summary>
    private static bool IsTrustedClient(NamedPipeServerStream pipe, out string? clientPath)
    {
        clientPath = null;
        try
        {
            // Asks Windows for the process id on the other end of this connected handle; if that
            // fails, the client is treated as untrusted.
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var clientProcessId))
                return false;

            using var client = Process.GetProcessById((int)clientProcessId);
            clientPath = client.MainModule?.FileName;
            // Trusted means the client runs the very same executable as this service. A client at
            // an older install path still differs after GetFullPath and is refused; the comparison
            // ignores case, as Windows paths do.
            return clientPath is not null
                   && string.Equals(
                       Path.GetFullPath(clientPath),
                       Path.GetFullPath(Environment.ProcessPath!),
                       StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or Win32Exception // 客户端已退出 / 权限不足
        )
        {
            return false;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(
        nint pipe, out uint clientProcessId);

    /// <summary>
    ///     和一个客户端对话到它断开为止。读不到东西、写出错的一律算断开。
    /// </summary>
    private async Task Serve(NamedPipeServerStream pipe, CancellationToken token)
    {
        using var reader = new StreamReader(pipe);
        // Published in the field so the exit handler attached in Handle can reach this client;
        // AutoFlush sends each line at once.
        writer = new StreamWriter(pipe) { AutoFlush = true };

        try
        {
            while (!token.IsCancellationRequested)
            {
                string? line;
                try
                {
                    // Any read failure, cancellation included, is treated as the client going
                    // away.
                    line = await reader.ReadLineAsync(token);
                }
                catch
                {
                    break;
                }

                // Null means end of stream: the client closed its end.
                if (line is null) break;

                JsonObject? command;
                try
                {
                    command = JsonNode.Parse(line) as JsonObject;
                }
                catch (JsonException)
                {
                    // Malformed lines get no reply and are skipped.
                    continue;
                }

                // Without an object and an integer id there is nothing to match a reply to, so the
                // message is ignored.
                if (command is null || command["id"]?.GetValue<int>() is not { } id) continue;

                JsonObject reply;
                try
                {
                    reply = await Handle(command);
                }
                catch (Exception exception)
                {
                    // Handler failures become an error reply rather than ending the session. For
                    // example, an unknown cmd yields ok false with the exception's message.
                    reply = new JsonObject { ["ok"] = false, ["error"] = exception.Message };
                }

                // The client takes only messages marked as replies, and matches them by id.
                reply["type"] = "reply";
                reply["id"] = id;
                await Write(reply);
            }
        }
        finally
        {
            // Cleared so exit notices arriving after a disconnect are dropped instead of written
            // to a closed pipe.
            writer = null;
        }
    }

    private async Task Write(JsonObject message)
    {
        // Read once, so a concurrent clear in Serve cannot null it between the check and the
        // write.
        var snapshot = writer;
        if (snapshot is null) return;

        await writeLock.WaitAsync();
        try
        {
            // The semaphore keeps a reply and an exit notice from interleaving within one line.
            await snapshot.WriteLineAsync(message.ToJsonString(ApiJson.Options));
        }
        catch
        {
            // 管道已断开就不往下做 —— 断开本身会让 Serve 退出。
        }
        finally
        {
            writeLock.Release();
        }
    }

    private async Task<JsonObject> Handle(JsonObject command)
    {
        switch (command["cmd"]?.GetValue<string>())
        {
            case "ping":
                return new JsonObject { ["ok"] = true, ["version"] = APIClient.AppVersion };

            case "start":
                var request = command["request"].Deserialize<CoreStartRequest>(ApiJson.Options)
                              ?? throw new ArgumentException("缺少启动参数");
                request.Validate();

                // Only one core is tracked, so any previous one is stopped before the new one
                // starts.
                StopCore();
                var process = await CoreProcess.Start(request.BuildConfig(), request.LogEnabled);

                // sing-box 要是自己退了，隧道就没了。这里得把结果告诉界面，
                // 不然界面会一直以为还在代理、流量会黑进一个托管进程里。
                process.ExitedUnexpectedly += output =>
                {
                    TunnelEventLog.Write("sing-box 意外退出：" + output);

                    lock (coreLock)
                    {
                        // Clears the field only if it still points to this process, so a late exit
                        // from a replaced core does not drop the newer one.
                        if (ReferenceEquals(core, process)) core = null;
                    }

                    // Not awaited. Write swallows its own errors and does nothing when no client
                    // is connected.
                    _ = Write(new JsonObject { ["type"] = "exited", ["output"] = output });
                };

                lock (coreLock)
                {
                    core = process;
                }

                TunnelEventLog.Write($"已启动 sing-box（进程 {process.ProcessId}）");
                return new JsonObject { ["ok"] = true, ["pid"] = process.ProcessId };

            case "stop":
                StopCore();
                // Stop reports success even when nothing was running.
                return new JsonObject { ["ok"] = true };

            default:
                throw new ArgumentException("不认识的命令");
        }
    }

    /// <summary>
    ///     停掉受管进程。没有进程就说明无事可做，返回 false。
    /// </summary>
    public bool StopCore()
    {
        CoreProcess? process;
        lock (coreLock)
        {
            process = core;
            // Taking and clearing the field under the lock means two callers cannot both dispose
            // the same process; the disposal itself happens outside the lock.
            core = null;
        }

        if (process is null) return false;

        process.Dispose();
        return true;
    }
}
