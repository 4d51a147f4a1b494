/*
 * Resolves one attack by a creature against one or more defender contexts in two strike rounds,
 * and records the outcome both in the game state and on a presentation timeline. Creatures with
 * first strike act in round 0 and the rest act in round 1. In each round the defenders' hits on
 * the attacker are computed first, then the attacker's hits on each defender, with any leftover
 * going to the defending players. After that come health write-back, life steal and life link,
 * player health, artifact damage and damage triggers, and the round ends by draining the trigger
 * queue. After both rounds the code fires post-combat triggers, lays the attack and defend
 * animations from the combat's start time, kills creatures that died, and applies blast damage to
 * the creatures beside the primary lane. State is shared through the struct's fields and through
 * the defender contexts, which hold per-round copies of each defender's health that are written
 * back to the creatures at the end of every round.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using XDebug = BrisaTec.XDebug;
namespace BrisaTec.Ccg
{
    public partial class GameSimulator
    {
        public partial struct CombatContext
        {
            /// <summary>
            /// Runs the whole combat inside one presentation scope. Simulation state changes
            /// whether or not the presentation is active, while the animation steps here are
            /// guarded by presentation.IsActive. Per-round health snapshots are read from the
            /// creatures at the top of each round, so anything that triggers change during round 0
            /// is seen by round 1.
            /// </summary>
            public void ResolveCombat()
            {
                // The using block disposes the presentation only after everything below has run,
                // including the blast and the final flag sequence.
                using (var presentation = Presentation.Build(sgame, "CombatContext.ResolveCombat"))
                {
                    // Pre-combat events fire once per defender context, before any damage is
                    // computed. A context with no defending creature reports its defending player
                    // as the target instead.
                    foreach (var defenderCtx in defenders)
                        ScenarioScript.FireEvent(GameScriptContext.PreCombatAttack
                            (sgame, attacker, (ISEntity)defenderCtx.Defender ?? defenderCtx.DefendingPlayer, presentation));

                    // Cleared as soon as a defender's hit is lethal or deadly. The attacker's life
                    // steal needs it to still be true, and because the defenders' phase runs
                    // before the attacker's, a lethal hit taken in the same round already denies
                    // life steal for that round.
                    bool attackerStartsAlive = attacker.IsAlive;
                    // Sticky across both rounds. Once it is set, the attacker's health pools are
                    // forced to zero at the end of every later round too.
                    bool attackerDied = false;
                    // The creature in the primary lane, captured before combat. It is used only as
                    // an animation target and as the blast centre, not for damage.
                    var defendingCreature = defendingTeam.GetCreatureFromLane(primaryLaneIndex);
                    // Becomes true in the first round the attacker strikes and stays true. The
                    // blast after combat requires it.
                    bool attackerHasStruck = false;
                    int blastPower = 0;
                    bool hasDeadly = false;

                    // Copied into a local because the animation callbacks below capture it, and
                    // lambdas inside a struct method cannot capture this.
                    int attackerLaneIndex = this.attackerLaneIndex;
                    // Fixed from the presentation values before combat changes anything, so every
                    // animation below shows the same attack.
                    int animationAttackPower = PresentationAttack + PresentationAttackModifier;

                    // The timeline position at combat start. Attack and defend animations are
                    // later placed back at this time so they overlap the damage animations.
                    float initialPresentationTime = 0f;
                    if (presentation.IsActive)
                        initialPresentationTime = presentation.CurrentTime;

                    // Both maps start null and are passed by ref to accumulateDefendingPlayerStat,
                    // and readers check for null first. The damage map is keyed by player index
                    // and the regen map by position in defenders.
                    Dictionary<int, int> defendingPlayerDamage = null;
                    Dictionary<int, int> defendingPlayerRegen = null;

                    // Each round runs the full cycle of damage, write-back and triggers. Round 1
                    // therefore works on the health and state left by round 0 and its triggers.
                    for (int combatRound = 0; combatRound < 2; ++combatRound)
                    {
                        // attacker/defender health in this case will be used to compute how much damage (or life drain) they receive
                        // its likely the ref version of screature.Health will change as part of those calculations, hence
                        // us setting them here manually after computation
                        attackingPlayerHealth = attackingPlayer.CurHealth;
                        // The max values stay in locals because HealthModify below uses them as
                        // caps for the attacker's base and temporary pools.
                        attackerBaseHealth = attacker.BaseHealth;
                        attackerTemporaryHealth = attacker.TemporaryHealth;
                        int attackerBaseHealthMax = attacker.BaseHealthMax;
                        int attackerTemporaryHealthMax = attacker.TemporaryHealthMax;
                        // Called after the previous round has written health back to the
                        // creatures, so each context starts from the creatures' current values.
                        for (int i = 0; i < defenders.Length; ++i)
                            defenders[i].Initialize();

                        // Both player guards and the net health change apply to the defending
                        // team's primary player. The running damage total below, however, sums
                        // hits on every defending player in the contexts.
                        defendingPlayerHealth = defendingTeamPrimaryPlayer.CurHealth;
                        bool playerCantReduceHealthBelowOne = defendingTeamPrimaryPlayer.CantReducePlayerHealthBelowOne(sgame);
                        bool takingDamageWillReduceHealthBelowOne = false;
                        bool playerHasDefyDeath = defendingTeamPrimaryPlayer.HasDefyDeath(sgame);
                        // Set only from a Defy Death lookup for a hit that would reach the
                        // player's remaining health. It is passed on to
                        // ModifyHealthForResolveCombat.
                        SCard defyDeathEvent = null;

                        // Evaluated once at round start. The attacker still strikes in this round
                        // even if the defenders' phase below kills it.
                        bool attackerStrikes = creatureStrikes(attacker, combatRound);
                        attackerHasStruck |= attackerStrikes;
                        // Read only once the attacker has struck in some round. An attacker
                        // without first strike leaves blastPower at 0 through round 0 and reads it
                        // in round 1.
                        if (attackerHasStruck)
                            blastPower = attacker.GetCachedValue(CardEffect.EffectCache.Blast);

                        int attackerDamageDealt = 0;
                        int attackerDamageTaken = 0;

                        // The map is reused across rounds, so the previous round's per-player
                        // damage must not leak into this round's artifact damage and player
                        // triggers.
                        if (defendingPlayerDamage != null)
                            defendingPlayerDamage.Clear();

                        int defendingPlayerDamageInCombatRound = 0;
                        // Taken before any change this round. Both the PropertyChanged check and
                        // the attacker's animated health delta compare against it.
                        int attackerStartingTotalHealth = attackerBaseHealth + attackerTemporaryHealth;

                        for (int laneIdx = 0; laneIdx < defenders.Length; ++laneIdx)
                        {
                            // Resets the per-round counters. HealthAtStartOfRound later drives the
                            // defender's PropertyChanged trigger and its animated health change.
                            defenders[laneIdx].DamageTakenThisRound = 0;
                            defenders[laneIdx].DamageDealtThisRound = 0;
                            defenders[laneIdx].HealthAtStartOfRound = defenders[laneIdx].Health;
                        }

                        // When the attacker has this flag, the whole defenders' phase is skipped,
                        // so the attacker takes no combat damage in either round.
                        if (!attacker.HasEffectFlag(CardEffectFlag.DefenderDoesntStrike))
                        {
                            // Shared across all defenders, so their combined damage cannot exceed
                            // the attacker's health. Example: an attacker at 3 facing two
                            // defenders with 2 attack each takes 2 from the first, the second hit
                            // is capped to 1, the remaining health reaches 0 and the attacker is
                            // marked dead.
                            int attackerHealthRemaining = attackerBaseHealth + attackerTemporaryHealth;
                            for (int laneIdx = 0; laneIdx < defenders.Length; ++laneIdx)
                            {
                                SCreature defenderScreature = defenders[laneIdx].Defender;
                                // Stored on the context because the regen step later uses it to
                                // decide whether this defender's life steal and life link apply.
                                defenders[laneIdx].StrikesThisRound = creatureStrikes(defenderScreature, combatRound);
                                if (defenders[laneIdx].StrikesThisRound)
                                {
                                    // Runs at most once. Each break leaves this defender's hit
                                    // early, when reductions bring it to zero or it is fully
                                    // blocked, and skips the damage bookkeeping below.
                                    for (; defenderScreature != null; defenderScreature = null)
                                    {
                                        // Read from the creature itself; the bonuses below are
                                        // added only when this base value is positive.
                                        int defenderAttack = defenders[laneIdx].Defender.Attack;
                                        // defender has no attack, skip
                                        if (defenderAttack <= 0)
                                            break;

                                        //check slayer bonus
                                        int slayer = Math.Max(0, defenders[laneIdx].Defender.GetCachedValue(CardEffect.EffectCache.Slayer));

                                        //check focus bonus qty = attacker Focus
                                        int focus = Math.Max(0, GetFocus(defenders[laneIdx].Defender, attacker.Lane));

                                        // check frailty debuff
                                        defenderAttack += slayer + focus + attacker.Frailty;

                                        // check damage reduction effects
                                        int damageReduction = CalculateDamageReduction(defenders[laneIdx].Defender, attacker, attackingPlayer);
                                        // Example: a defender attack of 4 after bonuses against a
                                        // reduction of 3 puts 3 into damageReduced and lets 1
                                        // through, while a reduction of 6 absorbs all 4 and ends
                                        // the hit. damageReduced is the struct's running count of
                                        // what the attacker avoided, and it feeds the attacker's
                                        // damage animation.
                                        if (damageReduction > 0)
                                        {
                                            int totalDamageReduced = Math.Min(defenderAttack, damageReduction);
                                            damageReduced += totalDamageReduced;
                                            defenderAttack -= totalDamageReduced;
                                            if (defenderAttack <= 0)
                                                break;
                                        }

                                        // check invulnerability effects
                                        if (IsInvulnerable(attacker))
                                        {
                                            // The whole remaining hit counts as reduced, and the
                                            // attacker takes nothing from this defender.
                                            damageReduced += defenderAttack;
                                            break;
                                        }

                                        // Immunity applies when any tag of the defending creature
                                        // is in the attacker's immunity set. A null on either side
                                        // means no immunity.
                                        var immuneTags = attacker.DamageImmunityFromTags;
                                        var defenderTags = defenders[laneIdx].Defender.Tags;
                                        if (immuneTags != null && defenderTags != null && immuneTags.Overlaps(defenderTags))
                                        {
                                            damageReduced += defenderAttack;
                                            break;
                                        }
                                        else
                                        {
                                            // check clamp effects
                                            int clampDamageAmount = attacker.CombatDamageClamp;
                                            // The clamp is checked only when tag immunity did not
                                            // block the hit. It caps a single hit.
                                            // Example: clamp 2 and attack 5 move 3 into
                                            // damageReduced and let 2 through.
                                            if (clampDamageAmount > 0 && clampDamageAmount < defenderAttack)
                                            {
                                                int extraClampedDamage = defenderAttack - clampDamageAmount;
                                                damageReduced += extraClampedDamage;
                                                defenderAttack -= extraClampedDamage;
                                                if (defenderAttack <= 0)
                                                    break;
                                            }
                                        }

                                        // attacker (could) deal damage
                                        if (attackerHealthRemaining < defenderAttack)
                                            defenderAttack = attackerHealthRemaining;

                                        // Assigned rather than added, because each defender
                                        // strikes at most once per round.
                                        defenders[laneIdx].DamageDealtThisRound = defenderAttack;
                                        attackerDamageDealt += defenderAttack;
                                        attackerHealthRemaining -= defenderAttack;
                                        // A deadly hit kills only if some damage actually got
                                        // through after every reduction, invulnerability, immunity
                                        // and clamp.
                                        bool wasAttackedByDeadly = defenders[laneIdx].Defender.Deadly && defenderAttack > 0;
                                        hasDeadly |= wasAttackedByDeadly;

                                        // Either the shared health pool running out or a deadly
                                        // hit marks the attacker dead, and nothing clears the flag
                                        // afterwards.
                                        attackerDied |= attackerHealthRemaining <= 0 || wasAttackedByDeadly;
                                        attackerStartsAlive = attackerStartsAlive && attackerDied == false;
                                    }
                                }
                            }
                        }

                        // The attacker's phase uses the strike decision taken at round start, so
                        // an attacker that trades lethal hits with a defender still deals its
                        // damage in the same round.
                        if (attackerStrikes && defenders.Length > 0)
                        {
                            // Each defender context is one lane. The inner loop runs at most once
                            // per lane, because its update sets attackPower to 0. A break ends
                            // this lane's hit when nothing is left, which also skips the player
                            // damage steps at the end of the lane.
                            for (int laneIdx = 0; laneIdx < defenders.Length; ++laneIdx)
                            {
                                // dumb goto
                                for (int attackPower = attacker.Attack; attackPower > 0; attackPower = 0)
                                {
                                    //check focus bonus qty = attacker Focus.
                                    attackPower = attackPower + GetFocus(attacker, defenders[laneIdx].LaneIndex);

                                    // check lane damage reduction effects
                                    var lane = defenders[laneIdx].DefendingPlayer.Lanes[defenders[laneIdx].LaneIndex];
                                    // The lane enchantment's ModifyAttack value is treated as
                                    // damage reduction, and only when it is positive. It applies
                                    // both to a hit on a creature and to a hit aimed straight at
                                    // the player.
                                    SLaneEnchantment laneEnchantment = lane.enchantment;
                                    int damageReductionFromLaneEnchantment =
                                        laneEnchantment != null ? laneEnchantment.GetCachedValue(CardEffect.EffectCache.ModifyAttack) : 0;

                                    var defendingCreatureFromLane = defenders[laneIdx].Defender;
                                    // Bonuses apply in a fixed order. Example: attack 3 with
                                    // slayer 1 and double damage gives (3+1)*2 = 8, and frailty 1
                                    // then gives 9, all before any reduction.
                                    if (defendingCreatureFromLane != null)
                                    {
                                        //add slayer bonus
                                        attackPower += attacker.GetCachedValue(CardEffect.EffectCache.Slayer);

                                        //doublevsminions
                                        if (attacker.DoubleDamageVsMinions)
                                            attackPower *= 2;

                                        //add frailty bonus
                                        attackPower += defendingCreatureFromLane.Frailty;

                                        // check damage reduction effects
                                        if (damageReductionFromLaneEnchantment > 0)
                                        {
                                            // Reductions on the attacker's side collect in the
                                            // defender context's DamageReduced, which feeds that
                                            // defender's damage animation.
                                            int totalDamageReduced = Math.Min(attackPower, damageReductionFromLaneEnchantment);
                                            defenders[laneIdx].DamageReduced += totalDamageReduced;
                                            attackPower -= totalDamageReduced;
                                            if (attackPower <= 0)
                                                break;
                                        }

                                        // check damage reduction effects
                                        int damageReduction = CalculateDamageReduction(attacker, defendingCreatureFromLane, defenders[laneIdx].DefendingPlayer);
                                        // Example: attack 5 with an enchantment reduction of 1 and
                                        // an effect reduction of 2 loses 1, then 2, leaving 3.
                                        if (damageReduction > 0)
                                        {
                                            int totalDamageReduced = Math.Min(attackPower, damageReduction);
                                            defenders[laneIdx].DamageReduced += totalDamageReduced;
                                            attackPower -= totalDamageReduced;
                                            if (attackPower <= 0)
                                                break;
                                        }

                                        // attacker deals damage
                                        int initialDefenderHealth = defenders[laneIdx].Health;
                                        // Damage to the creature is capped at its health before
                                        // this hit. What is left over is what overrun can carry
                                        // on.
                                        int totalDamageDealt = Math.Min(attackPower, initialDefenderHealth);

                                        // Example: attack 5 against health 2 with Overrun deals 2
                                        // and carries 3 onward, while without Overrun nothing
                                        // carries. The carried part is fixed here, before the
                                        // invulnerability, immunity and clamp checks below.
                                        attackPower = attacker.Overrun ? attackPower - totalDamageDealt : 0;

                                        // Check invulnerability effects
                                        if (IsInvulnerable(defendingCreatureFromLane))
                                        {
                                            // Blocked damage still counts in DamageReduced so the
                                            // animation can show it.
                                            defenders[laneIdx].DamageReduced += totalDamageDealt;
                                            totalDamageDealt = 0;
                                        }
                                        else
                                        {
                                            // Check immunity effects
                                            var immuneTags = defendingCreatureFromLane.DamageImmunityFromTags;
                                            // This mirrors the defenders' phase: the attacker's
                                            // tags are compared with the defending creature's
                                            // immunity set.
                                            if (immuneTags != null && attacker.Tags != null && attacker.Tags.Overlaps(immuneTags))
                                            {
                                                defenders[laneIdx].DamageReduced += totalDamageDealt;
                                                totalDamageDealt = 0;
                                            }
                                            else
                                            {
                                                // check clamp effects
                                                int clampDamageAmount = defendingCreatureFromLane.CombatDamageClamp;
                                                // The same single-hit cap as on the attacker's side,
                                                // applied to the defending creature. Example: clamp
                                                // 1 against 4 moves 3 into DamageReduced.
                                                if (clampDamageAmount > 0 && clampDamageAmount < totalDamageDealt)
                                                {
                                                    int extraClampedDamage = totalDamageDealt - clampDamageAmount;
                                                    defenders[laneIdx].DamageReduced += extraClampedDamage;
                                                    totalDamageDealt -= extraClampedDamage;
                                                }
                                            }
                                        }

                                        // attacker dealt damage
                                        defenders[laneIdx].DamageTakenThisRound += totalDamageDealt;
                                        // attackerDamageTaken totals the damage the attacker dealt
                                        // to creatures this round. It feeds the attacker's life
                                        // steal and the attacking player's life link.
                                        attackerDamageTaken += totalDamageDealt;

                                        // Check deadly status
                                        defenders[laneIdx].AttackedByDeadly = attacker.Deadly && totalDamageDealt > 0;

                                        // A hit is lethal when it reaches the health the defender
                                        // had before this hit, or when deadly damage got through.
                                        // The flag is sticky across rounds.
                                        defenders[laneIdx].ReceivedLethalDamage |= totalDamageDealt >= initialDefenderHealth || defenders[laneIdx].AttackedByDeadly;
                                        // The context's IsAlive only goes from true to false. It
                                        // decides the kill step after both rounds and denies the
                                        // defender life steal in this round.
                                        defenders[laneIdx].IsAlive = defenders[laneIdx].IsAlive && defenders[laneIdx].ReceivedLethalDamage == false;

                                        if (attackPower <= 0)
                                            break;

                                        // overrunDamage is a struct field summing the carried
                                        // damage. The leftover then falls through to the player
                                        // steps below as this lane's damage to the player.
                                        overrunDamage += attackPower;
                                    }
                                    else
                                    {
                                        // no defender, check lane damage reduction effects
                                        if (damageReductionFromLaneEnchantment > 0)
                                        {
                                            // With no creature in the lane, only the lane
                                            // enchantment stands between the attacker and the
                                            // player.
                                            int totalDamageReduced = Math.Min(attackPower, damageReductionFromLaneEnchantment);
                                            defenders[laneIdx].DamageReduced += totalDamageReduced;
                                            attackPower -= totalDamageReduced;
                                            if (attackPower <= 0)
                                                break;
                                        }
                                    }
                                    // player can't take dmg
                                    if (playerCantReduceHealthBelowOne)
                                    {
                                        // Example: a primary player at 5 who has already taken 2
                                        // this round has a gap of 3, so a hit of 4 is cut to 2 and
                                        // the player is left at 1. A gap of 1 or less cuts the hit
                                        // to 0 and ends this lane.
                                        int hpDifference = defendingPlayerHealth - defendingPlayerDamageInCombatRound;
                                        if (attackPower >= hpDifference)
                                        {
                                            takingDamageWillReduceHealthBelowOne = true;
                                            attackPower = Math.Max(hpDifference - 1, 0);
                                            if (attackPower <= 0)
                                                break;
                                        }
                                    }
                                    // defending player has Defy Death
                                    if (playerHasDefyDeath)
                                    {
                                        // Checked after the guard above, so a hit already capped
                                        // to leave 1 health falls below the gap and triggers no
                                        // Defy Death lookup.
                                        int hpDifference = defendingPlayerHealth - defendingPlayerDamageInCombatRound;
                                        if (attackPower >= hpDifference)
                                        {
                                            // A non-null result cancels this lane's hit on the
                                            // player. The variable holds the result of the latest
                                            // lookup in the round, and that value is passed to
                                            // ModifyHealthForResolveCombat.
                                            defyDeathEvent = defenders[laneIdx].DefendingPlayer.GetDefyDeath(sgame, defenders[laneIdx].DefendingPlayer.Index);
                                            if (defyDeathEvent != null)
                                            {
                                                attackPower = 0;
                                            }
                                        }
                                    }

                                    // attacker dealt damage to player
                                    defendingPlayerDamageInCombatRound += attackPower;

                                    // These per-player totals drive artifact damage and the
                                    // damage-to-player triggers. Player health and life gain use
                                    // the running round total above instead.
                                    if (attackPower > 0 && defenders[laneIdx].DefendingPlayer != null)
                                        accumulateDefendingPlayerStat(ref defendingPlayerDamage, defenders[laneIdx].DefendingPlayer.Index, attackPower);
                                }
                            }
                        }

                        // Example: a life-stealing attacker that takes 3, deals 2 to a creature
                        // and 1 to the player gets regen 3 and a delta of 0. It gets nothing if it
                        // does not strike this round or if a defender's hit this round was lethal.
                        int attackerRegen = HasLifeSteal(attacker) && attackerStrikes && attackerStartsAlive ? attackerDamageTaken + defendingPlayerDamageInCombatRound : 0;
                        int attackerHealthDelta = attackerRegen - attackerDamageDealt;
                        // Applies the net change across the base and temporary pools, with the
                        // maxes from the round start as caps.
                        SCreature.HealthModify(ref attackerBaseHealth, attackerBaseHealthMax,
                            ref attackerTemporaryHealth, attackerTemporaryHealthMax, attackerHealthDelta);

                        // Life link heals the attacking player by the same total that life steal
                        // would restore. It requires only that the player had health above 0 at
                        // round start.
                        int attackingPlayerRegen = HasLifeLink(attacker) && attackerStrikes && attackingPlayerHealth > 0 ? attackerDamageTaken + defendingPlayerDamageInCombatRound : 0;

                        // defender regen
                        int defenderDamageTaken = 0;
                        for (int laneIdx = 0; laneIdx < defenders.Length; ++laneIdx)
                        {
                            var defenderScreature = defenders[laneIdx].Defender;
                            if (defenderScreature != null)
                            {
                                if (defenders[laneIdx].StrikesThisRound)
                                {
                                    // Life steal gives back what this defender dealt to the
                                    // attacker, but only if the defender survived the attacker's
                                    // hit this round.
                                    defenders[laneIdx].RegenThisRound =
                                        HasLifeSteal(defenderScreature) && defenders[laneIdx].IsAlive ? defenders[laneIdx].DamageDealtThisRound : 0;

                                    // A defender's life link adds healing for its side only while
                                    // the primary player's health still exceeds this round's
                                    // damage total. The regen map is keyed by laneIdx so the
                                    // life-tap animation can find the healing creature.
                                    if (HasLifeLink(defenderScreature) && defendingPlayerHealth > defendingPlayerDamageInCombatRound)
                                    {
                                        int defenderDamageDealt = defenders[laneIdx].DamageDealtThisRound;

                                        if (defenderDamageDealt > 0)
                                        {
                                            accumulateDefendingPlayerStat(ref defendingPlayerRegen, laneIdx, defenderDamageDealt);
                                            // defenderDamageTaken sums the life-link healing for
                                            // the defending player, which is offset against the
                                            // round's player damage below.
                                            defenderDamageTaken += defenderDamageDealt;
                                        }
                                    }
                                }

                                // Example: a defender that takes 3 and life-steals 2 gets a delta
                                // of -1.
                                int defenderHealthDelta = defenders[laneIdx].RegenThisRound - defenders[laneIdx].DamageTakenThisRound;
                                SCreature.HealthModify(ref defenders[laneIdx].BaseHealth, defenders[laneIdx].BaseHealthMax,
                                    ref defenders[laneIdx].TemporaryHealth, defenders[laneIdx].TemporaryHealthMax, defenderHealthDelta);
                            }
                        }

                        // The net change for the primary player, where positive heals and negative
                        // damages. Example: life-link healing of 2 against player damage of 3
                        // gives -1.
                        int defendingPlayerHealthDiff = defenderDamageTaken - defendingPlayerDamageInCombatRound;

                        // Lethal or deadly outcomes force both pools to zero even when
                        // HealthModify left some, for example after a deadly 1-damage hit on a
                        // creature with 5 health.
                        if (attackerDied)
                        {
                            attackerBaseHealth = 0;
                            attackerTemporaryHealth = 0;
                        }
                        for (int i = 0; i < defenders.Length; ++i)
                        {
                            if (defenders[i].ReceivedLethalDamage)
                            {
                                defenders[i].BaseHealth = 0;
                                defenders[i].TemporaryHealth = 0;
                            }
                        }

                        // Writes the round's copies back to the creatures. The next round's
                        // snapshot and the animations and kill checks below read health from them.
                        attacker.BaseHealth = attackerBaseHealth;
                        attacker.TemporaryHealth = attackerTemporaryHealth;
                        for (int i = 0; i < defenders.Length; ++i)
                        {
                            if (defenders[i].Defender != null)
                            {
                                defenders[i].Defender.BaseHealth = defenders[i].BaseHealth;
                                defenders[i].Defender.TemporaryHealth = defenders[i].TemporaryHealth;
                            }
                        }

                        // Presentation Start
                        if (presentation.IsActive)
                        {
                            // apply damage, apply regen
                            float initialCurrentTime = 0f;

                            // After write-back this is the attacker's new total. The next argument
                            // is the change since the round began, which is negative when the
                            // attacker was damaged.
                            int maxHealth = attackerBaseHealth + attackerTemporaryHealth;
                            float combatDamageAnimationTime = GameSimulator.dealCombatDamageToCreature
                                (sgame, presentation, attacker, defendingCreature, maxHealth, maxHealth - attackerStartingTotalHealth, 
                                    attackerDamageDealt, damageReduced, attackerRegen, hasDeadly);
                            initialCurrentTime = Math.Max(initialCurrentTime, combatDamageAnimationTime);

                            for (int i = 0; i < defenders.Length; ++i)
                            {
                                if (defenders[i].Defender != null)
                                {
                                    // Example: a defender that started the round at 4 and now has
                                    // 1 passes 1 and -3.
                                    int maxHealtht = defenders[i].Health;
                                    float dmgAnimTime = GameSimulator.dealCombatDamageToCreature
                                        (sgame, presentation, defenders[i].Defender, attacker, maxHealtht, maxHealtht - defenders[i].HealthAtStartOfRound, 
                                            defenders[i].DamageTakenThisRound, defenders[i].DamageReduced, defenders[i].RegenThisRound, defenders[i].AttackedByDeadly);
                                    initialCurrentTime = Math.Max(initialCurrentTime, dmgAnimTime);
                                }
                            }

                            // take remaining dmg if player cannot have health reduced below 1
                            List<SCardAbility> savedByCantTakeDamageBelowOneAbilities = null;
                            if (playerCantReduceHealthBelowOne)
                            {
                                savedByCantTakeDamageBelowOneAbilities = new List<SCardAbility>();
                                foreach (var player in sgame.players)
                                {
                                    if (player.TeamIndex == defendingTeamPrimaryPlayer.TeamIndex)
                                    {
                                        var playerAbilities = Player.CaptureSavedByCantTakeDamageBelowOne(player);
                                        if (playerAbilities != null)
                                            savedByCantTakeDamageBelowOneAbilities.AddRange(playerAbilities);
                                    }
                                }
                            }
                            
                            // Moves the timeline forward by the longest of the damage animations
                            // started above.
                            presentation.IncrementCurrentTime(initialCurrentTime);
                        }

                        // attacker life tap
                        if (attackingPlayerRegen > 0)
                            sequenceLifetap(presentation, attacker, attackingPlayerRegen);

                        // defender life tap
                        if (defendingPlayerRegen != null)
                        {
                            // The keys are positions in defenders, so each life-tap effect starts
                            // from the creature whose life link healed its player.
                            foreach (var kvp in defendingPlayerRegen)
                                sequenceLifetap(presentation, defenders[kvp.Key].Defender, kvp.Value);
                        }

                        // The attacking player is healed from a null source, and the returned
                        // health becomes the snapshot carried into the next round.
                        var resolveCombatHealth = attackingPlayer.ModifyHealthForResolveCombat(sgame, NullSEntity.Instance, attackingPlayerRegen, false);
                        attackingPlayerHealth = resolveCombatHealth;
                        // The defending primary player receives the net change, the below-one flag
                        // and any Defy Death found this round.
                        resolveCombatHealth = defendingTeamPrimaryPlayer.ModifyHealthForResolveCombat(sgame, attacker, defendingPlayerHealthDiff, takingDamageWillReduceHealthBelowOne, defyDeathEvent);
                        defendingPlayerHealth = resolveCombatHealth;

                        if (defendingPlayerDamage != null)
                        {
                            foreach (var kvp in defendingPlayerDamage)
                            {
                                // Each defending player's artifacts take that player's share of
                                // this round's attacker damage. A null player from GetPlayer is
                                // skipped.
                                int damageToDo = kvp.Value;
                                if (damageToDo > 0)
                                {
                                    var player = sgame.GetPlayer(kvp.Key);
                                    player?.DealDamageToArtifacts(sgame, attacker, damageToDo);
                                }
                            }
                        }

                        // Each set pairs a combat-specific trigger with a general damage trigger.
                        // The sets are built once and reused for every activation this round.
                        var takeCombatDamage = new TriggerSet(Trigger.TakeCombatDamage, Trigger.TakeDamage);
                        var dealCombatDamageToCreature = new TriggerSet(Trigger.DealCombatDamageToCreature, Trigger.DealDamage);
                        var dealCombatDamageToPlayer = new TriggerSet(Trigger.DealCombatDamageToPlayer, Trigger.DealDamage);
                        for (int i = 0; i < defenders.Length; ++i)
                        {
                            // For a defender's hit, the defender gets DealCombatDamageToCreature
                            // and the attacker gets TakeCombatDamage, each with the amount in its
                            // value store, followed by the matching scenario events.
                            if (defenders[i].DamageDealtThisRound > 0)
                            {
                                // A new store for each activation keeps the values for one
                                // activation separate from the values for any other.
                                IDictionary<string, object> customValues = EvalValueStore.Create();
                                customValues["DamageDealt"] = defenders[i].DamageDealtThisRound;
                                SAbilities.TriggerAbilities(new SActivationContext(sgame, defenders[i].Defender, dealCombatDamageToCreature, attacker, customValues));

                                customValues = EvalValueStore.Create();
                                customValues["DamageTaken"] = defenders[i].DamageDealtThisRound;
                                SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, takeCombatDamage, defenders[i].Defender, customValues));

                                ScenarioScript.FireEvent(GameScriptContext.DealCombatDamageToCreature(sgame, defenders[i].Defender, attacker, defenders[i].DamageDealtThisRound, presentation));
                                ScenarioScript.FireEvent(GameScriptContext.TakeCombatDamage(sgame, attacker, defenders[i].DamageDealtThisRound, presentation));
                            }
                            // For the attacker's hit on this defender, the roles are swapped and
                            // the amount is what the defender actually took.
                            if (defenders[i].DamageTakenThisRound > 0)
                            {
                                IDictionary<string, object> customValues = EvalValueStore.Create();
                                customValues["DamageDealt"] = defenders[i].DamageTakenThisRound;
                                SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, dealCombatDamageToCreature, defenders[i].Defender, customValues));

                                customValues = EvalValueStore.Create();
                                customValues["DamageTaken"] = defenders[i].DamageTakenThisRound;
                                SAbilities.TriggerAbilities(new SActivationContext(sgame, defenders[i].Defender, takeCombatDamage, attacker, customValues));

                                ScenarioScript.FireEvent(GameScriptContext.DealCombatDamageToCreature(sgame, attacker, defenders[i].Defender, defenders[i].DamageTakenThisRound, presentation));
                                ScenarioScript.FireEvent(GameScriptContext.TakeCombatDamage(sgame, defenders[i].Defender, defenders[i].DamageTakenThisRound, presentation));
                            }
                        }
                        // Runs only when the attacker struck this round. The map holds only this
                        // round's totals because it was cleared at the top.
                        if (attackerStrikes && defendingPlayerDamage != null)
                        {
                            // deal combat dmg to player
                            foreach (var kvp in defendingPlayerDamage)
                            {
                                int damageInCombatRound = kvp.Value;
                                if (damageInCombatRound > 0)
                                {
                                    var player = sgame.GetPlayer(kvp.Key);
                                    IDictionary<string, object> customValues = EvalValueStore.Create();
                                    customValues["DamageDealt"] = damageInCombatRound;
                                    SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, dealCombatDamageToPlayer, player, customValues));

                                    ScenarioScript.FireEvent(GameScriptContext.DealCombatDamageToPlayer(sgame, attacker, player, damageInCombatRound, presentation));
                                    ScenarioScript.FireEvent(GameScriptContext.TakeCombatDamage(sgame, player, damageInCombatRound, presentation));
                                }
                            }
                        }

                        // Compares totals, so moving health between the base and temporary pools
                        // without changing the sum does not fire PropertyChanged.
                        bool attackerHealthChanged = attackerStartingTotalHealth != attackerBaseHealth + attackerTemporaryHealth;
                        if (attackerHealthChanged)
                            SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, Trigger.PropertyChanged, attacker));

                        for (int i = 0; i < defenders.Length; ++i)
                        {
                            SCreature defenderScreature = defenders[i].Defender;
                            if (defenderScreature != null)
                            {
                                // Compares against the value recorded before this round's damage,
                                // after the write-back to the creature.
                                bool defenderHealthChanged = defenders[i].HealthAtStartOfRound != defenders[i].Health;
                                if (defenderHealthChanged)
                                    SAbilities.TriggerAbilities(new SActivationContext(sgame, defenderScreature, Trigger.PropertyChanged, defenderScreature));
                            }
                        }

                        // Drains the queued triggers before the next round takes its snapshots, so
                        // their effects count in round 1.
                        ProcessTriggerQueue(sgame);
                    }

                    // Runs once per defender context after both rounds. A context without a
                    // creature is targeted through its defending player.
                    for (int i = 0; i < defenders.Length; ++i)
                    {
                        SCreature defenderCreature = defenders[i].Defender;
                        SAbilities.TriggerAbilities(new SActivationContext
                            (sgame, attacker, Trigger.PostCombatAttack, (ISEntity)defenderCreature ?? defenders[i].DefendingPlayer, attackerLaneIndex, defenders[i].LaneIndex));
                        // PostCombatDefend goes only to a defending creature, with the lane
                        // indices in defender-then-attacker order, and only when the verify check
                        // on the defending player passes.
                        if (defenderCreature != null && XDebug.Verify(defenders[i].DefendingPlayer != null))
                            SAbilities.TriggerAbilities(new SActivationContext
                                (sgame, defenderCreature, Trigger.PostCombatDefend, attacker, defenders[i].LaneIndex, attackerLaneIndex));
                    }

                    // Set after both rounds whatever the outcome, including when the attacker
                    // died.
                    attacker.AttackedThisTurn = true;

                    if (presentation.IsActive)
                    {
                        float currentTime = presentation.CurrentTime;
                        // Rewinding to the combat start places the attack and defend animations in
                        // parallel with the damage animations. The clock is later moved to the
                        // start plus timeAccum.
                        presentation.SetCurrentTime(initialPresentationTime);

                        float timeAccum = 0f;
                        // Attacker attack animation
                        if (attacker.IsAlive && attacker.IsInPlay(sgame))
                        {
                            // Every value the callback needs is copied to a local now, so the
                            // animation shows the state at this point in the simulation.
                            bool hadDefender = defendingCreature != null;
                            int laneLine = attacker.GetLaneLine();
                            SCreature.CreatureFlags creatureFlags = attacker.flags;
                            Creature.PresentationFlag presentationFlags = attacker.GetPresentationFlags(sgame);

                            var attackerIid = attacker.Iid;
                            var defenderIid = defendingCreature != null ? defendingCreature.Iid : IID.Invalid;
                            int defendingTeamIndex = defendingTeam.TeamIndex;
                            int defenderLane = primaryLaneIndex;

                            // The animation spec comes from the pre-combat attack value captured
                            // at the top.
                            var attackAnimationSpec = Combat.GetAttackAnimationSpec(animationAttackPower);

                            int animationTime = 0;
                            // The unwind time depends on whether a creature defended the primary
                            // lane. The Verify calls inside the callback compare it with the
                            // length the view animation returns.
                            float seqAnimLen = hadDefender ? attackAnimationSpec.AttackUnwindTime : attackAnimationSpec.AttackPlayerUnwindTime;

                            presentation.Sequence(attackerIid, PresentationChannel.Position | PresentationChannel.Property, 0f, seqAnimLen,
                                () =>
                                {
                                    // Runs when the presentation plays, and looks up the view
                                    // creature by Iid at that time.
                                    var creature = GameController.Instance.GetObject<Creature>(attackerIid);
                                    if (XDebug.Verify(Creature.IsValid(creature)))
                                    {
                                        creature.Flags = creatureFlags;
                                        creature.PresentationFlags = presentationFlags;

                                        if (hadDefender)
                                        {
                                            var defenderCreature = GameController.Instance.GetObject<Creature>(defenderIid);
                                            XDebug.Verify(seqAnimLen == creature.EndAttackCreatureAnimation(defenderCreature, attackerLaneIndex, defenderLane, animationAttackPower, laneLine));
                                        }
                                        else
                                        {
                                            var defendingPlayer = GameController.GetTeam(defendingTeamIndex).GetLaneByIndex(defenderLane);
                                            XDebug.Verify(seqAnimLen == creature.EndAttackPlayerAnimation(defendingPlayer, animationAttackPower, laneLine));
                                        }
                                    }
                                });
                            // Takes the larger of animationTime and the time accumulated so far.
                            timeAccum = Math.Max(timeAccum, animationTime);
                        }

                        if (defenders != null)
                        {
                            // Defender defend reaction animation
                            for (int i = 0; i < defenders.Length; ++i)
                            {
                                SCreature defenderScreature = defenders[i].Defender;
                                // Only defenders that are still alive and in play get a defend
                                // reaction animation.
                                if (defenderScreature != null && defenderScreature.IsAlive && defenderScreature.IsInPlay(sgame))
                                {
                                    IID attackerPlayerIid = attackingPlayer.Iid;
                                    IID defenderIid = defenderScreature.Iid;
                                    int laneLine = defenderScreature.GetLaneLine();

                                    var attackAnimationSpec = Combat.GetAttackAnimationSpec(animationAttackPower);

                                    float defendHandleImpactTime = attackAnimationSpec.DefendHandleImpactTime;
                                    // The sequence spans the impact time plus the unwind time, but
                                    // only the impact time counts toward timeAccum.
                                    float sequenceTimelineEnd = attackAnimationSpec.DefendHandleImpactTime + attackAnimationSpec.DefendHandleImpactUnwindTime;

                                    presentation.Sequence(defenderIid, PresentationChannel.Position | PresentationChannel.Property, 0f, sequenceTimelineEnd, 
                                        () =>
                                        {
                                            var defenderCreature = GameController.Instance.GetObject<Creature>(defenderIid);
                                            var attackerPlayer = GameController.Instance.GetObject<Player>(attackerPlayerIid);
                                            if (XDebug.Verify(defenderCreature != null))
                                                if (XDebug.Verify(attackerPlayer != null))
                                                {
                                                    Lane attackerLane = attackerPlayer.GetLaneByIndex(attackerLaneIndex);
                                                    defenderCreature.DefendAnimationEnd(attackerLane, animationAttackPower, laneLine);
                                                }
                                        });
                                    timeAccum = Math.Max(timeAccum, defendHandleImpactTime);
                                }
                            }
                        }

                        // Leaves the clock at combat start plus the longest recorded animation
                        // time, not at the time reached by the damage animations.
                        presentation.SetCurrentTime(initialPresentationTime + timeAccum);
                    }
                    // Presentation End

                    if (!attacker.IsAlive)
                    {
                        // When the attacker dies, each defending creature gets CombatKill with the
                        // attacker as its target, whether or not that creature dealt damage.
                        KillCreature(sgame, attacker);
                        foreach (var defenderContext in defenders)
                            if (defenderContext.Defender != null)
                            {
                                SAbilities.TriggerAbilities(new SActivationContext(sgame, 
                                    defenderContext.Defender, Trigger.CombatKill, attacker));
                                ScenarioScript.FireEvent(GameScriptContext.CombatKill(sgame, defenderContext.Defender, attacker, presentation));
                            }
                    }

                    foreach (var defenderContext in defenders)
                    {
                        if (defenderContext.Defender != null)
                        {
                            // For each defender, check for if defender killed, for triggers like "Combat Kill", etc.
                            if (!defenderContext.IsAlive)
                            {
                                // Uses the context's IsAlive from combat rather than the creature.
                                // The attacker gets one CombatKill per defender killed.
                                KillCreature(sgame, defenderContext.Defender);
                                SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, Trigger.CombatKill, defenderContext.Defender));
                                ScenarioScript.FireEvent(GameScriptContext.CombatKill(sgame, attacker, defenderContext.Defender, presentation));
                            }
                        }
                    }

                    //after all combat - apply blast
                    if (attackerHasStruck && blastPower > 0)
                    {
                        // Targets the living creatures in the defending team's lanes on each side
                        // of the primary lane, and only after the kill step has run.
                        List<ISEntity> blastTargets = new List<ISEntity>();

                        SCreature otherCreature = defendingTeam.GetCreatureFromLane(primaryLaneIndex - 1);
                        if (otherCreature != null && otherCreature.IsAlive)
                            blastTargets.Add(otherCreature);

                        otherCreature = defendingTeam.GetCreatureFromLane(primaryLaneIndex + 1);
                        if (otherCreature != null && otherCreature.IsAlive)
                            blastTargets.Add(otherCreature);

                        if (blastTargets.Count > 0)
                        {
                            if (presentation.IsActive)
                            {
                                // A child presentation holds the projectiles and the centre
                                // effect, and MergeChildren below folds it into the main timeline.
                                using (var blastPresentation = Presentation.Build(sgame, "BlastPresentation"))
                                {
                                    var attackerIid = attacker.Iid;
                                    IID primaryLaneIid = defendingTeam.GetLaneEntity(primaryLaneIndex).Iid;
                                    IID defenderCreatureIid = defendingCreature != null ? defendingCreature.Iid : IID.Invalid;

                                    foreach (var target in blastTargets)
                                        sequenceBlastProjectile(blastPresentation, primaryLaneIid, target.Iid);

                                    float blastCenterDuration = GameDatabase.Instance.uiData.BlastCenterFxTime;
                                    // Blocks the primary-lane defender's position and effects for
                                    // the duration of the centre effect, using IID.Invalid when
                                    // that lane was empty at combat start.
                                    blastPresentation.Block(defenderCreatureIid, PresentationChannel.Position | PresentationChannel.Fx, 0f, blastCenterDuration);
                                    blastPresentation.Sequence(primaryLaneIid, PresentationChannel.Fx, 0f, blastCenterDuration,
                                        () =>
                                        {
                                            Creature attackerCreature = GameController.Instance.TryGetObject<Creature>(attackerIid);
                                            Lane primaryLane = GameController.Instance.TryGetObject<Lane>(primaryLaneIid);
                                            if (attackerCreature != null && primaryLane != null)
                                                attackerCreature.PlayFxFromPrefab(GameDatabase.Instance.prefabs.BlastCenterFx, primaryLane);
                                        });
                                }
                            }
                            // The blast is applied to the simulation whether or not animations
                            // run, and the attacker's Piercing flag is passed on.
                            HarmOrHealEffect.Activate(sgame, attackingPlayer, attacker, blastTargets, blastPower, -1, attacker.HasEffectFlag(CardEffectFlag.Piercing), true, sgame.AllPlayersRevealedFlags, true);
                        }
                    }
                    if (presentation.IsActive)
                    {
                        presentation.MergeChildren();
                        // Brings the timeline's time up to date after the children are merged.
                        presentation.UpdateTimeToCurrent();


                        // a hack to get presentation flags to work
                        if (attacker.IsAlive && attacker.IsInPlay(sgame))
                        {
                            // After merging, a short property-only sequence applies the attacker's
                            // current flags, so its view ends with the state left after deaths and
                            // the blast.
                            SCreature.CreatureFlags creatureFlags = attacker.flags;
                            Creature.PresentationFlag presentationFlags = attacker.GetPresentationFlags(sgame);
                            var attackerIid = attacker.Iid;
                            presentation.Sequence(attackerIid, PresentationChannel.Property, 0f, 0.01f,
                                () =>
                                {
                                    var creature = GameController.Instance.GetObject<Creature>(attackerIid);
                                    if (XDebug.Verify(Creature.IsValid(creature)))
                                    {
                                        creature.Flags = creatureFlags;
                                        creature.PresentationFlags = presentationFlags;
                                    }
                                });
                        }
                    }
                }
            }

            /// <summary>
            /// Queues a life-tap effect from the creature to its owning player that shows the regen
            /// amount. It does nothing when the presentation is inactive or the prefab is missing.
            /// </summary>
            private static void sequenceLifetap(Presentation presentation, SCreature screature, int regen)
            {
                if (presentation.IsActive)
                {
                    var sgame = screature.SGame;
                    var fxPrefab = GameDatabase.Instance.prefabs.LifeTapFx;
                    if (!XDebug.Verify(fxPrefab != null))
                        return;

                    // Only the player's index is captured, and the callback finds the view player
                    // by that index when it runs.
                    var player = sgame.GetPlayer(screature.GetPlayerIdx(sgame));
                    int playerIndex = player.Index;
                    var creatureIid = screature.Iid;
                    presentation.Sequence(creatureIid, PresentationChannel.None, 0f, // start fx
                        () =>
                        {
                            Creature creatureEntity = GameController.Instance.TryGetObject<Creature>(creatureIid);
                            Player playerEntity = GameController.GetPlayer(playerIndex);
                            if (XDebug.Verify(creatureEntity != null && playerEntity != null))
                                creatureEntity.PlayFxFromPrefab(fxPrefab, playerEntity, regen);
                        });
                }
            }

            /// <summary>
            /// Example: a first-strike creature returns true for round 0 and false for round 1, and
            /// any other creature the reverse. A null or dead creature never strikes, so an empty
            /// lane adds nothing to the defenders' phase.
            /// </summary>
            private static bool creatureStrikes(SCreature creature, int combatRound)
            {
                if (creature == null || !creature.IsAlive)
                    return false;
                return creature.FirstStrike ? combatRound == 0 : combatRound == 1;
            }

            /// <summary>
            /// These checks are null-safe, so an empty defender slot counts as having none of these
            /// properties.
            /// </summary>
            private static bool HasLifeSteal(SCreature screature) { return screature != null && screature.LifeSteal; }
            private static bool HasLifeLink(SCreature screature) { return screature != null && screature.LifeLink; }
            private static bool IsInvulnerable(SCreature screature) { return screature != null && screature.Invulnerable; }
        }
    }
}
