/*
 * Installs a downloaded zip over an existing game directory, using only paths, a digest and a
 * process identity read from FORD_UPDATE_* environment variables. Main turns the directory into a
 * per-directory mutex so only one install runs at a time, confirms the launching process by PID
 * and start time, then calls Install. Install verifies and extracts the archive into a sibling
 * stage directory, prints READY and waits for the old process to exit, then swaps directories by
 * renaming and launches the new build, undoing the renames if anything fails. Before READY, errors
 * go to the console as an ERROR line; after it, they go to a message box on Windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Actor.Presentation;

internal static class FordUpdater
{
    [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr window, string message, string title, uint type);

    /// <summary>
    /// Reads FORD_UPDATE_&lt;name&gt;; a missing, empty or whitespace-only value throws
    /// InvalidDataException, which Main's catch reports like any other failure.
    /// </summary>
    private static string Required(string name)
    {
        var value = Environment.GetEnvironmentVariable("FORD_UPDATE_" + name);
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("Запустите обновление из игры.");
        return value;
    }

    [STAThread]
    private static int Main()
    {
        // handedOff becomes true once READY is printed, and originalExited once the old process is
        // seen to exit; together they choose how the catch block reports failure and whether it
        // restarts the game.
        var originalExited = false;
        var handedOff = false;
        string installDirectory = null;
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            var directory = Path.GetFullPath(Required("DIRECTORY"));
            installDirectory = directory;
            var archive = Path.GetFullPath(Required("ARCHIVE"));
            var digest = Required("SHA256");
            var pid = int.Parse(Required("PID"), CultureInfo.InvariantCulture);
            var processTime = long.Parse(Required("PROCESS_TIME"), CultureInfo.InvariantCulture);
            string mutexName;
            // The lock name is the hex SHA-256 of the upper-cased full path, so two spellings of a
            // path that differ only in case contend for the same mutex.
            using (var sha = SHA256.Create())
            {
                mutexName = "Local\\FordUpdate-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    directory.ToUpperInvariant()))).Replace("-", "");
            }
            using (var mutex = new Mutex(false, mutexName))
            {
                bool locked;
                // WaitOne(0) never blocks. An AbandonedMutexException still hands ownership to
                // this thread, so it counts as acquired.
                try { locked = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked) { originalExited = false; throw new IOException("Другое обновление уже выполняется."); }
                try
                {
                    // OwnedProcess gives null when the PID no longer exists and throws when the
                    // PID now belongs to a different process.
                    using (var owner = OwnedProcess(pid, processTime))
                    {
                        if (owner == null) throw new IOException("Игра закрылась до начала установки.");
                        // The callback runs inside Install after extraction and the stage check,
                        // before root is renamed. If the 60 s wait times out, the exception leaves
                        // Install before any rename, so the installed game is untouched.
                        Install(directory, archive, digest, LaunchUpdated, () =>
                        {
                            Console.WriteLine("READY");
                            Console.Out.Flush();
                            handedOff = true;
                            if (!owner.WaitForExit(60000))
                                throw new IOException("Игра ещё работает. Закройте её и повторите обновление.");
                            originalExited = true;
                        });
                    }
                }
                finally { mutex.ReleaseMutex(); }
            }
            // The download is removed only after a successful install; every failure path keeps
            // it.
            CleanupDownload(archive);
            return 0;
        }
        catch (Exception ex)
        {
            var message = "Обновление не установлено. " + ex.Message;
            try
            {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.log"), ex.ToString());
            }
            catch (IOException) { }
            if (!handedOff)
            {
                Console.WriteLine("ERROR " + ex.Message.Replace('\n', ' ').Replace('\r', ' '));
                return 1;
            }
            // The old build is restarted only if it was seen to exit, because otherwise it is
            // still running. Install's rollback has normally renamed the backup back into root
            // before the exception arrives here.
            if (originalExited && installDirectory != null)
            {
                try
                {
                    FordWindowsUpdateLayout.Check(installDirectory, true);
                    using (StartGame(installDirectory, "")) { }
                }
                catch (Exception launchException) { message = message + Environment.NewLine + launchException.Message; }
            }
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                MessageBox(IntPtr.Zero, message, "Колокол у брода", 0x30u);
            return 1;
        }
    }

    private static Process OwnedProcess(int pid, long start)
    {
        Process candidate;
        try { candidate = Process.GetProcessById(pid); }
        catch (ArgumentException) { return null; }
        try
        {
            // The tolerance is TicksPerSecond / 20 = 500,000 ticks, i.e. 50 ms. PROCESS_TIME is
            // compared with UTC ticks, so a value recorded in local time fails this check. Any
            // exception, including one from reading StartTime, disposes the candidate before
            // rethrowing.
            if (Math.Abs(candidate.StartTime.ToUniversalTime().Ticks - start) > TimeSpan.TicksPerSecond / 20)
                throw new InvalidOperationException("Предыдущий игровой процесс уже сменился.");
            return candidate;
        }
        catch { candidate.Dispose(); throw; }
    }

    private static Process StartGame(string directory, string arguments)
    {
        // UseShellExecute is false, so the executable starts directly in the given working
        // directory. A null result from Process.Start becomes an IOException.
        var start = new ProcessStartInfo(Path.Combine(directory, FordWindowsUpdateLayout.Game), arguments);
        start.WorkingDirectory = directory;
        start.UseShellExecute = false;
        return Process.Start(start) ?? throw new IOException("Windows не смогла запустить игру.");
    }

    private static void LaunchUpdated(string directory)
    {
        // The token goes to the new build as an argument and names a fresh temp folder. Success
        // means a one-byte "launched" file appears there while the process is still running.
        // Polling happens every 125 ms.
        var token = Guid.NewGuid().ToString("N");
        var receiptDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FordVillageAck-" + token)).FullName;
        var receipt = Path.Combine(receiptDirectory, "launched");
        try
        {
            using (var process = StartGame(directory, "--ford-update-launch " + token))
            {
                var sw = Stopwatch.StartNew();
                while (!process.WaitForExit(125))
                {
                    if (File.Exists(receipt) && new FileInfo(receipt).Length == 1) return;
                    // After 120 s without a receipt the window is asked to close, given 4 s, then
                    // killed. Falling out of the loop, or the process exiting early, throws, which
                    // makes Install roll back.
                    if (sw.Elapsed.TotalSeconds >= 120)
                    {
                        process.CloseMainWindow();
                        if (!process.WaitForExit(4000)) { process.Kill(); process.WaitForExit(); }
                        break;
                    }
                }
                throw new IOException("Новая версия не подтвердила загрузку деревни. Восстанавливаем предыдущую.");
            }
        }
        finally
        {
            // Both deletes are non-recursive, and their failures are ignored so cleanup never
            // hides the launch outcome.
            try
            {
                File.Delete(receipt);
                Directory.Delete(receiptDirectory, false);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Attempts run from 0 to 12, so there are up to 13 tries 200 ms apart. An IOException is
    /// retried only while the source still exists and the destination does not. The failure on the
    /// last attempt propagates.
    /// </summary>
    private static void Move(string from, string to)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { Directory.Move(from, to); break; }
            catch (IOException) when (attempt < 12 && Directory.Exists(from) && !Directory.Exists(to))
            { Thread.Sleep(200); }
            catch (UnauthorizedAccessException) when (attempt < 12) { Thread.Sleep(200); }
        }
    }

    /// <summary>
    /// Returns the folder now holding the old version. Stage and backup are siblings of root, so
    /// each Directory.Move is a rename within one volume, and the GUID token keeps the names
    /// unique.
    /// </summary>
    internal static string Install(string root, string archive, string digest, Action<string> launch, Action ready = null)
    {
        FordWindowsUpdateLayout.Check(root, true);
        var parent = Directory.GetParent(root).FullName;
        var token = Guid.NewGuid().ToString("N");
        var stage = Path.Combine(parent, ".ford-install-" + token);
        var backup = Path.Combine(parent, "Bell at the Ford.previous-" + token);
        Directory.CreateDirectory(stage);
        var moved = false;
        var installed = false;
        try
        {
            using (var stream = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The digest is matched case-insensitively against the dash-free hex hash. The
                // same handle opened with FileShare.Read is rewound and extracted, so other
                // writers cannot change the file between hashing and reading.
                using (var sha = SHA256.Create())
                    if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), digest,
                            StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Контрольная сумма архива изменилась.");
                stream.Position = 0;
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true)) Extract(zip, stage);
            }
            FordWindowsUpdateLayout.Check(stage, false);
            if (ready != null) ready();
            // Root is checked again because the wait inside ready can last up to a minute.
            FordWindowsUpdateLayout.Check(root, true);
            Move(root, backup);
            moved = true;
            Move(stage, root);
            installed = true;
            launch(root);
            return KeepPrevious(root, backup);
        }
        catch
        {
            // Rollback undoes the renames in reverse order. First the new files go back to stage,
            // then the backup returns to root. The finally block then deletes stage.
            if (installed) Move(root, stage);
            if (moved) Move(backup, root);
            throw;
        }
        finally { if (Directory.Exists(stage)) DeleteOwnedStage(stage); }
    }

    /// <summary>
    /// Writes root's path into the backup as a receipt, then replaces any existing
    /// root+".previous". Every delete here is non-recursive, so an unlisted file left in the old
    /// folder throws and the backup path is returned instead.
    /// </summary>
    private static string KeepPrevious(string root, string backup)
    {
        var previous = root + ".previous";
        try
        {
            File.WriteAllText(Path.Combine(backup, FordWindowsUpdateLayout.Receipt), root);
            if (Directory.Exists(previous))
            {
                FordWindowsUpdateLayout.Check(previous, false, root);
                var list = Path.Combine(previous, FordWindowsUpdateLayout.Inventory);
                var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The first inventory line is skipped, and each later line is read from its 66th
                // character as a slash-separated path.
                foreach (var line in File.ReadAllLines(list).Skip(1))
                {
                    var file = Path.Combine(previous,
                        line.Substring(65).Replace('/', Path.DirectorySeparatorChar));
                    FordWindowsUpdateLayout.CheckAncestors(Path.GetDirectoryName(file));
                    File.Delete(file);
                    // For the path a/b/c.dll this records previous\a\b and previous\a. Sorting by
                    // length afterwards deletes children before their parents.
                    for (var parent = Path.GetDirectoryName(file); parent != previous;
                        parent = Path.GetDirectoryName(parent)) directories.Add(parent);
                }
                foreach (var directory in directories.OrderByDescending(d => d.Length))
                    Directory.Delete(directory, false);
                File.Delete(list);
                File.Delete(Path.Combine(previous, FordWindowsUpdateLayout.Receipt));
                Directory.Delete(previous, false);
            }
            Move(backup, previous);
            return previous;
        }
        // A locked convenience backup must not strand the new game before it starts.
        catch (IOException) { return backup; }
        catch (InvalidDataException) { return backup; }
        catch (UnauthorizedAccessException) { return backup; }
    }

    private static void DeleteOwnedStage(string path)
    {
        // The final directory belongs to the player. Never delete through a link
        // that may have been substituted after the handoff.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return;
        // Reparse-point entries are skipped rather than followed, and the folder is removed only
        // if nothing is left in it.
        foreach (var entry in Directory.EnumerateFileSystemEntries(path))
        {
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
            if ((attributes & FileAttributes.Directory) != 0) DeleteOwnedStage(entry);
            else File.Delete(entry);
        }
        if (!Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
    }

    internal static void Extract(ZipArchive zip, string stage)
    {
        // The limits are at most 30,000 entries and a shared 3 GiB budget of unpacked bytes. Each
        // entry must sit under the Folder prefix and must not repeat a name already seen, ignoring
        // case. Entries whose external attribute bits mark a link are rejected with the same
        // error.
        if (zip.Entries.Count > 30000) throw new InvalidDataException("Слишком много файлов в архиве.");
        const string prefix = FordWindowsUpdateLayout.Folder + "/";
        long budget = 3L * 1024 * 1024 * 1024;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var buffer = new byte[81920];
        foreach (var entry in zip.Entries)
        {
            var name = entry.FullName;
            if (!name.StartsWith(prefix, StringComparison.Ordinal) || !seen.Add(name) ||
                (entry.ExternalAttributes & 0x400) != 0 || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                throw new InvalidDataException("Некорректный путь или ссылка в архиве.");
            if (name == prefix) continue;
            var relative = name.Substring(prefix.Length);
            var directory = relative.EndsWith("/", StringComparison.Ordinal);
            if (directory) relative = relative.Substring(0, relative.Length - 1);
            FordWindowsUpdateLayout.CheckPath(relative);
            var target = Path.Combine(stage, relative.Replace('/', Path.DirectorySeparatorChar));
            if (directory) { Directory.CreateDirectory(target); continue; }
            // The declared length is checked against the remaining budget first. Bytes are then
            // counted while copying, so a header that understates or overstates the size is
            // caught. For example, after a 2 GiB file the budget is 1 GiB, and a 1.5 GiB entry is
            // refused.
            if (entry.Length > budget) throw new InvalidDataException("Превышен размер распакованной игры.");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // FileMode.CreateNew refuses to overwrite, so two entries that resolve to the same
            // file on disk fail instead of replacing each other.
            using (var source = entry.Open())
            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                long written = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
                {
                    written += read;
                    if (written > entry.Length) throw new InvalidDataException("Ошибка размера файла в архиве.");
                    output.Write(buffer, 0, read);
                }
                if (written != entry.Length) throw new InvalidDataException("Неполный файл в архиве.");
                budget -= written;
            }
            // Outside Windows, nonzero permission bits from the upper half of the external
            // attributes are applied to the extracted file.
            if (!OperatingSystem.IsWindows() && ((entry.ExternalAttributes >> 16) & 0x1FF) != 0)
                File.SetUnixFileMode(target, (UnixFileMode)((entry.ExternalAttributes >> 16) & 0x1FF));
        }
    }

    private static void CleanupDownload(string archive)
    {
        // Deletes the archive only when it is a .zip named by an "N"-format GUID inside a folder
        // called ford-updates. An archive found anywhere else is left in place, and delete
        // failures are ignored.
        var directory = Directory.GetParent(archive);
        if (directory != null && directory.Name == "ford-updates" && Path.GetExtension(archive) == ".zip" &&
            Guid.TryParseExact(Path.GetFileNameWithoutExtension(archive), "N", out _))
        {
            try { File.Delete(archive); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
