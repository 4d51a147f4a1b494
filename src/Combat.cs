using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
  using Util;
  using static XDebug;

  public class ContactNode {
    public Vector3 position;
    public Quaternion rotation;
    public float time;
    public ContactNode(Vector3 position) { this.position = position; rotation = Quaternion.identity; this.time = 0f; }
    public ContactNode(Vector3 position, float time) { this.position = position; rotation = Quaternion.identity; this.time = time; }
  }

  [System.Serializable]
  public class AttackAnimationSpec {

    /// <summary> Minimum damage before displaying this animation spec</summary>
    [Tooltip("Minimum damage before displaying this animation spec")]
    public int MinDamageThreshold;

    /// <summary> Total animation time </summary>
    public float TotalTime => AttackWindUpTime + AttackStrikeTime + AttackReleaseTime;

    // Animation to use when attacking creatures.

    /// <summary> Time to wind up prior to attack </summary>
    [Tooltip ("Time to wind up prior to attack")]
    public float AttackWindUpTime = 1.0f;

    /// <summary> time to strike on attack </summary>
    [Tooltip ("Time to strike on attack")]
    public float AttackStrikeTime = 0.04f;

    /// <summary> Time to hold before playing unwind </summary>
    [Tooltip ("Time before playing unwind")]
    public float AttackReleaseTime = 0.04f;

    /// <summary> Time to unwind to the idle state</summary>
    [Tooltip ("Time settle back into being idle")]
    public float AttackUnwindTime = 1.0f;

    public FxRoot AttackCreatureFx;
    public FxRoot AttackCreatureUnwindFx;
    public FxRoot AttackCreatureContactFx;
    public FxRoot CreatureDefendFx;
    public FxRoot CreatureDefendUnwindFx;

    // Animation to use when attacking player.

    /// <summary>  Time to wind up prior to attack </summary>
    [Tooltip ("Time to wind up prior to attack")]
    public float AttackPlayerWindUpTime = 1.0f;

    /// <summary> Time standing the action lane </summary>
    [Tooltip ("Time to strike on attack")]
    public float AttackPlayerStrikeLaneTime = 0.04f;

    /// <summary> Time to strike on contact.  From lane to player. </summary>
    [Tooltip ("Time to strike on attack")]
    public float AttackPlayerStrikeTime = 0.04f;

    /// <summary> Time holding on the strike. </summary>
    [Tooltip ("Time before playing unwind")]
    public float AttackPlayerReleaseTime = 0.04f;

    /// <summary>  Final time to reset to the creatures idle. </summary>
    [Tooltip ("Time settle back into being idle")]
    public float AttackPlayerUnwindTime = 1.0f;

    public FxRoot AttackPlayerFx;
    public FxRoot AttackPlayerUnwindFx;
    public FxRoot AttackPlayerContactFx;
    public FxRoot AttackCreatureOverrunFx;

    // Animation to use when defending

    [Tooltip ("Time to setup defending")]
    public float DefendWindUpTime = 0.5f;

    [Tooltip ("Time handle the attack impact defending")]
    public float DefendHandleImpactTime = 0.2f;

    [Tooltip ("Time handle the attack impact defending")]
    public float DefendHandleImpactPauseTime = 0.4f;

    [Tooltip ("Time to reset after handling an attack impact combat")]
    public float DefendHandleImpactUnwindTime = 0.8f;

    [Tooltip ("How far to push back the defender.")]
    public float DefenderImpactDistance = 1.1f;

    [Tooltip ("How far to pull back before attacking")]
    public Vector3 PullbackVector = new Vector3(0, -1, 0);
  }

  public class Combat
  {
    /// <summary> Calc how long a attack creature animation lasts. </summary>
    public static float GetAttackCreatureTime (int animationAttackPower)
    {
      var animDescription = GetAttackAnimationSpec (animationAttackPower);
      // Unwind time is not included, so this is the time until the attacker is released, not until
      // it is idle again. It uses the same sum as TotalTime.
      return animDescription.AttackWindUpTime + animDescription.AttackStrikeTime + animDescription.AttackReleaseTime;
    }

    /// <summary> Return how long defend takes. </summary>
    public static float GetDefendCreatureTime (int animationAttackPower)
    {
      // Defend takes exactly as long as the attack so that both creatures finish together.
      return GetAttackCreatureTime(animationAttackPower);
    }

    /// <summary> Get the time an attack on the player takes </summary>
    public static float GetAttackPlayerTime(int animationAttackPower)
    {
      var animDescription = GetAttackAnimationSpec(animationAttackPower);
      // Unwind time is left out for the same reason as in GetAttackCreatureTime.
      return animDescription.AttackPlayerWindUpTime + animDescription.AttackPlayerStrikeLaneTime + animDescription.AttackPlayerStrikeTime + animDescription.AttackPlayerReleaseTime;
    }

    /// <summary> Lookup an attack animation spec </summary>
    public static AttackAnimationSpec GetAttackAnimationSpec (int attack)
    {
      var uiData = GameDatabase.Instance.uiData;
      // CombatAnimationBase is the fallback when no entry's threshold is reached or the spec list
      // is null.
      var combatSpec = uiData.CombatAnimationBase;
      Verify (combatSpec != null);
      if (uiData.CombatAttackSpecs != null) {
        // The list is copied so that sorting never reorders the shared CombatAttackSpecs in the
        // database.
        var sortedAnimData = new List<AttackAnimationSpec> (uiData.CombatAttackSpecs);
        // Sorting ascending by MinDamageThreshold makes the loop end on the highest threshold that
        // does not exceed the attack. With thresholds 0, 3 and 6 and attack 5, the spec with
        // threshold 3 is chosen.
        sortedAnimData.Sort (AttackAnimationSpec);
        foreach (var entry in sortedAnimData) {
          // Null entries are skipped, so one empty slot in the spec list does not stop the lookup.
          if (Verify (entry != null)) {
            if (attack >= entry.MinDamageThreshold) {
              combatSpec = entry;
            }
          }
        }
      }
      return combatSpec;
    }

    /// <summary>  used by the sort now. </summary>
    static int AttackAnimationSpec (AttackAnimationSpec a, AttackAnimationSpec b)
    {
      // Subtraction compares correctly only while the difference of two thresholds fits in an int.
      // Thresholds near int.MinValue or int.MaxValue would wrap and sort wrongly.
      if (a == null || b == null) return (a == null ? 0 : 1) - (b == null ? 0 : 1);
      return a.MinDamageThreshold - b.MinDamageThreshold;
    }

    /// <summary>
    /// Focused bonus counts only when the creature attacks its own lane. Slayer always counts. With
    /// Attack 4, Slayer 1, Focused 2 and the same lane, the power is 7.
    /// </summary>
    static int GetAttackerAnimationPower (Creature creature, int attackedLane)
    {
      var animationPower = 0;
      if (creature.Lane == attackedLane) {
        animationPower = creature.GetCachedValue (CardEffect.EffectCache.Focused);
      }
      return creature.Attack + creature.GetCachedValue (CardEffect.EffectCache.Slayer) + animationPower;
    }

    /// <summary>
    /// Same formula as the Creature overload, for SCreature. Keep the two in step so replayed and
    /// live animation power agree.
    /// </summary>
    public static int GetAttackerAnimationPower(SCreature creature, int attackedLane)
    {
      var animationPower = 0;
      if(creature.Lane == attackedLane)
      {
        animationPower = creature.GetCachedValue(CardEffect.EffectCache.Focused);
      }
      return creature.Attack + creature.GetCachedValue(CardEffect.EffectCache.Slayer) + animationPower;
    }

    /// <summary>
    /// Return the time at which attack contact occurs.
    /// </summary>
    public static float BeginAttackPlayer (Creature attacker, Player defender, int animationAttackPower, int lane)
    {
      var contactTime = 0.0f;

      var animationSpec = GetAttackAnimationSpec (animationAttackPower);
      if (Creature.IsValid (attacker) && Verify (defender != null)) {
        attacker.SetIsPendingAttack (false);

        // rotation of the creature
        attacker.lane.GetCreaturePosition (out var attackerPos, out var attackerRot, out var attackerScale, attacker.GetLaneLine());
        // The rotation returned by the lane is replaced with the lane's own facing. Every look
        // rotation below is then composed on top of the lane orientation.
        attackerRot = Quaternion.LookRotation (attacker.lane.transform.forward, attacker.lane.transform.up);

        defender.Team.Lanes.Get(lane).GetCreaturePosition(out var defenderPos, out var defenderRot, out var defenderScale, 1);
        var destWind = defenderPos - attackerPos;
        var destLook = Quaternion.LookRotation (destWind, Vector3.up) * attackerRot;

        // Times are cumulative offsets from the start of the animation. With the defaults of 1.0
        // and 0.04 each, the nodes fall at 1.0, 1.04, 1.08 and 1.12.
        var windTime = animationSpec.AttackPlayerWindUpTime; // pull back
        var strikeTime = windTime + animationSpec.AttackPlayerStrikeLaneTime; // arrive in lane
        var endTime = strikeTime + animationSpec.AttackPlayerStrikeTime; // strike against player
        var releaseTime = endTime + animationSpec.AttackPlayerReleaseTime; // hold in place

        var destPlayerPos = defender.Team.Lanes.Get(lane).PlayerAttackTarget.position;
        var destPlayerLook = defender.Team.Lanes.Get(lane).PlayerAttackTarget.rotation;
        // Blends the facing partway toward the player target by the share of the strike spent
        // reaching the lane. With the defaults this is 0.04 / 0.08, so the blend is halfway.
        var destPlayerLookSlerp = Quaternion.Slerp(destLook, destPlayerLook, (strikeTime - windTime) / (endTime - windTime));
        // The pullback offset is expressed in the attacker's new facing, so "back" means away from
        // the target.
        var pullbackVector = attackerPos + destLook * animationSpec.PullbackVector;

        AnimPath.Node[] animationSpecs = {
          new AnimPath.Node (pullbackVector, destLook, attackerScale, windTime), // Wind up the creature.
          new AnimPath.Node (defenderPos, destPlayerLookSlerp, attackerScale, strikeTime), // Strike to the lane.
          new AnimPath.Node (defender.Team.Lanes.Get(lane).PlayerAttackTarget.position, destPlayerLook, attackerScale, endTime),
          new AnimPath.Node (defender.Team.Lanes.Get(lane).PlayerAttackTarget.position, destPlayerLook, attackerScale, releaseTime), // Hold in place.
        };

        contactTime = attacker.BeginAttackAnimation (animationSpecs);

        // start the attack fx
        attacker.PlayFxFromPrefab (animationSpec.AttackPlayerFx, defender);

        // schedule the contact fx and sound and cancel on death
        var contactFx = animationSpec.AttackPlayerContactFx;
        if(contactFx != null)
        {
          var fx = FxRoot.CreateFromPrefab (contactFx);
          var fxEntity = new FxEntity (defender.PlayerIdx, defender.Team.Lanes.Get(lane).PlayerAttackTarget);
          var fxParams = new FxParams (null, fxEntity, null);
          // Contact fx fires at endTime, when the attacker reaches the player target, and not at
          // the lane arrival.
          GameController.Instance.EnqueueCombatFx (endTime, fx, fxParams);
        }

        TutorialController.OnAttack (attacker, defender);  // set up tutorial to wait for animation to end to transition to the next step.
        GameController.Instance.Hints.OnAttack (attacker, defender);  // allows the hint system chance to preempt the attack with a hint.
      } else {
        // When the attacker is invalid, the caller still gets a delay roughly as long as the
        // approach, so the combat pacing stays the same.
        contactTime += animationSpec.AttackPlayerWindUpTime + animationSpec.AttackPlayerStrikeLaneTime; // this was a missing creature. pause approximately equal the time.
      }
      return contactTime;
    }

    /// <summary>
    /// Return the time at which attack contact occurs.
    /// </summary>
    public static float BeginAttackCreature (Creature attacker, Creature defender, int attackerLaneIdx, int defenderLaneIdx, int animationAttackPower, bool isDealingOverrunDamage)
    {
      var contactTime = 0.0f;
      if (Verify (attacker != null)) {
        if (Verify (defender != null)) {
          attacker.SetIsPendingAttack (false);
          var creatureAttackCreatureContact = new CreatureAttackCreatureContact ();
          // Calculate leaves all fields zeroed if either controller is null, and the path below
          // would then animate toward the origin.
          creatureAttackCreatureContact.Calculate (attacker, defender, attackerLaneIdx, defenderLaneIdx, animationAttackPower);
          var animationSpec = GetAttackAnimationSpec (animationAttackPower);

          var windTime = animationSpec.AttackWindUpTime;
          var strikeTime = windTime + animationSpec.AttackStrikeTime;
          var releaseTime = strikeTime + animationSpec.AttackReleaseTime;

          AnimPath.Node[] animationSpecs = {
            new AnimPath.Node(creatureAttackCreatureContact.AttackerWindUpPosition, creatureAttackCreatureContact.AttackerRotation, creatureAttackCreatureContact.AttackerScale, windTime), // Wind up the creature.
            new AnimPath.Node(creatureAttackCreatureContact.AttackerPosition, creatureAttackCreatureContact.AttackerRotation, creatureAttackCreatureContact.AttackerScale, strikeTime), // Strike against the defender.
            new AnimPath.Node(creatureAttackCreatureContact.AttackerPosition, creatureAttackCreatureContact.AttackerRotation, creatureAttackCreatureContact.AttackerScale, releaseTime), // Hold in place.
          };

          contactTime = attacker.BeginAttackAnimation (animationSpecs);

          // start the attack fx
          attacker.PlayFxFromPrefab (animationSpec.AttackCreatureFx, defender);

          // schedule the contact fx and sound and cancel on death
          var contactFx = animationSpec.AttackCreatureContactFx;
          if(contactFx != null)
          {
            var fx = FxRoot.CreateFromPrefab (contactFx);
            var fxEntity = new FxEntity (defender.PlayerIdx, creatureAttackCreatureContact.ContactPoint, Vector3.zero, Vector3.one);
            var fxParams = new FxParams (attacker, fxEntity, null);
            // Contact and overrun fx both fire at strikeTime, when the attacker touches the
            // defender.
            GameController.Instance.EnqueueCombatFx (strikeTime, fx, fxParams);
          }

          // Schedule Overrun FX
          if (isDealingOverrunDamage) {
            var overrunFx = animationSpec.AttackCreatureOverrunFx;
            if(overrunFx != null)
            {
              var fx = FxRoot.CreateFromPrefab (overrunFx);
              var fxEntity = new FxEntity (defender.PlayerIdx, creatureAttackCreatureContact.ContactPoint, Vector3.zero, Vector3.one);
              var fxParams = new FxParams (attacker, fxEntity, null);
              GameController.Instance.EnqueueCombatFx (strikeTime, fx, fxParams);
            }
          }

          TutorialController.OnAttack (attacker, defender);  // transition to the next tutorial when entity's animation is complete.
          GameController.Instance.Hints.OnAttack (attacker, defender);  // allows the hint system chance to preempt the attack with a hint.
        }
      }

      return contactTime;
    }


    /// <summary>
    /// Determine the defenders attack animation settings based on the attackers strength.
    /// </summary>
    /// <returns>Return the total time it takes to run the wind animation.</returns>
    public static float BeginDefend (Creature defender, Creature attacker, int defenderLaneIdx, int attackerLaneIdx, int animationAttackPower)
    {
      if (Verify (defender != null) && Verify (attacker != null)) {
        // Nothing to do
      } else {
        return 0;
      }
      if (Verify (defender.Controller != null) && Verify (attacker.Controller != null)) {
        // Nothing to do
      } else {
        return 0;
      }

      var animDescription = GetAttackAnimationSpec (animationAttackPower);

      var targetLane = attacker.Controller.GetLaneByIndex (attackerLaneIdx);
      var ownerLane = defender.Controller.GetLaneByIndex (defenderLaneIdx);

      var attackerPos = targetLane.GetCreaturePosition(attacker.GetLaneLine ());
      var defenderPos = ownerLane.GetCreaturePosition(defender.GetLaneLine ());
      var attackerRot = Quaternion.LookRotation (targetLane.transform.forward, targetLane.transform.up);
      // Points the defender at the attacker, relative to the attacker lane's orientation.
      var destRot = Quaternion.LookRotation (attackerPos - defenderPos, Vector3.up) * attackerRot;

      // The hold time is derived from the attacker's own power against the defender's lane, not
      // from animationAttackPower. The defender therefore waits as long as that attack lasts.
      var idleTime = GetAttackCreatureTime(GetAttackerAnimationPower(attacker, defender.Lane));

      var handleAttackTime = animDescription.DefendWindUpTime;
      // The defender's wind-up is clamped to the attack length, so the two nodes stay in time
      // order.
      if (idleTime < animDescription.DefendWindUpTime) {
        LogWarning ("GameDatabase.AttackAnimationSpec AttackWindUpTime: {0} {1} {2} total time {3} is less than the defender wind up time: {4}. Defender wind up time should be less.",
          animDescription.AttackWindUpTime, animDescription.AttackStrikeTime, animDescription.AttackReleaseTime, idleTime, animDescription.DefendWindUpTime);
        handleAttackTime = idleTime;
      }

      AnimPath.Node[] animationSpecs = {
        new AnimPath.Node (defenderPos, destRot, handleAttackTime), // Wind up the creature.
        new AnimPath.Node (defenderPos, destRot, idleTime) // Hold in place.
      };

      defender.DefendAnimation (animationSpecs, animationAttackPower);
      // The returned time is the end of the hold, not of the wind-up.
      return idleTime;
    }

    /// <summary>
    /// Positions for a creature-versus-creature strike. All positions are in world space and are
    /// derived from both lane slots.
    /// </summary>
    public struct CreatureAttackCreatureContact {
      public Vector3 AttackerWindUpPosition;
      public Vector3 AttackerPosition;
      public Quaternion AttackerRotation;
      public Vector3 AttackerScale;
      public Vector3 ContactPoint;
      public Vector3 DefenderPosition;

      public void Calculate (Creature attacker, Creature defender, int attackerLaneIdx, int defenderLaneIdx, int animationAttackPower) {
        if (Verify (attacker != null) && Verify (defender != null)) {
          // Nothing to do
        } else {
          return;
        }
        if (Verify (attacker.Controller != null) && Verify (defender.Controller != null)) {
          // Nothing to do
        } else {
          return;
        }

        var animDescription = Combat.GetAttackAnimationSpec (animationAttackPower);

        var targetLane = attacker.Controller.GetLaneByIndex (attackerLaneIdx);
        var ownerLane = defender.Controller.GetLaneByIndex (defenderLaneIdx);

        targetLane.GetCreaturePosition (out var attackerPos, out var attackerRot, out AttackerScale, attacker.GetLaneLine());
        var attackerLookParentRot = Quaternion.LookRotation (targetLane.transform.forward, targetLane.transform.up);
        ownerLane.GetCreaturePosition (out DefenderPosition, out var defenderRot, out var defenderScale, defender.GetLaneLine());
        // The ray starts at the defender and points toward the attacker, so distances along it are
        // measured out from the defender.
        var deltaRay = attackerPos - DefenderPosition;
        var look = DefenderPosition - attackerPos;
        var contactRay = new Ray (DefenderPosition, deltaRay);
        // The attacker stops where the two token noses meet. For noses of 0.5 and 0.3 it halts 0.8
        // from the defender's centre.
        var contactDistance = attacker.TokenNose + defender.TokenNose;
        AttackerPosition = contactRay.GetPoint (contactDistance);
        AttackerRotation = Quaternion.LookRotation (look, Vector3.up) * attackerLookParentRot;
        AttackerWindUpPosition = attackerPos + AttackerRotation * animDescription.PullbackVector;
        // The contact point lies on the defender's surface, one defender nose from its centre.
        ContactPoint = contactRay.GetPoint (defender.TokenNose);
      }
    }
  }

  public class CombatSceneParameters : GlobalSingleton<CombatSceneParameters>
  {
    // General
    private GameSetup gameSetup;
    public int PlayerIndex;
    /// <summary>
    /// Game state, history and replay settings are runtime-only and are not serialized with the
    /// singleton.
    /// </summary>
    [System.NonSerialized] private SGame sgame;
    [System.NonSerialized] private GameHistory history;
    public string ReloadState { get; set; }
    [System.NonSerialized] public ReplayType ReplayType;
    [System.NonSerialized] public ReplaySpeed ReplaySpeed;
    [System.NonSerialized] public int TargetGameActionIndex;
    [System.NonSerialized] public int ReplayToTurn;

    [System.NonSerialized] public bool IgnoreChecksums;
    [System.NonSerialized] public float PlayerDisconnectedGracePeriodRemaining;
    [System.NonSerialized] public float PlayerEndTurnBonusTime;
    [System.NonSerialized] public long ResumeTurnTimeOffset;
    [System.NonSerialized] public System.TimeSpan ResumeDisconnectedEndTurnPauseTime;
    [System.NonSerialized] public System.TimeSpan ResumeEndTurnPauseTime;
    public bool IsStoryModeMissionRetry;

    public GameSetup GameSetup
    {
      get { return gameSetup; }
      // Assigning a setup initialises it and renames it. Setting it twice runs Init again.
      set  { gameSetup = value;
        if (gameSetup != null)
        {
          gameSetup.Init();
          gameSetup.filename = "GameSetup";
        }
      }
    }

    public SGame SGame
    {
      get { return sgame; }
      set { sgame = value; }
    }

    public GameHistory History
    {
      get { return history; }
      set { history = value; }
    }
  }
}
