namespace BrisaTec.Ccg
{
  // Hack: these are to help us know what type of cohorts to place a card with during deck construction
  public enum AiStyle
  {
    /// <summary>
    /// None is 0, the value of an uninitialized style.
    /// </summary>
    None,
    Buff,
    Infuse,
    Debuff,
    Foul,
    Allfather,
    MassAttackBuff,
    MassBuff,
    Kolobok,
    UseMe,
    NoOccupy,
  }
}
