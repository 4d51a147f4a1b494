namespace BrisaTec.Ccg
{
	/// <summary>
	/// Eval expressions in game scripts: parsed once when the script is initialized, evaluated
	/// against the event's activation context.
	/// </summary>
	public static class GameScriptEval
	{
		/// <summary>
		/// False, with a warning, when the expression does not parse; eval is then null.
		/// </summary>
		public static bool ParseOrLog<T>(string expression, out IEval<T> eval)
		{
			if (!EvalParser.TryParse(expression, out eval, out string error))
			{
				XDebug.LogWarning("Failed to parse game script eval: {0}: {1}", expression, error);
				eval = null;
				return false;
			}
			return true;
		}

		public static T Evaluate<T>(IEval<T> eval, ref GameScriptContext context)
		{
			SActivationContext activationContext = context.SActivationContext;
			return eval.Evaluate(ref activationContext);
		}
	}
}
