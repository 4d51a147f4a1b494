/*
 * Deck formats with fixed values: Constructed is 0 and Draft is 1.
 */
namespace BrisaTec.Ccg
{
  public enum DeckType
  {
    Constructed = 0,
    Draft = 1,
  }
}
