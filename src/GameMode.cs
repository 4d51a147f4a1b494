/*
 * Game modes with fixed values: FreeForAll is 0 and TwoHeadedGiant is 1.
 */
namespace BrisaTec.Ccg
{
  public enum GameMode
  {
    FreeForAll = 0,
    TwoHeadedGiant = 1,
  }
}
