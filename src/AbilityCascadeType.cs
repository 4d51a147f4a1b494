/*
 * Cascade kinds: an ability cascade is either independent or has a prior dependency.
 */
namespace BrisaTec.Ccg
{
  public enum AbilityCascadeType
  {
    Independent,
    PriorDependency,
  }
}
