using System.Net;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorveNor.Server.Kodi;
using NorveNor.Server.Scanning;

namespace NorveNor.Server.Tests;

/// <summary>The Kodi bridge against the Kodi stand-in, and the server's Kodi jobs.</summary>
public class KodiJobTests
{
    /// <summary>A TV source with a scraped show and an unscraped folder, and a movie source.</summary>
    private static async Task<StartedProcess> StartKodiWithMediaAsync()
    {
        var tv = TestMedia.TempDir();
        TestMedia.MakeSeason(Path.Combine(tv, "Show", "Season 1"), "Show", 3);
        Directory.CreateDirectory(Path.Combine(tv, "Other", "Season 1"));
        // Copies of the first two episodes get names without the series or the S01E pattern, which
        // gives the unscraped folder that the scan test relies on.
        foreach (var (from, to) in new[] { ("Show S01E01.mkv", "01.mkv"), ("Show S01E02.mkv", "02.mkv") })
        {
            File.Copy(Path.Combine(tv, "Show", "Season 1", from), Path.Combine(tv, "Other", "Season 1", to));
        }

        var movies = TestMedia.TempDir();
        // An empty movie file is enough to give the movie source a listing.
        File.WriteAllBytes(Path.Combine(movies, "Film.mkv"), []);
        // Each source is given as name|network path|local folder|content type. The password holds
        // ':' and '@', both of which must be percent-encoded inside a URL.
        return await StartedProcess.StartKodiAsync("kodi", "s3cret:@", $"TV Shows|smb://nas/TV|{tv}|tvshows", $"Films|smb://nas/Movies|{movies}|movies");
    }

    [Fact]
    public async Task StatusAndSourcesComeFromKodi()
    {
        await using var kodi = await StartKodiWithMediaAsync();
        await using var server = await StartedProcess.StartServerAsync(TestMedia.TempDir(), kodi.Url, "kodi", "s3cret:@");

        var status = await server.GetJsonAsync("/api/status");
        Assert.True(status.GetProperty("kodiVfsConnected").GetBoolean());
        // The reported URL equals the one the server was started with.
        Assert.Equal(kodi.Url, status.GetProperty("kodiVfsUrl").GetString());

        var sources = (await server.GetJsonAsync("/api/sources")).EnumerateArray().ToDictionary(s => s.GetProperty("path").GetString()!);
        // Source paths come back with a trailing slash added to the configured ones.
        Assert.Equal("tvshows", sources["smb://nas/TV/"].GetProperty("contentType").GetString());
        Assert.Equal("movies", sources["smb://nas/Movies/"].GetProperty("contentType").GetString());
        // Sources listed from Kodi are marked as Kodi sources and start disabled.
        Assert.All(sources.Values, s => Assert.True(s.GetProperty("isKodiSource").GetBoolean() && !s.GetProperty("enabled").GetBoolean()));

        using var refused = await server.Client.DeleteAsync("/api/sources?path=" + Uri.EscapeDataString("smb://nas/TV/"));
        // A Kodi source cannot be deleted, and the server answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        // A Kodi source can still be enabled, and it stays marked as a Kodi source.
        await server.PostJsonAsync("/api/sources", new { path = "smb://nas/TV/", enabled = true });
        var enabled = (await server.GetJsonAsync("/api/sources")).EnumerateArray().Single(s => s.GetProperty("path").GetString() == "smb://nas/TV/");
        Assert.True(enabled.GetProperty("enabled").GetBoolean());
        Assert.True(enabled.GetProperty("isKodiSource").GetBoolean());

        await using var wrongPassword = await StartedProcess.StartServerAsync(TestMedia.TempDir(), kodi.Url, "kodi", "wrong");
        // With the wrong password, the same Kodi is reported as not connected.
        Assert.False((await wrongPassword.GetJsonAsync("/api/status")).GetProperty("kodiVfsConnected").GetBoolean());
    }

    [Fact]
    public async Task ScanOfAKodiShareReadsEpisodesThroughTheVfs()
    {
        await using var kodi = await StartKodiWithMediaAsync();
        await using var server = await StartedProcess.StartServerAsync(TestMedia.TempDir(), kodi.Url, "kodi", "s3cret:@");

        // The library lists the scraped show; the unscraped folder is left to a scan of its own.
        await server.PostJsonAsync("/api/scan", new { path = "smb://nas/TV" });
        await server.WaitIdleAsync();
        // Segments are looked up by the network path, not by a local one.
        var scraped = await server.GetJsonAsync(StartedProcess.SegmentsUrl("smb://nas/TV/Show/Season 1/Show S01E02.mkv"));
        Assert.Equal(["Intro", "Credits"], scraped.EnumerateArray().Select(s => s.GetProperty("type").GetString()));
        // The unscraped folder under the same share gets nothing from the share scan.
        Assert.Equal(0, (await server.GetJsonAsync(StartedProcess.SegmentsUrl("smb://nas/TV/Other/Season 1/02.mkv"))).GetArrayLength());

        // A folder with no library episodes is crawled.
        await server.PostJsonAsync("/api/scan", new { path = "smb://nas/TV/Other" });
        // Scanning the folder itself finds its two copied episodes, which gives 02.mkv two
        // segments.
        await server.WaitIdleAsync();
        Assert.Equal(2, (await server.GetJsonAsync(StartedProcess.SegmentsUrl("smb://nas/TV/Other/Season 1/02.mkv"))).GetArrayLength());

        // Maps client NFS paths onto the share, so the next lookup by a client path resolves to
        // the E01 scanned above.
        await server.PostJsonAsync("/api/kodi/settings", new { pathPrefixClient = "nfs://client/tv/", pathPrefixServer = "smb://nas/TV/" });
        Assert.Equal(2, (await server.GetJsonAsync(StartedProcess.SegmentsUrl("nfs://client/tv/Show/Season 1/Show S01E01.mkv"))).GetArrayLength());
    }

    [Fact]
    public async Task ItemScanOfANetworkEpisodeUsesItsSeasonSiblings()
    {
        await using var kodi = await StartKodiWithMediaAsync();
        await using var server = await StartedProcess.StartServerAsync(TestMedia.TempDir(), kodi.Url, "kodi", "s3cret:@");

        // Only E03 is requested, and the intro asserted below comes from analysing it together
        // with the other episodes of its season.
        var item = await server.PostJsonAsync("/api/scan/item", new { path = "smb://nas/TV/Show/Season 1/Show S01E03.mkv", wait = true });

        // An intro is audio shared with another episode, so it is found only with the siblings.
        Assert.Contains(item.GetProperty("segments").EnumerateArray(), s => s.GetProperty("type").GetString() == "Intro");
    }

    [Fact]
    public async Task NewestKodiVideoDatabaseDecidesContentTypes()
    {
        var home = TestMedia.TempDir();
        var databases = Directory.CreateDirectory(Path.Combine(home, ".kodi", "userdata", "Database")).FullName;
        foreach (var (version, content) in new[] { (99, "movies"), (131, "tvshows") })
        {
            // Pooling=False makes disposing the connection close the database file, so the file is
            // not held open when the server reads it.
            using var connection = new SqliteConnection($"Data Source={Path.Combine(databases, $"MyVideos{version}.db")};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            // One path row per database, with the content type bound as a parameter.
            command.CommandText = "CREATE TABLE path (strPath TEXT, strContent TEXT); INSERT INTO path VALUES ('smb://nas/Stuff/', $content);";
            command.Parameters.AddWithValue("$content", content);
            command.ExecuteNonQuery();
        }

        await using var kodi = await StartedProcess.StartKodiAsync("kodi", "kodi", $"Stuff|smb://nas/Stuff|{TestMedia.TempDir()}|unset");
        // The home argument points the server at the fake user folder that holds
        // .kodi/userdata/Database.
        await using var server = await StartedProcess.StartServerAsync(TestMedia.TempDir(), kodi.Url, home: home);

        var source = (await server.GetJsonAsync("/api/sources"))[0];
        Assert.Equal("tvshows", source.GetProperty("contentType").GetString());
    }

    [Fact]
    public async Task BridgeBuildsVfsUrlsAndKeepsLibraryQueriesInsideTheFolder()
    {
        var tv = TestMedia.TempDir();
        // "Show 2" begins with the same text as "Show", so a scan of Show that matched on a plain
        // prefix would also pick up that episode.
        foreach (var file in new[] { "Show/Show S01E01.mkv", "Show 2/Show 2 S01E01.mkv" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(tv, file))!);
            File.WriteAllBytes(Path.Combine(tv, file), []);
        }

        await using var kodi = await StartedProcess.StartKodiAsync("kodi", "p@ss", $"TV|smb://nas/TV|{tv}|tvshows");
        // The configured URL carries a trailing slash, and the password contains an '@'.
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["kodi-url"] = kodi.Url + "/", ["kodi-user"] = "kodi", ["kodi-pass"] = "p@ss",
        }).Build();
        using var bridge = new KodiVfsBridge(NullLogger<KodiVfsBridge>.Instance, settings);
        // The scanner lists the share through the bridge alone, with no server involved.
        var scanner = new MediaScanner(NullLogger<MediaScanner>.Instance, bridge);

        var episodes = await scanner.ScanDirectoryAsync("smb://nas/TV/Show");

        // Only the episode inside Show is returned.
        Assert.Equal(["smb://nas/TV/Show/Show S01E01.mkv"], episodes.Select(e => e.FilePath));
        var vfsUrl = bridge.BuildVfsUrl("smb://nas/TV/Show/Show S01E01.mkv");
        // The credentials go into the URL's user part with '@' encoded as %40, and the whole
        // network path is escaped after /vfs/. The configured trailing slash does not double the
        // separator.
        Assert.Equal($"http://kodi:p%40ss@{new Uri(kodi.Url).Authority}/vfs/smb%3A%2F%2Fnas%2FTV%2FShow%2FShow%20S01E01.mkv", vfsUrl);
        // A local path is returned unchanged.
        Assert.Equal("/local/file.mkv", bridge.BuildVfsUrl("/local/file.mkv"));
    }
}
