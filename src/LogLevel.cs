/*
 * Log severities from Off through Error, with upper-case aliases.
 */
namespace BrisaTec.Ccg
{
    public enum LogLevel
    {
        Off,
        Debug,
        Info,
        Warning,
        Error,
        /// <summary>
        /// Aliases share values: INFO equals Info (2), ERROR equals Error (4).
        /// </summary>
        INFO = Info,
        ERROR = Error,
    }
}
