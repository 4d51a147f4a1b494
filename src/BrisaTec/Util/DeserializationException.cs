using System;

namespace BrisaTec.Util
{
	/// <summary>
	/// Saved or received data that could not be read back.
	/// </summary>
	public class DeserializationException : Exception
	{
		public enum Code
		{
			Unknown,
			ParseError,
			VersionError,
		}

		public Code ErrorCode { get; private set; }

		public DeserializationException(Code code, string message) : base(message)
		{
			ErrorCode = code;
		}
	}
}
