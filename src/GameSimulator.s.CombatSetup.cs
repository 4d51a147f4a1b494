/*
 * Sets up one combat and runs its opening steps, and holds three helpers the game simulator uses
 * elsewhere. A CombatContext pairs one attacker with one defender entry for each lane in
 * laneIndexes. ResolvePreCombatAttack fires the pre-combat triggers, drains the trigger queue,
 * then rebuilds the defender entries. CalculatePresentationAtackBuffs then works out attack
 * figures for display. PlayerInit copies a player's ids, setup and library into a plain struct.
 * RemoveAbility sends an ability removal to the right actor type, and EndGame fires the
 * end-of-match script events, marks the game over and schedules the UI callback.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec;
using BrisaTec.Ccg;
using UnityEngine;

namespace BrisaTec.Ccg {
    public partial class GameSimulator {
        public partial struct CombatContext {
		    public SGame sgame;
		    public SPlayer attackingPlayer;
		    public SCreature attacker;                       
		    public STeam defendingTeam;                      
		    public SPlayer defendingTeamPrimaryPlayer;
		    /// <summary>
		    /// These counters start at zero in the constructor, and nothing in this file writes
		    /// them afterwards.
		    /// </summary>
		    public int overrunDamage;
		    public int attackerBaseHealth;
		    public int attackerTemporaryHealth;
		    public int attackingPlayerHealth;
		    public int defendingPlayerHealth;
		    public int damageReduced;
		    public int primaryLaneIndex;
		    /// <summary>
		    /// defenders[i] always belongs to laneIndexes[i]. The array is built in the constructor
		    /// and rebuilt after the pre-combat triggers run.
		    /// </summary>
		    public DefenderContext[] defenders;

		    /// <summary>
		    /// Holds -1 when the context is built with a null attacker.
		    /// </summary>
		    private int attackerLaneIndex;
		    public List<int> laneIndexes;

		    /// <summary>
		    /// These are display values, set only by CalculatePresentationAtackBuffs. The modifier
		    /// is the focus bonus plus the slayer bonus, kept apart from the base attack.
		    /// </summary>
		    public int PresentationAttack;
		    public int PresentationAttackModifier;

            /// <summary>
            /// laneIndexes is kept as the same List reference the caller passed in, so later
            /// changes to that list are seen here.
            /// </summary>
            public CombatContext(SGame sgame, SPlayer attackingPlayer, SCreature attacker, STeam defendingTeam, int primaryLaneIndex, List<int> laneIndexes) {
                this.sgame = sgame;
                this.attackingPlayer = attackingPlayer;
                this.attacker = attacker;
                this.defendingTeam = defendingTeam;
                this.defendingTeamPrimaryPlayer = sgame.GetPlayer(defendingTeam.PrimaryPlayerIndex);
                this.primaryLaneIndex = primaryLaneIndex;
                this.laneIndexes = laneIndexes;
			    this.defenders = new DefenderContext[laneIndexes.Count];
				
                for(int i = 0; i < laneIndexes.Count; i++) {					
                    // STeam.GetDefendingPlayer is asked for each lane, so lanes can be defended by
                    // different players. GetCreatureFromLane may give null for an empty lane.
                    var player = sgame.GetPlayer(STeam.GetDefendingPlayer(sgame, attackingPlayer.Index, laneIndexes[i]));
                    defenders[i] = new DefenderContext(player, defendingTeam.GetCreatureFromLane(laneIndexes[i]), laneIndexes[i]);
                }

                // A struct constructor must assign every field before it returns, which is why
                // each counter and presentation value is set to zero explicitly.
                this.attackerBaseHealth = 0;
                this.attackerTemporaryHealth = 0;
                this.attackingPlayerHealth = 0;
                this.defendingPlayerHealth = 0;
                this.overrunDamage = 0;
                this.damageReduced = 0;
                this.attackerLaneIndex = (attacker != null) ? attacker.lane : -1;

                this.PresentationAttack = 0;
                this.PresentationAttackModifier = 0;
            }

            /// <summary>
            /// Adds value to lookup[index] and creates the dictionary on first use through the ref
            /// parameter. Zero values are skipped, so the lookup stays null if nothing nonzero is
            /// added. Example: lookup is null, then (2, 3) gives {2:3}, then (2, 4) gives {2:7}.
            /// </summary>
            private void accumulateDefendingPlayerStat(ref Dictionary<int, int> lookup, int index, int value) {
                if(value == 0) {
                    return;
                }
                
                if(lookup == null) {
                    lookup = new Dictionary<int, int>();
                }
                
                if(!lookup.ContainsKey(index)) {
                    lookup.Add(index, value);
                }
                else {
                    lookup[index] += value;
                }
            }

            /// <summary>
            /// Each lane with a creature gets two triggers: an attack trigger from the attacker
            /// aimed at the defender, and a defend trigger from the defender aimed at the attacker.
            /// An empty lane gets only the attack trigger, aimed at that lane's defending player.
            /// The queue is processed once, after every lane has been visited.
            /// </summary>
            public void ResolvePreCombatAttack() {
                // PreCombat Resolution Order: Adjustments/DeathCheck/DoDamage/TriggerProcessing
                foreach(var dc in defenders) {
                    if (dc.Defender != null) {
                        SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, Trigger.PreCombatAttack, dc.Defender));
                        SAbilities.TriggerAbilities(new SActivationContext(sgame, dc.Defender, Trigger.PreCombatDefend, attacker));
                    }
						
                    else {
                        // This reads attacker.Lane, so an empty lane needs a non-null attacker
                        // here.
                        SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, Trigger.PreCombatAttack, dc.DefendingPlayer, attacker.Lane, dc.LaneIndex));
                    }
                }
							
                GameSimulator.ProcessTriggerQueue(sgame, false);
						
                // The defender entries are rebuilt from the lanes after the queue is drained, so
                // later combat steps see each lane's occupant as it stands after the pre-combat
                // effects.
                if(XDebug.Verify(laneIndexes != null)) {
                    for(int i = 0; i < laneIndexes.Count; i++) {						
                        var player = sgame.GetPlayer(STeam.GetDefendingPlayer(sgame, attackingPlayer.Index, laneIndexes[i]));

                        // Update Defender Lookup
                        defenders[i] = new DefenderContext(player, defendingTeam.GetCreatureFromLane(laneIndexes[i]), laneIndexes[i]);
                    }
                }
            }

            /// <summary>
            /// Works only on the presentation fields and never changes the creatures. A dead or
            /// missing attacker leaves its presentation values untouched and attackerLane at -1.
            /// Example: the attacker has attack 3, focus 1 toward primaryLaneIndex and slayer 2,
            /// with one living defender, which gives PresentationAttack 3 and
            /// PresentationAttackModifier 3.
            /// </summary>
            public void CalculatePresentationAtackBuffs() {
                int attackerLane = -1;
                if(attacker != null && attacker.IsAlive) {
                    attackerLane = attacker.Lane;
                    this.PresentationAttack = attacker.Attack;
                    this.PresentationAttackModifier = 0;
                    // Bonuses are added only when the base attack is positive, so a zero-attack
                    // attacker shows modifier 0.
                    if (PresentationAttack > 0) {
                        
                        this.PresentationAttackModifier += GetFocus(attacker, primaryLaneIndex);

                        // Slayer Check 
                        for (int i = 0; i < defenders.Length; i++) {
                            var currentDefender = defenders[i].Defender;
                            if (currentDefender != null && currentDefender.IsAlive) {
                                PresentationAttackModifier += attacker.GetCachedValue(CardEffect.EffectCache.Slayer);
                                // The break makes the slayer bonus count once, however many living
                                // defenders there are.
                                break;
                            }
                        }
                    }
                }

                // Also update modified attack for defenders
                if (defenders != null) {
                    for (int i = 0; i < defenders.Length; i++) {
                        var currentDefender = defenders[i].Defender;
                        // An entry with an empty or dead defender keeps whatever presentation
                        // values it already had.
                        if (currentDefender != null && currentDefender.IsAlive) {
                            defenders[i].PresentationAttack = currentDefender.Attack;
                            defenders[i].PresentationAttackModifier = 0;
                            if(defenders[i].PresentationAttack > 0) {
                                // Defender focus is measured against the attacker's lane, which is
                                // -1 when the attacker is missing or dead.
                                defenders[i].PresentationAttackModifier = GetFocus(currentDefender, attackerLane);

                                // Slayer Check 
                                defenders[i].PresentationAttackModifier += currentDefender.GetCachedValue(CardEffect.EffectCache.Slayer);
                            }
                        }
                    }
                }
            }
        }

        private struct PlayerInit {
            /// <summary>
            /// Converts all needed game sim content to a
            /// simple data pod that can be sent over the net utilizing inst id data objects.
            /// </summary>
            public int playerIndex;
            public IID iid;
            public IID playerModifierSlotStartIid;
            public IID libraryIid;
            public IID graveyardIid;    
            public PlayerSetup setupData;
            public bool isAi;
            public bool isLocal;
            public int libraryCount;
            public List<SLibCard> libraryCardList;
            public List<CardCount> deckCardList;
            public int curHealth;

            public PlayerInit(int index, SPlayer splayer, DBID localController) {
                playerIndex = index;
                iid = splayer.Iid;
                // Records the iid of player modifier slot 0 as the starting point for that
                // player's modifier slots.
                playerModifierSlotStartIid = splayer.GetPlayerModifierSlot(0).Iid;
                libraryIid = splayer.Library.Iid;
                graveyardIid = splayer.Graveyard.Iid;
                setupData = splayer.SetupData;
                isAi = splayer.IsAi;
                isLocal = splayer.IsLocal(localController);
                libraryCount = splayer.library.Count;
                libraryCardList = splayer.library.GetCardTrackerList();
                deckCardList = setupData.deck;
                curHealth = splayer.CurHealth;
            }   
        }

        /// <summary>
        /// Returns null on success, or an error message when the actor is null, a cast fails or the
        /// target type has no case. The Path and Power types are both handled as SRelic. SCard
        /// takes its arguments in a different order from the other actor types.
        /// </summary>
        public static string RemoveAbility(ref SActivationContext context, CardAbilityData abilityData, IID sourceIid) {
            if(!XDebug.Verify(context.sactor != null)) { return "RemoveAbility() - null actor"; }

            switch(context.sactor.ActionTargetType) {
                case ActionTarget.Type.Card:
                    SCard scard = null;
                    if(!XDebug.Verify((scard = context.sactor as SCard) != null)) { return "RemoveAbility() - error casting actor as card"; }
                    scard.RemoveAbility(abilityData, sourceIid, ref context);
                    break;

                case ActionTarget.Type.Creature: 
                    SCreature scre = null;
                    if(!XDebug.Verify((scre = context.sactor as SCreature) != null)) { return "RemoveAbility() - error casting actor as creature"; }
                    scre.RemoveAbility(ref context, abilityData, sourceIid);
                    break;

                case ActionTarget.Type.LaneEnchantment: 
                    var ientity = context.sactor as SLaneEnchantment;
                    if(!XDebug.Verify(ientity != null)) { return "RemoveAbility() - error casting actor as enchantment"; }
                    ientity.RemoveAbility(ref context, abilityData, sourceIid);
                    break;

                case ActionTarget.Type.Player: 
                    var isplayer = context.sactor as SPlayer;
                    if(!XDebug.Verify(isplayer != null)) { return "RemoveAbility() - error casting actor as player"; }
                    isplayer.RemoveAbility(ref context, abilityData, sourceIid);
                    break;

                case ActionTarget.Type.PlayerModifier:
                    var isplayerModifier = context.sactor as SPlayerModifier;
                    if (!XDebug.Verify(isplayerModifier != null)) { return "RemoveAbility() - error casting actor as SPlayerModifier"; }
                    isplayerModifier.RemoveAbility(ref context, abilityData, sourceIid);
                    break;

                case ActionTarget.Type.Path:
                case ActionTarget.Type.Power:
                    var isplayerVessel = context.sactor as SRelic;
                    if (!XDebug.Verify(isplayerVessel != null)) { return "RemoveAbility() - error casting actor as srelic"; }
                    isplayerVessel.RemoveAbility(ref context, abilityData, sourceIid);
                    break;

                default: return String.Format("Unhandled remove ability from ActionTargetType: {0}", context.sactor.ActionTargetType);
            }

            return null;
        }

        /// <summary>
        /// The order here is: a WinMatch event for each winning player, then the EndGame event,
        /// then the GameOver phase, then closing any open resolution phases. The UI scheduling that
        /// follows runs only in a presentation game.
        /// </summary>
        public static void EndGame(SGame sgame, bool isLocalUIAction) {
            using (Presentation presentation = Presentation.Build(sgame, "GameSimulator.EndGame")) {
                //victory turn script first
                foreach(var player in sgame.players) {
                    if(player.IsWinner) {
                        ScenarioScript.FireEvent(GameScriptContext.WinMatch(sgame, player, presentation));
                    }
                }

                ScenarioScript.FireEvent(GameScriptContext.EndGame(sgame, presentation));
                sgame.GamePhase = GamePhaseT.GameOver;

                // Double check to clean up resolution phases
                closeOpenPhases(sgame, isLocalUIAction);

                if(sgame.IsPresentation) {
                    // A puzzle retry waits 1.2 seconds, restarts unless the game-end modal is
                    // showing, and returns before OnEndGame is scheduled. If the match is not a
                    // puzzle, Verify fails and the normal end-of-game path runs instead.
                    if(sgame.Retry) {
                        if(XDebug.Verify(sgame.MatchType == MatchType.Puzzle)) {
                            presentation.Sequence(IID.Invalid, 1.2f, ()=> {
                                if(!ModalStates.Instance.IsActive(ModalState.GameEnd)) {
                                    SceneSingleton<GameController>.Instance.Retry();
                                }
                            });
                            return;
                        }
                    }

                    // FindIndex gives -1 when no player is a winner. The index is worked out here,
                    // before the delayed callback runs, so the callback uses that value.
                    var winnerIndex = sgame.players.FindIndex(p => p.IsWinner);
                
                    presentation.Sequence(IID.Invalid, 1f, ()=> {
                        if(!ModalStates.Instance.IsActive(ModalState.GameEnd)) {
							SceneSingleton<GameController>.Instance.OnEndGame(winnerIndex);
                        }
                    });
                }
            }
        }
    }
}
