namespace Sylavia.Service;

/// <summary>
/// A running sing-box, whether the service started it or this process did. Dispose stops it on
/// purpose; ExitedUnexpectedly reports only an exit nobody asked for, with its last output.
/// </summary>
public interface ICoreHandle : IDisposable
{
    int ProcessId { get; }
    event Action<string>? ExitedUnexpectedly;
}
