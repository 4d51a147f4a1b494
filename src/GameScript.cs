/*
 * Checks whether a script's condition context applies to a match type. The context is a
 * '|'-separated list of mode names. A null or empty context matches every mode, and names that are
 * not recognised are skipped.
 */
using System;

namespace BrisaTec.Ccg
{
	public class GameScript
	{
		public static bool MatchesConditionContext(MatchType matchType, string conditionContext)
		{
			// primarily used for Brawl scripts which will have conditionContext equal to "Brawl"
			if (!String.IsNullOrEmpty(conditionContext))
			{
				// Conditions are checked in order. For example, "Versus|Ranked" matches a Ranked
				// game when the second entry is reached.
				string[] conditions = conditionContext.Split(new[] { '|' });
				foreach (string condition in conditions)
				{
					// matches in all game modes except practice and puzzle
					if (condition.Equals("AnyGameMode"))
					{
						// AnyGameMode gives its answer immediately, so later entries are never
						// checked. For example, "AnyGameMode|Practice" is false for a Practice
						// game.
						return matchType != MatchType.Practice && matchType != MatchType.Puzzle;
					}

					if (condition.Equals("Versus"))
					{
						if (matchType == MatchType.Versus)
						{
							return true;
						}
					}

					if (condition.Equals("Practice"))
					{
						if (matchType == MatchType.Practice)
						{
							return true;
						}
					}

					if (condition.Equals("Brawl"))
					{
						if (matchType == MatchType.Brawl)
						{
							return true;
						}
					}

					if (condition.Equals("Gauntlet"))
					{
						if (matchType == MatchType.Gauntlet)
						{
							return true;
						}
					}

					if (condition.Equals("Arena"))
					{
						if (matchType == MatchType.Arena)
						{
							return true;
						}
					}

					if (condition.Equals("Ranked"))
					{
						if (matchType == MatchType.Ranked)
						{
							return true;
						}
					}

					if (condition.Equals("2v2"))
					{
						if (matchType == MatchType.TwoHG)
						{
							return true;
						}
					}
				}

				return false;
			}

			return true;
		}
	}

	internal class GameScriptException : Exception
	{
		public GameScriptException(string message) : base(message) { }

		public GameScriptException(string message, Exception innerException) : base(message, innerException) { }
	}
}
