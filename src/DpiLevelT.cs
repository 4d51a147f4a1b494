/*
 * DPI setting levels: zero means disabled, followed by Standard and High.
 */
namespace BrisaTec.Ccg
{
  public enum DpiLevelT
  {
    Disabled = 0,
    Standard,
    High,
  }
}
