using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using NorveNor.Configuration;
using NorveNor.Data;

namespace NorveNor.Helper;

/// <summary>
/// Short, stable hashes of the settings that shape an analysis result.
/// </summary>
public static class ConfigHasher
{
    /// <summary>
    /// Hashes the settings that shape <paramref name="mode"/>'s result together with the
    /// arguments; an argument that is given counts, one that is null does not.
    /// </summary>
    /// <param name="config">Settings.</param>
    /// <param name="mode">Segment type analysed.</param>
    /// <param name="action">What is done with found segments.</param>
    /// <param name="ffmpegValid">Whether FFmpeg passes were available.</param>
    /// <param name="fingerprintStart">Start of the analysed window, in seconds, when fixed.</param>
    /// <param name="fingerprintEnd">End of the analysed window, in seconds, when fixed.</param>
    /// <param name="minimumDuration">Shortest segment, in seconds, when it overrides the setting.</param>
    /// <param name="maximumDuration">Longest segment, in seconds, when it overrides the setting.</param>
    /// <param name="chapterPattern">Chapter title pattern, when it overrides the setting.</param>
    /// <param name="chaptersUsed">Whether chapter titles are tried; the chapter settings count only then.</param>
    /// <param name="chapterSource">Where chapters are read from.</param>
    /// <returns>Sixteen hex digits.</returns>
    public static string Analysis(
        PluginConfiguration config,
        AnalysisMode mode,
        AnalyzerAction action,
        bool ffmpegValid,
        double? fingerprintStart,
        double? fingerprintEnd,
        int? minimumDuration,
        int? maximumDuration,
        string? chapterPattern,
        bool chaptersUsed,
        ChapterSource chapterSource)
    {
        var parts = new List<object?> { mode, action, ffmpegValid, config.ProbeAudioDuration };
        parts.AddRange(mode switch
        {
            AnalysisMode.Intro => [config.ScanIntroduction, config.MinimumIntroDuration, config.MaximumIntroDuration, config.AnalysisPercent, config.AnalysisLengthLimit, config.ChapterAnalyzerIntroductionPattern],
            AnalysisMode.Credits => [config.ScanCredits, config.MinimumCreditsDuration, config.MaximumCreditsDuration, config.BlackFrameMinimumPercentage, config.BlackFrameThreshold, config.ChapterAnalyzerEndCreditsPattern],
            AnalysisMode.Recap => [config.ScanRecap, config.MinimumRecapDuration, config.MaximumRecapDuration, config.ChapterAnalyzerRecapPattern],
            _ => [config.ScanPreview, config.ChapterAnalyzerPreviewPattern],
        });

        if (!chaptersUsed)
        {
            // The chapter pattern is the last setting added above.
            parts.RemoveAt(parts.Count - 1);
        }

        parts.AddRange([chaptersUsed, chaptersUsed ? config.FullLengthChapters : null, chapterSource]);
        parts.AddRange([fingerprintStart, fingerprintEnd, minimumDuration, maximumDuration, chapterPattern]);

        var text = string.Join('|', parts.Select(p => p is null ? "-" : Convert.ToString(p, CultureInfo.InvariantCulture)));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 8);
    }
}
