/*
 * Left or right casting choice, plus the string key named after it for game action values.
 */
namespace BrisaTec.Ccg
{
  public enum CastingChoice
  {
    None,
    Left,
    Right,
  }

  public static class GameActionValueKeys
  {
    public const string CastingChoice = "CastingChoice";
  }
}
