/*
 * Tests for the courier installer. They run the installer executable with /install and /uninstall
 * command lines, drive the Wizard form on a UI thread of its own, and call BgSetup's detection
 * helpers directly. Game builds a fake game folder and a courier install under a chosen home, and
 * AssertUninstalled checks the state that both uninstall paths must leave behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DressmakerCourier.Installer;
using DressmakerCourier.Tests;
using Xunit;

namespace DressmakerCourierInstaller.Tests
{
    // The installer's jobs, each on a folder of its own; the desktop and the courier folder of the
    // tests' own process are moved into a temporary folder before BgSetup first looks for them.
    public class InstallerTests
    {
        /// <summary>
        /// Static field initializers run before the static constructor body, so Home is already set
        /// when the XDG variables are built from it.
        /// </summary>
        private static readonly string Home = Started.Folder();
        private const string Installer = "DressmakerCourierInstaller.exe";

        /// <summary>
        /// These variables change only this test process. The wizard test depends on them, because
        /// it runs Wizard in-process with Home as its home.
        /// </summary>
        static InstallerTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Home, "Desktop"));
        }

        // A game folder with the robe pack and EEex in WeiDU.log, the WeiDU stand-in as their setup
        // programs, and an installed courier with its shortcut and link code in home.
        private static string Game(string home)
        {
            string game = Started.Folder();
            File.WriteAllText(Path.Combine(game, "chitin.key"), "");
            File.WriteAllText(Path.Combine(game, "Baldur.exe"), "");
            // EEex appears twice, as components 0 and 1, and XEEex only shares a name suffix with
            // it. After uninstall only the XEEex line may remain, so EEex must be matched by its
            // exact path, not by a substring.
            File.WriteAllText(Path.Combine(game, "WeiDU.log"), "~DMROBES\\DMROBES.TP2~ #0 #0 // robes\n~EEex/EEex.tp2~ #0 #0 // EEex\n~EEex/EEex.tp2~ #0 #1 // EEex\n~XEEex/XEEex.tp2~ #0 #0 // another\n");
            // The same built WeiDU.exe is copied under both setup names, so each mod to be removed
            // has a setup program in the game folder.
            foreach (string setup in new[] { "setup-dmrobes.exe", "Setup-EEex.exe" }) File.Copy(Started.Built("WeiDU.exe"), Path.Combine(game, setup));
            foreach (string folder in new[] { "Desktop", ".local/share/DressmakerCourier", ".config/DressmakerCourier" }) Directory.CreateDirectory(Path.Combine(home, folder));
            File.WriteAllText(Path.Combine(home, "Desktop", "Baldur's Gate with Courier.lnk"), "");
            File.WriteAllText(Path.Combine(home, ".local/share/DressmakerCourier/DressmakerCourier.exe"), "");
            // This file in the config folder is what AssertUninstalled requires to survive.
            File.WriteAllText(Path.Combine(home, ".config/DressmakerCourier/state.json"), "{}");
            return game;
        }

        private static void AssertUninstalled(string game, string home)
        {
            // Trim drops the trailing newline left by the written log.
            Assert.Equal("~XEEex/XEEex.tp2~ #0 #0 // another", File.ReadAllText(Path.Combine(game, "WeiDU.log")).Trim());
            Assert.False(BgSetup.HasRobes(game) || BgSetup.HasEEex(game));
            Assert.False(File.Exists(Path.Combine(home, "Desktop", "Baldur's Gate with Courier.lnk")));
            Assert.False(Directory.Exists(Path.Combine(home, ".local/share/DressmakerCourier")));
            // The data folder is gone, but the config folder and its state.json must stay.
            Assert.True(File.Exists(Path.Combine(home, ".config/DressmakerCourier/state.json")));
        }

        [Fact]
        public void InstallRefusesAFolderThatIsNotTheGame()
        {
            string folder = Started.Folder(), output;
            // A fresh folder serves as home. Exit code 1 is expected, and the setup log is still
            // written into the rejected folder.
            Assert.Equal(1, Started.Run(Started.Folder(), Installer, "/install \"" + folder + "\" host", "", out output));
            Assert.Contains("FAILED: System.InvalidOperationException: That folder does not contain Baldur's Gate", File.ReadAllText(Path.Combine(folder, "SwordCoastCourier-Setup.log")));
        }

        [Fact]
        public void UninstallRemovesThePackEEexAndTheCourierButKeepsTheLinkCode()
        {
            string home = Started.Folder(), output;
            string game = Game(home);
            Assert.Equal(0, Started.Run(home, Installer, "/uninstall \"" + game + "\"", "", out output));
            AssertUninstalled(game, home);
            string log = File.ReadAllText(Path.Combine(game, "SwordCoastCourier-Setup.log"));
            // The log reports component 1, the second EEex line.
            Assert.Contains("Removed EEex component 1", log);
            Assert.Contains("Removed. Robes already in your saves are gone", log);
        }

        [Fact]
        public void TheWizardUninstallsAndShowsARefusalThroughItsControls()
        {
            string game = Game(Home);
            string notGame = Started.Folder();
            Wizard wizard = null;
            bool shown = false;
            // Shown, not IsHandleCreated: Mono sets the handle before the thread that Invoke posts to.
            var ui = new Thread(() => { wizard = new Wizard(); wizard.Shown += delegate { shown = true; }; Application.Run(wizard); });
            ui.Start();
            Started.Until(() => shown, () => "the wizard did not open");
            Func<string, Control> control = name => wizard.Controls.Find(name, true).Single();
            // Each read goes through Invoke, so the control is touched only on the UI thread.
            // Until also uses this as its failure text.
            Func<string> log = () => (string)wizard.Invoke((Func<string>)(() => control("log").Text));
            try
            {
                Assert.StartsWith("Sword Coast Courier setup 0.9.1", (string)wizard.Invoke((Func<string>)(() => wizard.Text)));
                // The folder is set and the click made in one Invoke, so the click handler sees
                // the new folder.
                wizard.Invoke((MethodInvoker)delegate { control("folder").Text = game; ((Button)control("uninstall")).PerformClick(); });
                Started.Until(() => log().Contains("Removed."), log);
                AssertUninstalled(game, Home);

                wizard.Invoke((MethodInvoker)delegate { control("folder").Text = notGame; ((Button)control("install")).PerformClick(); });
                // The wizard shows the message without the exception type prefix that the
                // command-line log carries.
                Started.Until(() => log().Contains("FAILED: That folder does not contain Baldur's Gate"), log);
            }
            finally
            {
                // Close ends Application.Run so that Join can return. It sits in finally, so a
                // failed assertion does not leave the UI thread running.
                wizard.Invoke((MethodInvoker)wizard.Close);
                ui.Join();
            }
        }

        [Fact]
        public void TheGameFolderAndWeiDULogTellWhatIsInstalled()
        {
            string game = Game(Started.Folder());
            Assert.True(BgSetup.IsGame(game));
            Assert.False(BgSetup.IsGame(null) || BgSetup.IsGame(Path.Combine(game, "none")));
            Assert.True(BgSetup.HasRobes(game));
            // WeiDU.log lists EEex, yet HasEEex is false until InfinityLoader.exe exists.
            Assert.False(BgSetup.HasEEex(game));
            File.WriteAllText(Path.Combine(game, "InfinityLoader.exe"), "");
            Assert.True(BgSetup.HasEEex(game));
            File.WriteAllText(Path.Combine(game, "WeiDU.log"), "~XEEex/XEEex.tp2~ #0 #0 // another\n~EEex/EEex.tp2.bak~ #0 #0\n");
            // InfinityLoader.exe is still present, but neither the look-alike XEEex line nor the
            // .bak path counts as EEex.
            Assert.False(BgSetup.HasEEex(game) || BgSetup.HasRobes(game));
            Assert.False(BgSetup.SodPacked(game));
            Directory.CreateDirectory(Path.Combine(game, "dlc"));
            File.WriteAllText(Path.Combine(game, "dlc", "sod-dlc.zip"), "");
            // An empty sod-dlc.zip is enough, so SodPacked passes on the file's mere presence.
            Assert.True(BgSetup.SodPacked(game));
        }
    }
}
