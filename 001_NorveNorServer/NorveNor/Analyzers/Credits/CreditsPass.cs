using Microsoft.Extensions.Logging;
using NorveNor.Configuration;
using NorveNor.Data;
using NorveNor.Db;
using NorveNor.FFmpeg;
using NorveNor.Helper;

namespace NorveNor.Analyzers.Credits;

/// <summary>
/// Finds end credits: from a credits chapter when there is one, else from the run of black frames
/// that reaches the end of the file.
/// </summary>
/// <param name="loggerFactory">Logger factory.</param>
/// <param name="ffmpeg">Reads chapters and black frames.</param>
/// <param name="cache">Keeps black-frame results of unchanged files.</param>
/// <param name="database">Where found credits are stored.</param>
/// <param name="config">Settings.</param>
/// <param name="dryRun">True finds and logs credits without storing them.</param>
public sealed class CreditsPass(
    ILoggerFactory loggerFactory,
    IFFmpegService ffmpeg,
    DetectionCacheService cache,
    NorveNorDatabase database,
    PluginConfiguration config,
    bool dryRun)
{
    /// <summary>Longest pause between black frames that still counts as one run, in seconds.</summary>
    private const double MaximumGapSeconds = 3;

    private readonly ILogger<CreditsPass> _logger = loggerFactory.CreateLogger<CreditsPass>();

    /// <summary>Finds and stores the credits of the episodes.</summary>
    /// <param name="episodes">Episodes to analyse.</param>
    /// <param name="action">What is done with found segments; part of the stored settings hash.</param>
    /// <param name="ffmpegValid">Whether black frames can be searched.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task RunAsync(IReadOnlyList<QueuedEpisode> episodes, AnalyzerAction action, bool ffmpegValid, CancellationToken cancellationToken)
    {
        if (!config.ScanCredits)
        {
            return;
        }

        var analysable = episodes
            .Select(e => e with { AnalysisConfigHash = ConfigHasher.Analysis(config, AnalysisMode.Credits, action, ffmpegValid, null, null, null, null, null, true, e.ChaptersSource) })
            .ToList();
        var chapterAnalyzer = new ChapterAnalyzer(loggerFactory.CreateLogger<ChapterAnalyzer>(), ffmpeg, database, config, false, dryRun);
        var remaining = await chapterAnalyzer.AnalyzeMediaFiles(analysable, AnalysisMode.Credits, cancellationToken).ConfigureAwait(false);
        if (!ffmpegValid)
        {
            return;
        }

        foreach (var episode in remaining)
        {
            double[] blackFrames;
            try
            {
                blackFrames = await cache.GetBlackFramesAsync(
                    episode.Path,
                    episode.CreditsFingerprintStart,
                    episode.CreditsFingerprintEnd,
                    config.BlackFrameMinimumPercentage,
                    config.BlackFrameThreshold,
                    () => ffmpeg.DetectBlackFramesAsync(episode.Path, episode.CreditsFingerprintStart, episode.CreditsFingerprintEnd, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Could not search black frames in {Path}", episode.Path);
                continue;
            }

            var start = FindCreditsStart(blackFrames, episode.CreditsFingerprintEnd);
            var length = episode.Duration - start;
            if (start is null || length < config.MinimumCreditsDuration || length > config.MaximumCreditsDuration)
            {
                continue;
            }

            _logger.LogInformation("Credits of {Path} by black frames: {Start:F1}s to {End:F1}s", episode.Path, start, episode.Duration);
            if (!dryRun)
            {
                await database.SaveSegmentAsync(episode.EpisodeId, AnalysisMode.Credits, start.Value, episode.Duration, "BlackFrame", episode.AnalysisConfigHash, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Returns where the run of black frames that reaches <paramref name="end"/> begins; a pause
    /// of up to a few seconds between black frames does not break the run.
    /// </summary>
    /// <param name="blackFrameTimes">Black frame times in seconds, ascending.</param>
    /// <param name="end">End of the searched window (the end of the file).</param>
    /// <returns>The run's first black frame, or null when no run reaches the end.</returns>
    public static double? FindCreditsStart(IReadOnlyList<double> blackFrameTimes, double end)
    {
        if (blackFrameTimes.Count == 0 || blackFrameTimes[^1] < end - MaximumGapSeconds)
        {
            return null;
        }

        var first = blackFrameTimes.Count - 1;
        while (first > 0 && blackFrameTimes[first] - blackFrameTimes[first - 1] <= MaximumGapSeconds)
        {
            first--;
        }

        return blackFrameTimes[first];
    }
}
