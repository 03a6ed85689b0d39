using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using NorveNor.Data;

namespace NorveNor.Configuration;

/// <summary>
/// The settings shown by the dashboard and stored in config/config.json. Scalars are bool, int,
/// double or string; collections are get-only and filled in place.
/// </summary>
public sealed class PluginConfiguration
{
    /// <summary>Gets or sets a value indicating whether new episodes are analysed automatically.</summary>
    public bool AutoDetectIntros { get; set; } = true;

    /// <summary>Gets or sets a value indicating whether season 0 (specials) is analysed.</summary>
    public bool AnalyzeSeasonZero { get; set; } = true;

    /// <summary>Gets or sets a value indicating whether settled seasons are analysed again.</summary>
    public bool ReanalyzeSettledSeasons { get; set; } = true;

    /// <summary>Gets or sets the hours after which a season counts as settled.</summary>
    public int SettledSeasonDelayHours { get; set; } = 48;

    /// <summary>Gets or sets a value indicating whether settled seasons use a fingerprint consensus.</summary>
    public bool UseSettledSeasonChromaprintConsensus { get; set; } = true;

    /// <summary>Gets or sets the number of episodes of the settled-season consensus.</summary>
    public int SettledSeasonChromaprintConsensusEpisodes { get; set; } = 8;

    /// <summary>Gets or sets the number of episodes probed at once.</summary>
    public int MaxParallelism { get; set; } = 2;

    /// <summary>Gets or sets a value indicating whether intros are searched.</summary>
    public bool ScanIntroduction { get; set; } = true;

    /// <summary>Gets or sets a value indicating whether end credits are searched.</summary>
    public bool ScanCredits { get; set; } = true;

    /// <summary>Gets or sets a value indicating whether recaps are searched.</summary>
    public bool ScanRecap { get; set; } = true;

    /// <summary>Gets or sets a value indicating whether previews are searched.</summary>
    public bool ScanPreview { get; set; } = true;

    /// <summary>Gets or sets a value indicating whether commercials are searched.</summary>
    public bool ScanCommercial { get; set; }

    /// <summary>Gets the series names that are never analysed (case is ignored).</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Collection<string> SeriesExclusions { get; } = [];

    /// <summary>Gets the movie names that are never analysed.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Collection<string> MovieExclusions { get; } = [];

    /// <summary>Gets the path prefixes under which nothing is analysed.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Collection<string> PathExclusions { get; } = [];

    /// <summary>Gets the scan sources.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Collection<ScanSource> ScanSources { get; } = [];

    /// <summary>Gets or sets the share of an episode (percent) searched for the intro.</summary>
    public int AnalysisPercent { get; set; } = 25;

    /// <summary>Gets or sets the most minutes searched for the intro.</summary>
    public int AnalysisLengthLimit { get; set; } = 10;

    /// <summary>Gets or sets how a season's first episode is treated ("Analyze", "Ignore", "IgnoreAnime").</summary>
    public string FirstEpisodeIntroMode { get; set; } = "Analyze";

    /// <summary>Gets or sets a value indicating whether audio fingerprints are preferred.</summary>
    public bool PreferChromaprint { get; set; } = true;

    /// <summary>Gets or sets a value indicating whether the duration is the first audio stream's rather than the container's.</summary>
    public bool ProbeAudioDuration { get; set; } = true;

    /// <summary>Gets or sets the preferred audio language.</summary>
    public string PreferredAudioLanguage { get; set; } = string.Empty;

    /// <summary>Gets or sets a value indicating whether the audio stream with most channels is preferred.</summary>
    public bool PreferAudioStreamWithMostChannels { get; set; }

    /// <summary>Gets or sets the shortest intro, in seconds.</summary>
    public int MinimumIntroDuration { get; set; } = 15;

    /// <summary>Gets or sets the longest intro, in seconds.</summary>
    public int MaximumIntroDuration { get; set; } = 120;

    /// <summary>Gets or sets the shortest credits, in seconds.</summary>
    public int MinimumCreditsDuration { get; set; } = 20;

    /// <summary>Gets or sets the longest credits, in seconds.</summary>
    public int MaximumCreditsDuration { get; set; } = 300;

    /// <summary>Gets or sets a value indicating whether the credits boundary is refined.</summary>
    public bool RefineCreditsBoundary { get; set; } = true;

    /// <summary>Gets or sets a value indicating whether credits over video are searched.</summary>
    public bool DetectNonBlackCredits { get; set; }

    /// <summary>Gets or sets the shortest recap, in seconds.</summary>
    public int MinimumRecapDuration { get; set; } = 10;

    /// <summary>Gets or sets the longest recap, in seconds.</summary>
    public int MaximumRecapDuration { get; set; } = 120;

    /// <summary>Gets or sets a value indicating whether an anime preview follows the credits.</summary>
    public bool AnimePreviewFromCreditsEnd { get; set; }

    /// <summary>Gets or sets a value indicating whether subtitles find recaps.</summary>
    public bool EnableSubtitleRecapDetection { get; set; }

    /// <summary>Gets or sets a value indicating whether subtitles find previews.</summary>
    public bool EnableSubtitlePreviewDetection { get; set; }

    /// <summary>Gets or sets a value indicating whether a matching chapter is kept whatever its length.</summary>
    public bool FullLengthChapters { get; set; }

    /// <summary>Gets or sets a value indicating whether sponsor chapters are detected.</summary>
    public bool EnableSponsorBlockChapterDetection { get; set; }

    /// <summary>Gets or sets a value indicating whether embedded chapters feed the analysis.</summary>
    public bool UseEmbeddedChaptersForAnalysis { get; set; }

    /// <summary>Gets or sets the pattern of intro chapter titles.</summary>
    public string ChapterAnalyzerIntroductionPattern { get; set; } =
        @"^\s*(intro(duction)?|opening( (credits|theme|titles?))?|op|main titles?|title sequence|theme song)\b";

    /// <summary>Gets or sets the pattern of end-credits chapter titles.</summary>
    public string ChapterAnalyzerEndCreditsPattern { get; set; } =
        @"^\s*(end(ing)?( credits| titles)?|credits|closing( credits)?|ed|outro)\b";

    /// <summary>Gets or sets the pattern of recap chapter titles.</summary>
    public string ChapterAnalyzerRecapPattern { get; set; } =
        @"^\s*(recap|previously( on)?|last time|story so far)\b";

    /// <summary>Gets or sets the pattern of preview chapter titles.</summary>
    public string ChapterAnalyzerPreviewPattern { get; set; } =
        @"^\s*(preview|next (time|episode|week)|coming up|sneak peek)\b";

    /// <summary>Gets or sets the pattern of commercial chapter titles.</summary>
    public string ChapterAnalyzerCommercialPattern { get; set; } =
        @"^\s*(commercial|advert(isement)?s?|ad break|sponsor(ed)?( segment)?)\b";

    /// <summary>Gets or sets a value indicating whether the legacy black-frame analyzer is used.</summary>
    public bool UseLegacyBlackFrameAnalyzer { get; set; }

    /// <summary>Gets or sets the percent of a frame's pixels that must be dark for a black frame.</summary>
    public int BlackFrameMinimumPercentage { get; set; } = 95;

    /// <summary>Gets or sets the luma below which a pixel counts as dark.</summary>
    public int BlackFrameThreshold { get; set; } = 28;

    /// <summary>Gets or sets a value indicating whether intro ends move to silence.</summary>
    public bool AdjustIntroBasedOnSilence { get; set; }

    /// <summary>Gets or sets a value indicating whether boundaries snap to keyframes.</summary>
    public bool SnapToKeyframe { get; set; }

    /// <summary>Gets or sets what the Kodi add-on does at an intro ("prompt", "autoskip", "disabled").</summary>
    public string KodiIntroAction { get; set; } = "prompt";

    /// <summary>Gets or sets what the Kodi add-on does at the credits ("prompt", "autoskip", "nextEpisode", "disabled").</summary>
    public string KodiCreditsAction { get; set; } = "prompt";

    /// <summary>Gets or sets how long the credits prompt shows, in seconds.</summary>
    public int KodiCreditsPromptDuration { get; set; } = 10;

    /// <summary>Gets or sets the path prefix as Kodi (the client) sees it.</summary>
    public string KodiPathPrefixClient { get; set; } = string.Empty;

    /// <summary>Gets or sets the path prefix as this server sees it.</summary>
    public string KodiPathPrefixServer { get; set; } = string.Empty;

    /// <summary>
    /// Tells whether the passes may analyse an episode: its series is not excluded (case is
    /// ignored), its path starts with no excluded prefix, and it is not of season 0 unless
    /// <see cref="AnalyzeSeasonZero"/> is on.
    /// </summary>
    /// <param name="episode">The episode.</param>
    /// <returns>True when the episode may be analysed.</returns>
    public bool ShouldAnalyze(QueuedEpisode episode)
    {
        return !SeriesExclusions.Contains(episode.SeriesName, StringComparer.OrdinalIgnoreCase)
            && !PathExclusions.Any(p => !string.IsNullOrWhiteSpace(p) && episode.Path.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            && (AnalyzeSeasonZero || episode.SeasonNumber != 0);
    }

    /// <summary>
    /// Puts the current default back where a file written by an older version holds a value this
    /// version can't use: a blank chapter pattern or Kodi action, a non-positive duration or
    /// parallelism.
    /// </summary>
    public void UpgradeLegacyDefaults()
    {
        var defaults = new PluginConfiguration();
        foreach (var property in typeof(PluginConfiguration).GetProperties())
        {
            if (!property.CanWrite)
            {
                continue;
            }

            var name = property.Name;
            var value = property.GetValue(this);
            var unusable = property.PropertyType == typeof(string)
                ? string.IsNullOrWhiteSpace((string?)value) && (name.StartsWith("ChapterAnalyzer", StringComparison.Ordinal) || name.EndsWith("Action", StringComparison.Ordinal))
                : value is int number && number <= 0 && (name.Contains("Duration", StringComparison.Ordinal) || name is nameof(MaxParallelism) or nameof(AnalysisLengthLimit));

            if (unusable)
            {
                property.SetValue(this, property.GetValue(defaults));
            }
        }
    }
}
