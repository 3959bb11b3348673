namespace Sylavia.Shared;

/// <summary>客户端 device.json，含服务端完整设备配置</summary>
public record StoredDevice(string UserId, string DeviceId, DeviceConfig Config, long SavedAt);
