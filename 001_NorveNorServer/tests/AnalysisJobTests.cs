/*
 * Drives a running server process over HTTP against generated FFmpeg media and checks what the
 * analysis jobs store and report. Each test makes its own temporary media and data folders, so no
 * two tests share a database, log or cache. Tests that restart the server reuse one data folder to
 * check what survives. Scans run in the background, so a test posts the job and then polls until
 * the server is idle before it reads segments or stats. ByType turns a segment array into a lookup
 * by segment type for the assertions.
 */
using System.Text.Json;

namespace NorveNor.Server.Tests;

/// <summary>The scan, item, stop, segments and stats jobs, through the started server and FFmpeg.</summary>
public class AnalysisJobTests
{
    /// <summary>
    /// Keys each segment by its "type" and keeps its start, end and source. ToDictionary throws on
    /// a repeated key, so every caller also asserts that an episode has at most one segment of each
    /// type.
    /// </summary>
    private static Dictionary<string, (double Start, double End, string Source)> ByType(JsonElement segments)
        => segments.EnumerateArray().ToDictionary(
            s => s.GetProperty("type").GetString()!,
            s => (s.GetProperty("start").GetDouble(), s.GetProperty("end").GetDouble(), s.GetProperty("source").GetString()!));

    [Fact]
    public async Task ScanOfASeasonStoresIntroAndCreditsAndWritesEdl()
    {
        var media = TestMedia.TempDir();
        // Four episodes are built under Show/Season 1, and their file names are later matched by
        // the "Show S01E" prefix.
        var episodes = TestMedia.MakeSeason(Path.Combine(media, "Show", "Season 1"), "Show", 4);
        await using var server = await StartedProcess.StartServerAsync(TestMedia.TempDir());

        await server.PostJsonAsync("/api/scan", new { path = media, exportEdl = true });
        var stages = new HashSet<string>();
        // The first poll reads /api/scan/status and later polls read /api/scan/current, so both
        // must expose isScanning and queuedJobs. The loop continues while a scan is active or a
        // job is still waiting, because a scan that was just posted may not have started yet.
        for (var status = await server.GetJsonAsync("/api/scan/status"); status.GetProperty("isScanning").GetBoolean() || status.GetProperty("queuedJobs").GetInt32() > 0; status = await server.GetJsonAsync("/api/scan/current"))
        {
            // currentFile is null between files, and the property pattern skips those polls
            // instead of recording an empty stage.
            if (status.GetProperty("currentFile").GetString() is { } file)
            {
                stages.Add($"{Path.GetFileName(file)}: {status.GetProperty("currentStage").GetString()}");
            }

            await Task.Delay(50);
        }

        // Proves that at least one poll caught an episode in the middle of analysis, and the
        // ordinal comparison keeps the prefix check exact.
        Assert.Contains(stages, s => s.StartsWith("Show S01E", StringComparison.Ordinal));
        foreach (var episode in episodes)
        {
            var segments = ByType(await server.GetJsonAsync(StartedProcess.SegmentsUrl(episode)));
            // The ranges leave room for detection precision: the intro must run from the start to
            // about 17–21 s, and the credits from about 65 s to the roughly 90 s end of each
            // episode.
            Assert.InRange(segments["Intro"].Start, 0, 1);
            Assert.InRange(segments["Intro"].End, 17, 21);
            Assert.Equal("Chromaprint", segments["Intro"].Source);
            Assert.InRange(segments["Credits"].Start, 64, 66);
            Assert.InRange(segments["Credits"].End, 89.5, 90.5);
            Assert.Equal("BlackFrame", segments["Credits"].Source);
            // With export on, one EDL line is written per segment next to each episode, so intro
            // plus credits gives exactly two lines.
            Assert.Equal(2, File.ReadAllLines(Path.ChangeExtension(episode, ".edl")).Length);
        }

        // Without a path, segments are found by the series, season and episode numbers recorded
        // during the scan.
        var bySeries = await server.GetJsonAsync("/api/segments?series=Show&season=1&episode=2");
        Assert.Equal(2, bySeries.GetArrayLength());
        var stats = await server.GetJsonAsync("/api/stats");
        Assert.Equal(1, stats.GetProperty("totalSeries").GetInt32());
        Assert.Equal(4, stats.GetProperty("totalEpisodes").GetInt32());
        Assert.Equal(4, stats.GetProperty("introCount").GetInt32());
        Assert.Equal(4, stats.GetProperty("creditsCount").GetInt32());
        // For example, about 19 s of intro and 25 s of credits per episode gives 4 × 44 = 176 s,
        // which formats with a leading "2m".
        Assert.StartsWith("2m", stats.GetProperty("formattedSkippedTime").GetString());
    }

    [Fact]
    public async Task RescanOfUnchangedFilesTakesFingerprintsFromTheCache()
    {
        var media = TestMedia.TempDir();
        TestMedia.MakeSeason(Path.Combine(media, "Show"), "Show", 2);
        var dataDir = TestMedia.TempDir();
        await using var server = await StartedProcess.StartServerAsync(dataDir);
        // Counts matching lines in the server's own log file, reading the file again on each call
        // so that lines from later scans are included.
        int CountInLog(string text) => File.ReadLines(Path.Combine(dataDir, "logs", "server.log")).Count(l => l.Contains(text));

        await server.PostJsonAsync("/api/scan", new { path = media });
        await server.WaitIdleAsync();
        // On the first pass, each of the two episodes is fingerprinted once and scanned for black
        // frames once.
        Assert.Equal(2, CountInLog("[Chromaprint fingerprinting]"));
        Assert.Equal(2, CountInLog("[Black frame detection]"));

        await server.PostJsonAsync("/api/scan", new { path = media });
        await server.WaitIdleAsync();
        // The counts stay at two, so the second scan of unchanged files ran neither FFmpeg pass
        // and took both results from the cache.
        Assert.Equal(2, CountInLog("[Chromaprint fingerprinting]"));
        Assert.Equal(2, CountInLog("[Black frame detection]"));
        // The season is still reported as analysed, with two success lines counted over both
        // scans.
        Assert.Equal(2, CountInLog("Successfully analyzed Show Season 1"));
    }

    [Fact]
    public async Task ItemScanUsesChaptersAndReturnsOrEnqueues()
    {
        var media = TestMedia.TempDir();
        var chaptered = TestMedia.MakeChapterEpisode(Path.Combine(media, "Chaptered", "Chaptered S01E01.mkv"));
        var season = TestMedia.MakeSeason(Path.Combine(media, "Show"), "Show", 2);
        await using var server = await StartedProcess.StartServerAsync(TestMedia.TempDir());

        // With wait set, the request returns only after analysis finishes, and its body carries
        // the stored segments.
        var item = await server.PostJsonAsync("/api/scan/item", new { path = chaptered, wait = true });
        var segments = ByType(item.GetProperty("segments"));
        // The chaptered file is analysed alone and still gets an intro, because chapter times need
        // no second episode.
        Assert.Equal((5.0, 35.0, "Chapter"), segments["Intro"]);
        // Only the start and source of the credits are pinned; their end is left unchecked.
        Assert.Equal((60, "Chapter"), (segments["Credits"].Start, segments["Credits"].Source));

        // Enqueued alone, the item is analysed with its season sibling (an intro needs a second episode).
        var queued = await server.PostJsonAsync("/api/scan/item", new { path = season[0], wait = false });
        // With wait off, the request returns at once with a message instead of segments, and the
        // work runs in the background.
        Assert.Equal("Analysis enqueued.", queued.GetProperty("message").GetString());
        await server.WaitIdleAsync();
        Assert.Contains("Intro", ByType(await server.GetJsonAsync(StartedProcess.SegmentsUrl(season[0]))).Keys);
    }

    [Fact]
    public async Task StopEndsTheScanAndClearsTheQueue()
    {
        var media = TestMedia.TempDir();
        TestMedia.MakeSeason(Path.Combine(media, "Show"), "Show", 3);
        await using var server = await StartedProcess.StartServerAsync(TestMedia.TempDir());

        // Two scans of the same folder are posted back to back, so one is running and another is
        // queued when the stop request arrives.
        await server.PostJsonAsync("/api/scan", new { path = media });
        await server.PostJsonAsync("/api/scan", new { path = media });
        var stop = await server.PostJsonAsync("/api/scan/stop", new { });
        await server.WaitIdleAsync();

        Assert.True(stop.GetProperty("stopped").GetBoolean());
        Assert.Equal(0, (await server.GetJsonAsync("/api/status")).GetProperty("queuedJobs").GetInt32());
        // No segments were stored, so stop ended the running scan before any episode's segments
        // were written.
        Assert.Equal(0, (await server.GetJsonAsync("/api/stats")).GetProperty("totalSegments").GetInt32());
        // A second stop, with nothing running or queued, reports false.
        Assert.False((await server.PostJsonAsync("/api/scan/stop", new { })).GetProperty("stopped").GetBoolean());
    }

    [Fact]
    public async Task ExcludedSeriesAndDisabledIntroScanAreHonoured()
    {
        var media = TestMedia.TempDir();
        var skipped = TestMedia.MakeSeason(Path.Combine(media, "Skipped"), "Skipped", 2);
        var kept = TestMedia.MakeSeason(Path.Combine(media, "Kept"), "Kept", 2);
        await using var server = await StartedProcess.StartServerAsync(TestMedia.TempDir());
        // The exclusion is written in lower case while the series uses "Skipped", so the empty
        // result later shows that the match ignores case.
        await server.PostJsonAsync("/api/config", new { seriesExclusions = new[] { "skipped" } });
        await server.PostJsonAsync("/api/scan", new { path = media });
        await server.WaitIdleAsync();
        // Assert.Equal on collections checks order, so the response must list Intro before
        // Credits.
        Assert.Equal(["Intro", "Credits"], ByType(await server.GetJsonAsync(StartedProcess.SegmentsUrl(kept[1]))).Keys);

        // The intro stored under the earlier settings is not served after the rescan.
        await server.PostJsonAsync("/api/config", new { scanIntroduction = false });
        await server.PostJsonAsync("/api/scan", new { path = media });
        await server.WaitIdleAsync();

        Assert.Equal(0, (await server.GetJsonAsync(StartedProcess.SegmentsUrl(skipped[0]))).GetArrayLength());
        // After the rescan with intro scanning off, the intro stored earlier for this episode is
        // no longer returned, which leaves only the credits.
        Assert.Equal(["Credits"], ByType(await server.GetJsonAsync(StartedProcess.SegmentsUrl(kept[1]))).Keys);
    }

    [Fact]
    public async Task SegmentsAnswerForClientPathsAndFallBackToThePath()
    {
        var media = TestMedia.TempDir();
        // The episode sits directly in the media root, so its client path is the client prefix
        // plus the file name.
        var chaptered = TestMedia.MakeChapterEpisode(Path.Combine(media, "Chaptered S01E01.mkv"));
        var dataDir = TestMedia.TempDir();
        await using (var server = await StartedProcess.StartServerAsync(dataDir))
        {
            await server.PostJsonAsync("/api/scan/item", new { path = chaptered, wait = true });
            // Maps paths under the client share to the media folder, with a trailing slash on both
            // sides so the joined path keeps its separator.
            await server.PostJsonAsync("/api/kodi/settings", new { pathPrefixClient = "smb://client/share/", pathPrefixServer = media + "/" });
        }

        // After a restart the in-memory index is empty: a metadata miss falls back to the path.
        await using var restarted = await StartedProcess.StartServerAsync(dataDir);
        // The client path is translated through the saved prefix to the server file, so both
        // stored segments are returned even though the metadata matches nothing.
        var segments = await restarted.GetJsonAsync("/api/segments?path=" + Uri.EscapeDataString("smb://client/share/Chaptered S01E01.mkv") + "&series=Chaptered&season=1&episode=1");
        Assert.Equal(2, segments.GetArrayLength());
        // The same metadata without a path finds nothing after the restart.
        Assert.Equal(0, (await restarted.GetJsonAsync("/api/segments?series=Chaptered&season=1&episode=1")).GetArrayLength());
    }
}
