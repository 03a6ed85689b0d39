/*
 * Derives stable GUIDs by hashing normalized text with SHA-256 and keeping the first 16 bytes, so
 * the same input always maps to the same id across runs. Each method builds a different key shape
 * from a path, a series, a season or one episode.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NorveNor.Server.Scanning;

public static class ItemIdGenerator
{
    public static Guid FromPath(string filePath)
    {
        // Strings containing "://" are hashed as given; anything else is first made absolute, so
        // relative and absolute forms of one file share an id. Lowercasing makes the id
        // case-insensitive.
        string normalized = filePath.Contains("://")
            ? filePath.Trim().ToLowerInvariant().Replace('\\', '/')
            : Path.GetFullPath(filePath).Trim().ToLowerInvariant().Replace('\\', '/');

        ReadOnlySpan<byte> hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return new Guid(hash[..16]);
    }

    public static Guid FromSeriesSeasonEpisode(string series, int season, int episode)
    {
        // Same key format as the index's metadata key, e.g. " Show ", 1, 2 gives "show|S01E02"; D2
        // only pads, so season 123 gives "S123".
        string key = $"{series.Trim().ToLowerInvariant()}|S{season:D2}E{episode:D2}";
        ReadOnlySpan<byte> hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return new Guid(hash[..16]);
    }

    public static Guid FromSeries(string series)
    {
        // The "series|" and "season|" prefixes keep series, season and episode keys from ever
        // hashing the same string.
        string key = $"series|{series.Trim().ToLowerInvariant()}";
        ReadOnlySpan<byte> hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return new Guid(hash[..16]);
    }

    public static Guid FromSeason(string series, int season)
    {
        string key = $"season|{series.Trim().ToLowerInvariant()}|{season}";
        ReadOnlySpan<byte> hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return new Guid(hash[..16]);
    }
}
