/*
 * Zones a card can be in, with None as the zero default.
 */
namespace BrisaTec.Ccg
{
  public enum CardLocation
  {
    None,
    Hand,
    Graveyard,
    Library,
  }
}
