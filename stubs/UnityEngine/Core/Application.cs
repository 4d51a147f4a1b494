// Engine stand-in: the running player: folders on disk, platform, quitting, and the log.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        // The folders default to ones under the current directory; the start program may set them (EngineHost.SetPaths).
        static string s_DataPath;
        static string s_PersistentDataPath;
        static string s_StreamingAssetsPath;

        public static string dataPath
        {
            get => s_DataPath ?? Path.Combine(Environment.CurrentDirectory, "Data");
            internal set => s_DataPath = value;
        }
        public static string persistentDataPath
        {
            get => s_PersistentDataPath ?? Path.Combine(Environment.CurrentDirectory, "PersistentData");
            internal set => s_PersistentDataPath = value;
        }
        public static string streamingAssetsPath
        {
            get => s_StreamingAssetsPath ?? Path.Combine(dataPath, "StreamingAssets");
            internal set => s_StreamingAssetsPath = value;
        }

        /// <summary>
        /// Only the three desktop players come out here, never an editor or another platform.
        /// </summary>
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer :
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// These are fixed here, unlike Unity: never the editor, and always playing and focused.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;

        internal static bool s_QuitRequested;

        /// <summary>
        /// This only sets s_QuitRequested, while Unity's Quit shuts the player down.
        /// </summary>
        public static void Quit() => s_QuitRequested = true;

        // No browser here: the address is written to the log.
        public static void OpenURL(string url) => Log(LogType.Log, "OpenURL: " + url);

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Log(LogType type, object message)
        {
            var exception = message as Exception;
            string text = exception != null ? exception.GetType().Name + ": " + exception.Message : message?.ToString() ?? "Null";
            string stackTrace = exception != null ? exception.StackTrace ?? "" : Environment.StackTrace;
            if (type == LogType.Log) Console.Out.WriteLine(text);
            else Console.Error.WriteLine(type + ": " + (exception?.ToString() ?? text));
            logMessageReceived?.Invoke(text, stackTrace, type);
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17
    }
}
