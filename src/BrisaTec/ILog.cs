namespace BrisaTec
{
    /// <summary>
    /// A log to write to; XDebug.LogInstance writes through XDebug.
    /// </summary>
    public interface ILog
    {
        void Log(object message, params object[] args);
        void LogWarning(object message, params object[] args);
        void LogError(object message, params object[] args);
        bool Verify(bool condition, params object[] args);
        bool VerifyWarn(bool condition, params object[] args);
    }
}
