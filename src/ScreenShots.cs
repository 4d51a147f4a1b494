using System;
using System.IO;
using UnityEngine;

namespace BrisaTec.Ccg {
	public static class ScreenShots {
		/// <summary>
		/// Saves the screen as a PNG named after the time, under persistentDataPath/ScreenShots.
		/// </summary>
		public static void Save() {
			string folder = Path.Combine(Application.persistentDataPath, "ScreenShots");
			Directory.CreateDirectory(folder);
			string path = Path.Combine(folder, "ScreenShot_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png");
			ScreenCapture.CaptureScreenshot(path);
			XDebug.Log("Screen shot saved to {0}", path);
		}
	}
}
