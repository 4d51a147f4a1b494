/*
 * Generates and runs a node-map crucible for one player. GenerateNewCrucible picks a layout and
 * fills each layout node with a tile, an optional mob and an event seed, all drawn from one IRng,
 * giving a CrucibleState that can be stored and rebuilt later. The SCrucible constructor wraps
 * that state: it makes one SCrucibleNode per state node, wires the layout's connections in both
 * directions and flags the exit node. StartMatch builds a two-player GameSetup against the node's
 * mob and records the node and game ids in the state. OnSGameEnd reads those ids back, then either
 * counts a loss or, on a win, runs the node's event, marks the node complete and recomputes which
 * nodes can be entered. The data classes and JSON-loaded singleton databases at the end supply
 * layouts, tile lists, tiles and mob spawn lists by GUID.
 */
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Linq;

namespace BrisaTec.Ccg
{ 
    public class CreatureValueStore
    {
        public void Set(IID key, ulong value)
        {
            
        }

        public bool GetBool(IID key)
        {
            return false;
        }
    }
	



    /// <summary>
    /// State holds the part of a crucible that gets stored, and Nodes is a graph rebuilt from State
    /// and the layout database on every construction. Index i in Nodes always matches index i in
    /// State.Nodes, and the layout's connection ids are read as those indices.
    /// </summary>
    public class SCrucible
    {
        /// <summary>
        /// StartMatch and OnSGameEnd change this object in place, so whoever holds it sees the
        /// current node, the game id, the loss count and node completion.
        /// </summary>
        public readonly CrucibleState State;

		/// <summary>
		/// Provides the level at generation time, and gold, inventory, settings and messaging to
		/// events and match-end notifications.
		/// </summary>
		private readonly ISCrucibleContext Context;
        
        private readonly List<SCrucibleNode> Nodes = new List<SCrucibleNode>();
        
        /// <summary>
        /// Generates fresh state and then runs the rebuilding constructor, so new and reloaded
        /// crucibles go through the same graph setup.
        /// </summary>
        public SCrucible(IRng rng, ISCrucibleContext context, Deck deck) : this(context, GenerateNewCrucible(rng, context.Level, deck)) {}
        
        public SCrucible(ISCrucibleContext context, CrucibleState crucibleState)
        {
            Context = context;
            State = crucibleState;

            // Keys are list positions, so a connection that names an id outside 0..Count-1 is
            // logged and skipped instead of throwing.
            var idToSCrucibleNode = new Dictionary<int, SCrucibleNode>();
            for (int i = 0; i < State.Nodes.Count; i++)
            {
                var node = new SCrucibleNode(this, State.Nodes[i], i);
                Nodes.Add(node);
                idToSCrucibleNode.Add(i, node);
            }
            
            // If the layout GUID is missing, the nodes stay unconnected and no node is the exit,
            // so only node 0 ends up reachable.
            if (XDebug.Verify(CrucibleLayoutDatabase.Instance.ByGuid.TryGetValue(State.LayoutGuid, out var layout)))
            {
                foreach (var connection in layout.Connections)
                {
                    // Both ends must resolve before the edge is added. Because each node records
                    // the other, the graph is undirected, and the order of Id1 and Id2 does not
                    // matter.
                    if (GetSCrucibleNodeOrVerify(idToSCrucibleNode, connection, connection.Id1, out var connectionTo) && 
                        GetSCrucibleNodeOrVerify(idToSCrucibleNode, connection, connection.Id2, out var connectionFrom))
                    {
                        connectionTo.Connections.Add(connectionFrom);
                        connectionFrom.Connections.Add(connectionTo);
                    }
                }

                // ExitNode is a position in Nodes. Winning the node flagged here sets
                // State.IsComplete in OnSGameEnd.
                if (XDebug.Verify(Nodes.IsValidIdx(layout.ExitNode)))
                {
                    Nodes[layout.ExitNode].IsExit = true;
                }
                else
                {
                    XDebug.LogWarning("Crucible layout {0}[{1}: Invalid exit node: {2}", layout.Name, layout.Guid, layout.ExitNode);
                }
            }
            else
            {
                XDebug.LogWarning("Failed to find layout guid: {0}", State.LayoutGuid);
            }

            // This must run after the connections exist, because reachability spreads along them.
            // It also forces node 0 to complete, which writes through to its node state.
            UpdateIsReachable();
        }

        /// <summary>
        /// Returns false and logs instead of throwing, so one bad connection only drops that edge.
        /// The log falls back to a placeholder name when the layout itself cannot be found.
        /// </summary>
        private bool GetSCrucibleNodeOrVerify(Dictionary<int, SCrucibleNode> idToSCrucibleNode, CrucibleNodeConnectionData connection, int id, out SCrucibleNode node)
        {
            if (XDebug.Verify(idToSCrucibleNode.TryGetValue(id, out node)))
            {
                return true;
            }
            var layoutName = "UnknownLayout";
            if (CrucibleLayoutDatabase.Instance.ByGuid.TryGetValue(State.LayoutGuid, out var layout))
            {
                layoutName = layout.Name;
            }
            XDebug.Log("Failed to get scrucible node with id: {0} for connection: {1} in {2}[{3}]", id, string.Format("{0}-{1}", connection.Id1, connection.Id2), layoutName, State.LayoutGuid);
            return false;
        }
        
        /// <summary>
        /// Reads rng in a fixed order: one draw for the layout, then for each layout node a tile
        /// pick, a mob pick when the node id is above 0, and an event seed when the tile resolves.
        /// The same seed with the same databases repeats the same crucible, but reordering these
        /// steps or dropping a sort changes every later draw.
        /// </summary>
        static CrucibleState GenerateNewCrucible(IRng rng, int baseLevel, Deck deck)
        {
            var layouts = new List<CrucibleLayoutData>(CrucibleLayoutDatabase.Instance.ByGuid.Values);
            
            //The dictionary dictates our ordering. We need the layouts to be deterministic, so manually sorting it into a list.
            layouts.Sort(Compare);

            // Every layout has an equal chance. The sort above makes a given index map to the same
            // layout on every run.
            var pickedLayout = Pick(layouts, rng);

            // Nodes are appended in the order of pickedLayout.Nodes, and that order becomes the
            // node indices that connections and ExitNode refer to.
            var state = new CrucibleState(DBID.Generate(DBID.Class.Other), pickedLayout.Guid, deck);
            
            // These single-entry pickers with weight 1 are used when a tile list or mob spawn list
            // GUID is missing, so generation still produces one node per layout node.
            var defaultTileListPicker = new Picker<CrucibleTileListEntry>(GetWeight);
            defaultTileListPicker.Add(new CrucibleTileListEntry(){TileGuid = new GUID(ulong.MaxValue), Weight = 1});
            var defaultMobSpawnListPicker = new Picker<CrucibleMobTableEntry>(GetWeight);
            defaultMobSpawnListPicker.Add(new CrucibleMobTableEntry(){MobGuid= new GUID(ulong.MaxValue), Weight = 1});
            
            // A mob picker depends on the spawn list and on both level bounds, so all three form
            // its cache key. A tile picker depends only on its list GUID.
            var basedMobSpawnTablePickers = new Dictionary<STuple<GUID, int, int>, Picker<CrucibleMobTableEntry>>();
            var sortedTileListPickers = new Dictionary<GUID, Picker<CrucibleTileListEntry>>();

            foreach (var layoutNode in pickedLayout.Nodes)
            {
                if (!sortedTileListPickers.TryGetValue(layoutNode.TileList, out var tileListPicker))
                {
                    var tileListData = CrucibleTileListDatabase.Instance.Get(layoutNode.TileList);
                    if (XDebug.Verify(tileListData != null))
                    {
                        // The entries are copied and sorted by tile GUID before weighting, so the
                        // same rng value picks the same tile whatever order the database list has.
                        // Sorting the copy leaves the database list untouched.
                        var tileList = new List<CrucibleTileListEntry>(tileListData.TileTable);
                        tileList.Sort(Compare);
                        tileListPicker = new Picker<CrucibleTileListEntry>(GetWeight);
                        tileListPicker.AddRange(tileList);
                        sortedTileListPickers.Add(layoutNode.TileList, tileListPicker);    
                    }
                    else
                    {
                        XDebug.LogWarning("Failed to find tile list guid: {0} in layout {1}[{2}] node {3}", layoutNode.TileList, pickedLayout.Name, pickedLayout.Guid, layoutNode.Id);
                        tileListPicker = defaultTileListPicker;
                    }
                }
                
                // Example: at level 10, with offsets -1 and 2, the range is 9..12, and the filter
                // below includes both ends.
                var mobLevelMin = baseLevel + layoutNode.MobLevelOffsetMin;
                var mobLevelMax = baseLevel + layoutNode.MobLevelOffsetMax;
                
                var tile = tileListPicker.Pick(rng);
                var tileData = CrucibleTileDatabase.Instance.Get(tile.TileGuid);
                if (XDebug.Verify(tileData != null))
                {
                    var mobGuid = GUID.Invalid;
                    // A node with id 0 gets no mob and keeps GUID.Invalid. UpdateIsReachable
                    // treats position 0 as the start, which is already complete.
                    if (layoutNode.Id > 0)
                    {
                        var mobSpawnTable = STuple.Create(tileData.MobSpawnList, mobLevelMin, mobLevelMax);
                        if (!basedMobSpawnTablePickers.TryGetValue(mobSpawnTable, out var basedMobSpawnTablePicker))
                        {
                            var mobSpawnList = CrucibleMobSpawnListDatabase.Instance.Get(tileData.MobSpawnList);
                            if (XDebug.Verify(mobSpawnList != null))
                            {
                                basedMobSpawnTablePicker = new Picker<CrucibleMobTableEntry>(GetWeight);
                                var mobList = new List<CrucibleMobTableEntry>();
                                foreach (CrucibleMobTableEntry entry in mobSpawnList.MobTable)
                                {
                                    var mob = WorldDatabase.Instance.mobdb.Get(entry.MobGuid);
                                    // Mobs missing from the mob database or outside the level
                                    // range are dropped. The remaining entries keep their
                                    // spawn-list weights unchanged.
                                    if (mob != null && mob.Level >= mobLevelMin && mob.Level <= mobLevelMax)
                                    {
                                        mobList.Add(entry);
                                    }    
                                }
                                mobList.Sort(Compare);
                                basedMobSpawnTablePicker = new Picker<CrucibleMobTableEntry>(GetWeight);
                                basedMobSpawnTablePicker.AddRange(mobList);
                                basedMobSpawnTablePickers.Add(mobSpawnTable, basedMobSpawnTablePicker);
                            }
                            else
                            {
                                XDebug.LogWarning("Failed to find mob spawn list guid: {0} in tile {1}[{2}]", tileData.MobSpawnList, tileData.Name, tileData.Guid);
                                basedMobSpawnTablePicker = defaultMobSpawnListPicker;
                            }
                        }
                        mobGuid = basedMobSpawnTablePicker.Pick(rng).MobGuid;
                    }

                    // The seed is drawn whether or not the tile has an event, so the rng sequence
                    // does not depend on which tiles carry events.
                    ulong eventSeed = rng.GenerateUlong();
                    
                    var nodeState = new CrucibleNodeState(tileData.Guid, mobGuid, tileData.EventGuid, eventSeed);

                    if (tileData.EventGuid.IsValid)
                    {
                       
                        // The event table prepares the node state before it is added. If the table
                        // is missing, only the verify fails and the node is still added.
                        if (XDebug.Verify(CrucibleEventTable.Instance.ByGuid.TryGetValue(tileData.EventGuid, out var eventTable)))
                        {
                            eventTable.InitializeNodeState(nodeState);
                        }
                    }
                    
                    state.Nodes.Add(nodeState);
                }
                else
                {
                    // Keeps node positions aligned with the layout so connection ids still match.
                    state.Nodes.Add(new CrucibleNodeState(tile.TileGuid, GUID.Invalid, GUID.Invalid, 0UL));
                }
            }
            
            return state;
        }

        /// <summary>
        /// These comparers order entries by the GUID's 64-bit value, so list order does not depend
        /// on dictionary or data-file order.
        /// </summary>
        private static int Compare(CrucibleLayoutData a, CrucibleLayoutData b)
        {
            return a.Guid.ToUInt64().CompareTo(b.Guid.ToUInt64());
        }

        private static int Compare(CrucibleTileListEntry a, CrucibleTileListEntry b)
        {
            return a.TileGuid.ToUInt64().CompareTo(b.TileGuid.ToUInt64());
        }
        
        private static int Compare(CrucibleMobTableEntry a, CrucibleMobTableEntry b)
        {
            return a.MobGuid.ToUInt64().CompareTo(b.MobGuid.ToUInt64());
        }
        
        private static int Compare(CrucibleTileData a, CrucibleTileData b)
        {
            return a.Guid.ToUInt64().CompareTo(b.Guid.ToUInt64());
        }

        private static int GetWeight(CrucibleTileData data)
        {
            return 1;
        }

        /// <summary>
        /// The weight is passed from the data straight to the picker, with no clamping.
        /// </summary>
        private static int GetWeight(CrucibleMobTableEntry data)
        {
            return data.Weight;
        }

        private static int GetWeight(CrucibleTileListEntry data)
        {
            return data.Weight;
        }

        /// <summary>
        /// The index comes from rng.GenerateInt, with the list count as its bound.
        /// </summary>
        private static TResult Pick<TResult>(List<TResult> list, IRng rng)
        {
            return list[rng.GenerateInt(list.Count)];
        }

        //after a day a crucible should expire because we don't store them forever
        private static readonly TimeSpan Duration = new TimeSpan(1, 0, 0, 0);
        
        /// <summary>
        /// A null state counts as expired. Example: a crucible started at noon UTC expires only
        /// strictly after noon the next day, so at exactly that instant it is still valid.
        /// </summary>
        public static bool IsExpired(CrucibleState state)
        {
            return state == null || DateTime.UtcNow > state.StartTime + Duration;
        }
        
        /// <summary>
        /// A null wrapper also counts as expired. Otherwise the check goes to the state's start
        /// time.
        /// </summary>
        public static bool IsExpired(SCrucible scrucible)
        {
            return scrucible == null || IsExpired(scrucible.State);
        }
        
        /// <summary>
        /// The checks run in a fixed order: valid index, reachable, not complete, known mob, and a
        /// mob that has a deck. The first failure sets the error key. Only a full success writes
        /// CurrentNodeId and CurrentSGameId, which OnSGameEnd needs in order to find the node.
        /// </summary>
        public CrucibleStartMatchResponse_ClFe StartMatch(ulong requestId, int nodeIdx)
        {
            string error = null;
            GameSetup gameSetup = null;
            if (Nodes.IsValidIdx(nodeIdx))
            {
                var node = Nodes[nodeIdx];
                if (node.IsReachable)
                {
                    if (!node.IsComplete)
                    {
                        // OnSGameEnd compares this generated game id with sgame.GameId to accept
                        // the result.
                        gameSetup = new GameSetup(DBID.Generate(DBID.Class.Game), (ulong)State.LossCount, MatchType.Gauntlet, GameMode.FreeForAll);

                        // The player is added first, so OnSGameEnd finds them at players[0] in the
                        // finished game.
                        var playerSetup = new PlayerSetup();
                        playerSetup.deck = State.Deck.Cards.ToSetupList();
                        playerSetup.deckName = State.Deck.Name;
                        playerSetup.health = 20;
                        playerSetup.handsize = 7;
                        playerSetup.HandCountMax = 9;
                        playerSetup.TurnTime = 0;
                        playerSetup.initiative = 0;
                        playerSetup.playerModifiers = State.Deck.PlayerModifiers;
                        gameSetup.players.Add(playerSetup);

                        var opponentSetup = new PlayerSetup();
                        if (XDebug.Verify(WorldDatabase.Instance.mobdb.byguid.TryGetValue(node.MobGuid, out var mobData)))
                        {
                            // The opponent's deck, portrait and name come from the mob's save
                            // data.
                            var saveData = PlayerSaveData.LoadMob(mobData);
                            if (XDebug.Verify(saveData != null) &&
                                XDebug.Verify(saveData.decks != null) &&
                                XDebug.Verify(saveData.decks.Count > 0))
                            {
                                // Only the mob's first deck is used. The earlier checks guarantee
                                // at least one exists.
                                var deck = saveData.decks[0];
                                
                                opponentSetup.deck = deck.Cards.ToSetupList();
                                opponentSetup.portrait = saveData.portrait;
                                opponentSetup.deckName = deck.Name;
                                opponentSetup.health = 20;
                                opponentSetup.handsize = 7;
                                opponentSetup.HandCountMax = 9;
                                opponentSetup.TurnTime = 0;
                                opponentSetup.initiative = 0;
                                opponentSetup.name = saveData.name;
                                opponentSetup.playerModifiers = deck.PlayerModifiers;
                                opponentSetup.isAi = true;
                                gameSetup.players.Add(opponentSetup);

                                State.CurrentNodeId = nodeIdx;
                                State.CurrentSGameId = gameSetup.id;
                            }
                            else
                            {
                                error = "Crucible_InvalidOpponent";
                            }
                        }
                        else
                        {
                            error = "Crucible_UnknownMob";
                        }
                    }
                    else
                    {
                        error = "Crucible_NodeAlreadyCompleted";
                    }
                }
                else
                {
                    error = "Crucible_NodeUnreachable";
                }
            }
            else
            {
                error = "Crucible_NodeInvalid";
            }
            
            // When the opponent setup fails, gameSetup exists but is incomplete, so it is dropped
            // whenever an error was set.
            return new CrucibleStartMatchResponse_ClFe(requestId, error == null ? gameSetup : null, error);
        }

        /// <summary>
        /// Nodes change only when the recorded index is valid and the game id matches. In every
        /// case the current node and game id are cleared afterwards, so a second end event for the
        /// same game finds an index of -1 and is ignored.
        /// </summary>
        public void OnSGameEnd(SGame sgame)
        {
            var node = Nodes.IsValidIdx(State.CurrentNodeId) ? Nodes[State.CurrentNodeId] : null;

            if (node != null && XDebug.Verify(sgame.GameId == State.CurrentSGameId))
            {
                // A loss only raises LossCount, and the node stays incomplete so the player can
                // try it again. A game where players[0] is neither loser nor winner changes
                // nothing but the clearing below.
                if (sgame.players[0].IsLoser)
                {
                    State.LossCount += 1;
                }
                else if (sgame.players[0].IsWinner)
                {
                    //evaluate before setting iscomplete
                    var eventHandler = node.CrucibleEventTableHandler;
                    if (eventHandler != null)
                    {
                        // The event gets a new context whose rng is seeded from this node's
                        // EventSeed.
                        eventHandler.Evaluate(new SCrucibleEventContext(this, Context, node));
                    }

                    node.IsComplete = true;
                    node.Hint = CrucibleEventHint.None;
                    
                    // Completing the node opens its neighbours, because reachability spreads only
                    // through complete nodes.
                    UpdateIsReachable();
                    
                    Context.SendMessage(new CrucibleNodeComplete_FeCl(State.Id, node.Id));
                    
                    // Winning the exit node marks the whole crucible complete in its state.
                    if (node.IsExit)
                    {
                        State.IsComplete = true;
                    }
                }
            }
            
            State.CurrentNodeId = -1;
            State.CurrentSGameId = DBID.Invalid;
        }

        /// <summary>
        /// Breadth-first search from node 0. Every dequeued node is reachable, but only complete
        /// nodes pass the search on to their neighbours. Example: in a chain 0-1-2 with node 1
        /// incomplete, nodes 0 and 1 are reachable and node 2 is not. Once node 1 completes, node 2
        /// becomes reachable too.
        /// </summary>
        void UpdateIsReachable()
        {
            var visited = new HashSet<SCrucibleNode>();
            var queue = new Queue<SCrucibleNode>();

            foreach (var node in Nodes)
            {
                // Every flag is cleared first, so a node stays reachable only if the search below
                // finds it again.
                node.IsReachable = false;
            }
            
            //the start should always be reachable and always complete as nothing can make complete set to false
            if (Nodes.Count > 0)
            {
                var node = Nodes[0];
                
                node.IsReachable = true;
                // Node 0 is forced complete here, so the search always spreads past the start.
                node.IsComplete = true;

                queue.Enqueue(Nodes[0]);
                visited.Add(node);
                
                while (queue.Count > 0)
                {
                    var node2 = queue.Dequeue();
                    node2.IsReachable = true;
                    if (node2.IsComplete)
                    {
                        foreach (var child in node2.Connections)
                        {
                            // HashSet.Add returns false for nodes already queued, which handles
                            // cycles and duplicate connections.
                            if (visited.Add(child))
                            {
                                queue.Enqueue(child);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A runtime view of one node state. IsComplete and Hint read and write that state, while
    /// IsReachable, IsExit and Connections live only on this object and SCrucible rebuilds them.
    /// </summary>
    public class SCrucibleNode
    {
        private readonly CrucibleNodeState State;
        
        /// <summary>
        /// This is the node's position in the crucible's node list, which is also what StartMatch
        /// takes and what the completion message reports.
        /// </summary>
        public readonly int Id;
        
        public bool IsReachable { get; set; }
        
        public bool IsComplete
        {
            get { return State.IsComplete; }
            set { State.IsComplete = value; }
        }
        
        public CrucibleEventHint Hint
        {
            get { return State.EventHint; }
            set { State.EventHint = value; }
        }
        
        public GUID MobGuid => State.MobGuid;
        
        public ulong EventSeed => State.EventSeed;
        
        public bool IsExit { get; set; }
        
        /// <summary>
        /// Looked up from the node's event GUID on every access. It returns null when the table has
        /// no entry, and OnSGameEnd checks for that.
        /// </summary>
        public CrucibleEventTableHandler CrucibleEventTableHandler
        {
            get
            {
                CrucibleEventTableHandler handler = null;
                CrucibleEventTable.Instance.ByGuid.TryGetValue(State.EventGuid, out handler);
                return handler;
            }
        }

        /// <summary>
        /// The SCrucible constructor fills this list with both directions of each layout
        /// connection.
        /// </summary>
        public List<SCrucibleNode> Connections = new List<SCrucibleNode>();

        public SCrucibleNode(SCrucible scrucible, CrucibleNodeState state, int id)
        {
            State = state;
            Id = id;
        }
    }

    /// <summary>
    /// What an event handler works with when it runs for a node: the crucible id, the node, a
    /// node-seeded rng, and the player's gold, inventory and messaging.
    /// </summary>
    public class SCrucibleEventContext
    {
        private readonly SCrucible scrucible;
        private readonly ISCrucibleContext scrucibleContext;
        private readonly SCrucibleNode node;
        
        private readonly Rng rng;

        public DBID Id => scrucible.State.Id;

        public int NodeId => node.Id;

        public Rng Rng => rng;

        public int Gold
        {
            get { return scrucibleContext.Gold; }
            // The setter writes straight through to the player context, so changes made by an
            // event apply to the player's gold directly.
            set { scrucibleContext.Gold = value; }
        }

        public Inventory Inventory => scrucibleContext.Inventory;

        public IServerSettings IServerSettings => scrucibleContext.IServerSettings;

        public IPlayerData IPlayerData => scrucibleContext.IPlayerData;

        public SCrucibleEventContext(SCrucible scrucible, ISCrucibleContext context, SCrucibleNode node)
        {
            this.scrucible = scrucible;
            scrucibleContext = context;
            this.node = node;

            // The uint cast keeps the low 32 bits of EventSeed. Each new context for the same node
            // therefore replays the same random sequence.
            rng = new Rng((uint) node.EventSeed);
        }
        
        public void SendMessage(NetMessage message)
        {
            scrucibleContext.SendMessage(message);
        }
    }

    public class CrucibleData : IJsonSerializeReceiver
    {
        public GUID Guid;
        public string Name;
        public List<CrucibleNodeData> Nodes = new List<CrucibleNodeData>();
        public List<CrucibleNodeConnectionData> Connections = new List<CrucibleNodeConnectionData>();
        public int ExitNode;
        
        public void OnBeforeJsonSerialize(Json.OptionFlags flags)
        {
        }

        /// <summary>
        /// Data files may leave these lists out or null. Replacing them with empty lists lets
        /// callers iterate without null checks.
        /// </summary>
        public void OnAfterJsonDeserialize(Json.OptionFlags flags)
        {
            if (Nodes == null)
            {
                Nodes = new List<CrucibleNodeData>();
            }
            if (Connections == null)
            {
                Connections = new List<CrucibleNodeConnectionData>();
            }
        }
    }

    /**
     * Similar crucible classes, this represents the static layout of the crucible, not the state for a specific player.
     */
    public class CrucibleLayoutData : IJsonSerializeReceiver
    {
        public GUID Guid;
        public string Name;
        public string MatName;
        /// <summary>
        /// List order sets the node indices in generated state. Connections and ExitNode refer to
        /// those positions.
        /// </summary>
        public List<CrucibleLayoutNodeData> Nodes = new List<CrucibleLayoutNodeData>();
        public List<CrucibleNodeConnectionData> Connections = new List<CrucibleNodeConnectionData>();
        public int ExitNode;
        
        public void OnBeforeJsonSerialize(Json.OptionFlags flags)
        {
        }

        /// <summary>
        /// This does the same null-list repair as CrucibleData, so the foreach over Connections in
        /// SCrucible is safe for a layout with no connections.
        /// </summary>
        public void OnAfterJsonDeserialize(Json.OptionFlags flags)
        {
            if (Nodes == null)
            {
                Nodes = new List<CrucibleLayoutNodeData>();
            }
            if (Connections == null)
            {
                Connections = new List<CrucibleNodeConnectionData>();
            }
        }
    }

    public class CrucibleLayoutNodeData
    {
        /// <summary>
        /// Generation only compares this id with 0, and id 0 gets no mob. Connections are matched
        /// against list positions, not against this id.
        /// </summary>
        public int Id;
        public float PositionX;
        public float PositionY;
        
        /// <summary>
        /// Both offsets are added to the player's level to give an inclusive mob level range. If
        /// min ends up above max, no mob is eligible.
        /// </summary>
        public int MobLevelOffsetMin;
        public int MobLevelOffsetMax;
        /// <summary>
        /// A key into CrucibleTileListDatabase. Nodes that share a key share one cached picker
        /// during a single generation.
        /// </summary>
        public GUID TileList;
    }

    /// <summary>
    /// An undirected edge between two node positions. SCrucible adds it in both directions.
    /// </summary>
    public struct CrucibleNodeConnectionData
    {
        public int Id1;
        public int Id2;
        
        public CrucibleNodeConnectionData(int id1, int id2)
        {
            Id1 = id1;
            Id2 = id2;
        }
    }

    public class CrucibleTileData
    {
        public GUID Guid;
        public string Name;
        
        public string ArtOverride;
        
        public int MaxSpawnCount;

        /// <summary>
        /// A key into CrucibleMobSpawnListDatabase. Combined with the node's level range, it forms
        /// the cache key for mob pickers.
        /// </summary>
        public GUID MobSpawnList;
        /// <summary>
        /// When this is valid, generation asks CrucibleEventTable to prepare the node state, and a
        /// win later runs that table's handler.
        /// </summary>
        public GUID EventGuid;
    }

    public class CrucibleTileListData
    {
        public GUID Guid;
        public string Name;
        public List<CrucibleTileListEntry> TileTable = new List<CrucibleTileListEntry>();
    }

    public class CrucibleTileListEntry
    {
        public GUID TileGuid;
        /// <summary>
        /// A relative weight for the picker. Entries are sorted by tile GUID before being added, so
        /// ties in weight do not make picks depend on list order.
        /// </summary>
        public int Weight;
    }
    
    public class CrucibleMobSpawnListData
    {
        public GUID Guid;
        public string Name;
        public List<CrucibleMobTableEntry> MobTable = new List<CrucibleMobTableEntry>();
    }
    
    public class CrucibleMobTableEntry
    {
        public GUID MobGuid;
        /// <summary>
        /// A relative weight among the mobs that pass the level filter for a node, not among the
        /// whole table.
        /// </summary>
        public int Weight;
    }
    
    /// <summary>
    /// Loads its table from the CrucibleDb JSON resource with versioning. Get returns null for an
    /// unknown GUID, because TryGetValue leaves the out value at its default.
    /// </summary>
    class CrucibleDatabase : MTSingleton<CrucibleDatabase>, ISingleton
    {        
        [global::OmitFromChecksum]
        private const string filename = "CrucibleDb";

        public ISingleton Init()
        {
            // setPendingInstance is called before PostProcess, so the instance is registered
            // before post-processing runs.
            CrucibleDatabase database = Json.FromJsonResouceFile<CrucibleDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            setPendingInstance(database);
            database.PostProcess();
            return database;
        }
        
        private void PostProcess()
        {
            
        }

        public readonly Dictionary<GUID, CrucibleData> ByGuid = new Dictionary<GUID, CrucibleData>();

        public CrucibleData Get(GUID guid)
        {
            CrucibleData data;
            ByGuid.TryGetValue(guid, out data);
            return data;
        }
    }
    
    /**
    * Crucible has a layout, this is how each node is connected and the stages of the crucible.
    */
    public class CrucibleLayoutDatabase : MTSingleton<CrucibleLayoutDatabase>, ISingleton
    {        
        [global::OmitFromChecksum]
        private const string filename = "CrucibleLayoutDb";

        /// <summary>
        /// Loads layouts from the CrucibleLayoutDb resource. SCrucible reads ByGuid directly both
        /// to pick a layout and to rebuild connections.
        /// </summary>
        public ISingleton Init()
        {
            CrucibleLayoutDatabase database = Json.FromJsonResouceFile<CrucibleLayoutDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            setPendingInstance(database);
            database.PostProcess();
            return database;
        }
        
        private void PostProcess()
        {
            
        }

        public readonly Dictionary<GUID, CrucibleLayoutData> ByGuid = new Dictionary<GUID, CrucibleLayoutData>();

        public CrucibleLayoutData Get(GUID guid)
        {
            CrucibleLayoutData data;
            ByGuid.TryGetValue(guid, out data);
            return data;
        }
    }
    
    /**
     * Tiles are the part of the layout that mobs will spawn into.
     */
    public class CrucibleTileDatabase : MTSingleton<CrucibleTileDatabase>, ISingleton
    {        
        [global::OmitFromChecksum]
        private const string filename = "CrucibleTileDb";

        public ISingleton Init()
        {
            // The tile table is loaded the same way. Generation calls Get here with each picked
            // tile GUID, and a null result makes the node a placeholder with no mob or event.
            CrucibleTileDatabase database = Json.FromJsonResouceFile<CrucibleTileDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            setPendingInstance(database);
            database.PostProcess();
            return database;
        }
        
        private void PostProcess()
        {
            
        }

        public readonly Dictionary<GUID, CrucibleTileData> ByGuid = new Dictionary<GUID, CrucibleTileData>();
        
        public CrucibleTileData Get(GUID guid)
        {
            CrucibleTileData data;
            ByGuid.TryGetValue(guid, out data);
            return data;
        }
    }

    /**
     * Tile list tells the generator what tiles could spawn in a specific node.
     */
    public class CrucibleTileListDatabase : MTSingleton<CrucibleTileListDatabase>, ISingleton
    {        
        [global::OmitFromChecksum]
        private const string filename = "CrucibleTileListDb";

        public ISingleton Init()
        {
            // Tile lists are loaded the same way. A null Get during generation falls back to the
            // single-entry default tile picker.
            CrucibleTileListDatabase database = Json.FromJsonResouceFile<CrucibleTileListDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            setPendingInstance(database);
            database.PostProcess();
            return database;
        }
        
        private void PostProcess()
        {
            
        }

        public readonly Dictionary<GUID, CrucibleTileListData> ByGuid = new Dictionary<GUID, CrucibleTileListData>();
        
        public CrucibleTileListData Get(GUID guid)
        {
            CrucibleTileListData data;
            ByGuid.TryGetValue(guid, out data);
            return data;
        }
    }

    /**
    * Tile list tells the generator what mobs (if any) spawn in a corresponding spawn node
    */
    public class CrucibleMobSpawnListDatabase : MTSingleton<CrucibleMobSpawnListDatabase>, ISingleton
    {        
        [global::OmitFromChecksum]
        private const string filename = "CrucibleMobDb";

        public ISingleton Init()
        {
            // Mob spawn lists are loaded from the CrucibleMobDb resource. A null Get during
            // generation falls back to the single-entry default mob picker.
            CrucibleMobSpawnListDatabase database = Json.FromJsonResouceFile<CrucibleMobSpawnListDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            setPendingInstance(database);
            database.PostProcess();
            return database;
        }
        
        private void PostProcess()
        {
            
        }

        public readonly Dictionary<GUID, CrucibleMobSpawnListData> ByGuid = new Dictionary<GUID, CrucibleMobSpawnListData>();
        
        public CrucibleMobSpawnListData Get(GUID guid)
        {
            CrucibleMobSpawnListData data;
            ByGuid.TryGetValue(guid, out data);
            return data;
        }
    }
}
