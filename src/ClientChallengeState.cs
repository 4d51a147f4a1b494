/*
 * Serializable record of a challenge's participants, holding for each player their friend entry,
 * ally flag and acceptance.
 */
using BrisaTec.Ccg;
using System;

namespace BrisaTec.Ccg
{
    // Serializable data type
    [Serializable]
    public class ClientChallengeState
    {
        public struct PlayerState
        {
            public ClientSocialFriend Player;
            public bool IsAlly;
            public bool Accepted;
        };
        public ClientChallengeState.PlayerState[] PlayerStates;
    }
}
