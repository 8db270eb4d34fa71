/*
 * Builds binary item files for robes and reads campaign save files so their gold, reputation, time
 * played and named integer globals can be looked up. ItmWriter lays out a fixed 114-byte header
 * followed by 48-byte feature records, with the robe's effects written before its colours.
 * SaveReader opens each campaign's newest save without blocking the game and turns it into a
 * SaveSummary. GameProfile finds the matching game install by scanning the Steam library folders.
 * Prng is a small xorshift generator whose state advances with each call that has a range above
 * one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DressmakerCourier
{
    public static class SaveGlobals
    {
        public const string Link = "DMCOUR_LINK";
        public const string Sent = "DMCOUR_SENT";
        public const string Robes = "DMCOUR_ROBES";
        public const string Run = "DMCOUR_RUN";
    }

    public enum Rarity
    {
        Cursed = 0,
        Shabby = 1,
        Plain = 2,
        Fine = 3,
        Rare = 4,
        Epic = 5,
        Legendary = 6,
    }

    public static class ItmWriter
    {
        public const int HeaderBytes = 114;
        public const int FeatureBytes = 48;
        public const uint CursedFlag = 0x10;
        private const uint BaseFlags = 0x6C;

        /// <summary>
        /// The feature count fixes the size: 2 effects plus 3 colours gives 114 + 5 × 48 = 354
        /// bytes. Bytes not written stay zero.
        /// </summary>
        public static byte[] Write(Robe robe)
        {
            var effects = new List<byte[]>();
            foreach (var e in robe.Effects) effects.Add(Feature(e.Opcode, e.Param1, e.Param2));

            // Colours become opcode-7 features with the second parameter taken from this table in
            // order, so only the first three colours are written and any extra colour is dropped.
            var slots = new[] { 5, 0, 4 };
            for (int i = 0; i < robe.Colors.Length && i < slots.Length; i++)
                effects.Add(Feature(7, robe.Colors[i], slots[i]));

            byte[] b = new byte[HeaderBytes + effects.Count * FeatureBytes];
            Ascii(b, 0, "ITM V1  ", 8);
            Int(b, 8, -1);
            Int(b, 12, -1);
            // Cursed robes add CursedFlag to the base flags; other robes keep only the base flags.
            Int(b, 24, (int)(BaseFlags | (robe.Cursed ? CursedFlag : 0u)));
            Short(b, 28, 2);
            Int(b, 30, 0);
            Ascii(b, 34, robe.Appearance, 2);
            Int(b, 52, robe.Price);
            Short(b, 56, 1);
            // The suffix is picked from the appearance: "4W" gives "ICLCK15", "3W" gives
            // "ICLCK12", and any other appearance gives "09".
            string key = robe.Appearance == "4W" ? "15" : robe.Appearance == "3W" ? "12" : "09";
            Ascii(b, 58, "ICLCK" + key, 8);
            Short(b, 66, robe.Lore);
            Ascii(b, 68, "GCLCK02", 8);
            Int(b, 76, RobeRules.Weight(robe.Appearance));
            Int(b, 80, -1);
            Int(b, 84, -1);
            Ascii(b, 88, "CCLCK" + key, 8);
            // Both offsets point at the end of the header because the feature records follow it
            // directly. The count at 112 tells a reader how many 48-byte records to read from
            // there.
            Int(b, 100, HeaderBytes);
            Int(b, 106, HeaderBytes);
            Short(b, 110, 0);
            Short(b, 112, effects.Count);
            for (int i = 0; i < effects.Count; i++)
                Buffer.BlockCopy(effects[i], 0, b, HeaderBytes + i * FeatureBytes, FeatureBytes);
            return b;
        }

        private static byte[] Feature(int opcode, int param1, int param2)
        {
            var b = new byte[FeatureBytes];
            Short(b, 0, opcode);
            b[2] = 1;
            Int(b, 4, param1);
            Int(b, 8, param2);
            b[12] = 2;
            b[18] = 100;
            return b;
        }

        private static void Ascii(byte[] b, int at, string text, int width)
        {
            // Text is upper-cased and cut to width. Shorter text leaves the rest of the field
            // zero, so "ICLCK15" fills 7 of its 8 bytes.
            var bytes = Encoding.ASCII.GetBytes(text.ToUpperInvariant());
            Buffer.BlockCopy(bytes, 0, b, at, Math.Min(width, bytes.Length));
        }

        /// <summary>
        /// BitConverter writes in the machine's byte order. Short keeps only the low 16 bits of the
        /// value.
        /// </summary>
        private static void Int(byte[] b, int at, int value)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, b, at, 4);
        }

        private static void Short(byte[] b, int at, int value)
        {
            Buffer.BlockCopy(BitConverter.GetBytes((short)value), 0, b, at, 2);
        }
    }

    public sealed class Prng
    {
        private uint state;

        public Prng(uint seed)
        {
            // A zero state would stay zero forever under xorshift, so a zero seed is replaced with
            // a fixed nonzero value.
            state = seed == 0 ? 0x9E3779B9u : seed;
        }

        public int Next(int max)
        {
            // A range of 0 or 1 returns 0 without advancing the state, so such calls do not change
            // later results.
            if (max <= 1) return 0;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return (int)(state % (uint)max);
        }
    }

    public sealed class SaveSummary
    {
        public string Path;
        public string Campaign;
        public DateTime Written;
        public uint GameTime;
        public int Gold;
        public int Reputation;
        public int Chapter;
        public Dictionary<string, int> Globals =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lookups ignore case, and a missing name reads as 0.
        /// </summary>
        public int Global(string name) { int v; return Globals.TryGetValue(name, out v) ? v : 0; }
    }

    // A save holds a GAM V2.0 part that says how long the game has run and what the globals hold.
    public static class SaveReader
    {
        private const int GlobalBytes = 84;

        public static SaveSummary Read(byte[] gam)
        {
            if (gam.Length < 96 || Encoding.ASCII.GetString(gam, 0, 8) != "GAMEV2.0")
                throw new InvalidDataException("Not a GAM V2.0 file");

            var s = new SaveSummary
            {
                GameTime = BitConverter.ToUInt32(gam, 8),
                Gold = BitConverter.ToInt32(gam, 24),
                Reputation = BitConverter.ToInt32(gam, 84) / 10,
            };
            int gv = BitConverter.ToInt32(gam, 56), gc = BitConverter.ToInt32(gam, 60);
            // The table must fit inside the buffer. The product is taken as long so that a large
            // count cannot overflow past the check.
            if (gv < 0 || gc < 0 || gc > 100000 || gv + (long)gc * GlobalBytes > gam.Length)
                throw new InvalidDataException("Bad global variable table");
            for (int i = 0; i < gc; i++)
            {
                int at = gv + i * GlobalBytes;
                // A name is the first 32 bytes cut at the first NUL. Blank names are skipped, and
                // a repeated name keeps its last value.
                string name = Encoding.ASCII.GetString(gam, at, 32).Split('\0')[0].Trim();
                if (name.Length > 0) s.Globals[name] = BitConverter.ToInt32(gam, at + 40);
            }
            s.Chapter = s.Global("CHAPTER");
            return s;
        }

        public static SaveSummary Read(string gamPath, string campaign)
        {
            byte[] b;
            // Read and delete sharing lets the file open while the game still holds it.
            using (var f = new FileStream(gamPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                b = new byte[f.Length];
                // A single Read may return fewer bytes than asked for, so the loop keeps reading.
                // If the file shrinks meanwhile, the loop throws EndOfStreamException, which is an
                // IOException.
                for (int at = 0; at < b.Length; )
                {
                    int n = f.Read(b, at, b.Length - at);
                    if (n <= 0) throw new EndOfStreamException();
                    at += n;
                }
            }
            var s = Read(b);
            s.Path = gamPath;
            s.Campaign = campaign;
            s.Written = File.GetLastWriteTimeUtc(gamPath);
            return s;
        }

        // The newest BALDUR.gam of each campaign.
        public static List<SaveSummary> Newest(string documents, IEnumerable<string> campaigns)
        {
            var found = new List<SaveSummary>();
            foreach (var campaign in campaigns)
            {
                string folder = Path.Combine(documents, campaign);
                if (!Directory.Exists(folder)) continue;
                // Each direct subfolder may hold one BALDUR.gam, and the most recently written one
                // wins. A campaign with no folder or no save is left out, so the list can be
                // shorter than the campaign list.
                string gam = Directory.GetDirectories(folder).Select(d => Directory.GetFiles(d, "BALDUR.gam").FirstOrDefault())
                    .Where(f => f != null).OrderByDescending(f => File.GetLastWriteTimeUtc(f)).FirstOrDefault();
                if (gam == null) continue;
                try { found.Add(Read(gam, campaign)); }
                catch (IOException) { }          // held by the game mid-save: this cycle skips it
                catch (InvalidDataException) { }
            }
            return found;
        }
    }

    public sealed class GameProfile
    {
        public string Code, Title, DocumentsFolder, SteamApp, InstallFolder;
        public string[] Campaigns;

        public string Documents
        {
            get
            {
                // The per-game folder sits under the user's Personal (Documents) folder.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    DocumentsFolder);
            }
        }

        public string FindInstall()
        {
            var roots = new List<string>();
            foreach (var programFiles in new[]
                { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                  Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
            {
                string vdf = Path.Combine(programFiles, "Steam", "steamapps", "libraryfolders.vdf");
                if (!File.Exists(vdf)) continue;
                roots.Add(Path.Combine(programFiles, "Steam"));
                // Every quoted "path" entry in the library list is another library root. Its
                // doubled backslashes are reduced to single ones to form a normal path.
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s*\"([^\"]+)\""))
                    roots.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            }

            // Roots are de-duplicated ignoring case, since both Program Files lookups can point at
            // the same Steam folder. The first library holding chitin.key in the install folder
            // wins, and null means none was found.
            foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string dir = Path.Combine(root, "steamapps", "common", InstallFolder);
                if (File.Exists(Path.Combine(dir, "chitin.key"))) return dir;
            }
            return null;
        }

        public static readonly GameProfile Bg1 = new GameProfile
        {
            Code = "bg1",
            Title = "Baldur's Gate: Enhanced Edition",
            DocumentsFolder = "Baldur's Gate - Enhanced Edition",
            SteamApp = "228280",
            InstallFolder = "Baldur's Gate Enhanced Edition",
            Campaigns = new[] { "mpsave", "mpsodsave", "save", "sodsave" },
        };
    }
}
