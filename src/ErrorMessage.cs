using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// The generic failure reply to a request; Error is a text key such as "NotSupported".
	/// </summary>
	public class ErrorMessage : NetMessage
	{
		public string Error;

		ErrorMessage() : base(EMessage.Error) { }

		public ErrorMessage(ulong token, string error)
			: base(EMessage.Error, token)
		{
			Error = error;
		}
	}

	/// <summary>
	/// The generic success reply to a request.
	/// </summary>
	public class SuccessMessage : NetMessage
	{
		SuccessMessage() : base(EMessage.Success) { }

		public SuccessMessage(ulong token)
			: base(EMessage.Success, token)
		{ }
	}
}
