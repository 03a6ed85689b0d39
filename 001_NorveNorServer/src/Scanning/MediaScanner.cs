/*
 * Turns media files into ParsedEpisodeInfo records by reading the series, season and episode from
 * file and folder names. URLs containing "://" are handed to the Kodi bridge together with this
 * scanner. Local directories are walked recursively, and every file with a supported extension
 * goes through TryParseEpisode. TryParseEpisode tries four naming patterns, most specific first,
 * and stops at the first one that matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace NorveNor.Server.Scanning;

public sealed partial class MediaScanner
{
    /// <summary>
    /// Case-insensitive, so ".MKV" passes too; entries keep the leading dot because
    /// Path.GetExtension returns it.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mkv", ".mp4", ".avi", ".m4v", ".ts", ".mov", ".wmv", ".webm", ".flv", ".strm"
    };

    private readonly ILogger<MediaScanner> _logger;
    private readonly Kodi.KodiVfsBridge _kodiBridge;

    public MediaScanner(ILogger<MediaScanner> logger, Kodi.KodiVfsBridge kodiBridge)
    {
        _logger = logger;
        _kodiBridge = kodiBridge;
    }

    /// <summary>
    /// Matches names like "Show.Name.S01E02.Pilot": the lazy series group stops at the first
    /// separator run before SxxEyy. Because that separator is required, a name starting with
    /// "S01E02" fails here and falls through to the embedded pattern.
    /// </summary>
    [GeneratedRegex(@"^(?<series>.*?)[.\s_-]+[sS](?<season>\d{1,4})[eE](?<episode>\d{1,4})(?:[.\s_-]+(?<title>.*))?$", RegexOptions.IgnoreCase)]
    private static partial Regex StandardEpisodePattern();

    /// <summary>
    /// Matches the "1x03" style, e.g. "Show - 1x03 - Title"; with IgnoreCase an uppercase "X" works
    /// too.
    /// </summary>
    [GeneratedRegex(@"^(?<series>.*?)[.\s_-]+(?<season>\d{1,4})x(?<episode>\d{1,4})(?:[.\s_-]+(?<title>.*))?$", RegexOptions.IgnoreCase)]
    private static partial Regex XEpisodePattern();

    [GeneratedRegex(@"[sS](?<season>\d{1,4})[eE](?<episode>\d{1,4})", RegexOptions.IgnoreCase)]
    private static partial Regex EmbeddedEpisodePattern();

    [GeneratedRegex(@"Season\s*(?<season>\d{1,4})", RegexOptions.IgnoreCase)]
    private static partial Regex SeasonFolderPattern();

    /// <summary>
    /// Used only inside season folders, for bare names like "05", "E05 Title" or "episode 5 -
    /// Title".
    /// </summary>
    [GeneratedRegex(@"^(?:e|ep|episode)?\s*(?<episode>\d{1,4})(?:[.\s_-]+(?<title>.*))?$", RegexOptions.IgnoreCase)]
    private static partial Regex NumericEpisodePattern();

    public async Task<IReadOnlyList<ParsedEpisodeInfo>> ScanDirectoryAsync(string directoryPath, CancellationToken cancellationToken = default)
    {
        if (directoryPath.Contains("://"))
        {
            return await _kodiBridge.DiscoverEpisodesAsync(directoryPath, this, cancellationToken).ConfigureAwait(false);
        }

        return ScanDirectory(directoryPath);
    }

    public IReadOnlyList<ParsedEpisodeInfo> ScanDirectory(string directoryPath)
    {
        if (!Directory.Exists(directoryPath))
        {
            _logger.LogWarning("Directory does not exist: {Path}", directoryPath);
            return Array.Empty<ParsedEpisodeInfo>();
        }

        var results = new List<ParsedEpisodeInfo>();
        // Inaccessible subfolders are skipped instead of ending the walk.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            ReturnSpecialDirectories = false
        };

        try
        {
            foreach (var file in Directory.EnumerateFiles(directoryPath, "*.*", options))
            {
                var ext = Path.GetExtension(file);
                if (!SupportedExtensions.Contains(ext))
                {
                    continue;
                }

                if (TryParseEpisode(file, out var parsed) && parsed is not null)
                {
                    results.Add(parsed);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure partway through is logged, and the episodes parsed before it are still
            // returned.
            _logger.LogError(ex, "Failed to scan directory {Path}", directoryPath);
        }

        return results;
    }

    public bool TryParseEpisode(string filePath, out ParsedEpisodeInfo? episode)
    {
        episode = null;
        var fileName = Path.GetFileNameWithoutExtension(filePath);
        var directory = Path.GetDirectoryName(filePath) ?? string.Empty;

        var standardMatch = StandardEpisodePattern().Match(fileName);
        if (standardMatch.Success)
        {
            // The series can be empty when the name begins with separators such as "-S01E02"; the
            // folder name then stands in for it.
            var series = CleanName(standardMatch.Groups["series"].Value);
            if (string.IsNullOrWhiteSpace(series))
            {
                series = DetectSeriesFromParent(directory);
            }

            var season = int.Parse(standardMatch.Groups["season"].ValueSpan, System.Globalization.CultureInfo.InvariantCulture);
            var ep = int.Parse(standardMatch.Groups["episode"].ValueSpan, System.Globalization.CultureInfo.InvariantCulture);
            var title = CleanName(standardMatch.Groups["title"].Value);
            // Up to four digits always fit in an int, so these parses cannot overflow. If there is
            // no title, the file name without its extension is used, so Title is never empty.
            episode = new ParsedEpisodeInfo(filePath, series, season, ep, string.IsNullOrWhiteSpace(title) ? fileName : title);
            return true;
        }

        var xMatch = XEpisodePattern().Match(fileName);
        if (xMatch.Success)
        {
            var series = CleanName(xMatch.Groups["series"].Value);
            if (string.IsNullOrWhiteSpace(series))
            {
                series = DetectSeriesFromParent(directory);
            }

            var season = int.Parse(xMatch.Groups["season"].ValueSpan, System.Globalization.CultureInfo.InvariantCulture);
            var ep = int.Parse(xMatch.Groups["episode"].ValueSpan, System.Globalization.CultureInfo.InvariantCulture);
            var title = CleanName(xMatch.Groups["title"].Value);
            episode = new ParsedEpisodeInfo(filePath, series, season, ep, string.IsNullOrWhiteSpace(title) ? fileName : title);
            return true;
        }

        var embeddedMatch = EmbeddedEpisodePattern().Match(fileName);
        if (embeddedMatch.Success)
        {
            // The file name carries no usable series text, so the folder decides; in
            // "/tv/Show/Season 1" that gives "Show".
            var series = DetectSeriesFromParent(directory);
            var season = int.Parse(embeddedMatch.Groups["season"].ValueSpan, System.Globalization.CultureInfo.InvariantCulture);
            var ep = int.Parse(embeddedMatch.Groups["episode"].ValueSpan, System.Globalization.CultureInfo.InvariantCulture);
            episode = new ParsedEpisodeInfo(filePath, series, season, ep, fileName);
            return true;
        }

        // The regex runs over the whole directory path and takes the leftmost "Season N", which
        // may be an ancestor rather than the immediate folder.
        var folderMatch = SeasonFolderPattern().Match(directory);
        if (folderMatch.Success)
        {
            var season = int.Parse(folderMatch.Groups["season"].ValueSpan, System.Globalization.CultureInfo.InvariantCulture);
            var numberMatch = NumericEpisodePattern().Match(fileName);
            if (numberMatch.Success)
            {
                var ep = int.Parse(numberMatch.Groups["episode"].ValueSpan, System.Globalization.CultureInfo.InvariantCulture);
                // This assumes the file sits directly in the season folder: for "/tv/Show/Season
                // 2/05.mkv" it gives "Show". If the directory has no parent, the directory's own
                // name is used.
                var series = DetectSeriesFromGrandparent(directory);
                episode = new ParsedEpisodeInfo(filePath, series, season, ep, fileName);
                return true;
            }
        }

        return false;
    }

    private static string DetectSeriesFromParent(string directory)
    {
        var parent = Path.GetFileName(directory);
        // Skips a "Season N" folder so the series comes from the folder above it.
        if (SeasonFolderPattern().IsMatch(parent))
        {
            return Path.GetFileName(Path.GetDirectoryName(directory) ?? string.Empty);
        }

        return parent;
    }

    private static string DetectSeriesFromGrandparent(string directory)
    {
        var parent = Path.GetDirectoryName(directory);
        if (!string.IsNullOrEmpty(parent))
        {
            return Path.GetFileName(parent);
        }

        return Path.GetFileName(directory);
    }

    private static string CleanName(string name)
    {
        // Only dots and underscores become spaces; hyphens and inner spacing stay as they are.
        return name.Replace('.', ' ').Replace('_', ' ').Trim();
    }
}
