/*
 * Talks to the Windows background service over a named pipe, one JSON object per line. TryConnect
 * opens the pipe and starts a read loop for it. Send serialises commands through a semaphore,
 * stamps each with a fresh id, and waits for the matching reply or a timeout. StartCore and
 * StopCore wrap the start and stop commands. The read loop routes exit notices to the current
 * ServiceHandle, and when the pipe drops it fails the waiting command and reports an exit.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Sylavia.Shared;
using Sylavia.Tunnel;

namespace Sylavia.Service;

/// <summary>
/// Commands go over one pipe, one at a time, each numbered with a new id. A reply fills the single
/// pendingReply slot only when it carries the id of the command waiting there.
/// </summary>
public sealed class ServiceClient
{
    public static ServiceClient Shared { get; } = new();

    /// <summary>
    /// Allows one command in flight, which is what lets a single pendingReply slot and lastId pair
    /// replies with commands.
    /// </summary>
    private readonly SemaphoreSlim requestLock = new(1, 1);
    private NamedPipeClientStream? pipe;
    private StreamWriter? writer;
    private TaskCompletionSource<JsonNode>? pendingReply;
    private int lastId;
    private ServiceHandle? current;

    public async Task<bool> TryConnect()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        // Reuses a live pipe; a broken one falls through and is replaced by a fresh client.
        if (pipe?.IsConnected == true)
            return true;

        var client = new NamedPipeClientStream(
            ".", SylaviaWindowsService.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // Gives up after 1500 ms when the service is absent, so CoreHost can fall back
            // quickly.
            await client.ConnectAsync(1500);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            await client.DisposeAsync();
            return false;
        }
        pipe = client;
        writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
        // The loop receives its own stream so that later it can tell whether that stream is still
        // the current pipe.
        _ = Task.Run(() => ReadLoop(client));
        TunnelEventLog.Write("已连上 Sylavia 后台服务");
        return true;
    }

    private async Task ReadLoop(NamedPipeClientStream client)
    {
        using var reader = new StreamReader(client, Encoding.UTF8);
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                var message = JsonNode.Parse(line);
                // Messages of unknown type are ignored. A reply with no pending request, or a late
                // one to a command that already timed out, is dropped.
                switch (message?["type"]?.GetValue<string>())
                {
                    // Matches only the newest command's id; e.g. a reply with id 3 that arrives
                    // after command 4 was sent is dropped.
                    case "reply" when message["id"]?.GetValue<int>() == lastId:
                        pendingReply?.TrySetResult(message);
                        break;
                    case "exited":
                        current?.RaiseExited(message["output"]?.GetValue<string>() ?? "");
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or ObjectDisposedException)
        {
        }
        // However the loop ended, a waiting command fails at once instead of running out its
        // timeout.
        pendingReply?.TrySetException(new IOException("后台服务断开了"));
        // Cleanup is skipped when a newer connection has already replaced this pipe, so a stale
        // loop leaves the new one alone.
        if (pipe == client)
        {
            pipe = null;
            TunnelEventLog.Write("和 Sylavia 后台服务的连接断开了");
            current?.RaiseExited("后台服务断开了");
        }
    }

    private async Task<JsonNode> Send(JsonObject command, TimeSpan timeout)
    {
        await requestLock.WaitAsync();
        try
        {
            if (pipe?.IsConnected != true || writer is null)
                throw new ServiceUnavailableException();
            // Continuations run asynchronously, so the awaiting code does not run inside
            // TrySetResult on the read loop's thread.
            var reply = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
            pendingReply = reply;
            // The id is stamped before writing so the read loop can match the reply.
            command["id"] = ++lastId;
            await writer.WriteLineAsync(command.ToJsonString());
            // On timeout the command is abandoned; finally clears the slot, so a late reply finds
            // no waiter.
            if (await Task.WhenAny(reply.Task, Task.Delay(timeout)) != reply.Task)
                throw new TimeoutException("后台服务没有回应");
            var response = await reply.Task;
            // A reply without ok:true becomes an exception that carries the service's error text.
            if (response["ok"]?.GetValue<bool>() != true)
                throw new Exception(response["error"]?.GetValue<string>() ?? "后台服务出错");
            return response;
        }
        finally
        {
            pendingReply = null;
            requestLock.Release();
        }
    }

    public async Task<ICoreHandle> StartCore(CoreStartRequest request)
    {
        var response = await Send(new JsonObject
        {
            ["cmd"] = "start",
            ["request"] = JsonSerializer.SerializeToNode(request, ApiJson.Options),
        }, TimeSpan.FromSeconds(30));
        // The reply must carry a pid. The new handle becomes current so exit notices reach it.
        var handle = new ServiceHandle(this, response["pid"]!.GetValue<int>());
        current = handle;
        return handle;
    }

    internal void StopCore(ServiceHandle handle)
    {
        // Cleared first so that later exit notices no longer reach this handle.
        if (current == handle)
            current = null;
        try
        {
            // Dispose is synchronous, so the async Send is waited on here for up to 10 s; failures
            // are logged, not thrown.
            Task.Run(() => Send(new JsonObject { ["cmd"] = "stop" }, TimeSpan.FromSeconds(10)))
                .GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            TunnelEventLog.Write("让后台服务停止 sing-box 失败：" + ex.Message);
        }
    }

    internal sealed class ServiceHandle(ServiceClient client, int pid) : ICoreHandle
    {
        public int ProcessId { get; } = pid;
        public event Action<string>? ExitedUnexpectedly;

        internal void RaiseExited(string output)
        {
            // Suppressed after Dispose, so a deliberate stop is not reported as an unexpected
            // exit.
            if (!disposed)
                ExitedUnexpectedly?.Invoke(output);
        }

        private bool disposed;

        public void Dispose()
        {
            if (disposed)
                return;
            // Set before StopCore, so a second Dispose does nothing.
            disposed = true;
            client.StopCore(this);
        }
    }
}

public sealed class ServiceUnavailableException : Exception
{
    public ServiceUnavailableException() : base("Sylavia 后台服务没有运行（请重新安装 Sylavia）") { }
}
