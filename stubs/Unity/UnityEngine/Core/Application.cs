// Stand-in for Unity's UnityEngine.Application, RuntimePlatform, Debug and LogType (written from the scripts' calls and Unity's public docs).
using System;
using System.IO;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        public static bool isPlaying => true;
        public static bool isBatchMode { get; internal set; }
        public static bool isFocused { get; internal set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "1.0";
        public static string unityVersion => "6000.4.0f1";
        public static RuntimePlatform platform =>
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        // The game's data folder: a player's `<name>_Data`, the folder above the game assembly's Managed folder (else the game assembly's own).
        public static string dataPath { get; internal set; }
        // Where the player keeps its files (PlayerPrefs): UNITY_PERSISTENT_DATA_PATH, or a folder under the temp dir.
        public static string persistentDataPath =>
            Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH") is { Length: > 0 } path ? path : Path.Combine(Path.GetTempPath(), "unity-standin", "Bell at the Ford");

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => Engine.RequestQuit(exitCode);
        public static void OpenURL(string url) { }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            if (Environment.CurrentManagedThreadId != Engine.MainThread) return;
            foreach (LogCallback handler in logMessageReceived?.GetInvocationList() ?? Array.Empty<Delegate>())
                try { handler(condition, stackTrace, type); } catch { }
        }
    }

    public static class Debug
    {
        // A Debug build of the player is Unity's Development Build.
#if DEBUG
        public static bool isDebugBuild => true;
#else
        public static bool isDebugBuild => false;
#endif
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            string condition = $"{exception.GetType().Name}: {exception.Message}";
            string trace = string.Join("\n", (exception.StackTrace ?? "").Split('\n').Where(l => !l.Contains(" System.Reflection.") && !l.Contains("InvokeStub_") && !l.Contains(" UnityEngine.StandIn.")));
            Print("Exception: " + condition + "\n" + trace);
            Application.RaiseLog(condition, trace, LogType.Exception);
        }

        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Print(type switch { LogType.Warning => "Warning: ", LogType.Error => "Error: ", _ => "" } + text);
            Application.RaiseLog(text, "", type);
        }

        static void Print(string text)
        {
            TextWriter output = Engine.Output;
            lock (output)
                foreach (string line in text.Split('\n'))
                    if (line.Trim().Length > 0) output.WriteLine("[log] " + line.TrimEnd('\r'));
        }
    }
}
