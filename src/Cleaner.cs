/*
 * Removes an Office add-in's installed folders and registry traces for the machine, for every user
 * profile, or both, and logs each step to a temp-folder file and to the LogUpdated event. Clean is
 * the entry point: it runs CleanMachine and/or CleanUsers, and CleanUsers calls CleanUser for each
 * profile, loading the profile's hive first when it is not loaded. Both cleaners work in the same
 * order: delete the program folders, prune empty parent folders, remove the Windows Installer
 * records reached through an upgrade code, remove COM and add-in keys, then remove Resiliency
 * entries. A folder that cannot be deleted is queued for the next boot and sets RebootRequired,
 * which Clean reports at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorraDor
{
	public static class Cleaner
	{
		/// <summary>
		/// Raised synchronously from Log, on whichever thread is cleaning, before the message is
		/// written to the file.
		/// </summary>
		public static event Action<string> LogUpdated;

		/// <summary>
		/// Set by DeleteFolder when a folder was queued for deletion on reboot. It is never reset,
		/// so it covers every Clean call in the process.
		/// </summary>
		public static bool RebootRequired { get; private set; }
		public static string LogPath
		{
			// Built on first use and cached, so every Log call in the process appends to one file
			// in the temp folder, named with the time of that first access.
			get { return logPath ?? (logPath = Path.Combine(Path.GetTempPath(), "TorraDor_log_" + DateTime.Now.ToString("yyMMdd-HHmmss") + ".txt")); }
		}
		public static string Version
		{
			get { return version ?? (version = "TorraDor v" + Application.ProductVersion); }
		}

		/// <summary>
		/// Logs the machine, the user and the arguments (without the executable), then cleans the
		/// machine and then the users, as flagged. An exception that escapes the cleaners ends the
		/// run here and is logged with its stack trace. When not silent, a message box is shown and
		/// the log file is then opened with the shell's default program.
		/// </summary>
		public static void Clean(bool machine, bool user, bool silent)
		{
			try
			{
				Log("+++ Initializing +++");
				Log("Machine: " + Environment.MachineName);
				Log("Domain: " + Environment.UserDomainName);
				Log("User: " + Environment.UserName);
				Log("Parameters: " + String.Join(" ", Environment.GetCommandLineArgs().Skip(1)));

				if (machine)
					CleanMachine();
				if (user)
					CleanUsers();

				if (RebootRequired)
				{
					Log("+++ Clean-up complete - reboot required +++");
					if (!silent)
						MessageBox.Show("Please reboot your machine now to complete the clean-up.", Version, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
				else
				{
					Log("+++ Clean-up complete +++");
				}
			}
			catch (Exception ex)
			{
				Log("+++ Unexpected error - please send log to support@vendor-mail.example for analysis +++", ex);
				if (!silent)
				{
					MessageBox.Show("An unexpected error occurred.\r\nPlease send the log file that will show up after closing this message box to support@vendor-mail.example for analysis.", Version, MessageBoxButtons.OK, MessageBoxIcon.Error);
					Process.Start(LogPath);
				}
			}
		}
		/// <summary>
		/// Removes PowerPoint Resiliency DisabledItems values that mention a loader DLL, for Office
		/// keys 12.0 through 16.0. Each binary value is decoded as UTF-8 and its NUL characters are
		/// dropped, so a name stored as UTF-16 still matches: the bytes 5C 00 61 00 decode to "\",
		/// NUL, "a", NUL and become "\a". With wow6432 set, the same paths are read under
		/// WOW6432Node.
		/// </summary>
		private static void CleanDisabledItems(RegistryKey baseKey, bool wow6432 = false)
		{
			var addins = new[] { "\\ee4pNETloader.dll", "\\ee4pNETloader32.dll", "\\ee4pNETloader64.dll" };
			// Because the loop includes 16, it visits five keys: 12.0, 13.0, 14.0, 15.0 and 16.0.
			for (int i = 12; i <= 16; i++)
			{
				var version = String.Format("{0}.0", i);
				// Opened writable so that matching values can be deleted. A version key that does
				// not exist comes back null and is skipped.
				using (var officeKey = baseKey.OpenSubKey("Software\\" + (wow6432 ? "WOW6432Node\\" : "") + "Microsoft\\Office\\" + version + "\\PowerPoint\\Resiliency\\DisabledItems", true))
				{
					if (officeKey != null)
					{
						foreach (var name in officeKey.GetValueNames())
						{
							if (officeKey.GetValueKind(name) == RegistryValueKind.Binary)
							{
								var value = officeKey.GetValue(name);
								if (value != null)
								{
									var content = Encoding.UTF8.GetString((byte[])value).Replace("\0", "");
									foreach (var addin in addins)
									{
										// A value that names more than one loader is deleted once.
										if (content.Contains(addin))
										{
											try
											{
												// The true argument makes a missing value throw.
												// That exception lands in the catch below and is
												// only logged.
												officeKey.DeleteValue(name, true);
												Log("Disabled item entry for PowerPoint " + version + " successfully removed (" + (wow6432 ? "WOW6432" : "") + ").");
											}
											catch (Exception ex)
											{
												Log("Disabled item entry for PowerPoint " + version + " could not be removed (" + (wow6432 ? "WOW6432" : "") + ").", ex);
											}
											break;
										}
									}
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Walks ProfileList, but only SID names longer than 36 characters are processed, so short
		/// names such as S-1-5-18 are skipped.
		/// </summary>
		private static void CleanUsers()
		{
			Log("+++ Cleaning users +++");
			UserHiveLoader.AdjustPrivileges();
			// HKEY_USERS is used only to tell whether a profile's hive is already loaded, which is
			// the case when a subkey named by its SID exists.
			using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
			using (var profileListKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList"))
			{
				if (baseKey != null && profileListKey != null)
				{
					foreach (var sid in profileListKey.GetSubKeyNames())
						if (sid.Length > 36)
						{
							using (var userKey = baseKey.OpenSubKey(sid))
							using (var profileKey = profileListKey.OpenSubKey(sid))
							{
								string profilePath = null;
								if (profileKey != null)
								{
									// ProfileImagePath may contain environment variables, so it is
									// expanded. A blank or nonexistent path causes the profile to
									// be skipped with a log entry.
									var pathValue = profileKey.GetValue("ProfileImagePath") as string;
									if (!String.IsNullOrWhiteSpace(pathValue))
										pathValue = Environment.ExpandEnvironmentVariables(pathValue);
									if (!String.IsNullOrWhiteSpace(pathValue) && Directory.Exists(pathValue))
										profilePath = pathValue;
								}
								if (profilePath == null)
								{
									Log("+++ Profile path for SID " + sid + " not found +++");
									continue;
								}

								if (userKey != null)
								{
									Log("+++ Cleaning user with SID " + sid + " and profile path " + profilePath + " (already loaded) +++");
									// A loaded hive is already reachable as HKEY_USERS\<sid>, so
									// the SID also serves as the hive name.
									CleanUser(sid, sid, profilePath);
								}
								else
								{
									try
									{
										// For a profile that is not loaded, both hive files are
										// handed to UserHiveLoader. Its Id names the HKEY_USERS
										// key that CleanUser works on, and the loader lives only
										// as long as the CleanUser call.
										var ntuserPath = Path.Combine(profilePath, "NTUSER.DAT");
										var usrClassPath = Path.Combine(profilePath, @"AppData\Local\Microsoft\Windows\UsrClass.dat");
										using (var userHive = new UserHiveLoader(ntuserPath, usrClassPath))
										{
											Log("+++ Cleaning user with SID " + sid + " and profile path " + profilePath + " (loaded successfully) +++");
											CleanUser(sid, userHive.Id, profilePath);
										}
									}
									catch (Exception ex)
									{
										// Logged, and the loop continues with the next SID, so one
										// failing profile does not stop the others.
										Log("Unexpected error processing SID " + sid, ex);
									}
								}
							}
						}
				}
			}
		}
		/// <summary>
		/// Cleans one profile. sid names the profile in the Installer UserData paths, hive names
		/// its HKEY_USERS key (hive + "_Classes" is its classes key), and profilePath is the root
		/// of its AppData folders. The empty-parent checks climb one level at a time: checking
		/// Program's parent removes the product folder once Program and Customization are both
		/// gone, and the next call then checks the folder above it.
		/// </summary>
		private static void CleanUser(string sid, string hive, string profilePath)
		{
			var localProgramPath = Path.Combine(profilePath, @"AppData\Local\TellaNix\TellaNix for presentations");
			var roamingProgramPath = Path.Combine(profilePath, @"AppData\Roaming\TellaNix\TellaNix for presentations");
			DeleteFolder(Path.Combine(localProgramPath, "Program"));
			DeleteFolder(Path.Combine(localProgramPath, "Customization"));
			DeleteFolder(Path.Combine(roamingProgramPath, "Program"));
			DeleteFolder(Path.Combine(roamingProgramPath, "Customization"));
			Thread.Sleep(500);
			DeleteParentFolderIfEmpty(Path.Combine(localProgramPath, "Program"));
			DeleteParentFolderIfEmpty(localProgramPath);
			DeleteParentFolderIfEmpty(Path.Combine(roamingProgramPath, "Program"));
			DeleteParentFolderIfEmpty(roamingProgramPath);
			// The 64-bit view is used throughout. On a 32-bit OS this view falls back to the
			// normal registry.
			using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
			using (var userKey = baseKey.OpenSubKey(hive, true))
			using (var userClassesKey = baseKey.OpenSubKey(hive + "_Classes", true))
			using (var machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
			{
				// The value names under this upgrade-code key are product codes in Windows
				// Installer's packed 32-character form. Each one drives removal of that product's
				// records below.
				using (var upgradecodesKey = userKey.OpenSubKey(@"Software\Microsoft\Installer\UpgradeCodes\AC07E628EA5E7F247A42BBE4C4D82B02"))
				{
					if (upgradecodesKey != null)
					{
						foreach (var productCode in upgradecodesKey.GetValueNames())
							if (productCode.Length == 32)
							{
								// msiCode is the braced, upper-case GUID form, which is how
								// Uninstall keys and Folders paths spell the product.
								var msiCode = OsHelpers.DecompressGuid(productCode);
								DeleteKey(userKey, @"Software\Microsoft\Installer\Features", productCode);
								DeleteKey(userKey, @"Software\Microsoft\Installer\Products", productCode);
								using (var msiFoldersKey = machineKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Installer\Folders", true))
								{
									if (msiFoldersKey != null)
										foreach (var path in msiFoldersKey.GetValueNames())
											if (path.Contains(msiCode))
											{
												// Folder entries whose path contains the product
												// GUID are removed, and each folder is deleted with
												// ignoreErrors. A failure there is only logged and
												// does not schedule a reboot.
												DeleteValue(msiFoldersKey, path);
												DeleteFolder(path, true);
											}
								}

								var componentsPath = @"Software\Microsoft\Windows\CurrentVersion\Installer\UserData\" + sid + @"\Components";
								using (var componentsKey = machineKey.OpenSubKey(componentsPath))
								{
									if (componentsKey != null)
										foreach (var component in componentsKey.GetSubKeyNames())
											using (var componentKey = componentsKey.OpenSubKey(component))
											{
												// A component belongs to the product when it has a
												// string value named by the packed product code. In
												// that case the whole component key is deleted.
												if (componentKey != null && componentKey.GetValue(productCode) is string)
													DeleteKey(machineKey, componentsPath, component);
											}
								}

								DeleteKey(machineKey, @"Software\Microsoft\Windows\CurrentVersion\Installer\UserData\" + sid + @"\Products", productCode);
								// The 32-bit Uninstall entry is reached through an explicit
								// WOW6432Node path in the 64-bit view.
								if (Environment.Is64BitOperatingSystem)
									DeleteKey(machineKey, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", msiCode);
								DeleteKey(machineKey, @"Software\Microsoft\Windows\CurrentVersion\Uninstall", msiCode);
							}
						// The upgrade-code key itself is deleted only after its value names, which
						// were the list being walked, have all been handled.
						DeleteKey(userKey, @"Software\Microsoft\Installer\UpgradeCodes\AC07E628EA5E7F247A42BBE4C4D82B02");
					}
				}
				using (var msiAssembliesKey = userKey.OpenSubKey(@"Software\Microsoft\Installer\Assemblies"))
				{
					if (msiAssembliesKey != null)
						foreach (var assembly in msiAssembliesKey.GetSubKeyNames())
							if (assembly.Contains("TellaNix for presentations"))
								DeleteKey(userKey, @"Software\Microsoft\Installer\Assemblies", assembly);
				}
				DeleteKey(userKey, @"Software\Microsoft\Office\PowerPoint\Addins\ee4pNET.AddIn");
				// Per-user COM registrations live in the hive's _Classes key, so these paths have
				// no Software\Classes prefix. If that key is null, DeleteKey returns without doing
				// anything.
				DeleteKey(userClassesKey, @"CLSID\{EE000000-3421-4932-A0FE-FB95AF9B08AA}");
				DeleteKey(userClassesKey, @"CLSID\{EE000001-3942-40F3-84CC-9F79304AF198}");
				DeleteKey(userClassesKey, @"CLSID\{EE000006-3B34-41A2-8EF5-A4FF4E95EBF5}");
				DeleteKey(userClassesKey, "ee4pNET.AddIn");
				DeleteKey(userClassesKey, "ee4pNET.CheckTaskPane");
				DeleteKey(userClassesKey, "ee4pNET.TaskPane");
				if (Environment.Is64BitOperatingSystem)
				{
					DeleteKey(userClassesKey, @"WOW6432Node\CLSID\{EE000000-3421-4932-A0FE-FB95AF9B08AA}");
					DeleteKey(userClassesKey, @"WOW6432Node\CLSID\{EE000001-3942-40F3-84CC-9F79304AF198}");
					DeleteKey(userClassesKey, @"WOW6432Node\CLSID\{EE000006-3B34-41A2-8EF5-A4FF4E95EBF5}");
				}
				// Any remaining Installer Folders values under this profile's program folders are
				// removed by path prefix, even when they contain no product GUID.
				using (var foldersKey = machineKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Installer\Folders", true))
				{
					if (foldersKey != null)
						foreach (var path in foldersKey.GetValueNames())
							if (path.StartsWith(localProgramPath) || path.StartsWith(roamingProgramPath))
								DeleteValue(foldersKey, path);
				}
				DeleteKey(machineKey, @"Software\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes", "AC07E628EA5E7F247A42BBE4C4D82B02");
				// Resiliency entries are searched in the user hive's native branch and, on 64-bit
				// Windows, in its WOW6432Node branch.
				CleanDisabledItems(userKey, false);
				if (Environment.Is64BitOperatingSystem)
					CleanDisabledItems(userKey, true);
			}
		}
		/// <summary>
		/// Does the same work as CleanUser for the per-machine install: folders under ProgramData
		/// and Program Files (and Program Files (x86) on 64-bit Windows), Installer records under
		/// Software\Classes\Installer and UserData\S-1-5-18, and COM and add-in keys in
		/// HKEY_LOCAL_MACHINE.
		/// </summary>
		private static void CleanMachine()
		{
			Log("+++ Cleaning machine +++");
			var programData = Environment.ExpandEnvironmentVariables(@"%programdata%\TellaNix\TellaNix for presentations");
			var programFiles = Environment.ExpandEnvironmentVariables(@"%programfiles%\TellaNix\TellaNix for presentations");
			// Null on a 32-bit OS. DeleteFolder and DeleteParentFolderIfEmpty return early on
			// null, and the prefix test below checks for null first.
			var programFiles32 = Environment.Is64BitOperatingSystem ? Environment.ExpandEnvironmentVariables(@"%programfiles(x86)%\TellaNix\TellaNix for presentations") : null;
			DeleteFolder(programData);
			DeleteFolder(programFiles);
			DeleteFolder(programFiles32);
			DeleteParentFolderIfEmpty(programData);
			DeleteParentFolderIfEmpty(programFiles);
			DeleteParentFolderIfEmpty(programFiles32);
			using (var baseKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
			using (var baseKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
			{
				using (var upgradecodesKey = baseKey64.OpenSubKey(@"Software\Classes\Installer\UpgradeCodes\D2D5C193D06DF7A4DB11543E49FFD889"))
				{
					if (upgradecodesKey != null)
					{
						foreach (var productCode in upgradecodesKey.GetValueNames())
							if (productCode.Length == 32)
							{
								var msiCode = OsHelpers.DecompressGuid(productCode);
								DeleteKey(baseKey64, @"Software\Classes\Installer\Features", productCode);
								DeleteKey(baseKey64, @"Software\Classes\Installer\Products", productCode);
								using (var msiFoldersKey = baseKey64.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Installer\Folders", true))
								{
									if (msiFoldersKey != null)
										foreach (var path in msiFoldersKey.GetValueNames())
											if (path.Contains(msiCode))
											{
												DeleteValue(msiFoldersKey, path);
												DeleteFolder(path, true);
											}
								}

								// S-1-5-18 is the LocalSystem SID, under which Windows Installer
								// keeps per-machine component and product data.
								var componentsPath = @"Software\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components";
								using (var componentsKey = baseKey64.OpenSubKey(componentsPath))
								{
									if (componentsKey != null)
										foreach (var component in componentsKey.GetSubKeyNames())
											using (var componentKey = componentsKey.OpenSubKey(component))
											{
												if (componentKey != null && componentKey.GetValue(productCode) is string)
													DeleteKey(baseKey64, componentsPath, component);
											}
								}

								DeleteKey(baseKey64, @"Software\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products", productCode);
								// Here the 32-bit Uninstall entry is reached through the
								// Registry32 view rather than an explicit WOW6432Node path.
								if (Environment.Is64BitOperatingSystem)
									DeleteKey(baseKey32, @"Software\Microsoft\Windows\CurrentVersion\Uninstall", msiCode);
								DeleteKey(baseKey64, @"Software\Microsoft\Windows\CurrentVersion\Uninstall", msiCode);
							}
						DeleteKey(baseKey64, @"Software\Classes\Installer\UpgradeCodes\D2D5C193D06DF7A4DB11543E49FFD889");
					}
				}
				using (var msiAssembliesKey = baseKey64.OpenSubKey(@"Software\Classes\Installer\Assemblies"))
				{
					if (msiAssembliesKey != null)
						foreach (var assembly in msiAssembliesKey.GetSubKeyNames())
							if (assembly.Contains("TellaNix for presentations"))
								DeleteKey(baseKey64, @"Software\Classes\Installer\Assemblies", assembly);
				}
				DeleteKey(baseKey64, @"Software\Microsoft\Office\PowerPoint\Addins\ee4pNET.AddIn");
				DeleteKey(baseKey64, @"Software\Classes\CLSID\{EE000000-3421-4932-A0FE-FB95AF9B08AA}");
				DeleteKey(baseKey64, @"Software\Classes\CLSID\{EE000001-3942-40F3-84CC-9F79304AF198}");
				DeleteKey(baseKey64, @"Software\Classes\CLSID\{EE000006-3B34-41A2-8EF5-A4FF4E95EBF5}");
				DeleteKey(baseKey64, @"Software\Classes\ee4pNET.AddIn");
				DeleteKey(baseKey64, @"Software\Classes\ee4pNET.CheckTaskPane");
				DeleteKey(baseKey64, @"Software\Classes\ee4pNET.TaskPane");
				// On 64-bit Windows the 32-bit view holds its own copies of the add-in and CLSID
				// keys. ProgID keys are removed only through the 64-bit view.
				if (Environment.Is64BitOperatingSystem)
				{
					DeleteKey(baseKey32, @"Software\Microsoft\Office\PowerPoint\Addins\ee4pNET.AddIn");
					DeleteKey(baseKey32, @"Software\Classes\CLSID\{EE000000-3421-4932-A0FE-FB95AF9B08AA}");
					DeleteKey(baseKey32, @"Software\Classes\CLSID\{EE000001-3942-40F3-84CC-9F79304AF198}");
					DeleteKey(baseKey32, @"Software\Classes\CLSID\{EE000006-3B34-41A2-8EF5-A4FF4E95EBF5}");
				}
				using (var foldersKey = baseKey64.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Installer\Folders", true))
				{
					if (foldersKey != null)
						foreach (var path in foldersKey.GetValueNames())
							if (path.StartsWith(programData) || path.StartsWith(programFiles) || (programFiles32 != null && path.StartsWith(programFiles32)))
								DeleteValue(foldersKey, path);
				}
				DeleteKey(baseKey64, @"Software\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes", "D2D5C193D06DF7A4DB11543E49FFD889");
				// Given HKEY_LOCAL_MACHINE, CleanDisabledItems searches the machine-wide
				// Resiliency keys.
				CleanDisabledItems(baseKey64, false);
				if (Environment.Is64BitOperatingSystem)
					CleanDisabledItems(baseKey64, true);
			}
		}
		/// <summary>
		/// Deletes a key tree and logs the outcome; a null baseKey or blank parent does nothing.
		/// When sub is given, parent is opened writable and sub is removed from it. When sub is
		/// missing, parent is split at its last backslash, so "A\B\C" becomes parent "A\B" and sub
		/// "C". A path with no backslash is deleted directly from baseKey.
		/// </summary>
		private static void DeleteKey(RegistryKey baseKey, string parent, string sub = null)
		{
			if (baseKey == null || String.IsNullOrWhiteSpace(parent))
				return;

			// A RegistryKey converts to its full name. A null sub joins as an empty piece, and
			// Trim removes the trailing backslash this leaves.
			Log("Deleting key (" + (baseKey.View == RegistryView.Registry32 ? 32 : 64) + "bit): " + String.Join(@"\", baseKey, parent, sub).Trim('\\'));
			if (sub == null)
			{
				var idx = parent.LastIndexOf("\\");
				if (idx != -1)
				{
					sub = parent.Substring(idx + 1);
					parent = parent.Substring(0, idx);
				}
			}
			if (sub != null)
				using (var parentKey = baseKey.OpenSubKey(parent, true))
				{
					if (parentKey != null)
					{
						DeleteSubKey(parentKey, sub);
						return;
					}
					// Reached only when the parent cannot be opened, in which case nothing is
					// deleted.
					Log("Parent not found.");
				}
			else
				DeleteSubKey(baseKey, parent);
		}
		/// <summary>
		/// A missing key raises ArgumentException and is logged as "Not found.". Any other failure
		/// is logged with its exception and is not rethrown, so the cleanup continues.
		/// </summary>
		private static void DeleteSubKey(RegistryKey key, string sub)
		{
			try
			{
				key.DeleteSubKeyTree(sub, true);
				Log("Done.");
			}
			catch (ArgumentException)
			{
				Log("Not found.");
			}
			catch (Exception ex)
			{
				Log("Unexpected error.", ex);
			}
		}
		/// <summary>
		/// Reports outcomes the same way as DeleteSubKey, but for a single value. A null key or
		/// blank name does nothing.
		/// </summary>
		private static void DeleteValue(RegistryKey key, string valueName)
		{
			if (key == null || String.IsNullOrWhiteSpace(valueName))
				return;

			try
			{
				Log("Deleting value (" + (key.View == RegistryView.Registry32 ? 32 : 64) + "bit): " + key + @"\" + valueName);
				key.DeleteValue(valueName, true);
				Log("Done.");
			}
			catch (ArgumentException)
			{
				Log("Not found.");
			}
			catch (Exception ex)
			{
				Log("Unexpected error.", ex);
			}
		}
		/// <summary>
		/// Recursively deletes the folder if it exists. If deletion fails and ignoreErrors is
		/// false, the folder's contents and the folder are queued for the next boot and
		/// RebootRequired is set. With ignoreErrors set, the failure is only logged.
		/// </summary>
		private static void DeleteFolder(string path, bool ignoreErrors = false)
		{
			if (String.IsNullOrWhiteSpace(path))
				return;

			try
			{
				if (Directory.Exists(path))
				{
					Log("Deleting folder: " + path);
					Directory.Delete(path, true);
					Log("Done.");
				}
			}
			catch
			{
				if (ignoreErrors)
					Log("Failed.");
				else
				{
					Log("Delayed until reboot.");
					RebootRequired = true;
					// Exceptions from this call are not caught in DeleteFolder.
					OsHelpers.DeleteFolderOnReboot(path);
				}
			}
		}
		/// <summary>
		/// Deletes the parent of path when it has no entries at all. The check only runs once path
		/// itself is gone, so a parent that still holds path or anything else stays in place.
		/// </summary>
		private static void DeleteParentFolderIfEmpty(string path)
		{
			if (String.IsNullOrWhiteSpace(path))
				return;

			try
			{
				var dirInfo = new DirectoryInfo(path);
				if (!dirInfo.Exists)
				{
					var parentDirInfo = dirInfo.Parent;
					// The parent is removed through DeleteFolder, so a parent that cannot be
					// deleted is queued for reboot like any other folder.
					if (parentDirInfo != null && parentDirInfo.Exists && Directory.GetFileSystemEntries(parentDirInfo.FullName).Length == 0)
					{
						Log("Parent folder is empty: " + parentDirInfo.FullName);
						DeleteFolder(parentDirInfo.FullName);
					}
				}
			}
			catch (Exception ex)
			{
				Log("Unexpected error deleting empty parent folder of " + path, ex);
			}
		}

		/// <summary>
		/// Backing fields for the lazily built LogPath and Version.
		/// </summary>
		private static string logPath;
		private static string version;

		/// <summary>
		/// Notifies listeners first, then appends a tab-separated, timestamped line (followed by
		/// the full exception text when one is given) to LogPath. The file is opened and closed on
		/// each call, and failures while writing it are swallowed.
		/// </summary>
		private static void Log(string message, Exception e = null)
		{
			OnLogUpdated(message);
			try
			{
				using (var file = new StreamWriter(LogPath, true))
				{
					file.WriteLine(String.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), message));
					if (e != null)
						file.WriteLine(e);
				}
			}
			catch { }
		}
		private static void OnLogUpdated(string message)
		{
			// Copied to a local first, so an unsubscribe between the null check and the call
			// cannot leave a null handler.
			var handler = LogUpdated;
			if (handler != null)
				handler(message);
		}
	}
}
