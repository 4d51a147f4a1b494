/*
 * Holds one error report from the client: when it happened, build and environment details, the
 * user, the message, three stack traces and the log type. Properties are public get/set, so a
 * record can be filled field by field after the parameterless constructor.
 */
namespace BrisaTec.Ccg
{
    using System;

    public class ClientErrorRecord
    {
        public DateTime ClientTimestamp { get; set; }
        public string Version { get; set; }
        public string Branch { get; set; }
        public int Revision { get; set; }
        public string Environment { get; set; }
        public string Username { get; set; }
        public string Message { get; set; }
        public string StackTraceArg { get; set; }
        public string StackTraceSys { get; set; }
        public string StackTraceUnity { get; set; }
        public string LogType { get; set; }

        public ClientErrorRecord() { }

        /// <summary>
        /// Arguments map to properties in declaration order; message comes before the three stack
        /// traces.
        /// </summary>
        public ClientErrorRecord(DateTime timestamp, string version, string branch, int revision, string environment, string username, string message,string stackTraceArg, string stackTraceSys, string stackTraceUnity, string logType)
        {
            ClientTimestamp = timestamp;
            Version = version;
            Branch = branch;
            Revision = revision;
            Environment = environment;
            Username = username;
            Message = message;
            StackTraceArg = stackTraceArg;
            StackTraceSys = stackTraceSys;
            StackTraceUnity = stackTraceUnity;
            LogType = logType;
        }
    }
}
