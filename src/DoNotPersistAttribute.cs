using System;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Json: the field is not written for persistence (Json.OptionFlags.Persistence).
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class DoNotPersistAttribute : Attribute
	{
	}
}
