/*
 * Connects the server to a local or remote Kodi instance through its JSON-RPC HTTP endpoint and
 * rewrites network media paths into URLs on Kodi's /vfs/ web route. Connection settings come, in
 * order of preference, from configuration keys, then environment variables, then Kodi's own
 * guisettings.xml, then built-in defaults. Episode discovery asks the indexed video library first
 * and crawls folders with Files.GetDirectory only when the library yields nothing. Source
 * discovery takes sources from Files.GetSources or else sources.xml, then labels each as tvshows
 * or movies using the MyVideos SQLite database, the library listings or name keywords. Every RPC
 * call goes through one shared HttpClient that carries a fixed Basic auth header.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using NorveNor.Server.Scanning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NorveNor.Server.Kodi;

/// <summary>
/// Kodi Native Bridge Logic: Discovers remote/network media via Kodi's JSON-RPC API.
/// Integrates remote files (SMB/NFS/HTTP) directly into FFmpeg using Kodi's VFS loopback web server.
/// </summary>
public sealed class KodiVfsBridge : IDisposable
{
    private readonly ILogger<KodiVfsBridge> _logger;
    /// <summary>
    /// One client serves every request; its 15 second timeout and its Authorization header are set
    /// once in the constructor and are never changed afterwards.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Initializes a new instance of the <see cref="KodiVfsBridge"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="configuration">Configuration containing kodi-url, kodi-user, and kodi-pass.</param>
    public KodiVfsBridge(ILogger<KodiVfsBridge> logger, IConfiguration configuration)
    {
        _logger = logger;

        // Reads Kodi's settings file before looking at configuration, so the values it finds serve
        // only as fallbacks when configuration and environment give nothing.
        var (kodiPort, kodiUser, kodiPass) = TryDetectKodiGuiSettings();

        // Because of '??', a key that is present but blank in configuration hides the environment
        // variable; the IsNullOrWhiteSpace checks below then fall through to the detected or
        // default value.
        var baseUrl = configuration["kodi-url"] ?? Environment.GetEnvironmentVariable("NORVENOR_KODI_URL");
        var username = configuration["kodi-user"] ?? Environment.GetEnvironmentVariable("NORVENOR_KODI_USER");
        var password = configuration["kodi-pass"] ?? Environment.GetEnvironmentVariable("NORVENOR_KODI_PASS");

        var resolvedPort = kodiPort > 0 ? kodiPort : 8080;
        BaseUrl = !string.IsNullOrWhiteSpace(baseUrl) ? baseUrl.TrimEnd('/') : $"http://127.0.0.1:{resolvedPort}";
        // A settings file can supply an empty username element, which yields an empty Username
        // here; in that case no auth header is sent and BuildVfsUrl adds no credentials.
        Username = !string.IsNullOrWhiteSpace(username) ? username : (kodiUser ?? "kodi");
        Password = !string.IsNullOrWhiteSpace(password) ? password : (kodiPass ?? "kodi");

        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        if (!string.IsNullOrEmpty(Username))
        {
            // Basic auth encodes "user:password" as UTF-8 and then Base64; with the defaults this
            // is the encoding of "kodi:kodi".
            var authBytes = Encoding.UTF8.GetBytes($"{Username}:{Password}");
            _httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));
        }

        _logger.LogInformation("Kodi VFS Bridge initialized. BaseUrl: {Url}, Username: {User}", BaseUrl, Username);
    }

    /// <summary>Gets the Kodi HTTP web server BaseUrl.</summary>
    public string BaseUrl { get; }

    /// <summary>Gets the Kodi web server Username.</summary>
    public string Username { get; }

    /// <summary>Gets the Kodi web server Password.</summary>
    public string Password { get; }

    /// <summary>
    /// Translates a physical or network media path into a Kodi-served HTTP VFS URL.
    /// </summary>
    /// <param name="mediaPath">Physical file or network URL path (e.g., smb://server/share/video.mkv).</param>
    /// <returns>Absolute Kodi VFS web URL supporting Basic HTTP authentication.</returns>
    public string BuildVfsUrl(string mediaPath)
    {
        // Null, empty or blank input is returned as it came, so callers may receive null back.
        if (string.IsNullOrWhiteSpace(mediaPath)) return mediaPath;

        if (!mediaPath.Contains("://") ||
            mediaPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            mediaPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return mediaPath;
        }

        try
        {
            var encodedPath = Uri.EscapeDataString(mediaPath);
            var baseUri = new Uri(BaseUrl);
            // Credentials are escaped separately, so a ':' or '@' in the password cannot split the
            // userinfo part of the URL.
            var authPart = !string.IsNullOrEmpty(Username)
                ? $"{Uri.EscapeDataString(Username)}:{Uri.EscapeDataString(Password)}@"
                : string.Empty;

            return $"{baseUri.Scheme}://{authPart}{baseUri.Authority}/vfs/{encodedPath}";
        }
        catch (Exception ex)
        {
            // A BaseUrl that cannot be parsed as a Uri ends up here, and the caller receives the
            // original path instead of an exception.
            _logger.LogWarning(ex, "Failed to build Kodi VFS URL for {Path}", mediaPath);
            return mediaPath;
        }
    }

    /// <summary>
    /// Queries Kodi's JSON-RPC API to discover and parse episodes under the specified folder path.
    /// </summary>
    /// <param name="folderPath">The folder path to scan (e.g. smb://server/share/Series).</param>
    /// <param name="scanner">MediaScanner used to parse basenames into structured metadata.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A collection of parsed episode info objects.</returns>
    public async Task<IReadOnlyList<ParsedEpisodeInfo>> DiscoverEpisodesAsync(string folderPath, MediaScanner scanner, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Discovering episodes from Kodi for network folder: {Path}", folderPath);

        // 1) First, query Kodi's indexed VideoLibrary
        var libraryEpisodes = await QueryLibraryEpisodesAsync(folderPath, cancellationToken).ConfigureAwait(false);
        // The crawl is skipped whenever the library returns at least one episode, so files under
        // the folder that Kodi never indexed are not added on that path.
        if (libraryEpisodes.Count > 0)
        {
            _logger.LogInformation("Found {Count} episodes in Kodi VideoLibrary matching {Path}", libraryEpisodes.Count, folderPath);
            return libraryEpisodes;
        }

        // 2) Fallback to Files.GetDirectory crawl
        _logger.LogInformation("No indexed episodes in Kodi VideoLibrary for {Path}. Falling back to Kodi Files.GetDirectory crawl...", folderPath);
        // The recursive crawl fills this single list in place, and its count after the call is the
        // number of files that were recognised as episodes.
        var crawledEpisodes = new List<ParsedEpisodeInfo>();
        // The crawl starts at depth 0 with a limit of 10, so the folder itself and up to ten
        // levels of subfolders are listed.
        await CrawlDirectoryAsync(folderPath, scanner, crawledEpisodes, 0, 10, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Crawled {Count} video files in {Path} via Kodi VFS", crawledEpisodes.Count, folderPath);

        return crawledEpisodes;
    }

    /// <summary>
    /// Attempts to verify that the Kodi JSON-RPC API is online and responsive.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if Kodi JSON-RPC is reachable, otherwise false.</returns>
    public async Task<bool> PingAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Ping is the lightest RPC Kodi offers; the bridge counts as reachable only when the
            // result string equals "pong".
            var rpcRequest = new
            {
                jsonrpc = "2.0",
                method = "JSONRPC.Ping",
                id = 1
            };

            using var response = await SendJsonRpcAsync(rpcRequest, cancellationToken).ConfigureAwait(false);
            // A non-success HTTP status gives a null document here, so both an error status and a
            // missing result lead to false rather than an exception.
            if (response != null && response.RootElement.TryGetProperty("result", out var resultElement))
            {
                return resultElement.GetString() == "pong";
            }
        }
        catch (Exception ex)
        {
            // Every failure, including timeout and cancellation, is logged at debug level and
            // reported only as false.
            _logger.LogDebug(ex, "Kodi JSON-RPC ping failed");
        }

        return false;
    }

    /// <summary>
    /// Returns Kodi's own show, season and episode metadata for library entries whose path starts
    /// with the folder, so the filename parser is not involved.
    /// </summary>
    private async Task<IReadOnlyList<ParsedEpisodeInfo>> QueryLibraryEpisodesAsync(string folderPath, CancellationToken cancellationToken)
    {
        // The folder ends in exactly one '/', so the "startswith" filter does not also match
        // sibling folders that share the prefix, such as "Series" and "Series2".
        var normalizedPath = folderPath.TrimEnd('/') + "/";

        // The anonymous object is serialised as-is; "@params" and "@operator" use C# verbatim
        // identifiers, so the JSON names come out as "params" and "operator".
        var rpcRequestPayload = new
        {
            jsonrpc = "2.0",
            method = "VideoLibrary.GetEpisodes",
            @params = new
            {
                properties = new[] { "file", "showtitle", "season", "episode", "title" },
                filter = new
                {
                    field = "path",
                    @operator = "startswith",
                    value = normalizedPath
                }
            },
            id = 1
        };

        try
        {
            using var response = await SendJsonRpcAsync(rpcRequestPayload, cancellationToken).ConfigureAwait(false);
            if (response != null && response.RootElement.TryGetProperty("result", out var resultElement) &&
                resultElement.TryGetProperty("episodes", out var episodesArray))
            {
                var parsedList = new List<ParsedEpisodeInfo>();
                foreach (var item in episodesArray.EnumerateArray())
                {
                    // Entries with no usable file path are skipped, since a path is needed to
                    // build a ParsedEpisodeInfo.
                    var filePath = item.TryGetProperty("file", out var f) ? f.GetString() : null;
                    if (string.IsNullOrWhiteSpace(filePath)) continue;

                    var show = item.TryGetProperty("showtitle", out var s) ? (s.GetString() ?? string.Empty) : string.Empty;
                    // Missing season or episode numbers default to 1, unlike the crawl, which
                    // treats missing values as unknown.
                    var season = item.TryGetProperty("season", out var sn) ? sn.GetInt32() : 1;
                    var episode = item.TryGetProperty("episode", out var e) ? e.GetInt32() : 1;
                    var title = item.TryGetProperty("title", out var t) ? (t.GetString() ?? string.Empty) : string.Empty;

                    parsedList.Add(new ParsedEpisodeInfo(filePath, show, season, episode, title));
                }

                // The list is returned even when it is empty; an empty list makes
                // DiscoverEpisodesAsync fall back to crawling.
                return parsedList;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Failed to query Kodi VideoLibrary for {Path}", folderPath);
        }

        return Array.Empty<ParsedEpisodeInfo>();
    }

    /// <summary>
    /// Walks the tree depth first and in sequence, one RPC per folder, appending episodes to the
    /// shared accumulator; depth counts nesting levels from the starting folder.
    /// </summary>
    private async Task CrawlDirectoryAsync(string directoryPath, MediaScanner scanner, List<ParsedEpisodeInfo> accumulator, int depth, int maxDepth, CancellationToken cancellationToken)
    {
        // Recursion stops silently once depth exceeds the limit; cancellation throws to the caller.
        cancellationToken.ThrowIfCancellationRequested();
        if (depth > maxDepth) return;

        // Passing media "video" asks Kodi to return video files together with subfolders.
        var rpcRequestPayload = new
        {
            jsonrpc = "2.0",
            method = "Files.GetDirectory",
            @params = new
            {
                directory = directoryPath,
                media = "video",
                properties = new[] { "title", "season", "episode", "showtitle" }
            },
            id = 1
        };

        try
        {
            using var response = await SendJsonRpcAsync(rpcRequestPayload, cancellationToken).ConfigureAwait(false);
            // A folder that cannot be listed, or a response without result.files, ends this branch
            // quietly while entries from earlier folders stay in the accumulator.
            if (response == null || !response.RootElement.TryGetProperty("result", out var resultElement) ||
                !resultElement.TryGetProperty("files", out var filesArray))
            {
                return;
            }

            foreach (var item in filesArray.EnumerateArray())
            {
                // Cancellation here throws past the catch below, so the caller sees it.
                cancellationToken.ThrowIfCancellationRequested();

                // An item with no filetype is treated as a file; values other than "directory" and
                // "file" are skipped.
                var filetype = item.TryGetProperty("filetype", out var ft) ? ft.GetString() : "file";
                var filePath = item.TryGetProperty("file", out var f) ? f.GetString() : null;

                if (string.IsNullOrWhiteSpace(filePath)) continue;

                if (filetype == "directory")
                {
                    // Recursion uses the path as reported by Kodi, so subfolders are addressed in
                    // the same scheme as their parent.
                    await CrawlDirectoryAsync(filePath, scanner, accumulator, depth + 1, maxDepth, cancellationToken).ConfigureAwait(false);
                }
                else if (filetype == "file")
                {
                    var show = item.TryGetProperty("showtitle", out var s) ? s.GetString() : null;
                    // -1 marks a missing number, which lets a genuine season 0, such as specials,
                    // pass the check below.
                    var season = item.TryGetProperty("season", out var sn) ? sn.GetInt32() : -1;
                    var episode = item.TryGetProperty("episode", out var e) ? e.GetInt32() : -1;
                    var title = item.TryGetProperty("title", out var t) ? (t.GetString() ?? string.Empty) : string.Empty;

                    // Kodi's own metadata is used only when all three of show, season and episode
                    // are present; otherwise the scanner parses the full path.
                    if (!string.IsNullOrWhiteSpace(show) && season >= 0 && episode >= 0)
                    {
                        accumulator.Add(new ParsedEpisodeInfo(filePath, show, season, episode, title));
                    }
                    else
                    {
                        // Files the scanner cannot read as episodes are left out without logging.
                        if (scanner.TryParseEpisode(filePath, out var parsed) && parsed != null)
                        {
                            accumulator.Add(parsed);
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Failed to list files in Kodi directory: {Dir}", directoryPath);
        }
    }

    /// <summary>
    /// Returns null for an HTTP error status; the caller owns the document it gets back and must
    /// dispose it, which each caller does with 'using'.
    /// </summary>
    private async Task<JsonDocument?> SendJsonRpcAsync(object payload, CancellationToken cancellationToken)
    {
        var jsonText = JsonSerializer.Serialize(payload);
        return await SendJsonRpcStringAsync(jsonText, cancellationToken).ConfigureAwait(false);
    }

    private async Task<JsonDocument?> SendJsonRpcStringAsync(string jsonText, CancellationToken cancellationToken)
    {
        // Every call posts to "<BaseUrl>/jsonrpc"; the trim keeps a double slash out even though
        // the constructor already trims a configured URL.
        var url = BaseUrl.TrimEnd('/') + "/jsonrpc";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(jsonText, Encoding.UTF8, "application/json")
        };

        using var httpResponse = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Only an HTTP error status is turned into null; a body that is not valid JSON makes
        // ParseAsync throw back to the caller.
        if (!httpResponse.IsSuccessStatusCode)
        {
            _logger.LogWarning("Kodi JSON-RPC HTTP error {Code} from {Url}", httpResponse.StatusCode, url);
            return null;
        }

        var stream = await httpResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads Kodi's web server port, username and password from the first candidate guisettings.xml
    /// that exists and parses.
    /// </summary>
    private static (int port, string? username, string? password) TryDetectKodiGuiSettings()
    {
        var guisettingsPaths = new[]
        {
            "/storage/.kodi/userdata/guisettings.xml", // LibreELEC / CoreELEC
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".kodi", "userdata", "guisettings.xml"), // Unix home
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Kodi", "userdata", "guisettings.xml") // Windows APPDATA
        };

        foreach (var path in guisettingsPaths)
        {
            if (System.IO.File.Exists(path))
            {
                try
                {
                    var doc = XDocument.Load(path);
                    var settings = doc.Descendants("setting");
                    // A file that loads but has no port setting, or whose port is not an integer,
                    // still reports 8080.
                    int port = 8080;
                    string? username = null;
                    string? password = null;

                    foreach (var setting in settings)
                    {
                        // All "setting" elements anywhere in the document are checked by their id
                        // attribute; if an id appears more than once, the last one wins.
                        var id = (string?)setting.Attribute("id");
                        if (id == "services.webserverport" && int.TryParse(setting.Value, out var parsedPort))
                        {
                            port = parsedPort;
                        }
                        else if (id == "services.webserverusername")
                        {
                            username = setting.Value;
                        }
                        else if (id == "services.webserverpassword")
                        {
                            password = setting.Value;
                        }
                    }

                    // Returns on the first file that parses; the later candidate paths are read
                    // only after a file is missing or fails to load.
                    return (port, username, password);
                }
                catch
                {
                    // ignore XML parsing errors
                }
            }
        }

        // With no usable file, username and password stay null so the constructor uses its "kodi"
        // defaults.
        return (8080, null, null);
    }

    /// <summary>
    /// Queries Kodi JSON-RPC for all configured video sources.
    /// Tries Files.GetSources, then falls back to parsing sources.xml directly for robust detection.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Discovered video sources from Kodi in ScanSource format.</returns>
    public async Task<IReadOnlyList<Data.ScanSource>> DiscoverKodiSourcesAsync(CancellationToken cancellationToken = default)
    {
        // Name and path pairs are collected before content types are worked out, so both discovery
        // routes share the same labelling step.
        var rawSources = new List<(string Name, string Path)>();

        // 1) Direct standard Kodi JSON-RPC Files.GetSources query
        var rpcRequestPayload = new
        {
            jsonrpc = "2.0",
            method = "Files.GetSources",
            @params = new
            {
                media = "video"
            },
            id = 1
        };

        try
        {
            using var response = await SendJsonRpcAsync(rpcRequestPayload, cancellationToken).ConfigureAwait(false);
            if (response != null && response.RootElement.TryGetProperty("result", out var resultElement) &&
                resultElement.TryGetProperty("sources", out var sourcesArray))
            {
                foreach (var item in sourcesArray.EnumerateArray())
                {
                    var filePath = item.TryGetProperty("file", out var f) ? f.GetString() : null;
                    var label = item.TryGetProperty("label", out var l) ? l.GetString() : null;

                    if (!string.IsNullOrWhiteSpace(filePath) &&
                        !filePath.StartsWith("addons://", StringComparison.OrdinalIgnoreCase) &&
                        !filePath.StartsWith("library://", StringComparison.OrdinalIgnoreCase))
                    {
                        rawSources.Add((label ?? Path.GetFileName(filePath.TrimEnd('/', '\\')), filePath));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to query Kodi JSON-RPC Files.GetSources");
        }

        // 2) Fallback to sources.xml if JSON-RPC returned nothing
        if (rawSources.Count == 0)
        {
            var sourcesXmlPath = FindSourcesXml();
            if (sourcesXmlPath != null && System.IO.File.Exists(sourcesXmlPath))
            {
                try
                {
                    var doc = XDocument.Load(sourcesXmlPath);
                    var videoElement = doc.Root?.Element("video");
                    if (videoElement != null)
                    {
                        foreach (var source in videoElement.Elements("source"))
                        {
                            var name = (string?)source.Element("name") ?? "Kodi Source";
                            // A source with several path elements yields one entry per path, all
                            // sharing the source's name.
                            foreach (var pathEl in source.Elements("path"))
                            {
                                var sourcePath = ((string?)pathEl)?.Trim();
                                if (!string.IsNullOrWhiteSpace(sourcePath) &&
                                    !sourcePath.StartsWith("addons://", StringComparison.OrdinalIgnoreCase) &&
                                    !sourcePath.StartsWith("library://", StringComparison.OrdinalIgnoreCase))
                                {
                                    rawSources.Add((name, sourcePath));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to parse sources.xml from {Path}", sourcesXmlPath);
                }
            }
        }

        if (rawSources.Count == 0)
        {
            return Array.Empty<Data.ScanSource>();
        }

        // Cross-reference Kodi's video database to determine library contents (movies vs tvshows)
        var contentMap = TryLoadKodiDatabaseContentMap();

        var showPaths = new List<string>();
        var moviePaths = new List<string>();

        if (contentMap.Count == 0)
        {
            // Fall back to actively checking VideoLibrary.GetTVShows and VideoLibrary.GetMovies to resolve library types
            await TryPopulateLibraryPathsFromJsonRpcAsync(showPaths, moviePaths, cancellationToken).ConfigureAwait(false);
        }

        var mapped = new List<Data.ScanSource>();
        foreach (var (name, path) in rawSources)
        {
            var resolvedContentType = ResolveContentType(path, name, contentMap, showPaths, moviePaths);
            // Every discovered source starts disabled and flagged as coming from Kodi, so nothing
            // is scanned until it is switched on.
            mapped.Add(new Data.ScanSource(
                Name: name,
                Path: path,
                Enabled: false,
                ContentType: resolvedContentType,
                IsKodiSource: true));
        }

        _logger.LogInformation("Discovered {Count} media sources from Kodi (default disabled)", mapped.Count);
        return mapped;
    }

    /// <summary>
    /// Builds a case-insensitive map from folder path to Kodi content type out of the path table,
    /// opened read-only; it stays empty when no database exists.
    /// </summary>
    private Dictionary<string, string> TryLoadKodiDatabaseContentMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var dbPath = FindLatestKodiVideoDatabase();
        if (dbPath == null || !System.IO.File.Exists(dbPath))
        {
            return map;
        }

        try
        {
            var connectionStringBuilder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly
            };
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection(connectionStringBuilder.ToString());
            conn.Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT strPath, strContent FROM path WHERE strContent IS NOT NULL AND strContent != ''";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var path = reader.GetString(0);
                var content = reader.GetString(1);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    map[path] = content;
                    map[path.TrimEnd('/', '\\')] = content;
                }
            }
        }
        catch (Exception ex)
        {
            // Rows read before a failure stay in the map, so a partial map can be returned.
            _logger.LogDebug(ex, "Failed to read content types from Kodi video database {Db}", dbPath);
        }

        return map;
    }

    /// <summary>
    /// Searches the candidate folders in order and picks from the first one that holds any
    /// MyVideos*.db file.
    /// </summary>
    private static string? FindLatestKodiVideoDatabase()
    {
        var databaseFolders = new[]
        {
            "/storage/.kodi/userdata/Database", // LibreELEC / CoreELEC
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".kodi", "userdata", "Database"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Kodi", "userdata", "Database")
        };

        foreach (var folder in databaseFolders)
        {
            if (System.IO.Directory.Exists(folder))
            {
                var files = System.IO.Directory.GetFiles(folder, "MyVideos*.db");
                if (files.Length > 0)
                {
                    // The database with the highest version number is the newest.
                    return files.OrderByDescending(f => int.TryParse(Path.GetFileNameWithoutExtension(f).AsSpan("MyVideos".Length), out var version) ? version : -1).First();
                }
            }
        }

        return null;
    }

    private static string? FindSourcesXml()
    {
        var sourcesPaths = new[]
        {
            "/storage/.kodi/userdata/sources.xml",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".kodi", "userdata", "sources.xml"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Kodi", "userdata", "sources.xml")
        };

        // Returns the first candidate that exists, or null when none does.
        return sourcesPaths.FirstOrDefault(System.IO.File.Exists);
    }

    /// <summary>
    /// Fills the two lists with file paths that Kodi reports for TV shows and for movies; an
    /// exception in the TV query also skips the movie query, since both share one try block.
    /// </summary>
    private async Task TryPopulateLibraryPathsFromJsonRpcAsync(List<string> showPaths, List<string> moviePaths, CancellationToken cancellationToken)
    {
        try
        {
            // VideoLibrary.GetTVShows
            var tvRequest = new
            {
                jsonrpc = "2.0",
                method = "VideoLibrary.GetTVShows",
                @params = new
                {
                    properties = new[] { "file" }
                },
                id = 1
            };
            using (var tvResp = await SendJsonRpcAsync(tvRequest, cancellationToken).ConfigureAwait(false))
            {
                if (tvResp != null && tvResp.RootElement.TryGetProperty("result", out var resultElement) &&
                    resultElement.TryGetProperty("tvshows", out var tvArray))
                {
                    foreach (var item in tvArray.EnumerateArray())
                    {
                        if (item.TryGetProperty("file", out var f))
                        {
                            var path = f.GetString();
                            if (path != null && !string.IsNullOrWhiteSpace(path))
                            {
                                showPaths.Add(path);
                            }
                        }
                    }
                }
            }

            // VideoLibrary.GetMovies
            var movieRequest = new
            {
                jsonrpc = "2.0",
                method = "VideoLibrary.GetMovies",
                @params = new
                {
                    properties = new[] { "file" }
                },
                id = 2
            };
            using (var movieResp = await SendJsonRpcAsync(movieRequest, cancellationToken).ConfigureAwait(false))
            {
                if (movieResp != null && movieResp.RootElement.TryGetProperty("result", out var moviesElement) &&
                    moviesElement.TryGetProperty("movies", out var moviesArray))
                {
                    foreach (var item in moviesArray.EnumerateArray())
                    {
                        if (item.TryGetProperty("file", out var f))
                        {
                            var path = f.GetString();
                            if (path != null && !string.IsNullOrWhiteSpace(path))
                            {
                                moviePaths.Add(path);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to query VideoLibrary from Kodi JSON-RPC");
        }
    }

    /// <summary>
    /// Chooses a content type in fixed order: an exact database match, then a database prefix
    /// match, then TV show paths, then movie paths, then keywords in the name or path, and finally
    /// "unset".
    /// </summary>
    private static string ResolveContentType(
        string path,
        string name,
        Dictionary<string, string> contentMap,
        List<string> showPaths,
        List<string> moviePaths)
    {
        var norm = path.TrimEnd('/', '\\');

        // The raw path is tried first and the trimmed one second, matching the two keys stored for
        // each database row.
        if (contentMap.TryGetValue(path, out var ctype) || contentMap.TryGetValue(norm, out ctype))
        {
            return ctype;
        }

        foreach (var kvp in contentMap)
        {
            var p = kvp.Key;
            var c = kvp.Value;

            if (p.StartsWith(norm, StringComparison.OrdinalIgnoreCase) ||
                norm.StartsWith(p.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase))
            {
                return c;
            }
        }

        if (showPaths.Any(p => p.StartsWith(norm, StringComparison.OrdinalIgnoreCase) ||
                               norm.StartsWith(p.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase)))
        {
            return "tvshows";
        }

        if (moviePaths.Any(p => p.StartsWith(norm, StringComparison.OrdinalIgnoreCase) ||
                                norm.StartsWith(p.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase)))
        {
            return "movies";
        }

        var combined = (name + " " + norm).ToLowerInvariant();
        if (combined.Contains("tv") || combined.Contains("serie") || combined.Contains("show") || combined.Contains("anime"))
        {
            return "tvshows";
        }

        if (combined.Contains("film") || combined.Contains("movie"))
        {
            return "movies";
        }

        return "unset";
    }

    /// <summary>Disposes HTTP client resources.</summary>
    public void Dispose()
    {
        // Releases the shared client; requests made through this instance after disposal will
        // throw ObjectDisposedException.
        _httpClient.Dispose();
    }
}
