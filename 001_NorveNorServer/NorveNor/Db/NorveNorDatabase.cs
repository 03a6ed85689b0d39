using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorveNor.Data;

namespace NorveNor.Db;

/// <summary>
/// Segment counts of the whole database.
/// </summary>
/// <param name="TotalItems">Items that have segments.</param>
/// <param name="TotalSegments">Segments.</param>
/// <param name="IntroCount">Intro segments.</param>
/// <param name="CreditsCount">Credits segments.</param>
/// <param name="RecapCount">Recap segments.</param>
/// <param name="PreviewCount">Preview segments.</param>
/// <param name="TotalTicks">Summed length of all segments.</param>
public sealed record SegmentStats(int TotalItems, int TotalSegments, int IntroCount, int CreditsCount, int RecapCount, int PreviewCount, long TotalTicks);

/// <summary>
/// Reads and writes segments and analysis marks.
/// </summary>
public sealed class NorveNorDatabase(IDbContextFactory<NorveNorDbContext> contextFactory, ILogger<NorveNorDatabase> logger)
{
    /// <summary>Creates the schema when the database is new; existing data is kept.</summary>
    /// <returns>A task.</returns>
    public async Task InitializeAsync()
    {
        await using var context = await contextFactory.CreateDbContextAsync().ConfigureAwait(false);
        var created = await context.Database.EnsureCreatedAsync().ConfigureAwait(false);
        logger.LogInformation("Segment database ready (created: {Created})", created);
    }

    /// <summary>
    /// Returns an item's segments ordered by start.
    /// </summary>
    /// <param name="itemId">Item id.</param>
    /// <param name="includeOutdated">When false, a segment stored under other settings than the
    /// item's latest analysis of that type is left out.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The segments.</returns>
    public async Task<IReadOnlyList<DbSegment>> GetSegmentsAsync(Guid itemId, bool includeOutdated, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var segments = await context.Segments.AsNoTracking().Where(s => s.ItemId == itemId).ToListAsync(cancellationToken).ConfigureAwait(false);
        if (!includeOutdated)
        {
            var marks = await context.AnalyzedItems.AsNoTracking().Where(a => a.ItemId == itemId)
                .ToDictionaryAsync(a => a.Mode, a => a.AnalysisConfigHash, cancellationToken).ConfigureAwait(false);
            segments.RemoveAll(s => marks.TryGetValue(s.Type, out var hash) && hash != s.AnalysisConfigHash);
        }

        return segments.OrderBy(s => s.StartTicks).ToList();
    }

    /// <summary>
    /// Stores an item's segment of a type, replacing the earlier one of that type.
    /// </summary>
    /// <param name="itemId">Item id.</param>
    /// <param name="type">Segment type.</param>
    /// <param name="startSeconds">Start in seconds.</param>
    /// <param name="endSeconds">End in seconds.</param>
    /// <param name="source">What found it.</param>
    /// <param name="analysisConfigHash">Hash of the settings the analysis ran with.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task SaveSegmentAsync(Guid itemId, AnalysisMode type, double startSeconds, double endSeconds, string source, string analysisConfigHash, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var segment = await context.Segments.FirstOrDefaultAsync(s => s.ItemId == itemId && s.Type == type, cancellationToken).ConfigureAwait(false);
        if (segment is null)
        {
            segment = new DbSegment { Id = Guid.NewGuid(), ItemId = itemId, Type = type };
            context.Segments.Add(segment);
        }

        segment.StartTicks = TimeSpan.FromSeconds(startSeconds).Ticks;
        segment.EndTicks = TimeSpan.FromSeconds(endSeconds).Ticks;
        segment.Source = source;
        segment.AnalysisConfigHash = analysisConfigHash;
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Records that items were analysed for a segment type.</summary>
    /// <param name="mode">Segment type.</param>
    /// <param name="items">Item ids with their files' last-write ticks.</param>
    /// <param name="analysisConfigHash">Hash of the settings the analysis ran with.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task MarkItemsAnalyzedAsync(AnalysisMode mode, IEnumerable<(Guid ItemId, long? FileTicks)> items, string analysisConfigHash, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        foreach (var (itemId, fileTicks) in items)
        {
            var mark = await context.AnalyzedItems.FindAsync([itemId, mode], cancellationToken).ConfigureAwait(false);
            if (mark is null)
            {
                mark = new DbAnalyzedItem { ItemId = itemId, Mode = mode };
                context.AnalyzedItems.Add(mark);
            }

            mark.FileTicks = fileTicks;
            mark.AnalysisConfigHash = analysisConfigHash;
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Counts the stored segments.</summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The counts.</returns>
    public async Task<SegmentStats> GetStatsAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var segments = await context.Segments.AsNoTracking()
            .Select(s => new { s.ItemId, s.Type, Length = s.EndTicks - s.StartTicks })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return new SegmentStats(
            segments.Select(s => s.ItemId).Distinct().Count(),
            segments.Count,
            segments.Count(s => s.Type == AnalysisMode.Intro),
            segments.Count(s => s.Type == AnalysisMode.Credits),
            segments.Count(s => s.Type == AnalysisMode.Recap),
            segments.Count(s => s.Type == AnalysisMode.Preview),
            segments.Sum(s => s.Length));
    }
}
