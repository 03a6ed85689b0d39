/*
 * Starts the server process on a temporary data folder and checks the jobs other than analysis.
 * These are the files created at start, health, the dashboard and its static assets, status, logs,
 * settings (save, reset and repair of bad values), and scan sources. Tests that restart the server
 * on the same folder check what is kept on disk. Every request goes over HTTP, so the names
 * checked are the JSON property names the server returns.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace NorveNor.Server.Tests;

/// <summary>The server's settings, sources, logs and dashboard jobs, through the started server.</summary>
public class ServerJobTests
{
    [Fact]
    public async Task StartCreatesDataLayoutAndServesHealthAndDashboard()
    {
        var dataDir = TestMedia.TempDir();
        await using var server = await StartedProcess.StartServerAsync(dataDir);

        // Both SQLite databases, the config file and the log exist right after start, before any
        // request has changed settings.
        foreach (var file in new[] { "db/norvenor.db", "db/norvenor-cache.db", "config/config.json", "logs/server.log" })
        {
            Assert.True(File.Exists(Path.Combine(dataDir, file)), file);
        }

        Assert.Equal("healthy", (await server.GetJsonAsync("/health")).GetProperty("status").GetString());
        // The settings page is served and contains the dashboard's app name.
        Assert.Contains("dashboardApp", await server.Client.GetStringAsync("/settings"));
        Assert.Contains("Alpine", await server.Client.GetStringAsync("/js/alpine.min.js"));
        var font = await server.Client.GetByteArrayAsync("/fonts/inter.woff2");
        // WOFF2 files start with the ASCII signature "wOF2", so the first four bytes show that the
        // font file itself is served.
        Assert.Equal("wOF2"u8.ToArray(), font[..4]);
    }

    [Fact]
    public async Task StatusReportsFFmpegAndOfflineKodi()
    {
        var dataDir = TestMedia.TempDir();
        await using var server = await StartedProcess.StartServerAsync(dataDir);

        var status = await server.GetJsonAsync("/api/status");

        Assert.True(status.GetProperty("fFmpegValid").GetBoolean());
        // The version is read from FFmpeg's own output.
        Assert.StartsWith("ffmpeg version", status.GetProperty("fFmpegVersion").GetString());
        // The segment database lies in the db directory of the data folder.
        Assert.Equal(Path.Combine(dataDir, "db", "norvenor.db"), status.GetProperty("segmentDatabasePath").GetString());
        // No Kodi URL was given, so Kodi is reported as not connected.
        Assert.False(status.GetProperty("kodiVfsConnected").GetBoolean());
        Assert.Equal("Idle", status.GetProperty("status").GetString());

        // Points --ffmpeg-path at a file that does not exist, which status must report as invalid.
        await using var missingFFmpeg = await StartedProcess.StartServerAsync(TestMedia.TempDir(), extraArgs: ["--ffmpeg-path", Path.Combine(dataDir, "ffmpeg")]);
        Assert.False((await missingFFmpeg.GetJsonAsync("/api/status")).GetProperty("fFmpegValid").GetBoolean());
    }

    [Fact]
    public async Task LogsShowTheServersOwnLines()
    {
        await using var server = await StartedProcess.StartServerAsync(TestMedia.TempDir());

        // The lines parameter limits how many of the last log lines come back, and 500 is enough
        // to include the startup message.
        var logs = await server.GetJsonAsync("/api/logs?lines=500");
        // With raw set, the log comes back as plain text instead of JSON.
        var raw = await server.Client.GetStringAsync("/api/logs?raw=true&lines=2");

        Assert.Contains(logs.GetProperty("lines").EnumerateArray(), l => l.GetString()!.Contains("NorveNor background analysis service started"));
        Assert.EndsWith("server.log", logs.GetProperty("logPath").GetString());
        // Two lines joined by the platform newline, with no trailing newline, split into exactly
        // two parts.
        Assert.Equal(2, raw.Split(Environment.NewLine).Length);
    }

    [Fact]
    public async Task ConfigIsSavedResetAndSurvivesRestart()
    {
        var dataDir = TestMedia.TempDir();
        await using (var server = await StartedProcess.StartServerAsync(dataDir))
        {
            var defaults = await server.GetJsonAsync("/api/config");
            // These are the defaults for a fresh data folder.
            Assert.Equal(2, defaults.GetProperty("maxParallelism").GetInt32());
            Assert.Equal("Analyze", defaults.GetProperty("firstEpisodeIntroMode").GetString());
            // Assert.Matches takes the pattern first, so the default intro chapter pattern must
            // match "opening".
            Assert.Matches(defaults.GetProperty("chapterAnalyzerIntroductionPattern").GetString()!, "opening");

            // A cleared number field is sent as "" and ignored; PascalCase keys apply lists too.
            var saved = await server.PostJsonAsync("/api/config", new Dictionary<string, object>
            {
                ["maxParallelism"] = "",
                ["minimumIntroDuration"] = 12,
                ["firstEpisodeIntroMode"] = "Ignore",
                ["SeriesExclusions"] = new[] { "Skipped Show" },
                ["PathExclusions"] = new[] { "/never" },
            });
            // The empty string left maxParallelism at its earlier value of 2.
            Assert.Equal(2, saved.GetProperty("maxParallelism").GetInt32());
            Assert.Equal(12, saved.GetProperty("minimumIntroDuration").GetInt32());

            // Kodi settings are posted separately, and only the given fields change, since
            // creditsAction keeps its default below.
            await server.PostJsonAsync("/api/kodi/settings", new { introAction = "autoskip", creditsPromptDuration = 7, pathPrefixClient = "smb://client/", pathPrefixServer = "/server/" });
        }

        // A second server on the same data folder reads back what the first one saved.
        await using (var server = await StartedProcess.StartServerAsync(dataDir))
        {
            var config = await server.GetJsonAsync("/api/config");
            Assert.Equal(12, config.GetProperty("minimumIntroDuration").GetInt32());
            Assert.Equal("Ignore", config.GetProperty("firstEpisodeIntroMode").GetString());
            // Lists posted under PascalCase keys were stored and come back under camelCase keys.
            Assert.Equal("Skipped Show", config.GetProperty("seriesExclusions")[0].GetString());
            Assert.Equal("/never", config.GetProperty("pathExclusions")[0].GetString());

            var kodi = await server.GetJsonAsync("/api/kodi/settings");
            Assert.Equal("autoskip", kodi.GetProperty("introAction").GetString());
            Assert.Equal("prompt", kodi.GetProperty("creditsAction").GetString());
            Assert.Equal(7, kodi.GetProperty("creditsPromptDuration").GetInt32());
            Assert.Equal("/server/", kodi.GetProperty("pathPrefixServer").GetString());

            // Reset restores the defaults, such as the 15 s minimum intro and empty exclusions,
            // and returns them.
            var reset = await server.PostJsonAsync("/api/config/reset", new { });
            Assert.Equal(15, reset.GetProperty("minimumIntroDuration").GetInt32());
            Assert.Equal(0, reset.GetProperty("seriesExclusions").GetArrayLength());
        }
    }

    [Fact]
    public async Task ConfigFromAnOlderVersionGetsUsableDefaultsBack()
    {
        var dataDir = TestMedia.TempDir();
        Directory.CreateDirectory(Path.Combine(dataDir, "config"));
        // The file mixes blank, zero and negative values with one valid setting and a saved
        // source.
        File.WriteAllText(
            Path.Combine(dataDir, "config", "config.json"),
            """{ "chapterAnalyzerEndCreditsPattern": "", "kodiIntroAction": " ", "maximumIntroDuration": 0, "maxParallelism": -1, "blackFrameThreshold": 40, "scanSources": [ { "name": "TV", "path": "/tv", "enabled": true, "contentType": "tvshows" } ] }""");
        await using var server = await StartedProcess.StartServerAsync(dataDir);

        var config = await server.GetJsonAsync("/api/config");

        // A blank credits pattern is replaced by the default, which matches "ending".
        Assert.Matches(config.GetProperty("chapterAnalyzerEndCreditsPattern").GetString()!, "ending");
        // A whitespace-only action falls back to "prompt", a maximum intro of 0 falls back to 120,
        // and a parallelism of -1 falls back to 2.
        Assert.Equal("prompt", config.GetProperty("kodiIntroAction").GetString());
        Assert.Equal(120, config.GetProperty("maximumIntroDuration").GetInt32());
        Assert.Equal(2, config.GetProperty("maxParallelism").GetInt32());
        // A valid value is kept as it is, and so is the saved source.
        Assert.Equal(40, config.GetProperty("blackFrameThreshold").GetInt32());
        Assert.True(config.GetProperty("scanSources")[0].GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task SourcesAreManagedAndSavingSettingsDoesNotUndoThem()
    {
        var dataDir = TestMedia.TempDir();
        await using (var server = await StartedProcess.StartServerAsync(dataDir))
        {
            // The dashboard loads the config, then a source is added and enabled.
            var pageConfig = await server.GetJsonAsync("/api/config");
            await server.PostJsonAsync("/api/sources", new { path = "/media/tv", enabled = false });
            // Posting the same path again updates that source instead of adding another, and its
            // name is taken from the last folder, "tv".
            var sources = await server.PostJsonAsync("/api/sources", new { path = "/media/tv", enabled = true });
            Assert.Equal("tv", sources[0].GetProperty("name").GetString());

            // Sync adds the Kodi source next to the local one, which makes two.
            var synced = await server.PostJsonAsync("/api/sources/sync", new { sources = new[] { new { name = "Kodi TV", path = "smb://nas/TV/", contentType = "tvshows" } } });
            Assert.Equal(2, synced.GetArrayLength());

            // Saving settings posts the stale page copy of the sources.
            await server.PostJsonAsync("/api/config", pageConfig);

            // A synced Kodi source cannot be deleted.
            using var refused = await server.Client.DeleteAsync("/api/sources?path=" + Uri.EscapeDataString("smb://nas/TV/"));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            using var deleted = await server.Client.DeleteAsync("/api/sources?path=/media/none");
            // Deleting an unknown path is not an error; the server reports removed as false.
            Assert.False((await deleted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("removed").GetBoolean());
        }

        // Reading the sources after a restart shows that posting the stale config neither removed
        // nor disabled them.
        await using (var server = await StartedProcess.StartServerAsync(dataDir))
        {
            var sources = (await server.GetJsonAsync("/api/sources")).EnumerateArray().ToDictionary(s => s.GetProperty("path").GetString()!);
            // The local source stays enabled and is not marked as a Kodi source.
            Assert.True(sources["/media/tv"].GetProperty("enabled").GetBoolean());
            Assert.False(sources["/media/tv"].GetProperty("isKodiSource").GetBoolean());
            // The synced source stays disabled and marked as a Kodi source.
            Assert.False(sources["smb://nas/TV/"].GetProperty("enabled").GetBoolean());
            Assert.True(sources["smb://nas/TV/"].GetProperty("isKodiSource").GetBoolean());

            using var deleted = await server.Client.DeleteAsync("/api/sources?path=/media/tv");
            // A local source can be deleted, and the response confirms the removal.
            Assert.True((await deleted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("removed").GetBoolean());
        }
    }
}
