/*
 * Runs setup without a window when the command line is /install or /uninstall followed by a game
 * folder, returning 0 or 1; any other command line opens the Wizard form.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace DressmakerCourier.Installer
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Needs at least a mode and a folder; a third argument of exactly host makes Install a
            // host install. Progress goes to SwordCoastCourier-Setup.log in the game folder, one
            // line per message with a sortable timestamp.
            if (args.Length >= 2 && (args[0] == "/install" || args[0] == "/uninstall"))
            {
                string folder = args[1];
                string log = Path.Combine(args[1], "SwordCoastCourier-Setup.log");
                Action<string> say = line =>
                {
                    // Errors while writing the log are swallowed, so a failed log write never
                    // stops the install.
                    try { File.AppendAllText(log, DateTime.Now.ToString("s") + " " + line + Environment.NewLine); }
                    catch (Exception) { }
                };
                try
                {
                    if (args[0] == "/install")
                    {
                        string code = BgSetup.Install(folder, args.Length > 2 && args[2] == "host", say);
                        if (code != null) say("Link code: " + code);
                    }
                    else
                    {
                        BgSetup.Uninstall(folder, say);
                    }
                    return 0;
                }
                catch (Exception ex)
                {
                    // The full exception text is logged, and exit code 1 reports the failure.
                    say("FAILED: " + ex);
                    return 1;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Wizard());
            return 0;
        }
    }
}
