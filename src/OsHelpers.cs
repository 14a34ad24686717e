/*
 * Provides two Windows helpers for the cleaner: scheduling a folder tree for deletion at the next
 * boot through MoveFileEx, and converting a Windows Installer packed GUID back to its braced form.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TorraDor
{
	public static class OsHelpers
	{
		/// <summary>
		/// Holds the MoveFileEx flag values; only DelayUntilReboot is used here.
		/// </summary>
		[Flags]
		private enum MoveFileFlags
		{
			ReplaceExisting = 1,
			CopyAllowed = 2,
			DelayUntilReboot = 4,
			WriteThrough = 8,
			CreateHardlink = 16,
			FailIfNotTrackable = 32
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

		/// <summary>
		/// Works depth-first, registering subfolders and their files before the folder that
		/// contains them, so each folder is scheduled after its contents. A null target with
		/// DelayUntilReboot marks the entry for deletion.
		/// </summary>
		public static void DeleteFolderOnReboot(string path)
		{
			var folders = Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly);
			foreach (var folder in folders)
				DeleteFolderOnReboot(folder);

			var files = Directory.GetFiles(path, "*", SearchOption.TopDirectoryOnly);
			foreach (var file in files)
				MoveFileEx(file, null, MoveFileFlags.DelayUntilReboot);
			MoveFileEx(path, null, MoveFileFlags.DelayUntilReboot);
		}
		/// <summary>
		/// Reverses each section in place: 8 characters, then 4, 4, and eight pairs. For example
		/// "12345678" becomes "87654321", "90AB" becomes "BA09", and the pair "12" becomes "21".
		/// The result is parsed as 32 hex digits and returned upper-case in braces. A wrong length
		/// or non-hex input returns an empty string.
		/// </summary>
		public static string DecompressGuid(string compressedGuid)
		{
			if (compressedGuid.Length != 32)
				return "";

			var chars = compressedGuid.ToCharArray();
			var sections = new[] { 8, 4, 4, 2, 2, 2, 2, 2, 2, 2, 2 };

			int i = 0;
			foreach (var section in sections)
			{
				Array.Reverse(chars, i, section);
				i += section;
			}
			Guid guid;
			if (Guid.TryParse(new string(chars), out guid))
				return guid.ToString("B").ToUpper();

			return "";
		}
	}
}
