using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace DressmakerCourier
{
    // A share code worn like a link invite. Everything is derived from 256 bits of
    // random data with HMAC-SHA256, so nothing readable travels and a stranger cannot
    // guess the relay topic or forge a message. Revoking means making a new code.
    public sealed class LinkCode
    {
        public const string Prefix = "COURIER-";

        private readonly byte[] secret;
        private readonly byte[] encryptKey;
        private readonly byte[] macKey;

        public readonly string Code;
        public readonly string Id;
        public readonly string Topic;
        public readonly int Stamp;

        private LinkCode(byte[] secret)
        {
            this.secret = secret;
            // Base64url without padding, so 32 bytes always become 43 characters after the prefix,
            // which is the length Parse demands.
            Code = Prefix + Convert.ToBase64String(secret).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // Each value comes from HMAC of the secret with its own purpose label, so knowing the
            // topic or id reveals nothing about the keys.
            Id = Hex(Derive("id")).Substring(0, 16);
            Topic = "dmcourier-" + Hex(Derive("topic")).Substring(0, 32);
            encryptKey = Derive("encrypt");
            macKey = Derive("mac");
            // Goes into an engine global that both sides compare; positive so
            // the engine keeps it a number when it reads the save back.
            Stamp = (int)(BitConverter.ToUInt32(Derive("stamp"), 0) % 2000000000) + 1;
        }

        public static LinkCode Create()
        {
            var secret = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(secret);
            return new LinkCode(secret);
        }

        public static LinkCode Parse(string text)
        {
            if (text == null) return null;
            text = text.Trim();
            // The prefix is optional and matched case-insensitively so a pasted code works with or
            // without it.
            if (text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) text = text.Substring(Prefix.Length);
            if (text.Length != 43 || text.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_')) return null;
            // The single "=" restores the padding that 43 base64 characters need to decode back to
            // 32 bytes.
            try { return new LinkCode(Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/') + "=")); }
            catch (FormatException) { return null; }
        }

        private byte[] Derive(string purpose)
        {
            using (var hmac = new HMACSHA256(secret)) return hmac.ComputeHash(Encoding.ASCII.GetBytes("dressmaker-courier/" + purpose));
        }

        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        public string Seal(byte[] plain)
        {
            var iv = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(iv);
            byte[] cipher;
            using (var aes = Aes())
            using (var encryptor = aes.CreateEncryptor(encryptKey, iv)) cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            // Layout is IV (16) + ciphertext + HMAC (32); the MAC covers the IV and ciphertext
            // together.
            var output = new byte[16 + cipher.Length + 32];
            Buffer.BlockCopy(iv, 0, output, 0, 16);
            Buffer.BlockCopy(cipher, 0, output, 16, cipher.Length);
            using (var mac = new HMACSHA256(macKey)) Buffer.BlockCopy(mac.ComputeHash(output, 0, 16 + cipher.Length), 0, output, 16 + cipher.Length, 32);
            return Convert.ToBase64String(output);
        }

        public byte[] Open(string text)
        {
            byte[] data;
            try { data = Convert.FromBase64String(text); } catch (FormatException) { return null; }
            // The smallest valid message is 16 IV + one 16-byte block + 32 MAC = 64 bytes, and the
            // ciphertext must be whole blocks; e.g. 80 bytes gives 32 bytes of ciphertext.
            if (data.Length < 64 || (data.Length - 48) % 16 != 0) return null;
            byte[] expected;
            using (var mac = new HMACSHA256(macKey)) expected = mac.ComputeHash(data, 0, data.Length - 32);
            // Every byte is compared before deciding, so the time taken does not depend on where
            // the first mismatch is.
            int difference = 0;
            for (int i = 0; i < 32; i++) difference |= expected[i] ^ data[data.Length - 32 + i];
            if (difference != 0) return null; // Not ours, or damaged.
            var iv = new byte[16];
            Buffer.BlockCopy(data, 0, iv, 0, 16);
            // Decryption runs only after the MAC has matched; a padding failure still returns null
            // instead of throwing.
            try
            {
                using (var aes = Aes())
                using (var decryptor = aes.CreateDecryptor(encryptKey, iv)) return decryptor.TransformFinalBlock(data, 16, data.Length - 48);
            }
            catch (CryptographicException) { return null; }
        }

        private static SymmetricAlgorithm Aes()
        {
            // AES-256-CBC with PKCS7; Seal and Open must keep these settings identical to each
            // other and to the shop side.
            return new RijndaelManaged { KeySize = 256, BlockSize = 128, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
        }
    }

    // What the two games tell each other, carried end to end encrypted. Kept small so
    // the whole message fits comfortably inside one notification's limits.
    [DataContract]
    public sealed class Totals
    {
        public const string Party = "party";
        public const string Shop = "shop";

        [DataMember] public string From;
        [DataMember] public long Gold;
        [DataMember] public int Robes;
        [DataMember] public string ShopId;
        [DataMember] public int Dresses;
        [DataMember] public long At;
        /// <summary>
        /// Newer fields may be added; DataContractJsonSerializer ignores members it does not know
        /// when reading.
        /// </summary>
        [DataMember] public int Version = 1;
    }

    public static class Json
    {
        public static byte[] Encode<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        public static T Decode<T>(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static string Text<T>(T value)
        {
            return Encoding.UTF8.GetString(Encode(value));
        }

        public static T Parse<T>(string text)
        {
            return Decode<T>(Encoding.UTF8.GetBytes(text));
        }
    }

    // What this machine remembers between runs, so a restart can neither lose dresses
    // that were already earned nor send the same gold home twice.
    [DataContract]
    public sealed class PartyState
    {
        [DataMember] public string Code;
        [DataMember] public string Server = Relay.DefaultServer;
        [DataMember] public int Percent = 50;
        [DataMember] public double Rate = 1.0;
        /// <summary>
        /// Keyed by campaign and run, each holding the highest DMCOUR_SENT seen for that save line.
        /// </summary>
        [DataMember] public Dictionary<string, long> Sent = new Dictionary<string, long>();
        /// <summary>
        /// Keyed by shop id, each holding the highest dress count that shop has reported.
        /// </summary>
        [DataMember] public Dictionary<string, int> Dresses = new Dictionary<string, int>();
        /// <summary>
        /// Resrefs in the order they were rolled; the game skips the first RobesReceived entries it
        /// already has.
        /// </summary>
        [DataMember] public List<string> Robes = new List<string>();
        [DataMember] public int RobesReceived;
        [DataMember] public long LastShopMessage;
    }

    public sealed class PartyCourier
    {
        public readonly PartyState State;
        public readonly LinkCode Link;
        private readonly RobeManifest pool;
        private readonly Prng random;

        public PartyCourier(PartyState state, RobeManifest pool, uint seed)
        {
            State = state;
            // State read from older or hand-edited JSON may lack these collections, so they are
            // recreated.
            if (State.Sent == null) State.Sent = new Dictionary<string, long>();
            if (State.Dresses == null) State.Dresses = new Dictionary<string, int>();
            if (State.Robes == null) State.Robes = new List<string>();
            Link = LinkCode.Parse(state.Code);
            // Without a valid code no topic or key exists, so continuing could neither send nor
            // read anything.
            if (Link == null) throw new InvalidDataException("The courier state has no valid link code");
            this.pool = pool;
            this.random = new Prng(seed);
        }

        public long BgGoldSent { get { return State.Sent.Values.Sum(); } }

        // What the gold sent home is worth in shop coins, rounded down.
        public long ShopGold { get { return (long)Math.Floor(BgGoldSent * State.Rate); } }

        public int DressesFinished { get { return State.Dresses.Values.Sum(); } }

        // Remembers the biggest total seen per save. The save stores monotonic totals,
        // so this understands any number of loads, saves, sleeps and backups without
        // depending on which file happened to be read first.
        public bool ObserveSave(SaveSummary save)
        {
            // Saves from a different link, or never linked, have another stamp and are ignored
            // entirely.
            if (save.Global(SaveGlobals.Link) != Link.Stamp) return false;
            // Capped at the robes actually rolled so a stale or foreign count can never skip robes
            // not yet written.
            int received = State.RobesReceived;
            State.RobesReceived = Math.Max(State.RobesReceived, Math.Min(State.Robes.Count, save.Global(SaveGlobals.Robes)));
            // Negative values are treated as zero so they cannot lower a stored total.
            long sent = Math.Max(0, save.Global(SaveGlobals.Sent));
            long previous;
            string key = save.Campaign + ":" + save.Global(SaveGlobals.Run);
            State.Sent.TryGetValue(key, out previous);
            // Only a larger total is kept, so reading an older backup or the same save again
            // changes nothing; a higher robe count alone is still a change, to be saved.
            if (sent <= previous) return State.RobesReceived != received;
            State.Sent[key] = sent;
            return true;
        }

        public bool ObserveMessage(string text)
        {
            byte[] plain = Link.Open(text);
            if (plain == null) return false;
            Totals totals;
            try { totals = Json.Decode<Totals>(plain); } catch (SerializationException) { return false; }
            if (totals.From != Totals.Shop || string.IsNullOrEmpty(totals.ShopId) || totals.ShopId.Length > 64
                || totals.Dresses < 0) return false;
            // Kept as the latest time seen so out-of-order messages never move it backwards.
            State.LastShopMessage = Math.Max(State.LastShopMessage, totals.At);
            int previous;
            State.Dresses.TryGetValue(totals.ShopId, out previous);
            // Dress counts only grow, so repeats and resends of old totals are dropped.
            if (totals.Dresses <= previous) return false;
            State.Dresses[totals.ShopId] = totals.Dresses;
            return true;
        }

        // One robe per finished dress, rolled once and never again.
        public List<Robe> RollOwed()
        {
            var delivered = new List<Robe>();
            // Runs until robes match dresses; with no pool loaded nothing is rolled and the debt
            // waits for a later run.
            while (State.Robes.Count < DressesFinished && pool != null && pool.Robes.Count > 0)
            {
                Robe robe = Roll();
                // The robe is recorded in state before returning so the caller's save keeps it
                // from being rolled again after a restart.
                State.Robes.Add(robe.Resref);
                delivered.Add(robe);
            }
            return delivered;
        }

        private Robe Roll()
        {
            var used = new HashSet<string>(State.Robes);
            Rarity wanted = RobeRules.RollRarity(random);
            // Prefer the rolled rarity, then its neighbours, so an unlucky party never
            // runs out of things to wear. Robes not yet rolled come first.
            foreach (Rarity rarity in RobeRules.All.OrderBy(r => Math.Abs((int)r - (int)wanted)).ThenByDescending(r => r))
            {
                List<Robe> candidates = pool.Robes.Where(r => r.Rarity == rarity && !used.Contains(r.Resref)).ToList();
                if (candidates.Count > 0) return candidates[random.Next(candidates.Count)];
            }
            // Every robe has already been given, so repeats are allowed from the whole pool.
            return pool.Robes[random.Next(pool.Robes.Count)];
        }

        public Totals Outgoing(long now)
        {
            return new Totals { From = Totals.Party, Gold = ShopGold, Robes = State.Robes.Count, At = now };
        }

        // The box the game reads to receive robes.
        public string InboxLua()
        {
            var lua = new StringBuilder("-- Written by the Dressmaker Courier; it is rewritten whenever a robe is rolled.\n");
            lua.Append("DMCour_Inbox = { stamp = ").Append(Link.Stamp)
                .Append(", percent = ").Append(Math.Max(0, Math.Min(100, State.Percent)))
                .Append(", skip = ").Append(State.RobesReceived)
                .Append(", robes = {");
            lua.Append(string.Join(",", State.Robes.Select(r => " \"" + r + "\"").ToArray()));
            lua.Append(" } }\n");
            return lua.ToString();
        }

        public static void WriteAtomically(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing to a side file first means a reader never sees a half-written file.
            string partial = path + ".tmp";
            File.WriteAllBytes(partial, bytes);
            // File.Replace fails when the target is missing, so the first write uses Move instead.
            if (File.Exists(path)) File.Replace(partial, path, null);
            else File.Move(partial, path);
        }
    }

    public static class PartyStore
    {
        public static readonly string Path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DressmakerCourier", "state.json");

        public static PartyState Load(bool create)
        {
            // An existing file is always used; a new code is made only when there is no state yet.
            if (File.Exists(Path)) return Json.Decode<PartyState>(File.ReadAllBytes(Path));
            if (!create) return null;
            var state = new PartyState { Code = LinkCode.Create().Code };
            Save(state);
            return state;
        }

        public static void Save(PartyState state)
        {
            PartyCourier.WriteAtomically(Path, Json.Encode(state));
        }
    }
}
