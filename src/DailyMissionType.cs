/*
 * Daily mission tiers Breadcrumb, Daily and Elite, numbered zero to two.
 */
namespace BrisaTec.Ccg
{
  public enum DailyMissionType
  {
    Breadcrumb,
    Daily,
    Elite,
  }
}
