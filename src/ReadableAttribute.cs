using System;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Marks a type or field as readable text (a message or log may show it), MaxLen characters at
	/// most when set.
	/// </summary>
	public class ReadableAttribute : Attribute
	{
		public int MaxLen { get; set; }
	}
}
