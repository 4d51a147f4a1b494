// Engine stand-in: log to the console (and to Application.logMessageReceived).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        // A development build unless the host says otherwise (the crash reporter sends only from a
        // player build).
        public static bool isDebugBuild { get; set; } = true;

        public static void Log(object message) => Application.Log(LogType.Log, message);
        /// <summary>
        /// The context argument is dropped here in every overload, while Unity keeps it to tie the
        /// message to that object.
        /// </summary>
        public static void Log(object message, Object context) => Application.Log(LogType.Log, message);
        public static void LogWarning(object message) => Application.Log(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Application.Log(LogType.Warning, message);
        public static void LogError(object message) => Application.Log(LogType.Error, message);
        public static void LogError(object message, Object context) => Application.Log(LogType.Error, message);
        public static void LogException(Exception exception) => Application.Log(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Application.Log(LogType.Exception, exception);

        public static void Assert(bool condition)
        {
            if (!condition) Application.Log(LogType.Assert, "Assertion failed");
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition) Application.Log(LogType.Assert, message);
        }
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }
}
