/*
 * Game event kinds for selecting or moving a card in hand.
 */
namespace BrisaTec.Ccg
{
  public enum GameEventType
  {
    HandCardSelect,
    HandCardMove,
  }
}
