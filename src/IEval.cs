/*
 * Evaluation contract that takes a context by reference; the generic form is covariant in its
 * result type.
 */
namespace BrisaTec.Ccg
{
  public interface IEval
  {
    TriggerSet TriggerFlags { get; }
    TargetFlagSet TargetFlags { get; }
    object EvaluateUntyped(ref SActivationContext context);
  }

  public interface IEval<out TResult> : IEval
  {
    TResult Evaluate(ref SActivationContext context);
  }
}
