using NorveNor.Data;

namespace NorveNor.FFmpeg;

/// <summary>
/// One command run by the FFmpeg check, with its output.
/// </summary>
/// <param name="Name">What was checked ("version", "muxers").</param>
/// <param name="Output">The command's output.</param>
public sealed record FFmpegCheckOutput(string Name, string Output);

/// <summary>
/// What the last FFmpeg check ran.
/// </summary>
/// <param name="Outputs">The commands' outputs.</param>
public sealed record FFmpegCheckResult(IReadOnlyList<FFmpegCheckOutput> Outputs);

/// <summary>
/// Runs ffmpeg and ffprobe for the analysis passes.
/// </summary>
public interface IFFmpegService
{
    /// <summary>Checks that ffmpeg runs and has the chromaprint muxer.</summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True when usable.</returns>
    Task<bool> CheckFFmpegVersionAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns what the last check ran.</summary>
    /// <returns>The check's outputs.</returns>
    FFmpegCheckResult GetCheckResult();

    /// <summary>Probes a file's duration.</summary>
    /// <param name="path">Media path.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Seconds, or null when it can't be read.</returns>
    Task<double?> ProbeAudioDurationAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Reads a file's chapters.</summary>
    /// <param name="episode">The episode.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Chapters ordered by start.</returns>
    Task<ChapterInfo[]> GetEmbeddedChaptersAsync(QueuedEpisode episode, CancellationToken cancellationToken = default);

    /// <summary>Computes the raw Chromaprint fingerprint of a time range.</summary>
    /// <param name="path">Media path.</param>
    /// <param name="start">Range start in seconds.</param>
    /// <param name="end">Range end in seconds.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Fingerprint points, each about 0.1238 s of audio.</returns>
    Task<uint[]> FingerprintAsync(string path, double start, double end, CancellationToken cancellationToken = default);

    /// <summary>Finds the black frames of a time range.</summary>
    /// <param name="path">Media path.</param>
    /// <param name="start">Range start in seconds.</param>
    /// <param name="end">Range end in seconds.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Times of black frames in seconds, ascending.</returns>
    Task<double[]> DetectBlackFramesAsync(string path, double start, double end, CancellationToken cancellationToken = default);
}
