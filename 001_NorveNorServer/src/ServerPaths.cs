using System.IO;

namespace NorveNor.Server;

/// <summary>
/// Central path resolver for the server daemon.
/// Data locations are relative to the data directory; the add-on directory is fixed.
///
/// Resolution order for the base data directory:
/// 1) CLI argument --data-dir=&lt;path&gt; (highest priority)
/// 2) Environment variable NORVENOR_DATA_DIR
/// 3) Auto-detect: if /storage/.kodi/userdata/addon_data/service.norvenor/ or its parent exists, use it
/// 4) Fallback: AppContext.BaseDirectory (unmanaged / development)
///
/// Layout inside the data directory:
///   ├── db/
///   │   ├── norvenor.db
///   │   └── norvenor-cache.db
///   ├── logs/
///   │   └── server.log
///   └── config/
///       └── config.json
///
/// Add-on binaries: /storage/.kodi/addons/service.norvenor/bin/
/// </summary>
public sealed class ServerPaths
{
    public ServerPaths(string? cliDataDir = null)
    {
        // Every other data path derives from the resolved base, so changing resolution moves the
        // databases, log and config together.
        BaseDataDir = ResolveBaseDataDir(cliDataDir);
        DbDirectory = Path.Combine(BaseDataDir, "db");
        SegmentDbPath = Path.Combine(DbDirectory, "norvenor.db");
        CacheDbPath = Path.Combine(DbDirectory, "norvenor-cache.db");
        LogsDirectory = Path.Combine(BaseDataDir, "logs");
        LogFilePath = Path.Combine(LogsDirectory, "server.log");
        ConfigDirectory = Path.Combine(BaseDataDir, "config");
        ConfigFilePath = Path.Combine(ConfigDirectory, "config.json");
        // The add-on location is fixed and ignores the CLI and environment overrides, unlike the
        // data paths.
        AddonDirectory = "/storage/.kodi/addons/service.norvenor";
        BinDirectory = Path.Combine(AddonDirectory, "bin");
    }

    /// <summary>Base data directory (config/ is in here)</summary>
    public string BaseDataDir { get; }

    /// <summary>Directory containing SQLite databases</summary>
    public string DbDirectory { get; }

    /// <summary>Main segment database path</summary>
    public string SegmentDbPath { get; }

    /// <summary>Detection cache database path</summary>
    public string CacheDbPath { get; }

    /// <summary>Directory for log files</summary>
    public string LogsDirectory { get; }

    /// <summary>Server log file path</summary>
    public string LogFilePath { get; }

    /// <summary>Configuration directory</summary>
    public string ConfigDirectory { get; }

    /// <summary>Configuration file path</summary>
    public string ConfigFilePath { get; }

    /// <summary>Add-on root directory</summary>
    public string AddonDirectory { get; }

    /// <summary>Binary directory of the add-on</summary>
    public string BinDirectory { get; }

    /// <summary>Creates missing directories used by the server (base, db, logs, config)</summary>
    public void EnsureDirectoriesCreated()
    {
        // CreateDirectory is a no-op for existing directories and creates missing parents, so
        // repeated calls are harmless.
        Directory.CreateDirectory(BaseDataDir);
        Directory.CreateDirectory(DbDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(ConfigDirectory);
    }

    /// <summary>
    /// Resolves the base data directory following priority:
    /// CLI, ENV, auto-detect known Kodi path, fallback to executable base directory.
    /// </summary>
    private static string ResolveBaseDataDir(string? cliDataDir)
    {
        // 1) CLI argument (highest priority)
        if (!string.IsNullOrWhiteSpace(cliDataDir))
        {
            // Relative values resolve against the current working directory, so the same argument
            // can land in different places depending on where the daemon was started.
            return Path.GetFullPath(cliDataDir!);
        }

        // 2) Environment variable
        string? envDataDir = Environment.GetEnvironmentVariable("NORVENOR_DATA_DIR");
        if (!string.IsNullOrWhiteSpace(envDataDir))
        {
            return Path.GetFullPath(envDataDir!);
        }

        // 3) Auto-detect known Kodi userdata path
        string path = "/storage/.kodi/userdata/addon_data/service.norvenor";
        // The path is a non-empty literal, so this check always passes and only the try block
        // decides whether the Kodi location is used.
        if (!string.IsNullOrWhiteSpace(path))
        {
            try
            {
                // GetFullPath or the existence checks can throw on an unusual environment; the
                // catch sends any such failure to the fallback instead of failing construction.
                var fullPath = Path.GetFullPath(path);
                var fullParent = Path.GetDirectoryName(fullPath);

                // Accept if directory exists, or if it doesn't exist but we can create it
                if (Directory.Exists(fullPath) || !string.IsNullOrEmpty(fullParent) && Directory.Exists(fullParent))
                {
                    // This path is returned only if the directory or its parent already exists, so
                    // on machines without that tree resolution falls through to the executable
                    // directory.
                    return fullPath;
                }
            }
            catch
            {
                // Fall through to the fallback on any error
            }
        }

        // 4) Fallback to executable base directory
        return AppContext.BaseDirectory;
    }
}
