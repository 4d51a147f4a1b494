/*
 * Extension helpers over collections of targets: one joins their debug names with ", ", and the
 * others map entity arrays one-to-one into target arrays.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	internal static class ActionTargetsExtensions
	{
		public static string GetNames(this IEnumerable<ActionTarget> targets, SGame sgame)
		{
			List<string> list = new List<string>();
			foreach (ActionTarget target in targets)
			{
				// An entry whose kind GetName does not handle comes back null, and string.Join
				// writes it as an empty string.
				list.Add(target.GetName(sgame));
			}
			return string.Join(", ", list.ToArray());
		}

		/// <summary>
		/// Unlike the enumerable version on ActionTarget, these keep the array length exactly,
		/// skipping no null elements and substituting None for nothing. An empty input gives an
		/// empty output.
		/// </summary>
		public static ActionTarget[] BuildActionTargets(this ISEntity[] entities)
		{
			ActionTarget[] array = new ActionTarget[entities.Length];
			for (int i = 0; i < entities.Length; i++)
			{
				array[i] = entities[i].BuildActionTarget();
			}
			return array;
		}

		public static ActionTarget[] BuildActionTargets(this IEntity[] entities)
		{
			ActionTarget[] array = new ActionTarget[entities.Length];
			for (int i = 0; i < entities.Length; i++)
			{
				array[i] = entities[i].BuildActionTarget();
			}
			return array;
		}
	}
}
