/*
 * Card operations MakeEss, MakeWild, Upgrade and Unmake, numbered from zero.
 */
namespace BrisaTec.Ccg
{
  public enum CardOp
  {
    MakeEss,
    MakeWild,
    Upgrade,
    Unmake,
  }
}
