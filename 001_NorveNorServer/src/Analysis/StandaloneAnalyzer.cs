/*
 * Runs segment detection over media files addressed directly by path. A season's files are probed
 * concurrently for duration and embedded chapters, turned into queued episodes with intro and
 * credits fingerprint windows, then passed through chapter analysis, audio fingerprinting, credits
 * detection and finally recorded as analyzed under configuration hashes. All stages share the
 * injected database, and the progress tracker is updated both from the concurrent probes and at
 * each stage. EDL export and the per-file summary read segments back from the database, so they
 * must run after detection has stored them. Single-file analysis reuses the season path and then
 * reads the stored segments.
 */
using System.Globalization;
using NorveNor.Configuration;
using NorveNor.Data;
using NorveNor.Db;
using NorveNor.FFmpeg;
using NorveNor.Server.Scanning;
using Microsoft.Extensions.Logging;

namespace NorveNor.Server.Analysis;

/// <summary>
/// Orchestrates the full analysis pipeline for standalone operation,
/// probing files directly by path.
/// </summary>
public sealed class StandaloneAnalyzer
{
    private readonly ILogger<StandaloneAnalyzer> _logger;
    /// <summary>
    /// Kept so each run can build typed loggers for the analyzers it creates; the credits pass
    /// receives the factory itself.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly IFFmpegService _ffmpegService;
    private readonly DetectionCacheService _cacheService;
    private readonly NorveNorDatabase _database;
    private readonly PluginConfiguration _config;
    /// <summary>
    /// Written to from several probe tasks at once as well as from the sequential stages.
    /// </summary>
    private readonly ScanProgressTracker _progressTracker;

    /// <summary>
    /// Initializes a new instance of the <see cref="StandaloneAnalyzer"/> class.
    /// </summary>
    /// <param name="loggerFactory">Logger factory — ILogger&lt;T&gt; wrappers are created per analyzer in AnalyzeSeasonAsync.</param>
    /// <param name="ffmpegService">FFmpeg service.</param>
    /// <param name="cacheService">Detection cache.</param>
    /// <param name="database">Destination database.</param>
    /// <param name="config">Plugin configuration.</param>
    /// <param name="progressTracker">Real-time scan progress tracker.</param>
    public StandaloneAnalyzer(
        ILoggerFactory loggerFactory,
        IFFmpegService ffmpegService,
        DetectionCacheService cacheService,
        NorveNorDatabase database,
        PluginConfiguration config,
        ScanProgressTracker progressTracker)
    {
        _logger = loggerFactory.CreateLogger<StandaloneAnalyzer>();
        _loggerFactory = loggerFactory;
        _ffmpegService = ffmpegService;
        _cacheService = cacheService;
        _database = database;
        _config = config;
        _progressTracker = progressTracker;
    }

    /// <summary>
    /// Analyze a season by probing all episodes and running the full analysis pipeline:
    /// chapter analysis, chromaprint fingerprinting, credits detection.
    /// </summary>
    /// <param name="episodes">Ordered list of parsed episodes.</param>
    /// <param name="exportEdl">Export EDL files alongside results.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task representing the analysis operation.</returns>
    public async Task AnalyzeSeasonAsync(
        IReadOnlyList<ParsedEpisodeInfo> episodes,
        bool exportEdl = false,
        CancellationToken cancellationToken = default)
    {
        // Returning here keeps the episodes[0] reads below from throwing on an empty list.
        if (episodes.Count == 0)
        {
            return;
        }

        // Series name, season number and both derived IDs come from the first episode only, so
        // callers should pass the episodes of a single season.
        var seriesName = episodes[0].SeriesName;
        var seasonNum = episodes[0].SeasonNumber;

        _logger.LogInformation(
            "Starting analysis for {Series} Season {Season} ({Count} episodes)",
            seriesName,
            seasonNum,
            episodes.Count);

        // The result feeds both hashes, gates the fingerprinting stage and is handed to the
        // credits pass.
        var ffmpegValid = await _ffmpegService.CheckFFmpegVersionAsync(cancellationToken).ConfigureAwait(false);
        // The two hashes differ only in analysis mode; the intro hash is stored on each queued
        // episode and both are recorded when items are marked analyzed.
        var introHash = Helper.ConfigHasher.Analysis(_config, AnalysisMode.Intro, AnalyzerAction.Add, ffmpegValid, null, null, null, null, null, true, ChapterSource.FFprobe);
        var creditsHash = Helper.ConfigHasher.Analysis(_config, AnalysisMode.Credits, AnalyzerAction.Add, ffmpegValid, null, null, null, null, null, true, ChapterSource.FFprobe);
        var seriesId = ItemIdGenerator.FromSeries(seriesName);
        var seasonId = ItemIdGenerator.FromSeason(seriesName, seasonNum);

        // Build QueuedEpisode list by probing each file
        var orderedEpisodes = episodes.OrderBy(e => e.EpisodeNumber).ToList();

        // A concurrent bag is needed because probe tasks add to it in parallel; completion order
        // is lost and restored by the sort after the loop.
        var baggedEpisodes = new System.Collections.Concurrent.ConcurrentBag<QueuedEpisode>();
        // A configured parallelism of zero or less is raised to 1.
        var parallelism = Math.Max(1, _config.MaxParallelism);
        int probedCount = 0;

        await Parallel.ForEachAsync(
            orderedEpisodes,
            new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = cancellationToken },
            async (file, ct) =>
            {
                // The counter counts probes started, not finished, so the progress figure can run
                // ahead of completed work.
                var done = Interlocked.Increment(ref probedCount);
                _progressTracker.UpdateFile(
                    file.FilePath,
                    seriesName,
                    seasonNum,
                    file.EpisodeNumber,
                    "Probing media & chapters",
                    done,
                    orderedEpisodes.Count);

                var episodeId = ItemIdGenerator.FromPath(file.FilePath);
                var (durationSeconds, chapters) = await ProbeMediaAsync(file.FilePath, episodeId, ct).ConfigureAwait(false);
                // Files whose duration could not be found from audio or chapters are dropped here,
                // so they never reach detection and are never marked analyzed.
                if (durationSeconds <= 0)
                {
                    _logger.LogWarning("Skipping {File}: duration probe failed", file.FilePath);
                    return;
                }

                // IntroFingerprintEnd example: a 1500 s file with AnalysisPercent 25 and
                // AnalysisLengthLimit 10 gives min(375, 600) = 375 s; a 200 s file scans its whole
                // length up to the limit. CreditsFingerprintStart example: 1500 s with
                // MaximumCreditsDuration 450 gives 1050; files shorter than that maximum start at
                // 0.
                var queued = new QueuedEpisode
                {
                    EpisodeId = episodeId,
                    SeasonId = seasonId,
                    SeriesId = seriesId,
                    Name = file.Title,
                    SeriesName = seriesName,
                    SeasonNumber = seasonNum,
                    EpisodeNumber = file.EpisodeNumber,
                    Path = file.FilePath,
                    Duration = durationSeconds,
                    Chapters = chapters,
                    ChaptersSource = ChapterSource.FFprobe,
                    Category = QueuedMediaCategory.Episode,
                    IntroFingerprintEnd = Math.Min(
                        durationSeconds >= 300
                            ? durationSeconds * _config.AnalysisPercent / 100
                            : durationSeconds,
                        60 * _config.AnalysisLengthLimit),
                    CreditsFingerprintStart = Math.Max(0, durationSeconds - _config.MaximumCreditsDuration),
                    CreditsFingerprintEnd = durationSeconds,
                    AnalysisConfigHash = introHash,
                };
                baggedEpisodes.Add(queued);
            }).ConfigureAwait(false);

        // Sorting by episode number restores a stable order for the stages that follow.
        var queuedEpisodes = baggedEpisodes.OrderBy(e => e.EpisodeNumber).ToList();

        // Reached when every probe failed.
        if (queuedEpisodes.Count == 0)
        {
            _logger.LogWarning(
                "No readable episodes in season {Series} S{Season}",
                seriesName,
                seasonNum);
            return;
        }

        // Any non-cancellation failure in the stages below is logged and swallowed, so callers see
        // normal completion; cancellation propagates.
        try
        {
            // Stage 1: Chapter analysis
            _progressTracker.UpdateStage("Chapter analysis");
            // The analyzer returns the episodes it did not resolve, and only those go on to audio
            // fingerprinting.
            var chapterAnalyzer = new Analyzers.ChapterAnalyzer(
                _loggerFactory.CreateLogger<Analyzers.ChapterAnalyzer>(),
                _ffmpegService,
                _database,
                _config,
                true,
                false);
            var remaining = await chapterAnalyzer.AnalyzeMediaFiles(
                queuedEpisodes, AnalysisMode.Intro, cancellationToken).ConfigureAwait(false);

            // Stage 2: Chromaprint audio fingerprinting
            if (ffmpegValid && remaining.Count > 0)
            {
                // Fingerprinting is skipped entirely when the FFmpeg version check failed or
                // chapter analysis left nothing.
                _progressTracker.UpdateStage("Chromaprint audio fingerprinting");
                var chromaprintAnalyzer = new Analyzers.ChromaprintAnalyzer(
                    _loggerFactory.CreateLogger<Analyzers.ChromaprintAnalyzer>(),
                    _ffmpegService,
                    _cacheService,
                    _database,
                    _config,
                    false);
                await chromaprintAnalyzer.AnalyzeMediaFiles(
                    remaining, AnalysisMode.Intro, cancellationToken).ConfigureAwait(false);
            }

            // Stage 3: Credits detection
            _progressTracker.UpdateStage("Credits analysis (keyframe & black frame scan)");
            // Unlike fingerprinting, the credits pass runs over every queued episode.
            var creditsPass = new Analyzers.Credits.CreditsPass(
                _loggerFactory,
                _ffmpegService,
                _cacheService,
                _database,
                _config,
                false);
            await creditsPass.RunAsync(
                queuedEpisodes,
                AnalyzerAction.Add,
                ffmpegValid,
                cancellationToken).ConfigureAwait(false);

            // Stage 4: Save results
            _progressTracker.UpdateStage("Saving detected segments");
            // Every queued episode is marked for both modes whether or not segments were found,
            // together with its file's last-write time in UTC ticks.
            await _database.MarkItemsAnalyzedAsync(
                AnalysisMode.Intro,
                queuedEpisodes.Select(e => (e.EpisodeId, (long?)File.GetLastWriteTimeUtc(e.Path).Ticks)),
                introHash,
                cancellationToken).ConfigureAwait(false);
            await _database.MarkItemsAnalyzedAsync(
                AnalysisMode.Credits,
                queuedEpisodes.Select(e => (e.EpisodeId, (long?)File.GetLastWriteTimeUtc(e.Path).Ticks)),
                creditsHash,
                cancellationToken).ConfigureAwait(false);

            // Optional EDL export
            if (exportEdl)
            {
                _progressTracker.UpdateStage("Exporting EDL files");
                foreach (var ep in queuedEpisodes)
                {
                    // Files are exported one at a time; each export handles its own errors, so one
                    // failure does not stop the rest.
                    await ExportEdlAsync(ep.EpisodeId, ep.Path, cancellationToken).ConfigureAwait(false);
                }
            }

            // Report per-file summary
            foreach (var ep in queuedEpisodes)
            {
                // The stored segment count per file is what the tracker reports as that file's
                // result.
                var segments = await _database.GetSegmentsAsync(ep.EpisodeId, false, cancellationToken)
                    .ConfigureAwait(false);
                _progressTracker.CompleteFile(ep.Path, segments.Count);
            }

            _logger.LogInformation(
                "Successfully analyzed {Series} Season {Season}",
                seriesName,
                seasonNum);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(
                ex,
                "Analysis failed for {Series} Season {Season}",
                seriesName,
                seasonNum);
        }
    }

    /// <summary>
    /// Analyze a single file through the season pipeline and return its detected segments.
    /// </summary>
    /// <param name="episodeInfo">Parsed episode info for the file to analyze.</param>
    /// <param name="exportEdl">Export an EDL file alongside results.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The segments stored for the file.</returns>
    public async Task<IReadOnlyList<DbSegment>> AnalyzeItemAsync(
        ParsedEpisodeInfo episodeInfo,
        bool exportEdl = false,
        CancellationToken cancellationToken = default)
    {
        // Delegate to AnalyzeSeasonAsync for full pipeline execution
        await AnalyzeSeasonAsync([episodeInfo], exportEdl, cancellationToken).ConfigureAwait(false);

        // The ID is derived from the path exactly as during probing, so the lookup reaches the
        // same record; if the file was skipped or analysis failed, whatever is already stored for
        // that ID is returned.
        var episodeId = ItemIdGenerator.FromPath(episodeInfo.FilePath);
        return await _database.GetSegmentsAsync(episodeId, false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Exports an EDL file next to the media file as &lt;name&gt;.edl, one line per
    /// segment ordered by start time, with action 0.
    /// </summary>
    /// <param name="episodeId">Episode identifier.</param>
    /// <param name="filePath">Media file path.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task representing the EDL export operation.</returns>
    public async Task ExportEdlAsync(Guid episodeId, string filePath, CancellationToken cancellationToken = default)
    {
        try
        {
            var segments = await _database.GetSegmentsAsync(episodeId, false, cancellationToken)
                .ConfigureAwait(false);

            // With no segments nothing is written, and any existing EDL beside the file is left as
            // it was.
            if (segments.Count == 0)
            {
                return;
            }

            // For example, show.mkv becomes show.edl in the same directory.
            var edlPath = Path.ChangeExtension(filePath, ".edl");
            // Opening with append set to false replaces any earlier EDL content.
            using var writer = new StreamWriter(edlPath, false);
            foreach (var dbSeg in segments.OrderBy(s => s.StartTicks))
            {
                var start = TickConversions.ToSeconds(dbSeg.StartTicks);
                var end = TickConversions.ToSeconds(dbSeg.EndTicks);
                // Invariant culture keeps a dot as the decimal separator: a segment from 83.5 s to
                // 173.25 s becomes "83.50 173.25 0".
                await writer.WriteLineAsync(string.Create(CultureInfo.InvariantCulture, $"{start:F2} {end:F2} 0"))
                    .ConfigureAwait(false);
            }

            _logger.LogDebug("Exported EDL file: {Path}", edlPath);
        }
        catch (Exception ex)
        {
            // Every failure here, cancellation included, is logged as a warning and not rethrown.
            _logger.LogWarning(ex, "Could not write EDL file for {Path}", filePath);
        }
    }

    /// <summary>
    /// Probes media duration and embedded chapters via ffprobe.
    /// </summary>
    private async Task<(double DurationSeconds, IReadOnlyList<ChapterInfo>)> ProbeMediaAsync(
        string filePath,
        Guid episodeId,
        CancellationToken cancellationToken)
    {
        // Duration stays 0 when probing throws or returns no positive value, which later triggers
        // the chapter fallback or the skip.
        double duration = 0;
        try
        {
            var probed = await _ffmpegService.ProbeAudioDurationAsync(filePath, cancellationToken).ConfigureAwait(false);
            if (probed.HasValue && probed.Value > 0)
            {
                duration = probed.Value;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to probe duration for {File}", filePath);
        }

        // Only ID, path and the possibly-zero duration are filled in, just enough for the chapter
        // query.
        var queuedForChapters = new QueuedEpisode
        {
            EpisodeId = episodeId,
            Path = filePath,
            Duration = duration,
        };
        var chapters = await _ffmpegService.GetEmbeddedChaptersAsync(queuedForChapters, cancellationToken).ConfigureAwait(false)
            ?? Array.Empty<ChapterInfo>();

        // Fallback example: chapters starting at 0, 90 and 1320 s give a duration of 1320 s, which
        // leaves out the last chapter's own length.
        if (duration <= 0 && chapters.Length > 0)
        {
            duration = TimeSpan.FromTicks(chapters[chapters.Length - 1].StartPositionTicks).TotalSeconds;
        }

        return (duration, chapters);
    }
}
