using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Actor.Presentation
{
    /// <summary>
    /// Hands a checked release archive to FordUpdater, which sits beside the game: it unpacks the archive, waits for the game
    /// to quit, swaps the install and starts the new version. Start returns once FordUpdater reports READY (or ERROR).
    /// </summary>
    internal static class FordWindowsUpdateInstaller
    {
        // The install folder holds the player and its <name>_Data folder (Application.dataPath), read once on the main thread.
        private static readonly string InstallDirectory = Path.GetDirectoryName(Application.dataPath);
        private static readonly string Updater = Path.Combine(InstallDirectory, "FordUpdater.exe");

        internal static bool Supported => File.Exists(Updater);

        /// <summary>Where downloads wait for the updater: beside the install folder, which the updater replaces.</summary>
        internal static string WorkRoot => Path.Combine(Path.GetDirectoryName(InstallDirectory), "ford-updates");

        internal static bool Start(string file, string sha256, out string error)
        {
            error = null;
            var self = Process.GetCurrentProcess();
            var start = new ProcessStartInfo(Updater)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = InstallDirectory,
            };
            start.Environment["FORD_UPDATE_DIRECTORY"] = InstallDirectory;
            // Resolved against this process's current directory before it is handed over, because
            // the updater runs with the install folder as its working directory.
            start.Environment["FORD_UPDATE_ARCHIVE"] = Path.GetFullPath(file);
            start.Environment["FORD_UPDATE_SHA256"] = sha256;
            start.Environment["FORD_UPDATE_PID"] = self.Id.ToString(CultureInfo.InvariantCulture);
            // UTC ticks in the invariant culture give a digit string that does not change with
            // time zone or locale.
            start.Environment["FORD_UPDATE_PROCESS_TIME"] = self.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
            Process updater;
            try { updater = Process.Start(start); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { error = "Не удалось запустить программу обновления."; return false; }
            // Blocks the caller until the updater prints READY, prints an ERROR line or closes its
            // output. Any other line is skipped.
            for (string line; (line = updater.StandardOutput.ReadLine()) != null;)
            {
                if (line == "READY" || line.StartsWith("ERROR ", StringComparison.Ordinal)) UnityEngine.Debug.Log("FordUpdater: " + line);
                if (line == "READY") return true;
                // Drops the six-character "ERROR " prefix, so "ERROR disk full" yields "disk
                // full".
                if (line.StartsWith("ERROR ", StringComparison.Ordinal)) { error = line.Substring(6); return false; }
            }
            error = "Программа обновления завершилась без ответа.";
            return false;
        }
    }

    /// <summary>Android asks the system for a network before a transfer; other platforms have it at once.</summary>
    internal static class AndroidNetworkReadiness
    {
        /// <summary>
        /// There is nothing to wait for here: no network handle is returned, and Bypass leaves the
        /// request as it is.
        /// </summary>
        internal static object Network() => null;
        internal static void Bypass(UnityEngine.Networking.UnityWebRequest request) { }
    }
}
