namespace NorveNor.Data;

/// <summary>
/// Kind of media segment.
/// </summary>
public enum AnalysisMode
{
    /// <summary>Opening sequence.</summary>
    Intro,

    /// <summary>End credits.</summary>
    Credits,

    /// <summary>Recap of earlier episodes.</summary>
    Recap,

    /// <summary>Preview of the next episode.</summary>
    Preview,
}

/// <summary>
/// What an analysis does with the segments it finds.
/// </summary>
public enum AnalyzerAction
{
    /// <summary>Store found segments, replacing earlier automatic ones of the same type.</summary>
    Add,
}

/// <summary>
/// Where an episode's chapters were read from.
/// </summary>
public enum ChapterSource
{
    /// <summary>Read from the file by ffprobe.</summary>
    FFprobe,
}

/// <summary>
/// Kind of queued media item.
/// </summary>
public enum QueuedMediaCategory
{
    /// <summary>A TV episode.</summary>
    Episode,
}
