using System;

namespace BrisaTec.Ccg
{
	public static class ArgumentNull
	{
		/// <summary>
		/// Throws ArgumentNullException naming paramName when value is null.
		/// </summary>
		public static void ThrowIf(object value, string paramName)
		{
			if (value == null)
			{
				throw new ArgumentNullException(paramName);
			}
		}
	}
}
