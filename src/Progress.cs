/*
 * Shows a window that runs Cleaner.Clean on a BackgroundWorker once the window appears, displays
 * each log message as status text, and enables Close when the run ends. Log messages are raised on
 * the worker thread and pass through ReportProgress, so the label is updated on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorraDor
{
	public class Progress : Form
	{
		/// <summary>
		/// All worker and log handlers are wired here, before Shown fires and Progress_Shown starts
		/// the worker.
		/// </summary>
		public Progress(bool machine, bool user)
		{
			InitializeComponent();
			this.machine = machine;
			this.user = user;

			Text = Cleaner.Version;

			worker.DoWork += Worker_DoWork;
			worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
			worker.ProgressChanged += Worker_ProgressChanged;
			worker.WorkerReportsProgress = true;
			Cleaner.LogUpdated += Cleaner_LogUpdated;
		}
		private void Progress_Shown(object sender, EventArgs e)
		{
			worker.RunWorkerAsync();
		}
		private void Worker_DoWork(object sender, DoWorkEventArgs e)
		{
			// Runs with silent set to false, so Cleaner's message boxes are shown from this worker
			// thread.
			Cleaner.Clean(machine, user, false);
		}
		private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (e.UserState is string)
				statusLabel.Text = e.UserState as string;
		}
		private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// The marquee bar becomes a full continuous bar whether Clean finished normally or
			// stopped after logging an error.
			closeButton.Enabled = true;
			progressBar.Style = ProgressBarStyle.Continuous;
			progressBar.Value = 100;
		}
		private void CloseButton_Click(object sender, EventArgs e)
		{
			Close();
		}
		private void Cleaner_LogUpdated(string message)
		{
			// The percentage 1 is ignored by Worker_ProgressChanged; only the message is used.
			if (worker != null)
				worker.ReportProgress(1, message);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}
		private void InitializeComponent()
		{
			var resources = new System.ComponentModel.ComponentResourceManager(typeof(Progress));
			progressBar = new System.Windows.Forms.ProgressBar();
			statusLabel = new System.Windows.Forms.Label();
			closeButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// progressBar
			// 
			progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			progressBar.Location = new System.Drawing.Point(12, 29);
			progressBar.Name = "progressBar";
			progressBar.Size = new System.Drawing.Size(620, 23);
			progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			progressBar.TabIndex = 0;
			// 
			// statusLabel
			// 
			statusLabel.AutoSize = true;
			statusLabel.Location = new System.Drawing.Point(9, 13);
			statusLabel.Name = "statusLabel";
			statusLabel.Size = new System.Drawing.Size(70, 13);
			statusLabel.TabIndex = 1;
			statusLabel.Text = "Please wait...";
			// 
			// closeButton
			// 
			closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			closeButton.Enabled = false;
			closeButton.Location = new System.Drawing.Point(558, 58);
			closeButton.Name = "closeButton";
			closeButton.Size = new System.Drawing.Size(75, 23);
			closeButton.TabIndex = 2;
			closeButton.Text = "&Close";
			closeButton.UseVisualStyleBackColor = true;
			closeButton.Click += new System.EventHandler(this.CloseButton_Click);
			// 
			// Progress
			// 
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(644, 93);
			this.ControlBox = false;
			this.Controls.Add(closeButton);
			this.Controls.Add(statusLabel);
			this.Controls.Add(progressBar);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "Progress";
			this.Text = "TorraDor v";
			this.Shown += new System.EventHandler(this.Progress_Shown);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private bool machine;
		private bool user;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.Label statusLabel;
		private System.Windows.Forms.Button closeButton;
		private BackgroundWorker worker = new BackgroundWorker();
	}
}
