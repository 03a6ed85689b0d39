// STAND-IN for Kodi's web server, which can't run here: JSON-RPC at /jsonrpc (only the methods the
// NorveNor server calls) and the /vfs/ file handler. It serves real local folders under
// network-style URLs; its library is computed from those folders. Loopback only.
//
// dotnet run --project stubs/KodiStub -- --port 8080 --user kodi --pass kodi \
//     --source "TV Shows|smb://nas/TV|/srv/tv|tvshows" [--source ...]
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

var port = 8080;
string user = "kodi", pass = "kodi";
var sources = new List<StubSource>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--user": user = args[i + 1]; break;
        case "--pass": pass = args[i + 1]; break;
        case "--source":
            var parts = args[i + 1].Split('|');
            sources.Add(new StubSource(parts[0], parts[1].TrimEnd('/') + "/", Path.GetFullPath(parts[2]), parts[3]));
            break;
    }
}

var library = new StubLibrary(sources);
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{pass}"));
app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != expected)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"Kodi\"";
        return;
    }

    await next(context);
});

app.MapPost("/jsonrpc", async (HttpContext context) =>
{
    var request = await JsonNode.ParseAsync(context.Request.Body) ?? new JsonObject();
    var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]?.DeepClone() };
    var result = library.Call(request["method"]?.GetValue<string>() ?? string.Empty, request["params"] as JsonObject);
    // Unknown methods and rejected params both get code -32601 here, whereas JSON-RPC 2.0, which
    // Kodi follows, uses -32602 for invalid params.
    reply[result is null ? "error" : "result"] = result ?? new JsonObject { ["code"] = -32601, ["message"] = "Method not found or invalid params." };
    return Results.Text(reply.ToJsonString(), "application/json");
});

app.MapGet("/vfs/{**path}", (HttpContext context) =>
{
    var target = context.Features.Get<IHttpRequestFeature>()!.RawTarget.Split('?')[0];
    var local = library.ToLocal(Uri.UnescapeDataString(target["/vfs/".Length..]));
    return local is not null && File.Exists(local.Value.Path)
        ? Results.File(local.Value.Path, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
});

app.Run();

/// <summary>A source: its name, network-style URL (ending in '/'), local folder and content type.</summary>
internal sealed record StubSource(string Name, string Url, string Folder, string ContentType);

/// <summary>The stand-in's answers, computed from the sources' folders.</summary>
internal sealed partial class StubLibrary(List<StubSource> sources)
{
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mkv", ".mp4", ".avi", ".m4v", ".ts", ".mov", ".wmv", ".webm", ".flv",
    };

    [GeneratedRegex(@"[Ss](\d{1,4})[Ee](\d{1,4})")]
    private static partial Regex EpisodeNumbers();

    /// <summary>
    /// The "properties" and "limits" parameters are ignored, so each method returns the same fixed
    /// fields with no ids. The library is computed straight from the folders, not read from a
    /// scanned database as in Kodi.
    /// </summary>
    public JsonNode? Call(string method, JsonObject? parameters) => method switch
    {
        "JSONRPC.Ping" => "pong",
        "Files.GetSources" => new JsonObject { ["sources"] = new JsonArray([.. sources.Select(s => new JsonObject { ["file"] = s.Url, ["label"] = s.Name })]) },
        "Files.GetDirectory" => GetDirectory(parameters?["directory"]?.GetValue<string>() ?? string.Empty),
        "VideoLibrary.GetEpisodes" => new JsonObject { ["episodes"] = new JsonArray([.. Episodes().Where(e => MatchesFilter(e, parameters?["filter"]))]) },
        "VideoLibrary.GetTVShows" => new JsonObject
        {
            ["tvshows"] = new JsonArray([.. Episodes().Select(e => ShowFolder((string)e["file"]!)).Distinct().Select(f => new JsonObject { ["file"] = f })]),
        },
        "VideoLibrary.GetMovies" => new JsonObject
        {
            ["movies"] = new JsonArray([.. Videos("movies").Select(v => new JsonObject { ["file"] = v.Url })]),
        },
        _ => null,
    };

    /// <summary>Maps a network-style URL to its source and local path.</summary>
    public (StubSource Source, string Path)? ToLocal(string url)
    {
        var source = sources.FirstOrDefault(s => (url.TrimEnd('/') + "/").StartsWith(s.Url, StringComparison.Ordinal));
        if (source is null)
        {
            return null;
        }

        var local = Path.GetFullPath(Path.Combine(source.Folder, Uri.UnescapeDataString(url.Length > source.Url.Length ? url[source.Url.Length..] : string.Empty)));
        return local.StartsWith(source.Folder, StringComparison.Ordinal) ? (source, local) : null;
    }

    private static string ToUrl(StubSource source, string localPath)
        => source.Url + Path.GetRelativePath(source.Folder, localPath).Replace('\\', '/');

    /// <summary>
    /// Only a path "startswith" filter is understood; any other filter drops every episode, whereas
    /// Kodi applies it.
    /// </summary>
    private static bool MatchesFilter(JsonObject episode, JsonNode? filter)
        => filter is null
           || ((string?)filter["field"] == "path" && (string?)filter["operator"] == "startswith"
               && ((string)episode["file"]!).StartsWith((string?)filter["value"] ?? string.Empty, StringComparison.Ordinal));

    private string ShowFolder(string episodeUrl)
    {
        var source = sources.First(s => episodeUrl.StartsWith(s.Url, StringComparison.Ordinal));
        return source.Url + episodeUrl[source.Url.Length..].Split('/')[0] + "/";
    }

    private IEnumerable<(StubSource Source, string Path, string Url)> Videos(string contentType)
        => sources.Where(s => s.ContentType == contentType && Directory.Exists(s.Folder))
            .SelectMany(s => Directory.EnumerateFiles(s.Folder, "*", SearchOption.AllDirectories)
                .Where(f => VideoExtensions.Contains(Path.GetExtension(f)))
                .Order(StringComparer.Ordinal)
                .Select(f => (s, f, ToUrl(s, f))));

    /// <summary>The video files of tvshows sources whose names carry SxxEyy, inside a show folder.</summary>
    private IEnumerable<JsonObject> Episodes()
    {
        foreach (var (source, path, url) in Videos("tvshows"))
        {
            var match = EpisodeNumbers().Match(Path.GetFileName(path));
            var relative = url[source.Url.Length..];
            if (match.Success && relative.Contains('/'))
            {
                yield return new JsonObject
                {
                    ["file"] = url,
                    ["showtitle"] = relative.Split('/')[0],
                    ["season"] = int.Parse(match.Groups[1].Value),
                    ["episode"] = int.Parse(match.Groups[2].Value),
                    ["title"] = Path.GetFileNameWithoutExtension(path),
                };
            }
        }
    }

    private JsonNode? GetDirectory(string directory)
    {
        var local = ToLocal(directory);
        if (local is null || !Directory.Exists(local.Value.Path))
        {
            return null;
        }

        var (source, folder) = local.Value;
        var episodes = Episodes().ToDictionary(e => (string)e["file"]!);
        var files = new JsonArray();
        foreach (var sub in Directory.EnumerateDirectories(folder).Order(StringComparer.Ordinal))
        {
            files.Add(new JsonObject { ["file"] = ToUrl(source, sub) + "/", ["filetype"] = "directory", ["label"] = Path.GetFileName(sub) });
        }

        foreach (var file in Directory.EnumerateFiles(folder).Where(f => VideoExtensions.Contains(Path.GetExtension(f))).Order(StringComparer.Ordinal))
        {
            var url = ToUrl(source, file);
            var entry = new JsonObject { ["file"] = url, ["filetype"] = "file", ["label"] = Path.GetFileName(file) };
            if (episodes.TryGetValue(url, out var episode))
            {
                foreach (var key in new[] { "showtitle", "season", "episode", "title" })
                {
                    entry[key] = episode[key]!.DeepClone();
                }
            }

            files.Add(entry);
        }

        return new JsonObject { ["files"] = files };
    }
}
