/*
 * These tests check the machine-wide clean-up that runs under /m. Each test seeds a fresh Sandbox
 * with registry keys, installer folder values and program folders, then runs the built program
 * silently. It then checks the returned log and what is left in the store and on disk. The last
 * test needs root, because Sandbox.LockedFile marks a file immutable so that it cannot be deleted
 * during the run.
 */
using System.IO;
using System.Text;
using Xunit;

namespace TorraDor.Tests
{
	public class MachineTests
	{
		[Fact]
		public void MachineCleanUpRemovesFoldersAndInstallerRecords()
		{
			using (var box = new Sandbox())
			{
				var installer = @"Software\Microsoft\Windows\CurrentVersion\Installer\";
				// Each of these keys gets a value named after ProductCode, and the run must delete
				// every one of them whole.
				var removed = new[] {
					@"Software\Classes\Installer\Features\" + Sandbox.ProductCode, @"Software\Classes\Installer\Products\" + Sandbox.ProductCode,
					installer + @"UserData\S-1-5-18\Components\C1", installer + @"UserData\S-1-5-18\Products\" + Sandbox.ProductCode,
					@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Sandbox.MsiCode, installer + @"UpgradeCodes\D2D5C193D06DF7A4DB11543E49FFD889",
					@"Software\Microsoft\Office\PowerPoint\Addins\ee4pNET.AddIn",
					@"Software\Classes\CLSID\{EE000001-3942-40F3-84CC-9F79304AF198}", @"Software\Classes\ee4pNET.TaskPane",
					@"Software\Classes\Installer\UpgradeCodes\D2D5C193D06DF7A4DB11543E49FFD889" };
				foreach (var key in removed)
					box.Key(box.Hklm, key, Sandbox.ProductCode, "");
				// This component key holds a value under a different name from ProductCode, so it
				// must survive while C1 goes.
				box.Key(box.Hklm, installer + @"UserData\S-1-5-18\Components\C2", "FEDCBA9876543210FEDCBA9876543210", "");
				var msiFolder = box.Folder(@"Windows\Installer\" + Sandbox.MsiCode);
				var programFolder = box.Folder("ProgramFiles") + @"\" + Sandbox.Product + @"\Program\";
				// These are three value names: the installer cache folder, the program folder with
				// a trailing backslash, and an unrelated path. Only the first two may be dropped.
				box.Key(box.Hklm, installer + "Folders", msiFolder, "", programFolder, "", @"C:\Other\", "");
				box.Folder(@"ProgramFiles\" + Sandbox.Product + @"\Program");
				// This sibling folder keeps the vendor folder under ProgramFiles non-empty, so
				// that folder must stay.
				box.Folder(@"ProgramFiles\TellaNix\Other");
				box.Folder(@"ProgramData\" + Sandbox.Product + @"\Customization");

				var log = box.Run("/m");

				Assert.Contains("+++ Clean-up complete +++", log);
				Assert.DoesNotContain("Unexpected error", log);
				// Passing /m alone must not start the per-user part.
				Assert.DoesNotContain("+++ Cleaning users +++", log);
				Assert.All(removed, key => Assert.False(box.Has(box.Hklm, key), key));
				Assert.True(box.Has(box.Hklm, installer + @"UserData\S-1-5-18\Components\C2"));
				var folders = box.Values(box.Hklm, installer + "Folders");
				Assert.DoesNotContain(msiFolder, folders);
				Assert.DoesNotContain(programFolder, folders);
				Assert.Contains(@"C:\Other\", folders);
				Assert.False(Directory.Exists(msiFolder));
				// The vendor folder goes once it is empty, and stays while it holds anything else.
				Assert.False(Directory.Exists(Path.Combine(box.Root, "ProgramData/TellaNix")));
				Assert.False(Directory.Exists(Path.Combine(box.Root, "ProgramFiles/TellaNix/TellaNix for presentations")));
				Assert.True(Directory.Exists(Path.Combine(box.Root, "ProgramFiles/TellaNix/Other")));
			}
		}

		[Fact]
		public void DisabledItemsNamingALoaderAreRemovedOnce()
		{
			using (var box = new Sandbox())
			{
				var items = @"Software\Microsoft\Office\16.0\PowerPoint\Resiliency\DisabledItems";
				// The WOW6432Node view and another Office version are seeded too, so more than one
				// DisabledItems key must be searched.
				var wowItems = @"Software\WOW6432Node\Microsoft\Office\12.0\PowerPoint\Resiliency\DisabledItems";
				// Only binary values that name a loader go. "both" names two loaders, "other"
				// names none, and "text" is a string value even though it names a loader.
				box.Key(box.Hklm, items, "both", Utf16(@"C:\A\ee4pNETloader32.dll;C:\A\ee4pNETloader64.dll"), "other", Utf16(@"C:\A\other.dll"),
					"text", @"C:\A\ee4pNETloader.dll");
				box.Key(box.Hklm, wowItems, "one", Utf16(@"C:\A\ee4pNETloader.dll"));

				var log = box.Run("/m");

				Assert.DoesNotContain("could not be removed", log);
				var values = box.Values(box.Hklm, items);
				Assert.DoesNotContain("\"both\"", values);
				Assert.Contains("\"other\"", values);
				Assert.Contains("\"text\"", values);
				Assert.DoesNotContain("\"one\"", box.Values(box.Hklm, wowItems));
			}
		}

		[Fact]
		public void FolderThatCannotBeDeletedIsDeletedAtReboot()
		{
			using (var box = new Sandbox())
			{
				// The immutable locked.dll sits in ProgramData under the product's Program folder.
				var locked = box.LockedFile(@"ProgramData\" + Sandbox.Product + @"\Program");
				var program = Path.GetDirectoryName(locked);

				var log = box.Run("/m");

				Assert.Contains("Delayed until reboot.", log);
				Assert.Contains("+++ Clean-up complete - reboot required +++", log);
				// The file and the folders it keeps from being deleted are queued deepest first:
				// the file, then Program, then the product folder. They are read back as one path
				// per line.
				Assert.Equal(new[] { locked, program, Path.GetDirectoryName(program) }, File.ReadAllLines(Path.Combine(box.Store, "PendingFileRenameOperations")));
			}
		}

		/// <summary>
		/// Appends a NUL terminator and encodes the text as UTF-16LE, so that Key stores it as a
		/// bytearray value.
		/// </summary>
		private static byte[] Utf16(string text)
		{
			return Encoding.Unicode.GetBytes(text + "\0");
		}
	}
}
