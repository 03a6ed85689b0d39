namespace NorveNor.Data;

/// <summary>
/// An embedded chapter.
/// </summary>
public sealed class ChapterInfo
{
    /// <summary>Gets or sets the chapter title.</summary>
    public string? Name { get; set; }

    /// <summary>Gets or sets the chapter start, in TimeSpan ticks.</summary>
    public long StartPositionTicks { get; set; }
}
