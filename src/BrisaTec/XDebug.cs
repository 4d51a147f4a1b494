using System;
using System.Diagnostics;

namespace BrisaTec
{
    /// <summary>
    /// Logging and checking facade, writing to the engine's log. Verify logs an error when its
    /// condition fails and returns the condition, so callers can back out; it never throws. The
    /// arguments after a message (or a condition) are its format arguments, unless a ParamGuard
    /// comes first: what follows a ParamGuard is the caller's file and line.
    /// </summary>
    public static class XDebug
    {
        private class Logger : ILog
        {
            public void Log(object message, params object[] args) { XDebug.Log(message, args); }
            public void LogWarning(object message, params object[] args) { XDebug.LogWarning(message, args); }
            public void LogError(object message, params object[] args) { XDebug.LogError(message, args); }
            public bool Verify(bool condition, params object[] args) { return XDebug.Verify(condition, args); }
            public bool VerifyWarn(bool condition, params object[] args) { return XDebug.VerifyWarn(condition, args); }
        }

        /// <summary>
        /// The XDebug methods as an ILog, for code that takes a log to write to.
        /// </summary>
        public static readonly ILog LogInstance = new Logger();

        /// <summary>
        /// Formats, but never throws: a bad format gives the format and the arguments as they are.
        /// </summary>
        public static string SafeFormatArgs(string format, params object[] args)
        {
            if (format == null)
            {
                return string.Empty;
            }
            if (args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                return format + " " + string.Join(", ", args);
            }
        }

        /// <summary>
        /// Names the place a Verify is made from, as its message.
        /// </summary>
        public static string Context(string context, params object[] details)
        {
            if (details == null || details.Length == 0)
            {
                return string.Format("[{0}]", context);
            }
            return string.Format("[{0}: {1}]", context, string.Join(", ", details));
        }

        public static void Log(object message, params object[] args)
        {
            UnityEngine.Debug.Log(formatMessage(message, args));
        }

        public static void LogWarning(object message, params object[] args)
        {
            UnityEngine.Debug.LogWarning(formatMessage(message, args));
        }

        public static void LogError(object message, params object[] args)
        {
            UnityEngine.Debug.LogError(formatMessage(message, args));
        }

        public static bool Verify(bool b, params object[] args)
        {
            if (!b)
            {
                LogError("Verify failed: " + formatArgs(args) + "\n" + new StackTrace(1, true));
            }
            return b;
        }

        /// <summary>
        /// Like Verify, but logs a warning.
        /// </summary>
        public static bool VerifyWarn(bool b, params object[] args)
        {
            if (!b)
            {
                LogWarning("Verify failed: " + formatArgs(args) + "\n" + new StackTrace(1, true));
            }
            return b;
        }

        // Typed forms: the format arguments are named by type; any more arguments follow them.
        public static void Log<T1>(string format, T1 a1, params object[] more) { Log((object)format, concat(more, a1)); }
        public static void Log<T1, T2, T3, T4, T5, T6, T7>(string format, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6, T7 a7, params object[] more) { Log((object)format, concat(more, a1, a2, a3, a4, a5, a6, a7)); }
        public static void LogWarning<T1>(string format, T1 a1, params object[] more) { LogWarning((object)format, concat(more, a1)); }
        public static void LogWarning<T1, T2>(string format, T1 a1, T2 a2, params object[] more) { LogWarning((object)format, concat(more, a1, a2)); }
        public static void LogError<T1>(string format, T1 a1, params object[] more) { LogError((object)format, concat(more, a1)); }
        public static bool Verify<T1>(bool b, string format, T1 a1, params object[] more) { return b || Verify(false, concat(more, format, a1)); }
        public static bool Verify<T1, T2>(bool b, string format, T1 a1, T2 a2, params object[] more) { return b || Verify(false, concat(more, format, a1, a2)); }
        public static bool Verify<T1, T2, T3>(bool b, string format, T1 a1, T2 a2, T3 a3, params object[] more) { return b || Verify(false, concat(more, format, a1, a2, a3)); }

        private static object[] concat(object[] more, params object[] first)
        {
            if (more == null || more.Length == 0)
            {
                return first;
            }
            object[] all = new object[first.Length + more.Length];
            first.CopyTo(all, 0);
            more.CopyTo(all, first.Length);
            return all;
        }

        private static string formatMessage(object message, object[] args)
        {
            string format = message as string;
            if (format == null)
            {
                return message != null ? message.ToString() : "null";
            }
            if (args != null && args.Length > 0 && args[0] is ParamGuard)
            {
                // only the caller's file and line follow: the message is already formatted
                return format;
            }
            return SafeFormatArgs(format, args);
        }

        private static string formatArgs(object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return string.Empty;
            }
            if (args[0] is ParamGuard)
            {
                // the caller's file and line
                object[] where = new object[args.Length - 1];
                Array.Copy(args, 1, where, 0, where.Length);
                return string.Join(":", where);
            }
            object[] rest = new object[args.Length - 1];
            Array.Copy(args, 1, rest, 0, rest.Length);
            return formatMessage(args[0], rest);
        }
    }
}
