using System;
using System.Collections.Generic;
using BrisaTec;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Sent from server to client when dailymissions get added. This can happen on a reset
    /// or even upon login depending if new missions should be generated at given time.
    /// </summary>
    public class DailyMissionsAdded_FeCl : NetMessage
    {
        public List<SDailyMissionState> Missions;
        public DateTime LastDailyMissionRefresh;

        /// <summary>
        /// Private so that only the serializer builds an empty instance; callers must supply
        /// missions.
        /// </summary>
        private DailyMissionsAdded_FeCl()
            : base(EMessage.DailyMissionsAdded)
        {
        }

        public DailyMissionsAdded_FeCl(List<SDailyMissionState> missions, DateTime lastDailyMissionRefresh)
            : this()
        {
            Missions = missions;
            LastDailyMissionRefresh = lastDailyMissionRefresh;
        }

        /// <summary>
        /// Convenience overload that wraps a single mission in a one-element list, so receivers
        /// always handle a list.
        /// </summary>
        public DailyMissionsAdded_FeCl(SDailyMissionState mission, DateTime lastDailyMissionRefresh)
            : this(new List<SDailyMissionState> { mission }, lastDailyMissionRefresh)
        {

        }
    }

    /// <summary>
    /// Sent from server to client when dailymissions get removed (after claim is performed).
    /// </summary>
    public class DailyMissionsRemoved_FeCl : NetMessage
    {
        public List<SDailyMissionState> Missions;

        /// <summary>
        /// Private parameterless constructor used only when deserializing.
        /// </summary>
        private DailyMissionsRemoved_FeCl()
            : base(EMessage.DailyMissionsRemoved)
        {
        }

        public DailyMissionsRemoved_FeCl(List<SDailyMissionState> missions)
            : base(EMessage.DailyMissionsRemoved)
        {
            Missions = missions;
        }
    }

    /// <summary>
    /// Sent from client to server when replacing a daily mission with a randomly generated one
    /// </summary>
    [Readable(MaxLen = 80)]
    public class DailyMissionReroll_ClFe : NetMessage
    {
        /// <summary>
        /// Identifies the mission to replace; the server's answer carries the same message id,
        /// DailyMissionReroll.
        /// </summary>
        public GUID MissionGuid;

        private DailyMissionReroll_ClFe()
            : base(EMessage.DailyMissionReroll)
        {
        }

        public DailyMissionReroll_ClFe(ulong token, GUID missionGuid)
            : base(EMessage.DailyMissionReroll, token)
        {
            MissionGuid = missionGuid;
        }
    }

    /// <summary>
    /// Sent from server to client in response to a DailyMissionReroll operation.
    /// </summary>
    public class DailyMissionRerollResponse_FeCl : NetMessage
    {
        /// <summary>
        /// The request and response share EMessage.DailyMissionReroll, so the token is what pairs
        /// this reply with its request.
        /// </summary>
        public GUID Guid;
        public SDailyMissionState Mission;
        /// <summary>
        /// Time of this reroll, for the client to track when the next reroll is allowed.
        /// </summary>
        public DateTime LastReroll;

        private DailyMissionRerollResponse_FeCl()
            : base(EMessage.DailyMissionReroll)
        {
        }

        public DailyMissionRerollResponse_FeCl(ulong token, GUID guid, SDailyMissionState mission, DateTime lastReroll)
            : base(EMessage.DailyMissionReroll, token)
        {
            Guid = guid;
            Mission = mission;
            LastReroll = lastReroll;
        }
    }

    /// <summary>
    /// Sent from the server to the client every time the dailymissions reset
    /// </summary>
    public class DailyMissionsReset_FeCl : NetMessage
    {
        public SDailyMissionStateCollection DailyMissionStateCollection;

        private DailyMissionsReset_FeCl()
            : base(EMessage.DailyMissionReset)
        {
        }

        /// <summary>
        /// Carries the whole mission state collection rather than a delta, so the client can
        /// replace its state.
        /// </summary>
        public DailyMissionsReset_FeCl(ulong token, SDailyMissionStateCollection dailyMissionStateCollection)
            : base(EMessage.DailyMissionReset, token)
        {
            DailyMissionStateCollection = dailyMissionStateCollection;
        }
    }

    /// <summary>
    /// Sent from the server to the client whenever progress is made towards 
    /// a daily mission requirement
    /// </summary>
    public class DailyMissionProgressUpdate_FeCl : NetMessage
    {
        public GUID DailyMissionGuid;
        /// <summary>
        /// Progress is a long counter; IsComplete is sent separately rather than derived on the
        /// client.
        /// </summary>
        public long Progress;
        public bool IsComplete;

        private DailyMissionProgressUpdate_FeCl()
            : base(EMessage.DailyMissionProgressUpdate)
        {
        }

        public DailyMissionProgressUpdate_FeCl(GUID dailyMissionGuid, long progress, bool isComplete)
            : this()
        {
            DailyMissionGuid = dailyMissionGuid;
            Progress = progress;
            IsComplete = isComplete;
        }
    }

    /// <summary>
    /// Reset Daily Mission Save State - This is a debugging tool
    /// </summary>
    [Readable(MaxLen = 50)]
    public class ResetSaveStateMessage : NetMessage
    {
        public MatchType MatchType;

        private ResetSaveStateMessage()
            : base(EMessage.ResetSaveState)
        {
        }

        /// <summary>
        /// Token is assigned directly because the private constructor passes no token to the base.
        /// </summary>
        public ResetSaveStateMessage(ulong token, MatchType matchType)
            : this()
        {
            Token = token;
            MatchType = matchType;
        }
    }
}
