namespace BrisaTec.Ccg
{
  /// <summary>
  /// Match types as the Eval language names them; each value is the game's MatchType, so
  /// MatchTypeNone compares equal to MatchType.
  /// </summary>
  public static class SCardMatch
  {
    public enum MatchType
    {
      None = Ccg.MatchType.None,
    }
  }
}
