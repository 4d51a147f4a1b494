/*
 * Enumerates game events usable as triggers, covering casting, entering and leaving play, phases,
 * combat, damage, movement and card-zone changes, then scope members such as OwnerGlobal and
 * ExcludeSelf.
 */
namespace BrisaTec.Ccg
{
    public enum Trigger
    {
        CastSpell,
        CastItem,
        Activate,
        PreEnterPlay,
        EnterPlay,
        LeavePlay,
        Death,
        BeginPlayPhase,
        BeginOpponentPlayPhase,
        EndPlayPhase,
        EndOpponentPlayPhase,
        WinMatch,
        PreCombatAttack,
        PreCombatDefend,
        DealDamage,
        DealCombatDamageToPlayer,
        DealCombatDamageToCreature,
        TakeCombatDamage,
        TakeDamage,
        PostCombatAttack,
        PostCombatDefend,
        CombatKill,
        TransformBefore,
        TransformAfter,
        Move,
        Burn,
        Summon,
        Occupied,
        HealthGained,
        HealthLost,
        Draw,
        PlayCard,
        AddCardToHand,
        Discard,
        ChangeController,
        UsePower,
        Clobber,
        Unsilenced,
        TriggeredActivation,
        BreakStealth,
        AddCardToGraveyard,
        PropertyChanged,
        ExpireUnoccupiedAbilities,
        AddRangedAbilities,
        OwnerGlobal,
        AllyGlobal,
        OpponentGlobal,
        OpponentAllyGlobal,
        ExcludeSelf,
        /// <summary>
        /// Last sits at the end, so its value equals the number of members before it and can size
        /// per-trigger arrays.
        /// </summary>
        Last
    }
}
