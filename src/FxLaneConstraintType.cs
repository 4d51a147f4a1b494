/*
 * The lane an effect is constrained to: left, middle or right.
 */
namespace BrisaTec.Ccg
{
  public enum FxLaneConstraintType
  {
    Left,
    Middle,
    Right
  }
}
