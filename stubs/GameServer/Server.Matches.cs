// Stands in for the game server: matchmaking and the online matches. The queues for Versus,
// Ranked, TwoHG and Arena (with challenge groups and, for a player who allows it and waits alone,
// AI seats the client runs itself), the ready check, the matches (each action checked on the
// server's own copy of the game with GameSimulator and echoed to every seat in order), their
// results (rewards, leagues, arena bouts, match history), spectating and replays of finished games,
// the ranked leagues and seasons (from SeasonsDb), and the arena (draft, deck, bouts, reward). In
// memory only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace GameServer
{
    public partial class Server
    {
        /// <summary>
        /// How long a player who allows AI opponents waits alone in a queue before an AI seat is
        /// given.
        /// </summary>
        public static readonly TimeSpan AiWait = TimeSpan.FromSeconds(2);
        const long OnDeckExpiryMs = 30000;

        class QueueEntry
        {
            public Account Account;
            public ulong Token;
            public DBID SessionId;
            public MatchType MatchType;
            public DBID DeckId;
            public MatchFlags Flags;
            public DBID MatchGroupId;                         // a challenge's group, or Invalid
            public int Team;                                  // in a challenge group: 0 with the challenger, 1 against
            public DateTime Entered;
            public DBID GameId;                               // on deck
            public bool Ready;
        }

        class PendingMatch
        {
            public DBID GameId;
            public MatchType MatchType;
            public List<QueueEntry>[] Sides;
            public DateTime Since;

            public IEnumerable<QueueEntry> Entries
            {
                get { return Sides[0].Concat(Sides[1]); }
            }
        }

        class OnlineMatch
        {
            public GameSetup Setup;
            public SGame Game;
            public GameHistory History;
            public List<Account> Humans;
            public readonly HashSet<Account> Disconnected = new HashSet<Account>();
            public readonly List<Session> Spectators = new List<Session>();
            public bool Over;
        }

        readonly List<QueueEntry> queue = new List<QueueEntry>();
        readonly Dictionary<DBID, PendingMatch> pendingMatches = new Dictionary<DBID, PendingMatch>();
        // Live and finished online games by game id; a finished one is kept for its replay.
        readonly Dictionary<DBID, OnlineMatch> onlineMatches = new Dictionary<DBID, OnlineMatch>();
        Timer matchTimer;

        partial void RegisterMatches()
        {
            On<EnterMatchmakingQueue_ClFe>(enterQueue);
            On<MatchmakingUpdatePreferences_ClFe>(updatePreferences);
            On<CancelMatchmakingQueue_ClFe>(cancelQueue);
            On<MatchOnDeck_ClFe>(answerOnDeck);
            On<QueueChallengeGame_ClFe>(queueChallenge);
            onShared<GameActionMessage>(onlineAction);
            onShared<GameEventMessage>(onlineEvent);
            onShared<EnterGameMessage>((session, message) => onlineMatches.ContainsKey(message.GameId));
            onShared<ExitGameMessage_ClFe>(onlineExit);
            onShared<GameErrorMessage_ClFe>(onlineError);
            On<Replay_ClFe>(replay);
            On<GetMatchHistoryMessage_ClFe>(matchHistory);
            On<JoinLeague_ClFe>(joinLeague);
            On<GetRankedInfo_ClFe>(rankedInfo);
            On<GetRankedSeasonInfo_ClFe>(rankedSeasonInfo);
            On<GetArenaState_ClFe>((session, message) => session.Send(new GetArenaState_FeCl(message.Token, arenaOf(session.Account))));
            On<ArenaAction_ClFe>(arenaAction);
            On<ArenaActionSendDeck_ClFe>(arenaDeck);
            onShared<DraftPick_ClFe>(arenaDraftPick);
            matchTimer = new Timer(_ => tick(), null, 250, 250);
        }

        /// <summary>
        /// Registers a handler for a message the games against AI (Server.Games.cs, registered
        /// before) also take: ours answers when it returns true, theirs gets the rest.
        /// </summary>
        void onShared<T>(Func<Session, T, bool> handler) where T : NetMessage
        {
            Action<Session, NetMessage> other;
            handlers.TryGetValue(typeof(T), out other);
            On<T>((session, message) =>
            {
                if (handler(session, message))
                {
                    return;
                }
                if (other != null)
                {
                    other(session, message);
                }
                else
                {
                    session.Error(message, Globals.NotSupportedErrorKey);
                }
            });
        }

        void tick()
        {
            lock (Lock)
            {
                try
                {
                    foreach (MatchType type in queue.Select(e => e.MatchType).Distinct().ToList())
                    {
                        tryMatch(type, true);
                    }
                    foreach (PendingMatch pending in pendingMatches.Values.Where(p => (DateTime.UtcNow - p.Since).TotalMilliseconds > OnDeckExpiryMs).ToList())
                    {
                        declined(pending, pending.Entries.Where(e => !e.Ready).ToList());
                    }
                    connectionTick();
                    socialTick();
                }
                catch (Exception e)
                {
                    Console.WriteLine("tick failed: {0}", e);
                }
            }
        }

        Session sessionOf(Account account)
        {
            return sessions.FirstOrDefault(s => s.Account == account);
        }

        void push(Account account, NetMessage message)
        {
            Session session = sessionOf(account);
            if (session != null)
            {
                session.Send(message);
            }
        }

        OnlineMatch liveMatchOf(Account account)
        {
            return onlineMatches.Values.FirstOrDefault(m => !m.Over && m.Humans.Contains(account));
        }

        static MatchQueueType queueTypeOf(MatchType type)
        {
            return type == MatchType.Arena ? MatchQueueType.Arena : type == MatchType.TwoHG ? MatchQueueType.TwoHG : MatchQueueType.OneV1;
        }

        IRng newRng()
        {
            return new Rng((uint)gameRng.GenerateInt(1, int.MaxValue));
        }

        #region Queue
        void enterQueue(Session session, EnterMatchmakingQueue_ClFe message)
        {
            Account account = session.Account;
            if (account == null || !BaseGameMode.IsMultiplayerMatchType(message.MatchType) || message.MatchType == MatchType.Arena)
            {
                session.Error(message, "InvalidMatchType");
                return;
            }
            if (account.Data.DeckList == null || account.Data.DeckList.Get(message.DeckId) == null)
            {
                session.Error(message, "InvalidDeck");
                return;
            }
            if (message.MatchType == MatchType.Ranked && currentRanking(account) == null)
            {
                session.Error(message, "RankedNotJoined");
                return;
            }
            addToQueue(account, message.Token, message.MatchType, message.DeckId, message.MatchFlags, DBID.Invalid, 0);
        }

        QueueEntry addToQueue(Account account, ulong token, MatchType type, DBID deckId, MatchFlags flags, DBID matchGroupId, int team)
        {
            foreach (QueueEntry old in queue.Where(e => e.Account == account).ToList())
            {
                leaveQueue(old);
            }
            var entry = new QueueEntry
            {
                Account = account, Token = token, SessionId = DBID.Generate(DBID.Class.Other), MatchType = type, DeckId = deckId,
                Flags = flags, MatchGroupId = matchGroupId, Team = team, Entered = DateTime.UtcNow,
            };
            queue.Add(entry);
            push(account, new EnterMatchmakingQueue_FeCl(token, entry.SessionId, type, (long)AiWait.TotalMilliseconds, deckId));
            queueChanged(type);
            tryMatch(type, false);
            return entry;
        }

        /// <summary>
        /// Takes an entry out of the queue; a match it was on deck for falls through.
        /// </summary>
        void leaveQueue(QueueEntry entry)
        {
            PendingMatch pending;
            if (entry.GameId.IsValid && pendingMatches.TryGetValue(entry.GameId, out pending))
            {
                declined(pending, new List<QueueEntry> { entry });
                return;
            }
            queue.Remove(entry);
            queueChanged(entry.MatchType);
        }

        /// <summary>
        /// Tells the players waiting in the queue how many others wait with them, and everyone
        /// which queues have players.
        /// </summary>
        void queueChanged(MatchType type)
        {
            List<QueueEntry> waiting = queue.Where(e => e.MatchType == type && !e.GameId.IsValid).ToList();
            foreach (QueueEntry entry in waiting)
            {
                push(entry.Account, new MatchmakingQueueUpdate_FeCl(entry.Token, entry.SessionId, (ulong)(waiting.Count - 1), false));
            }
            uint flags = 0;
            foreach (QueueEntry entry in queue.Where(e => !e.GameId.IsValid))
            {
                flags |= MatchQueueActivityUpdate_FeCl.MakeFlag(queueTypeOf(entry.MatchType), false);
            }
            foreach (Session session in sessions.Where(s => s.Account != null).ToList())
            {
                session.Send(new MatchQueueActivityUpdate_FeCl(flags));
            }
        }

        void updatePreferences(Session session, MatchmakingUpdatePreferences_ClFe message)
        {
            QueueEntry entry = queue.FirstOrDefault(e => e.Account == session.Account && e.SessionId == message.MatchSessionId);
            if (entry == null)
            {
                return;
            }
            MatchmakingPreferences preferences = message.Preferences;
            entry.Flags = (preferences.AllowAi ? MatchFlags.AllowAi : 0) | MatchFlags.AllowPlayer
                | (preferences.AllowExpandedWindow ? MatchFlags.AllowExpandedWindow : 0)
                | (preferences.AllowCasualInRanked ? MatchFlags.AllowCasualInRanked : 0)
                | (preferences.AllowRankedInCasual ? MatchFlags.AllowRankedInCasual : 0);
            tryMatch(entry.MatchType, false);
        }

        void cancelQueue(Session session, CancelMatchmakingQueue_ClFe message)
        {
            QueueEntry entry = queue.FirstOrDefault(e => e.Account == session.Account && e.SessionId == message.MatchSessionId);
            if (entry != null)
            {
                leaveQueue(entry);
                push(entry.Account, new MatchmakingQueueUpdate_FeCl(entry.Token, entry.SessionId, 0, true));
            }
        }

        /// <summary>
        /// The challenger sends the challenge to the queue once every challenged player has
        /// accepted: each of them is queued with the challenge's match group.
        /// </summary>
        void queueChallenge(Session session, QueueChallengeGame_ClFe message)
        {
            Challenge challenge;
            if (session.Account == null || !challenges.TryGetValue(message.MatchGroupId, out challenge)
                || challenge.Challenger.AccountId != session.Account.Id)
            {
                session.Send(new QueueChallengeGame_FeCl(message.Token, "SocialError_NoChallenge"));
                return;
            }
            if (challenge.Slots.Any(s => !s.Accepted))
            {
                session.Send(new QueueChallengeGame_FeCl(message.Token, "SocialStatus_Challenging"));
                return;
            }
            var players = new List<KeyValuePair<Account, int>> { new KeyValuePair<Account, int>(session.Account, 0) };
            foreach (Challenge.ChallengeSlot slot in challenge.Slots)
            {
                Account other = FindAccount(slot.Other.AccountId);
                if (other != null)
                {
                    players.Add(new KeyValuePair<Account, int>(other, slot.IsAlly ? 0 : 1));
                }
            }
            foreach (var player in players)
            {
                ulong token = player.Key == session.Account ? message.Token : 0;
                push(player.Key, new QueueChallengeGame_FeCl(token, challenge.MatchGroupId, challenge.Challenger.AccountId, equippedDeck(player.Key)));
            }
            // Queued together: no one is matched until the whole group is in.
            foreach (var player in players)
            {
                queue.RemoveAll(e => e.Account == player.Key && !e.GameId.IsValid);
                queue.Add(new QueueEntry
                {
                    Account = player.Key, Token = player.Key == session.Account ? message.Token : 0, SessionId = DBID.Generate(DBID.Class.Other),
                    MatchType = challenge.MatchType, DeckId = equippedDeck(player.Key), Flags = MatchFlags.AllowAny,
                    MatchGroupId = challenge.MatchGroupId, Team = player.Value, Entered = DateTime.UtcNow,
                });
            }
            foreach (QueueEntry entry in queue.Where(e => e.MatchGroupId == challenge.MatchGroupId))
            {
                push(entry.Account, new EnterMatchmakingQueue_FeCl(entry.Token, entry.SessionId, entry.MatchType, (long)AiWait.TotalMilliseconds, entry.DeckId));
            }
            queueChanged(challenge.MatchType);
            tryMatch(challenge.MatchType, false);
        }

        /// <summary>
        /// Puts waiting players of one match type on deck: whole groups first come first, a
        /// challenge group keeping its teams; with allowAi, the first players left over who allow AI
        /// and have waited long enough get AI seats.
        /// </summary>
        void tryMatch(MatchType type, bool allowAi)
        {
            int perSide = type == MatchType.TwoHG ? 2 : 1;
            while (true)
            {
                List<List<QueueEntry>> units = queue.Where(e => e.MatchType == type && !e.GameId.IsValid)
                    .GroupBy(e => e.MatchGroupId.IsValid ? e.MatchGroupId : e.SessionId)
                    .Select(g => g.ToList()).OrderBy(u => u.Min(e => e.Entered)).ToList();
                if (units.Count == 0)
                {
                    return;
                }
                var sides = new[] { new List<QueueEntry>(), new List<QueueEntry>() };
                var taken = new List<QueueEntry>();
                foreach (List<QueueEntry> unit in units)
                {
                    if (place(unit, sides, perSide))
                    {
                        taken.AddRange(unit);
                        if (sides[0].Count == perSide && sides[1].Count == perSide)
                        {
                            break;
                        }
                    }
                }
                bool full = sides[0].Count == perSide && sides[1].Count == perSide;
                if (!full && !(allowAi && taken.All(e => (e.Flags & MatchFlags.AllowAi) != 0)
                               && DateTime.UtcNow - taken.Min(e => e.Entered) >= AiWait))
                {
                    return;
                }
                putOnDeck(type, sides);
            }
        }

        static bool place(List<QueueEntry> unit, List<QueueEntry>[] sides, int perSide)
        {
            List<QueueEntry> with = unit.Where(e => e.Team == 0).ToList();
            List<QueueEntry> against = unit.Where(e => e.Team != 0).ToList();
            for (int side = 0; side < 2; side++)
            {
                if (sides[side].Count + with.Count <= perSide && sides[1 - side].Count + against.Count <= perSide)
                {
                    sides[side].AddRange(with);
                    sides[1 - side].AddRange(against);
                    return true;
                }
            }
            return false;
        }

        void putOnDeck(MatchType type, List<QueueEntry>[] sides)
        {
            var pending = new PendingMatch { GameId = DBID.Generate(DBID.Class.Game), MatchType = type, Sides = sides, Since = DateTime.UtcNow };
            pendingMatches[pending.GameId] = pending;
            List<QueueEntry> entries = pending.Entries.ToList();
            foreach (QueueEntry entry in entries)
            {
                entry.GameId = pending.GameId;
                entry.Ready = false;
            }
            foreach (DBID group in entries.Select(e => e.MatchGroupId).Where(g => g.IsValid).Distinct().ToList())
            {
                beginChallenge(group);
            }
            foreach (QueueEntry entry in entries)
            {
                push(entry.Account, new MatchOnDeck_FeCl(entry.Token, entry.SessionId, pending.GameId, type, entries.Count, OnDeckExpiryMs, false));
            }
            queueChanged(type);
        }

        void answerOnDeck(Session session, MatchOnDeck_ClFe message)
        {
            PendingMatch pending;
            if (!pendingMatches.TryGetValue(message.GameId, out pending))
            {
                return;
            }
            QueueEntry entry = pending.Entries.FirstOrDefault(e => e.Account == session.Account);
            if (entry == null)
            {
                return;
            }
            if (!message.Ready)
            {
                declined(pending, new List<QueueEntry> { entry });
                return;
            }
            entry.Ready = true;
            List<QueueEntry> entries = pending.Entries.ToList();
            foreach (QueueEntry e in entries)
            {
                push(e.Account, new MatchOnDeckUpdate_FeCl(e.Token, pending.GameId, pending.MatchType, entries.Count(x => x.Ready), entries.Count, false));
            }
            if (entries.All(e => e.Ready))
            {
                startMatch(pending);
            }
        }

        /// <summary>
        /// A match on deck falls through: the players who declined (or did not answer) leave the
        /// queue, the others go back to it.
        /// </summary>
        void declined(PendingMatch pending, List<QueueEntry> decliners)
        {
            pendingMatches.Remove(pending.GameId);
            foreach (QueueEntry entry in pending.Entries.ToList())
            {
                bool out_ = decliners.Contains(entry);
                if (out_)
                {
                    queue.Remove(entry);
                }
                entry.GameId = DBID.Invalid;
                entry.Ready = false;
                push(entry.Account, new MatchOnDeckUpdate_FeCl(entry.Token, pending.GameId, pending.MatchType, 0, 0, !out_));
            }
            queueChanged(pending.MatchType);
        }
        #endregion

        #region Match
        /// <summary>
        /// The game's own player set-up (BaseGameMode's protected helpers) for the seats of an
        /// online match.
        /// </summary>
        class OnlineMode : BaseGameMode
        {
            public static bool InitializePlayer(GameSettings gameSettings, PlayerSetup player)
            {
                return initializePlayer(gameSettings, player);
            }

            public static PlayerSetup RandomMob(IRng rng, PlayerSetup player, int index)
            {
                return getRandomMob(rng, player, index, player.Level, Localization.English);
            }
        }

        void startMatch(PendingMatch pending)
        {
            pendingMatches.Remove(pending.GameId);
            queue.RemoveAll(e => e.GameId == pending.GameId);
            IRng rng = newRng();
            MatchType setupType = pending.MatchType == MatchType.Ranked ? MatchType.Versus : pending.MatchType;
            var setup = new GameSetup(pending.GameId, (ulong)gameRng.GenerateInt(1, int.MaxValue), setupType, GameSetup.GetGameModeFromMatchType(setupType));
            int perSide = pending.MatchType == MatchType.TwoHG ? 2 : 1;
            var humans = new List<Account>();
            PlayerSetup firstHuman = null;
            var aiSeats = new List<int>();
            for (int side = 0; side < 2; side++)
            {
                for (int i = 0; i < perSide; i++)
                {
                    if (i < pending.Sides[side].Count)
                    {
                        QueueEntry entry = pending.Sides[side][i];
                        PlayerSetup player = playerSetupOf(entry);
                        setup.players.Add(player);
                        humans.Add(entry.Account);
                        firstHuman = firstHuman ?? player;
                    }
                    else
                    {
                        aiSeats.Add(setup.players.Count);
                        setup.players.Add(null);
                    }
                }
            }
            // AI seats are run by the first player's client.
            foreach (int seat in aiSeats)
            {
                PlayerSetup mob = OnlineMode.RandomMob(rng, firstHuman, seat);
                mob.MatchType = pending.MatchType;
                setup.players[seat] = mob;
            }
            var match = new OnlineMatch { Setup = setup, Humans = humans, History = new GameHistory() };
            match.History.Init(0);
            onlineMatches[setup.id] = match;
            // Sent before the server's copy of the game is made from the same set-up.
            foreach (Account human in humans)
            {
                push(human, new StartMultiplayerGame_FeCl(setup, human.Id));
            }
            match.Game = new SGame(setup, true);
            GameSimulator.SetupGame(match.Game, DBID.Invalid, false);
            GameSimulator.BeginGame(match.Game);
            foreach (Account human in humans)
            {
                if (human.Data.MatchHistory == null)
                {
                    human.Data.MatchHistory = new MatchHistory(human.Id);
                }
                human.Data.MatchHistory.EnterGame(setup, human.Id);
            }
            if (pending.MatchType == MatchType.Ranked)
            {
                var entry = new RnkMatchEntry(setup.id);
                entry.Players = setup.players.Select(p => new BaseMatchEntry.Player(p.MatchType, p.id, p.mobGuid, p.portrait, p.name, p.RP, p.Level)).ToArray();
                entry.Time = DateTime.UtcNow;
                foreach (LeagueInfo league in setup.players.Where(p => p.LeagueId.IsValid).Select(p => leagueOf(p.LeagueId)).Where(l => l != null).Distinct())
                {
                    league.AddMatch(XDebug.LogInstance, entry, entry.Time);
                    leagueChanged(league);
                }
            }
            foreach (Account human in humans)
            {
                notifyFollowers(human, SocialNotify.EnterGame);
            }
        }

        PlayerSetup playerSetupOf(QueueEntry entry)
        {
            PlayerData data = entry.Account.Data;
            Deck deck = entry.MatchType == MatchType.Arena ? data.ArenaState.Deck : data.DeckList.Get(entry.DeckId);
            var player = new PlayerSetup { id = entry.Account.Id, name = data.Name, portrait = data.Portrait, Level = data.Level, MatchType = entry.MatchType };
            player.ConfigureDeck(deck);
            OnlineMode.InitializePlayer(GameSettings, player);
            player.MatchGroupId = entry.MatchGroupId;
            if (entry.MatchType == MatchType.Ranked)
            {
                Ranking.Node node = currentRanking(entry.Account);
                player.RP = node.RP;
                player.LeagueId = node.League;
                player.MMR = data.Ranking.MMR;
            }
            return player;
        }

        /// <summary>
        /// An action of one seat, from the client that runs the seat: checked and applied on the
        /// server's game, recorded, and echoed to every seat and spectator, the sender's echo with
        /// its token. A rejected action gets the game record to resync.
        /// </summary>
        bool onlineAction(Session session, GameActionMessage message)
        {
            OnlineMatch match;
            if (!onlineMatches.TryGetValue(message.GameId, out match))
            {
                return false;
            }
            SGame game = match.Game;
            uint pre = game.Checksum(0);
            string error = null;
            if (match.Over)
            {
                error = "GameOver";
            }
            else if (message.Player < 0 || message.Player >= match.Setup.players.Count || match.Setup.players[message.Player].controller != session.Account.Id)
            {
                error = "NotYourSeat";
            }
            else if (message.Index != match.History.GameActionCount)
            {
                error = "OutOfOrder";
            }
            else if (message.PreChecksum != 0 && message.PreChecksum != pre)
            {
                error = "ChecksumMismatch";
            }
            else
            {
                uint validated;
                SGame ignored;
                error = GameSimulator.ValidateAction(game, message.Player, message.Action, out ignored, out validated);
            }
            if (error != null)
            {
                Console.WriteLine("{0}: action {1} of seat {2} refused: {3}", message.GameId, message.Index, message.Player, error);
                session.Send(new GameErrorMessage_FeCl(message.Token, message.GameId, error, message.Index, message.Player, message.Action,
                    pre, message.PostChecksum, message.GameSyncCounter, new GameRecord(game, match.History)));
                return true;
            }
            SGame after = game.CloneForValidation();
            GameSimulator.ApplyAction(after, message.Player, message.Action, false);
            uint post = after.Checksum(0);
            match.Game = after;
            match.History.Add(0, match.Setup.players[message.Player].id, message.Action, pre, post, null);
            for (int turn = game.Turn; turn < after.Turn; turn++)
            {
                match.History.AddEndTurn(turn);
            }
            foreach (Account human in match.Humans)
            {
                push(human, new GameActionMessage_FeCl(human == session.Account ? message.Token : 0, message.GameId, message.Index, message.Player, message.Action, pre, post));
            }
            foreach (Session spectator in match.Spectators)
            {
                spectator.Send(new GameActionMessage_FeCl(0, message.GameId, message.Index, message.Player, message.Action, pre, post));
            }
            if (after.IsGameOver)
            {
                finish(match);
            }
            return true;
        }

        /// <summary>
        /// Emotes and hand moves go to the other seats and the spectators.
        /// </summary>
        bool onlineEvent(Session session, GameEventMessage message)
        {
            OnlineMatch match;
            if (!onlineMatches.TryGetValue(message.GameId, out match))
            {
                return false;
            }
            if (!match.Over)
            {
                match.History.Add(message.GameEvent);
                foreach (Account human in match.Humans.Where(h => h != session.Account))
                {
                    push(human, new GameEventMessage(0, message.GameId, message.GameEvent));
                }
                foreach (Session spectator in match.Spectators)
                {
                    spectator.Send(new GameEventMessage(0, message.GameId, message.GameEvent));
                }
            }
            return true;
        }

        bool onlineError(Session session, GameErrorMessage_ClFe message)
        {
            OnlineMatch match;
            if (!onlineMatches.TryGetValue(message.GameId, out match))
            {
                return false;
            }
            session.Send(new GameErrorMessage_FeCl(message.Token, message.GameId, "ChecksumMismatch", message.Index, -1, default(GameAction),
                message.PreChecksum, message.PostChecksum, message.GameSyncCounter, new GameRecord(match.Game, match.History)));
            return true;
        }

        /// <summary>
        /// A player leaves the match: answered, and the other seats are told (for play again).
        /// </summary>
        bool onlineExit(Session session, ExitGameMessage_ClFe message)
        {
            OnlineMatch match;
            if (!onlineMatches.TryGetValue(message.GameId, out match))
            {
                return false;
            }
            if (message.Token != 0)
            {
                session.Send(new ExitGameMessage_FeCl(message.Token, session.Account.Id));
            }
            foreach (Account human in match.Humans.Where(h => h != session.Account))
            {
                push(human, new ExitGameMessage_FeCl(0, session.Account.Id));
            }
            return true;
        }

        /// <summary>
        /// Tells the other seats when a player's socket drops and when the player is back.
        /// </summary>
        void connectionTick()
        {
            foreach (OnlineMatch match in onlineMatches.Values.Where(m => !m.Over))
            {
                foreach (Account human in match.Humans)
                {
                    Session session = sessionOf(human);
                    bool connected = session != null && session.IsConnected;
                    if (connected != match.Disconnected.Contains(human))
                    {
                        continue;
                    }
                    var player = new NameIdPair(human.Id, human.Data.Name);
                    var aux = new GameAuxInfo(match.Game.Turn, TimeSpan.Zero, TimeSpan.Zero);
                    NetMessage notice;
                    if (connected)
                    {
                        match.Disconnected.Remove(human);
                        notice = new ReconnectOtherMessage_FeCl(player, aux);
                    }
                    else
                    {
                        match.Disconnected.Add(human);
                        notice = new DisconnectMessage_FeCl(player, GameSettings.DisconnectedGracePeriod) { GameAuxInfo = aux };
                    }
                    foreach (Account other in match.Humans.Where(h => h != human))
                    {
                        push(other, notice);
                    }
                }
            }
        }

        /// <summary>
        /// The game is over: the result with each player's rewards to every seat, applied to the
        /// players' state (rewards, deck record, match history, league, arena bout); spectators
        /// are told the broadcast ends.
        /// </summary>
        void finish(OnlineMatch match)
        {
            match.Over = true;
            GameSetup setup = match.Setup;
            SGame game = match.Game;
            var result = new GameResult(setup.id, setup.MatchType, game.Turn);
            foreach (SPlayer player in game.players)
            {
                PlayerSetup ps = player.SetupData;
                bool humanOpponent = game.players.Any(o => o.TeamIndex != player.TeamIndex && !o.SetupData.isAi);
                result.Add(new GameResultPlayer(ps.id, ps.flags, ps.MatchType, ps.name, ps.portrait, ps.mobGuid, ps.deckId, ps.RP, ps.Level,
                    player.IsWinner, player.IsLoser, humanOpponent, null));
            }
            IServerSettings settings = MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings;
            // What the rewards changed (PropertyChange_FeCl ...), told each player before the result.
            var changes = new Dictionary<Account, List<NetMessage>>();
            foreach (Account human in match.Humans)
            {
                PlayerData data = human.Data;
                GameResultPlayer resultPlayer = result.GetPlayerResult(human.Id);
                SPlayer splayer = game.GetPlayer(game.GetPlayer(human.Id));
                Rewards rewards = BaseGameMode.GetRewards(newRng(), setup, settings, DateTime.UtcNow, result, human.PlayerData) ?? new Rewards();
                if (resultPlayer.MatchType == MatchType.Ranked)
                {
                    rewards.Merge(Ranked.GetRpReward(settings, game, splayer));
                }
                resultPlayer.Rewards = rewards;
                List<NetMessage> updates = null;
                new SRewardsController(XDebug.LogInstance, human.PlayerData, MTSingleton<StandaloneSettingsHandle>.Instance, human.GameEvents).Apply(rewards, ref updates, resultPlayer.MatchType, "Online");
                changes[human] = updates ?? new List<NetMessage>();
                Deck deck = data.DeckList != null ? data.DeckList.Get(resultPlayer.DeckId) : null;
                if (deck != null)
                {
                    deck.ApplyGameResult(resultPlayer);
                }
                if (resultPlayer.IsWinner)
                {
                    data.PlayStats.RecordWin(resultPlayer.MatchType);
                }
                if (resultPlayer.MatchType == MatchType.Ranked)
                {
                    Ranking.Node node = currentRanking(human);
                    if (resultPlayer.IsWinner)
                    {
                        node.W++;
                    }
                    else if (resultPlayer.IsLoser)
                    {
                        node.L++;
                    }
                    else
                    {
                        node.T++;
                    }
                }
                data.MatchHistory.RecordResult(result, resultPlayer);
            }
            foreach (LeagueInfo league in setup.players.Where(p => p.LeagueId.IsValid).Select(p => leagueOf(p.LeagueId)).Where(l => l != null).Distinct())
            {
                league.UpdateMatch(XDebug.LogInstance, result, DateTime.UtcNow);
                leagueChanged(league);
            }
            foreach (Account human in match.Humans)
            {
                changes[human].ForEach(update => push(human, update));
                push(human, new GameResultMessage_FeCl(result));
                if (setup.MatchType == MatchType.Arena)
                {
                    arenaBoutResult(human, match, result.GetPlayerResult(human.Id));
                }
            }
            foreach (Session spectator in match.Spectators)
            {
                spectator.Send(new EndBroadCast_FeCl(setup.id));
            }
            match.Spectators.Clear();
            foreach (Account human in match.Humans)
            {
                notifyFollowers(human, SocialNotify.ExitGame);
            }
        }
        #endregion

        #region Replays
        /// <summary>
        /// A finished game's record for its replay; a live game's record so far, marked live, and
        /// then its actions as they are played until the broadcast ends (spectating).
        /// </summary>
        void replay(Session session, Replay_ClFe message)
        {
            OnlineMatch match;
            if (!onlineMatches.TryGetValue(message.GameId, out match))
            {
                session.Error(message, "ReplayNotFound");
                return;
            }
            string record = Json.Write(new GameRecord(match.Game, match.History));
            session.Send(new Replay_FeCl(message.Token, message.GameId, record, null, !match.Over));
            if (!match.Over && !match.Spectators.Contains(session))
            {
                match.Spectators.Add(session);
            }
        }

        void matchHistory(Session session, GetMatchHistoryMessage_ClFe message)
        {
            Account account = FindAccount(message.Account);
            if (account == null)
            {
                session.Error(message, "PlayerNotFound");
                return;
            }
            session.Send(new GetMatchHistoryMessage_FeCl(message.Token, account.Id, account.Data.MatchHistory ?? new MatchHistory(account.Id)));
        }
        #endregion

        #region Ranked
        // Each season's leagues (the game's SeasonInfo, made from SeasonsDb) and the leagues'
        // ladders and matches, with a sequence number that changes with them, so that the client
        // reloads only what changed.
        readonly Dictionary<int, SeasonInfo> seasonInfos = new Dictionary<int, SeasonInfo>();
        readonly Dictionary<DBID, LeagueInfo> leagues = new Dictionary<DBID, LeagueInfo>();
        readonly Dictionary<DBID, uint> leagueSeqs = new Dictionary<DBID, uint>();
        uint rankedSeq;

        SeasonInfo seasonInfoOf(SeasonData season)
        {
            SeasonInfo info;
            if (!seasonInfos.TryGetValue(season.Index, out info))
            {
                info = new SeasonInfo(season.Index, season.Dbid, season.Start, season.End);
                info.Init();
                info.SequenceId = ++rankedSeq;
                seasonInfos.Add(season.Index, info);
            }
            return info;
        }

        /// <summary>
        /// The league with the id, made empty on first use if its season has it; else null.
        /// </summary>
        LeagueInfo leagueOf(DBID leagueId)
        {
            LeagueInfo league;
            if (leagues.TryGetValue(leagueId, out league))
            {
                return league;
            }
            SeasonData season = MTSingleton<WorldDatabase>.Instance.seasondb.data.FirstOrDefault(s => s.Index == SeasonInfo.GetSeasonFromLeagueDbid(leagueId));
            if (season == null)
            {
                return null;
            }
            RankTier tier;
            SeasonInfo.LeagueDigest digest = seasonInfoOf(season).GetLeague(leagueId, out tier);
            if (digest == null)
            {
                return null;
            }
            league = new LeagueInfo(tier, digest.Index, leagueId) { Season = season.Dbid };
            leagues.Add(leagueId, league);
            leagueSeqs[leagueId] = ++rankedSeq;
            return league;
        }

        void leagueChanged(LeagueInfo league)
        {
            leagueSeqs[league.Dbid] = ++rankedSeq;
            SeasonInfo info;
            if (seasonInfos.TryGetValue(league.SeasonIndex, out info))
            {
                RankTier tier;
                SeasonInfo.LeagueDigest digest = info.GetLeague(league.Dbid, out tier);
                if (digest != null)
                {
                    digest.Count = league.Ladder.Count;
                }
                info.SequenceId = ++rankedSeq;
            }
        }

        /// <summary>
        /// The player's ranking in the current season, or null if not joined.
        /// </summary>
        Ranking.Node currentRanking(Account account)
        {
            SeasonData season = MTSingleton<WorldDatabase>.Instance.GetSeasonData();
            return season != null && Ranking.HasRanking(account.Data.Ranking, season.Index) ? account.Data.Ranking.Data[0] : null;
        }

        /// <summary>
        /// Joins the current season: a new player starts at the bottom of the first tier, in its
        /// first league.
        /// </summary>
        void joinLeague(Session session, JoinLeague_ClFe message)
        {
            SeasonData season = MTSingleton<WorldDatabase>.Instance.GetSeasonData();
            Account account = session.Account;
            if (season == null || account == null)
            {
                session.Error(message, "RankedSeasonClosed");
                return;
            }
            Ranking.Node node = currentRanking(account);
            if (node == null)
            {
                const int rp = 0;
                RankTier tier = Ranking.GetRankTierFromRP(rp);
                DBID leagueId = seasonInfoOf(season).GetFirstLeagueId(tier);
                LeagueInfo league = leagueOf(leagueId);
                league.Add(new LeagueInfo.LadderEntry(account.Id, account.Data.Portrait, account.Data.Name, rp));
                leagueChanged(league);
                if (account.Data.Ranking == null)
                {
                    account.Data.Ranking = new Ranking();
                }
                account.Data.Ranking.JoinLeague(season.Index, leagueId, SeasonInfo.GetLeagueName(Localization.English, tier, league.Index), rp);
                node = currentRanking(account);
            }
            session.Send(new JoinLeague_FeCl(message.Token, season.Index, node.League, node.LeagueName, node.RP));
        }

        void rankedInfo(Session session, GetRankedInfo_ClFe message)
        {
            LeagueInfo league = leagueOf(message.Id);
            if (league == null)
            {
                session.Send(new GetRankedInfo_FeCl(message.Token, 0, null));
                return;
            }
            uint seq = leagueSeqs[league.Dbid];
            session.Send(new GetRankedInfo_FeCl(message.Token, seq, seq == message.LeagueSeqId ? null : Json.Write(league, Json.MessageToClientFlags)));
        }

        /// <summary>
        /// A season's leagues with their names and sizes; no id means the current season.
        /// </summary>
        void rankedSeasonInfo(Session session, GetRankedSeasonInfo_ClFe message)
        {
            WorldDatabase world = MTSingleton<WorldDatabase>.Instance;
            SeasonData season = message.Id.IsValid ? world.GetSeasonData(message.Id) : world.GetSeasonData();
            if (season == null)
            {
                session.Send(new GetRankedSeasonInfo_FeCl(message.Token, 0, null));
                return;
            }
            SeasonInfo info = seasonInfoOf(season);
            SeasonInfo clone = info.Clone(Localization.English);
            foreach (SeasonInfo.TierInfo tier in clone.Tiers.Values)
            {
                foreach (SeasonInfo.LeagueDigest digest in tier.Leagues.Values)
                {
                    LeagueInfo league;
                    digest.Count = leagues.TryGetValue(digest.Dbid, out league) ? league.Ladder.Count : 0;
                }
            }
            uint seq = info.SequenceId;
            session.Send(new GetRankedSeasonInfo_FeCl(message.Token, seq, seq == message.SeasonSeqId ? null : Json.Write(clone, Json.MessageToClientFlags)));
        }
        #endregion

        #region Arena
        ArenaState arenaOf(Account account)
        {
            if (account.Data.ArenaState == null)
            {
                account.Data.ArenaState = new ArenaState();
            }
            return account.Data.ArenaState;
        }

        void arenaAction(Session session, ArenaAction_ClFe message)
        {
            Account account = session.Account;
            if (account == null)
            {
                session.Error(message, "NotLoggedIn");
                return;
            }
            PlayerData data = account.Data;
            ArenaState arena = arenaOf(account);
            switch (message.Action)
            {
                case ArenaState.EAction.Start:
                    arenaStart(session, message, data, arena);
                    break;
                case ArenaState.EAction.Next:
                    if (!arena.IsReady || message.Value != arena.Stage)
                    {
                        session.Error(message, "ArenaNotReady");
                        return;
                    }
                    addToQueue(account, message.Token, MatchType.Arena, DBID.Invalid, MatchFlags.AllowAny, DBID.Invalid, 0);
                    break;
                case ArenaState.EAction.CollectReward:
                    if (arena.State != ArenaState.EState.Complete && arena.State != ArenaState.EState.OnDeck)
                    {
                        session.Error(message, "ArenaNotInProgress");
                        return;
                    }
                    Rewards rewards = arena.GetFinalRewards(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, account.PlayerData, newRng()) ?? new Rewards();
                    List<NetMessage> updates = null;
                    new SRewardsController(XDebug.LogInstance, account.PlayerData, MTSingleton<StandaloneSettingsHandle>.Instance, account.GameEvents).Apply(rewards, ref updates, MatchType.Arena, "Arena");
                    if (updates != null)
                    {
                        updates.ForEach(session.Send);
                    }
                    data.ArenaState = new ArenaState();
                    data.SetFlag(PlayerDataStatusFlags.ArenaInProgress, false);
                    session.Send(new ArenaActionRewards_FeCl(message.Token, rewards));
                    break;
                default:
                    session.Error(message, Globals.NotSupportedErrorKey);
                    break;
            }
        }

        /// <summary>
        /// Starts an arena run, paid with the free entry (arena energy, 0), gold (1) or mythril (2),
        /// and offers the first draft picks.
        /// </summary>
        void arenaStart(Session session, ArenaAction_ClFe message, PlayerData data, ArenaState arena)
        {
            if (arena.InProgress && arena.State != ArenaState.EState.Complete)
            {
                session.Error(message, "ArenaInProgress");
                return;
            }
            GameSettings settings = GameSettings;
            switch (message.Value)
            {
                case 0:
                    if (data.GetArenaEnergy() < settings.ArenaEntryFeeEnergy)
                    {
                        session.Error(message, "ArenaNoFreeEntry");
                        return;
                    }
                    data.ModifyArenaEnergy(settings, -settings.ArenaEntryFeeEnergy);
                    break;
                case 1:
                    if (data.Gold < settings.ArenaEntryFeeGold)
                    {
                        session.Error(message, "NotEnoughGold");
                        return;
                    }
                    data.Gold -= settings.ArenaEntryFeeGold;
                    session.Send(new PropertyChange_FeCl<int>(Property.Gold, data.Gold));
                    break;
                case 2:
                    if (data.Premium < settings.ArenaEntryFeeMythril)
                    {
                        session.Error(message, "NotEnoughMythril");
                        return;
                    }
                    data.Premium -= settings.ArenaEntryFeeMythril;
                    session.Send(new PropertyChange_FeCl<int>(Property.Mythril, data.Premium));
                    break;
                default:
                    session.Error(message, "InvalidArenaEntry");
                    return;
            }
            if (!arena.Begin(new Rng((uint)gameRng.GenerateInt(1, int.MaxValue)), settings, message.Value == 1, null))
            {
                session.Error(message, "ArenaStartFailed");
                return;
            }
            arena.DraftState.GenerateOptions();
            data.SetFlag(PlayerDataStatusFlags.ArenaInProgress, true);
            session.Send(new GetArenaState_FeCl(message.Token, arena));
        }

        /// <summary>
        /// A pick in an arena draft: the card goes to the drafted collection; once the round's
        /// picks are made the next round's options come.
        /// </summary>
        bool arenaDraftPick(Session session, DraftPick_ClFe message)
        {
            ArenaState arena = session.Account != null ? session.Account.Data.ArenaState : null;
            if (arena == null || arena.DraftState == null || (arena.State != ArenaState.EState.Drafting && arena.State != ArenaState.EState.BonusDraft))
            {
                return false;
            }
            SDraft draft = arena.DraftState;
            var response = new DraftResponse { TargetRounds = draft.TargetRounds };
            if (draft.Done || message.Round != draft.Round || message.Index < 0 || message.Index >= draft.CurrentOptions.Count
                || draft.CurrentOptions[message.Index] != message.CardGuid || (draft.CurrentPicks & (1u << message.Index)) != 0)
            {
                response.Error = "InvalidPick";
            }
            else
            {
                int picks = draft.ConcurrentPicks;
                response.PickedCard = message.CardGuid;
                draft.HandlePickResponse(response);
                draft.CurrentPicks |= 1u << message.Index;
                if (draft.PickedCount >= picks)
                {
                    draft.Round++;
                    if (draft.Done)
                    {
                        draft.CurrentOptions = new List<GUID>();
                        draft.CurrentPicks = 0;
                    }
                    else
                    {
                        draft.GenerateOptions();
                    }
                    response.PickRoundDone = true;
                }
                response.DraftDone = draft.Done;
            }
            response.Round = draft.Round;
            response.ConcurrentPicks = draft.CurrentOptions.Count > 0 ? draft.ConcurrentPicks : 0;
            response.CurrentOptions = new List<GUID>(draft.CurrentOptions);
            response.CurrentPicks = draft.CurrentPicks;
            response.Selections = arena.Collection;
            session.Send(new DraftResponse_FeCl(message.Token, response));
            return true;
        }

        void arenaDeck(Session session, ArenaActionSendDeck_ClFe message)
        {
            ArenaState arena = arenaOf(session.Account);
            string error = arena.CanEditDeck
                ? arena.SetDeck(message.Deck, message.PlayerModifiers, message.Name, message.Art, message.CardBack, session.Account.Data)
                : "ArenaCannotEditDeck";
            if (error != null)
            {
                Console.WriteLine("arena deck refused: {0}", error);
            }
            session.Send(new ArenaAction_FeCl(message.Token, ArenaState.EAction.Deck, error == null ? 1 : 0));
        }

        /// <summary>
        /// The arena bout is over: the stage, won or lost, goes to the player's run as the client
        /// books it (ArenaState.HandleBoutResult), and to the client.
        /// </summary>
        void arenaBoutResult(Account human, OnlineMatch match, GameResultPlayer result)
        {
            ArenaState arena = human.Data.ArenaState;
            if (arena == null || arena.State != ArenaState.EState.OnDeck)
            {
                return;
            }
            PlayerSetup opponent = match.Setup.players.First(p => p.id != human.Id);
            var stage = new ArenaState.ArenaStage(arena.Stage, match.Setup.id)
            {
                Name = opponent.name, Art = opponent.portrait, State = result.IsWinner ? ArenaState.ArenaStage.EState.Won : ArenaState.ArenaStage.EState.Lost,
            };
            var message = new ArenaActionBoutResult_FeCl(0, stage, arena.State, arena.Wins + (result.IsWinner ? 1 : 0), arena.Losses + (result.IsWinner ? 0 : 1), 0);
            arena.HandleBoutResult(message);
            message.State = arena.State;
            push(human, message);
        }
        #endregion
    }
}
