/*
 * Card back layers: Background and Trim, numbered zero and one.
 */
namespace BrisaTec.Ccg
{
  public enum CardbackType
  {
    Background,
    Trim,
  }
}
