using BrisaTec.Ccg;

namespace BrisaTec
{
    /// <summary>
    /// A message already serialized to JSON, with its code, the level and log to report it at, and
    /// its reliable sequence id (0 when it is sent unreliably).
    /// </summary>
    public class NetMessageNode
    {
        public readonly EMessage EMessage;
        public readonly string Data;
        public readonly LogLevel LogLevel;
        public readonly ILog Log;
        public readonly ulong Umid;

        public NetMessageNode(EMessage eMessage, string data, LogLevel logLevel, ILog log, ulong umid)
        {
            EMessage = eMessage;
            Data = data;
            LogLevel = logLevel;
            Log = log;
            Umid = umid;
        }
    }
}
