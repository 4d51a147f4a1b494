using System;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Inspector: the string field is edited in a multi-line text area.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class DisplayAsTextAreaAttribute : Attribute
	{
	}

	/// <summary>
	/// Inspector: the rotation field is edited as euler angles.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class EulerInspectorAttribute : Attribute
	{
	}

	/// <summary>
	/// The script's execution order relative to others (lower runs first).
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ScriptOrderAttribute : Attribute
	{
		public int Order { get; private set; }

		public ScriptOrderAttribute(int order)
		{
			Order = order;
		}
	}
}
