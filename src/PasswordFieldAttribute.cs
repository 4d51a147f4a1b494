using System;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Json: the field is written masked ("*") unless Json.OptionFlags.DoNotMask is set.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class PasswordFieldAttribute : Attribute
	{
	}
}
