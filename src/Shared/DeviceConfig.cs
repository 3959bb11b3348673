/*
 * Pairs a device's id and UUID with its node configurations.
 */
namespace Sylavia.Shared;

public record DeviceConfig(
    DeviceConfig.DeviceInfo Device,
    List<NodeConfig> Nodes,
    string? GeneratedAt = null
)
{
    public record DeviceInfo(string Id, string Uuid);
}
