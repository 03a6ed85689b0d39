using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using NorveNor.Configuration;
using NorveNor.Data;
using NorveNor.Db;
using NorveNor.FFmpeg;

namespace NorveNor.Analyzers;

/// <summary>
/// Finds segments from chapter titles: a chapter whose title matches the mode's pattern runs
/// from its start to the next chapter's start, or to the end of the file.
/// </summary>
/// <param name="logger">Logger.</param>
/// <param name="ffmpeg">Reads the chapters of an episode that has none listed.</param>
/// <param name="database">Where found segments are stored.</param>
/// <param name="config">Settings.</param>
/// <param name="preferFirstMatch">True takes the first usable matching chapter (an opening);
/// false takes the last one (an ending).</param>
/// <param name="dryRun">True finds and logs segments without storing them.</param>
public sealed class ChapterAnalyzer(
    ILogger<ChapterAnalyzer> logger,
    IFFmpegService ffmpeg,
    NorveNorDatabase database,
    PluginConfiguration config,
    bool preferFirstMatch,
    bool dryRun)
{
    /// <summary>Finds and stores the mode's segments from chapters.</summary>
    /// <param name="episodes">Episodes to analyse.</param>
    /// <param name="mode">Intro or Credits.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The analysable episodes that no chapter resolved.</returns>
    public async Task<IReadOnlyList<QueuedEpisode>> AnalyzeMediaFiles(IReadOnlyList<QueuedEpisode> episodes, AnalysisMode mode, CancellationToken cancellationToken)
    {
        var analysable = episodes.Where(config.ShouldAnalyze).ToList();
        var (enabled, pattern, minimum, maximum) = mode == AnalysisMode.Intro
            ? (config.ScanIntroduction, config.ChapterAnalyzerIntroductionPattern, config.MinimumIntroDuration, config.MaximumIntroDuration)
            : (config.ScanCredits, config.ChapterAnalyzerEndCreditsPattern, config.MinimumCreditsDuration, config.MaximumCreditsDuration);
        if (!enabled || string.IsNullOrWhiteSpace(pattern))
        {
            return analysable;
        }

        var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var unresolved = new List<QueuedEpisode>();
        foreach (var episode in analysable)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var chapters = episode.Chapters.Count > 0
                ? episode.Chapters
                : await ffmpeg.GetEmbeddedChaptersAsync(episode, cancellationToken).ConfigureAwait(false);
            var segment = FindSegment(chapters, episode.Duration, regex, minimum, maximum);
            if (segment is not { } found)
            {
                unresolved.Add(episode);
                continue;
            }

            logger.LogInformation("{Mode} chapter of {Path}: {Start:F1}s to {End:F1}s", mode, episode.Path, found.Start, found.End);
            if (!dryRun)
            {
                await database.SaveSegmentAsync(episode.EpisodeId, mode, found.Start, found.End, "Chapter", episode.AnalysisConfigHash, cancellationToken).ConfigureAwait(false);
            }
        }

        return unresolved;
    }

    /// <summary>
    /// Picks the matching chapter whose length lies within the bounds (any length with
    /// FullLengthChapters on), the first or the last as preferred.
    /// </summary>
    private (double Start, double End)? FindSegment(IReadOnlyList<ChapterInfo> chapters, double duration, Regex regex, int minimum, int maximum)
    {
        var candidates = new List<(double Start, double End)>();
        for (var i = 0; i < chapters.Count; i++)
        {
            if (string.IsNullOrEmpty(chapters[i].Name) || !regex.IsMatch(chapters[i].Name!))
            {
                continue;
            }

            var start = chapters[i].StartPositionTicks.ToSeconds();
            var end = i + 1 < chapters.Count ? chapters[i + 1].StartPositionTicks.ToSeconds() : duration;
            var length = end - start;
            if (length > 0 && (config.FullLengthChapters || (length >= minimum && length <= maximum)))
            {
                candidates.Add((start, end));
            }
        }

        return candidates.Count == 0 ? null : preferFirstMatch ? candidates[0] : candidates[^1];
    }
}
