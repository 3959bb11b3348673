/*
 * Builds the app's paths from two roots: a per-user shared directory and a core directory, which
 * on Windows sits under common application data and elsewhere is a core subfolder of the shared
 * one. Directory getters create their folder on each access, so callers can write at once.
 */
namespace Sylavia.Shared;

/// <summary>应用使用的文件与目录路径。</summary>
public static class FilePath
{
    public static string CoreDirectory
    {
        get
        {
            return Ensure(OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sylavia")
                : Path.Combine(SharedDirectory, "core"));
        }
    }
    public static string WorkingDirectory => Ensure(Path.Combine(CoreDirectory, "working"));
    public static string LogsDirectory => Ensure(Path.Combine(SharedDirectory, "logs"));
    public static string SingBoxLog => Path.Combine(Ensure(Path.Combine(CoreDirectory, "logs")), "singbox.log");
    public static string TunnelEvents
    {
        get
        {
            // Outside the service, events go to the per-user logs folder, while the service writes
            // to the core logs folder.
            if (!IsService) return Path.Combine(LogsDirectory, "tunnel_events.txt");
            return Path.Combine(Ensure(Path.Combine(CoreDirectory, "logs")), "service_events.txt");
        }
    }
    public static string AppDirectory => AppContext.BaseDirectory;
    public static string SingBoxExecutable => Path.Combine(AppDirectory, "sing-box.exe");
    public static string RuleSetDirectory => Path.Combine(AppDirectory, "RuleSets");

    private static string Ensure(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }

    public static void AtomicWrite(string path, byte[] content)
    {
        // Writing to a side file and then moving it over the target means a failed write leaves
        // the target as it was.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, content);
        File.Move(temp, path, true);
    }

    public static string SharedDirectory { get; } = Ensure(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sylavia"));

    public static bool IsService { get; set; }
}
