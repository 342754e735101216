/*
 * Asks for the MTA client folder: on the first start, when no saved folder is usable, and again
 * when the main window changes the folder. The field starts with DetectedPath, set before each
 * show. OK accepts the folder or any folder up to four levels inside it that MtaLocator traces
 * back to Multi Theft Auto.exe, stores the root in BPath.MtaPath and records whether it differs
 * from the detected install; a folder without the exe keeps the dialog open. Cancel changes
 * nothing. The same instance is shown again later, so it is hidden, not disposed, between shows.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MibeLix.Forms
{
	public class Initial : Form
	{
		/// <summary>
		/// The detected install's folder, or null when none was found; set before each show.
		/// </summary>
		public string DetectedPath;

		/// <summary>
		/// True when the folder accepted by OK is not the detected install.
		/// </summary>
		public bool PathPickedManually;

		private IContainer components;

		private Label labelInfo;

		private TextBox textPath;

		private Button buttonBrowse;

		private Button buttonOK;

		private Button buttonCancel;

		private FolderBrowserDialog folderBrowser;

		public Initial()
		{
			InitializeComponent();
		}

		private void Initial_VisibleChanged(object sender, EventArgs e)
		{
			// Refilled on every show, because Load and Shown run only for the first one.
			if (!Visible)
			{
				return;
			}
			textPath.Text = DetectedPath ?? "";
			labelInfo.Text = (DetectedPath != null)
				? "An MTA:SA installation was detected. Check the folder below and press OK, or choose the folder you play NFS:SA with."
				: "No MTA:SA installation was detected. Choose the MTA San Andreas folder that holds Multi Theft Auto.exe.";
		}

		private void buttonBrowse_Click(object sender, EventArgs e)
		{
			folderBrowser.SelectedPath = textPath.Text;
			if (folderBrowser.ShowDialog(this) == DialogResult.OK)
			{
				textPath.Text = folderBrowser.SelectedPath;
			}
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			string root = MtaLocator.FindMtaRoot(textPath.Text);
			if (root == null)
			{
				MessageBox.Show(this, "Multi Theft Auto.exe was not found in this folder.\nChoose the MTA San Andreas folder.", "MTA folder not found", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
			BPath.MtaPath = root;
			PathPickedManually = !MtaLocator.SamePath(root, DetectedPath);
			DialogResult = DialogResult.OK;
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
			labelInfo = new System.Windows.Forms.Label();
			textPath = new System.Windows.Forms.TextBox();
			buttonBrowse = new System.Windows.Forms.Button();
			buttonOK = new System.Windows.Forms.Button();
			buttonCancel = new System.Windows.Forms.Button();
			folderBrowser = new System.Windows.Forms.FolderBrowserDialog();
			components.Add(folderBrowser);
			SuspendLayout();
			labelInfo.Location = new System.Drawing.Point(12, 9);
			labelInfo.Name = "labelInfo";
			labelInfo.Size = new System.Drawing.Size(456, 40);
			labelInfo.TabIndex = 0;
			textPath.Location = new System.Drawing.Point(12, 56);
			textPath.Name = "textPath";
			textPath.Size = new System.Drawing.Size(346, 22);
			textPath.TabIndex = 1;
			buttonBrowse.Location = new System.Drawing.Point(364, 53);
			buttonBrowse.Name = "buttonBrowse";
			buttonBrowse.Size = new System.Drawing.Size(104, 28);
			buttonBrowse.TabIndex = 2;
			buttonBrowse.Text = "Browse...";
			buttonBrowse.Click += new System.EventHandler(buttonBrowse_Click);
			buttonOK.Location = new System.Drawing.Point(294, 94);
			buttonOK.Name = "buttonOK";
			buttonOK.Size = new System.Drawing.Size(84, 28);
			buttonOK.TabIndex = 3;
			buttonOK.Text = "OK";
			buttonOK.Click += new System.EventHandler(buttonOK_Click);
			buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			buttonCancel.Location = new System.Drawing.Point(384, 94);
			buttonCancel.Name = "buttonCancel";
			buttonCancel.Size = new System.Drawing.Size(84, 28);
			buttonCancel.TabIndex = 4;
			buttonCancel.Text = "Cancel";
			folderBrowser.Description = "Choose the MTA San Andreas folder";
			folderBrowser.ShowNewFolderButton = false;
			AutoScaleDimensions = new System.Drawing.SizeF(120f, 120f);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			base.AcceptButton = buttonOK;
			base.CancelButton = buttonCancel;
			base.ClientSize = new System.Drawing.Size(480, 134);
			base.Controls.Add(labelInfo);
			base.Controls.Add(textPath);
			base.Controls.Add(buttonBrowse);
			base.Controls.Add(buttonOK);
			base.Controls.Add(buttonCancel);
			base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "Initial";
			base.ShowInTaskbar = true;
			base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			Text = "NFS:SA Booster - MTA folder";
			base.VisibleChanged += new System.EventHandler(Initial_VisibleChanged);
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
