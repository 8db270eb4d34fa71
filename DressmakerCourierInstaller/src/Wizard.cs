/*
 * Shows a setup window where the user picks the game folder and a host or player role, then runs
 * BgSetup.Install or BgSetup.Uninstall for that choice. Start reads the choices, locks both
 * buttons and hands the work to a pool thread. Say sends each progress line back to the window's
 * log. A last callback puts any link code in the bottom box and unlocks the buttons. Between Start
 * and that callback, the buttons are the only thing that stops a second setup from starting.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DressmakerCourier.Installer
{
    // The setup window: what /install and /uninstall do, for the game folder found on this PC, typed
    // or browsed, as the host (whose PC runs the courier and gets EEex) or as a player.
    internal sealed class Wizard : Form
    {
        /// <summary>
        /// Anchoring to both sides makes a control stretch as the window gets wider.
        /// </summary>
        private const AnchorStyles Across = AnchorStyles.Left | AnchorStyles.Right;

        private readonly TextBox folder = new TextBox { Name = "folder", Location = new Point(12, 30), Width = 470, Anchor = AnchorStyles.Top | Across };
        private readonly RadioButton host = new RadioButton { Name = "host", Text = "Host: this PC runs the courier and gets EEex", Location = new Point(12, 60), AutoSize = true };
        private readonly RadioButton player = new RadioButton { Name = "player", Text = "Player: the robe pack only", Location = new Point(12, 84), AutoSize = true, Checked = true };
        private readonly Button install = new Button { Name = "install", Text = "Install", Location = new Point(12, 114) };
        private readonly Button uninstall = new Button { Name = "uninstall", Text = "Uninstall", Location = new Point(96, 114) };
        /// <summary>
        /// Anchored top and bottom, the log grows taller with the window. The link code box is
        /// anchored to the bottom, so it stays below the log.
        /// </summary>
        private readonly TextBox log = new TextBox { Name = "log", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(12, 148), Size = new Size(560, 220), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | Across };
        private readonly TextBox code = new TextBox { Name = "code", ReadOnly = true, Location = new Point(12, 400), Width = 560, Anchor = AnchorStyles.Bottom | Across };

        public Wizard()
        {
            Text = "Sword Coast Courier setup " + BgSetup.Version;
            ClientSize = new Size(584, 436);
            var browse = new Button { Text = "Browse...", Location = new Point(492, 29), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            browse.Click += delegate
            {
                // The dialog opens at whatever folder is typed. The text box changes only when the
                // user confirms with OK.
                using (var dialog = new FolderBrowserDialog { SelectedPath = folder.Text })
                    if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
            };
            install.Click += delegate { Start(true); };
            uninstall.Click += delegate { Start(false); };
            Controls.AddRange(new Control[]
            {
                new Label { Text = "Baldur's Gate: Enhanced Edition folder:", Location = new Point(12, 10), AutoSize = true },
                folder, browse, host, player, install, uninstall, log,
                new Label { Text = "Link code to paste into Dressmaker (after a host install):", Location = new Point(12, 380), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left },
                code,
            });
            // If no game folder is found, the box is left empty for the user to type a folder or
            // browse for one.
            folder.Text = BgSetup.FindGame() ?? "";
        }

        // The setup runs off the UI thread; its log lines and its result come back through BeginInvoke.
        private void Start(bool installing)
        {
            // The folder and role are read here on the UI thread, because the worker thread must
            // not touch the controls.
            string game = folder.Text.Trim();
            bool asHost = host.Checked;
            // Both buttons stay disabled until the final callback below, so only one setup runs at
            // a time.
            install.Enabled = uninstall.Enabled = false;
            code.Text = "";
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The link stays null for an uninstall or a failed install, so the code box stays
                // empty in those cases.
                string link = null;
                try
                {
                    if (installing) link = BgSetup.Install(game, asHost, Say);
                    else BgSetup.Uninstall(game, Say);
                }
                catch (Exception error)
                {
                    // Install and uninstall errors go to the log as one line, and the buttons are
                    // still unlocked afterwards.
                    Say("FAILED: " + error.Message);
                }
                // This callback is queued after every Say of this run, so the log lines appear
                // before the buttons come back.
                BeginInvoke((MethodInvoker)delegate
                {
                    if (link != null) code.Text = link;
                    install.Enabled = uninstall.Enabled = true;
                });
            });
        }

        private void Say(string line)
        {
            // BeginInvoke queues the append without making the worker thread wait for the window.
            BeginInvoke((MethodInvoker)delegate { log.AppendText(line + Environment.NewLine); });
        }
    }
}
