/*
 * Which stat a dynamic value refers to: none, attack or health.
 */
namespace BrisaTec.Ccg
{
  public enum DynamicValueType
  {
    None,

    Attack,
    Health,
  }
}
