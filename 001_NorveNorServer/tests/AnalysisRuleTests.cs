/*
 * Calls the analysers' rules directly, without a server, to test four things: the shared-stretch
 * search between two fingerprints, the credits start found from a run of times that reaches the
 * end, chapter matching with its exclusions, and the analysis config hash. Fingerprints are built
 * from seeded random points with a shared stretch copied in. Every run therefore sees the same
 * data, and the expected times are point indices multiplied by Point.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorveNor.Analyzers;
using NorveNor.Analyzers.Credits;
using NorveNor.Configuration;
using NorveNor.Data;
using NorveNor.FFmpeg;
using NorveNor.Helper;

namespace NorveNor.Server.Tests;

/// <summary>The rules the analysis passes rest on.</summary>
public class AnalysisRuleTests
{
    /// <summary>
    /// Seconds per fingerprint point, since the assertions use it to turn point indices into times;
    /// for example, 160 points come to about 19.8 s.
    /// </summary>
    private const double Point = 0.1238;

    private static uint[] RandomPoints(int seed, int count)
    {
        // A fixed seed makes the points repeat from run to run. NextInt64 excludes its upper
        // bound, so values lie in 0 to uint.MaxValue − 1.
        var random = new Random(seed);
        return Enumerable.Range(0, count).Select(_ => (uint)random.NextInt64(0, uint.MaxValue)).ToArray();
    }

    /// <summary>Copies <paramref name="length"/> points of a shared stretch into both fingerprints, flipping a few bits in the second.</summary>
    private static void Share(uint[] first, int firstAt, uint[] second, int secondAt, int length)
    {
        // Seed 99 is used on every call, so two calls write the same shared content.
        var shared = RandomPoints(99, length);
        for (var k = 0; k < length; k++)
        {
            first[firstAt + k] = shared[k];
            // Every third point of the second copy has bits 0 and 2 flipped, so the comparison
            // must tolerate small bit differences instead of needing exact equality.
            second[secondAt + k] = shared[k] ^ (k % 3 == 0 ? 0b101u : 0u);
        }
    }

    [Fact]
    public void FingerprintComparisonFindsTheSharedStretchAtEachEpisodesOwnTime()
    {
        var first = RandomPoints(1, 700);
        var second = RandomPoints(2, 700);
        Share(first, 10, second, 40, 160);
        // Points 80–87 of the first fingerprint are written bitwise inverted into the second at
        // 110–117. This makes an 8-point gap, about 1 s, inside the shared stretch, and the gap
        // must not split it.
        for (var k = 80; k < 88; k++)
        {
            second[40 + k - 10] = ~first[k];
        }

        // The last two arguments act as the shortest and longest accepted stretch in seconds, as
        // the bounds test below shows.
        var stretch = ChromaprintAnalyzer.FindSharedStretch(first, second, 15, 120);

        Assert.NotNull(stretch);
        // The stretch keeps each fingerprint's own offset: points 10 to 170 in the first (1.238 s
        // to 21.046 s) and points 40 to 200 in the second (4.952 s to 24.76 s).
        Assert.Equal(10 * Point, stretch.FirstStart, 3);
        Assert.Equal(170 * Point, stretch.FirstEnd, 3);
        Assert.Equal(40 * Point, stretch.SecondStart, 3);
        Assert.Equal(200 * Point, stretch.SecondEnd, 3);
    }

    [Fact]
    public void FingerprintComparisonKeepsOnlyStretchesWithinTheBoundsAndBreaksAtLongGaps()
    {
        var first = RandomPoints(3, 700);
        var second = RandomPoints(4, 700);
        Share(first, 0, second, 0, 100);

        // The 100 shared points last about 12.4 s. That is too short for the 15–120 bounds and too
        // long for 5–10, but accepted by 5–15.
        Assert.Null(ChromaprintAnalyzer.FindSharedStretch(first, second, 15, 120));
        Assert.Null(ChromaprintAnalyzer.FindSharedStretch(first, second, 5, 10));
        Assert.NotNull(ChromaprintAnalyzer.FindSharedStretch(first, second, 5, 15));

        // Two halves of 10 s apart by 5 s of different audio are two stretches, neither long enough.
        Share(first, 200, second, 200, 81);
        // Each half is 81 points, about 10.03 s long. The 40 points between them, about 4.95 s,
        // break the run instead of being bridged as the 8-point gap was.
        Share(first, 321, second, 321, 81);
        // Neither half reaches 15 s, and the 100-point stretch at the start is still too short, so
        // nothing is returned.
        Assert.Null(ChromaprintAnalyzer.FindSharedStretch(first, second, 15, 120));
    }

    [Fact]
    public void CreditsAreTheBlackRunThatReachesTheEnd()
    {
        // 200 times from 70 to 89.9 s, spaced 0.1 s apart, reaching up to the 90 s end.
        var tail = Enumerable.Range(0, 200).Select(k => 70 + (k * 0.1)).ToList();

        // The isolated times at 10 and 11 s are far from the run, so the run starts at 70.
        Assert.Equal(70, CreditsPass.FindCreditsStart([10, 11, .. tail], 90));
        // The gaps of 2.5 s (66 to 68.5) and 1.5 s (68.5 to 70) are bridged, so the run reaches
        // back to 66.
        Assert.Equal(66, CreditsPass.FindCreditsStart([10, 66, 68.5, .. tail], 90));
        // The 6 s gap from 64 to 70 is not bridged, which places the largest allowed gap somewhere
        // between 2.5 and 6 s.
        Assert.Equal(70, CreditsPass.FindCreditsStart([60, 64, .. tail], 90));
        // A run that stops at 84.9 s does not reach the 90 s end and yields null, as does an empty
        // list.
        Assert.Null(CreditsPass.FindCreditsStart([.. tail.Where(t => t < 85)], 90));
        Assert.Null(CreditsPass.FindCreditsStart([], 90));
    }

    [Fact]
    public async Task ChapterMatchPicksAChapterWithinTheBoundsAndSkipsExcludedEpisodes()
    {
        var storage = new ServerStorage(TestMedia.TempDir(), NullLoggerFactory.Instance);
        // The storage must be initialised before its database is used.
        await storage.InitializeAsync();
        var config = new PluginConfiguration { AnalyzeSeasonZero = false };
        config.PathExclusions.Add("/excluded/");
        ChapterInfo[] chapters =
        [
            new() { Name = "Intro", StartPositionTicks = 0 },
            new() { Name = "Story", StartPositionTicks = TimeSpan.FromSeconds(3).Ticks },
            new() { Name = "OPENING", StartPositionTicks = TimeSpan.FromSeconds(5).Ticks },
            new() { Name = "Story", StartPositionTicks = TimeSpan.FromSeconds(35).Ticks },
            new() { Name = "Ending", StartPositionTicks = TimeSpan.FromSeconds(600).Ticks },
        ];
        QueuedEpisode Episode(string path, int season = 1) => new() { EpisodeId = Guid.NewGuid(), Path = path, SeasonNumber = season, Duration = 640, Chapters = chapters, AnalysisConfigHash = "h" };
        // Episode e is copied with an empty chapter list, d is in season 0, which this config does
        // not analyse, and c sits under the excluded path.
        var episodes = new[] { Episode("/tv/a.mkv"), Episode("/tv/b.mkv"), Episode("/excluded/c.mkv"), Episode("/tv/d.mkv", 0), Episode("/tv/e.mkv") with { Chapters = [] } };
        // Episode b keeps only the Intro chapter at 0 s and the Story chapter at 3 s, so its only
        // intro candidate lasts 3 s.
        episodes[1].Chapters = [.. chapters.Take(2)];
        ChapterAnalyzer Analyzer(bool preferFirstMatch) => new(NullLogger<ChapterAnalyzer>.Instance, new FFmpegService(NullLogger<FFmpegService>.Instance), storage.Database, config, preferFirstMatch, false);

        // The intro analyser prefers the first match and the credits analyser does not. The list
        // returned holds the episodes that chapters could not resolve.
        var unresolved = await Analyzer(true).AnalyzeMediaFiles(episodes, AnalysisMode.Intro, default);
        await Analyzer(false).AnalyzeMediaFiles(episodes, AnalysisMode.Credits, default);

        // The excluded and season-0 episodes are skipped instead of being returned as unresolved.
        // Episode b's 3 s chapter and e's missing chapters leave those two unresolved.
        Assert.Equal(["/tv/b.mkv", "/tv/e.mkv"], unresolved.Select(e => e.Path));
        var segments = await storage.Database.GetSegmentsAsync(episodes[0].EpisodeId, false, default);
        // The Intro chapter at 0–3 s is passed over for the 5–35 s OPENING chapter, even with
        // first-match preference on. Credits run from the Ending chapter at 600 s to the 640 s
        // duration.
        Assert.Equal([(AnalysisMode.Intro, 5.0, 35.0), (AnalysisMode.Credits, 600.0, 640.0)], segments.Select(s => (s.Type, s.StartTicks.ToSeconds(), s.EndTicks.ToSeconds())));
        Assert.Empty(await storage.Database.GetSegmentsAsync(episodes[2].EpisodeId, false, default));
        Assert.Empty(await storage.Database.GetSegmentsAsync(episodes[3].EpisodeId, false, default));

        config.FullLengthChapters = true;
        // With FullLengthChapters on, b's 3 s chapter is accepted, which leaves only the
        // chapterless e unresolved.
        Assert.Equal(["/tv/e.mkv"], (await Analyzer(true).AnalyzeMediaFiles(episodes, AnalysisMode.Intro, default)).Select(e => e.Path));
        // Episode b's intro ends where its Intro chapter ends, at 3 s.
        Assert.Equal(3.0, (await storage.Database.GetSegmentsAsync(episodes[1].EpisodeId, false, default))[0].EndTicks.ToSeconds());
    }

    [Fact]
    public void ConfigHashChangesOnlyWithTheSettingsThatShapeTheMode()
    {
        var config = new PluginConfiguration();
        // All other arguments are fixed, so each assertion varies one input: the mode, whether
        // chapters were used, or an explicit minimum.
        string Hash(AnalysisMode mode, bool chaptersUsed = true, int? minimum = null)
            => ConfigHasher.Analysis(config, mode, AnalyzerAction.Add, true, null, null, minimum, null, null, chaptersUsed, ChapterSource.FFprobe);
        var intro = Hash(AnalysisMode.Intro);
        var credits = Hash(AnalysisMode.Credits);

        Assert.Equal(intro, Hash(AnalysisMode.Intro));
        // An explicit minimum changes the hash even when the config is unchanged.
        Assert.NotEqual(intro, Hash(AnalysisMode.Intro, minimum: 10));
        config.KodiIntroAction = "autoskip";
        // The Kodi intro action does not shape analysis, so the hash stays the same.
        Assert.Equal(intro, Hash(AnalysisMode.Intro));
        config.MinimumIntroDuration = 16;
        Assert.NotEqual(intro, Hash(AnalysisMode.Intro));
        // The intro minimum shapes only intro analysis, so the credits hash stays the same.
        Assert.Equal(credits, Hash(AnalysisMode.Credits));

        var withoutChapters = Hash(AnalysisMode.Credits, chaptersUsed: false);
        config.ChapterAnalyzerEndCreditsPattern = "^credits$";
        Assert.NotEqual(credits, Hash(AnalysisMode.Credits));
        // The credits chapter pattern changes the credits hash only when chapters were used.
        Assert.Equal(withoutChapters, Hash(AnalysisMode.Credits, chaptersUsed: false));
    }
}
