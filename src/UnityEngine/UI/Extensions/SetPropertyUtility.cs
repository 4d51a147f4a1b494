/*
 * Helpers that assign a new value through a ref only when it differs from the current one. They
 * return true when the value changed and false otherwise.
 */
namespace UnityEngine.UI.Extensions
{
	/// <summary>
	/// Because some components rely on unities general set property can't (and?) we need this.
	/// </summary>
	internal static class SetPropertyUtility
	{
		public static bool SetColor(ref Color currentValue, Color newValue)
		{
			// Channels are compared exactly, so any float difference in any channel counts as a
			// change.
			if (currentValue.r == newValue.r && currentValue.g == newValue.g && currentValue.b == newValue.b && currentValue.a == newValue.a)
				return false;

			currentValue = newValue;
			return true;
		}

		public static bool SetStruct<T>(ref T currentValue, T newValue) where T : struct
		{
			if (currentValue.Equals(newValue))
				return false;

			currentValue = newValue;
			return true;
		}

		public static bool SetClass<T>(ref T currentValue, T newValue) where T : class
		{
			// Two nulls count as equal, and a null current value with a non-null new value is a
			// change. Otherwise the current value's Equals decides.
			if ((currentValue == null && newValue == null) || (currentValue != null && currentValue.Equals(newValue)))
				return false;

			currentValue = newValue;
			return true;
		}
	}
}
