/*
 * Builds and evaluates trees of expression nodes, mostly over long values, where booleans are
 * encoded as 1 for true and 0 for false. Each node implements IEval or IEval<T> and evaluates its
 * children with the same SActivationContext passed by ref. Each node reports TriggerFlags and
 * TargetFlags, which it combines by bitwise OR from its children or gets from a base default. The
 * static Eval helpers read the non-public child fields A, B and Subexpression by name through
 * reflection, so WalkTree can visit a tree depth-first and Simplify can fold additions and
 * subtractions of constants. Node classes carry Unity's Preserve attribute, which keeps types from
 * being removed by the build's code stripping.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Sg = UnityEngine.Scripting;

namespace BrisaTec.Ccg {

  internal static class Eval {

    /// <summary>
    /// Visits nodes in pre-order: the visitor sees a node before its children, and for binary nodes
    /// the whole A subtree before B. For Subtract(Add(2, 3), 1) the order is Subtract, Add, 2, 3,
    /// 1. A node type that derives from none of the three checked bases, such as a constant,
    /// if-then-else, clamp, min or max, is visited but not descended into.
    /// </summary>
    public static void WalkTree(IEval eval, Action<IEval> visitor) {
      // A null root ends the call before the visitor is invoked.
      if (eval == null) {
        return;
      }
      
      visitor(eval);

      var evalType = eval.GetType();
      // A non-null result is the type on which the child fields are then looked up by name.
      var unaryType = Reflection.FindAncestorGenericType(evalType, typeof(EvalUnaryBase<,>));
      if (unaryType != null) {
        WalkTreeVisitField(eval, unaryType, "Subexpression", visitor);
        return;
      }

      var binaryType = Reflection.FindAncestorGenericType(evalType, typeof(EvalBinOpBase<>));
      if (binaryType != null) {
        WalkTreeVisitField(eval, binaryType, "A", visitor);
        WalkTreeVisitField(eval, binaryType, "B", visitor);
        return;
      }

      // Binary nodes with separately typed operands; every arithmetic and comparison node in this
      // file falls into this case.
      var binaryDifferentTypesType = Reflection.FindAncestorGenericType(evalType, typeof(EvalBinOpBase<,,>));
      if (binaryDifferentTypesType != null) {
        WalkTreeVisitField(eval, binaryDifferentTypesType, "A", visitor);
        WalkTreeVisitField(eval, binaryDifferentTypesType, "B", visitor);
      }
    }

    /// <summary>
    /// Reads one child by field name and walks it, so the names passed in must match the field
    /// declarations exactly; renaming A, B or Subexpression in the base classes breaks this lookup.
    /// </summary>
    private static void WalkTreeVisitField(IEval eval, Type evalType, string fieldName, Action<IEval> visitor) {
      // NonPublic is required because A, B and Subexpression are protected, not public.
      var fieldBindingFlags = BindingFlags.Instance | BindingFlags.NonPublic;
      var field = evalType.GetField(fieldName, fieldBindingFlags);
      if (XDebug.Verify(field != null)) {
        // The as-cast yields null for a child that is null or not an IEval, and such a child fails
        // the second check and is not walked.
        var value = field.GetValue(eval) as IEval;
        if (XDebug.Verify(value != null)) {
          WalkTree(value, visitor);
        }
      }
    }

    /// <summary>
    /// Only addition and subtraction are folded; any other node comes back as the same instance,
    /// with its children left as they were.
    /// </summary>
    public static IEval<long> Simplify(IEval<long> eval) {
      return SimplifyAddSubract(eval);
    }

    /// <summary>
    /// Simplifies both children first, then replaces the node with a constant when both simplified
    /// children are constants. Example: Subtract(Add(2, 3), 1) turns Add into Constant(5), keeps
    /// Constant(1), then folds to Constant(4). If a child changed but the pair is not all constant,
    /// a new node is built around the simplified children; if nothing changed, the original
    /// instance is returned.
    /// </summary>
    private static IEval<long> SimplifyAddSubract(IEval<long> eval) {
      // Starting from the input covers null, nodes of other types and subtrees with nothing to
      // fold.
      var retEval = eval;

      if (eval != null) {
        // At most one cast succeeds, since EvalAdd and EvalSubtract are sibling classes, so at
        // most one of the blocks below does any work.
        var add = eval as EvalAdd;
        var subtract = eval as EvalSubtract;

        if (add != null) {
          // A and B are protected on the binary base, so the non-public lookup on EvalAdd still
          // finds them; a child that is not an IEval<long> leaves the node unsimplified.
          var a = GetSubexpression(add, add.GetType(), "A") as IEval<long>;
          var b = GetSubexpression(add, add.GetType(), "B") as IEval<long>;
          if (a != null && b != null) {
            var aSimplified = SimplifyAddSubract(a);
            var bSimplified = SimplifyAddSubract(b);
            if (aSimplified is EvalConstant<long> cA && bSimplified is EvalConstant<long> cB) {
              // EvalConstant ignores its context, so a freshly constructed one is enough to read
              // the stored values.
              var context = new SActivationContext();
              retEval = new EvalConstant<long>(cA.Evaluate(ref context) + cB.Evaluate(ref context));
            } else if (a != aSimplified || b != bSimplified) {
              retEval = new EvalAdd(aSimplified, bSimplified);
            }
          }
        }
        
        if (subtract != null) {
          var a = GetSubexpression(subtract, subtract.GetType(), "A") as IEval<long>;
          var b = GetSubexpression(subtract, subtract.GetType(), "B") as IEval<long>;
          if (a != null && b != null) {

            var aSimplified = SimplifyAddSubract(a);
            var bSimplified = SimplifyAddSubract(b);
            // Operand order is kept: Constant(2) minus Constant(5) folds to Constant(-3).
            if (aSimplified is EvalConstant<long> cA && bSimplified is EvalConstant<long> cB) {
              var context = new SActivationContext();
              retEval = new EvalConstant<long>(cA.Evaluate(ref context) - cB.Evaluate(ref context));
            } else if (a != aSimplified || b != bSimplified) {
              retEval = new EvalSubtract(aSimplified, bSimplified);
            }
          }
        }
      }

      return retEval;
    }

    /// <summary>
    /// Returns null when the Verify check on the field lookup does not pass, and the as-cast also
    /// gives null for a value that is not an IEval.
    /// </summary>
    private static IEval GetSubexpression(IEval eval, Type evalType, string fieldName) {
      var fieldBindingFlags = BindingFlags.Instance | BindingFlags.NonPublic;
      var field = evalType.GetField(fieldName, fieldBindingFlags);
      if (XDebug.Verify(field != null)) {
        return field.GetValue(eval) as IEval;
      }

      return null;
    }
  }

  /// <summary>
  /// Base for leaf nodes: it reports no trigger or target flags unless a subclass overrides them.
  /// </summary>
  [Sg.PreserveAttribute]
  internal abstract class EvalBase : IEval {

    public abstract object EvaluateUntyped(ref SActivationContext context);
    public virtual TriggerSet TriggerFlags => TriggerSet.None;
    public virtual TargetFlagSet TargetFlags => TargetFlagPreset.None;
  }

  [Sg.PreserveAttribute]
  internal abstract class EvalBase<TResult> : EvalBase, IEval<TResult> {

    public abstract TResult Evaluate(ref SActivationContext context);
    /// <summary>
    /// Bridges the typed result to the untyped entry point; value results such as long are boxed
    /// here.
    /// </summary>
    public override object EvaluateUntyped(ref SActivationContext context) {
      return Evaluate(ref context);
    }
  }

  /// <summary>
  /// Unary base with one typed child whose flags it forwards unchanged. It does not derive from
  /// EvalBase, so it implements the untyped entry point itself; WalkTree finds the child under the
  /// field name Subexpression.
  /// </summary>
  [Sg.PreserveAttribute]
  internal abstract class EvalUnaryBase<TEval, TResult> : IEval<TResult> {
    
    [SerializeToJson]
    protected readonly IEval<TEval> Subexpression;
    
    public abstract TResult Evaluate(ref SActivationContext context);
    protected EvalUnaryBase(IEval<TEval> subexpression) { Subexpression = subexpression; }
    public virtual TriggerSet TriggerFlags => Subexpression.TriggerFlags;
    public virtual TargetFlagSet TargetFlags => Subexpression.TargetFlags;
    public object EvaluateUntyped(ref SActivationContext context) { return Evaluate(ref context); }
  }

  /// <summary>
  /// Binary base with untyped children; its flags are the union of both children's flags.
  /// </summary>
  [Sg.PreserveAttribute]
  internal abstract class EvalBinOpBase<TResult> : IEval<TResult> {

    [SerializeToJson]
    protected readonly IEval A, B;
    public abstract TResult Evaluate(ref SActivationContext context);
    protected EvalBinOpBase(IEval a, IEval b) { A = a; B = b; }
    public virtual TriggerSet TriggerFlags => A.TriggerFlags | B.TriggerFlags;
    public virtual TargetFlagSet TargetFlags => A.TargetFlags | B.TargetFlags;
    public object EvaluateUntyped(ref SActivationContext context) { return Evaluate(ref context); }
  }

  /// <summary>
  /// Binary base with separately typed children, from which every arithmetic and comparison node
  /// below derives. WalkTree and the simplifier look up A and B by these exact names.
  /// </summary>
  [Sg.PreserveAttribute]
  internal abstract class EvalBinOpBase<TA, TB, TResult> : IEval<TResult> {
    
    [SerializeToJson]
    protected readonly IEval<TA> A;
    [SerializeToJson]
    protected readonly IEval<TB> B;

    public abstract TResult Evaluate(ref SActivationContext context);
    protected EvalBinOpBase(IEval<TA> a, IEval<TB> b) { A = a; B = b; }
    public virtual TriggerSet TriggerFlags => A.TriggerFlags | B.TriggerFlags;
    public virtual TargetFlagSet TargetFlags => A.TargetFlags | B.TargetFlags;
    public object EvaluateUntyped(ref SActivationContext context) { return Evaluate(ref context); }
  }

  /// <summary>
  /// Leaf that returns its stored value whatever the context; the simplifier creates these when it
  /// folds.
  /// </summary>
  [Sg.PreserveAttribute]
  internal class EvalConstant<T> : EvalBase<T> {
    [SerializeToJson]
    private readonly T Value;
    /// <summary>
    /// Leaves Value at default(T), which is 0 for long and null for string.
    /// </summary>
    public EvalConstant() { }
    public EvalConstant(T value) { Value = value; }
    public override T Evaluate(ref SActivationContext context) { return Value; }
  }

  [Sg.PreserveAttribute]
  internal class EvalAdd : EvalBinOpBase<long, long, long> {
    /// <summary>
    /// Like the other private parameterless constructors below, this one leaves both children null.
    /// </summary>
    private EvalAdd() : base(null, null) { }
    public EvalAdd(IEval<long> a, IEval<long> b) : base(a, b) { }
    public override long Evaluate(ref SActivationContext context) { return A.Evaluate(ref context) + B.Evaluate(ref context); }
  }

  [Sg.PreserveAttribute]
  internal class EvalSubtract : EvalBinOpBase<long, long, long> {
    private EvalSubtract() : base(null, null) { }
    public EvalSubtract(IEval<long> a, IEval<long> b) : base(a, b) { }
    public override long Evaluate(ref SActivationContext context) { return A.Evaluate(ref context) - B.Evaluate(ref context); }
  }

  [Sg.PreserveAttribute]
  internal class EvalMultiply : EvalBinOpBase<long, long, long> {
    private EvalMultiply() : base(null, null) { }
    public EvalMultiply(IEval<long> a, IEval<long> b) : base(a, b) { }
    public override long Evaluate(ref SActivationContext context) { return A.Evaluate(ref context) * B.Evaluate(ref context); }
  }

  [Sg.PreserveAttribute]
  internal class EvalDivide : EvalBinOpBase<long, long, long> {
    
    private EvalDivide() : base(null, null) { }
    public EvalDivide(IEval<long> a, IEval<long> b) : base(a, b) { }

    /// <summary>
    /// Both operands are evaluated before the zero check, and when the check does not pass the node
    /// yields 0. Integer division truncates toward zero, so -7 / 2 gives -3.
    /// </summary>
    public override long Evaluate(ref SActivationContext context) {
      var a = A.Evaluate(ref context);
      var b = B.Evaluate(ref context);
      if (XDebug.Verify(b != 0, "Dividing {0} by 0", a)) {
        return a / b;
      }

      return 0;
    }
  }

  [Sg.PreserveAttribute]
  internal class EvalModulo : EvalBinOpBase<long, long, long> {
    
    private EvalModulo() : base(null, null) { }
    public EvalModulo(IEval<long> a, IEval<long> b) : base(a, b) { }

    /// <summary>
    /// The remainder takes the sign of the dividend: -7 % 3 gives -1 and 7 % -3 gives 1. A zero
    /// divisor yields 0 in the same way as in division.
    /// </summary>
    public override long Evaluate(ref SActivationContext context) {
      var a = A.Evaluate(ref context);
      var b = B.Evaluate(ref context);
      if (XDebug.Verify(b != 0, "Modulo {0} by 0", a)) {
        return a % b;
      }

      return 0;
    }
  }

  /// <summary>
  /// Comparison nodes return 1 or 0, so they can feed IfThenElse, Not and the boolean nodes, which
  /// treat any nonzero value as true.
  /// </summary>
  [Sg.PreserveAttribute]
  internal class EvalEqualsEquals : EvalBinOpBase<long, long, long> {
    private EvalEqualsEquals() : base(null, null) { }
    public EvalEqualsEquals(IEval<long> a, IEval<long> b) : base(a, b) { }
    public static IEval Create(IEval<long> a, IEval<long> b) { return new EvalEqualsEquals(a,b); }
    public override long Evaluate(ref SActivationContext context) { return A.Evaluate(ref context) == B.Evaluate(ref context) ? 1 : 0; }
  }

  /// <summary>
  /// String == compares contents, so two separate instances holding the same characters are equal,
  /// and two nulls are equal as well.
  /// </summary>
  [Sg.PreserveAttribute]
  internal class EvalEqualsEqualsString : EvalBinOpBase<string, string, long> {
    private EvalEqualsEqualsString() : base(null, null) { }
    public EvalEqualsEqualsString(IEval<string> a, IEval<string> b) : base(a, b) { }
    public static IEval Create(IEval<string> a, IEval<string> b) { return new EvalEqualsEqualsString(a,b); }
    public override long Evaluate(ref SActivationContext context) { return A.Evaluate(ref context) == B.Evaluate(ref context) ? 1 : 0; }
  }

  /// <summary>
  /// The operands are typed as the ISEntity interface, so == compares object references, not entity
  /// contents.
  /// </summary>
  [Sg.PreserveAttribute]
  internal class EvalEqualsEqualsSEntity : EvalBinOpBase<ISEntity, ISEntity, long> {
    private EvalEqualsEqualsSEntity() : base(null, null) { }
    public EvalEqualsEqualsSEntity(IEval<ISEntity> a, IEval<ISEntity> b) : base(a, b) { }
    public static IEval Create(IEval<ISEntity> a, IEval<ISEntity> b) { return new EvalEqualsEqualsSEntity(a,b); }
    public override long Evaluate(ref SActivationContext context) { return A.Evaluate(ref context) == B.Evaluate(ref context) ? 1 : 0; }
  }

  [Sg.PreserveAttribute]
  internal class EvalNotEquals : EvalBinOpBase<long, long, long> {
    private EvalNotEquals() : base(null, null) { }
    public EvalNotEquals(IEval<long> a, IEval<long> b) : base(a, b) { }
    public static IEval Create(IEval<long> a, IEval<long> b) { return new EvalNotEquals(a,b); }
    public override long Evaluate(ref SActivationContext context) { return A.Evaluate(ref context) != B.Evaluate(ref context) ? 1 : 0; }
  }

  [Sg.PreserveAttribute]
  internal class EvalNotEqualsString : EvalBinOpBase<string, string, long> {
    private EvalNotEqualsString() : base(null, null) { }
    public EvalNotEqualsString(IEval<string> a, IEval<string> b) : base(a, b) { }
    public static IEval Create(IEval<string> a, IEval<string> b) { return new EvalNotEqualsString(a,b); }
    public override long Evaluate(ref SActivationContext context) { return A.Evaluate(ref context) != B.Evaluate(ref context) ? 1 : 0; }
  }

  [Sg.PreserveAttribute]
  internal class EvalNotEqualsSEntity : EvalBinOpBase<ISEntity, ISEntity, long> {
    private EvalNotEqualsSEntity() : base(null, null) { }
    public EvalNotEqualsSEntity(IEval<ISEntity> a, IEval<ISEntity> b) : base(a, b) { }
    public static IEval Create(IEval<ISEntity> a, IEval<ISEntity> b) { return new EvalNotEqualsSEntity(a,b); }
    public override long Evaluate(ref SActivationContext context) { return A.Evaluate(ref context) != B.Evaluate(ref context) ? 1 : 0; }
  }

  [Sg.PreserveAttribute]
  internal class EvalLessThan : EvalBinOpBase<long, long, long> {
    private EvalLessThan() : base(null, null) { }
    public EvalLessThan(IEval<long> a, IEval<long> b) : base(a, b) { }
    public override long Evaluate(ref SActivationContext context) { return A.Evaluate(ref context) < B.Evaluate(ref context) ? 1 : 0; }
  }

  [Sg.PreserveAttribute]
  internal class EvalLessThanEquals : EvalBinOpBase<long, long, long> {
    private EvalLessThanEquals() : base(null, null) { }
    public EvalLessThanEquals(IEval<long> a, IEval<long> b) : base(a, b) { }
    public override long Evaluate(ref SActivationContext context) { return A.Evaluate(ref context) <= B.Evaluate(ref context) ? 1 : 0; }
  }

  [Sg.PreserveAttribute]
  internal class EvalGreaterThan : EvalBinOpBase<long, long, long> {
    private EvalGreaterThan() : base(null, null) { }
    public EvalGreaterThan(IEval<long> a, IEval<long> b) : base(a, b) { }
    public override long Evaluate(ref SActivationContext context) { return A.Evaluate(ref context) > B.Evaluate(ref context) ? 1 : 0; }
  }

  [Sg.PreserveAttribute]
  internal class EvalGreaterThanEquals : EvalBinOpBase<long, long, long> {
    private EvalGreaterThanEquals() : base(null, null) { }
    public EvalGreaterThanEquals(IEval<long> a, IEval<long> b) : base(a, b) { }
    public override long Evaluate(ref SActivationContext context) { return A.Evaluate(ref context) >= B.Evaluate(ref context) ? 1 : 0; }
  }

  /// <summary>
  /// || short-circuits: when A is nonzero, B is not evaluated, so any side effect in B, such as a
  /// draw from the game's rng, is skipped. For A = 3 the result is 1 without reading B.
  /// </summary>
  [Sg.PreserveAttribute]
  internal class EvalBoolOr : EvalBinOpBase<long, long, long> {
    private EvalBoolOr() :base(null, null) { }
    public EvalBoolOr(IEval<long> a, IEval<long> b) : base(a, b) { }
    public override long Evaluate(ref SActivationContext context) { return A.Evaluate(ref context) != 0 || B.Evaluate(ref context) != 0 ? 1 : 0; }
  }

  /// <summary>
  /// &amp;&amp; skips B when A is 0; otherwise the result is 1 only if both are nonzero, so 2 and
  /// -1 give 1.
  /// </summary>
  [Sg.PreserveAttribute]
  internal class EvalBoolAnd : EvalBinOpBase<long, long, long> {
    private EvalBoolAnd() : base(null, null) { }
    public EvalBoolAnd(IEval<long> a, IEval<long> b) : base(a, b) { }
    public override long Evaluate(ref SActivationContext context) { return A.Evaluate(ref context) != 0 && B.Evaluate(ref context) != 0 ? 1 : 0; }
  }

  /// <summary>
  /// Evaluates only the branch the condition selects, yet its flags combine the condition and both
  /// branches. Any nonzero condition, including a negative one, picks A.
  /// </summary>
  [Sg.PreserveAttribute]
  internal class EvalIfThenElse<TResult> : IEval<TResult> {

    [SerializeToJson]
    private readonly IEval<long> Condition;
    [SerializeToJson]
    private readonly IEval<TResult> A;
    [SerializeToJson]
    private readonly IEval<TResult> B;

    /// <summary>
    /// Leaves all three children null.
    /// </summary>
    public EvalIfThenElse() { }
    public EvalIfThenElse(IEval<long> condition, IEval<TResult> a, IEval<TResult> b) { Condition = condition; A = a; B = b; }

    public TriggerSet TriggerFlags => Condition.TriggerFlags | A.TriggerFlags | B.TriggerFlags;
    public TargetFlagSet TargetFlags => Condition.TargetFlags | A.TargetFlags | B.TargetFlags;

    public TResult Evaluate(ref SActivationContext context) {
      if (Condition.Evaluate(ref context) != 0) {
        return A.Evaluate(ref context);
      } else {
        return B.Evaluate(ref context);
      }
    }

    public object EvaluateUntyped(ref SActivationContext context) { return Evaluate(ref context); }
  }

  /// <summary>
  /// Evaluates Value, Min and Max in that order, then passes them to XMath.Clamp.
  /// </summary>
  [Sg.PreserveAttribute]
  internal class EvalClamp : IEval<long> {

    [SerializeToJson]
    private readonly IEval<long> Value;
    [SerializeToJson]
    private readonly IEval<long> Min;
    [SerializeToJson]
    private readonly IEval<long> Max;

    private EvalClamp() { }
    public EvalClamp(IEval<long> value, IEval<long> min, IEval<long> max) { Value = value; Min = min; Max = max; }
    public TriggerSet TriggerFlags => Value.TriggerFlags | Min.TriggerFlags | Max.TriggerFlags;
    public TargetFlagSet TargetFlags => Value.TargetFlags | Min.TargetFlags | Max.TargetFlags;
    public long Evaluate(ref SActivationContext context) { return XMath.Clamp(Value.Evaluate(ref context), Min.Evaluate(ref context), Max.Evaluate(ref context)); }
    public object EvaluateUntyped(ref SActivationContext context) { return Evaluate(ref context); }
  }
  
  /// <summary>
  /// In a preview game it returns the stored Preview value without evaluating Min or Max. Otherwise
  /// it draws from context.sgame.rng, so each evaluation advances that shared generator, and the
  /// order in which random nodes are evaluated affects later draws.
  /// </summary>
  [Sg.PreserveAttribute]
  internal class EvalRandomInt : IEval<long> {

    [SerializeToJson]
    private readonly IEval<long> Min;
    [SerializeToJson]
    private readonly IEval<long> Max;
    [SerializeToJson]
    private readonly long Preview;

    private EvalRandomInt() { }
    public EvalRandomInt(IEval<long> min, IEval<long> max, long preview) { Min = min; Max = max; Preview = preview; }
    public TriggerSet TriggerFlags => Min.TriggerFlags | Max.TriggerFlags;
    public TargetFlagSet TargetFlags => Min.TargetFlags | Max.TargetFlags;
    public long Evaluate(ref SActivationContext context) {

      if (context.sgame != null && context.sgame.IsPreview) {
        return Preview;
      } else {
        var min = Min.Evaluate(ref context);
        var max = Max.Evaluate(ref context);
        return context.sgame.rng.GenerateLong(min, max);
      }
    }

    public object EvaluateUntyped(ref SActivationContext context) { return Evaluate(ref context); }
  }
  
  /// <summary>
  /// Creates a new clock-seeded generator on every evaluation and never reads context.sgame.rng, so
  /// these draws leave the game's random sequence unchanged.
  /// </summary>
  [Sg.PreserveAttribute]
  internal class EvalVisualRandomInt : IEval<long> {

    [SerializeToJson]
    private readonly IEval<long> Min;
    [SerializeToJson]
    private readonly IEval<long> Max;

    private EvalVisualRandomInt() { }
    public EvalVisualRandomInt(IEval<long> min, IEval<long> max) { Min = min; Max = max; }
    public TriggerSet TriggerFlags => Min.TriggerFlags | Max.TriggerFlags;
    public TargetFlagSet TargetFlags => Min.TargetFlags | Max.TargetFlags;
    public long Evaluate(ref SActivationContext context) {
      var min = Min.Evaluate(ref context);
      var max = Max.Evaluate(ref context);
      var rng = new Rng(Rng.GetClockSeed()); // The visuals need a "random" RNG
      return rng.GenerateLong(min, max);
    }

    public object EvaluateUntyped(ref SActivationContext context) { return Evaluate(ref context); }
  }
  
  [Sg.PreserveAttribute]
  internal class EvalUnaryMinus : EvalUnaryBase<long, long> {
    private EvalUnaryMinus() : this(null) { }
    public EvalUnaryMinus(IEval<long> subexpression) : base(subexpression) { }
    public override long Evaluate(ref SActivationContext context) { return -Subexpression.Evaluate(ref context); }
  }

  /// <summary>
  /// Maps 0 to 1 and any nonzero value, such as 5 or -2, to 0.
  /// </summary>
  [Sg.PreserveAttribute]
  internal class EvalNot : EvalUnaryBase<long, long> {
    private EvalNot() : this(null) { }
    public EvalNot(IEval<long> subexpression) : base(subexpression) { }
    public override long Evaluate(ref SActivationContext context) { return (Subexpression.Evaluate(ref context) == 0) ? 1 : 0; }
  }

  /// <summary>
  /// Left fold: starts from Subexpression0's value and combines each further child in array order
  /// through Aggregate. For EvalMin with 7 and then [3, 9]: min(7, 3) = 3, then min(3, 9) = 3. With
  /// no further children the result is Subexpression0's value alone.
  /// </summary>
  [Sg.PreserveAttribute]
  internal abstract class EvalReduceBase<TBase, TParam> : IEval<TBase> {

    [SerializeToJson]
    private readonly IEval<TBase> Subexpression0;
    [SerializeToJson]
    private readonly IEval<TParam>[] Subexpressions;

    protected abstract TBase Aggregate(TBase b, TParam param);
    /// <summary>
    /// Like the untyped base, a null list becomes empty, so the parameterless EvalMin and EvalMax
    /// constructors succeed.
    /// </summary>
    public EvalReduceBase(IEval<TBase> subexpression0, IEnumerable<IEval<TParam>> subexpressions) {
      Subexpression0 = subexpression0;
      // ToArray copies the sequence once, so later evaluations do not enumerate the caller's
      // collection again.
      Subexpressions = subexpressions != null ? subexpressions.ToArray() : new IEval<TParam>[0];
    }

    /// <summary>
    /// The flags are the OR of the first child and every further child.
    /// </summary>
    public TriggerSet TriggerFlags {
      get {
        var retVal = Subexpression0.TriggerFlags;
        foreach (var ev in Subexpressions) {
          retVal |= ev.TriggerFlags;
        }
        return retVal;
      }
    }

    public TargetFlagSet TargetFlags {
      get {
        var retVal = Subexpression0.TargetFlags;
        foreach (var ev in Subexpressions) {
          retVal |= ev.TargetFlags;
        }
        return retVal;
      }
    }

    public TBase Evaluate(ref SActivationContext context) {
      var result = Subexpression0.Evaluate(ref context);
      foreach (var item in Subexpressions) {
        result = Aggregate(result, item.Evaluate(ref context));
      };
      return result;
    }

    public object EvaluateUntyped(ref SActivationContext context) { return Evaluate(ref context); }
  }
  
  /// <summary>
  /// Untyped counterpart that works on boxed objects through EvaluateUntyped, so a subclass's
  /// Aggregate receives and returns object.
  /// </summary>
  [Sg.PreserveAttribute]
  internal abstract class EvalReduceBase : IEval {

    [SerializeToJson]
    private readonly IEval Subexpression0;
    [SerializeToJson]
    private readonly IEval[] Subexpressions;

    protected abstract object Aggregate(object b, object param);
    public EvalReduceBase(IEval subexpression0, IEnumerable<IEval> subexpressions) {
      Subexpression0 = subexpression0;
      Subexpressions = subexpressions != null ? subexpressions.ToArray() : new IEval[0];
    }

    public TriggerSet TriggerFlags {
      get {
        var retVal = Subexpression0.TriggerFlags;
        foreach (var ev in Subexpressions) {
          retVal |= ev.TriggerFlags;
        }
        return retVal;
      }
    }

    public TargetFlagSet TargetFlags {
      get {
        var retVal = Subexpression0.TargetFlags;
        foreach (var ev in Subexpressions) {
          retVal |= ev.TargetFlags;
        }
        return retVal;
      }
    }

    public object EvaluateUntyped(ref SActivationContext context) {
      var result = Subexpression0.EvaluateUntyped(ref context);
      foreach (var item in Subexpressions) {
        result = Aggregate(result, item.EvaluateUntyped(ref context));
      };
      return result;
    }
  }

  /// <summary>
  /// Smallest value among all children; with 4, -2 and 8 the result is -2.
  /// </summary>
  [Sg.PreserveAttribute]
  internal class EvalMin : EvalReduceBase<long, long> {
    private EvalMin() : this(null, null) { }
    public EvalMin(IEval<long> subexpression0, IEnumerable<IEval<long>> subexpressions) : base(subexpression0, subexpressions) { }
    protected override long Aggregate(long b, long param) { return Math.Min(b, param); }
  }

  /// <summary>
  /// Largest value among all children; with 4, -2 and 8 the result is 8.
  /// </summary>
  [Sg.PreserveAttribute]
  internal class EvalMax : EvalReduceBase<long, long> {
    private EvalMax() : this(null, null) { }
    public EvalMax(IEval<long> subexpression0, IEnumerable<IEval<long>> subexpressions) : base(subexpression0, subexpressions) { }
    protected override long Aggregate(long b, long param) { return Math.Max(b, param); }
  }
}
