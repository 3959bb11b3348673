namespace Sylavia.Tunnel;

/// <summary>Where the tunnel is in its life: Stopped is both the start and the end.</summary>
public enum VpnStatus
{
    Stopped,
    Connecting,
    Connected,
    Stopping,
}
