using System.Collections.Generic;

namespace NorveNor.Server.Models;

/// <summary>
/// Server status response.
/// </summary>
public sealed record ServerStatusResponse(
    string Status,
    int QueuedJobs,
    string DataDirectory,
    string SegmentDatabasePath,
    string FFmpegVersion,
    bool FFmpegValid,
    string? KodiVfsUrl = null,
    bool KodiVfsConnected = false,
    bool IsScanning = false,
    string? CurrentFile = null,
    string? CurrentStage = null,
    int? FileIndex = null,
    int? TotalFiles = null);

/// <summary>
/// Scan directory request.
/// </summary>
public sealed record ScanRequest(
    string? Path = null,
    bool ExportEdl = false);

/// <summary>
/// Stop scanner response.
/// </summary>
public sealed record StopScanResponse(string Message, bool Stopped);

/// <summary>
/// Server logs response.
/// </summary>
public sealed record ServerLogsResponse(
    IReadOnlyList<string> Lines,
    int TotalLines,
    string LogPath);

/// <summary>
/// Scan a specific media item.
/// </summary>
public sealed record ScanItemRequest(
    string Path,
    string? Series = null,
    int? Season = null,
    int? Episode = null,
    string? Title = null,
    bool ExportEdl = false,
    bool Wait = true);

/// <summary>
/// Library statistics response.
/// </summary>
public sealed record ServerStatsResponse(
    int TotalSeries,
    int TotalEpisodes,
    int TotalSegments,
    int IntroCount,
    int CreditsCount,
    int RecapCount,
    int PreviewCount,
    double TotalSkippedSeconds,
    string FormattedSkippedTime);

/// <summary>
/// Result of a single media item scan.
/// </summary>
public sealed record ScanItemResponse(
    string Path,
    string Series,
    int Season,
    int Episode,
    IReadOnlyList<SegmentResponse> Segments,
    string Message);

/// <summary>
/// Add or update a scan source.
/// </summary>
public sealed record ScanSourceRequest(
    string Path,
    string? Name = null,
    bool? Enabled = null,
    string? ContentType = null);

/// <summary>
/// Scan sources to merge into the configuration.
/// </summary>
public sealed record SyncSourcesRequest(IReadOnlyList<ScanSourceRequest>? Sources);

/// <summary>
/// Kodi add-on playback actions and path prefixes.
/// </summary>
public sealed record KodiSettingsDto(
    string? IntroAction,
    string? CreditsAction,
    int CreditsPromptDuration,
    string? PathPrefixClient,
    string? PathPrefixServer);
