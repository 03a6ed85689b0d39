/*
 * Runs the HTTP service that analyzes media files for segments and serves the results to Kodi
 * clients and a built-in dashboard. Command-line flags override environment variables for the data
 * directory, FFmpeg path and port. Core services are registered as container singletons. After the
 * build, static FFmpegService hooks are wired to the Kodi bridge, the configuration and the
 * progress tracker. Storage is initialized and Kodi sources are synced before the listeners start.
 * Endpoints share ServerConfigStore.Current, and several of them rewrite a client path prefix to a
 * server prefix before using a path.
 */
using System.Text.Json;
using NorveNor.Configuration;
using NorveNor.Data;
using NorveNor.FFmpeg;
using NorveNor.Server;
using NorveNor.Server.Analysis;
using NorveNor.Server.Configuration;
using NorveNor.Server.Kodi;
using NorveNor.Server.Scanning;
using NorveNor.Server.Logging;
using NorveNor.Server.Models;

public class Program
{
    private static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Both hosting integrations are registered. Each one only changes lifetime and logging
        // behaviour when the process actually runs under that service manager, so one binary works
        // as a console app, a systemd unit or a Windows service.
        builder.Services.AddSystemd();
        builder.Services.AddWindowsService();

        // Environment variables are only defaults here; the flags parsed below replace them. The
        // port has no environment variable and starts at 8037.
        var dataDir = Environment.GetEnvironmentVariable("NORVENOR_DATA_DIR");
        var ffmpegPath = Environment.GetEnvironmentVariable("NORVENOR_FFMPEG_PATH");
        var port = 8037;

        // Each recognised flag consumes the next argument through ++i, so its value is never read
        // as a flag. A flag in the last position has no value and is ignored. When a flag repeats,
        // the last occurrence wins. Unrecognised arguments are skipped here, but they still reach
        // configuration through CreateBuilder(args).
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data-dir" && i + 1 < args.Length)
            {
                dataDir = args[++i];
            }
            else if (args[i] == "--ffmpeg-path" && i + 1 < args.Length)
            {
                ffmpegPath = args[++i];
            }
            else if (args[i] == "--port" && i + 1 < args.Length)
            {
                // An unparseable value is consumed but leaves the port unchanged. For example,
                // "--port abc" keeps 8037.
                if (int.TryParse(args[++i], out var parsedPort))
                {
                    port = parsedPort;
                }
            }
        }

        // Resolve data, database and log paths
        var paths = new ServerPaths(dataDir);
        // This runs before the file logger and storage are created, because both are given paths
        // that come from this object.
        paths.EnsureDirectoriesCreated();

        // Configure custom FFmpeg path override if supplied
        if (!string.IsNullOrWhiteSpace(ffmpegPath))
        {
            // The static override is only set when a non-blank path is given; otherwise
            // FFmpegService keeps its own lookup.
            FFmpegService.CustomFFmpegPath = ffmpegPath;
        }

        // Register file logging provider
        var loggerProvider = new ServerFileLoggerProvider(paths.LogFilePath);
        builder.Logging.AddProvider(loggerProvider);
        // The same provider instance is both a logging sink and a singleton, so /api/logs reads
        // back the exact file this provider writes.
        builder.Services.AddSingleton(loggerProvider);

        // Register paths and configure ASP.NET Core Kestrel listener URL
        builder.Services.AddSingleton(paths);
        // An explicit "urls" setting, which can come from a --urls argument, or ASPNETCORE_URLS
        // takes precedence, and --port is then ignored. Otherwise the service listens on every
        // IPv4 interface at the chosen port.
        if (builder.Configuration["urls"] == null && Environment.GetEnvironmentVariable("ASPNETCORE_URLS") == null)
        {
            builder.WebHost.UseUrls($"http://0.0.0.0:{port}");
        }

        // Register core services as singletons
        builder.Services.AddSingleton<ServerStorage>(sp =>
        {
            var loggerFactory = sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
            // The factory uses the paths instance captured above, which is the same object
            // registered as a singleton.
            return new ServerStorage(paths, loggerFactory);
        });
        // Database and CacheDatabase are handed out from the storage singleton, so every consumer
        // shares the storage's instances. Resolving either one constructs ServerStorage first.
        builder.Services.AddSingleton(sp => sp.GetRequiredService<ServerStorage>().Database);
        builder.Services.AddSingleton(sp => sp.GetRequiredService<ServerStorage>().CacheDatabase);
        builder.Services.AddSingleton<DetectionCacheService>(sp =>
        {
            var storage = sp.GetRequiredService<ServerStorage>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DetectionCacheService>>();
            return new DetectionCacheService(logger, storage.CacheDatabase);
        });

        builder.Services.AddSingleton<NorveNor.Server.Kodi.KodiVfsBridge>();
        builder.Services.AddSingleton<IFFmpegService, FFmpegService>();

        builder.Services.AddSingleton<MediaScanner>();
        builder.Services.AddSingleton<MediaFileIndex>();

        builder.Services.AddSingleton<ServerConfigStore>(sp =>
        {
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ServerConfigStore>>();
            return new ServerConfigStore(paths, logger);
        });
        // The container reads Current once and keeps that object for the rest of the process. If
        // the store later swaps in a new object, consumers of this registration still hold the
        // earlier one.
        builder.Services.AddSingleton(sp => sp.GetRequiredService<ServerConfigStore>().Current);

        builder.Services.AddSingleton<ScanProgressTracker>();
        builder.Services.AddSingleton<StandaloneAnalyzer>();
        builder.Services.AddSingleton<AnalysisQueue>();
        // The hosted service resolves the existing singleton instead of letting AddHostedService
        // create a second instance. This way the background loop and the endpoints that inject
        // AnalysisQueue share one queue.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AnalysisQueue>());

        var app = builder.Build();

        // Shared runtime configurations
        var vfsBridge = app.Services.GetRequiredService<NorveNor.Server.Kodi.KodiVfsBridge>();
        // These static hooks are assigned only after Build because they need container instances.
        // From here on, FFmpegService passes paths through the bridge's BuildVfsUrl and reports
        // activity to the tracker.
        FFmpegService.PathResolver = vfsBridge.BuildVfsUrl;
        FFmpegService.ConfigOverride = app.Services.GetRequiredService<PluginConfiguration>();
        var progressTracker = app.Services.GetRequiredService<ScanProgressTracker>();
        FFmpegService.ActivityReporter = (path, activity) => progressTracker.ReportActivity(path, activity);

        // Perform storage database initialization after container build but before web endpoint listeners start
        using (var scope = app.Services.CreateScope())
        {
            var storage = scope.ServiceProvider.GetRequiredService<ServerStorage>();
            // Storage is awaited before RunAsync, so no request can reach the database before
            // initialization has finished.
            await storage.InitializeAsync().ConfigureAwait(false);

            // Discovery failures are swallowed so that an unreachable Kodi never stops startup. An
            // empty result leaves the stored sources untouched.
            try
            {
                var configStore = scope.ServiceProvider.GetRequiredService<ServerConfigStore>();
                var discovered = await vfsBridge.DiscoverKodiSourcesAsync(CancellationToken.None).ConfigureAwait(false);
                if (discovered.Count > 0)
                {
                    configStore.SyncScanSources(discovered);
                }
            }
            catch { }
        }

        // This endpoint touches no services and answers as long as the process is serving
        // requests.
        app.MapGet("/health", () => Results.Ok(new
        {
            status = "healthy"
        }));

        app.MapGet("/api/status", async (
            ServerStorage storage,
            IFFmpegService ffmpeg,
            AnalysisQueue queue,
            ScanProgressTracker tracker,
            NorveNor.Server.Kodi.KodiVfsBridge kodi,
            CancellationToken ct
        ) =>
        {
            // Every status call runs the FFmpeg version check and pings Kodi, so its latency
            // includes both operations.
            var isValid = await ffmpeg.CheckFFmpegVersionAsync(ct).ConfigureAwait(false);
            var result = ffmpeg.GetCheckResult();
            // The version is the trimmed first line of the output named "version". For example,
            // "line one\nline two" gives "line one". If no output has that name, the result is
            // "unknown".
            var version = result.Outputs.FirstOrDefault(o => o.Name == "version")?.Output.Split('\n')[0].Trim() ?? "unknown";
            var kodiOnline = await kodi.PingAsync(ct).ConfigureAwait(false);
            var snapshot = tracker.GetSnapshot(queue.QueuedCount);

            return Results.Ok(new ServerStatusResponse(
                Status: queue.Status,
                QueuedJobs: queue.QueuedCount,
                DataDirectory: storage.DataDirectory,
                SegmentDatabasePath: storage.SegmentDatabasePath,
                FFmpegVersion: version,
                FFmpegValid: isValid,
                KodiVfsUrl: kodi.BaseUrl,
                KodiVfsConnected: kodiOnline,
                IsScanning: snapshot.IsScanning,
                CurrentFile: snapshot.CurrentFile,
                CurrentStage: snapshot.CurrentStage,
                FileIndex: snapshot.FileIndex,
                TotalFiles: snapshot.TotalFiles
            ));
        });

        // This route and /api/scan/status return the same snapshot, which includes the current
        // queue length.
        app.MapGet("/api/scan/current", (ScanProgressTracker tracker, AnalysisQueue queue) =>
        {
            return Results.Ok(tracker.GetSnapshot(queue.QueuedCount));
        });

        app.MapGet("/api/scan/status", (ScanProgressTracker tracker, AnalysisQueue queue) =>
        {
            return Results.Ok(tracker.GetSnapshot(queue.QueuedCount));
        });

        app.MapGet("/api/segments", async (
            [Microsoft.AspNetCore.Mvc.FromQuery] string? path,
            [Microsoft.AspNetCore.Mvc.FromQuery] string? series,
            [Microsoft.AspNetCore.Mvc.FromQuery] int? season,
            [Microsoft.AspNetCore.Mvc.FromQuery] int? episode,
            MediaFileIndex index,
            ServerStorage storage,
            ServerConfigStore configStore,
            CancellationToken ct
        ) =>
        {
            // At least one of the two selectors is required. When only a series is given, the
            // index resolves it through season and episode.
            if (string.IsNullOrWhiteSpace(path) && string.IsNullOrWhiteSpace(series))
            {
                return Results.BadRequest(new { error = "Either 'path' or 'series' must be provided." });
            }

            var lookupPath = path;
            var config = configStore.Current;
            if (!string.IsNullOrEmpty(lookupPath)
                && !string.IsNullOrEmpty(config.KodiPathPrefixClient)
                && !string.IsNullOrEmpty(config.KodiPathPrefixServer)
                && lookupPath.StartsWith(config.KodiPathPrefixClient, StringComparison.OrdinalIgnoreCase))
            {
                lookupPath = config.KodiPathPrefixServer
                             + lookupPath.Substring(config.KodiPathPrefixClient.Length);
            }

            // Only items registered in the index can be found, so a file that was never scanned or
            // registered returns 404 even if segments exist for it.
            if (!index.TryResolve(lookupPath, series, season, episode, out var itemId))
            {
                return Results.NotFound(new { error = "Media item not found in index." });
            }

            var segments = await storage.Database.GetSegmentsAsync(itemId, false, ct).ConfigureAwait(false);
            // Start and end ticks are converted to seconds, and the enum values are sent as their
            // names.
            var responses = segments.Select(s => new SegmentResponse(
                s.Id,
                s.Type.ToString(),
                s.StartTicks.ToSeconds(),
                s.EndTicks.ToSeconds(),
                s.Source.ToString()
            )).ToList();

            return Results.Ok(responses);
        });

        // The handler is stored in a variable so that the same logic can be mapped to both
        // /api/scan and /api/scan/start.
        var scanEndpoint = (
            [Microsoft.AspNetCore.Mvc.FromBody] ScanRequest? request,
            AnalysisQueue queue,
            ServerConfigStore configStore
        ) =>
        {
            if (request == null || string.IsNullOrWhiteSpace(request.Path))
            {
                return Results.BadRequest(new { error = "Valid directory or network share path is required." });
            }

            var requestPath = request.Path;
            var config = configStore.Current;
            if (!string.IsNullOrEmpty(config.KodiPathPrefixClient)
                && !string.IsNullOrEmpty(config.KodiPathPrefixServer)
                && requestPath.StartsWith(config.KodiPathPrefixClient, StringComparison.OrdinalIgnoreCase))
            {
                requestPath = config.KodiPathPrefixServer
                              + requestPath.Substring(config.KodiPathPrefixClient.Length);
            }

            // A path passes this check when it is an existing local directory or contains "://".
            // URL-style paths are enqueued without any existence check.
            if (!Directory.Exists(requestPath) && !requestPath.Contains("://"))
            {
                return Results.BadRequest(new { error = "Valid directory or network share path is required." });
            }

            queue.Enqueue(requestPath, request.ExportEdl);
            // The 202 response points the client at the status route, where progress can be
            // polled.
            return Results.Accepted("/api/scan/status", new { message = "Scan enqueued", path = requestPath });
        };

        app.MapPost("/api/scan", scanEndpoint);
        app.MapPost("/api/scan/start", scanEndpoint);

        app.MapPost("/api/scan/item", async (
            [Microsoft.AspNetCore.Mvc.FromBody] ScanItemRequest? request,
            MediaScanner scanner,
            MediaFileIndex fileIndex,
            StandaloneAnalyzer analyzer,
            AnalysisQueue queue,
            ServerStorage storage,
            ServerConfigStore configStore,
            CancellationToken ct
        ) =>
        {
            if (request == null || string.IsNullOrWhiteSpace(request.Path))
            {
                return Results.BadRequest(new { error = "Path is required." });
            }

            var itemPath = request.Path;
            var config = configStore.Current;
            if (!string.IsNullOrEmpty(config.KodiPathPrefixClient)
                && !string.IsNullOrEmpty(config.KodiPathPrefixServer)
                && itemPath.StartsWith(config.KodiPathPrefixClient, StringComparison.OrdinalIgnoreCase))
            {
                itemPath = config.KodiPathPrefixServer
                           + itemPath.Substring(config.KodiPathPrefixClient.Length);
            }

            var series = request.Series;
            // Season and episode default to 1 and the title to empty. When no series is supplied,
            // values parsed from the file name replace all of these.
            var season = request.Season ?? 1;
            var episode = request.Episode ?? 1;
            var title = request.Title ?? string.Empty;

            if (string.IsNullOrWhiteSpace(series))
            {
                if (scanner.TryParseEpisode(itemPath, out var parsed) && parsed != null)
                {
                    series = parsed.SeriesName;
                    season = parsed.SeasonNumber;
                    episode = parsed.EpisodeNumber;
                    title = parsed.Title;
                }
                else
                {
                    // When parsing fails, the file name without its extension becomes the series,
                    // and season and episode keep the request values or 1.
                    series = Path.GetFileNameWithoutExtension(itemPath);
                }
            }

            var parsedEpisode = new ParsedEpisodeInfo(itemPath, series, season, episode, title);
            // Registering the item lets /api/segments resolve it later by path or by series,
            // season and episode.
            fileIndex.Register(parsedEpisode);

            // Find sibling episodes in the same directory to provide volume context for chromaprint comparison
            // Path.GetDirectoryName would collapse the "//" of a network URL.
            var itemDir = itemPath.Contains("://") ? itemPath.Substring(0, itemPath.LastIndexOf('/')) : Path.GetDirectoryName(itemPath);
            // When GetDirectoryName yields null or empty but the path still contains '/', the text
            // before the last '/' is used instead.
            if (string.IsNullOrEmpty(itemDir) && itemPath.Contains('/'))
            {
                itemDir = itemPath.Substring(0, itemPath.LastIndexOf('/'));
            }

            // The batch starts as the single requested item and is only replaced when the
            // directory scan finds a wider season.
            IReadOnlyList<ParsedEpisodeInfo> batch = [parsedEpisode];
            if (!string.IsNullOrEmpty(itemDir))
            {
                try
                {
                    var siblings = await scanner.ScanDirectoryAsync(itemDir, ct).ConfigureAwait(false);
                    var seasonSiblings = siblings
                        .Where(e => e.SeriesName.Equals(series, StringComparison.OrdinalIgnoreCase) &&
                                    e.SeasonNumber == season)
                        .ToList();

                    // Siblings are used only when more than one file matches the same series
                    // (case-insensitively) and season. They are also registered so they can be
                    // looked up later. Any scan failure is swallowed and leaves the single-item
                    // batch in place.
                    if (seasonSiblings.Count > 1)
                    {
                        batch = seasonSiblings;
                        foreach (var sib in seasonSiblings)
                        {
                            fileIndex.Register(sib);
                        }
                    }
                }
                catch { }
            }

            // With Wait, analysis runs inside the request, and the segments are read back using an
            // ID derived directly from the path rather than from an index lookup.
            if (request.Wait)
            {
                await analyzer.AnalyzeSeasonAsync(batch, request.ExportEdl, ct).ConfigureAwait(false);

                var itemId = ItemIdGenerator.FromPath(itemPath);
                var segments = await storage.Database.GetSegmentsAsync(itemId, false, ct).ConfigureAwait(false);
                var responses = segments.Select(s => new SegmentResponse(
                    s.Id,
                    s.Type.ToString(),
                    s.StartTicks.ToSeconds(),
                    s.EndTicks.ToSeconds(),
                    s.Source.ToString()
                )).ToList();

                return Results.Ok(new ScanItemResponse(
                    Path: itemPath,
                    Series: series,
                    Season: season,
                    Episode: episode,
                    Segments: responses,
                    Message: $"Analysis complete. Found {responses.Count} segment(s)."
                ));
            }

            // Without Wait, the whole batch is queued and the response has an empty segment list
            // and status 202.
            queue.Enqueue(itemPath, request.ExportEdl, batch);

            return Results.Accepted("/api/scan/status", new ScanItemResponse(
                Path: itemPath,
                Series: series,
                Season: season,
                Episode: episode,
                Segments: Array.Empty<SegmentResponse>(),
                Message: "Analysis enqueued."
            ));
        });

        app.MapPost("/api/scan/stop", (AnalysisQueue queue) =>
        {
            // The message and flag depend only on whether StopScan reported an active scan.
            var stopped = queue.StopScan();
            return Results.Ok(new StopScanResponse(
                Message: stopped ? "Scan stopped and queue cleared." : "No active scan was running.",
                Stopped: stopped
            ));
        });

        app.MapGet("/api/logs", (
            [Microsoft.AspNetCore.Mvc.FromQuery] int? lines,
            [Microsoft.AspNetCore.Mvc.FromQuery] bool? raw,
            ServerFileLoggerProvider loggerProvider
        ) =>
        {
            var maxLines = lines ?? 100;
            // The line count defaults to 100 and is clamped to 1 through 1000. For example, 5000
            // becomes 1000 and 0 becomes 1.
            maxLines = Math.Clamp(maxLines, 1, 1000);
            var recentLines = loggerProvider.ReadRecentLines(maxLines);

            // Raw mode joins the lines with the platform newline as plain text. Otherwise the
            // response is JSON that adds the count and the log file path.
            if (raw == true)
            {
                return Results.Text(string.Join(Environment.NewLine, recentLines), "text/plain; charset=utf-8");
            }
            else
            {
                return Results.Ok(new ServerLogsResponse(recentLines, recentLines.Count, loggerProvider.LogPath));
            }
        });

        app.MapGet("/api/stats", async (ServerStorage storage, MediaFileIndex index, CancellationToken ct) =>
        {
            var dbStats = await storage.Database.GetStatsAsync(ct).ConfigureAwait(false);
            var totalSeconds = dbStats.TotalTicks.ToSeconds();
            var timeSpan = TimeSpan.FromSeconds(totalSeconds);
            // TotalHours keeps days folded into hours. For example, 3725 seconds gives "1h 02m
            // 05s", 90000 seconds gives "25h 00m 00s", and 125 seconds gives "2m 05s".
            var formatted = timeSpan.TotalHours >= 1
                ? $"{(int)timeSpan.TotalHours}h {timeSpan.Minutes:D2}m {timeSpan.Seconds:D2}s"
                : $"{timeSpan.Minutes}m {timeSpan.Seconds:D2}s";

            // Count distinct series names from the indexed seasons, case-insensitively.
            var distinctSeries = index.GetAllBySeason()
                .Select(g => g.Key.Item1)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

            // When the index yields no series but the database reports items, the series count is
            // raised to 1 so it never shows zero alongside stored items.
            if (distinctSeries == 0 && dbStats.TotalItems > 0)
            {
                distinctSeries = 1;
            }

            return Results.Ok(new ServerStatsResponse(
                distinctSeries,
                dbStats.TotalItems,
                dbStats.TotalSegments,
                dbStats.IntroCount,
                dbStats.CreditsCount,
                dbStats.RecapCount,
                dbStats.PreviewCount,
                totalSeconds,
                formatted
            ));
        });

        app.MapGet("/api/config", (ServerConfigStore configStore) =>
        {
            return Results.Ok(configStore.Current);
        });

        app.MapPost("/api/config", ([Microsoft.AspNetCore.Mvc.FromBody] System.Text.Json.JsonElement payload, ServerConfigStore configStore) =>
        {
            // The raw JSON element is passed to the store, and the response is whatever Current
            // holds after the update.
            configStore.UpdateFromJson(payload);
            return Results.Ok(configStore.Current);
        });

        app.MapPost("/api/config/reset", (ServerConfigStore configStore) =>
        {
            return Results.Ok(configStore.Reset());
        });

        // Listing sources first tries a fresh Kodi discovery. Failures are swallowed, so the
        // stored list is returned either way.
        app.MapGet("/api/sources", async (ServerConfigStore configStore, NorveNor.Server.Kodi.KodiVfsBridge kodiBridge, CancellationToken cancellationToken) =>
        {
            try
            {
                var discovered = await kodiBridge.DiscoverKodiSourcesAsync(cancellationToken).ConfigureAwait(false);
                if (discovered.Count > 0)
                {
                    configStore.SyncScanSources(discovered);
                }
            }
            catch { }
            return Results.Ok(configStore.GetScanSources());
        });

        app.MapPost("/api/sources", ([Microsoft.AspNetCore.Mvc.FromBody] ScanSourceRequest? request, ServerConfigStore configStore) =>
        {
            if (string.IsNullOrWhiteSpace(request?.Path))
            {
                return Results.BadRequest(new { error = "Path is required." });
            }

            // The name defaults to empty and enabled defaults to true. The content type is passed
            // on as given, including null.
            configStore.SetScanSource(request.Name ?? string.Empty, request.Path, request.Enabled ?? true, request.ContentType);
            return Results.Ok(configStore.GetScanSources());
        });

        app.MapPost("/api/sources/sync", ([Microsoft.AspNetCore.Mvc.FromBody] SyncSourcesRequest? request, ServerConfigStore configStore) =>
        {
            // A null body syncs an empty list, and entries with blank paths are dropped. Unlike
            // the single-source route, Enabled defaults to false here, the content type defaults
            // to "tvshows", and every entry is marked as a Kodi source.
            var syncDtos = (request?.Sources ?? Array.Empty<ScanSourceRequest>())
                .Where(s => !string.IsNullOrWhiteSpace(s.Path))
                .Select(s => new NorveNor.Data.ScanSource(
                    Name: s.Name ?? string.Empty,
                    Path: s.Path,
                    Enabled: s.Enabled ?? false,
                    ContentType: s.ContentType ?? "tvshows",
                    IsKodiSource: true
                ));
            return Results.Ok(configStore.SyncScanSources(syncDtos));
        });

        app.MapDelete("/api/sources", ([Microsoft.AspNetCore.Mvc.FromQuery] string path, ServerConfigStore configStore) =>
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return Results.BadRequest(new { error = "Path query parameter is required." });
            }

            var sources = configStore.GetScanSources();
            // The path is matched case-insensitively. Kodi-marked sources are refused so that a
            // later sync cannot bring them back unexpectedly; the client is told to disable them
            // instead.
            var target = sources.FirstOrDefault(s => string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase));
            if (target != null && target.IsKodiSource)
            {
                return Results.BadRequest(new { error = "Kodi sources cannot be deleted from the server, only disabled." });
            }

            var removed = configStore.RemoveScanSource(path);
            return Results.Ok(new { path, removed });
        });

        app.MapGet("/api/kodi/settings", (ServerConfigStore configStore) =>
        {
            var cfg = configStore.Current;
            return Results.Ok(new KodiSettingsDto(
                IntroAction: cfg.KodiIntroAction,
                CreditsAction: cfg.KodiCreditsAction,
                CreditsPromptDuration: cfg.KodiCreditsPromptDuration,
                PathPrefixClient: cfg.KodiPathPrefixClient,
                PathPrefixServer: cfg.KodiPathPrefixServer
            ));
        });

        // This is a partial update. Blank action strings and non-positive durations leave the
        // current values unchanged. The prefixes change whenever they are non-null, so an empty
        // string clears one and turns off the path rewrite in the scan and segment endpoints.
        app.MapPost("/api/kodi/settings", ([Microsoft.AspNetCore.Mvc.FromBody] KodiSettingsDto? settings, ServerConfigStore configStore) =>
        {
            if (settings == null)
            {
                return Results.BadRequest(new { error = "Settings payload is required." });
            }

            var cfg = configStore.Current;
            if (!string.IsNullOrWhiteSpace(settings.IntroAction))
            {
                cfg.KodiIntroAction = settings.IntroAction;
            }
            if (!string.IsNullOrWhiteSpace(settings.CreditsAction))
            {
                cfg.KodiCreditsAction = settings.CreditsAction;
            }
            if (settings.CreditsPromptDuration > 0)
            {
                cfg.KodiCreditsPromptDuration = settings.CreditsPromptDuration;
            }
            if (settings.PathPrefixClient != null)
            {
                cfg.KodiPathPrefixClient = settings.PathPrefixClient;
            }
            if (settings.PathPrefixServer != null)
            {
                cfg.KodiPathPrefixServer = settings.PathPrefixServer;
            }

            // The setters above change the live Current object in place, so Save persists those
            // changes and later requests see them without reloading.
            configStore.Save();
            return Results.Ok(new KodiSettingsDto(
                cfg.KodiIntroAction,
                cfg.KodiCreditsAction,
                cfg.KodiCreditsPromptDuration,
                cfg.KodiPathPrefixClient,
                cfg.KodiPathPrefixServer
            ));
        });

        // Both routes return the same embedded page, and the font and script it uses are served
        // from embedded bytes below.
        app.MapGet("/", () => Results.Content(NorveNor.Server.Web.DashboardPage.GetHtml(), "text/html"));
        app.MapGet("/settings", () => Results.Content(NorveNor.Server.Web.DashboardPage.GetHtml(), "text/html"));
        app.MapGet("/fonts/inter.woff2", () => Results.Bytes(NorveNor.Server.Web.DashboardPage.GetFontBytes(), "font/woff2"));
        app.MapGet("/js/alpine.min.js", () => Results.Bytes(NorveNor.Server.Web.DashboardPage.GetAlpineBytes(), "application/javascript"));

        // This call blocks until the host shuts down, and the hosted analysis queue runs alongside
        // request handling until then.
        await app.RunAsync().ConfigureAwait(false);
    }
}
