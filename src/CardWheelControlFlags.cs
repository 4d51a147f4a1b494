/*
 * Card wheel button flags, one bit each so that several can combine in one value, and the kinds of
 * selection change.
 */
namespace BrisaTec.Ccg
{
  [System.Flags]
  public enum CardWheelControlFlags
  {
    None = 0x00,
    Ok = 0x01,
    Cancel = 0x02,
    Custom0 = 0x04,
    Custom1 = 0x08,
    Custom2 = 0x10,
    HardClose = 0x20,
  }

  public enum CardWheelSelectionChangedType
  {
    Add,
    Remove,
    Reset,
  }
}
