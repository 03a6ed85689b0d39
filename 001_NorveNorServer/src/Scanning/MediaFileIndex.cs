/*
 * Keeps parsed episodes in memory, keyed by a path-derived id, with three secondary maps from
 * path, series/season/episode key and bare file name back to that id. Register fills all four
 * maps; TryResolve looks through the secondary maps and falls back to computing an id. The
 * concurrent dictionaries allow registration and lookups from several threads at once.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace NorveNor.Server.Scanning;

public sealed class MediaFileIndex
{
    private readonly ConcurrentDictionary<Guid, ParsedEpisodeInfo> _byId = new();
    private readonly ConcurrentDictionary<string, Guid> _byPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Guid> _byMetadataKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Two files with the same name in different folders share one entry here; the file registered
    /// last wins.
    /// </summary>
    private readonly ConcurrentDictionary<string, Guid> _byFileName = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Re-registering the same file, or another file with the same metadata key, overwrites the
    /// earlier entries in each map.
    /// </summary>
    public Guid Register(ParsedEpisodeInfo episode)
    {
        Guid itemId = ItemIdGenerator.FromPath(episode.FilePath);
        _byId[itemId] = episode;

        string normalizedPath = NormalizePath(episode.FilePath);
        _byPath[normalizedPath] = itemId;

        string metaKey = BuildMetadataKey(episode.SeriesName, episode.SeasonNumber, episode.EpisodeNumber);
        _byMetadataKey[metaKey] = itemId;

        string fileName = System.IO.Path.GetFileName(episode.FilePath);
        _byFileName[fileName] = itemId;

        return itemId;
    }

    /// <summary>
    /// Metadata is tried before the path, so a caller giving both gets the series/season/episode
    /// match even if the path points elsewhere; on a metadata miss the path is looked up.
    /// </summary>
    public bool TryResolve(string? path, string? series, int? season, int? episode, out Guid itemId)
    {
        if (!string.IsNullOrWhiteSpace(series) && season.HasValue && episode.HasValue)
        {
            string metaKey = BuildMetadataKey(series, season.Value, episode.Value);
            if (_byMetadataKey.TryGetValue(metaKey, out itemId))
            {
                return true;
            }

            // Unknown episodes without a path still resolve, to the same id FromSeriesSeasonEpisode
            // would give; with a path, the path lookup below decides.
            if (string.IsNullOrWhiteSpace(path))
            {
                itemId = ItemIdGenerator.FromSeriesSeasonEpisode(series, season.Value, episode.Value);
                return true;
            }
        }

        if (!string.IsNullOrWhiteSpace(path))
        {
            // This normalization does not make the path absolute, unlike FromPath, so a lookup
            // only hits when the caller gives the same path text that was registered.
            string normalizedPath = NormalizePath(path);
            if (_byPath.TryGetValue(normalizedPath, out itemId))
            {
                return true;
            }

            // Trailing separators are stripped first so a path ending in '/' still yields its last
            // segment as the name.
            string fileName = System.IO.Path.GetFileName(path.TrimEnd('/', '\\'));
            if (_byFileName.TryGetValue(fileName, out itemId))
            {
                return true;
            }

            // A path that nothing matched still resolves, to the id FromPath would give it. So the
            // method returns false only when there is no path and the series, season or episode is
            // missing.
            itemId = ItemIdGenerator.FromPath(path);
            return true;
        }

        itemId = Guid.Empty;
        return false;
    }

    public System.Linq.ILookup<(string Series, int Season), ParsedEpisodeInfo> GetAllBySeason()
    {
        // Grouping uses the stored series text as is, so names that differ only in case form
        // separate groups here, though the metadata key treats them as one.
        return _byId.Values.ToLookup(ep => (ep.SeriesName, ep.SeasonNumber));
    }

    private static string NormalizePath(string path)
        => path.Trim().Replace('\\', '/').ToLowerInvariant();

    private static string BuildMetadataKey(string series, int season, int episode)
        => $"{series.Trim().ToLowerInvariant()}|S{season:D2}E{episode:D2}";
}
