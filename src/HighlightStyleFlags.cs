/*
 * Card highlight styles, one bit each so that several can combine in one value.
 */
namespace BrisaTec.Ccg
{
  [System.Flags]
  public enum HighlightStyleFlags
  {
    None = 0x00,
    Actionable = 0x01,
    Burning = 0x02,
    Casting = 0x04,
    Selected = 0x08,
    Targetable = 0x10,
    Targeted = 0x20
  };
}
