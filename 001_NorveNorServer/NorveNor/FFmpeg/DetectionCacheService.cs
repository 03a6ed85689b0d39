using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using NorveNor.Db;

namespace NorveNor.FFmpeg;

/// <summary>
/// Keeps fingerprints and black-frame times in the cache database. An entry's key holds the
/// local file's size and last-write time, so a changed file never gets a stale entry; paths that
/// are not local files are not cached.
/// </summary>
public sealed class DetectionCacheService(ILogger<DetectionCacheService> logger, DetectionCacheDatabase database)
{
    /// <summary>Returns the cached fingerprint of a time range, or computes and caches it.</summary>
    /// <param name="path">Media path.</param>
    /// <param name="start">Range start in seconds.</param>
    /// <param name="end">Range end in seconds.</param>
    /// <param name="compute">Runs FFmpeg when nothing is cached.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Fingerprint points.</returns>
    public Task<uint[]> GetFingerprintAsync(string path, double start, double end, Func<Task<uint[]>> compute, CancellationToken cancellationToken)
        => GetOrAddAsync(string.Create(CultureInfo.InvariantCulture, $"fingerprint|{start:F3}|{end:F3}"), path, compute, cancellationToken);

    /// <summary>Returns the cached black-frame times of a time range, or computes and caches them.</summary>
    /// <param name="path">Media path.</param>
    /// <param name="start">Range start in seconds.</param>
    /// <param name="end">Range end in seconds.</param>
    /// <param name="amount">Percent of dark pixels of a black frame.</param>
    /// <param name="threshold">Luma below which a pixel is dark.</param>
    /// <param name="compute">Runs FFmpeg when nothing is cached.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Black frame times in seconds.</returns>
    public Task<double[]> GetBlackFramesAsync(string path, double start, double end, int amount, int threshold, Func<Task<double[]>> compute, CancellationToken cancellationToken)
        => GetOrAddAsync(string.Create(CultureInfo.InvariantCulture, $"blackframes|{start:F3}|{end:F3}|{amount}|{threshold}"), path, compute, cancellationToken);

    private async Task<T[]> GetOrAddAsync<T>(string kind, string path, Func<Task<T[]>> compute, CancellationToken cancellationToken)
        where T : unmanaged
    {
        var file = new FileInfo(path);
        if (path.Contains("://", StringComparison.Ordinal) || !file.Exists)
        {
            return await compute().ConfigureAwait(false);
        }

        var key = $"{kind}|{file.FullName}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
        var cached = await database.GetAsync(key, cancellationToken).ConfigureAwait(false);
        if (cached is not null)
        {
            logger.LogDebug("Detection cache hit for {Key}", key);
            return MemoryMarshal.Cast<byte, T>(cached).ToArray();
        }

        var result = await compute().ConfigureAwait(false);
        await database.SetAsync(key, MemoryMarshal.AsBytes(result.AsSpan()).ToArray(), cancellationToken).ConfigureAwait(false);
        return result;
    }
}
