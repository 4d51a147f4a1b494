/*
 * Checksum options as combinable bits: IgnoreIid and ForceRecalculate, with None meaning neither.
 */
namespace BrisaTec.Ccg
{
  [System.Flags]
  public enum ChecksumFlags
  {
    None = 0,
    IgnoreIid = 0x00000001,
    ForceRecalculate = 0x00000002,
  }
}
