using System.Diagnostics;
using System.IO;
using Xunit;

namespace DressmakerCourier.Tests
{
    // The shipped M_DMCOUR.lua and DMCOUR.menu in a game folder, on the engine stand-in under luajit.
    public class GameSideTests
    {
        [Theory]
        [InlineData("link")]
        [InlineData("no_inbox")]
        [InlineData("skip")]
        [InlineData("later_tick")]
        [InlineData("spent")]
        [InlineData("another_stamp")]
        public void GameSide(string name)
        {
            string game = Started.Folder();
            Directory.CreateDirectory(Path.Combine(game, "override"));
            Directory.CreateDirectory(Path.Combine(game, "EEex_scripts"));
            foreach (string file in new[] { "M_DMCOUR.lua", "DMCOUR.menu" })
                File.Copy(Started.Checkout("DressmakerCourier/src/" + file), Path.Combine(game, "override", file));
            // The game folder is the working folder, so the scripts find override and
            // EEex_scripts; name picks the case that GameSide.lua runs.
            var start = new ProcessStartInfo("luajit", "\"" + Started.Checkout("tests/DressmakerCourier.Tests/GameSide.lua") + "\" \"" + Started.Checkout("stubs/bgee.lua") + "\" " + name)
            {
                WorkingDirectory = game,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process lua = Process.Start(start))
            {
                string output = lua.StandardOutput.ReadToEnd() + lua.StandardError.ReadToEnd();
                lua.WaitForExit();
                // The script's own output becomes the failure message.
                Assert.True(lua.ExitCode == 0, output);
            }
        }
    }
}
