using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using System.Text;
using System.IO.Compression;

namespace BrisaTec.Util
{
	public static class FileSystem
	{
		private const string gameDataCSVPath = "CSV/";
		private const string gameDataResourcePath = "GameData/";

		/// <summary>
		/// Falls back to the roaming application data folder when Unity reports an empty path.
		/// </summary>
		public static string PersistentDataPath
		{
			get
			{
				var resultPath = Application.persistentDataPath; // On most platforms, this is the same as `Environment.SpecialFolder.ApplicationData`

				// Windows Store Apps (WSA) do not have valid paths. Their Application.persistentDataPath is an empty string.
				// -We call `Environment.GetFolderPath` to retrieve a folder path that unity read/writes can use for file saving.
				if (string.IsNullOrEmpty(resultPath))
				{
					resultPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				}

				return resultPath;
			}
		}

		public static string WriteableAssetsPath
		{
			get
			{
				string path = Application.persistentDataPath;

				return path;
			}
		}

		public static string WriteableResourcePath
		{
			get
			{
				return PathCombine(WriteableAssetsPath, "Resources/");
			}
		}

		public static string WriteableGameDataCSVPath
		{
			get
			{
				return PathCombine(WriteableAssetsPath, gameDataCSVPath);
			}
		}

		public static string WriteableGameDataJsonPath
		{
			get
			{
				return PathCombine(WriteableResourcePath, gameDataResourcePath);
			}
		}

		public static string GameDataResourcePath
		{
			get
			{
				return gameDataResourcePath;
			}
		}

		public static string GetGameDataJsonPath(string resourcePath)
		{
			return null;
		}

		private static bool CompareDirectoryInfo(DirectoryInfo d1, DirectoryInfo d2)
		{
			// Trailing backslashes are trimmed so "C:\a\" and "C:\a" compare equal, ignoring case.
			return String.Compare(d1.FullName.TrimEnd('\\'), d2.FullName.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) == 0;
		}

		public static void Copy(string source, string destination, bool allowOverwrite = false)
		{
			File.Copy(source, destination, allowOverwrite);
		}

		public static void CopyRelative(string source, string destination, string relativePath, bool allowOverwrite = false)
		{
			Copy(PathCombine(source, relativePath), PathCombine(destination, relativePath), allowOverwrite);
		}

		public static void SetLastWriteTime(string path, DateTime lastWriteTime)
		{
			File.SetLastWriteTime(path, lastWriteTime);
		}

		public static bool FileExists(string path)
		{
			return path != null && File.Exists(path);
		}

		public static bool DirectoryExists(string path)
		{
			return path != null && Directory.Exists(path);
		}

		public static void VerifyDirectoryExists(string path)
		{
			if (!Directory.Exists(path))
			{
				XDebug.Log(string.Format("Create directory: {0}", path));
				Directory.CreateDirectory(path);
			}
		}

		public static string GetDirectoryFromFilePath(string filepath)
		{
			return Path.GetDirectoryName(filepath);
		}

		/// <summary>
		/// Lists the files in the given folder; returns an empty array if that folder does not exist.
		/// </summary>
		public static string[] GetFilesInDirectory(string filepath)
		{
			if (DirectoryExists(filepath))
			{
				return Directory.GetFiles(filepath);
			}
			return new string[0];
		}

		public static void DeleteFilesInPathOlderThanXDays(string path, int days, string fmt)
		{
			DateTime now = DateTime.Now;
			string[] files = GetFilesInDirectory(path);
			foreach (string file in files)
			{
				// Uses last access time, not write time; files read recently are kept.
				DateTime lastAccessed = Directory.GetLastAccessTime(file);
				TimeSpan ts = now.Subtract(lastAccessed);
				if (ts.TotalDays > days)
				{
					File.Delete(file);
				}
			}
		}

		public static DateTime GetLastWriteTime(string filepath)
		{
			if (!File.Exists(filepath))
			{
				return DateTime.MinValue;
			}
			return File.GetLastWriteTime(filepath);
		}

		public static FileInfo GetFileInfo(string path)
		{
			return new FileInfo(path);
		}

		public static string PathCombine(string path1, string path2)
		{
			return Path.Combine(path1, path2);
		}

		/// <summary>
		/// Folds left through Path.Combine; an empty array gives an empty string. A later rooted
		/// part drops everything before it.
		/// </summary>
		public static string PathCombine(params string[] paths)
		{
			string result = string.Empty;

			IEnumerator it = paths.GetEnumerator();
			if (it.MoveNext())
			{
				result = (string)it.Current;
			}

			while (it.MoveNext())
			{
				result = PathCombine(result, (string)it.Current);
			}

			return result;
		}

		public static string MakeRelativePath(string fromPath, string toPath)
		{
			if (string.IsNullOrEmpty(fromPath))
			{
				throw new ArgumentNullException("fromPath");
			}

			if (string.IsNullOrEmpty(toPath))
			{
				throw new ArgumentNullException("toPath");
			}

			// Both paths must be absolute, or the Uri constructor throws.
			Uri fromUri = new Uri(fromPath);
			Uri toUri = new Uri(toPath);

			if (fromUri.Scheme != toUri.Scheme)
			{
				return toPath; // path can't be made relative.
			}

			// Unescaping turns "%20" back into spaces before separators are switched to the
			// platform form.
			string relativePath = Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString());

			if (toUri.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
			{
				relativePath = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
			}

			return relativePath;
		}

		public static string CanonicalizePath(string path)
		{
			return Path.GetFullPath(path);
		}

		public static string MakeResourceFilePath(string directory, string filename, string extension)
		{
			// this fixes all of the issues with the extension being duplicated, but I don't want to assume,
			// so as a safer route I'm just concatenating them. Also it would take more time to fix all of
			// these references to properly pass in the extension instead of appending it to the end of the
			// filename... Technically this function is poorly named, but its used so much that I didn't want
			// to bother changing all of the places it is being used.
			return directory + filename;
		}

		public static bool Delete(string filepath)
		{
			try
			{
				File.Delete(filepath);
			}
			catch (UnauthorizedAccessException ex)
			{
				XDebug.LogWarning("UnauthorizedAccessException trying to delete file: {0} error: {1}", filepath, ex);
				return false;
			}
			catch (Exception ex)
			{
				XDebug.LogWarning("Failed to delete file with exception: {0} error: {1}", filepath, ex);
				return false;
			}
			return true;
		}

		public static void WriteAllText(string filepath, string text)
		{
			WriteAllBytes(filepath, System.Text.Encoding.UTF8.GetBytes(text));
		}

		public static bool WriteAllTextRobust(string filepath, string text)
		{
			return WriteAllTextRobust(filepath, text, TimeSpan.FromSeconds(5)); // defaulting to 5s to come up with some magic number
		}

		public static bool WriteAllTextRobust(string filepath, string text, TimeSpan timeout)
		{
			return WriteAllBytesRobust(filepath, System.Text.Encoding.UTF8.GetBytes(text), timeout);
		}

		public static void WriteAllBytes(string filepath, byte[] data)
		{
			string filedir = GetDirectoryFromFilePath(filepath);
			VerifyDirectoryExists(filedir);

			// Clears the read-only flag on the folder, not the file, before writing.
			File.SetAttributes(filedir, File.GetAttributes(filedir) & (~FileAttributes.ReadOnly));
			File.WriteAllBytes(filepath, data);
		}

		public static bool WriteAllBytesRobust(string filepath, byte[] data)
		{
			return WriteAllBytesRobust(filepath, data, TimeSpan.FromSeconds(5)); // defaulting to 5s to come up with some magic number
		}

		/// <summary>
		/// Retries only on sharing violations until the timeout, then rethrows. Other IO errors
		/// throw at once, and access denial returns false without retrying.
		/// </summary>
		public static bool WriteAllBytesRobust(string filepath, byte[] data, TimeSpan timeout)
		{
			bool success = false;
			DateTime start = DateTime.UtcNow;
			while (!success)
			{
				try
				{
					WriteAllBytes(filepath, data);
					success = true;
				}
				catch (IOException ex)
				{
					// we were not able to write the file because the process currently has it open. sleep for a time and then try again...
					if (!HResultUtil.IsSharingViolation(ex) || DateTime.UtcNow > start + timeout)
					{
						throw;
					}

					// Sleep(0) only yields the thread, so this loop spins while waiting.
					System.Threading.Thread.Sleep(0);
				}
				catch (UnauthorizedAccessException)
				{
					XDebug.Log(string.Format("UnauthorizedAccessException trying to write: {0}", filepath));
					break;
				}
			}
			return success;
		}

		public static string ReadAllText(string filepath)
		{
			if (filepath == null || !FileExists(filepath)) return null;
			try
			{
				return File.ReadAllText(filepath);
			}
			catch (FileNotFoundException)
			{
				// Do nothing
				return null;
			}
		}

		public static byte[] ReadAllBytes(string filepath)
		{
			if (filepath == null || !FileExists(filepath)) return null;
			try
			{
				return File.ReadAllBytes(filepath);
			}
			catch (FileNotFoundException) // there is a race condition here between FileExists() and the read
			{
				// Do nothing
				return null;
			}
		}

		public static string GetExecutableSettingsPath()
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			XDebug.Verify(assembly != null);

			return Path.GetDirectoryName(assembly.Location);
		}

		public static string FindPathInParentDirectories(string searchRoot, string relativePathToFind)
		{
			if (File.Exists(searchRoot))
			{
				searchRoot = Path.GetDirectoryName(searchRoot);
			}

			for (DirectoryInfo directory = new DirectoryInfo(searchRoot); directory != null && directory.Exists; directory = directory.Parent)
			{
				string fullPath = Path.Combine(directory.FullName, relativePathToFind);

				if (File.Exists(fullPath) || Directory.Exists(fullPath))
				{
					return fullPath;
				}
			}
			return null;
		}

		public static IEnumerable<DirectoryInfo> GetDirectoriesRecursively(string rootDirectory)
		{
			return GetDirectoriesRecursively(new DirectoryInfo(rootDirectory));
		}

		public static IEnumerable<DirectoryInfo> GetDirectoriesRecursively(DirectoryInfo rootDirectory)
		{
			// Using a hash set to protect from directories directories containing symlinks causing
			// the same directory being returned several times, and even cause some infinite loops.
			return GetDirectoriesRecursively(rootDirectory, new HashSet<DirectoryInfo>());
		}

		/// <summary>
		/// The shared set stops a folder being returned twice; yielding is lazy, so folders are
		/// read while the caller enumerates.
		/// </summary>
		private static IEnumerable<DirectoryInfo> GetDirectoriesRecursively(DirectoryInfo rootDirectory, HashSet<DirectoryInfo> seen)
		{
			if (seen.Add(rootDirectory)) // this will add rootDirectory, and if it wasn't already in the hash set then skip this conditional
			{
				yield return rootDirectory;

				foreach (DirectoryInfo childDir in rootDirectory.GetDirectories())
				{
					foreach (DirectoryInfo dir in GetDirectoriesRecursively(childDir, seen))
					{
						yield return dir;
					}
				}
			}
		}

		/// <summary>
		/// Writes the optional header raw and then deflates the data after it. A length of -1 means
		/// up to the end. Returns null on any error.
		/// </summary>
		public static byte[] Compress(byte[] data, int offset = 0, int length = -1, byte[] header = null, int headeroffs = 0, int headerlen = -1)
		{
			try
			{
				MemoryStream ms = new MemoryStream();
				if (header != null && headeroffs < header.Length)
				{
					if (headerlen < 0)
					{
						headerlen = header.Length - headeroffs;
					}
					ms.Write(header, headeroffs, headerlen);
				}

				using (DeflateStream zs = new DeflateStream(ms, CompressionLevel.Optimal))
				{
					if (length < 0)
					{
						length = data.Length - offset;
					}
					zs.Write(data, offset, length);
				}
				return ms.ToArray();
			}
			catch (Exception ex)
			{
				XDebug.Log(string.Format("Compress() Failed:{0}", ex));
				return null;
			}
		}

		/// <summary>
		/// Data before offset is skipped, so it matches the header written by Compress. Returns
		/// null on bad data.
		/// </summary>
		public static byte[] Decompress(byte[] data, int offset = 0)
		{
			try
			{
				Stream ms = new MemoryStream(data);
				ms.Seek(offset, SeekOrigin.Begin);
				MemoryStream result = new MemoryStream();
				using (DeflateStream zs = new DeflateStream(ms, CompressionMode.Decompress))
				{
					zs.CopyTo(result);
				}
				return result.ToArray();
			}
			catch (Exception ex)
			{
				XDebug.Log(string.Format("Decompress() Failed:{0}", ex));
				return null;
			}
		}
	}
}
