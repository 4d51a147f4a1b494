namespace BrisaTec.Util
{
	public class XResultError
	{
		public string ErrorMsg { get; private set; }

		public XResultError(string errorMsg)
		{
			ErrorMsg = errorMsg;
		}

		public override string ToString()
		{
			return ErrorMsg;
		}
	}

	/// <summary>
	/// An http request answered with a status code other than success.
	/// </summary>
	public class XResultErrorHttp : XResultError
	{
		public int StatusCode { get; private set; }

		public XResultErrorHttp(int statusCode) : base("NetworkErrorHttp")
		{
			StatusCode = statusCode;
		}

		public override string ToString()
		{
			return string.Format("{0} {1}", ErrorMsg, StatusCode);
		}
	}

	/// <summary>
	/// A required argument was null.
	/// </summary>
	public class XResultErrorArgumentNull : XResultError
	{
		public string ParamName { get; private set; }

		public XResultErrorArgumentNull(string paramName) : base("ArgumentNull")
		{
			ParamName = paramName;
		}

		public override string ToString()
		{
			return string.Format("{0}: {1}", ErrorMsg, ParamName);
		}
	}
}
