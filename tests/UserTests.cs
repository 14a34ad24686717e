/*
 * These tests check the per-user clean-up that runs under /u. Profiles are listed in ProfileList
 * in different states. One hive is already present under HKEY_USERS and one exists only as hive
 * files in its profile. Others lack a hive, a classes hive or a profile folder. After one silent
 * run the tests check each cleaned hive, the machine's per-SID installer data, the per-user
 * folders, the errors logged for the broken profiles, and that only the hive present before the
 * run remains under HKEY_USERS.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TorraDor.Tests
{
	public class UserTests
	{
		// Mono keeps key names lower-cased, so ProfileList gives the SIDs back that way.
		const string Sid = "s-1-5-21-1004336348-1177238915-682003330-";
		const string UpgradeCode = @"Software\Microsoft\Installer\UpgradeCodes\AC07E628EA5E7F247A42BBE4C4D82B02";
		const string UserData = @"Software\Microsoft\Windows\CurrentVersion\Installer\UserData\";
		const string DisabledItems = @"Software\Microsoft\Office\15.0\PowerPoint\Resiliency\DisabledItems";
		/// <summary>
		/// Each of these keys is seeded in both user hives, and every one must be gone after the
		/// run.
		/// </summary>
		static readonly string[] UserKeys = { UpgradeCode, @"Software\Microsoft\Installer\Products\" + Sandbox.ProductCode, @"Software\Microsoft\Office\PowerPoint\Addins\ee4pNET.AddIn" };

		[Fact]
		public void EveryProfileIsCleanedWithItsHiveLoadedOrNot()
		{
			using (var box = new Sandbox())
			{
				// The first is already under the Users store, the second has NTUSER.DAT and
				// UsrClass.dat as store folders in its profile, the third has no NTUSER.DAT, the
				// fourth has no UsrClass.dat, and the fifth has no profile folder.
				string loaded = Sid + "1001", unloaded = Sid + "1002", noHive = Sid + "1003", noClasses = Sid + "1004", noFolder = Sid + "1005";
				// The paths use %SystemDrive%, which the Sandbox sets to its root. S-1-5-18 is
				// listed too, but its program folder must survive.
				foreach (var sid in new[] { loaded, unloaded, noHive, noClasses, noFolder, "S-1-5-18" })
					box.Key(box.Hklm, @"Software\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid, "ProfileImagePath", @"%SystemDrive%\Users\" + sid);
				// This key has no values, yet a /u run alone is expected to remove it.
				box.Key(box.Hklm, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Sandbox.MsiCode);
				var hives = new[] {
					Profile(box, loaded, Path.Combine(box.Users, loaded), Path.Combine(box.Users, loaded + "_classes")),
					Profile(box, unloaded, box.Folder(@"Users\" + unloaded + @"\NTUSER.DAT"), box.Folder(@"Users\" + unloaded + @"\AppData\Local\Microsoft\Windows\UsrClass.dat")) };
				box.Folder(@"Users\" + noHive);
				box.Folder(@"Users\" + noClasses + @"\NTUSER.DAT");
				var systemProgram = box.Folder(@"Users\S-1-5-18\AppData\Local\" + Sandbox.Product + @"\Program");

				var log = box.Run("/u");

				Assert.DoesNotContain("+++ Cleaning machine +++", log);
				foreach (var sid in new[] { loaded, unloaded })
				{
					Assert.Contains("+++ Cleaning user with SID " + sid, log);
					// The program folder goes, and with it the product and vendor folders it leaves empty.
					Assert.False(Directory.Exists(Path.Combine(box.Root, "Users", sid, @"AppData/Local/TellaNix")));
					Assert.False(box.Has(box.Hklm, UserData + sid + @"\Products\" + Sandbox.ProductCode));
				}
				foreach (var hive in hives)
				{
					Assert.All(UserKeys, key => Assert.False(box.Has(hive[0], key), key));
					// The seeded "item" bytes carry no NUL terminator, and the value must still be
					// removed.
					Assert.DoesNotContain("\"item\"", box.Values(hive[0], DisabledItems));
					Assert.False(box.Has(hive[1], @"CLSID\{EE000000-3421-4932-A0FE-FB95AF9B08AA}"));
				}
				Assert.False(box.Has(box.Hklm, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Sandbox.MsiCode));
				Assert.Contains("+++ Profile path for SID " + noFolder + " not found +++", log);
				Assert.Contains("Unexpected error processing SID " + noHive + "\n", log);
				// The missing classes hive is reported with a Win32Exception, while the missing
				// NTUSER.DAT is logged with the SID alone.
				Assert.Contains("Unexpected error processing SID " + noClasses + "\nSystem.ComponentModel.Win32Exception", log);
				// Only the hive that was loaded before the run is left under HKEY_USERS.
				Assert.Equal(new[] { loaded, loaded + "_classes" }, Directory.GetDirectories(box.Users).Select(Path.GetFileName).OrderBy(name => name));
				Assert.True(Directory.Exists(systemProgram));
			}
		}

		/// <summary>
		/// Fills a user's hive and classes hive, the machine's installer data for the SID and the
		/// per-user program folder.
		/// </summary>
		private static string[] Profile(Sandbox box, string sid, string hive, string classes)
		{
			foreach (var key in UserKeys)
				box.Key(hive, key, Sandbox.ProductCode, "");
			// The value is encoded as UTF-16 without a terminator, unlike MachineTests.Utf16.
			box.Key(hive, DisabledItems, "item", System.Text.Encoding.Unicode.GetBytes(@"C:\A\ee4pNETloader64.dll"));
			box.Key(classes, @"CLSID\{EE000000-3421-4932-A0FE-FB95AF9B08AA}");
			// This is the machine-side installer record for this SID, which the run must delete.
			box.Key(box.Hklm, UserData + sid + @"\Products\" + Sandbox.ProductCode);
			box.Folder(@"Users\" + sid + @"\AppData\Local\" + Sandbox.Product + @"\Program");
			// The caller reads the result as index 0 for the user hive and index 1 for the classes
			// hive.
			return new[] { hive, classes };
		}
	}
}
