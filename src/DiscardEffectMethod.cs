/*
 * How a discard effect picks its card: plain, random, or chosen by either side.
 */
namespace BrisaTec.Ccg
{
  public enum DiscardEffectMethod
  {
    Discard,
    Random,
    DiscarderChooses,
    DiscardeeChooses,
  }
}
