/*
 * Builds two releases of the game on disk, an installed v1 and a v2 packed into a zip, then runs
 * the updater as a child process, passing the install, archive, expected SHA-256 and the running
 * game's identity through FORD_UPDATE_* environment variables. RunUpdater ends the running game
 * once the updater prints READY; each test then reads the exit code, the output and which
 * version's files sit in the install and its ".previous" copy. Three outcomes are checked: a
 * confirmed install, a rollback when the new game never acknowledges its launch, and a wrong
 * digest refused up front.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class UpdaterTests
{
    static readonly string[] Files = { "FordUpdater.exe", "UnityPlayer.dll", "Bell at the Ford 2D_Data/globalgamemanagers",
        "Bell at the Ford 2D_Data/Managed/Assembly-CSharp.dll" };
    /// <summary>
    /// NewGame writes 1 to a launched file in a FordVillageAck directory named by its second
    /// argument; SilentGame exits without it, which the rollback test relies on.
    /// </summary>
    const string NewGame = "#!/bin/sh\nprintf 1 > \"${TMPDIR:-/tmp}/FordVillageAck-$2/launched\"\nsleep 1\n";
    const string SilentGame = "#!/bin/sh\nexit 0\n";
    /// <summary>
    /// The relative path puts the marker in the parent of the working directory, where the rollback
    /// test looks beside the install.
    /// </summary>
    const string OldGame = "#!/bin/sh\necho started > ../old-started\n";

    static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>
    /// Each file's content names its version and path, so Version tells v1 from v2 by reading a
    /// single file.
    /// </summary>
    static void WriteRelease(string root, string game, string version)
    {
        // Manifest: a header line, then per file its uppercase SHA-256 hex, a tab and its relative
        // path; the last newline is trimmed.
        var list = new StringBuilder("Ford Windows player files v1\n");
        void Add(string path, byte[] data)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, data);
            list.Append(Sha256Hex(data)).Append('\t').Append(path).Append('\n');
        }
        Add("Bell at the Ford 2D.exe", Encoding.ASCII.GetBytes(game));
        // 0x1ED is octal 0755, making the game script executable.
        File.SetUnixFileMode(Path.Combine(root, "Bell at the Ford 2D.exe"), (UnixFileMode)0x1ED);
        foreach (var file in Files) Add(file, Encoding.UTF8.GetBytes(version + " " + file));
        File.WriteAllText(Path.Combine(root, "FordReleaseFiles.txt"), list.ToString().TrimEnd('\n'));
    }

    static (string install, string archive) Prepare(string newGame)
    {
        var home = Path.Combine(Path.GetTempPath(), "ford-test-" + Guid.NewGuid().ToString("N"));
        var install = Path.Combine(home, "Bell at the Ford");
        WriteRelease(install, OldGame, "v1");
        var next = Path.Combine(home, "build", "Bell at the Ford");
        WriteRelease(next, newGame, "v2");
        var archive = Path.Combine(home, "ford-updates", Guid.NewGuid().ToString("N") + ".zip");
        Directory.CreateDirectory(Path.GetDirectoryName(archive));
        // 0x81ED in the top 16 bits of an entry's external attributes marks a Unix regular file
        // with mode 0755, so the script stays executable after extraction; entries sit under a
        // top-level "Bell at the Ford/" folder.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            foreach (var file in Directory.GetFiles(next, "*", SearchOption.AllDirectories))
                zip.CreateEntryFromFile(file, "Bell at the Ford/" + Path.GetRelativePath(next, file))
                    .ExternalAttributes = 0x81ED << 16;
        // Only the archive is kept of v2, so whatever the update installs has to come from it.
        Directory.Delete(Path.Combine(home, "build"), true);
        return (install, archive);
    }

    static (int code, string output) RunUpdater(string install, string archive, string digest)
    {
        // A sleep process acts as the running game; its PID and UTC start time are what the
        // updater is given to identify it.
        using var game = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "FordUpdater.dll"))
            { RedirectStandardOutput = true, UseShellExecute = false };
        start.Environment["FORD_UPDATE_DIRECTORY"] = install;
        start.Environment["FORD_UPDATE_ARCHIVE"] = archive;
        start.Environment["FORD_UPDATE_SHA256"] = digest;
        start.Environment["FORD_UPDATE_PID"] = game.Id.ToString();
        start.Environment["FORD_UPDATE_PROCESS_TIME"] = game.StartTime.ToUniversalTime().Ticks.ToString();
        using var updater = Process.Start(start);
        var first = updater.StandardOutput.ReadLine();
        // READY is the cue to close the game, and killing it lets the update go on; after any
        // other first line the game is left running until the end.
        if (first == "READY") game.Kill();
        // ReadLine drops the newline, so a successful run that prints nothing further yields
        // exactly "READY".
        var output = first + updater.StandardOutput.ReadToEnd();
        updater.WaitForExit();
        // After a failure before READY the sleep is still alive and is ended here.
        if (!game.HasExited) game.Kill();
        return (updater.ExitCode, output);
    }

    static string Version(string root) => File.ReadAllText(Path.Combine(root, "UnityPlayer.dll"));

    [Fact]
    public void InstallsTheUpdateAndKeepsThePrevious()
    {
        var (install, archive) = Prepare(NewGame);
        var (code, output) = RunUpdater(install, archive, Sha256Hex(File.ReadAllBytes(archive)));
        Assert.Equal((0, "READY"), (code, output));
        Assert.Equal("v2 UnityPlayer.dll", Version(install));
        Assert.Equal("v1 UnityPlayer.dll", Version(install + ".previous"));
        // The consumed archive is deleted on success.
        Assert.False(File.Exists(archive));
    }

    [Fact]
    public void RollsBackWhenTheNewVersionNeverConfirms()
    {
        var (install, archive) = Prepare(SilentGame);
        var (code, output) = RunUpdater(install, archive, Sha256Hex(File.ReadAllBytes(archive)));
        // Exit 1 even though READY was printed: the update was tried, then undone.
        Assert.Equal((1, "READY"), (code, output));
        Assert.Equal("v1 UnityPlayer.dll", Version(install));
        Assert.False(Directory.Exists(install + ".previous"));
        // The old game is started again without waiting for it; polls up to 50 × 100 ms for its
        // marker.
        for (var i = 0; i < 50 && !File.Exists(Path.Combine(install, "..", "old-started")); i++) System.Threading.Thread.Sleep(100);
        Assert.True(File.Exists(Path.Combine(install, "..", "old-started")));
    }

    [Fact]
    public void AWrongDigestIsRefusedBeforeReady()
    {
        var (install, archive) = Prepare(NewGame);
        var (code, output) = RunUpdater(install, archive, new string('0', 64));
        // Refused before READY, so the output opens with ERROR and both the install and the
        // archive are left as they were.
        Assert.Equal(1, code);
        Assert.StartsWith("ERROR ", output);
        Assert.Equal("v1 UnityPlayer.dll", Version(install));
        Assert.True(File.Exists(archive));
    }
}
