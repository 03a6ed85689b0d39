using Microsoft.EntityFrameworkCore;
using NorveNor.Data;

namespace NorveNor.Db;

/// <summary>
/// A stored segment of a media item.
/// </summary>
public sealed class DbSegment
{
    /// <summary>Gets or sets the segment id.</summary>
    public Guid Id { get; set; }

    /// <summary>Gets or sets the media item id.</summary>
    public Guid ItemId { get; set; }

    /// <summary>Gets or sets the segment type.</summary>
    public AnalysisMode Type { get; set; }

    /// <summary>Gets or sets the start in ticks.</summary>
    public long StartTicks { get; set; }

    /// <summary>Gets or sets the end in ticks.</summary>
    public long EndTicks { get; set; }

    /// <summary>Gets or sets what found the segment ("Chapter", "Chromaprint", "BlackFrame").</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>Gets or sets the hash of the settings the analysis ran with.</summary>
    public string AnalysisConfigHash { get; set; } = string.Empty;
}

/// <summary>
/// Marks that an item was analysed for a segment type.
/// </summary>
public sealed class DbAnalyzedItem
{
    /// <summary>Gets or sets the media item id.</summary>
    public Guid ItemId { get; set; }

    /// <summary>Gets or sets the segment type analysed.</summary>
    public AnalysisMode Mode { get; set; }

    /// <summary>Gets or sets the file's last-write ticks at analysis time.</summary>
    public long? FileTicks { get; set; }

    /// <summary>Gets or sets the hash of the settings the analysis ran with.</summary>
    public string AnalysisConfigHash { get; set; } = string.Empty;
}

/// <summary>
/// The segment database.
/// </summary>
public sealed class NorveNorDbContext(DbContextOptions<NorveNorDbContext> options) : DbContext(options)
{
    /// <summary>Gets the segments.</summary>
    public DbSet<DbSegment> Segments => Set<DbSegment>();

    /// <summary>Gets the analysis marks.</summary>
    public DbSet<DbAnalyzedItem> AnalyzedItems => Set<DbAnalyzedItem>();

    /// <inheritdoc />
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DbSegment>().HasIndex(s => new { s.ItemId, s.Type }).IsUnique();
        modelBuilder.Entity<DbAnalyzedItem>().HasKey(a => new { a.ItemId, a.Mode });
    }
}

/// <summary>
/// A cached detection result.
/// </summary>
public sealed class DbCacheEntry
{
    /// <summary>Gets or sets the key: kind, path, file stamp and parameters.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Gets or sets the cached bytes.</summary>
    public byte[] Data { get; set; } = [];
}

/// <summary>
/// The detection cache database.
/// </summary>
public sealed class DetectionCacheDbContext(DbContextOptions<DetectionCacheDbContext> options) : DbContext(options)
{
    /// <summary>Gets the cache entries.</summary>
    public DbSet<DbCacheEntry> Entries => Set<DbCacheEntry>();

    /// <inheritdoc />
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DbCacheEntry>().HasKey(e => e.Key);
    }
}
