using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TorraDor
{
	/// <summary>
	/// Loads a user's NTUSER.DAT under HKEY_USERS\Id and UsrClass.dat under HKEY_USERS\Id_Classes,
	/// Id being a temporary name of its own; Dispose unloads both.
	/// </summary>
	public sealed class UserHiveLoader : IDisposable
	{
		private static readonly UIntPtr HkeyUsers = new UIntPtr(0x80000003u);
		private const int SePrivilegeEnabled = 2;
		private const int TokenAdjustPrivileges = 0x20;
		private const int TokenQuery = 8;

		/// <summary>
		/// Pack = 4 puts Luid straight after the count, giving the 16-byte TOKEN_PRIVILEGES layout
		/// with exactly one LUID and attributes entry.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		private struct TokenPrivileges
		{
			public int PrivilegeCount;
			public long Luid;
			public int Attributes;
		}

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, out SafeAccessTokenHandle tokenHandle);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out long lpLuid);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

		/// <summary>
		/// RegLoadKey returns its error code instead of setting the last error, so SetLastError is
		/// not needed here.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		private static extern int RegLoadKey(UIntPtr hKey, string lpSubKey, string lpFile);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		private static extern int RegUnLoadKey(UIntPtr hKey, string lpSubKey);

		/// <summary>
		/// Loading and unloading another user's hive needs these two privileges enabled in the
		/// process token.
		/// </summary>
		public static void AdjustPrivileges()
		{
			SafeAccessTokenHandle token;
			if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TokenAdjustPrivileges | TokenQuery, out token))
				throw new Win32Exception();
			using (token)
			{
				EnablePrivilege(token, "SeRestorePrivilege");
				EnablePrivilege(token, "SeBackupPrivilege");
			}
		}
		private static void EnablePrivilege(SafeAccessTokenHandle token, string privilege)
		{
			var state = new TokenPrivileges { PrivilegeCount = 1, Attributes = SePrivilegeEnabled };
			if (!LookupPrivilegeValue(null, privilege, out state.Luid) || !AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero))
				throw new Win32Exception();
		}

		/// <summary>
		/// Throws when either hive cannot be loaded; NTUSER.DAT is unloaded again when only
		/// UsrClass.dat fails.
		/// </summary>
		public UserHiveLoader(string ntuserPath, string usrClassPath)
		{
			// The random suffix keeps the key name from clashing with a SID or with another loader
			// under HKEY_USERS.
			Id = "TorraDor_" + Guid.NewGuid().ToString("N");
			Load(Id, ntuserPath);
			try
			{
				// The classes hive is loaded second, so a failure here leaves only NTUSER.DAT to
				// undo.
				Load(Id + "_Classes", usrClassPath);
			}
			catch
			{
				// The unload result is ignored, so the load exception is the one rethrown.
				RegUnLoadKey(HkeyUsers, Id);
				throw;
			}
		}

		public string Id { get; private set; }

		public void Dispose()
		{
			// Unloads in reverse load order; results are ignored so the second unload always runs.
			RegUnLoadKey(HkeyUsers, Id + "_Classes");
			RegUnLoadKey(HkeyUsers, Id);
		}
		private static void Load(string name, string path)
		{
			var error = RegLoadKey(HkeyUsers, name, path);
			if (error != 0)
				throw new Win32Exception(error, "Could not load " + path + " (error " + error + ")");
		}
	}
}
