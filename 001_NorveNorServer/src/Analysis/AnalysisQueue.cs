/*
 * Runs queued folder scans one at a time on a background loop. Enqueue writes jobs to an unbounded
 * channel and raises a counter. ExecuteAsync reads each job, takes the episode list from the job
 * or from MediaScanner, registers every episode in MediaFileIndex, and passes each series-season
 * group to StandaloneAnalyzer. The status string, queued count, scanning flag and the running
 * job's cancellation source are shared with StopScan under one lock. StopScan cancels the running
 * job and empties the channel, and jobs report their start and their Idle, Stopped or Error
 * outcome to ScanProgressTracker.
 */
namespace NorveNor.Server.Analysis;

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NorveNor.Server.Scanning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Background service that listens for incoming scan jobs, parses directories
/// using MediaScanner, and performs standalone intro detection.
/// </summary>
public sealed class AnalysisQueue : BackgroundService
{
    private readonly MediaScanner _scanner;
    private readonly MediaFileIndex _fileIndex;
    private readonly StandaloneAnalyzer _analyzer;
    private readonly ScanProgressTracker _progressTracker;
    private readonly ILogger<AnalysisQueue> _logger;
    
    /// <summary>
    /// Unbounded, so TryWrite in Enqueue never fails for lack of room. SingleReader matches the one
    /// ExecuteAsync loop, while any thread may write.
    /// </summary>
    private readonly Channel<ScanJob> _channel;
    private readonly System.Threading.Lock _lock = new();
    
    private string _currentStatus = "Idle";
    /// <summary>
    /// Counts jobs written but not yet dequeued: Enqueue adds one, each read subtracts one, and
    /// StopScan resets it to zero.
    /// </summary>
    private int _queuedCount;
    private bool _isScanning;
    /// <summary>
    /// Cancellation source of the job in progress, set by ExecuteAsync and cancelled by StopScan;
    /// null between jobs.
    /// </summary>
    private CancellationTokenSource? _activeJobCts;

    public AnalysisQueue(
        MediaScanner scanner,
        MediaFileIndex fileIndex,
        StandaloneAnalyzer analyzer,
        ScanProgressTracker progressTracker,
        ILogger<AnalysisQueue> logger)
    {
        _scanner         = scanner;
        _fileIndex       = fileIndex;
        _analyzer        = analyzer;
        _progressTracker = progressTracker;
        _logger          = logger;
        
        _channel = Channel.CreateUnbounded<ScanJob>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
    }

    /// <summary>Gets the current status string.</summary>
    public string Status
    {
        get
        {
            lock (_lock)
            {
                return _currentStatus;
            }
        }
        private set
        {
            lock (_lock)
            {
                _currentStatus = value;
            }
        }
    }

    /// <summary>Gets the number of items waiting in the queue.</summary>
    public int QueuedCount
    {
        get
        {
            lock (_lock)
            {
                return _queuedCount;
            }
        }
    }

    /// <summary>Gets a value indicating whether a scan is currently active.</summary>
    public bool IsScanning
    {
        get
        {
            lock (_lock)
            {
                return _isScanning;
            }
        }
    }

    /// <summary>
    /// Enqueues a directory for scanning and intro detection, or, with <paramref name="episodes"/>,
    /// those episodes of one season in place of the directory scan.
    /// </summary>
    public void Enqueue(string folderPath, bool exportEdl = false, IReadOnlyList<ParsedEpisodeInfo>? episodes = null)
    {
        lock (_lock)
        {
            // Raised before the write, so the reader's decrement for this job can never run first.
            _queuedCount++;
        }

        _channel.Writer.TryWrite(new ScanJob(folderPath, exportEdl, episodes));
        _logger.LogInformation("Enqueued scan for {Path}", folderPath);
    }

    /// <summary>Aborts the currently active scan and drains all pending queued scans.</summary>
    public bool StopScan()
    {
        lock (_lock)
        {
            // Returns false when nothing runs and nothing waits, so callers can tell a no-op from
            // a real stop.
            if (!_isScanning && _queuedCount == 0)
            {
                return false;
            }

            _logger.LogInformation(">>> Stopping active scan and draining pending queue...");

            try
            {
                // Cancels the linked token, which ends the running job at its next token check.
                // The catch covers a source already disposed by the job's using.
                _activeJobCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Ignore if already disposed
            }

            // Drain all pending jobs from the channel
            while (_channel.Reader.TryRead(out _))
            {
                // Discarded
            }

            _queuedCount = 0;
            // Clearing the flag is what lets ExecuteAsync notice a stop that arrived before it
            // stored its source.
            _isScanning = false;
            _currentStatus = "Stopped";
            _progressTracker.FinishScan("Stopped");

            return true;
        }
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("NorveNor background analysis service started");

        while (!stoppingToken.IsCancellationRequested)
        {
            ScanJob job;
            try
            {
                job = await _channel.Reader.ReadAsync(stoppingToken).ConfigureAwait(false);
                lock (_lock)
                {
                    // Math.Max keeps the count from going negative. For example, Enqueue raises it
                    // to 1, StopScan sets 0 and drains before the write lands, and this read would
                    // otherwise give -1.
                    _queuedCount = Math.Max(0, _queuedCount - 1);
                    _isScanning = true;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Linked to stoppingToken, so host shutdown and StopScan cancel the same token given
            // to the scanner and analyzer. It is disposed by using at the end of each iteration.
            using var jobCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            lock (_lock)
            {
                _activeJobCts = jobCts;
                // A stop that came between the dequeue and this point found no source to cancel.
                if (!_isScanning)
                {
                    jobCts.Cancel();
                }
            }

            try
            {
                Status = $"Scanning: {job.FolderPath}";
                _progressTracker.StartScan(job.FolderPath);

                // 1. Scan directory
                var episodes = job.Episodes ?? await _scanner.ScanDirectoryAsync(job.FolderPath, jobCts.Token).ConfigureAwait(false);
                // Episodes given with the job skip the directory scan. Every episode is registered
                // before any analysis starts.
                foreach (var ep in episodes)
                {
                    _fileIndex.Register(ep);
                }

                // 2. Group by season
                var seasons = episodes.GroupBy(e => (e.SeriesName, e.SeasonNumber)).ToList();
                // Groups are keyed by series name and season number, so two series that both have
                // season 1 become separate groups.
                _logger.LogInformation(
                    "Found {EpCount} episodes across {SeasonCount} seasons in {Path}",
                    episodes.Count,
                    seasons.Count,
                    job.FolderPath);

                var index = 1;
                foreach (var season in seasons)
                {
                    // Checked per season, so a stop between seasons ends the job before the next
                    // analysis begins.
                    jobCts.Token.ThrowIfCancellationRequested();

                    // Example: the second of three groups, for series Show season 1, shows
                    // "Analyzing season 2/3: Show S1".
                    Status = $"Analyzing season {index}/{seasons.Count}: {season.Key.SeriesName} S{season.Key.SeasonNumber}";
                    
                    // Analyze the season
                    await _analyzer.AnalyzeSeasonAsync(
                        [.. season],
                        job.ExportEdl,
                        jobCts.Token).ConfigureAwait(false);
                    
                    index++;
                }

                _progressTracker.FinishScan("Idle");
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
            {
                // Reached only when the host is still running, that is, after StopScan. A shutdown
                // cancellation matches neither catch, so it runs the finally and leaves
                // ExecuteAsync.
                _logger.LogInformation(">>> Scan for {Path} was stopped by user request", job.FolderPath);
                _progressTracker.FinishScan("Stopped");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other failure is logged and reported, and the loop moves on to the next job.
                _logger.LogError(ex, "Error processing scan job for {Path}", job.FolderPath);
                _progressTracker.FinishScan("Error");
            }
            finally
            {
                lock (_lock)
                {
                    // Cleared under the lock, so once this runs StopScan finds no source to cancel
                    // before using disposes it.
                    _activeJobCts = null;
                    _isScanning = false;
                    // Status returns to Idle after every job, including one stopped by StopScan,
                    // which had set it to Stopped.
                    Status = "Idle";
                }
            }
        }

        _logger.LogInformation("NorveNor background analysis service stopped");
    }

    /// <summary>Represents a directory scan job, or a season's given episodes.</summary>
    private sealed record ScanJob(string FolderPath, bool ExportEdl, IReadOnlyList<ParsedEpisodeInfo>? Episodes);
}
