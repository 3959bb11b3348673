/*
 * Caches the device record as JSON in the shared directory, with one lock around every read, write
 * and delete. UpdateConfig reads, changes and writes back while holding that lock; because the
 * lock is reentrant, its nested Load and Save calls do not block. Revoked-device and expiry values
 * are passed through to SharedSettings and are not kept in the file.
 */
using System.Text;

namespace Sylavia.Shared;

/// <summary>共享目录下 device.json 的读写</summary>
public static class DeviceStore
{
    private static readonly object Lock = new();
    private static string FileName => Path.Combine(FilePath.SharedDirectory, "device.json");

    public static StoredDevice Load()
    {
        lock (Lock)
        {
            try
            {
                return ApiJson.Decode<StoredDevice>(File.ReadAllText(FileName));
            }
            catch (Exception err) when (err is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
            {
                // A missing, unreadable or malformed file reads as no cached device.
                return null;
            }
        }
    }

    public static void Save(StoredDevice device)
    {
        lock (Lock)
        {
            try
            {
                FilePath.AtomicWrite(FileName, Encoding.UTF8.GetBytes(ApiJson.Encode(device)));
            }
            catch (Exception err)
            {
                // Write failures are logged, not thrown.
                TunnelEventLog.Write("设备缓存写入失败: " + err.Message);
            }
        }
    }

    public static void UpdateConfig(DeviceConfig config, string deviceId)
    {
        lock (Lock)
        {
            var stored = Load();
            // Only a cache for the same device id is updated; with no cache or another device's
            // record, nothing is written.
            if (stored == null || stored.DeviceId != deviceId) return;
            Save(stored with { Config = config, SavedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        }
    }

    public static void Clear()
    {
        lock (Lock)
        {
            File.Delete(FileName);
        }
    }

    public static string RevokedDeviceId
    {
        get => SharedSettings.RevokedDeviceId;
        set => SharedSettings.RevokedDeviceId = value;
    }

    public static DateTimeOffset? AccessExpiredAt
    {
        get => SharedSettings.AccessExpiredAt;
        set => SharedSettings.AccessExpiredAt = value;
    }
}
