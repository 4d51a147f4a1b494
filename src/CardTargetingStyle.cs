/*
 * How a card targets: none, a controller, a card in hand, or a card in the graveyard.
 */
namespace BrisaTec.Ccg
{
  public enum CardTargetingStyle
  {
    None,
    TargetingController,
    CardInHand,
    CardInGraveyard,
  }
}
