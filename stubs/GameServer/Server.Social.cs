// Stands in for the game server: the social jobs. Follow, unfollow, block, unblock, favourite, the
// challenges between friends and their answers (SocialAction), finding players, and the pushes
// that tell the players concerned: the whole graph (ClientSocial_FeCl) once a session is logged in,
// what another player did (SocialAction_FeCl "...By"), who came online, went off or entered a game
// (SocialNotify_FeCl), and the state of a challenge (SocialChallengeStateUpdate_FeCl). In memory.
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Ccg;

namespace GameServer
{
    public partial class Server
    {
        // Open challenges by match group; the game's own Challenge keeps the slots and who accepted.
        readonly Dictionary<DBID, Challenge> challenges = new Dictionary<DBID, Challenge>();
        // The sessions that have been sent their social graph, and the accounts seen online.
        readonly HashSet<Session> socialSent = new HashSet<Session>();
        readonly HashSet<Account> online = new HashSet<Account>();
        long socialSeq;

        partial void RegisterSocial()
        {
            On<SocialAction_ClFe>(socialAction);
            On<SocialFindPlayer_ClFe>(findPlayer);
        }

        bool isOnline(Account account)
        {
            return sessions.Any(s => s.Account == account && s.IsConnected);
        }

        /// <summary>
        /// The account as the viewer's social lists show it: online state, favourite, live game.
        /// Each one built is newer (Seq) than the ones before, so the client keeps the latest.
        /// </summary>
        ClientSocialFriend friendOf(Account account, Account viewer)
        {
            var friend = new ClientSocialFriend(account.Id, account.Data.Name, ++socialSeq);
            friend.Pic = account.Data.Portrait;
            friend.LastOnline = isOnline(account) ? DateTime.MaxValue : account.LastOnline;
            friend.Flags = (viewer.Favorites.Contains(account.Id) ? SocialFlags.Favorite : SocialFlags.None)
                | (viewer.Blocking.Contains(account.Id) ? SocialFlags.Blocked : SocialFlags.None);
            OnlineMatch match = liveMatchOf(account);
            if (match != null)
            {
                friend.GameId = match.Setup.id;
                friend.MatchType = match.Setup.GetPlayer(account.Id).MatchType;
            }
            return friend;
        }

        ClientSocialRelation relationOf(Account account)
        {
            return new ClientSocialRelation(account.Id, account.Data.Name, ++socialSeq);
        }

        ClientSocial socialOf(Account account)
        {
            var social = new ClientSocial(account.Id);
            social.Following = account.Following.Select(FindAccount).Where(a => a != null).ToDictionary(a => a.Id, a => friendOf(a, account));
            social.Blocking = account.Blocking.Select(FindAccount).Where(a => a != null).ToDictionary(a => a.Id, a => relationOf(a));
            social.Followers = Accounts.Where(a => a.Following.Contains(account.Id)).ToDictionary(a => a.Id, a => friendOf(a, account));
            social.Challengers = new Dictionary<DBID, Challenger>();
            foreach (Challenge challenge in challenges.Values)
            {
                Challenge.ChallengeSlot slot;
                if (challenge.TryGetOther(account.Id, out slot))
                {
                    var challenger = new Challenger(challenge.MatchType, challenge.MatchGroupId, challenge.Challenger, slot.IsAlly, equippedDeck(account));
                    challenger.Accepted = slot.Accepted;
                    challenger.ChallengeState = challenge.ToClientChallengeState();
                    social.Challengers[challenge.Challenger.AccountId] = challenger;
                }
                else if (challenge.Challenger.AccountId == account.Id)
                {
                    social.CurrentChallenge = challenge;
                }
            }
            return social;
        }

        /// <summary>
        /// Sends the session its social graph once, before anything else social reaches it.
        /// </summary>
        void ensureSocial(Session session)
        {
            if (session.Account != null && socialSent.Add(session))
            {
                session.Send(new ClientSocial_FeCl(session.Account.Id, socialOf(session.Account)));
            }
        }

        void pushSocial(Account account, NetMessage message)
        {
            foreach (Session session in sessions.Where(s => s.Account == account).ToList())
            {
                ensureSocial(session);
                session.Send(message);
            }
        }

        /// <summary>
        /// Runs on the server's tick: new sessions get their graph, and the followers of a player
        /// who came online or went off are told.
        /// </summary>
        void socialTick()
        {
            socialSent.RemoveWhere(s => !sessions.Contains(s));
            foreach (Session session in sessions.Where(s => s.Account != null).ToList())
            {
                ensureSocial(session);
            }
            foreach (Account account in Accounts)
            {
                bool now = isOnline(account);
                if (now == online.Contains(account))
                {
                    continue;
                }
                if (now)
                {
                    online.Add(account);
                }
                else
                {
                    online.Remove(account);
                    account.LastOnline = DateTime.UtcNow;
                }
                notifyFollowers(account, now ? SocialNotify.Login : SocialNotify.Logout);
            }
        }

        void notifyFollowers(Account account, SocialNotify type)
        {
            foreach (Account follower in Accounts.Where(a => a.Following.Contains(account.Id) && !account.Blocking.Contains(a.Id)))
            {
                pushSocial(follower, new SocialNotify_FeCl(type, friendOf(account, follower)));
            }
        }

        DBID equippedDeck(Account account)
        {
            return account.Data.DeckList != null ? account.Data.DeckList.Equipped : DBID.Invalid;
        }

        void socialAction(Session session, SocialAction_ClFe message)
        {
            Account me = session.Account;
            if (me == null)
            {
                session.Error(message, "NotLoggedIn");
                return;
            }
            ensureSocial(session);
            Account other = FindAccount(message.AccountId);
            switch (message.Action)
            {
                case SocialAction.CancelChallenge:
                    cancelChallenge(session, message, other);
                    return;
                case SocialAction.AcceptChallenge:
                case SocialAction.DeclineChallenge:
                    answerChallenge(session, message, other);
                    return;
            }
            if (other == null || other == me)
            {
                socialError(session, message, "SocialError_PlayerNotFound");
                return;
            }
            switch (message.Action)
            {
                case SocialAction.Follow:
                    if (me.Blocking.Contains(other.Id) || other.Blocking.Contains(me.Id))
                    {
                        socialError(session, message, "SocialError_Blocked");
                        return;
                    }
                    me.Following.Add(other.Id);
                    session.Send(new SocialAction_FeCl(message.Token, SocialAction.Follow, friendOf(other, me)));
                    pushSocial(other, new SocialAction_FeCl(0, SocialAction.FollowedBy, friendOf(me, other)));
                    break;
                case SocialAction.Unfollow:
                    me.Following.Remove(other.Id);
                    me.Favorites.Remove(other.Id);
                    session.Send(new SocialAction_FeCl(message.Token, SocialAction.Unfollow, relationOf(other)));
                    pushSocial(other, new SocialAction_FeCl(0, SocialAction.UnfollowedBy, friendOf(me, other)));
                    break;
                case SocialAction.Block:
                    me.Blocking.Add(other.Id);
                    me.Following.Remove(other.Id);
                    me.Favorites.Remove(other.Id);
                    session.Send(new SocialAction_FeCl(message.Token, SocialAction.Block, relationOf(other)));
                    pushSocial(other, new SocialAction_FeCl(0, SocialAction.BlockedBy, friendOf(me, other)));
                    // A challenge between the two ends.
                    foreach (Challenge challenge in challenges.Values.Where(c => c.Challenger.AccountId == me.Id && c.ContainsOther(other.Id)).ToList())
                    {
                        removeFromChallenge(challenge, other, SocialAction.CancelChallengeBy);
                    }
                    foreach (Challenge challenge in challenges.Values.Where(c => c.Challenger.AccountId == other.Id && c.ContainsOther(me.Id)).ToList())
                    {
                        challenge.Remove(me.Id);
                        pushSocial(other, new SocialAction_FeCl(0, SocialAction.Blocked, relationOf(me), challenge.MatchGroupId));
                        challengeChanged(challenge);
                    }
                    break;
                case SocialAction.Unblock:
                    me.Blocking.Remove(other.Id);
                    session.Send(new SocialAction_FeCl(message.Token, SocialAction.Unblock, relationOf(other)));
                    pushSocial(other, new SocialAction_FeCl(0, SocialAction.UnblockedBy, friendOf(me, other)));
                    break;
                case SocialAction.Favorite:
                case SocialAction.Unfavorite:
                    if (!me.Following.Contains(other.Id))
                    {
                        socialError(session, message, "SocialError_NotFollowing");
                        return;
                    }
                    if (message.Action == SocialAction.Favorite)
                    {
                        me.Favorites.Add(other.Id);
                    }
                    else
                    {
                        me.Favorites.Remove(other.Id);
                    }
                    session.Send(new SocialAction_FeCl(message.Token, message.Action, friendOf(other, me)));
                    break;
                case SocialAction.Challenge1v1:
                case SocialAction.Challenge2v2:
                case SocialAction.Challenge2v2Ally:
                    challengePlayer(session, message, other);
                    break;
                default:
                    socialError(session, message, "SocialError_InvalidAction");
                    break;
            }
        }

        void socialError(Session session, SocialAction_ClFe message, string error)
        {
            Account other = FindAccount(message.AccountId);
            session.Send(new SocialAction_FeCl(message.Token, message.Action, other != null ? relationOf(other) : null, message.GameId, error));
        }

        void challengePlayer(Session session, SocialAction_ClFe message, Account other)
        {
            Account me = session.Account;
            MatchType matchType = message.Action == SocialAction.Challenge1v1 ? MatchType.Versus : MatchType.TwoHG;
            if (!isOnline(other) || other.Blocking.Contains(me.Id) || me.Blocking.Contains(other.Id) || liveMatchOf(other) != null)
            {
                socialError(session, message, "SocialError_CannotChallenge");
                return;
            }
            Challenge challenge = challenges.Values.FirstOrDefault(c => c.Challenger.AccountId == me.Id);
            if (challenge != null && challenge.MatchType != matchType)
            {
                removeChallenge(challenge, null);
                challenge = null;
            }
            if (challenge == null)
            {
                challenge = new Challenge(matchType, DBID.Generate(DBID.Class.Other), new NameIdPair(me.Id, me.Data.Name), equippedDeck(me));
            }
            if (!challenge.Add(message.Action, new NameIdPair(other.Id, other.Data.Name)))
            {
                socialError(session, message, "SocialError_ChallengeFull");
                return;
            }
            challenges[challenge.MatchGroupId] = challenge;
            session.Send(new SocialActionChallenge_FeCl(message.Token, message.Action, friendOf(other, me), challenge.MatchGroupId, challenge.ChallengerDeckId));
            SocialAction by = message.Action == SocialAction.Challenge1v1 ? SocialAction.Challenge1v1By
                : message.Action == SocialAction.Challenge2v2 ? SocialAction.Challenge2v2By : SocialAction.Challenge2v2AllyBy;
            pushSocial(other, new SocialAction_FeCl(0, by, friendOf(me, other), challenge.MatchGroupId));
            challengeChanged(challenge);
        }

        /// <summary>
        /// The challenger withdraws the challenge from one player (AccountId) or, with no player,
        /// the whole challenge (GameId is the match group).
        /// </summary>
        void cancelChallenge(Session session, SocialAction_ClFe message, Account other)
        {
            Account me = session.Account;
            Challenge challenge;
            if (!challenges.TryGetValue(message.GameId, out challenge) || challenge.Challenger.AccountId != me.Id)
            {
                socialError(session, message, "SocialError_NoChallenge");
                return;
            }
            if (other == null)
            {
                removeChallenge(challenge, null);
                session.Send(new SocialAction_FeCl(message.Token, SocialAction.CancelChallenge, null, challenge.MatchGroupId));
                return;
            }
            if (!challenge.ContainsOther(other.Id))
            {
                socialError(session, message, "SocialError_NoChallenge");
                return;
            }
            session.Send(new SocialAction_FeCl(message.Token, SocialAction.CancelChallenge, friendOf(other, me), challenge.MatchGroupId));
            removeFromChallenge(challenge, other, SocialAction.CancelChallengeBy);
        }

        /// <summary>
        /// A challenged player accepts or declines (AccountId is the challenger, GameId the match
        /// group).
        /// </summary>
        void answerChallenge(Session session, SocialAction_ClFe message, Account challengerAccount)
        {
            Account me = session.Account;
            Challenge challenge;
            if (challengerAccount == null || !challenges.TryGetValue(message.GameId, out challenge)
                || challenge.Challenger.AccountId != challengerAccount.Id || !challenge.ContainsOther(me.Id))
            {
                session.Error(message, "SocialError_NoChallenge");
                return;
            }
            if (message.Action == SocialAction.AcceptChallenge)
            {
                challenge.Accept(me.Id);
                session.Send(new SocialActionAcceptChallenge_FeCl(message.Token, SocialAction.AcceptChallenge, friendOf(challengerAccount, me), challenge.MatchGroupId, equippedDeck(me)));
                pushSocial(challengerAccount, new SocialAction_FeCl(0, SocialAction.AcceptChallengeBy, friendOf(me, challengerAccount), challenge.MatchGroupId));
                challengeChanged(challenge);
            }
            else
            {
                session.Send(new SocialAction_FeCl(message.Token, SocialAction.DeclineChallenge, friendOf(challengerAccount, me), challenge.MatchGroupId));
                removeFromChallenge(challenge, me, SocialAction.DeclineChallengeBy);
            }
        }

        /// <summary>
        /// Takes a player out of a challenge: "CancelChallengeBy" tells that player, "DeclineChallengeBy"
        /// tells the challenger. A challenge left with no one else ends.
        /// </summary>
        void removeFromChallenge(Challenge challenge, Account other, SocialAction notice)
        {
            challenge.Remove(other.Id);
            Account challenger = FindAccount(challenge.Challenger.AccountId);
            if (notice == SocialAction.CancelChallengeBy)
            {
                pushSocial(other, new SocialAction_FeCl(0, SocialAction.CancelChallengeBy, friendOf(challenger, other), challenge.MatchGroupId));
            }
            else
            {
                pushSocial(challenger, new SocialAction_FeCl(0, notice, friendOf(other, challenger), challenge.MatchGroupId));
            }
            if (challenge.IsEmpty)
            {
                challenges.Remove(challenge.MatchGroupId);
            }
            else
            {
                challengeChanged(challenge);
            }
        }

        /// <summary>
        /// Ends a challenge: each challenged player is told it was cancelled, except the one given.
        /// </summary>
        void removeChallenge(Challenge challenge, Account except)
        {
            challenges.Remove(challenge.MatchGroupId);
            Account challenger = FindAccount(challenge.Challenger.AccountId);
            foreach (Challenge.ChallengeSlot slot in challenge.Slots)
            {
                Account other = FindAccount(slot.Other.AccountId);
                if (other != null && other != except)
                {
                    pushSocial(other, new SocialAction_FeCl(0, SocialAction.CancelChallengeBy, friendOf(challenger, other), challenge.MatchGroupId));
                }
            }
        }

        /// <summary>
        /// Tells every challenged player who is in the challenge and who has accepted.
        /// </summary>
        void challengeChanged(Challenge challenge)
        {
            ClientChallengeState state = challenge.ToClientChallengeState();
            foreach (Challenge.ChallengeSlot slot in challenge.Slots)
            {
                Account other = FindAccount(slot.Other.AccountId);
                if (other != null)
                {
                    pushSocial(other, new SocialChallengeStateUpdate_FeCl(challenge.Challenger.AccountId, challenge.MatchGroupId, state));
                }
            }
        }

        /// <summary>
        /// The challenge's players are matched: everyone in it is told it begins, and it ends.
        /// </summary>
        void beginChallenge(DBID matchGroupId)
        {
            Challenge challenge;
            if (!challenges.TryGetValue(matchGroupId, out challenge))
            {
                return;
            }
            challenges.Remove(matchGroupId);
            Account challenger = FindAccount(challenge.Challenger.AccountId);
            pushSocial(challenger, new SocialAction_FeCl(0, SocialAction.BeginChallenge, null, matchGroupId));
            foreach (Challenge.ChallengeSlot slot in challenge.Slots)
            {
                Account other = FindAccount(slot.Other.AccountId);
                if (other != null)
                {
                    pushSocial(other, new SocialAction_FeCl(0, SocialAction.BeginChallenge, friendOf(challenger, other), matchGroupId));
                }
            }
        }

        void findPlayer(Session session, SocialFindPlayer_ClFe message)
        {
            string text = message.SearchText ?? "";
            var results = Accounts
                .Where(a => a != session.Account && a.Data.Name != null && a.Data.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(a => !message.OnlineOnly || isOnline(a))
                .Where(a => session.Account == null || !a.Blocking.Contains(session.Account.Id))
                .Take((int)Math.Min(message.MaxResults, 1000u))
                .Select(a => new NameIdPair(a.Id, a.Data.Name));
            session.Send(new SocialFindPlayerResults_FeCl(message.Token, results));
        }
    }
}
