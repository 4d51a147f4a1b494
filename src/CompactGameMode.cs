
/*
 * Short game mode codes Nil, CAi, CHu, RAi and RHu, with Nil as zero.
 */
namespace BrisaTec.Ccg
{
  public enum CompactGameMode
  {
    Nil,
    CAi,
    CHu,
    RAi,
    RHu,
  }
}
