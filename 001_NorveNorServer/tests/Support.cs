using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace NorveNor.Server.Tests;

/// <summary>A started process (the server or the Kodi stand-in) on a free loopback port.</summary>
public sealed class StartedProcess : IAsyncDisposable
{
    /// <summary>
    /// Owned by this instance: DisposeAsync kills it if it still runs and then disposes it.
    /// </summary>
    private readonly Process _process;

    private StartedProcess(Process process, string url)
    {
        _process = process;
        Url = url;
        // Requests slower than two minutes fail with a timeout instead of hanging the test.
        Client = new HttpClient { BaseAddress = new Uri(url), Timeout = TimeSpan.FromMinutes(2) };
    }

    public string Url { get; }

    public HttpClient Client { get; }

    /// <summary>Starts the server as its users do, on a data dir, with Kodi at <paramref name="kodiUrl"/>.</summary>
    public static Task<StartedProcess> StartServerAsync(string dataDir, string? kodiUrl = null, string kodiUser = "kodi", string kodiPass = "kodi", string? home = null, params string[] extraArgs)
    {
        // The listener that found this port is already closed, so the server can bind it through
        // --urls.
        var port = FreePort();
        var env = new Dictionary<string, string>
        {
            // A closed loopback port stands for "no Kodi".
            ["NORVENOR_KODI_URL"] = kodiUrl ?? $"http://127.0.0.1:{FreePort()}",
            ["NORVENOR_KODI_USER"] = kodiUser,
            ["NORVENOR_KODI_PASS"] = kodiPass,
            ["HOME"] = home ?? dataDir,
        };
        // The spread puts extraArgs after the fixed flags, and readiness is probed on /health.
        return StartAsync("NorveNor.Server.dll", ["--data-dir", dataDir, "--urls", $"http://127.0.0.1:{port}", .. extraArgs], env, port, "/health");
    }

    /// <summary>Starts the Kodi stand-in with its sources ("name|url|folder|type").</summary>
    public static Task<StartedProcess> StartKodiAsync(string user, string pass, params string[] sources)
    {
        var port = FreePort();
        var args = new List<string> { "--port", port.ToString(), "--user", user, "--pass", pass };
        foreach (var source in sources)
        {
            args.AddRange(["--source", source]);
        }

        return StartAsync("KodiStub.dll", args, new Dictionary<string, string>(), port, null);
    }

    /// <summary>The segments query of a media path.</summary>
    public static string SegmentsUrl(string path) => "/api/segments?path=" + Uri.EscapeDataString(path);

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status or a body that is not JSON.
    /// </summary>
    public async Task<JsonElement> GetJsonAsync(string path) => await Client.GetFromJsonAsync<JsonElement>(path);

    public async Task<JsonElement> PostJsonAsync(string path, object body)
    {
        using var response = await Client.PostAsJsonAsync(path, body);
        // A failing status fails the test with the path, numeric code and response body in the
        // message.
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Waits until the queue is empty and no scan runs, seen twice in a row: a job taken from the
    /// queue counts as neither for a moment before its scan starts.
    /// </summary>
    public async Task WaitIdleAsync()
    {
        // A two-minute cap with 200 ms pauses allows roughly 600 status reads before giving up.
        var deadline = DateTime.UtcNow.AddMinutes(2);
        var idleSeen = false;
        while (DateTime.UtcNow < deadline)
        {
            var status = await GetJsonAsync("/api/scan/status");
            // Idle needs both conditions at once: no running scan and an empty queue.
            var idle = !status.GetProperty("isScanning").GetBoolean() && status.GetProperty("queuedJobs").GetInt32() == 0;
            if (idle && idleSeen)
            {
                return;
            }

            // Any busy reading resets this flag, so two consecutive idle readings at least 200 ms
            // apart are required.
            idleSeen = idle;

            await Task.Delay(200);
        }

        throw new TimeoutException("The scan did not finish.");
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        // Only a running process is killed, and the whole tree goes so that processes it started
        // die with it.
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }

        _process.Dispose();
    }

    private static async Task<StartedProcess> StartAsync(string dll, IEnumerable<string> args, Dictionary<string, string> env, int port, string? readyPath)
    {
        var startInfo = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        foreach (var (key, value) in env)
        {
            startInfo.Environment[key] = value;
        }

        var process = Process.Start(startInfo)!;
        // Empty handlers plus BeginOutputReadLine and BeginErrorReadLine keep both redirected
        // pipes drained, because a child that fills an unread pipe blocks on its next write.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var started = new StartedProcess(process, $"http://127.0.0.1:{port}");
        // 150 tries with 100 ms pauses give at least 15 s of waiting before the start is reported
        // as failed.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            try
            {
                // Any answer, a 401 of the stand-in included, means it listens.
                using var response = await started.Client.GetAsync(readyPath ?? "/");
                // Reaching this line means some HTTP response came back, whatever its status; only
                // a connection failure counts as not ready yet.
                return started;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(100);
            }
        }

        // The process that never answered is killed before the timeout is thrown.
        await started.DisposeAsync();
        throw new TimeoutException($"{dll} did not start.");
    }

    private static int FreePort()
    {
        // Port 0 makes the OS choose a free port, and disposing the listener releases that port
        // for the child.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

/// <summary>Temporary folders and media made with ffmpeg's lavfi sources.</summary>
public static class TestMedia
{
    public static string TempDir()
    {
        // A fresh GUID folder under a shared "norvenor-tests" root keeps tests apart, and nothing
        // here deletes it.
        var dir = Path.Combine(Path.GetTempPath(), "norvenor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Writes episodes of 90 s named "{series} S{season}E{n}.mkv" that share their first 20 s of
    /// audio, each with its own audio after that, and black video in their last 25 s.
    /// </summary>
    public static string[] MakeSeason(string folder, string series, int count, int season = 1)
    {
        Directory.CreateDirectory(folder);
        // k runs from 1 to count; for example, series "Show", season 1 and k 3 give "Show
        // S01E03.mkv".
        return Enumerable.Range(1, count).Select(k =>
        {
            var path = Path.Combine(folder, $"{series} S{season:D2}E{k:D2}.mkv");
            // Audio is input 0 (20 s, the same for every k) followed by input 1 (70 s, its
            // expression depends on k). Video is 65 s of test pattern followed by 25 s of black,
            // so both streams concatenate to 90 s.
            Ffmpeg(
                "-f", "lavfi", "-i", "aevalsrc='0.5*sin(2*PI*(300+200*mod(floor(t*3),5))*t)':s=22050:d=20",
                "-f", "lavfi", "-i", $"aevalsrc='0.5*sin(2*PI*(250+37*{k}+150*mod(floor(t*({2 + k})),7))*t)':s=22050:d=70",
                "-f", "lavfi", "-i", "testsrc2=s=160x90:r=10:d=65",
                "-f", "lavfi", "-i", "color=black:s=160x90:r=10:d=25",
                "-filter_complex", "[0:a][1:a]concat=n=2:v=0:a=1[a];[2:v][3:v]concat=n=2:v=1:a=0[v]",
                "-map", "[v]", "-map", "[a]", "-c:v", "libx264", "-preset", "ultrafast", "-c:a", "aac", path);
            return path;
        }).ToArray();
    }

    /// <summary>Writes a 90 s file with chapters Prologue 0, Opening 5, Episode 35, Ending 60.</summary>
    public static string MakeChapterEpisode(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var meta = path + ".txt";
        // Chapter times are in milliseconds under TIMEBASE 1/1000, so Opening runs from START=5000
        // to END=35000.
        File.WriteAllText(meta, ";FFMETADATA1\n" + string.Concat(
            new[] { ("Prologue", 0, 5), ("Opening", 5, 35), ("Episode", 35, 60), ("Ending", 60, 90) }
                .Select(c => $"[CHAPTER]\nTIMEBASE=1/1000\nSTART={c.Item2 * 1000}\nEND={c.Item3 * 1000}\ntitle={c.Item1}\n")));
        // The metadata file is the third input (index 2), and both the global metadata and the
        // chapters are copied from it.
        Ffmpeg("-f", "lavfi", "-i", "sine=f=440:d=90", "-f", "lavfi", "-i", "testsrc2=s=160x90:r=10:d=90", "-i", meta,
            "-map", "1:v", "-map", "0:a", "-map_metadata", "2", "-map_chapters", "2", "-c:v", "libx264", "-preset", "ultrafast", "-c:a", "aac", path);
        // The sidecar is removed only after ffmpeg succeeds; a failing ffmpeg makes the assert
        // throw first, and the file stays.
        File.Delete(meta);
        return path;
    }

    private static void Ffmpeg(params string[] args)
    {
        var startInfo = new ProcessStartInfo("ffmpeg") { UseShellExecute = false, RedirectStandardError = true };
        // -y overwrites existing outputs, and error-level logging leaves stderr holding only
        // errors for the assert message.
        foreach (var arg in (string[])["-hide_banner", "-loglevel", "error", "-y", .. args])
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var process = Process.Start(startInfo)!;
        // Stderr is read to its end before waiting, so a full pipe cannot stall ffmpeg while the
        // test waits for it to exit.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }
}
