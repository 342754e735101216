/*
 * The program as a user starts it, on a display: Program's start and exit from the tray, the
 * single copy, the choice of the game folder, the first-run dialog and the main window's controls.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MibeLix.Forms;
using Microsoft.Win32;
using Xunit;

namespace MibeLix.Tests
{
    public class FormTests : GameTest
    {
        /// <summary>
        /// The test creates and deletes this key; its Last Install Location value is how the
        /// saved-folder test makes MtaLocator find a registered install.
        /// </summary>
        private const string InstallKey = @"SOFTWARE\Multi Theft Auto: San Andreas All\9.9";

        /// <summary>
        /// Counts the starts Program has logged, or 0 before the log exists, to tell whether Main
        /// got as far as starting.
        /// </summary>
        private static int Starts => !File.Exists(Log.FilePath) ? 0
            : File.ReadAllLines(Log.FilePath).Count(l => l.Contains(") starting"));

        /// <summary>
        /// Marking the settings initialized lets Program.Main skip the first-run dialog and use the
        /// saved folder.
        /// </summary>
        private static void SaveFolder(string path, bool manual)
        {
            Program.SaveMtaPath(path, manual);
            Settings.Initialized = true;
        }

        /// <summary>
        /// Returns true so that RunUi counts the exit as a finished step.
        /// </summary>
        private static bool Exit()
        {
            Field<ToolStripMenuItem>(Program.MainForm, "menuExit").PerformClick();
            return true;
        }

        /// <summary>
        /// Closes the message box with this caption, once the program shows it, by the named
        /// button if one is given.
        /// </summary>
        private static bool CloseMessage(string caption, string button = null)
        {
            // A message box is found among the open forms by its form type's name and its caption;
            // while none is shown this returns false, and RunUi tries the step again on the next
            // tick.
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Text == caption);
            if (box != null && button != null)
                box.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
            else if (box != null)
                box.Close();
            return box != null;
        }

        private static void Click(Form form, string button)
        {
            // Posted, so that a dialog it opens runs its own loop outside the driver's tick.
            form.BeginInvoke((Action)(() => Field<Button>(form, button).PerformClick()));
        }

        [Fact]
        public void Start_clears_the_cache_on_a_new_version_runs_hidden_and_exits_from_the_tray()
        {
            // A stored version of 2 differs from the current one, so the start must clear the
            // cache, including the stale entry written next.
            SaveFolder(Game, true);
            Settings.StoredVersion = 2;
            File.WriteAllBytes(BPath.GetTemp("vdtc\\") + "stale", new byte[10]);
            StartScript();
            // The step passes only when the program is connected and ready while the window is
            // hidden and the tray icon shown, which is what starting by autorun should leave.
            RunUi(() => Program.Main(new[] { "-autorun" }),
                () => Activity.IsConnected && Commander.Ready && !Program.MainForm.Visible
                    && Field<NotifyIcon>(Program.MainForm, "notifyIcon").Visible,
                Exit);
            Assert.Equal(Program.VersionCount, Settings.StoredVersion);
            Assert.Equal(0, CacheCount);
            Assert.False(Activity.IsConnected || Commander.Ready);
            // Exit makes Main return, and the background work is expected to be stopped and logged
            // as stopped by then.
            Assert.EndsWith("stopped.", File.ReadAllLines(Log.FilePath).Last());
        }

        [Fact]
        public void A_second_copy_started_by_autorun_quits_silently()
        {
            int starts = Starts;
            // Owning the program's mutex makes Program.Main see a running copy; with no steps,
            // RunUi only passes if Main returns by itself.
            using (Mutex running = new Mutex(true, Program.MutexName, out bool created))
            {
                Assert.True(created);
                RunUi(() => Program.Main(new[] { "-autorun" }));
                // A mutex must be released on the thread that owns it, so this stays inside the
                // using block.
                running.ReleaseMutex();
            }
            Assert.Equal(starts, Starts);
        }

        [Fact]
        public void Saved_folder_gives_way_to_the_registered_install_unless_picked_by_hand()
        {
            string installed = NewGame();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(InstallKey))
                key.SetValue("Last Install Location", installed);
            try
            {
                // A folder picked by hand is kept even though a registered install exists.
                SaveFolder(Game, true);
                RunUi(() => Program.Main(new[] { "-autorun" }), Exit);
                Assert.Equal(Game, Settings.MtaPath);

                SaveFolder(Game, false);
                // A folder that was not picked by hand gives way to the registered install, and
                // Main then shows the "NFS:SA Booster" message, which must be closed before Exit.
                RunUi(() => Program.Main(new[] { "-autorun" }), () => CloseMessage("NFS:SA Booster"), Exit);
                Assert.True(MtaLocator.SamePath(installed, Settings.MtaPath));
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(InstallKey); }
        }

        [Fact]
        public void Outdated_server_is_told_by_the_message_that_offers_the_update()
        {
            // A recording xdg-open first on PATH.
            string bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName, opened = Path.Combine(Root, "opened");
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$@\" > '" + opened + "'\n");
            // The stub must be executable to be found on PATH.
            System.Diagnostics.Process.Start("chmod", "+x " + bin + "/xdg-open").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            // A required version of 4 makes Activity report outdated, which Main's timer turns
            // into the message that offers the update.
            StartScript(required: 4);
            Activity.Start();
            RunUi(() =>
            {
                // Main's timer reads Program.StatusForm.Visible, so it needs a status form even
                // though Program.Main is not run.
                Program.StatusForm = new Status();
                Application.Run(Program.MainForm = new Main());
            },
                () => CloseMessage("NFS:SA Booster is outdated", "Yes"),
                () => File.Exists(opened),
                Exit);
            // The stub wrote its arguments, so this checks the exact address opened.
            Assert.Equal(Program.UpdateUrl + Program.VersionCount, File.ReadAllText(opened).Trim());
            Assert.Equal(4, Activity.RequiredVersion);
            Assert.False(Activity.IsConnected);
        }

        [Fact]
        public void First_run_saves_the_folder_and_defaults_and_cancel_ends_the_program()
        {
            // Resetting these forces the first-run dialog and lets the asserts below show that the
            // first run writes HIGH quality and turns autorun on.
            Settings.Initialized = false;
            Settings.Quality = VinilizerQuality.MEDIUM;
            Program.SetAutorun(false);
            RunUi(() => Program.Main(new string[0]),
                () => Program.InitialForm.Visible,
                () =>
                {
                    // A folder one level inside the game root, which the dialog traces back to the
                    // root itself.
                    Field<TextBox>(Program.InitialForm, "textPath").Text = Path.Combine(Game, "mods");
                    Field<Button>(Program.InitialForm, "buttonOK").PerformClick();
                    return true;
                },
                () => Program.MainForm.Visible,
                Exit);
            Assert.True(Settings.Initialized);
            Assert.Equal(MtaLocator.Normalize(Game), Settings.MtaPath);
            Assert.Equal(VinilizerQuality.HIGH, Settings.Quality);
            Assert.True(Program.IsAutorunEnabled());
            // Autorun is turned off again so that it does not stay enabled after the test.
            Program.SetAutorun(false);

            Settings.Initialized = false;
            // An unchanged generation after Cancel shows that the background work was never
            // started.
            int generation = Activity.Generation;
            RunUi(() => Program.Main(new string[0]),
                () => Program.InitialForm.Visible,
                () => { Field<Button>(Program.InitialForm, "buttonCancel").PerformClick(); return true; });
            Assert.False(Settings.Initialized);
            Assert.Equal(generation, Activity.Generation);
            // The tray icon is only made visible when the main window loads, so it stays hidden
            // after Cancel.
            Assert.False(Field<NotifyIcon>(Program.MainForm, "notifyIcon").Visible);
        }

        [Fact]
        public void Folder_dialog_takes_the_game_root_and_tells_the_detected_folder_from_a_picked_one()
        {
            string other = NewGame();
            // One dialog instance is shown twice, as the program reuses it, and DetectedPath stays
            // Game for both shows.
            Initial dialog = new Initial { DetectedPath = Game };
            DialogResult[] results = new DialogResult[2];
            bool[] manual = new bool[2];
            Func<string, Func<bool>> pick = folder => () =>
            {
                // Returning false until the dialog shows makes RunUi retry the step on its next
                // tick.
                if (!dialog.Visible)
                    return false;
                // The field is refilled with the detected folder on each show, even after the
                // first show's edit.
                Assert.Equal(Game, Field<TextBox>(dialog, "textPath").Text);
                Field<TextBox>(dialog, "textPath").Text = Path.Combine(folder, "mods", "deathmatch");
                Field<Button>(dialog, "buttonOK").PerformClick();
                return true;
            };
            RunUi(() =>
            {
                results[0] = dialog.ShowDialog();
                manual[0] = dialog.PathPickedManually;
                results[1] = dialog.ShowDialog();
                manual[1] = dialog.PathPickedManually;
            }, pick(Game), pick(other));
            Assert.Equal(new[] { DialogResult.OK, DialogResult.OK }, results);
            // A folder inside the detected install is not manual; a folder inside another game is.
            Assert.Equal(new[] { false, true }, manual);
            Assert.Equal(MtaLocator.Normalize(other), BPath.MtaPath);
        }

        [Fact]
        public void Main_window_sets_quality_and_autorun_and_changes_the_folder()
        {
            string other = NewGame();
            Program.SetAutorun(false);
            // The heartbeat runs in the other game's booster folder, so a connection comes only
            // after the folder is changed to it.
            StartScript(game: other);
            Main main = null;
            RunUi(() =>
            {
                Program.InitialForm = new Initial();
                Program.StatusForm = new Status();
                Application.Run(main = Program.MainForm = new Main());
            },
                () => main.Visible,
                () =>
                {
                    // Index 0 is MEDIUM in the order of Main's quality list.
                    Field<ComboBox>(main, "comboQuality").SelectedIndex = 0;
                    Assert.Equal(VinilizerQuality.MEDIUM, Settings.Quality);
                    Field<CheckBox>(main, "checkAutorun").Checked = true;
                    Assert.True(Program.IsAutorunEnabled());
                    Field<CheckBox>(main, "checkAutorun").Checked = false;
                    Assert.False(Program.IsAutorunEnabled());
                    // The click runs later on the UI thread, so the next step waits for the dialog
                    // to appear.
                    Click(main, "buttonChangeFolder");
                    return true;
                },
                () => Program.InitialForm.Visible,
                () =>
                {
                    Field<TextBox>(Program.InitialForm, "textPath").Text = other;
                    Field<Button>(Program.InitialForm, "buttonOK").PerformClick();
                    return true;
                },
                () => Settings.MtaPath == MtaLocator.Normalize(other) && Commander.Ready && !Program.StatusForm.Visible,
                Exit);
            // The other game is not the folder the dialog was given as detected, so it counts as
            // picked by hand.
            Assert.True(Settings.MtaPathManual);
            Assert.Equal("ok", Send(Paintjob));
            // The quality set to MEDIUM above makes the paintjob texture 512 wide instead of the
            // 1024 it has at HIGH.
            Assert.Equal(512, BitConverter.ToInt32(File.ReadAllBytes(Booster + "VinilizerRT.dds"), 16));
        }
    }
}
