/*
 * Drives gameplay hints. It records which hints were shown in the client's hint store, shows
 * marquee text messages, and keeps at most one zoom or battle hint prefab loaded under
 * LoadInParent. Game events such as summon, attack, burn, zoom, insufficient mana and power ready
 * call in to add or cancel hints. Update checks deck conditions, spaced at least five seconds
 * after the last hint or marquee activity. Init must run first to set the marquee, because Update
 * and cancelHint use it directly.
 */
using System.Collections.Generic;
using BrisaTec;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class Hints : MonoBehaviour
    {
        public Transform LoadInParent;
        public ZoomHint ZoomHintPrefab;
        public BattleHint BattleHintPrefab;

        Marquee   marquee;
        bool      hintsEnabled;
        float     lastHintTime;
        const float hintInterval = 5f;
        GameObject loadIn;

        /// <summary>
        /// This is null when no client controller exists, and the query methods below then behave
        /// as if every hint had already been shown.
        /// </summary>
        SHints hints
        {
            get { return ClientController.IsInstantiated ? ClientController.Instance.SHints : null; }
        }

        /// <summary>
        /// With no store, every hint counts as set, so AddIfNotSet and the IsSet guards never add
        /// anything.
        /// </summary>
        public  bool IsSet( Hint hint       )
        {
            return hints == null || hints.Get(hint) > 0;
        }

        public  int  Get  ( Hint hint       )
        {
            // Returning int.MaxValue without a store makes count limits fail, such as the
            // CastingCost check against 3.
            return hints != null ? hints.Get(hint) : int.MaxValue;
        }

        public  void Clear( Hint hint       )
        {
            if ( hints != null ) hints.Clear( hint );
        }

        public bool Enabled
        {
            // All four conditions must hold. Hints therefore stop during non-live playback, when
            // turned off globally or locally, or when there is no store.
            get { return GameRecorder.IsLive && Globals.Hints && hintsEnabled && hints != null; }
            set { hintsEnabled = value; }
        }

        public void Init( Marquee marquee )
        {
            XDebug.Verify( hints != null );
            this.marquee = marquee;
            marqueeTickets.Clear();
            if ( XDebug.Verify( marquee != null ) )
            {
                // The local switch is copied from the client only when a marquee was passed in;
                // otherwise it keeps its earlier value.
                hintsEnabled = ClientController.Instance.IsHintsEnabled;
            }
        }

        public void Clear()
        {
            var tutorialHint = GameController.Instance.Hints.GetHintControl<ZoomHint>();
            if ( tutorialHint != null )
            {
                tutorialHint.Clear();
            }
        }

        public void Add( Hint hint )
        {
            // The hint is recorded through the client controller's SetHint. It is dropped when
            // hints are disabled or no game controller exists.
            if ( !Enabled || !GameController.IsInstantiated ) return;
            ClientController.Instance.SetHint( hint );
        }

        public void AddIfNotSet( Hint hint )
        {
            if ( !IsSet(hint) ) Add( hint );
        }

        public bool ZoomHintAvailable( BaseCard card )
        {
            if ( !XDebug.Verify( card != null ) ) return false;
            return ZoomHint.HasZoomHint( card );
        }

        public T GetHintControl<T>() where T : MonoBehaviour
        {
            // Only one hint control instance exists at a time, so this returns that instance's
            // component of type T, or null.
            if ( null == loadIn ) return null;

            return loadIn.GetComponent<T>();
        }

        T loadHintControl<T>(T prefab)
            where T : MonoBehaviour
        {
            if ( !XDebug.Verify( prefab != null && LoadInParent != null ) ) return null;

            // An existing instance of the same type is reused. An instance of a different type is
            // destroyed before the new prefab is created, so zoom and battle hints replace each
            // other.
            var resultControl = GetHintControl<T>();
            if ( null != resultControl ) return resultControl;

            if ( null != loadIn )
            {
                Destroy( loadIn );
                loadIn = null;
            }

            resultControl = Instantiate( prefab, LoadInParent );
            if ( !XDebug.Verify( resultControl != null ) ) return null;

            // The new control is placed at LoadInParent's local origin.
            resultControl.transform.localPosition = Vector3.zero;
            loadIn = resultControl.gameObject;

            return resultControl;
        }

        public ZoomHint LoadZoomHint()
        {
            return loadHintControl<ZoomHint>( ZoomHintPrefab );
        }

        public BattleHint LoadBattleHint()
        {
            return loadHintControl<BattleHint>(BattleHintPrefab);
        }

        public void OnZoom()
        {
            var zoomHint = GetHintControl<ZoomHint>();
            if ( XDebug.Verify( zoomHint != null ) )
            {
                zoomHint.OnZoom();
            }
        }

        public void Update()
        {
            // Runs only while the player in view is the front player.
            if ( !Enabled || !GameController.IsInstantiated || GameController.Instance.CurrentInViewPlayer == null ) return;
            if ( GameController.Instance.CurrentInViewPlayer.Index != GameController.Instance.FrontPlayerIdx ) return;
            var player = GameController.Instance.CurrentInViewPlayer;

            // This burn check comes before the turn-action, modal and tutorial guards, so a burn
            // hint is cancelled even when normal turn actions are not allowed.
            if ( getMarqueeTicket( Hint.Burn ) != 0 && !player.CanBurn ) // If we showed hint earlier, but have run out of burns, cancel.
            {
                cancelBurnHint();
                return;
            }

            if ( !GameController.CanPerformNormalTurnActions( GameController.Instance.FrontPlayerIdx ) ) return;
            if ( ModalStates.Instance.IsActive() ) return;
            if ( !TutorialController.AllowHints ) return;

            // While any marquee entry is showing, the interval start keeps moving forward, so the
            // five-second gap counts from the moment the marquee empties.
            if ( marquee.Count > 0 )
            {
                lastHintTime = Time.time;
                return;
            }

            // If lastHintTime is 10 s, nothing new is considered before 15 s. displayHint sets
            // lastHintTime to now plus the duration, so a 2 s message shown at 10 s holds further
            // checks off until 17 s.
            if ( Time.time - lastHintTime < hintInterval ) return;

            // The Deckout hint triggers once the library is at or below the low warning threshold
            // in the UI data.
            if ( !IsSet( Hint.Deckout ) && player.Library.Count <= GameDatabase.Instance.uiData.LibraryWarningThresholdLow && TutorialController.ShowTutorialDeckout() )
            {
                Add( Hint.Deckout );
            }

            if ( !IsSet( Hint.DeckTracker ) && GameController.IsGameValid && GameController.Instance.IsMultiPlayer && TutorialController.ShowTutorialDeckTracker() )
            {
                Add( Hint.DeckTracker );
            }
        }

        public void OnZoomed()
        {
            if ( !Enabled ) return;

            // A ticket of 0 means no marquee entry is recorded for this hint.
            if ( getMarqueeTicket( Hint.Zoom ) != 0 )
            {
                cancelHint( Hint.Zoom );
            }
        }

        public void OnBurned()
        {
            if ( !Enabled ) return;
            if ( getMarqueeTicket( Hint.Burn ) != 0 )
            {
                // A burn cancels the burn hint only during the front player's own turn.
                if ( GameController.IsInstantiated && GameController.Instance.IsPlayersTurn( GameController.Instance.FrontPlayerIdx ) )
                {
                    cancelBurnHint();
                }
            }
        }

        /// <summary>
        /// Static, so callers need no instance. It looks up the game controller's Hints and returns
        /// quietly when the game is invalid or hints are missing or disabled.
        /// </summary>
        static public void OnPowerReady()
        {
            if ( !GameController.IsGameValid || GameController.Instance.Hints == null || !GameController.Instance.Hints.Enabled ) return;

            var hints = GameController.Instance.Hints;
            if ( !hints.IsSet( Hint.Power ) && TutorialController.ShowTutorialPowerReady() )
            {
                hints.Add( Hint.Power );
            }
        }

        public bool HandleOnDropError( Card card )
        {
            if ( GameController.CanPerformNormalTurnActions( card.Owner.Index ) && card.IsInHand )
            {
                var castError = card.Owner.CanPayCastingCostSpecific( card );
                // Only a mana or gem shortfall leads to the hint; any other cast error returns
                // false.
                if ( castError != 0 && ( castError & ( Player.ECanPayCastingCost.NotEnoughMana | Player.ECanPayCastingCost.NotEnoughGems ) ) != 0 )
                {
                    if ( OnInsuffientMana( card ) ) // Show Mana Hint
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool OnInsuffientMana(Card card)
        {
            if ( !Enabled || !GameController.IsGameValid ) return false;
            
            // Unlike the hints guarded by IsSet, the casting cost hint can repeat while its stored
            // count stays below 3.
            if (Get( Hint.CastingCost ) < 3 && TutorialController.ShowTutorialCastingCost(card))
            {
                Add( Hint.CastingCost );
                return true;
            }
            return false;
        }

        public void OnTurnEnded()
        {
            // Restarts the interval so that Update waits five seconds into the next turn.
            lastHintTime = Time.time;
        }

        public void OnSummon( Player player, Creature creature )
        {
            if ( !Enabled || !GameController.IsInstantiated ) return;

            // The play-minion marquee entry is cancelled first. After that, at most one follow-up
            // is shown, checked in this order: Demise, the battle hint, haste, defender, and the
            // plain summon hint, which is only for the front player.
            cancelHint( Hint.PlayMinion );
            if ( !IsSet( Hint.Demise ) && HasAbilityTooltip( creature, MTSingleton<CardAbilityDatabase>.Instance.Demise ) && TutorialController.ShowTutorialDemise( creature ) )
            {
                Add( Hint.Demise );
                return;
            }

            if ( BattleHint.Show( creature ) ) return;

            var isFrontPlayer = player.Index == GameController.Instance.FrontPlayerIdx;
            if ( creature.HasVisibleEffectFlag( CardEffectFlag.Haste ) && !IsSet( Hint.SummonHaste ) )
            {
                // The haste and defender hints show for any player's creature, not only the front
                // player's.
                displayHint( Hint.SummonHaste, "HintSummonRush" );
                return;
            }

            if ( creature.IsDefender && !IsSet( Hint.SummonDefender ) )
            {
                displayHint( Hint.SummonDefender, "HintSummonDefender" );
                return;
            }

            if ( isFrontPlayer && !IsSet( Hint.Summon ) )
            {
                displayHint( Hint.Summon, "HintSummonNoRush" );
                return;
            }
        }

        public void OnEnchant( Player player, LaneEnchantment enchantment )
        {
            if ( !Enabled || !GameController.IsInstantiated ) return;
            AddIfNotSet( Hint.Enchant );
        }

        public void OnAttack( Creature attacker, Creature defender )
        {
            if ( !Enabled || !GameController.IsInstantiated ) return;
            // Only the front player's attacks cancel the attack hint, but the battle hint is
            // offered for every attack.
            if ( attacker.Controller.Index == GameController.Instance.FrontPlayerIdx )
            {
                cancelHint( Hint.CanAttackMinion );
            }

            BattleHint.Show( Hint.Combat );
        }

        public void OnAttack( Creature attacker, Player defender )
        {
            if ( !Enabled || !GameController.IsInstantiated ) return;

            if ( attacker.Controller.Index == GameController.Instance.FrontPlayerIdx )
            {
                cancelHint( Hint.CanAttackPlayer );
            }

            BattleHint.Show( Hint.PlayerLife );
        }

        public static bool HasAbilityTooltip( Creature creature, CardAbilityData ability )
        {
            // Returns false for a null ability or one whose guid is invalid.
            if ( !XDebug.Verify( ability != null && ability.guid != GUID.Invalid ) ) return false;

            var creatureAbilities = creature.Abilities.GetAbilities( creature.card.CardData );
            if ( !XDebug.Verify( creatureAbilities != null ) ) return false;

            foreach ( var creatureAbility in creatureAbilities )
            {
                if ( creatureAbility.IsAlive )
                {
                    // This compares references, so a living awaken ability matches only when the
                    // requested ability is the database's own Awaken entry.
                    if (    creatureAbility.Data.IsAwaken
                        &&  (object)ability == (object)MTSingleton<CardAbilityDatabase>.Instance.Awaken )
                    {
                        return true;
                    }
                    // Otherwise a match needs the requested guid among a living ability's tooltip
                    // addition guids; abilities that are not alive are skipped.
                    if ( creatureAbility.Data.tooltipAdditionGuids != null )
                    {
                        foreach ( var tooltipAdditionGuid in creatureAbility.Data.tooltipAdditionGuids )
                        {
                            if ( tooltipAdditionGuid.Guid == ability.guid ) return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Maps a hint to the marquee id of its displayed message so the message can be cancelled
        /// later; a missing entry reads as 0.
        /// </summary>
        Dictionary<Hint, int> marqueeTickets = new Dictionary<Hint, int>();

        int getMarqueeTicket( Hint hint )
        {
            return marqueeTickets.TryGetValue( hint, out var ticket ) ? ticket : 0;
        }

        void deleteMarqueeTicket( Hint hint )
        {
            marqueeTickets.Remove( hint );
        }

        int displayHint( Hint hint, string message, bool mark = true, float duration = 2f )
        {
            if ( !XDebug.Verify( marquee != null ) ) return 0;
            if ( !Enabled ) return 0;
            if ( !TutorialController.AllowHints ) return 0;
            // For example, a 2 s duration at 10 s sets lastHintTime to 12. A duration of 100 or
            // more sets it to infinity, which blocks interval hints until something resets the
            // timer.
            lastHintTime = duration < 100f ? Time.time + duration : float.PositiveInfinity;
            // When mark is set, the hint is recorded as shown before the message appears. The
            // method returns the marquee id, or 0 when nothing is shown.
            if ( mark ) Add( hint );
            return marquee.Display
            (
                Localization.Get( message ),
                TextAnchor.MiddleCenter,
                GameDatabase.Instance.uiData.MarqueeHintColor,
                duration,
                false,
                0.5f,
                Marquee.EntryBehavior.FadeIn,
                Marquee.ExitBehavior.FadeOut
            );
        }

        void cancelHint( Hint hint )
        {
            var ticket = getMarqueeTicket( hint );
            // The map entry and the timer change only when the marquee still recognizes the id.
            if ( marquee.IsIdValid( ticket ) )
            {
                deleteMarqueeTicket( hint );
                lastHintTime = Time.time;
                marquee.Cancel( ref ticket );
            }
        }

        void cancelBurnHint()
        {
            if ( !Enabled ) return;
            cancelHint( Hint.Burn );

            // Shows one follow-up at most: BurnOnce first, then BurnShuffle on a later cancel once
            // BurnOnce has been set.
            if ( !IsSet( Hint.BurnOnce ) )
            {
                displayHint( Hint.BurnOnce, "HintBurnOnce" );
                return;
            }

            if ( !IsSet( Hint.BurnShuffle ) )
            {
                displayHint( Hint.BurnShuffle, "HintBurnShuffle" );
                return;
            }
        }

        public bool canPlay( Player player )
        {
            if ( !GameController.CanPerformNormalTurnActions( player.Index ) ) return false;
            var sPlayer = GameController.Instance.SGame.GetPlayer( player.Index );

            // Burning counts as a possible action only when the SGame player still holds cards.
            if ( player.CanBurn && sPlayer.HandCount > 0 ) return true;

            foreach ( var card in player.Hand )
            {
                if ( card.CanBeCast() ) return true;
            }

            foreach ( var creature in player.Creatures )
            {
                if ( creature.CanAttack || creature.CanMove || creature.CanActivateAnyAbilities( true, true ) )
                    return true;
            }

            return false;
        }

        public bool canPlayMinion( Player player )
        {
            if ( !GameController.CanPerformNormalTurnActions( player.Index ) ) return false;

            foreach ( var card in player.Hand )
            {
                // Only castable creature cards count.
                if ( card.CanBeCast() && card.CardType == CardType.Creature ) return true;
            }

            return false;
        }

        Creature findClearAttacker()
        {
            if ( !XDebug.Verify( GameController.IsInstantiated ) ) return null;
            var player = GameController.Instance.CurrentInViewPlayer;
            if ( !XDebug.Verify( player != null ) ) return null;
            foreach ( var creature in player.Creatures )
            {
                // Returns the first creature in Creatures order that can attack.
                if ( creature.CanAttack ) return creature;
            }

            return null;
        }

        bool canAttackPlayer()
        {
            var player = GameController.Instance.CurrentInViewPlayer;

            foreach ( var creature in player.Creatures )
            {
                if ( creature.CanAttack )
                {
                    foreach ( var target in player.EnemyTeam.Lanes.LaneList )
                    {
                        // True as soon as any attacking creature can reach the enemy player
                        // through any enemy lane.
                        if ( creature.CanAttackPlayerThroughLane( target.PlayerIdx, target.Index ) ) return true;
                    }
                }
            }
            return false;
        }

        bool canAttackMinion()
        {
            var sGame  = GameController.Instance.SGame;
            var player = GameController.Instance.CurrentInViewPlayer;

            foreach ( var creature in player.Creatures )
            {
                if ( !creature.CanAttack ) continue;

                var team    = player.EnemyTeam;
                var sCreature = sGame.GetEntity<SCreature>( creature.Iid );
                // Creatures with no SGame entity are skipped.
                if ( sCreature != null )
                {
                    foreach ( var lane in team.Lanes.LaneList )
                    {
                        ThreatenResult result = sCreature.ThreatensLane( sGame, lane.TeamIndex, lane.Index );
                        // Only results from CanAttackMinionViaAgile up to CanAttackPlayer, excluding it,
                        // count as an attackable minion; this relies on the enum's order.
                        if ( result >= ThreatenResult.CanAttackMinionViaAgile && result < ThreatenResult.CanAttackPlayer ) return true;
                    }
                }
            }

            return false;
        }
    }
}
