/*
 * Runs ffmpeg and ffprobe as child processes. Each public method builds an argument list, passes
 * the media path through Resolve, and hands both to RunAsync, which returns the exit code, the
 * stdout text or raw bytes, and the stderr text. Binary paths, path translation, settings and the
 * activity callback come from static properties, so every instance shares them. The duration and
 * chapter probes give null or an empty array when the tool exits non-zero, while fingerprinting
 * and black-frame detection throw.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using NorveNor.Configuration;
using NorveNor.Data;

namespace NorveNor.FFmpeg;

/// <summary>
/// Runs ffmpeg and ffprobe as child processes.
/// </summary>
public sealed partial class FFmpegService(ILogger<FFmpegService> logger) : IFFmpegService
{
    /// <summary>
    /// Holds the outputs of the latest check, so GetCheckResult can show them after a failure.
    /// </summary>
    private FFmpegCheckResult _checkResult = new([]);
    /// <summary>
    /// Once true it stays true, so later checks skip running FFmpeg; a false result is checked
    /// again on the next call.
    /// </summary>
    private bool _valid;

    /// <summary>Gets or sets the ffmpeg binary; ffprobe is taken from beside it. Null takes both from PATH.</summary>
    public static string? CustomFFmpegPath { get; set; }

    /// <summary>Gets or sets the translation each media path passes through before FFmpeg reads it.</summary>
    public static Func<string, string>? PathResolver { get; set; }

    /// <summary>Gets or sets the live configuration the service reads its settings from.</summary>
    public static PluginConfiguration? ConfigOverride { get; set; }

    /// <summary>Gets or sets the receiver of each FFmpeg step, with the file it works on.</summary>
    public static Action<string, string>? ActivityReporter { get; set; }

    private static PluginConfiguration Config => ConfigOverride ?? new PluginConfiguration();

    private static string FFmpegBinary => string.IsNullOrWhiteSpace(CustomFFmpegPath) ? "ffmpeg" : CustomFFmpegPath;

    /// <summary>
    /// ffprobe is looked for beside the custom binary with the same extension, so
    /// "/opt/ff/ffmpeg.exe" gives "/opt/ff/ffprobe.exe".
    /// </summary>
    private static string FFprobeBinary => string.IsNullOrWhiteSpace(CustomFFmpegPath)
        ? "ffprobe"
        : Path.Combine(Path.GetDirectoryName(CustomFFmpegPath) ?? string.Empty, "ffprobe" + Path.GetExtension(CustomFFmpegPath));

    /// <inheritdoc />
    public async Task<bool> CheckFFmpegVersionAsync(CancellationToken cancellationToken = default)
    {
        if (_valid)
        {
            return true;
        }

        try
        {
            var version = await RunAsync(FFmpegBinary, ["-hide_banner", "-version"], cancellationToken).ConfigureAwait(false);
            var muxers = await RunAsync(FFmpegBinary, ["-hide_banner", "-muxers"], cancellationToken).ConfigureAwait(false);
            _checkResult = new([new("version", version.StdOut), new("muxers", muxers.StdOut)]);
            // The spaces around the name keep it from matching a longer muxer name that only
            // contains "chromaprint".
            _valid = version.ExitCode == 0 && muxers.StdOut.Contains(" chromaprint ", StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from this catch so it reaches the caller; a binary that
            // cannot start lands here, and its message stands in for the version output.
            logger.LogWarning(ex, "FFmpeg could not be run from {Path}", FFmpegBinary);
            _checkResult = new([new("version", ex.Message)]);
            _valid = false;
        }

        return _valid;
    }

    /// <inheritdoc />
    public FFmpegCheckResult GetCheckResult() => _checkResult;

    /// <inheritdoc />
    public async Task<double?> ProbeAudioDurationAsync(string path, CancellationToken cancellationToken = default)
    {
        ActivityReporter?.Invoke(path, "Probing duration");
        // With the setting on, ffprobe reports the first audio stream's duration and the
        // container's; with it off, only the container's.
        string[] selection = Config.ProbeAudioDuration
            ? ["-select_streams", "a:0", "-show_entries", "stream=duration:format=duration"]
            : ["-show_entries", "format=duration"];
        var result = await RunAsync(FFprobeBinary, ["-v", "error", .. selection, "-of", "json", Resolve(path)], cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            return null;
        }

        using var json = JsonDocument.Parse(result.StdOut);
        // A stream without its own duration (as in Matroska) falls back to the container's.
        string? text = null;
        if (json.RootElement.TryGetProperty("streams", out var streams) && streams.GetArrayLength() > 0
            && streams[0].TryGetProperty("duration", out var streamDuration))
        {
            text = streamDuration.GetString();
        }

        if (text is null && json.RootElement.TryGetProperty("format", out var format) && format.TryGetProperty("duration", out var formatDuration))
        {
            text = formatDuration.GetString();
        }

        // ffprobe's JSON gives durations as strings; a missing or unparsable value yields null.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? seconds : null;
    }

    /// <inheritdoc />
    public async Task<ChapterInfo[]> GetEmbeddedChaptersAsync(QueuedEpisode episode, CancellationToken cancellationToken = default)
    {
        ActivityReporter?.Invoke(episode.Path, "Reading chapters");
        var result = await RunAsync(FFprobeBinary, ["-v", "error", "-show_chapters", "-of", "json", Resolve(episode.Path)], cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            return [];
        }

        using var json = JsonDocument.Parse(result.StdOut);
        if (!json.RootElement.TryGetProperty("chapters", out var chapters))
        {
            return [];
        }

        // A chapter without a title tag gets a null name, and its start_time string in seconds
        // becomes ticks, so "90.5" gives 905,000,000.
        return chapters.EnumerateArray()
            .Select(c => new ChapterInfo
            {
                Name = c.TryGetProperty("tags", out var tags) && tags.TryGetProperty("title", out var title) ? title.GetString() : null,
                StartPositionTicks = TimeSpan.FromSeconds(double.Parse(c.GetProperty("start_time").GetString()!, CultureInfo.InvariantCulture)).Ticks,
            })
            .OrderBy(c => c.StartPositionTicks)
            .ToArray();
    }

    /// <inheritdoc />
    public async Task<uint[]> FingerprintAsync(string path, double start, double end, CancellationToken cancellationToken = default)
    {
        ActivityReporter?.Invoke(path, "Chromaprint fingerprinting");
        // Putting -ss before -i seeks the input, -t takes the range length, and the first audio
        // stream is mixed to two channels and written to stdout as raw fingerprint data.
        var result = await RunAsync(
            FFmpegBinary,
            ["-hide_banner", "-loglevel", "error", "-ss", Seconds(start), "-i", Resolve(path), "-t", Seconds(end - start), "-map", "0:a:0", "-ac", "2", "-f", "chromaprint", "-fp_format", "raw", "-"],
            cancellationToken,
            binaryOutput: true).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"ffmpeg could not fingerprint {path}: {result.StdErr.Trim()}");
        }

        // The raw output is a run of 32-bit little-endian values, so 1000 bytes give 250 points,
        // and a trailing partial value is dropped.
        var points = new uint[result.Bytes.Length / 4];
        for (var i = 0; i < points.Length; i++)
        {
            points[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(result.Bytes.AsSpan(i * 4));
        }

        return points;
    }

    /// <inheritdoc />
    public async Task<double[]> DetectBlackFramesAsync(string path, double start, double end, CancellationToken cancellationToken = default)
    {
        ActivityReporter?.Invoke(path, "Black frame detection");
        var config = Config;
        var filter = string.Create(CultureInfo.InvariantCulture, $"blackframe=amount={config.BlackFrameMinimumPercentage}:threshold={config.BlackFrameThreshold}");
        // The first video stream is decoded and discarded through the null muxer, with audio,
        // subtitles and data dropped; the only output used is the filter's log lines on stderr.
        var result = await RunAsync(
            FFmpegBinary,
            ["-hide_banner", "-ss", Seconds(start), "-i", Resolve(path), "-t", Seconds(end - start), "-map", "0:v:0", "-an", "-sn", "-dn", "-vf", filter, "-f", "null", "-"],
            cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"ffmpeg could not read the video of {path}");
        }

        // Input seeking starts the output's timestamps at zero, so the range start is added back.
        return BlackFrameTime().Matches(result.StdErr)
            .Select(m => start + double.Parse(m.Groups[1].ValueSpan, CultureInfo.InvariantCulture))
            .Order()
            .ToArray();
    }

    /// <summary>
    /// Captures the t: value, the frame's time in seconds from the start of the output.
    /// </summary>
    [GeneratedRegex(@"\[Parsed_blackframe_\d+ @ [^\]]+\] frame:\d+ pblack:\d+ pts:\S+ t:([0-9.]+)")]
    private static partial Regex BlackFrameTime();

    /// <summary>
    /// Without a resolver, or when it returns null, the path is used unchanged.
    /// </summary>
    private static string Resolve(string path) => PathResolver?.Invoke(path) ?? path;

    /// <summary>
    /// Formats with up to three decimals and a dot, so 12.3456 gives "12.346" and 90 gives "90".
    /// </summary>
    private static string Seconds(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static async Task<ProcessResult> RunAsync(string binary, IEnumerable<string> arguments, CancellationToken cancellationToken, bool binaryOutput = false)
    {
        // Shell execution is off so the streams can be redirected; stdin is redirected only so it
        // can be closed.
        var startInfo = new ProcessStartInfo(binary)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"{binary} did not start");
        // Closing stdin at once gives the child an end of input, so it never waits on a prompt.
        process.StandardInput.Close();
        using var bytes = new MemoryStream();
        // Both output streams are read at the same time as the process runs, so a full pipe cannot
        // stall the child; in binary mode stdout is copied into the memory stream and its text
        // becomes empty.
        var stdOut = binaryOutput
            ? process.StandardOutput.BaseStream.CopyToAsync(bytes, cancellationToken).ContinueWith(_ => string.Empty, TaskScheduler.Default)
            : process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stdErr = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            // In text mode Bytes is empty, since nothing was written to the memory stream.
            return new ProcessResult(process.ExitCode, await stdOut.ConfigureAwait(false), await stdErr.ConfigureAwait(false), bytes.ToArray());
        }
        catch (OperationCanceledException)
        {
            // On cancellation the process and its children are killed before the exception is
            // rethrown, so no FFmpeg process is left running.
            process.Kill(entireProcessTree: true);
            throw;
        }
    }

    private sealed record ProcessResult(int ExitCode, string StdOut, string StdErr, byte[] Bytes);
}
