using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    /// <summary>
    ///     Object to provide periodic pings, force disconnect when times have gone
    ///     far beyond threshold, and report client stats to the server.
    /// </summary>
    public class Ping {
        #region Constants

        /// <summary>
        ///     Ms interval between client initiated ping.
        /// </summary>
        private const long PingInterval = 5 * 1000;

        /// <summary>
        ///     Maximum number of ping responses we store for computing our moving average.
        /// </summary>
        private const int PingHistory = 30;

        /// <summary>
        ///     Ms interval between client reporting stats to server.
        /// </summary>
        private const long PingReportInterval = 60 * 1000;

        /// <summary>
        ///     Ms a response to a ping request needs to go without being seen before
        ///     forcing a close of the socket connection to try and get a differnt
        ///     route by reconnecting.
        /// </summary>
        private const long DisconnectThreshold = 15 * 1000;

        #endregion

        #region Member Properties

        /// <summary>
        ///     Last time (in ms) a ping response was received.
        /// </summary>
        public long LastReceivedPingResponse { get { return lastReceived; } }

        #endregion

        #region Member Data

        /// <summary>
        ///     List time client sent unanswered ping messages to server. Used for computing moving average and drop threshold.
        /// </summary>
        private readonly List<long> sent = new List<long>();

        /// <summary>
        ///     List of moving averages comptued for when we send periodic stats to server.
        /// </summary>
        private readonly List<int> movingAverage = new List<int>();

        /// <summary>
        ///     Sum of all moving average for computing average on periodic stat reporting.
        /// </summary>
        private float movingAverageSum;

        /// <summary>
        ///     Time in ms when we last sent a ping response.
        /// </summary>
        private long lastSent;

        /// <summary>
        ///     Time in ms when we last recieved a response to our ping.
        /// </summary>
        private long lastReceived;

        /// <summary>
        ///     Time in ms when we last report our moving average to the server.
        /// </summary>
        private long lastReport;

        /// <summary>
        ///     Number of times we detected we were disconnected without the ner messaging seeing the disconnect first.
        /// </summary>
        private long dropCount;

        #endregion

        #region Public Methods

        /// <summary>
        ///     Reset pinging on a new login.
        /// </summary>
        public void Reset() {
            // Leaves lastReceived, the moving average and dropCount untouched, so statistics carry
            // across logins.
            sent.Clear();
            lastSent = 0L;
        }

        /// <summary>
        ///     Update is called once per frame while we are connected to the server.
        ///     Wakes up and provide periodic pings and logging, and call our drop logic
        ///     if we haven't had ping response in a while.
        /// </summary>
        public void Update() {
            // no need to ping while in local standalone mode
            // Add a check for if the soket is still connected, users can get into a state if they leave the game connected 
            // to a test server that was taken down that results in pings. Have to close & reconnect to fix the situation.
            if (ClientController.Instance.IsStandAlone || !ClientController.Instance.IsLoggedIn || ClientController.Instance.IsReconnecting)
                return;

            long timeNow = XTime.Milliseconds;
            // The oldest unanswered ping is sent[0]. If it is older than 15000 ms, the connection
            // is dropped immediately so the client reconnects, possibly by another route.
            if (sent.Count > 0 && timeNow - sent[0] > DisconnectThreshold) {
                XDebug.LogWarning($"Ping response delay exceeded threshold. Sent:{sent[0]}; Now:{timeNow}; Dropping connection to allow reconnect...");
                // Clears the pending pings first, so the next frame does not trigger a second drop
                // for the same stale ping.
                Reset();
                dropCount++;
                ClientController.Instance.DropConnection(0f);

                return;
            }

            // Sends at most one ping every 5000 ms. Because lastSent starts at 0, the first
            // eligible frame pings right away.
            if (timeNow - lastSent <= PingInterval)
                return;

            lastSent = timeNow;
            sent.Add(timeNow);
            ClientController.Instance.SendUnreliable(new PingMessage_ClFe(timeNow));
        }

        /// <summary>
        /// Receive a ping response from the server and update the latency statistics.
        /// </summary>
        public bool Receive(PingMessage_FeCl message) {
            if (!XDebug.Verify(message != null)) {
                return false;
            }
            long timeNow = XTime.Milliseconds;
            lastReceived = timeNow;

            // Responses are matched against any pending ping; older pending pings are treated as
            // lost and discarded. An unknown or late reply counts as received but adds no latency sample.
            int index = sent.IndexOf(message.Time);
            if (index < 0) {
                XDebug.LogWarning("Received unmatched ping message with time delta:{0}ms", timeNow - message.Time);
                return false;
            }
            sent.RemoveRange(0, index);

            // Keep a circular buffer of our latest ping responses, used for
            // computing ping latency average since we use those ourself and we
            // send the average to the server for server wide monitoring.
            int lastPing = (int) (timeNow - sent[0]);
            sent.RemoveAt(0);
            // A window of at most 30 samples with a running sum keeps the average O(1). Example:
            // 30 samples summing 1800 ms give an average of 60.
            while (movingAverage.Count >= PingHistory) {
                movingAverageSum -= movingAverage[0];
                movingAverage.RemoveAt(0);
            }

            movingAverage.Add(lastPing);
            movingAverageSum += lastPing;

            // A report goes out at most every 60000 ms, and only once the window holds all 30
            // samples, which takes at least about 150 s at one ping per 5 s.
            if (timeNow - lastReport <= PingReportInterval || movingAverage.Count < PingHistory)
                return true;

            float average = movingAverageSum / movingAverage.Count;
            ClientController.LogToServer(LogLevel.Info, $"Average Ping={average}");

            if (dropCount > 0L) {
                ClientController.LogToServer(LogLevel.Info, $"Connections dropped by client:{dropCount}");
                dropCount = 0L;
            }

            lastReport = timeNow;
            return true;
        }

        #endregion
    }
}
