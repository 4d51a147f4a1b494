namespace BrisaTec.Util
{
	/// <summary>
	/// The outcome of an operation: success, or an error (whose ErrorMsg is a localization key or a
	/// description).
	/// </summary>
	public class XResult
	{
		public static readonly XResult SuccessInstance = new XResult(null);

		public XResultError Error { get; private set; }

		public bool Success { get { return Error == null; } }
		public bool IsFaulted { get { return Error != null; } }

		protected XResult(XResultError error)
		{
			Error = error;
		}

		public static XResult FromError(XResultError error)
		{
			return new XResult(error);
		}

		public static XResult FromError(string errorMsg)
		{
			return new XResult(new XResultError(errorMsg));
		}

		public static XResult<T> FromResult<T>(T result)
		{
			return new XResult<T>(result, null);
		}

		public override string ToString()
		{
			return Success ? "Success" : Error.ToString();
		}
	}

	/// <summary>
	/// An XResult that carries a value on success.
	/// </summary>
	public class XResult<T> : XResult
	{
		public T Result { get; private set; }

		internal XResult(T result, XResultError error) : base(error)
		{
			Result = result;
		}

		public new static XResult<T> FromError(XResultError error)
		{
			return new XResult<T>(default(T), error);
		}

		public new static XResult<T> FromError(string errorMsg)
		{
			return new XResult<T>(default(T), new XResultError(errorMsg));
		}
	}
}
