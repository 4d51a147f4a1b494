/*
 * Condition backed by a numeric expression. It is built either from source text, parsed in
 * Initialize, or from an already parsed expression, which skips parsing. A failed parse is logged
 * as a warning.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class GameScriptConditionEval : IGameScriptCondition
	{
		public string Eval;
		public IEval<long> EvalParsed;

		private GameScriptConditionEval() { }

		public GameScriptConditionEval( string evalStr)
		{
			Eval = evalStr;
		}

		public GameScriptConditionEval(IEval<long> eval)
		{
			EvalParsed = eval;
		}

		public void Initialize(GameScriptTrigger trigger)
		{
			string error;
			if (EvalParsed == null && !EvalParser.TryParse(Eval, out EvalParsed, out error))
			{
				XDebug.LogWarning("Failed to parse game script eval condition: {0}: {1}", Eval, error);
			}
		}

		public bool Evaluate(ref GameScriptContext context)
		{
			// A null parsed expression gives false; otherwise any nonzero result is true, so -3
			// counts as true and 0 as false.
			return EvalParsed != null && GameScriptEval.Evaluate(EvalParsed, ref context) != 0;
		}
	}
}
