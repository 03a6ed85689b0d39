/*
 * Keeps one PluginConfiguration instance in memory and writes it back to a JSON file after each
 * change. At construction that instance is loaded from the file, or built from defaults and
 * written out. Update and Reset copy values into that same instance by reflection, and
 * UpdateFromJson maps matching keys of a posted JSON object onto it. The scan-source methods add,
 * replace, remove or merge entries in its ScanSources list. All of these run under one lock and
 * call Save while holding it, which works because a C# lock can be re-entered by the same thread.
 * Scan sources read back are sorted by name, or by path when the name is blank.
 */
namespace NorveNor.Server.Configuration;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using NorveNor.Configuration;
using Microsoft.Extensions.Logging;

/// <summary>
/// Persistent storage for <see cref="PluginConfiguration"/> on standalone deployments.
/// </summary>
public sealed class ServerConfigStore
{
    /// <summary>
    /// Writes indented camelCase JSON, reads property names in any case, and stores enums by name
    /// rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new System.Text.Json.Serialization.JsonStringEnumConverter()
        }
    };

    private readonly string _configFilePath;
    private readonly ILogger<ServerConfigStore> _logger;
    /// <summary>
    /// Guards Current and the file. Methods that already hold it call Save, which takes it again on
    /// the same thread.
    /// </summary>
    private readonly object _syncLock = new();

    public ServerConfigStore(ServerPaths paths, ILogger<ServerConfigStore> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _logger         = logger;
        _configFilePath = paths.ConfigFilePath;
        // Current has no setter, so every later change is made to this one instance, and
        // references taken earlier see it.
        Current         = LoadOrCreateDefault();
    }

    /// <summary>Currently active configuration.</summary>
    public PluginConfiguration Current { get; }

    /// <summary>Absolute path to the on-disk config file.</summary>
    public string ConfigFilePath => _configFilePath;

    /// <summary>Persist <see cref="Current"/> to disk.</summary>
    public void Save()
    {
        lock (_syncLock)
        {
            try
            {
                var dir = Path.GetDirectoryName(_configFilePath);
                // GetDirectoryName gives an empty result for a bare file name; then the file lands
                // in the working directory and no folder is created.
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var json = JsonSerializer.Serialize(Current, JsonOptions);
                // Replaces the whole file on each save.
                File.WriteAllText(_configFilePath, json);
                _logger.LogInformation("NorveNor configuration saved to {Path}", _configFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save configuration to {Path}", _configFilePath);
                // Rethrown after logging, so callers such as Update learn the change was not
                // persisted, even though Current already holds it.
                throw;
            }
        }
    }

    /// <summary>Replace the in-memory config with <paramref name="updated"/> and persist.</summary>
    public void Update(PluginConfiguration updated)
    {
        ArgumentNullException.ThrowIfNull(updated);
        lock (_syncLock)
        {
            // Copies into Current rather than replacing it; the updated object itself is not kept.
            CopyProperties(updated, Current);
            Save();
        }
    }

    /// <summary>
    /// Apply configuration values from a raw JSON element (matching Jellyfin configurationpage POST format).
    /// </summary>
    public void UpdateFromJson(JsonElement root)
    {
        lock (_syncLock)
        {
            // Scalar properties
            foreach (var prop in typeof(PluginConfiguration).GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                // Only properties with both a getter and a setter are mapped.
                if (!prop.CanRead || !prop.CanWrite)
                {
                    continue;
                }

                var key = JsonNamingPolicy.CamelCase.ConvertName(prop.Name);
                // The camelCase key, as the serializer writes it, is tried first; the exact
                // property name is used only when that key is absent.
                if (root.TryGetProperty(key, out var val) || root.TryGetProperty(prop.Name, out val))
                {
                    // Each type accepts only the matching JSON kind. A mismatch leaves the current
                    // value unchanged, for example an int sent as the string "15", or 15.5 failing
                    // TryGetInt32. Properties of any other type, including enums and lists, are
                    // skipped by this loop.
                    if (prop.PropertyType == typeof(bool))
                    {
                        if (val.ValueKind == JsonValueKind.True || val.ValueKind == JsonValueKind.False)
                        {
                            prop.SetValue(Current, val.GetBoolean());
                        }
                    }
                    else if (prop.PropertyType == typeof(int) && val.ValueKind == JsonValueKind.Number && val.TryGetInt32(out var i))
                    {
                        prop.SetValue(Current, i);
                    }
                    else if (prop.PropertyType == typeof(double) && val.ValueKind == JsonValueKind.Number && val.TryGetDouble(out var d))
                    {
                        prop.SetValue(Current, d);
                    }
                    else if (prop.PropertyType == typeof(string) && val.ValueKind == JsonValueKind.String)
                    {
                        prop.SetValue(Current, val.GetString() ?? string.Empty);
                    }
                }
            }

            // Array properties
            if (TryGetArrayProperty(root, "SeriesExclusions", out var seriesExcl))
            {
                // A present array replaces the list wholesale, so an empty array clears it, and
                // non-string items are dropped. An absent or non-array key leaves the list as it
                // is.
                Current.SeriesExclusions.Clear();
                foreach (var item in seriesExcl.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        Current.SeriesExclusions.Add(item.GetString()!);
                    }
                }
            }

            if (TryGetArrayProperty(root, "MovieExclusions", out var movieExcl))
            {
                Current.MovieExclusions.Clear();
                foreach (var item in movieExcl.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        Current.MovieExclusions.Add(item.GetString()!);
                    }
                }
            }

            if (TryGetArrayProperty(root, "PathExclusions", out var pathExcl))
            {
                Current.PathExclusions.Clear();
                foreach (var item in pathExcl.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        Current.PathExclusions.Add(item.GetString()!);
                    }
                }
            }

            // ScanSources are managed through the sources endpoints; a posted copy is ignored so
            // that saving settings never undoes a source change.
            Save();
        }
    }

    // -----------------------------------------------------------------------
    // Extended server endpoints configuration helpers
    // -----------------------------------------------------------------------

    /// <summary>Retrieves a stable, ordered list of media scan sources.</summary>
    public IReadOnlyList<Data.ScanSource> GetScanSources()
    {
        lock (_syncLock)
        {
            // ToList returns a snapshot that callers can enumerate after the lock is released.
            // Example: names "b" and "A" plus a blank-named source at "/z" come out "/z", "A",
            // "b", since the blank one sorts by its path and "/" precedes letters ordinally.
            return Current.ScanSources
                .OrderBy(s => string.IsNullOrWhiteSpace(s.Name) ? s.Path : s.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>Adds or replaces a scan source in the configuration.</summary>
    public void SetScanSource(string? name, string path, bool enabled, string? contentType = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        lock (_syncLock)
        {
            // Paths match case-insensitively, so "/Media/TV" replaces "/media/tv", and the stored
            // path takes the new spelling.
            var existing = Current.ScanSources.FirstOrDefault(s => string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                // The entry is removed and a new record added rather than edited in place, so it
                // moves to the end of the list; both read methods here sort anyway.
                Current.ScanSources.Remove(existing);
            }

            // The name falls back to the existing name, then to the last path segment:
            // "/media/tv/" trims to "/media/tv" and yields "tv".
            var resolvedName = string.IsNullOrWhiteSpace(name)
                ? (existing?.Name ?? Path.GetFileName(path.TrimEnd('/', '\\')))
                : name;
            
            // "tvshows" is used only for a new source given no content type.
            var resolvedType = string.IsNullOrWhiteSpace(contentType)
                ? (existing?.ContentType ?? "tvshows")
                : contentType;

            // The Kodi flag is never raised here; it only carries over from an existing entry.
            var isKodi = existing?.IsKodiSource ?? false;
            Current.ScanSources.Add(new Data.ScanSource(resolvedName, path, enabled, resolvedType, isKodi));
            Save();
        }
    }

    /// <summary>Removes a media scan source path.</summary>
    public bool RemoveScanSource(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        lock (_syncLock)
        {
            // Returns true only when a non-Kodi entry was found, removed and saved. A blank path,
            // no match or a Kodi entry each give false.
            var existing = Current.ScanSources.FirstOrDefault(s => string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                if (existing.IsKodiSource)
                {
                    return false; // Kodi-sourced paths are managed by the plugin, not the dashboard
                }

                Current.ScanSources.Remove(existing);
                Save();
                return true;
            }

            return false;
        }
    }

    /// <summary>Synchronizes scan sources from the Jellyfin plugin, preserving dashboard state.</summary>
    public IReadOnlyList<Data.ScanSource> SyncScanSources(IEnumerable<Data.ScanSource> incoming)
    {
        ArgumentNullException.ThrowIfNull(incoming);
        lock (_syncLock)
        {
            var anyChanges = false;
            // Repeated paths in incoming merge into one entry, because an item added earlier in
            // this loop is found by the later lookup.
            foreach (var item in incoming)
            {
                if (string.IsNullOrWhiteSpace(item.Path))
                {
                    continue;
                }

                var existing = Current.ScanSources.FirstOrDefault(s => string.Equals(s.Path, item.Path, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    // New paths from the plugin start disabled and are flagged as Kodi sources,
                    // whatever flag the incoming item carries.
                    Current.ScanSources.Add(new Data.ScanSource(item.Name, item.Path, false, item.ContentType, true));
                    anyChanges = true;
                }
                else
                {
                    // Path and Enabled are kept. Example: existing ("", "/tv", enabled, "movies",
                    // not Kodi) merged with incoming ("TV", "/TV", "unset", Kodi) becomes ("TV",
                    // "/tv", enabled, "movies", Kodi).
                    var updated = existing with
                    {
                        Name = !string.IsNullOrWhiteSpace(existing.Name) ? existing.Name : item.Name,
                        ContentType = !string.IsNullOrWhiteSpace(item.ContentType) && !string.Equals(item.ContentType, "unset", StringComparison.OrdinalIgnoreCase)
                            ? item.ContentType : existing.ContentType,
                        IsKodiSource = existing.IsKodiSource || item.IsKodiSource
                    };

                    // Record equality compares values, so an unchanged entry stays in place and
                    // does not trigger a save.
                    if (updated != existing)
                    {
                        Current.ScanSources.Remove(existing);
                        Current.ScanSources.Add(updated);
                        anyChanges = true;
                    }
                }
            }

            if (anyChanges)
            {
                Save();
            }

            // Same ordering and snapshot as GetScanSources.
            return Current.ScanSources
                .OrderBy(s => string.IsNullOrWhiteSpace(s.Name) ? s.Path : s.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    private static bool TryGetArrayProperty(JsonElement root, string propertyName, out JsonElement arrayElement)
    {
        var key = JsonNamingPolicy.CamelCase.ConvertName(propertyName);
        // If the camelCase key exists but is not an array, the exact-name key is not tried,
        // because || stops at the first hit.
        if ((root.TryGetProperty(key, out arrayElement) || root.TryGetProperty(propertyName, out arrayElement)) &&
            arrayElement.ValueKind == JsonValueKind.Array)
        {
            return true;
        }

        // Reset to default, so a false return never hands back a non-array element.
        arrayElement = default;
        return false;
    }

    /// <summary>Reset <see cref="Current"/> to default values and persist.</summary>
    public PluginConfiguration Reset()
    {
        lock (_syncLock)
        {
            // Fresh defaults are copied into Current, keeping its identity; the returned object is
            // that same instance.
            CopyProperties(new PluginConfiguration(), Current);
            Save();
            _logger.LogInformation("NorveNor configuration reset to defaults");
            return Current;
        }
    }

    private static void CopyProperties(PluginConfiguration source, PluginConfiguration target)
    {
        // Copy scalar / array / nested-object properties generically via reflection.
        var props = typeof(PluginConfiguration).GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        foreach (var p in props)
        {
            if (!p.CanRead || !p.CanWrite)
            {
                continue;
            }

            var value = p.GetValue(source);
            p.SetValue(target, value);
        }

        // After the reflection pass, the exclusion lists are cleared and refilled item by item.
        // Scan sources are rebuilt as new records from their five fields.
        target.SeriesExclusions.Clear();
        foreach (var s in source.SeriesExclusions)
        {
            target.SeriesExclusions.Add(s);
        }

        target.MovieExclusions.Clear();
        foreach (var s in source.MovieExclusions)
        {
            target.MovieExclusions.Add(s);
        }

        target.PathExclusions.Clear();
        foreach (var s in source.PathExclusions)
        {
            target.PathExclusions.Add(s);
        }

        target.ScanSources.Clear();
        foreach (var s in source.ScanSources)
        {
            target.ScanSources.Add(new Data.ScanSource(s.Name, s.Path, s.Enabled, s.ContentType, s.IsKodiSource));
        }
    }

    private PluginConfiguration LoadOrCreateDefault()
    {
        lock (_syncLock)
        {
            // A readable file with a non-null result is used. A parse failure, or a file holding a
            // JSON null, falls through to defaults, which are then written over the file.
            if (File.Exists(_configFilePath))
            {
                try
                {
                    var json = File.ReadAllText(_configFilePath);
                    var parsed = JsonSerializer.Deserialize<PluginConfiguration>(json, JsonOptions);
                    if (parsed is not null)
                    {
                        parsed.UpgradeLegacyDefaults();
                        _logger.LogInformation("Loaded configuration from {Path}", _configFilePath);
                        return parsed;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to parse configuration from {Path}. Using default values.", _configFilePath);
                }
            }

            var defaults = new PluginConfiguration();
            try
            {
                var dir = Path.GetDirectoryName(_configFilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var json = JsonSerializer.Serialize(defaults, JsonOptions);
                File.WriteAllText(_configFilePath, json);
                _logger.LogInformation("Initialized default configuration at {Path}", _configFilePath);
            }
            catch (Exception ex)
            {
                // Unlike Save, a failed write here is only logged, so construction still succeeds
                // with the in-memory defaults.
                _logger.LogWarning(ex, "Could not write initial default configuration to {Path}", _configFilePath);
            }

            return defaults;
        }
    }
}
