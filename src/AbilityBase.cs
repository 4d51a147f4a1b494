
/*
 * Card effect flags and the flags that describe how an ability activation turned out; activation
 * results combine these bits, and DefaultFailed groups several failure flags.
 */
namespace BrisaTec.Ccg
{
  [System.Flags]
  public enum CardEffectFlag
  {
    Defender,
    Immobile,
    FirstStrike,
    DoubleStrike,
    Overrun,
    Haste,
    Backline,
    Agile,
    DeathTouch,
    Piercing,
    LifeSteal,
    LifeLink,
    Invulnerable,
    Warded,
    Teleport,
    Silenced,
    Stun,
    ZeroPower,
    Scarred,
    DefenderDoesntStrike,
    TridentAttack,
    BanishOnKilled,
    CannotAttack,
    HandRevealed,
    Pawn,
    Swift,
    DoubleDamageVsMinions,
    Flare,
    AllowEnchantmentClobber,
    CastingCostNoGems,
    StackingArtifact,
    Unsilenceable,
    Stealth,
    CastingCostNoMana,
  }

  [System.Flags]
  public enum ActivationResultType
  {
    NoTargets = 0x01, // X
    Success = 0x02, // √
    Warded = 0x04, // X
    Invulnerable = 0x08, // X
    Blocked = 0x10, // X
    Zero = 0x20, // X
    Fizzled = 0x40, // X
    HasStealth = 0x80, // O
    IsAbilityRevealedToLocalPlayer = 1 << 27,
    GameOver = 1 << 28, // O
    CantTarget = 1 << 29,
    Destroyed = 0x40000000, // O
    /// <summary>
    /// 1 &lt;&lt; 31 sets the sign bit, so Error equals int.MinValue and any result holding it is a
    /// negative int.
    /// </summary>
    Error = 1 << 31, // X
    /// <summary>
    /// DefaultFailed is 0x80000000 | 0x40000000 | 0x40, so a result ANDed with it is nonzero if any
    /// of those three flags is set.
    /// </summary>
    DefaultFailed = Error | Destroyed | Fizzled,
  }
}
