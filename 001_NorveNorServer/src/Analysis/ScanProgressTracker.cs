using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace NorveNor.Server.Analysis;

/// <summary>
/// Snapshot of the current analysis state for diagnostics endpoints.
/// </summary>
public sealed record ScanProgressSnapshot(
    bool IsScanning,
    string Status,
    string? CurrentFolder,
    string? CurrentFile,
    string? CurrentSeries,
    int? CurrentSeason,
    int? CurrentEpisode,
    string CurrentStage,
    int FileIndex,
    int TotalFiles,
    int QueuedJobs,
    IReadOnlyList<string> RecentlyScannedFiles
);

/// <summary>
/// Tracks the progress of the background analysis tasks.
/// </summary>
public sealed class ScanProgressTracker
{
    private readonly Microsoft.Extensions.Logging.ILogger<ScanProgressTracker> _logger;
    private bool _isScanning;
    private string? _currentFolder;
    private string? _currentFile;
    private string? _currentSeries;
    private int? _currentSeason;
    private int? _currentEpisode;
    private string _currentStage = "Idle";
    private int _fileIndex;
    private int _totalFiles;

    /// <summary>
    /// One lock guards every mutable field, including the recent list. Every read and write goes
    /// through it.
    /// </summary>
    private readonly System.Threading.Lock _lock = new();
    private readonly List<string> _recentlyScanned = new();

    private const int MaxRecentFiles = 20;

    public ScanProgressTracker(Microsoft.Extensions.Logging.ILogger<ScanProgressTracker> logger)
    {
        _logger = logger;
    }

    /// <summary>Gets a value indicating whether an analysis task is currently running.</summary>
    public bool IsScanning
    {
        get
        {
            using (_lock.EnterScope())
            {
                return _isScanning;
            }
        }
    }

    /// <summary>Starts a new analysis task for the given folder.</summary>
    /// <param name="folderPath">The analysis target folder path.</param>
    public void StartScan(string folderPath)
    {
        // All fields are reset in one locked block so a concurrent snapshot never mixes the
        // previous scan's file details with the new folder. The recently scanned list is kept
        // across scans.
        using (_lock.EnterScope())
        {
            _isScanning = true;
            _currentFolder = folderPath;
            _currentFile = null;
            _currentSeries = null;
            _currentSeason = null;
            _currentEpisode = null;
            _currentStage = "Discovering files";
            _fileIndex = 0;
            _totalFiles = 0;
        }

        // Logging happens outside the lock so slow log sinks never block readers of the snapshot.
        _logger.LogInformation(">>> Started scanning media folder/share: {Path}", folderPath);
    }

    /// <summary>Updates the analysis state for a specific file currently being analyzed.</summary>
    /// <param name="filePath">Absolute file path being analyzed.</param>
    /// <param name="series">Series name, when resolved.</param>
    /// <param name="season">Season number, when resolved.</param>
    /// <param name="episode">Episode number, when resolved.</param>
    /// <param name="stage">Current analysis stage description.</param>
    /// <param name="index">Index of the current file within the task.</param>
    /// <param name="total">Total number of files to analyze.</param>
    public void UpdateFile(
        string filePath,
        string? series,
        int? season,
        int? episode,
        string stage,
        int index,
        int total
    )
    {
        using (_lock.EnterScope())
        {
            _currentFile = filePath;
            _currentSeries = series;
            _currentSeason = season;
            _currentEpisode = episode;
            _currentStage = stage;
            _fileIndex = index;
            _totalFiles = total;
        }

        // The progress prefix is omitted when total is zero or negative. Index 3 of total 10 logs
        // "[3/10] ".
        string progress = total > 0 ? $"[{index}/{total}] " : string.Empty;
        // The episode tag needs both numbers; season 1, episode 5 gives " (S01E05)". D2 pads to at
        // least two digits and does not truncate larger values.
        string epSuffix =
            season.HasValue && episode.HasValue
                ? $" (S{season.Value:D2}E{episode.Value:D2})"
                : string.Empty;
        // The episode tag is only shown together with a non-blank series name.
        string showPrefix =
            !string.IsNullOrWhiteSpace(series) ? series + epSuffix + ": " : string.Empty;
        _logger.LogInformation(
            ">>> Scanning file {Progress}{Show}{File} | Stage: {Stage}",
            progress,
            showPrefix,
            filePath,
            stage
        );
    }

    /// <summary>Reports granular sub-step activity for a file.</summary>
    /// <param name="filePath">Absolute path of the file currently being analyzed.</param>
    /// <param name="activity">Short human-readable description of the current sub-step.</param>
    public void ReportActivity(string filePath, string activity)
    {
        using (_lock.EnterScope())
        {
            // Activity reports replace the file and stage but keep series, season, episode and
            // index from the last UpdateFile.
            _currentFile = filePath;
            _currentStage = activity;
        }

        _logger.LogInformation(">>> [{Activity}] {File}", activity, filePath);
    }

    /// <summary>Updates the granular analysis sub-stage text.</summary>
    /// <param name="stage">Stage string to display.</param>
    public void UpdateStage(string stage)
    {
        using (_lock.EnterScope())
        {
            _currentStage = stage;
        }

        _logger.LogInformation(">>> Analysis stage updated: {Stage}", stage);
    }

    /// <summary>Marks a file as fully processed and registers it as a recently completed task.</summary>
    /// <param name="filePath">The completed file path.</param>
    /// <param name="segmentCount">Number of segments found (-1 = unknown).</param>
    public void CompleteFile(string filePath, int segmentCount = -1)
    {
        using (_lock.EnterScope())
        {
            // Newest first: index 0 is always the most recent completion. One insert can exceed
            // the cap by at most one, so removing the last entry keeps the list at MaxRecentFiles
            // (20); the 21st-oldest file drops out.
            _recentlyScanned.Insert(0, filePath);
            if (_recentlyScanned.Count > MaxRecentFiles)
            {
                _recentlyScanned.RemoveAt(_recentlyScanned.Count - 1);
            }
        }

        // A negative count means the number of segments is unknown, so the count is left out of
        // the log.
        if (segmentCount >= 0)
        {
            _logger.LogInformation(
                ">>> Completed analysis for file: {File} (found {Count} segment(s))",
                filePath,
                segmentCount
            );
        }
        else
        {
            _logger.LogInformation(">>> Completed analysis for file: {File}", filePath);
        }
    }

    /// <summary>Finalizes a completed analysis task.</summary>
    /// <param name="finalStatus">Final status text shown once the task has ended.</param>
    public void FinishScan(string finalStatus = "Idle")
    {
        string? folder;
        using (_lock.EnterScope())
        {
            // The folder is captured before it is cleared so the log line after the lock can still
            // name it. It falls back to "Unknown" when no scan was started.
            folder = _currentFolder;
            _isScanning = false;
            _currentFolder = null;
            _currentFile = null;
            _currentSeries = null;
            _currentSeason = null;
            _currentEpisode = null;
            // The final status goes into the stage field because GetSnapshot shows the bare stage
            // as Status once scanning is false.
            _currentStage = finalStatus;
            _fileIndex = 0;
            _totalFiles = 0;
        }

        _logger.LogInformation(
            ">>> Finished scanning media folder/share: {Path} ({Status})",
            folder ?? "Unknown",
            finalStatus
        );
    }

    /// <summary>Returns a thread-safe snapshot of the current analysis state.</summary>
    /// <param name="queuedJobs">Number of remaining jobs in the sequential analysis queue.</param>
    public ScanProgressSnapshot GetSnapshot(int queuedJobs)
    {
        using (_lock.EnterScope())
        {
            // With a file set while scanning, e.g. stage "Fingerprinting" and "/tv/a.mkv", the
            // status reads "Scanning: Fingerprinting - a.mkv". Without a file it reads "Scanning:
            // Fingerprinting". When idle it is the bare stage, which FinishScan sets to the final
            // status.
            string statusText =
                _isScanning && !string.IsNullOrWhiteSpace(_currentFile)
                    ? $"Scanning: {_currentStage} - {System.IO.Path.GetFileName(_currentFile)}"
                : _isScanning ? $"Scanning: {_currentStage}"
                : _currentStage;

            return new ScanProgressSnapshot(
                IsScanning: _isScanning,
                Status: statusText,
                CurrentFolder: _currentFolder,
                CurrentFile: _currentFile,
                CurrentSeries: _currentSeries,
                CurrentSeason: _currentSeason,
                CurrentEpisode: _currentEpisode,
                CurrentStage: _currentStage,
                FileIndex: _fileIndex,
                TotalFiles: _totalFiles,
                QueuedJobs: queuedJobs,
                RecentlyScannedFiles: _recentlyScanned.ToList()
            );
        }
    }
}
