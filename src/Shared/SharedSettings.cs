/*
 * Keeps client settings as one JSON object in settings.json under the shared directory, and writes
 * a timestamped event log. Each getter reparses the file through Load and reads one key, falling
 * back to a default when the key is absent or has another JSON type. Each setter goes through Set,
 * which rereads the file, changes one key and rewrites the whole object atomically under a lock
 * shared with Load. On-by-default switches are stored inverted as "...Disabled" keys, so an absent
 * key means enabled, and timestamps are stored as strings of Unix milliseconds. Failed writes are
 * reported to TunnelEventLog, which has its own lock and file and starts over once the file
 * reaches 256 KB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sylavia.Shared
{
    /// <summary>客户端与隧道服务之间的设置带</summary>
    public static class SharedSettings
    {
        /// <summary>
        /// Used only when apiBaseURL is absent, so SavedApiBaseUrl can still tell a saved value
        /// apart from this default.
        /// </summary>
        public const string DefaultApiBaseUrl = "https://api.valralor.com";

        private static string FilePathName => Path.Combine(FilePath.SharedDirectory, "settings.json");

        /// <summary>
        /// Unlike ApiBaseUrl, this gives null when nothing is saved.
        /// </summary>
        public static string SavedApiBaseUrl => GetString("apiBaseURL");

        public static string ApiBaseUrl
        {
            get => GetString("apiBaseURL") ?? DefaultApiBaseUrl;
            set => Set("apiBaseURL", value);
        }

        /// <summary>
        /// Removing the key makes ApiBaseUrl fall back to DefaultApiBaseUrl and SavedApiBaseUrl
        /// read null.
        /// </summary>
        public static void ResetApiBaseUrl() => Set("apiBaseURL", null);

        /// <summary>隧道服务侧 sing-box 运行日志开关</summary>
        public static bool SingBoxLogEnabled
        {
            get => GetBool("singBoxLogEnabled") ?? false;
            set => Set("singBoxLogEnabled", value);
        }

        /// <summary>外层传输协议选择，未设置时为 auto。</summary>
        public static string ProtocolMode
        {
            get => GetString("protocolMode") ?? "auto";
            set => Set("protocolMode", value);
        }

        /// <summary>按域名分流，默认开启。</summary>
        public static bool DomainRoutingEnabled
        {
            // Inverted storage: an absent key reads as enabled, and setting true writes
            // domainRoutingDisabled as false rather than removing it.
            get => !(GetBool("domainRoutingDisabled") ?? false);
            set => Set("domainRoutingDisabled", !value);
        }

        /// <summary>界面语言。</summary>
        public static string? AppLanguage
        {
            get => GetString("sylavia.appLanguage");
            set => Set("sylavia.appLanguage", value);
        }

        /// <summary>本机访问的到期时刻。</summary>
        internal static DateTimeOffset? AccessExpiredAt
        {
            // Non-numeric text reads as null, the same as an absent key. For example, "1000" gives
            // 1970-01-01T00:00:01Z.
            get => GetString("accessExpiredAt") is string s && long.TryParse(s, out var ms)
                ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null;
            set => Set("accessExpiredAt", value?.ToUnixTimeMilliseconds().ToString());
        }

        /// <summary>本机上一次续费的时刻。</summary>
        internal static DateTimeOffset? PurchaseStartedAt
        {
            get => GetString("purchaseStartedAt") is string s && long.TryParse(s, out var ms)
                ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null;
            set => Set("purchaseStartedAt", value?.ToUnixTimeMilliseconds().ToString());
        }

        internal static string? UpdatePromptedBuild
        {
            get => GetString("updatePromptedBuild");
            set => Set("updatePromptedBuild", value);
        }

        /// <summary>本机取消过的通知。</summary>
        internal static List<string> DismissedNotices
        {
            // Each read parses the file and builds a new list, so changing the returned list
            // touches nothing on disk until it is assigned back.
            get => GetList("dismissedNotices");
            set => SetList("dismissedNotices", value);
        }

        /// <summary>外观设置。</summary>
        public static string? Appearance
        {
            get => GetString("sylavia.appearance");
            set => Set("sylavia.appearance", value);
        }

        internal static string? RevokedDeviceId
        {
            get => GetString("revokedDeviceId");
            set => Set("revokedDeviceId", value);
        }

        /// <summary>线路候选地址开关，默认开启。</summary>
        public static bool EdgeIpEnabled
        {
            // Inverted like DomainRoutingEnabled: only an explicit true in edgeIpDisabled turns
            // this off.
            get => !(GetBool("edgeIpDisabled") ?? false);
            set => Set("edgeIpDisabled", !value);
        }

        /// <summary>模拟直连被阻断，正常使用保持 false。</summary>
        public static bool SimulateDirectBlocked
        {
            get => GetBool("simulateDirectBlocked") ?? false;
            set => Set("simulateDirectBlocked", value);
        }

        /// <summary>API 地址上次选定的时刻；未记录时为 MinValue。</summary>
        public static DateTimeOffset RoutePickedAt
        {
            // An absent or unparsable value gives MinValue, so elapsed-time checks treat the route
            // as never picked. The setter always writes a value and has no way to clear it.
            get => GetString("apiRoutePickedAt") is string s
                   && long.TryParse(s, out var ms)
                   ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : DateTimeOffset.MinValue;
            set => Set("apiRoutePickedAt", value.ToUnixTimeMilliseconds().ToString());
        }

        /// <summary>读取字符串数组型设置项；缺失或类型不符时返回空列表，非字符串元素跳过。</summary>
        public static List<string> GetList(string key) =>
            (Load()[key] as JsonArray)?
            .OfType<JsonValue>()
            .Select(v => v.TryGetValue<string>(out var s) ? s : null)
            .OfType<string>()
            .ToList() ?? new List<string>();

        /// <summary>
        /// Stores each item as a JSON string, and the new array replaces the whole previous value.
        /// </summary>
        public static void SetList(string key, IEnumerable<string> list) =>
            Set(key, new JsonArray(list.Select(item => JsonValue.Create(item)).ToArray()));

        /// <summary>
        /// A value of another JSON type, such as a number, reads as null, so the caller's default
        /// applies.
        /// </summary>
        private static string? GetString(string key) =>
            Load()[key] is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;

        /// <summary>
        /// A string "true" is not a JSON boolean, so it reads as null and the default applies.
        /// </summary>
        private static bool? GetBool(string key) =>
            Load()[key] is JsonValue value && value.TryGetValue<bool>(out var b) ? b : null;

        /// <summary>
        /// Read-modify-write under the lock, so two setters in this process cannot drop each
        /// other's keys. Lock is reentrant, so the nested lock in Load is fine. A null value
        /// removes the key, which makes the getter fall back to its default. A file that is there but
        /// can't be read is not written over, since only this one key would be kept.
        /// </summary>
        private static void Set(string key, JsonNode? value)
        {
            lock (Lock)
            {
                try
                {
                    var root = Load(forWrite: true);
                    if (value is null) root.Remove(key); else root[key] = value;
                    // The whole object read at the start of this block is serialised, so keys that
                    // other setters wrote earlier are kept.
                    FilePath.AtomicWrite(FilePathName, Encoding.UTF8.GetBytes(root.ToJsonString()));
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed, including Load's rethrow for an existing
                    // file it cannot read. Callers see no error, and the file is left as it was.
                    TunnelEventLog.Write($"设置写入失败: {ex.Message}");
                }
            }
        }

        // 读失败一律视作空设置；写之前读不到已有的文件则抛出（坏掉的 JSON 仍视作空设置，由这次写替换）。
        private static JsonObject Load(bool forWrite = false)
        {
            lock (Lock)
            {
                try
                {
                    // Valid JSON whose root is not an object, such as an array, becomes an empty
                    // object, and the next write replaces it.
                    return JsonNode.Parse(File.ReadAllText(FilePathName)) as JsonObject ?? new JsonObject();
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
                {
                    // A missing file throws FileNotFoundException, an IOException, and File.Exists
                    // is false, so the read yields an empty object and the first write creates the
                    // file.
                    if (forWrite && ex is not JsonException && File.Exists(FilePathName)) throw;
                    return new JsonObject();
                }
            }
        }

        private static readonly object Lock = new object();
    }

    /// <summary>隧道事件日志，超过 256 KB 时重写。</summary>
    public static class TunnelEventLog
    {
        public static void Write(string text)
        {
            // The timestamp is UTC to the second and is formatted before the lock is taken.
            var line = $"{DateTimeOffset.UtcNow:yyyy-MM-ddTHH:mm:ssZ} {text}\n";
            lock (Lock)
            {
                try
                {
                    var path = FilePath.TunnelEvents;
                    var info = new FileInfo(path);
                    // Appends while the file is under 262144 bytes. A missing file, or one at or
                    // over that size, is replaced by this single line, which drops the earlier
                    // history.
                    if (info.Exists && info.Length < 256 * 1024) File.AppendAllText(path, line);
                    else File.WriteAllText(path, line);
                }
                catch (IOException) { }
            }
        }

        public static string Read()
        {
            lock (Lock)
            {
                // A missing file reads as an empty string.
                try { return File.ReadAllText(FilePath.TunnelEvents); }
                catch (IOException) { return ""; }
            }
        }

        /// <summary>
        /// Separate from SharedSettings' lock, so Set can log while it holds its own lock.
        /// </summary>
        private static readonly object Lock = new object();
    }
}
