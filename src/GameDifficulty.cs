/*
 * Game difficulty, with None as zero, then Easy and Hard.
 */
namespace BrisaTec.Ccg
{
  public enum GameDifficulty
  {
    None,
    Easy,
    Hard
  }
}
