using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The village's update page (F4, then Updates) as a player uses it, against the update server stand-in and the real
// FordUpdater: each test lays out an install as 001 expects (stubs/FordUpdates build), packs a release of it for the
// server and starts the install's `Bell at the Ford 2D.exe` with a key script.
[Collection("players")]
public class GameUpdateTests
{
    static string Click(int frame, int x, int y) => ArenaTests.Click(frame, x, y);
    // The Updates tab of the rooms page (its opening checks), then the page's action button (download, or check again).
    static readonly string Check = "5 down F4\n6 up F4\n" + Click(60, 842, 622), Action = Click(150, 640, 201);

    /// <summary>
    /// The test's output folder is tests/Ford.Tests/bin/&lt;configuration&gt;/&lt;framework&gt;, so
    /// five parents up is the folder holding both tests and stubs. The stub project must be built
    /// with the same configuration and framework as the tests.
    /// </summary>
    static string Built(string project)
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        return Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, project, "bin", output.Parent.Name, output.Name);
    }

    /// <summary>
    /// Standard output is redirected, so every caller has to read it to the end; otherwise a full
    /// pipe can stall the stub.
    /// </summary>
    static Process Updates(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in args.Prepend(Path.Combine(Built("stubs/FordUpdates"), "FordUpdates.dll"))) start.ArgumentList.Add(arg);
        return Process.Start(start);
    }

    // A new install, and a release of it offered as `version` in the server's folder beside it.
    static string Release(string version)
    {
        var install = Path.Combine(Path.GetTempPath(), "ford-update-" + Guid.NewGuid().ToString("N"), "Bell at the Ford");
        // Build lays out the install, then pack writes the release into the server folder beside
        // it, inside the same unique temp folder. The output is read to the end before WaitForExit
        // so the step cannot block on its pipe.
        foreach (var args in new[] { new[] { "build", Built("stubs/UnityPlayer"), Built("001_updater"), install }, new[] { "pack", install, version, install + "/../server" } })
            using (var step = Updates(args)) { step.StandardOutput.ReadToEnd(); step.WaitForExit(); Assert.Equal(0, step.ExitCode); }
        return install;
    }

    // Serves the release (at `rate` bytes a second if given) and plays the keys in the install's game: its output, the server's.
    static (string game, string server) Play(string install, string keys, int frames, string rate = "0")
    {
        var port = ArenaTests.FreePort().ToString();
        using var server = Updates("serve", install + "/../server", "--port", port, "--rate", rate);
        // Waiting for the first line means the server is listening before the game starts and asks
        // for version.json.
        Assert.StartsWith("updates on", server.StandardOutput.ReadLine());
        var script = Path.GetTempFileName();
        File.WriteAllText(script, keys);
        var start = new ProcessStartInfo(Path.Combine(install, "Bell at the Ford 2D.exe")) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { "--frames", frames.ToString(), "--keys", script, "--realtime", "-batchmode" }) start.ArgumentList.Add(arg);
        start.Environment["FORD_UPDATE_SERVER"] = "http://127.0.0.1:" + port;
        string game;
        using (var player = Process.Start(start)) { game = player.StandardOutput.ReadToEnd(); player.WaitForExit(); }
        // Killing the server ends its output, so the ReadToEnd below returns its whole request
        // log.
        server.Kill();
        return (game, server.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void ACheckFindsNoUpdateWhenTheServerOffersTheRunningVersion()
    {
        // The tab's opening check and the action button's check again make two checks, hence two
        // log lines and two requests.
        var (game, server) = Play(Release("0.13.0"), Check + Action, 300);
        Assert.Equal(2, Regex.Matches(game, @"\[log\] Update server offers 0\.13\.0; this client is 0\.13\.0\.").Count);
        Assert.Equal(2, Regex.Matches(server, "GET /version.json 200").Count);
        Assert.DoesNotContain("release.zip", server);
    }

    [Fact]
    public void ANewerReleaseIsDownloadedCheckedAndInstalledAndTheNewVersionConfirmsItsStart()
    {
        var install = Release("0.14.0");
        var (game, server) = Play(install, Check + Action, 3600);
        try
        {
            Assert.Contains("GET /release.zip 200", server);
            Assert.Contains("[log] FordUpdater: READY", game);
            // The updater keeps the previous install only once the game it swapped out has quit and the new one has written
            // its receipt; it exits 0 then (on a failure it rolls back and writes update.log).
            for (int i = 0; i < 600 && !Directory.Exists(install + ".previous"); i++) System.Threading.Thread.Sleep(100);
            Assert.True(Directory.Exists(install + ".previous"));
            Assert.False(File.Exists(Path.Combine(install, "update.log")));
        }
        finally
        {
            // The game the updater starts outlives Play, so it is found by its Linux /proc working
            // directory and killed. Processes that exited or cannot be read are skipped.
            foreach (var process in Process.GetProcesses())
                try { if (new DirectoryInfo($"/proc/{process.Id}/cwd").LinkTarget == install) process.Kill(); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        }
    }

    [Fact]
    public void AReleaseWhoseDigestDoesNotMatchIsRefusedAndTheInstallLeftAlone()
    {
        var install = Release("0.14.0");
        var document = install + "/../server/version.json";
        // Every digit is replaced but the length of 64 hex digits is kept, so only the value
        // differs from the real digest.
        File.WriteAllText(document, Regex.Replace(File.ReadAllText(document), "\"sha256\":\"[0-9a-f]+\"", $"\"sha256\":\"{new string('0', 64)}\""));
        var (game, server) = Play(install, Check + Action, 400);
        Assert.Contains("GET /release.zip 200", server);
        Assert.Contains("[log] Warning: Update refused: Контрольная сумма загрузки не совпадает.", game);
        Assert.DoesNotContain("FordUpdater", game);
        Assert.False(Directory.Exists(install + ".previous"));
        // No file may be left in the ford-updates folder, not even a partial download.
        Assert.Empty(Directory.GetFiles(install + "/../ford-updates", "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void CancelStopsADownload()
    {
        // At 200 KB a second the release takes about six seconds (360 frames); Cancel comes one second in.
        var install = Release("0.14.0");
        // Action is at frame 150 and Cancel at 210, 60 frames later, which is the one second the
        // comment gives.
        var (game, server) = Play(install, Check + Action + Click(210, 640, 145), 600, "200000");
        var cut = Regex.Match(server, @"GET /release.zip cut off after (\d+) of (\d+) bytes");
        Assert.True(cut.Success, server);
        // Fewer than half the release's bytes may have been sent before the cut.
        Assert.True(long.Parse(cut.Groups[1].Value) < long.Parse(cut.Groups[2].Value) / 2);
        Assert.Empty(Directory.GetFiles(install + "/../ford-updates", "*", SearchOption.AllDirectories));
    }
}
