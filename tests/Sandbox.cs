using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using Xunit;

namespace TorraDor.Tests
{
	/// <summary>
	/// A machine of the test's own: a registry store in Mono's layout (each key a folder with a
	/// lower-cased name, its values in values.xml), program folders, profiles and a TMPDIR, and a
	/// silent run of the built program against them.
	/// </summary>
	sealed class Sandbox : IDisposable
	{
		public const string ProductCode = "0123456789ABCDEF0123456789ABCDEF";
		public const string MsiCode = "{76543210-BA98-FEDC-1032-547698BADCFE}";
		public const string Product = @"TellaNix\TellaNix for presentations";

		public readonly string Root = Path.Combine(Path.GetTempPath(), "TorraDor.Tests." + Guid.NewGuid().ToString("N"));
		public string Store { get { return Folder("registry"); } }
		public string Hklm { get { return Path.Combine(Store, "LocalMachine"); } }
		public string Users { get { return Path.Combine(Store, "Users"); } }

		public Dictionary<string, string> Variables
		{
			get
			{
				return new Dictionary<string, string> {
					{ "MONO_REGISTRY_PATH", Store }, { "TMPDIR", Folder("tmp") }, { "SystemDrive", Root },
					{ "programdata", Folder("ProgramData") }, { "programfiles", Folder("ProgramFiles") }, { "programfiles(x86)", Folder("ProgramFiles32") } };
			}
		}

		public string Folder(string path)
		{
			return Directory.CreateDirectory(Path.Combine(Root, path.Replace('\\', '/'))).FullName;
		}
		/// <summary>
		/// Writes the key at path under hive (a store folder, or a hive file in the stand-in's
		/// layout), with string values for strings and binary values for byte arrays.
		/// </summary>
		public void Key(string hive, string path, params object[] namesAndValues)
		{
			var values = "";
			for (int i = 0; i < namesAndValues.Length; i += 2)
			{
				var bytes = namesAndValues[i + 1] as byte[];
				values += String.Format("<value name=\"{0}\" type=\"{1}\">{2}</value>\n", SecurityElement.Escape((string)namesAndValues[i]),
					bytes != null ? "bytearray" : "string", bytes != null ? Convert.ToBase64String(bytes) : SecurityElement.Escape((string)namesAndValues[i + 1]));
			}
			File.WriteAllText(Path.Combine(Directory.CreateDirectory(KeyPath(hive, path)).FullName, "values.xml"), "<values>\n" + values + "</values>");
		}
		public bool Has(string hive, string path)
		{
			return Directory.Exists(KeyPath(hive, path));
		}
		public string Values(string hive, string path)
		{
			var file = Path.Combine(KeyPath(hive, path), "values.xml");
			return File.Exists(file) ? File.ReadAllText(file) : "";
		}
		private static string KeyPath(string hive, string path)
		{
			return Path.Combine(hive, path.ToLowerInvariant().Replace('\\', '/'));
		}

		/// <summary>
		/// Runs the program with /s and no display, so a window or message box would fail the
		/// run, and returns its log.
		/// </summary>
		public string Run(params string[] args)
		{
			var start = new ProcessStartInfo("mono", "\"" + typeof(Cleaner).Assembly.Location + "\" " + String.Join(" ", args) + " /s") { UseShellExecute = false };
			foreach (var variable in Variables)
				start.EnvironmentVariables[variable.Key] = variable.Value;
			start.EnvironmentVariables.Remove("DISPLAY");
			using (var process = Process.Start(start))
			{
				Assert.True(process.WaitForExit(60000));
				Assert.Equal(0, process.ExitCode);
			}
			return File.ReadAllText(Directory.GetFiles(Folder("tmp"), "TorraDor_log_*.txt").Single());
		}
		/// <summary>
		/// Makes a file that cannot be deleted until Dispose (needs root).
		/// </summary>
		public string LockedFile(string folder)
		{
			locked = Path.Combine(Folder(folder), "locked.dll");
			File.WriteAllText(locked, "");
			Chattr("+i");
			return locked;
		}
		private void Chattr(string flag)
		{
			using (var process = Process.Start(new ProcessStartInfo("chattr", flag + " \"" + locked + "\"") { UseShellExecute = false }))
			{
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
			}
		}
		private string locked;

		public void Dispose()
		{
			if (locked != null)
				Chattr("-i");
			Directory.Delete(Root, true);
		}
	}
}
