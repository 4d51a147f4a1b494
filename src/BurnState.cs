/*
 * Burn availability of a card: available, already burned, or unburnable.
 */
namespace BrisaTec.Ccg
{
  public enum BurnState
  {
    Available,
    Burned,
    Unburnable,
  }
}
