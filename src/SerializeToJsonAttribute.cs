using System;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Json: a non-public field that is written and read like a public one.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class SerializeToJsonAttribute : Attribute
	{
	}
}
