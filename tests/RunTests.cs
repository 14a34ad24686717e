using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TorraDor.Tests
{
	public class RunTests
	{
		/// <summary>
		/// Cleaner keeps its log and reboot flag for the whole process, so this is the only run
		/// inside the test process; it needs a display.
		/// </summary>
		[Fact]
		public void WindowShowsEachLogLineAndAsksForReboot()
		{
			using (var box = new Sandbox())
			{
				foreach (var variable in box.Variables)
					Environment.SetEnvironmentVariable(variable.Key, variable.Value);
				box.LockedFile(@"ProgramFiles\" + Sandbox.Product);
				var shown = new List<string>();
				var messages = new List<string>();
				var finished = false;
				var thread = new Thread(() =>
				{
					var window = new Progress(true, false);
					var label = window.Controls.OfType<Label>().Single();
					var bar = window.Controls.OfType<ProgressBar>().Single();
					label.TextChanged += (sender, e) => shown.Add(label.Text);
					var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
					timer.Tick += (sender, e) =>
					{
						foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form != window).ToList())
						{
							messages.Add(form.Text);
							form.Close();
						}
						if (window.Controls.OfType<Button>().Single().Enabled)
						{
							finished = bar.Style == ProgressBarStyle.Continuous && bar.Value == 100;
							window.Close();
						}
					};
					Application.Run(window);
				});
				thread.SetApartmentState(ApartmentState.STA);
				thread.Start();
				Assert.True(thread.Join(60000));

				Assert.True(finished);
				// Once the worker thread opens the message box, Mono can hand the label its lines out of
				// order, so they are compared as a set; the last one stays last.
				var logged = File.ReadAllLines(Cleaner.LogPath).Where(line => line.Contains('\t')).Select(line => line.Split('\t')[1]);
				Assert.Equal(logged.Distinct().OrderBy(line => line), shown.Distinct().OrderBy(line => line));
				Assert.Equal("+++ Clean-up complete - reboot required +++", shown.Last());
				// The reboot message box, the only one, as the log holds no error.
				Assert.Equal(new[] { Cleaner.Version }, messages);
				File.Delete(Cleaner.LogPath);
			}
		}

		[Fact]
		public void SilentRunCleansBothPartsWithNoWindowAndWritesItsLog()
		{
			using (var box = new Sandbox())
			{
				var log = box.Run("/u", "/m");

				Assert.Contains("\tParameters: /u /m /s\n", log);
				Assert.Contains("\t+++ Cleaning machine +++\n", log);
				Assert.Contains("\t+++ Cleaning users +++\n", log);
				Assert.EndsWith("\t+++ Clean-up complete +++\n", log);
			}
		}
	}
}
