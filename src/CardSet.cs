/*
 * Card set identifiers, with Core as the zero default value.
 */
namespace BrisaTec.Ccg
{
  public enum CardSet
  {
    Core,
    Test,
  }
}
