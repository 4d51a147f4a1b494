using System;

namespace BrisaTec.Util
{
	public static class HResultUtil
	{
		/// <summary>
		/// The file is in use by another process.
		/// </summary>
		public static bool IsSharingViolation(Exception ex)
		{
			return ex != null && ex.HResult == (int)HResultValue.SharingViolation;
		}
	}
}
