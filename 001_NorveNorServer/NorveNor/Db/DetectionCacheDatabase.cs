using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorveNor.Db;

/// <summary>
/// Stores detection results (fingerprints, black frames) under keys built by the detection cache.
/// </summary>
public sealed class DetectionCacheDatabase(IDbContextFactory<DetectionCacheDbContext> contextFactory, ILogger<DetectionCacheDatabase> logger)
{
    /// <summary>Creates the schema when the database is new.</summary>
    /// <returns>True when the database can be used.</returns>
    public bool TryInitialize()
    {
        try
        {
            using var context = contextFactory.CreateDbContext();
            context.Database.EnsureCreated();
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Detection cache database could not be initialized");
            return false;
        }
    }

    /// <summary>Reads a cached entry.</summary>
    /// <param name="key">Entry key.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The bytes, or null when absent.</returns>
    public async Task<byte[]?> GetAsync(string key, CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entry = await context.Entries.AsNoTracking().FirstOrDefaultAsync(e => e.Key == key, cancellationToken).ConfigureAwait(false);
        return entry?.Data;
    }

    /// <summary>Writes or replaces a cached entry.</summary>
    /// <param name="key">Entry key.</param>
    /// <param name="data">Bytes to store.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task SetAsync(string key, byte[] data, CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entry = await context.Entries.FindAsync([key], cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            context.Entries.Add(new DbCacheEntry { Key = key, Data = data });
        }
        else
        {
            entry.Data = data;
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
