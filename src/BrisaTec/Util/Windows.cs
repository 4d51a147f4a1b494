using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BrisaTec.Util
{
	/// <summary>
	/// Window state of the game, asked of the Windows desktop (false elsewhere).
	/// </summary>
	public static class Windows
	{
		[DllImport("user32.dll")]
		private static extern bool IsIconic(IntPtr hWnd);

		/// <summary>
		/// The game's main window is minimized.
		/// </summary>
		public static bool IsMinimized()
		{
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				return false;
			}
			IntPtr window = Process.GetCurrentProcess().MainWindowHandle;
			return window != IntPtr.Zero && IsIconic(window);
		}
	}
}
