/*
 * Bit flags on a card; Phantom and Generated can combine, and None means neither is set.
 */
namespace BrisaTec.Ccg
{
  [System.Flags]
  public enum CardFlags
  {
    None = 0x00,
    Phantom = 0x01,
    Generated = 0x02,
  }
}
