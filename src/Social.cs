/*
 * Defines the social messages: pushing one account's social record, client social actions and
 * their replies, challenge state updates, notifications, and player search. Both client-to-server
 * classes carry a Readable limit and take a token. The server's action replies reuse the
 * SocialAction message type, and the two challenge replies extend SocialAction_FeCl with a deck
 * id. SocialAction_ClFe and SocialAction_FeCl each offer a constructor that sets GameId to
 * DBID.Invalid when no game is given.
 */
using System;
using System.Collections.Generic;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public class ClientSocial_FeCl : NetMessage
    {
        public DBID AccountId;
        public ClientSocial Social;

        private ClientSocial_FeCl()
            : base(EMessage.SocialAdd)
        {
        }

        public ClientSocial_FeCl(DBID accountId, ClientSocial social)
            : this()
        {
            AccountId = accountId;
            Social = social;
        }
    }

    [Readable(MaxLen = 150)]
    public class SocialAction_ClFe : NetMessage
    {
        public DBID AccountId;
        public SocialAction Action;
        /// <summary>
        /// Set to DBID.Invalid by the three-argument constructor, and taken from the caller by the
        /// four-argument one.
        /// </summary>
        public DBID GameId;

        private SocialAction_ClFe()
            : base(EMessage.SocialAction)
        {
        }

        public SocialAction_ClFe(ulong token, DBID accountId, SocialAction action)
            : base(EMessage.SocialAction, token)
        {
            AccountId = accountId;
            Action = action;
            GameId = DBID.Invalid;
        }

        public SocialAction_ClFe(ulong token, DBID accountId, SocialAction action, DBID gameId)
            : base(EMessage.SocialAction, token)
        {
            AccountId = accountId;
            Action = action;
            GameId = gameId;
        }
    }

    public class SocialAction_FeCl : NetMessage
    {
        public SocialAction Action;
        public ClientSocialRelation Other;
        public DBID GameId;
        /// <summary>
        /// Null unless the caller supplies an error text.
        /// </summary>
        public string Error;

        /// <summary>
        /// Protected so that the two challenge subclasses can reach it through base().
        /// </summary>
        protected SocialAction_FeCl()
            : base(EMessage.SocialAction)
        {
        }

        public SocialAction_FeCl(ulong token, SocialAction action, ClientSocialRelation other, string error = null)
            : base(EMessage.SocialAction, token)
        {
            Action = action;
            Other = other;
            GameId = DBID.Invalid;
            Error = error;
        }

        public SocialAction_FeCl(ulong token, SocialAction action, ClientSocialRelation other, DBID gameId, string error = null)
            : base(EMessage.SocialAction, token)
        {
            Action = action;
            Other = other;
            GameId = gameId;
            Error = error;
        }
    }

    /// <summary>
    /// Built through the five-argument base constructor, so Action, Other, GameId and Error are set
    /// there and the message type stays SocialAction; only DeckId is added here.
    /// </summary>
    public class SocialActionChallenge_FeCl : SocialAction_FeCl
    {
        public DBID DeckId;

        protected SocialActionChallenge_FeCl()
            : base()
        {
        }

        public SocialActionChallenge_FeCl(ulong token, SocialAction action, ClientSocialRelation other, DBID gameId, DBID deckId, string error = null)
            : base(token, action, other, gameId, error)
        {
            DeckId = deckId;
        }
    }

    /// <summary>
    /// Has the same shape as SocialActionChallenge_FeCl, with its own class so the two replies can
    /// be told apart by type.
    /// </summary>
    public class SocialActionAcceptChallenge_FeCl : SocialAction_FeCl
    {
        public DBID DeckId;

        protected SocialActionAcceptChallenge_FeCl()
            : base()
        {
        }

        public SocialActionAcceptChallenge_FeCl(ulong token, SocialAction action, ClientSocialRelation other, DBID gameId, DBID deckId, string error = null)
            : base(token, action, other, gameId, error)
        {
            DeckId = deckId;
        }
    }

    public class SocialChallengeStateUpdate_FeCl : NetMessage
    {
        public DBID ChallengerId;
        public DBID GameId;
        public ClientChallengeState ChallengeState;

        /// <summary>
        /// Uses the SocialChallengeUpdate message type, and neither constructor takes a token.
        /// </summary>
        protected SocialChallengeStateUpdate_FeCl()
            : base(EMessage.SocialChallengeUpdate)
        {
        }

        public SocialChallengeStateUpdate_FeCl(DBID challengerId, DBID gameId, ClientChallengeState challengeState)
            : base(EMessage.SocialChallengeUpdate)
        {
            ChallengerId = challengerId;
            GameId = gameId;
            ChallengeState = challengeState;
        }
    }

    public class SocialNotify_FeCl : NetMessage
    {
        public SocialNotify Type;
        [OmitIfDefault]
        public ClientSocialRelation Other;
        [OmitIfDefault]
        public DateTime Time;

        private SocialNotify_FeCl()
            : base(EMessage.SocialNotify)
        {
        }

        public SocialNotify_FeCl(SocialNotify type, ClientSocialRelation other)
            : base(EMessage.SocialNotify)
        {
            Type = type;
            Other = other;
            // The time is stamped in UTC when the message is built, and no caller can supply it.
            Time = DateTime.UtcNow;
        }
    }

    [Readable(MaxLen = 150)]
    public class SocialFindPlayer_ClFe : NetMessage
    {
        public string SearchText;
        /// <summary>
        /// Being unsigned, this cannot hold a negative limit.
        /// </summary>
        public uint MaxResults;
        public bool OnlineOnly;

        private SocialFindPlayer_ClFe()
            : base(EMessage.SocialFindPlayer)
        {
        }

        /// <summary>
        /// This constructor passes EMessage.SocialFindPlayer, as the private one does.
        /// </summary>
        public SocialFindPlayer_ClFe(ulong token, string searchText, uint maxResults, bool onlineOnly)
            : base(EMessage.SocialFindPlayer, token)
        {
            SearchText = searchText;
            MaxResults = maxResults;
            OnlineOnly = onlineOnly;
        }
    }

    public class SocialFindPlayerResults_FeCl : NetMessage
    {
        public List<NameIdPair> Results;

        /// <summary>
        /// Shares the SocialFindPlayer message type with the request.
        /// </summary>
        private SocialFindPlayerResults_FeCl()
            : base(EMessage.SocialFindPlayer)
        {
        }

        public SocialFindPlayerResults_FeCl(ulong token, IEnumerable<NameIdPair> results)
            : base(EMessage.SocialFindPlayer, token)
        {
            // Copies the results into a new list, so the enumerable is read once here and later
            // changes to the source do not reach the message; a null argument makes the List
            // constructor throw.
            Results = new List<NameIdPair>(results);
        }
    }
}
