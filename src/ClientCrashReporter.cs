using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrisaTec.Util;
using UnityEngine;
using Debug = UnityEngine.Debug;
using StackTrace = System.Diagnostics.StackTrace;

namespace BrisaTec.Ccg {
    /// <summary>
    /// Class to report client crashes and errors.
    /// </summary>
    public class ClientCrashReporter : GlobalSingleton<ClientCrashReporter> {
        #region Constant Fields

        /// <summary>
        /// Maximum number of messages to queue up before we drop any more.  This is a
        /// safeguard against client memory blowing up if it can'treport to the server
        /// and the internet has gone down.
        /// </summary>
        private const int MessageQueueMax = 1000;

        /// <summary>
        /// Number of error to report before we stop reporting warnings to limit chatter
        /// because warnings and often frequent.
        /// </summary>
        private const int ReportWarningLimit = 10;

        /// <summary>
        /// Number of errors to report before we stop reporting new errors to avoid chatter
        /// </summary>
        private const int ReportErrorLimit = 3;

        /// <summary>
        /// A blacklist of phrases that are not reported because we dont care
        /// about them for metrics.
        /// </summary>
        /// <remarks>"Something in FMOD hasn't been implemented when it should be! contact support!"
        /// Log about this issue is emitted for every event played (we use zero 3D plane distance, which
        /// FMOD doesn't like.), which is bad thing, because can be as many as 100 per second. We
        /// don't need to report it, because we know about it.</remarks>
        private static readonly string[] MessageBlackList = new string[] {
            "Something in FMOD hasn't been implemented when it should be! contact support!"
        };

        #endregion

        #region Member Methods

        public void SetErrorReportHost(string value) {
            errorReportHost = value;
            if (string.IsNullOrEmpty(errorReportHost)) return;
            if (!errorReportHost.Contains("://")) errorReportHost = "https://" + errorReportHost; // prepend https if prefix doesnt exist. Will always be https in custom configs i.e. Gold (development) configs
            if (errorReportHost.EndsWith("/")) errorReportHost = errorReportHost.Substring(0, errorReportHost.Length - 1); // remove trailing / if one exists
        }

        public void SetEnvironment(string value) {
            environment = value;
        }

        public void SetUsername(string value) {
            username = value;
        }

        #endregion

        #region Singleton Implementation

        /// <summary>
        /// Instantiate the shared instance.
        /// </summary>
        public static void Initialize() {
            // Repeat calls are harmless; only the first call instantiates the prefab.
            if (IsInstantiated) return;
            Instantiate(GameDatabase.Instance.prefabs.ClientCrashReporter);
        }

        /// <summary>
        /// GlobalSingleton implementation so unity can get the object parentage correctly
        /// </summary>
        public override bool Awake() {
            // When the base refuses this instance, it returns before subscribing, so only the
            // accepted instance listens to the log.
            if (!base.Awake()) {
                return false;
            }

            Application.logMessageReceived += OnLogMessageReceived;
            return true;
        }

        /// <summary>
        /// GlobalSingleton implementation so unity can get the object parentage correctly
        /// </summary>
        public override void OnDestroy() {
            // Unsubscribes before base teardown so the static log event no longer references a
            // destroyed object.
            Application.logMessageReceived -= OnLogMessageReceived;
            base.OnDestroy();
        }

        private void OnLogMessageReceivedThreaded(string message, string stackTrace, LogType type) {
            
        }

        /// <summary>
        /// Called when a log message has been recevied.
        /// </summary>
        private void OnLogMessageReceived(string message, string stackTrace, LogType type) {
            // Messages this class logs about itself carry the "+ClientCrashReporter" prefix and
            // are skipped. Reporting them would loop back into this handler.
            if (string.IsNullOrEmpty(message) || message.StartsWith("+ClientCrashReporter")) return;

            // Blacklisted messages are filtered before the limit check so they use up no slots.
            if (MessageBlackList.Any(s => message.Contains(s))) return;

            // avoid int overflow
            if (type == LogType.Exception || type == LogType.Error) {
                // The counters stop at their limit instead of growing without bound. Once 3 errors
                // or 10 warnings have passed, later ones of that kind are dropped for the rest of
                // the session. Exceptions and errors share one counter.
                if (reportedErrorCount >= ReportErrorLimit) return;
                reportedErrorCount++;
            }
            else if (type == LogType.Warning) {
                if (reportedWarningCount >= ReportWarningLimit) return;
                reportedWarningCount++;
            }
            else {
                // Plain logs and asserts are never reported.
                return;
            }

            //if this message is known to be something we dont want to include, dont report it.
            foreach (var s in MessageBlackList) {
                // Blacklisted messages were already filtered before the limit check above.
                if (message.Contains(s)) return;
            }
            
            try {
                var traceArg = string.Empty;
                var traceSys = string.Empty;

                // Only errors and exceptions pay the cost of capturing extra traces. For warnings
                // both stay empty.
                if (type == LogType.Exception || type == LogType.Error) {
                    // Each capture is wrapped on its own, so a failure in one still leaves the
                    // other and the report intact.
                    try {
                        traceArg = new StackTrace().ToString();
                    }
                    catch (Exception e) {
                        XDebug.LogError("+ClientCrashReporter.OnLogMessageReceived - Failed System.Diagnostics.StackTrace {0}", e);
                    }

                    try {
                        traceSys = StackTraceUtility.ExtractStackTrace();
                    }
                    catch (Exception e) {
                        XDebug.LogError("+ClientCrashReporter.OnLogMessageReceived - Failed UnityEngine.StackTraceUtility.ExtractStackTrace {0}", e);
                    }

                    // When Unity's own trace is missing or shorter than three lines, the extra
                    // traces are also written to the local log.
                    if (string.IsNullOrEmpty(stackTrace) || stackTrace.Count(ch => ch == '\n') < 3)
                        XDebug.Log("+ClientCrashReporter Message:{0} StackTraceEx:\n{1}\n{2}", message, traceArg ?? "", traceSys ?? "");
                }

                // The traces are passed in a different order from the parameter names: the
                // Unity-supplied trace goes in as stackTraceArg, the System.Diagnostics trace as
                // stackTraceSys, and the StackTraceUtility trace as stackTraceUnity.
                EnqueueClientErrorRecord(message, stackTrace, traceArg, traceSys, type);
            }
            catch (Exception e) {
                XDebug.LogError("+ClientCrashReporter.OnLogMessageReceived({0}, {1}, {2}) - Unhandled exception: {3}",
                    message ?? "", stackTrace ?? "", type, e);
            }
        }

        #endregion

        #region Error Queue Logic

        /// <summary>
        /// Queue of client errors logs that occur that should be reported to the server.
        /// </summary>
        private readonly List<ClientErrorRecord> MessageQueue = new List<ClientErrorRecord>();

        /// <summary>
        /// The username associated with this server instance.
        /// </summary>
        private string username;

        /// <summary>
        /// Path appended to <see cref="errorReportHost"/>.
        /// This should match whatever mvc controller route is used.
        /// </summary>
        private const string UrlPath = "/ClientError/";

        /// <summary>
        /// Number of errors reported to limit chatter
        /// </summary>
        private int reportedErrorCount;

        /// <summary>
        /// Number of warnings reported to limit chatter
        /// </summary>
        private int reportedWarningCount;

        /// <summary>
        /// Queue a ClientError data object to send to the log at the next update tick.
        /// </summary>
        private void EnqueueClientErrorRecord(string message, string stackTraceArg, string stackTraceSys, string stackTraceUnity, LogType logType) {
            // Editor and debug builds never queue or send, so the limits above are still consumed
            // there but nothing leaves the client.
            if (Application.isEditor || Debug.isDebugBuild) {
                // no need for error logs in a development build or editor play
                return;
            }

            var clientErrorRecord = new ClientErrorRecord(DateTime.UtcNow, "0.16.1.18", "v16.1", 14537,
                environment, username, message, stackTraceArg, stackTraceSys, stackTraceUnity, logType.ToString());

            // When the queue is full the new record is dropped, but the send coroutine is still
            // started if it is idle.
            if (MessageQueue.Count < MessageQueueMax) {
                MessageQueue.Add(clientErrorRecord);
            }

            // At most one send coroutine runs at a time. It drains records added while it is
            // running, and the finally block clears it so a later error can start a new one.
            if (SendCoroutine == null) {
                MonoBehaviourUtil.SafeStartCoroutine(this, ref SendCoroutine, DoSend());
            }
        }

        #endregion

        #region Send Error Logic

        /// <summary>
        /// Top-level message overriding host to send Client Crash reports to.
        /// </summary>
        private string errorReportHost = "https://www.cardgame.example";

        /// <summary>
        /// If non-null, We have kicked off a coroutine to send Client Error urls.
        /// </summary>
        private Coroutine SendCoroutine;

        /// <summary>
        /// Environment name reported with each client error.
        /// </summary>
        private string environment;

        /// <summary>
        /// Send all queued client error reports to the server and erase them from the queue.
        /// </summary>
        private IEnumerator DoSend() {
            try {
                // The URI is built once per run, so a host change takes effect on the next run.
                string uri = errorReportHost + UrlPath;
                while (MessageQueue.Count > 0) {
                    ClientErrorRecord error = MessageQueue[0];
                    // Records are removed before sending and are not re-queued on failure, so each
                    // record is attempted only once.
                    MessageQueue.RemoveAt(0);
                    StringBuilder builder = new StringBuilder();
                    builder.AppendFormKeyValue("ClientTimestamp", error.ClientTimestamp.ToString("o"));
                    builder.AppendFormKeyValue("Version", error.Version);
                    builder.AppendFormKeyValue("Branch", error.Branch);
                    builder.AppendFormKeyValue("Revision", error.Revision.ToString());
                    builder.AppendFormKeyValue("Environment", error.Environment);
                    builder.AppendFormKeyValue("Username", error.Username);
                    builder.AppendFormKeyValue("LogType", error.LogType);
                    builder.AppendFormKeyValue("Message", error.Message);
                    builder.AppendFormKeyValue("StackTraceArg", error.StackTraceArg);
                    builder.AppendFormKeyValue("StackTraceSys", error.StackTraceSys);
                    builder.AppendFormKeyValue("StackTraceUnity", error.StackTraceUnity);

                    var webRequest = new UnityEngine.Networking.UnityWebRequest(uri);
   
                    webRequest.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(Encoding.UTF8.GetBytes(builder.ToString()));
                    webRequest.uploadHandler.contentType = "application/x-www-form-urlencoded";
                    webRequest.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
                    webRequest.method = "POST";
                    
                    yield return webRequest.SendWebRequest();

                    // Only transport failures count as failed here. HTTP error statuses fall into
                    // the uploaded branch with their status code.
                    if (webRequest.isNetworkError) {
                        XDebug.Log("+ClientCrashReporter - Failed to upload error: {0} to {1}", webRequest.error, uri);
                    }
                    else {
                        XDebug.Log("+ClientCrashReporter - Uploaded error StatusCode: {0}; response: {1}; error: {2}", webRequest.responseCode, webRequest.downloadHandler.text, error.Message);
                    }
                }
            }
            finally {
                // Runs even when the coroutine is stopped or throws, so a new send can always
                // start afterwards.
                SendCoroutine = null;
            }            
        }

        #endregion
    }
}
