/*
 * The main window and the tray icon. The icon shows once the window loads and stays from then on,
 * with a menu to open the window and to exit; closing the window only hides it. Started by autorun,
 * the window hides as soon as it shows. A timer refreshes the connection state, the worker's
 * message, the served command count and the game folder once a second, and shows the outdated
 * message once when Activity turns outdated. The quality choice is saved and requested from
 * Vinilizer; the autorun box writes the Run value; changing the folder shows the first-run dialog
 * again, saves the folder and waits for the script to connect. Exit ends Application.Run, so
 * Program shuts the background work down.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MibeLix.Forms
{
	public class Main : Form
	{
		/// <summary>
		/// Set by Program when the game folder was switched without the user choosing it; told to
		/// the user on the first show.
		/// </summary>
		public bool PathAutoChanged;

		/// <summary>
		/// Set by Program after the first-run setup; shows a balloon tip on the first show.
		/// </summary>
		public bool ShowTrayNotification;

		/// <summary>
		/// The quality levels in the order of the combo box items.
		/// </summary>
		private static readonly VinilizerQuality[] Qualities = new VinilizerQuality[3]
		{
			VinilizerQuality.MEDIUM,
			VinilizerQuality.HIGH,
			VinilizerQuality.VERY_HIGH
		};

		/// <summary>
		/// Started by autorun, the window starts minimized and hides on its first show.
		/// </summary>
		private bool startHidden;

		private bool wasOutdated;

		private IContainer components;

		private NotifyIcon notifyIcon;

		private ContextMenuStrip menuTray;

		private ToolStripMenuItem menuOpen;

		private ToolStripMenuItem menuExit;

		private Label labelStatus;

		private Label labelMessage;

		private Label labelServed;

		private Label labelFolder;

		private Label labelQuality;

		private ComboBox comboQuality;

		private CheckBox checkAutorun;

		private Button buttonChangeFolder;

		private Timer timerStatus;

		public Main()
		{
			InitializeComponent();
			startHidden = Program.ByAutorun;
			if (startHidden)
			{
				base.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			}
		}

		public static void ShowOutdatedMessage(IWin32Window owner)
		{
			if (MessageBox.Show(owner, "The NFS:SA server requires booster version " + Activity.RequiredVersion + ", but this is version " + Program.VersionCount + ".\n\nOpen the download page of the new version?", "NFS:SA Booster is outdated", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
			{
				Program.OpenUrl(Program.UpdateUrl + Program.VersionCount);
			}
		}

		private void Main_Load(object sender, EventArgs e)
		{
			// Shown only now, so that a Cancel in the first-run dialog never puts it up.
			notifyIcon.Visible = true;
			comboQuality.SelectedIndex = Array.IndexOf(Qualities, Settings.Quality);
			checkAutorun.Checked = Program.IsAutorunEnabled();
			Program.RefreshAutorunPath();
			RefreshStatus();
		}

		private void Main_Shown(object sender, EventArgs e)
		{
			// Hidden only once shown: Mono's message loop stops running timers for a main form
			// that was never shown.
			if (startHidden)
			{
				startHidden = false;
				Hide();
			}
			if (ShowTrayNotification)
			{
				ShowTrayNotification = false;
				notifyIcon.ShowBalloonTip(5000, "NFS:SA Booster", "The booster keeps running in the system tray. Double-click its icon to open this window.", ToolTipIcon.Info);
			}
			if (PathAutoChanged)
			{
				PathAutoChanged = false;
				MessageBox.Show(this, "The MTA folder was switched to the active MTA installation:\n" + BPath.MtaPath, "NFS:SA Booster", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		private void Main_FormClosing(object sender, FormClosingEventArgs e)
		{
			// The close button only hides the window; Exit and Windows shutting down end the program.
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				Hide();
			}
		}

		private void Main_FormClosed(object sender, FormClosedEventArgs e)
		{
			notifyIcon.Visible = false;
		}

		private void OpenWindow(object sender, EventArgs e)
		{
			Show();
			base.WindowState = System.Windows.Forms.FormWindowState.Normal;
			Activate();
		}

		private void menuExit_Click(object sender, EventArgs e)
		{
			notifyIcon.Visible = false;
			Application.Exit();
		}

		private void timerStatus_Tick(object sender, EventArgs e)
		{
			RefreshStatus();
			bool turnedOutdated = Activity.IsOutdated && !wasOutdated;
			// Recorded before the modal box, whose loop keeps the timer ticking.
			wasOutdated = Activity.IsOutdated;
			// The status dialog shows its own message while it waits.
			if (turnedOutdated && !Program.StatusForm.Visible)
			{
				ShowOutdatedMessage(this);
			}
		}

		private void RefreshStatus()
		{
			if (Activity.IsOutdated)
			{
				labelStatus.Text = "Outdated: the server requires booster version " + Activity.RequiredVersion + ".";
			}
			else if (Activity.IsConnected)
			{
				labelStatus.Text = Commander.Ready ? "Connected with the NFS:SA script." : "Connected, loading vinyl files...";
			}
			else if (Activity.Connecting)
			{
				labelStatus.Text = "Connecting with the NFS:SA script...";
			}
			else
			{
				labelStatus.Text = "Not connected. Join the NFS:SA server in MTA.";
			}
			labelMessage.Text = Commander.StatusMessage ?? "";
			labelServed.Text = "Textures served: " + Commander.CommandsServed;
			labelFolder.Text = "MTA folder: " + BPath.MtaPath;
		}

		private void comboQuality_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (comboQuality.SelectedIndex >= 0)
			{
				VinilizerQuality quality = Qualities[comboQuality.SelectedIndex];
				Settings.Quality = quality;
				Vinilizer.RequestQuality(quality);
			}
		}

		private void checkAutorun_CheckedChanged(object sender, EventArgs e)
		{
			Program.SetAutorun(checkAutorun.Checked);
		}

		private void buttonChangeFolder_Click(object sender, EventArgs e)
		{
			MtaLocator.Install installed = MtaLocator.DetectBest();
			Program.InitialForm.DetectedPath = (installed != null) ? installed.Path : BPath.MtaPath;
			if (Program.InitialForm.ShowDialog(this) == DialogResult.OK)
			{
				Program.SaveMtaPath(BPath.MtaPath, Program.InitialForm.PathPickedManually);
				Program.StatusForm.WaitForConnection(this);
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
			notifyIcon = new System.Windows.Forms.NotifyIcon(components);
			menuTray = new System.Windows.Forms.ContextMenuStrip(components);
			menuOpen = new System.Windows.Forms.ToolStripMenuItem();
			menuExit = new System.Windows.Forms.ToolStripMenuItem();
			labelStatus = new System.Windows.Forms.Label();
			labelMessage = new System.Windows.Forms.Label();
			labelServed = new System.Windows.Forms.Label();
			labelFolder = new System.Windows.Forms.Label();
			labelQuality = new System.Windows.Forms.Label();
			comboQuality = new System.Windows.Forms.ComboBox();
			checkAutorun = new System.Windows.Forms.CheckBox();
			buttonChangeFolder = new System.Windows.Forms.Button();
			timerStatus = new System.Windows.Forms.Timer(components);
			menuTray.SuspendLayout();
			SuspendLayout();
			menuOpen.Name = "menuOpen";
			menuOpen.Text = "Open";
			menuOpen.Click += new System.EventHandler(OpenWindow);
			menuExit.Name = "menuExit";
			menuExit.Text = "Exit";
			menuExit.Click += new System.EventHandler(menuExit_Click);
			menuTray.Items.AddRange(new System.Windows.Forms.ToolStripItem[2] { menuOpen, menuExit });
			menuTray.Name = "menuTray";
			notifyIcon.ContextMenuStrip = menuTray;
			notifyIcon.Icon = System.Drawing.SystemIcons.Application;
			notifyIcon.Text = "NFS:SA Booster";
			notifyIcon.DoubleClick += new System.EventHandler(OpenWindow);
			labelStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 10f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 238);
			labelStatus.Location = new System.Drawing.Point(12, 9);
			labelStatus.Name = "labelStatus";
			labelStatus.Size = new System.Drawing.Size(416, 43);
			labelStatus.TabIndex = 0;
			labelMessage.Location = new System.Drawing.Point(12, 52);
			labelMessage.Name = "labelMessage";
			labelMessage.Size = new System.Drawing.Size(416, 36);
			labelMessage.TabIndex = 1;
			labelServed.Location = new System.Drawing.Point(12, 90);
			labelServed.Name = "labelServed";
			labelServed.Size = new System.Drawing.Size(416, 20);
			labelServed.TabIndex = 2;
			labelFolder.AutoEllipsis = true;
			labelFolder.Location = new System.Drawing.Point(12, 112);
			labelFolder.Name = "labelFolder";
			labelFolder.Size = new System.Drawing.Size(416, 20);
			labelFolder.TabIndex = 3;
			labelQuality.Location = new System.Drawing.Point(12, 146);
			labelQuality.Name = "labelQuality";
			labelQuality.Size = new System.Drawing.Size(110, 20);
			labelQuality.TabIndex = 4;
			labelQuality.Text = "Vinyl quality:";
			comboQuality.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			comboQuality.Items.AddRange(new object[3] { "Medium", "High", "Very high" });
			comboQuality.Location = new System.Drawing.Point(128, 143);
			comboQuality.Name = "comboQuality";
			comboQuality.Size = new System.Drawing.Size(140, 24);
			comboQuality.TabIndex = 5;
			comboQuality.SelectedIndexChanged += new System.EventHandler(comboQuality_SelectedIndexChanged);
			checkAutorun.Location = new System.Drawing.Point(12, 178);
			checkAutorun.Name = "checkAutorun";
			checkAutorun.Size = new System.Drawing.Size(256, 24);
			checkAutorun.TabIndex = 6;
			checkAutorun.Text = "Start with Windows";
			checkAutorun.CheckedChanged += new System.EventHandler(checkAutorun_CheckedChanged);
			buttonChangeFolder.Location = new System.Drawing.Point(12, 212);
			buttonChangeFolder.Name = "buttonChangeFolder";
			buttonChangeFolder.Size = new System.Drawing.Size(180, 28);
			buttonChangeFolder.TabIndex = 7;
			buttonChangeFolder.Text = "Change MTA folder...";
			buttonChangeFolder.Click += new System.EventHandler(buttonChangeFolder_Click);
			timerStatus.Enabled = true;
			timerStatus.Interval = 1000;
			timerStatus.Tick += new System.EventHandler(timerStatus_Tick);
			AutoScaleDimensions = new System.Drawing.SizeF(120f, 120f);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			base.ClientSize = new System.Drawing.Size(440, 252);
			base.Controls.Add(labelStatus);
			base.Controls.Add(labelMessage);
			base.Controls.Add(labelServed);
			base.Controls.Add(labelFolder);
			base.Controls.Add(labelQuality);
			base.Controls.Add(comboQuality);
			base.Controls.Add(checkAutorun);
			base.Controls.Add(buttonChangeFolder);
			base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			base.Icon = System.Drawing.SystemIcons.Application;
			base.MaximizeBox = false;
			base.Name = "Main";
			base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			Text = "NFS:SA Booster";
			base.Load += new System.EventHandler(Main_Load);
			base.Shown += new System.EventHandler(Main_Shown);
			base.FormClosing += new System.Windows.Forms.FormClosingEventHandler(Main_FormClosing);
			base.FormClosed += new System.Windows.Forms.FormClosedEventHandler(Main_FormClosed);
			menuTray.ResumeLayout(false);
			ResumeLayout(false);
		}
	}
}
