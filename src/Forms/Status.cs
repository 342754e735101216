/*
 * Shows a modal status window that polls every half second until the game script connects and
 * caching finishes, or until a stage times out. WaitForConnection starts Activity and Commander,
 * resets the stage clock and opens the dialog. Each tick checks the stages in order. An outdated
 * state aborts. A connected and ready state returns OK. A connected state that is not yet ready
 * shows the caching text and still returns OK after 20 seconds. No connection for 30 seconds
 * offers Retry or Cancel. The dialog closes only through Finish.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MibeLix.Forms
{
	public class Status : Form
	{
		/// <summary>
		/// Measured from startedUtc, which Restart resets on each retry.
		/// </summary>
		private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30.0);

		/// <summary>
		/// Measured from the first connected tick; hitting it still returns OK rather than Abort.
		/// </summary>
		private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(20.0);

		private DateTime startedUtc;

		private DateTime connectedUtc;

		/// <summary>
		/// Set once per Restart, so a dropped and restored connection keeps the original
		/// connectedUtc.
		/// </summary>
		private bool wasConnected;

		private const int CP_NOCLOSE_BUTTON = 512;

		private IContainer components;

		private Label labelText;

		private Timer timerStatus;

		public Status()
		{
			InitializeComponent();
		}

		public DialogResult WaitForConnection(IWin32Window owner)
		{
			// Both services are started before the timer is enabled, so the first tick, about 500
			// ms later, polls them already running.
			Activity.Restart();
			Commander.Start();
			Restart();
			return ShowDialog(owner);
		}

		private void Restart()
		{
			startedUtc = DateTime.UtcNow;
			wasConnected = false;
			labelText.Text = "Connecting with NFS:SA script...";
			timerStatus.Interval = 500;
			timerStatus.Enabled = true;
		}

		private void timerStatus_Tick(object sender, EventArgs e)
		{
			if (Activity.IsOutdated)
			{
				timerStatus.Enabled = false;
				Main.ShowOutdatedMessage(this);
				Finish(DialogResult.Abort);
			}
			else if (Activity.IsConnected)
			{
				if (!wasConnected)
				{
					wasConnected = true;
					connectedUtc = DateTime.UtcNow;
				}
				if (Commander.Ready)
				{
					Finish(DialogResult.OK);
				}
				else
				{
					labelText.Text = "Caching vinyl files.\nThis can take a while...";
					if (DateTime.UtcNow - connectedUtc > LoadTimeout)
					{
						Finish(DialogResult.OK);
					}
				}
			}
			else if (DateTime.UtcNow - startedUtc > ConnectTimeout)
			{
				// Stopped before the modal box, because the box's message loop would keep
				// dispatching ticks and open more boxes; Restart re-enables it on Retry.
				timerStatus.Enabled = false;
				if (MessageBox.Show(this, "Unable to connect with the NFS:SA script.\n\nMake sure that:\n - MTA is running and you are connected to the NFS:SA server,\n - the game has fully loaded,\n - this is the MTA folder you play with:\n   " + BPath.MtaPath, "Can't connect", MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation) == DialogResult.Retry)
				{
					Restart();
				}
				else
				{
					Finish(DialogResult.Abort);
				}
			}
		}

		private void Finish(DialogResult result)
		{
			// Disabling first keeps a queued tick from calling Finish or showing a box again while
			// the form closes.
			timerStatus.Enabled = false;
			DialogResult = result;
			Close();
		}

		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams createParams = base.CreateParams;
				// CP_NOCLOSE_BUTTON (Win32 CS_NOCLOSE) disables the close button, so only Finish
				// ends the dialog.
				createParams.ClassStyle |= CP_NOCLOSE_BUTTON;
				return createParams;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			labelText = new System.Windows.Forms.Label();
			timerStatus = new System.Windows.Forms.Timer(components);
			SuspendLayout();
			labelText.Dock = System.Windows.Forms.DockStyle.Fill;
			labelText.Font = new System.Drawing.Font("Microsoft Sans Serif", 12f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 238);
			labelText.Location = new System.Drawing.Point(0, 0);
			labelText.Name = "labelText";
			labelText.Size = new System.Drawing.Size(348, 76);
			labelText.TabIndex = 0;
			labelText.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			timerStatus.Tick += new System.EventHandler(timerStatus_Tick);
			AutoScaleDimensions = new System.Drawing.SizeF(120f, 120f);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			base.ClientSize = new System.Drawing.Size(348, 76);
			base.Controls.Add(labelText);
			base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "Status";
			base.ShowInTaskbar = false;
			base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			base.TopMost = true;
			ResumeLayout(false);
		}
	}
}
