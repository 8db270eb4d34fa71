using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace DressmakerCourier.Tests
{
    // Each command of DressmakerCourier.exe, started as its users start it.
    public class CommandTests
    {
        private const string Courier = "DressmakerCourier.exe";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty home.
        /// </summary>
        private readonly string home = Started.Folder();

        /// <summary>
        /// The state file path the tests expect the courier to use under HOME.
        /// </summary>
        private string StatePath { get { return Path.Combine(home, ".config", "DressmakerCourier", "state.json"); } }

        private PartyState State
        {
            get { return Json.Decode<PartyState>(File.ReadAllBytes(StatePath)); }
            // A fresh home has no .config folder, so it is created before the state is written.
            set { Directory.CreateDirectory(Path.GetDirectoryName(StatePath)); File.WriteAllBytes(StatePath, Json.Encode(value)); }
        }

        /// <summary>
        /// Asserts the exit code, then returns stdout and stderr combined in arrival order.
        /// </summary>
        private string Command(string arguments, int exitCode, string input)
        {
            string output;
            Assert.Equal(exitCode, Started.Run(home, Courier, arguments, input, out output));
            return output;
        }

        private void Save(string campaign, params object[] globals)
        {
            // Puts a quick save under the home's game documents folder, holding 1000 gold and the
            // given name/value pairs as globals.
            string folder = Path.Combine(home, "Baldur's Gate - Enhanced Edition", campaign, "000000001-Quick-Save");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "BALDUR.gam"), Started.Gam(1000, globals));
        }

        [Fact]
        public void CodeMakesTheStateOnceAndShowsTheSameCode()
        {
            string code = Command("code", 0, "").Trim();
            Assert.NotNull(LinkCode.Parse(code));
            Assert.Equal(code, State.Code);
            // A second code command must print the same code, which shows the state is created
            // only once.
            Assert.Equal(code, Command("code", 0, "").Trim());
        }

        [Fact]
        public void RelinkMakesANewCodeOnlyOnYesAndKeepsTheSettings()
        {
            string old = LinkCode.Create().Code;
            State = new PartyState { Code = old, Percent = 30, Rate = 1.5, Server = "http://127.0.0.1:9", Robes = { "DM1R001" }, Dresses = { { "shop", 1 } } };
            // Any answer other than yes exits with 1 and leaves the old code in place.
            Command("relink", 1, "no\n");
            Assert.Equal(old, State.Code);

            string output = Command("relink", 0, "yes\n");
            PartyState state = State;
            Assert.Contains("New link code: " + state.Code, output);
            Assert.NotEqual(old, state.Code);
            // After relinking, Percent, Rate and Server are kept, while the robe list and the
            // dress counts are emptied.
            Assert.Equal(new object[] { 30, 1.5, "http://127.0.0.1:9", 0, 0 }, new object[] { state.Percent, state.Rate, state.Server, state.Robes.Count, state.Dresses.Count });
        }

        [Fact]
        public void StatusShowsTheSavedTotals()
        {
            State = new PartyState
            {
                Code = LinkCode.Create().Code, Percent = 40, Rate = 1.5,
                Sent = { { "save:7", 100 }, { "sodsave:2", 21 } },
                Dresses = { { "shop", 3 } },
                Robes = { "DM1R001", "DM1R002" }, RobesReceived = 1,
            };
            string output = Command("status", 0, "");
            Assert.Contains("Link code:        " + State.Code, output);
            // Worked example: 100 + 21 = 121 BG gold sent, and 121 × 1.5 = 181.5 is shown as 181
            // shop coins.
            Assert.Contains("Gold sent home:   121 BG gold = 181 shop coins (40% of gains, rate 1.5)", output);
            Assert.Contains("Dresses finished: 3", output);
            Assert.Contains("Robes sent:       2 (1 received in a save so far)", output);
            Assert.Contains("Last shop news:   never", output);
        }

        [Fact]
        public void PackWritesTheRobesTheGameSideAndTheManifest()
        {
            string game = Started.Folder();
            string output = Command("pack --seed 5 --size 20 \"" + game + "\"", 0, "");
            string pack = Path.Combine(game, "dmrobes");
            RobeManifest manifest = RobeManifest.Load(Path.Combine(pack, "manifest.json"));
            Assert.Equal(21, manifest.Robes.Count);
            // The ITM files, sorted by ordinal name, must match the manifest's resrefs plus ".ITM"
            // in manifest order.
            Assert.Equal(manifest.Robes.Select(r => r.Resref + ".ITM"), Directory.GetFiles(Path.Combine(pack, "itm")).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            Assert.Contains("COPY ~dmrobes/itm/DM1R021.ITM~ ~override~", File.ReadAllText(Path.Combine(pack, "dmrobes.tp2")));
            foreach (string file in new[] { "M_DMCOUR.lua", "DMCOUR.menu" })
                Assert.Equal(File.ReadAllText(Started.Checkout("DressmakerCourier/src/" + file)), File.ReadAllText(Path.Combine(pack, "override", file)));
            // Carriage returns are stripped so the match does not depend on line endings. The
            // listed counts add up to 21, the manifest's robe count.
            Assert.Contains("  Cursed: 3\n  Shabby: 4\n  Plain: 4\n  Fine: 4\n  Rare: 3\n  Epic: 2\n  Legendary: 1", output.Replace("\r", ""));
        }

        // With no command it runs: a save of the link is counted, the shop's dresses become robes in
        // the inbox, and the party's sealed totals reach the relay.
        [Fact]
        public void RunCountsTheSaveDeliversRobesAndPublishesTheTotals()
        {
            string game = Started.Folder();
            Command("pack \"" + game + "\"", 0, "");
            // With EEex_scripts present, the courier writes its inbox there, unlike the run
            // without EEex below.
            Directory.CreateDirectory(Path.Combine(game, "EEex_scripts"));
            LinkCode link = LinkCode.Parse(Command("code", 0, ""));
            // The save carries this link's stamp, so the courier counts its 120 sent gold.
            Save("save", "DMCOUR_LINK", link.Stamp, "DMCOUR_RUN", 7, "DMCOUR_SENT", 120);
            int port = Started.FreePort();
            string server = "http://127.0.0.1:" + port;
            using (var relay = new Started(home, "NtfyRelay.exe", port.ToString()))
            {
                // The shop must not publish before the relay is listening.
                Started.Until(() => relay.Output.Contains("listening"), () => relay.Output);
                string shop;
                // The shop publishes two finished dresses before the courier starts, so the
                // courier finds them in its first poll.
                Assert.Equal(0, Started.Run(home, "DressShop.exe", server + " " + link.Code + " shop-1 2", "", out shop));

                using (var courier = new Started(home, Courier, "--game \"" + game + "\" --server " + server + " --rate 2"))
                {
                    string inbox = Path.Combine(game, "EEex_scripts", "DMCour_Inbox.lua");
                    Started.Until(() => File.Exists(inbox) && File.ReadAllText(inbox).Contains("robes = { \"DM1R"), () => courier.Output);
                    // The inbox must list the robes in the same order as the saved state.
                    Assert.Contains("DMCour_Inbox = { stamp = " + link.Stamp + ", percent = 50, skip = 0, robes = { \"" + string.Join("\", \"", State.Robes.ToArray()) + "\" } }", File.ReadAllText(inbox));
                    Assert.Equal(2, State.Robes.Count);
                    // Worked example: 120 BG gold × rate 2 = 240 shop coins.
                    Assert.Contains("120 BG gold sent home so far (240 shop coins)", courier.Output);

                    var party = new List<Totals>();
                    var reader = new Relay(server, link.Topic);
                    Started.Until(() =>
                    {
                        // Poll resumes after the last message it returned, so the party list grows
                        // across tries. Shop messages are dropped by the From filter.
                        party.AddRange(reader.Poll().Select(m => Json.Decode<Totals>(link.Open(m.Text))).Where(t => t.From == Totals.Party));
                        return party.Any(t => t.Robes == 2);
                    }, () => courier.Output);
                    // The courier publishes its gold as 240, already in shop coins.
                    Assert.Equal(240, party.Last().Gold);
                }
            }
        }

        [Fact]
        public void RunWithoutPackEEexOrRelayStillCountsTheGold()
        {
            LinkCode link = LinkCode.Parse(Command("code", 0, ""));
            Save("sodsave", "DMCOUR_LINK", link.Stamp, "DMCOUR_RUN", 3, "DMCOUR_SENT", 50);
            // The game folder is empty and the port has no listener, so the pack, EEex and relay
            // are all missing.
            using (var courier = new Started(home, Courier, "run --game \"" + Started.Folder() + "\" --server http://127.0.0.1:" + Started.FreePort()))
            {
                Started.Until(() => courier.Output.Contains("Relay not reachable"), () => courier.Output);
                Assert.Contains("Robe pack not installed in the game folder", courier.Output);
                Assert.Contains("EEex is not installed", courier.Output);
                Assert.Contains("50 BG gold sent home so far", courier.Output);
            }
        }

        [Fact]
        public void PlayStartsTheGameThroughTheLauncherThenRuns()
        {
            string game = Started.Folder();
            // Without the loader in the game folder, play fails with exit code 1.
            Assert.Contains("EEex's InfinityLoader.exe was not found", Command("play --game \"" + game + "\"", 1, ""));

            File.Copy(Started.Built("InfinityLoader.exe"), Path.Combine(game, "InfinityLoader.exe"));
            using (var courier = new Started(home, Courier, "play --game \"" + game + "\" --server http://127.0.0.1:" + Started.FreePort()))
            {
                Started.Until(() => File.Exists(Path.Combine(game, "InfinityLoader.log")), () => courier.Output);
                // After starting the game, play goes on to the normal run and prints its banner.
                Started.Until(() => courier.Output.Contains("Dressmaker Courier 0.9.1 for Baldur's Gate"), () => courier.Output);
            }
        }
    }
}
