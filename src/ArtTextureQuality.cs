
/*
 * Art texture quality levels; _Count is 2, the number of real levels before it.
 */
namespace BrisaTec.Ccg
{
  public enum ArtTextureQuality
  {
    Low,
    Default,

    _Count,
  }
}
