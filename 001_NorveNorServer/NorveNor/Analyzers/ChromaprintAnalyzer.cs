using System.Numerics;
using Microsoft.Extensions.Logging;
using NorveNor.Configuration;
using NorveNor.Data;
using NorveNor.Db;
using NorveNor.FFmpeg;

namespace NorveNor.Analyzers;

/// <summary>
/// A stretch of audio that two fingerprints share, in seconds of each.
/// </summary>
/// <param name="FirstStart">Start in the first episode.</param>
/// <param name="FirstEnd">End in the first episode.</param>
/// <param name="SecondStart">Start in the second episode.</param>
/// <param name="SecondEnd">End in the second episode.</param>
public sealed record SharedStretch(double FirstStart, double FirstEnd, double SecondStart, double SecondEnd);

/// <summary>
/// Finds intros as audio that a season's episodes share, by comparing Chromaprint fingerprints
/// of the episodes' openings in pairs.
/// </summary>
/// <param name="logger">Logger.</param>
/// <param name="ffmpeg">Computes fingerprints.</param>
/// <param name="cache">Keeps fingerprints of unchanged files.</param>
/// <param name="database">Where found intros are stored.</param>
/// <param name="config">Settings.</param>
/// <param name="dryRun">True finds and logs intros without storing them.</param>
public sealed class ChromaprintAnalyzer(
    ILogger<ChromaprintAnalyzer> logger,
    IFFmpegService ffmpeg,
    DetectionCacheService cache,
    NorveNorDatabase database,
    PluginConfiguration config,
    bool dryRun)
{
    /// <summary>Seconds of audio per fingerprint point.</summary>
    private const double SecondsPerPoint = 0.1238;

    /// <summary>Most differing bits for two points to count as similar.</summary>
    private const int MaximumBitErrors = 6;

    /// <summary>Longest run of dissimilar points inside one shared stretch.</summary>
    private const int MaximumGapPoints = 16;

    /// <summary>Alignments tried per pair, the most suggested first.</summary>
    private const int MaximumShifts = 20;

    /// <summary>Finds and stores intros.</summary>
    /// <param name="episodes">A season's episodes.</param>
    /// <param name="mode">The segment type (Intro).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The episodes for which no intro was found.</returns>
    public async Task<IReadOnlyList<QueuedEpisode>> AnalyzeMediaFiles(IReadOnlyList<QueuedEpisode> episodes, AnalysisMode mode, CancellationToken cancellationToken)
    {
        var analysable = episodes.Where(config.ShouldAnalyze).ToList();
        if (!config.ScanIntroduction)
        {
            return analysable;
        }

        var fingerprints = new Dictionary<QueuedEpisode, uint[]>();
        foreach (var episode in analysable)
        {
            try
            {
                fingerprints[episode] = await cache.GetFingerprintAsync(
                    episode.Path,
                    0,
                    episode.IntroFingerprintEnd,
                    () => ffmpeg.FingerprintAsync(episode.Path, 0, episode.IntroFingerprintEnd, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Could not fingerprint {Path}", episode.Path);
            }
        }

        var found = new Dictionary<QueuedEpisode, (double Start, double End)>();
        var fingerprinted = fingerprints.Keys.ToList();
        for (var i = 0; i < fingerprinted.Count; i++)
        {
            // An episode without an intro yet is compared with every other one until a match.
            for (var j = 0; j < fingerprinted.Count && !found.ContainsKey(fingerprinted[i]); j++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (j == i)
                {
                    continue;
                }

                var stretch = FindSharedStretch(fingerprints[fingerprinted[i]], fingerprints[fingerprinted[j]], config.MinimumIntroDuration, config.MaximumIntroDuration);
                if (stretch is not null)
                {
                    found[fingerprinted[i]] = (stretch.FirstStart, stretch.FirstEnd);
                    found.TryAdd(fingerprinted[j], (stretch.SecondStart, stretch.SecondEnd));
                }
            }
        }

        foreach (var (episode, (start, end)) in found)
        {
            logger.LogInformation("{Mode} of {Path} by audio: {Start:F1}s to {End:F1}s", mode, episode.Path, start, end);
            if (!dryRun)
            {
                await database.SaveSegmentAsync(episode.EpisodeId, mode, start, end, "Chromaprint", episode.AnalysisConfigHash, cancellationToken).ConfigureAwait(false);
            }
        }

        return analysable.Where(e => !found.ContainsKey(e)).ToList();
    }

    /// <summary>
    /// Compares two fingerprints: the shifts that equal points suggest are tried, the most
    /// suggested first; under each, aligned points whose XOR has at most a few set bits are
    /// similar, and similar points joined across small gaps make a stretch. The longest stretch
    /// whose length lies within the bounds wins.
    /// </summary>
    /// <param name="first">First fingerprint.</param>
    /// <param name="second">Second fingerprint.</param>
    /// <param name="minimumSeconds">Shortest stretch kept.</param>
    /// <param name="maximumSeconds">Longest stretch kept.</param>
    /// <returns>The stretch, or null when none lies within the bounds.</returns>
    public static SharedStretch? FindSharedStretch(uint[] first, uint[] second, double minimumSeconds, double maximumSeconds)
    {
        var positions = new Dictionary<uint, List<int>>();
        for (var j = 0; j < second.Length; j++)
        {
            if (!positions.TryGetValue(second[j], out var list))
            {
                positions[second[j]] = list = [];
            }

            list.Add(j);
        }

        var votes = new Dictionary<int, int>();
        for (var i = 0; i < first.Length; i++)
        {
            if (positions.TryGetValue(first[i], out var list))
            {
                foreach (var j in list)
                {
                    votes[j - i] = votes.GetValueOrDefault(j - i) + 1;
                }
            }
        }

        SharedStretch? best = null;
        foreach (var shift in votes.OrderByDescending(v => v.Value).ThenBy(v => Math.Abs(v.Key)).Take(MaximumShifts).Select(v => v.Key))
        {
            var from = Math.Max(0, -shift);
            var to = Math.Min(first.Length, second.Length - shift);
            int start = -1, last = -1;
            for (var i = from; i <= to; i++)
            {
                var similar = i < to && BitOperations.PopCount(first[i] ^ second[i + shift]) <= MaximumBitErrors;
                if (similar)
                {
                    start = start < 0 ? i : start;
                    last = i;
                }
                else if (start >= 0 && (i == to || i - last > MaximumGapPoints))
                {
                    var length = (last - start + 1) * SecondsPerPoint;
                    if (length >= minimumSeconds && length <= maximumSeconds && (best is null || length > best.FirstEnd - best.FirstStart))
                    {
                        best = new SharedStretch(start * SecondsPerPoint, (last + 1) * SecondsPerPoint, (start + shift) * SecondsPerPoint, (last + shift + 1) * SecondsPerPoint);
                    }

                    start = -1;
                }
            }
        }

        return best;
    }
}
