/*
 * Command-line entry point for the courier: it splits the arguments into "--name value" options
 * and positional words, then runs the first positional word as the command, defaulting to "run".
 * Run loads the stored state, applies the options, saves, and then loops every three seconds. Each
 * pass reads the newest saves, polls the relay every 15 seconds, rolls owed robes, saves the state
 * when anything changed, rewrites the EEex inbox script when its text differs, and publishes
 * sealed totals. Play starts the game and then hands over to Run, and Relink replaces the state
 * with a fresh code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using DressmakerCourier;

internal static class Program
{
    /// <summary>
    /// Printed in the usage text and the run banner, and passed to RobePack.Write when a pack is
    /// written.
    /// </summary>
    private const string Version = "0.9.1";

    private static int Main(string[] args)
    {
        try
        {
            // Any exception from here on, including a bad number given to an option, becomes an
            // "Error:" line and exit code 1; an unknown command prints the usage text and returns
            // 2.
            Dictionary<string, string> options = Options(args);
            // The first argument that is neither an option nor its value is the command; with none the
            // courier runs.
            string command = Positional(args).FirstOrDefault() ?? "run";
            switch (command)
            {
                case "run": return Run(options);
                case "play": return Play(options);
                // Load(true) creates and saves a state with a fresh code when none exists, so the
                // first "code" call also sets up the link.
                case "code": Console.WriteLine(Load(true).Code); return 0;
                case "relink": return Relink(options);
                case "status": return Status(options);
                case "pack": return Pack(args, options);
                default: Usage(); return 2;
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Error: " + error.Message);
            return 1;
        }
    }

    private static void Usage()
    {
        Console.WriteLine("DressmakerCourier " + Version);
        Console.WriteLine("  DressmakerCourier            run the courier beside Baldur's Gate (Ctrl+C to stop)");
        Console.WriteLine("  DressmakerCourier play       start Baldur's Gate through EEex, then run the courier");
        Console.WriteLine("  DressmakerCourier code       show the link code to paste into Dressmaker");
        Console.WriteLine("  DressmakerCourier relink     make a new link code (the old one stops working)");
        Console.WriteLine("  DressmakerCourier status     show what has been sent so far");
        Console.WriteLine("  DressmakerCourier pack <folder> [--seed N] [--size N]   write the robe pack for WeiDU");
        Console.WriteLine("Options: --game <BG:EE folder>  --percent <share of gold sent home>  --rate <shop coins per BG gold>");
    }

    private static Dictionary<string, string> Options(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A "--name" takes the next argument as its value, whatever it is; a repeated name
        // overwrites the earlier value, and a trailing "--name" with nothing after it is dropped.
        // For example, "pack out --seed 7" gives seed = 7.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length)
            {
                options[args[i].Substring(2)] = args[i + 1];
                i++;
            }
        }
        return options;
    }

    // The arguments that are neither an option nor the value that follows one.
    private static IEnumerable<string> Positional(string[] args)
    {
        // Example: for "pack", "out", "--seed", "7" this yields "pack" and "out"; "7" is skipped
        // because "--seed" comes before it.
        return args.Where((a, i) => !a.StartsWith("--", StringComparison.Ordinal) && (i == 0 || !args[i - 1].StartsWith("--", StringComparison.Ordinal)));
    }

    private static PartyState Load(bool create)
    {
        return PartyStore.Load(create);
    }

    private static void Save(PartyState state)
    {
        PartyStore.Save(state);
    }

    private static int Relink(Dictionary<string, string> options)
    {
        PartyState state = Load(true);
        Console.Write("A new code disconnects the dress shop until they paste it. Type yes to continue: ");
        // Anything but "yes", ignoring case and spaces, cancels with exit code 1 and leaves the
        // saved state as it was; end of input counts as a refusal.
        if ((Console.ReadLine() ?? "").Trim().ToLowerInvariant() != "yes") return 1;
        // Only Percent, Rate and Server carry over, so sent totals, dresses, robes and the
        // received count start empty; saves still holding the old stamp are then ignored by
        // ObserveSave.
        state = new PartyState { Code = LinkCode.Create().Code, Percent = state.Percent, Rate = state.Rate, Server = state.Server };
        Save(state);
        Console.WriteLine("New link code: " + state.Code);
        return 0;
    }

    private static void Apply(PartyState state, Dictionary<string, string> options)
    {
        string value;
        // Percent is clamped to 0..100, so "--percent 150" stores 100. A negative rate becomes 0,
        // and the rate is parsed with the invariant culture, so "1.5" reads the same in every
        // locale.
        if (options.TryGetValue("percent", out value)) state.Percent = Math.Max(0, Math.Min(100, int.Parse(value)));
        if (options.TryGetValue("rate", out value)) state.Rate = Math.Max(0, double.Parse(value, CultureInfo.InvariantCulture));
        if (options.TryGetValue("server", out value)) state.Server = value;
    }

    private static int Status(Dictionary<string, string> options)
    {
        PartyState state = Load(true);
        // The courier is built only for its sums: with no pool, RollOwed is never reached here.
        // The constructor still throws if the stored code does not parse.
        var courier = new PartyCourier(state, null, 1);
        Console.WriteLine("Link code:        " + state.Code);
        Console.WriteLine("Gold sent home:   " + courier.BgGoldSent + " BG gold = " + courier.ShopGold + " shop coins (" + state.Percent + "% of gains, rate " + state.Rate + ")");
        Console.WriteLine("Dresses finished: " + courier.DressesFinished);
        Console.WriteLine("Robes sent:       " + state.Robes.Count + " (" + state.RobesReceived + " received in a save so far)");
        // Zero means no shop message has raised the timestamp yet; any other value is Unix
        // seconds, shown in local time.
        Console.WriteLine("Last shop news:   " + (state.LastShopMessage == 0 ? "never" : FromUnix(state.LastShopMessage).ToLocalTime().ToString("g")));
        return 0;
    }

    private static int Pack(string[] args, Dictionary<string, string> options)
    {
        // Skip(1) drops the "pack" command itself, so the first remaining positional word is the
        // output folder and any further words are ignored.
        List<string> paths = Positional(args).Skip(1).ToList();
        if (paths.Count == 0) { Usage(); return 2; }
        uint seed = options.ContainsKey("seed") ? uint.Parse(options["seed"]) : RobePack.Seed;
        int size = options.ContainsKey("size") ? int.Parse(options["size"]) : RobePack.Size;
        RobeManifest manifest = RobeRules.Generate("bg1", seed, size);
        var overrides = new Dictionary<string, string>
        {
            { "M_DMCOUR.lua", Resource("M_DMCOUR.lua") },
            { "DMCOUR.menu", Resource("DMCOUR.menu") }
        };
        RobePack.Write(manifest, paths[0], overrides, Version);
        Console.WriteLine("Wrote " + manifest.Robes.Count + " robes to " + Path.Combine(paths[0], "dmrobes"));
        foreach (var group in manifest.Robes.GroupBy(r => r.Rarity))
            Console.WriteLine("  " + group.Key + ": " + group.Count());
        return 0;
    }

    private static string Resource(string name)
    {
        // The name must match the embedded resource name exactly.
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
            return reader.ReadToEnd();
    }

    private static int Play(Dictionary<string, string> options)
    {
        string game;
        // An explicit --game wins; otherwise a failed search leaves game null and ends in the
        // exception below.
        if (!options.TryGetValue("game", out game)) game = GameProfile.Bg1.FindInstall();
        string launcher = game == null ? null : Path.Combine(game, "InfinityLoader.exe");
        if (launcher == null || !File.Exists(launcher))
            throw new InvalidOperationException("EEex's InfinityLoader.exe was not found; run the Sword Coast courier installer as the host.");
        // BG:EE starts through InfinityLoader so that EEex is active. The courier
        // keeps running here and picks up the save.
        Process.Start(new ProcessStartInfo(launcher) { WorkingDirectory = game, UseShellExecute = true });
        // Run receives the folder already found here, so it does not search again.
        options["game"] = game;
        return Run(options);
    }

    private static int Run(Dictionary<string, string> options)
    {
        PartyState state = Load(true);
        // The options are saved before the loop starts, so they persist even if no pass ever
        // changes anything.
        Apply(state, options);
        Save(state);
        GameProfile profile = GameProfile.Bg1;
        string game;
        if (!options.TryGetValue("game", out game)) game = profile.FindInstall();

        Console.WriteLine("Dressmaker Courier " + Version + " for " + profile.Title);
        Console.WriteLine("Link code (paste it into the Courier box in Dressmaker): " + state.Code);
        Console.WriteLine("Saves:   " + profile.Documents);
        Console.WriteLine("Game:    " + (game ?? "not found; pass --game \"<folder with chitin.key>\""));

        RobeManifest pool = null;
        string manifestPath = game == null ? null : Path.Combine(game, RobePack.Folder, "manifest.json");
        // With no manifest the pool stays null, and RollOwed then rolls nothing while dresses keep
        // being counted.
        if (manifestPath != null && File.Exists(manifestPath)) pool = RobeManifest.Load(manifestPath);
        else Console.WriteLine("Robe pack not installed in the game folder, so no robes can be sent yet. Finished dresses are still counted.");

        string scriptDir = game == null ? null : Path.Combine(game, "EEex_scripts");
        if (scriptDir != null && !Directory.Exists(scriptDir))
        {
            Console.WriteLine("EEex is not installed, so gold cannot be taken and robes cannot be delivered yet.");
            // A null scriptDir switches off inbox writing for the whole run.
            scriptDir = null;
        }
        Console.WriteLine("Sending " + state.Percent + "% of gold gains home; each BG gold piece is worth " + state.Rate + " shop coins.");
        Console.WriteLine();

        // The seed comes from a new Guid, so rolls differ between runs; each rolled robe is kept
        // in state.Robes, so a restart never rolls it again.
        var courier = new PartyCourier(state, pool, (uint)Guid.NewGuid().GetHashCode());
        LinkCode link = courier.Link;
        var relay = new Relay(state.Server, link.Topic);
        // A null inbox text, -1 counts and MinValue times force an inbox write, a relay read and a
        // publish on the first pass.
        string lastInbox = null;
        long lastPublished = -1;
        int lastRobes = -1;
        DateTime nextRelayRead = DateTime.MinValue;
        DateTime nextResend = DateTime.MinValue;
        bool relayDown = false;

        while (true)
        {
            bool changed = false;

            // ObserveSave keeps only larger totals, so reading the same saves again on every pass
            // reports no change.
            foreach (SaveSummary save in SaveReader.Newest(profile.Documents, profile.Campaigns))
            {
                if (courier.ObserveSave(save))
                {
                    changed = true;
                    Log("Save read: " + courier.BgGoldSent + " BG gold sent home so far (" + courier.ShopGold + " shop coins).");
                }
            }

            if (DateTime.UtcNow >= nextRelayRead)
            {
                // The next read is scheduled before polling, so a relay that is down is tried
                // again after 15 seconds rather than on every 3-second pass.
                nextRelayRead = DateTime.UtcNow.AddSeconds(15);
                try
                {
                    foreach (RelayMessage message in relay.Poll())
                    {
                        if (courier.ObserveMessage(message.Text))
                        {
                            changed = true;
                            Log("The dress shop has finished " + courier.DressesFinished + " dress(es).");
                        }
                    }
                    if (relayDown) Log("Reconnected to the relay.");
                    relayDown = false;
                }
                catch (System.Net.WebException error)
                {
                    // A message is logged only when the relay first goes down, and one more on
                    // reconnecting, so a long outage does not flood the console.
                    if (!relayDown) Log("Relay not reachable (" + error.Message + "); retrying.");
                    relayDown = true;
                }
            }

            List<Robe> owed = courier.RollOwed();
            // Numbering continues from the robes held before this batch: with 3 already held and 2
            // rolled now, this logs #4 and #5.
            int number = state.Robes.Count - owed.Count;
            foreach (Robe robe in owed)
            {
                changed = true;
                Log("A robe is on its way to the party (#" + ++number + ").");
            }
            // New robes are saved before they are offered to the game or published.
            if (changed) Save(state);

            if (scriptDir != null)
            {
                string lua = courier.InboxLua();
                if (lua != lastInbox)
                {
                    // The inbox is written without a byte order mark, and only when its text has
                    // changed since the last write.
                    PartyCourier.WriteAtomically(Path.Combine(scriptDir, "DMCour_Inbox.lua"), new UTF8Encoding(false).GetBytes(lua));
                    lastInbox = lua;
                }
            }

            // Keep the relay fresh with running totals, and resend every few minutes
            // in case the shop was away when the last notification was published.
            if (courier.ShopGold != lastPublished || state.Robes.Count != lastRobes || DateTime.UtcNow >= nextResend)
            {
                // On failure the last published values stay as they were, so the condition holds
                // again and publishing is retried on the next pass.
                try
                {
                    relay.Publish(link.Seal(Json.Encode(courier.Outgoing(ToUnix(DateTime.UtcNow)))));
                    lastPublished = courier.ShopGold;
                    lastRobes = state.Robes.Count;
                    nextResend = DateTime.UtcNow.AddMinutes(5);
                }
                catch (System.Net.WebException) { relayDown = true; }
            }

            // The loop has no exit; it ends only when the process is stopped, as the usage text
            // says with Ctrl+C.
            Thread.Sleep(3000);
        }
    }

    private static void Log(string text)
    {
        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "  " + text);
    }

    private static long ToUnix(DateTime utc)
    {
        // The cast drops fractional seconds, so 12.9 seconds past the epoch becomes 12.
        return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    private static DateTime FromUnix(long seconds)
    {
        return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
    }
}
