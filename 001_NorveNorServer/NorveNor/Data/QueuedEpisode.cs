namespace NorveNor.Data;

/// <summary>
/// An episode prepared for analysis: its identity, probed duration, chapters and the time windows
/// that the fingerprint and black-frame passes read.
/// </summary>
public sealed record QueuedEpisode
{
    /// <summary>Gets or sets the episode id.</summary>
    public Guid EpisodeId { get; set; }

    /// <summary>Gets or sets the season id.</summary>
    public Guid SeasonId { get; set; }

    /// <summary>Gets or sets the series id.</summary>
    public Guid SeriesId { get; set; }

    /// <summary>Gets or sets the episode title.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Gets or sets the series name.</summary>
    public string SeriesName { get; set; } = string.Empty;

    /// <summary>Gets or sets the season number.</summary>
    public int SeasonNumber { get; set; }

    /// <summary>Gets or sets the episode number.</summary>
    public int EpisodeNumber { get; set; }

    /// <summary>Gets or sets the media path (local path or network URL).</summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>Gets or sets the duration in seconds.</summary>
    public double Duration { get; set; }

    /// <summary>Gets or sets the embedded chapters, ordered by start.</summary>
    public IReadOnlyList<ChapterInfo> Chapters { get; set; } = [];

    /// <summary>Gets or sets where the chapters were read from.</summary>
    public ChapterSource ChaptersSource { get; set; }

    /// <summary>Gets or sets the media category.</summary>
    public QueuedMediaCategory Category { get; set; }

    /// <summary>Gets or sets the end, in seconds, of the audio fingerprinted for the intro.</summary>
    public double IntroFingerprintEnd { get; set; }

    /// <summary>Gets or sets the start, in seconds, of the window searched for credits.</summary>
    public double CreditsFingerprintStart { get; set; }

    /// <summary>Gets or sets the end, in seconds, of the window searched for credits.</summary>
    public double CreditsFingerprintEnd { get; set; }

    /// <summary>Gets or sets the hash of the settings the intro analysis ran with.</summary>
    public string AnalysisConfigHash { get; set; } = string.Empty;
}
