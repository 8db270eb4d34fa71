/*
 * Installs and removes a set of Baldur's Gate: Enhanced Edition mods by running WeiDU setup
 * programs inside the game folder. Install first zips existing saves, then downloads hash-checked
 * archives into a throwaway temp folder. It merges Siege of Dragonspear when that pack is still
 * zipped, adds EEex for a host, and writes and installs the robe pack; a host also gets the
 * courier program and a desktop shortcut. Whether each WeiDU step worked is judged from WeiDU.log
 * afterwards, not from the setup's exit code. Uninstall runs the robe pack and EEex setups in
 * removal mode, then deletes the courier folder and shortcut.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DressmakerCourier.Installer
{
    internal static class BgSetup
    {
        // Order matters: DLC Merger folds Siege of Dragonspear into the game and renames the
        // merged pack to sod-dlc.disabled. It runs before anything else installs.
        public const string Version = "0.9.1";
        /// <summary>
        /// Steam app number used to build each library's appmanifest_&lt;id&gt;.acf name in
        /// FindGame.
        /// </summary>
        public const string SteamAppId = "228280";
        /// <summary>
        /// Non-interactive flags shared by every setup run; WeiDU appends them to each command
        /// line, ahead of the per-run --log option.
        /// </summary>
        private const string Quiet = "--no-exit-pause --noautoupdate --skip-at-view";
        /// <summary>
        /// Downloaded on every Install, even when nothing needs merging, because its setup program
        /// is also copied in as setup-dmrobes.exe to install the robe pack.
        /// </summary>
        private static readonly Download DlcMerger = new Download(
            "DLC Merger 2.1",
            "https://github.com/Argent77/A7-DlcMerger/releases/download/v2.1/win-64bit-DlcMerger-v2.1.zip",
            "5ab87e6e5df28af8e593fcb314e4bc6fd0bb485d56f07d23815ef19d8242b365");
        private static readonly Download EEex = new Download(
            "EEex 1.3.1",
            "https://github.com/Bubb13/EEex/releases/download/v1.3.1/eeex-v1.3.1.zip",
            "9c8104bd63fe7e7dfff889d89ab2d98e158b6e552846370a924ed7eacea4ecf3");
        /// <summary>
        /// Holds the extracted courier program; Uninstall deletes this whole folder recursively.
        /// </summary>
        private static readonly string CourierFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DressmakerCourier");
        /// <summary>
        /// Rebuilt on each read from the current user's desktop folder; Install writes the .lnk
        /// here and Uninstall deletes it.
        /// </summary>
        private static string Shortcut
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Baldur's Gate with Courier.lnk"); }
        }

        /// <summary>
        /// A folder counts as a game install only when both chitin.key and Baldur.exe are present;
        /// null or empty input returns false before any file check.
        /// </summary>
        public static bool IsGame(string folder)
        {
            return !string.IsNullOrEmpty(folder)
                && File.Exists(Path.Combine(folder, "chitin.key"))
                && File.Exists(Path.Combine(folder, "Baldur.exe"));
        }

        /// <summary>
        /// True while the Siege of Dragonspear pack is still the zipped file in dlc; once Install
        /// renames it to sod-dlc.disabled this turns false, so later installs skip the merge.
        /// </summary>
        public static bool SodPacked(string folder)
        {
            return File.Exists(Path.Combine(folder, "dlc", "sod-dlc.zip"));
        }

        /// <summary>
        /// Needs both a WeiDU.log entry for EEex.tp2 and InfinityLoader.exe in the folder; either
        /// one alone counts as not installed, which makes a host Install run the EEex setup again.
        /// </summary>
        public static bool HasEEex(string folder)
        {
            return Installed(folder, "EEex.tp2") && File.Exists(Path.Combine(folder, "InfinityLoader.exe"));
        }

        public static bool HasRobes(string folder)
        {
            return Installed(folder, "dmrobes.tp2");
        }

        /// <summary>
        /// Scans WeiDU.log line by line, ignoring case, for the tp2 name with a slash or backslash
        /// right before it and a tilde right after it. For example, a line starting ~EEEX/EEEX.TP2~
        /// matches EEex.tp2, but /MYEEEX.TP2~ does not. A missing log means nothing is installed.
        /// </summary>
        private static bool Installed(string folder, string tp2)
        {
            string weidu = Path.Combine(folder, "WeiDU.log");
            return File.Exists(weidu) && File.ReadAllLines(weidu)
                .Any(l => l.IndexOf("/" + tp2 + "~", StringComparison.OrdinalIgnoreCase) >= 0
                       || l.IndexOf("\\" + tp2 + "~", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Looks for processes by bare name, so a running Baldur.exe or InfinityLoader.exe blocks
        /// both Install and Uninstall.
        /// </summary>
        public static bool GameRunning()
        {
            return Process.GetProcessesByName("Baldur").Length > 0
                || Process.GetProcessesByName("InfinityLoader").Length > 0;
        }

        /// <summary>
        /// Returns the first Steam library whose steamapps\common subfolder passes IsGame; only if
        /// none does, it falls back to GameProfile.Bg1.FindInstall.
        /// </summary>
        public static string FindGame()
        {
            foreach (string library in SteamLibraries())
            {
                string manifest = Path.Combine(library, @"steamapps\appmanifest_" + SteamAppId + ".acf");
                // Default folder name, kept when the library has no app manifest or its installdir
                // entry can't be parsed.
                string folder = GameProfile.Bg1.InstallFolder;
                if (File.Exists(manifest))
                {
                    // Takes the quoted value after "installdir", so a line "installdir"  "Some
                    // Folder" yields Some Folder.
                    var match = Regex.Match(File.ReadAllText(manifest), "\"installdir\"\\s+\"([^\"]+)\"");
                    if (match.Success) folder = match.Groups[1].Value;
                }
                string found = Path.Combine(library, @"steamapps\common\" + folder);
                if (IsGame(found)) return found;
            }
            return GameProfile.Bg1.FindInstall();
        }

        // The install root plus every library Steam lists as extra folders.
        private static IEnumerable<string> SteamLibraries()
        {
            // Steam roots from the per-user key and both machine registry views; a missing key
            // gives null, and any registry error just skips that source.
            var roots = new List<string>();
            foreach (var key in new[] {
                Tuple.Create(Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath"),
                Tuple.Create(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"),
                Tuple.Create(Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath"),
            })
            {
                try
                {
                    using (RegistryKey k = key.Item1.OpenSubKey(key.Item2))
                    {
                        string path = k == null ? null : k.GetValue(key.Item3) as string;
                        // Forward slashes become backslashes so the same folder read from
                        // different keys compares equal in the Distinct below.
                        if (!string.IsNullOrEmpty(path)) roots.Add(path.Replace('/', '\\'));
                    }
                }
                catch (Exception) { }
            }
            // Fixed default location, always tried, even when the registry has no Steam entries.
            roots.Add(@"C:\Program Files (x86)\Steam");

            var libraries = new List<string>();
            foreach (string root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                libraries.Add(root);
                // libraryfolders.vdf lists further libraries as "path" entries with doubled
                // backslashes, so D:\\Games in the file becomes D:\Games here.
                string index = Path.Combine(root, @"steamapps\libraryfolders.vdf");
                if (File.Exists(index))
                    foreach (Match m in Regex.Matches(File.ReadAllText(index), "\"path\"\\s+\"([^\"]+)\""))
                        libraries.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            }
            // Duplicates are removed ignoring case, so a root that also appears in its own index
            // is probed only once.
            return libraries.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws InvalidOperationException before changing anything if the folder isn't a game
        /// install or the game is running. Returns the party link code for a host and null
        /// otherwise; Program logs a non-null result.
        /// </summary>
        public static string Install(string folder, bool host, Action<string> log)
        {
            if (!IsGame(folder)) throw new InvalidOperationException("That folder does not contain Baldur's Gate: Enhanced Edition (chitin.key and Baldur.exe).");
            if (GameRunning()) throw new InvalidOperationException("Close Baldur's Gate before installing.");

            // Saves are zipped before any mod runs, and an error here stops the install.
            BackupSaves(log);
            // Unique temp folder for downloads and extraction; the finally block below deletes it
            // whether the install succeeds or throws.
            string work = Path.Combine(Path.GetTempPath(), "SwordCoastCourier-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                string merger = DlcMerger.Fetch(work, log);
                string mergerSetup = Path.Combine(merger, "setup-DlcMerger.exe");
                if (SodPacked(folder))
                {
                    log("Merging Siege of Dragonspear so mods can install (this can take a few minutes)...");
                    // Setups are started from the game folder (see WeiDU), so the DlcMerger folder
                    // and its setup program are copied there first.
                    CopyTree(Path.Combine(merger, "DlcMerger"), Path.Combine(folder, "DlcMerger"));
                    File.Copy(mergerSetup, Path.Combine(folder, "setup-DlcMerger.exe"), true);
                    WeiDU(folder, "setup-DlcMerger.exe", "--language 0 --force-install 1", log);
                    // The exit code isn't trusted; only a DlcMerger.tp2 entry in WeiDU.log counts
                    // as success.
                    if (!Installed(folder, "DlcMerger.tp2"))
                        throw new InvalidOperationException("DLC Merger did not finish; see setup-DlcMerger.debug in the game folder.");
                    // DLC Merger asks to have this pack renamed once the game has been merged.
                    if (SodPacked(folder))
                    {
                        // File.Move won't overwrite an existing file, so an old sod-dlc.disabled
                        // from an earlier run is deleted first.
                        string to = Path.Combine(folder, "dlc", "sod-dlc.disabled");
                        if (File.Exists(to)) File.Delete(to);
                        File.Move(Path.Combine(folder, "dlc", "sod-dlc.zip"), to);
                        log("Renamed dlc\\sod-dlc.zip to sod-dlc.disabled, as DLC Merger asks.");
                    }
                }
                else
                {
                    log("Siege of Dragonspear is already merged (or not packed), so DLC Merger is not needed.");
                }

                // Only a host gets EEex, and only when HasEEex finds it missing; a non-host never
                // downloads it.
                if (host && !HasEEex(folder))
                {
                    string eex = EEex.Fetch(work, log);
                    log("Installing EEex, which lets the courier work inside the game...");
                    CopyTree(Path.Combine(eex, "EEex"), Path.Combine(folder, "EEex"));
                    File.Copy(Path.Combine(eex, "Setup-EEex.exe"), Path.Combine(folder, "Setup-EEex.exe"), true);
                    // Installs components 0 and 1 of EEex.tp2; Uninstall later removes the same
                    // two, in the order 1 then 0.
                    WeiDU(folder, "Setup-EEex.exe", "--language 0 --force-install-list 0 1", log);
                    if (!HasEEex(folder))
                        throw new InvalidOperationException("EEex did not install; see Setup-EEex.debug in the game folder.");
                }
                else if (host)
                {
                    log("EEex is already installed.");
                }

                // The robe pack is built right here, from this version of the courier, so a
                // player reinstall always brings the code the installed program expects.
                log("Writing the robe pack (" + RobePack.Size + " robes)...");
                // Embedded text resources handed to RobePack.Write under these file names; a
                // missing resource throws in Resource before anything is written.
                var overrides = new Dictionary<string, string>
                {
                    { "M_DMCOUR.lua", Text("M_DMCOUR.lua") },
                    { "DMCOUR.menu", Text("DMCOUR.menu") },
                };
                // The robe set is generated from the fixed RobePack.Seed and RobePack.Size, and
                // Version is passed along with it.
                RobePack.Write(RobeRules.Generate("bg1", RobePack.Seed, RobePack.Size), folder, overrides, Version);
                // The DLC Merger setup program doubles as the WeiDU binary for the robe pack; it
                // is renamed so that WeiDU picks dmrobes.tp2 from its own file name.
                File.Copy(mergerSetup, Path.Combine(folder, "setup-dmrobes.exe"), true);
                log(HasRobes(folder) ? "Reinstalling the robe pack..." : "Installing the robe pack...");
                // --force-install: the pack is rebuilt from this installer, so an upgrade is a
                // reinstall.
                WeiDU(folder, "setup-dmrobes.exe", "--force-install 0", log);
                // As with DLC Merger, success is read from WeiDU.log rather than from the exit
                // code.
                if (!HasRobes(folder))
                    throw new InvalidOperationException("The robe pack did not install; see setup-dmrobes.debug in the game folder.");
            }
            finally
            {
                // Errors from locked or protected files are ignored during cleanup, so they can't
                // replace the install's own exception or result.
                try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }

            // A non-host install ends here, without the courier program, shortcut or link code.
            if (!host)
            {
                log("Done. Start Baldur's Gate from Steam as usual and join your friend's game.");
                return null;
            }

            log("Installing the courier program...");
            Directory.CreateDirectory(CourierFolder);
            string app = Path.Combine(CourierFolder, "DressmakerCourier.exe");
            // Copies the embedded program out of this installer; File.Create overwrites any
            // earlier copy.
            using (Stream src = Resource("DressmakerCourier.exe")) using (FileStream dst = File.Create(app)) src.CopyTo(dst);
            // The shortcut starts the courier with play --game and the quoted game folder, runs in
            // the game folder and uses Baldur.exe's first icon.
            MakeShortcut(Shortcut, app, "play --game \"" + folder + "\"", folder, Path.Combine(folder, "Baldur.exe"));
            // The loaded party's Code is what Install returns as the link code.
            PartyState party = PartyStore.Load(true);
            log("Done. Start the game with the \"Baldur's Gate with Courier\" icon on your desktop: it opens the game through EEex and the courier window beside it. Keep the window open while you play.");
            return party.Code;
        }

        /// <summary>
        /// Makes the same up-front checks as Install. Removes the robe pack and then EEex, each
        /// only if WeiDU.log lists it, then deletes the shortcut and courier folder; DLC Merger and
        /// the renamed sod-dlc.disabled stay as they are.
        /// </summary>
        public static void Uninstall(string folder, Action<string> log)
        {
            if (!IsGame(folder)) throw new InvalidOperationException("That folder does not contain Baldur's Gate: Enhanced Edition.");
            if (GameRunning()) throw new InvalidOperationException("Close Baldur's Gate before uninstalling.");
            if (HasRobes(folder))
            {
                log("Removing the robe pack...");
                WeiDU(folder, "setup-dmrobes.exe", "--force-uninstall 0", log);
            }
            // EEex is removed only when both its log entry and its setup program are present;
            // unlike HasEEex, this check ignores InfinityLoader.exe.
            if (Installed(folder, "EEex.tp2") && File.Exists(Path.Combine(folder, "Setup-EEex.exe")))
            {
                log("Removing EEex...");
                WeiDU(folder, "Setup-EEex.exe", "--force-uninstall-list 1 0", log);
            }
            if (File.Exists(Shortcut)) File.Delete(Shortcut);
            // Deletes the whole courier folder recursively, including the program Install
            // extracted.
            if (Directory.Exists(CourierFolder)) Directory.Delete(CourierFolder, true);
            log("Removed. Robes already in your saves are gone from the game; your link code is kept in case you reinstall.");
        }
        // Every campaign folder's saves, at install time.
        private static void BackupSaves(Action<string> log)
        {
            string documents = GameProfile.Bg1.Documents;
            // Only campaign save folders that exist are collected; with none, the method returns
            // without creating the backup folder or an archive.
            var present = GameProfile.Bg1.Campaigns.Select(c => Path.Combine(documents, c)).Where(Directory.Exists).ToList();
            if (present.Count == 0) return;
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Sword Coast Courier backups");
            Directory.CreateDirectory(folder);
            // The archive is named by local time to the second, in the form
            // saves-yyyyMMdd-HHmmss.zip.
            string archive = Path.Combine(folder, "saves-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
            log("Backing up your saves to " + archive + "...");
            // Each entry keeps its path relative to the documents folder: the documents prefix and
            // one separator are cut off, so documents\c\x.sav is stored as c\x.sav.
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
                foreach (string game in present)
                    foreach (string file in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
                        zip.CreateEntryFromFile(file, file.Substring(documents.Length + 1));
        }

        /// <summary>
        /// One pinned release archive: its name for log and error text, its URL, and the expected
        /// SHA-256 as lowercase hex.
        /// </summary>
        private sealed class Download
        {
            private readonly string name, url, sha256;
            public Download(string name, string url, string sha256) { this.name = name; this.url = url; this.sha256 = sha256; }
            public string Fetch(string work, Action<string> log)
            {
                log("Downloading " + name + " from GitHub...");
                // The zip is saved in the work folder under the URL's file name, for example
                // win-64bit-DlcMerger-v2.1.zip.
                string zip = Path.Combine(work, Path.GetFileName(new Uri(url).LocalPath));
                // Adds TLS 1.2 to whatever protocols are already enabled, removing none, before
                // the HTTPS download.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient client = new WebClient()) client.DownloadFile(url, zip);
                // The hash is formatted as lowercase hex without dashes so it can be compared to
                // the stored string by plain equality; a mismatch throws before anything is
                // extracted.
                string actual;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (FileStream stream = File.OpenRead(zip))
                    actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (actual != sha256)
                    throw new InvalidDataException("The " + name + " download did not match the official release, so nothing more was installed. Try again later.");
                // The extraction target is the zip name without its extension, for example
                // work\win-64bit-DlcMerger-v2.1, and this folder is what Fetch returns.
                string folder = Path.Combine(work, Path.GetFileNameWithoutExtension(zip));
                // The trailing backslash makes the prefix check exact, so a sibling such as
                // work\win-64bit-DlcMerger-v2.1x does not pass as inside the folder.
                string root = Path.GetFullPath(folder).TrimEnd('\\') + @"\";
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Each entry is resolved to a full path; one that lands outside the
                        // extraction folder, such as ..\x.dll, stops the whole extraction with
                        // InvalidDataException.
                        string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsafe path in " + name + ": " + entry.FullName);
                        // Entry names ending in a slash are directory entries and only create the
                        // folder.
                        if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) { Directory.CreateDirectory(target); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Parent folders are created first, and existing files are overwritten.
                        entry.ExtractToFile(target, true);
                    }
                return folder;
            }
        }

        /// <summary>
        /// Runs one WeiDU setup program from the game folder and echoes its output to log. Throws
        /// on a 45-minute timeout or when the setup keeps repeating a question; a nonzero exit code
        /// is only logged, so callers check WeiDU.log themselves.
        /// </summary>
        private static void WeiDU(string folder, string setup, string arguments, Action<string> log)
        {
            string conf = Path.Combine(folder, "weidu.conf");
            // An existing weidu.conf is left alone; otherwise one is written with the language
            // from GameLanguage.
            if (!File.Exists(conf)) File.WriteAllText(conf, "lang_dir = " + GameLanguage(folder) + Environment.NewLine);
            // A relative name such as setup-dmrobes.debug, which lands in the game folder because
            // that is the working directory.
            string logFile = Path.ChangeExtension(setup, ".debug");
            var start = new ProcessStartInfo(Path.Combine(folder, setup), arguments + " " + Quiet + " --log \"" + logFile + "\"")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            using (Process process = Process.Start(start))
            {
                // Standard input is closed at once, so a setup that stops to read an answer gets
                // end of input instead of waiting on an open pipe.
                process.StandardInput.Close();
                // A question seen five times is one the installer cannot answer, so the setup
                // is stopped rather than left waiting. Each line is logged up to three times.
                var seen = new Dictionary<string, int>();
                bool stuck = false;
                DataReceivedEventHandler echo = (s, e) =>
                {
                    if (string.IsNullOrWhiteSpace(e.Data)) return;
                    string line = e.Data.Trim();
                    int count;
                    // Output and error events can arrive on different threads, so the shared count
                    // is updated under a lock; count becomes this line's running total, including
                    // the current sighting.
                    lock (seen) { seen.TryGetValue(line, out count); seen[line] = ++count; }
                    // A line counts as a question if it ends in ? or contains choose or Please
                    // enter, ignoring case.
                    bool question = line.EndsWith("?") || line.IndexOf("choose", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("Please enter", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The kill happens exactly on the fifth sighting, so later repeats don't try
                    // to kill again; stuck makes the method throw once the process has exited.
                    if (question && count == 5) { stuck = true; try { process.Kill(); } catch (InvalidOperationException) { } }
                    // A repeated line is logged only on its first three sightings, so a looping
                    // prompt doesn't flood the log.
                    if (count <= 3) log("  " + line);
                };
                process.OutputDataReceived += echo;
                process.ErrorDataReceived += echo;
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // 45 * 60 * 1000 = 2,700,000 ms, which is 45 minutes; after that the setup is
                // killed and a TimeoutException is thrown.
                if (!process.WaitForExit(45 * 60 * 1000))
                {
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    throw new TimeoutException(setup + " took too long and was stopped.");
                }
                // The parameterless wait also waits until the redirected output has been fully
                // read, so every echo call has finished before stuck and ExitCode are checked.
                process.WaitForExit();
                if (stuck)
                    throw new InvalidOperationException(setup + " asked a question the installer cannot answer, so it was stopped; see " + logFile + " in the game folder.");
                if (process.ExitCode != 0) log("  (" + setup + " finished with code " + process.ExitCode + "; details in " + logFile + ")");
            }
        }

        // The language set in Baldur.lua when this install has it, English otherwise.
        private static string GameLanguage(string folder)
        {
            try
            {
                string baldur = Path.Combine(GameProfile.Bg1.Documents, "Baldur.lua");
                // Looks in Baldur.lua in the game's documents folder for a setting such as
                // 'Language','Text','de_DE'; only a code of two lowercase letters, an underscore
                // and two uppercase letters matches.
                Match m = File.Exists(baldur) ? Regex.Match(File.ReadAllText(baldur), "'Language'\\s*,\\s*'Text'\\s*,\\s*'([a-z]{2}_[A-Z]{2})'") : Match.Empty;
                // The code is used only if the game folder has a matching lang subfolder, so a
                // setting for a language that isn't there falls back to en_US.
                if (m.Success && Directory.Exists(Path.Combine(folder, "lang", m.Groups[1].Value))) return m.Groups[1].Value;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Also reached when Baldur.lua is missing or can't be read.
            return "en_US";
        }

        /// <summary>
        /// Creates every subfolder before copying any file, and overwrites existing files. Relative
        /// paths come from cutting from's length off each path: from W\EEex and file
        /// W\EEex\lua\a.lua give to + \lua\a.lua, so from must not end in a separator.
        /// </summary>
        private static void CopyTree(string from, string to)
        {
            foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(to + d.Substring(from.Length));
            // Needed for an empty source, which has no subfolders whose creation would create to
            // along the way.
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) File.Copy(f, to + f.Substring(from.Length), true);
        }

        /// <summary>
        /// Opens an embedded resource by its exact manifest name, and the caller disposes the
        /// stream; a name that isn't found throws instead of returning null.
        /// </summary>
        private static Stream Resource(string name)
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (s == null) throw new InvalidOperationException("The installer is missing " + name + "; download it again.");
            return s;
        }

        /// <summary>
        /// Reads a whole embedded resource as UTF-8 text and disposes the stream when done.
        /// </summary>
        private static string Text(string name)
        {
            using (StreamReader r = new StreamReader(Resource(name), Encoding.UTF8)) return r.ReadToEnd();
        }

        /// <summary>
        /// Builds a .lnk file through the late-bound WScript.Shell COM object: each property is set
        /// by reflection, and Save then writes the file at path.
        /// </summary>
        private static void MakeShortcut(string path, string target, string arguments, string workingDirectory, string icon)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
            Type lt = link.GetType();
            lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target });
            lt.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { arguments });
            lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { workingDirectory });
            // The ,0 suffix selects the first icon inside the given file.
            lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { icon + ",0" });
            lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { "Baldur's Gate through EEex, with the Sword Coast courier" });
            lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
        }

    }
}
