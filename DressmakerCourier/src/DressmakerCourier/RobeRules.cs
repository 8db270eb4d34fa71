/*
 * Builds a manifest of randomly generated magic robes for one of two games from fixed tables of
 * traits, penalties and name parts. Generate walks every rarity, asks PoolCount how many robes
 * that rarity gets, and calls Make for each one. Make picks a leaning and buys trait steps from
 * point budgets through Spend, which makes weighted picks from a pool and records signed values in
 * a dictionary keyed by Trait. That same dictionary then drives the effect list, the price, the
 * name and the description. Within one Generate call, one Prng and one HashSet of names are passed
 * down to every robe, so the order of random draws decides each outcome and names never repeat
 * across the manifest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DressmakerCourier
{
    public static class RobeRules
    {
        /// <summary>
        /// Caps how many distinct traits the bonus spends may leave in a robe's values dictionary;
        /// penalties already recorded count toward the cap.
        /// </summary>
        public const int MaxEffects = 6;

        /// <summary>
        /// Rarity values in declaration order; Generate makes robes in this order, so resref
        /// numbers are grouped by rarity.
        /// </summary>
        public static readonly Rarity[] All = (Rarity[])Enum.GetValues(typeof(Rarity));

        /// <summary>
        /// Percent chance of each rarity, indexed by the rarity's integer value and walked
        /// cumulatively by RollRarity.
        /// </summary>
        public static readonly int[] Odds = { 15, 20, 25, 20, 12, 6, 2 };

        /// <summary>
        /// Bonus points per rarity before Make's size scaling; a zero entry still gets one point
        /// from the floor on the final spend.
        /// </summary>
        private static readonly int[] Budget = { 0, 3, 6, 11, 18, 27, 38 };

        /// <summary>
        /// Percent chance, per rarity, that a non-cursed robe takes one drawback.
        /// </summary>
        private static readonly int[] DrawbackChance = { 0, 40, 25, 20, 10, 5, 0 };

        /// <summary>
        /// Per-rarity share for PoolCount; with a size of 300 each share equals that rarity's robe
        /// count.
        /// </summary>
        private static readonly int[] PoolShare = { 50, 55, 65, 55, 40, 25, 10 };

        /// <summary>
        /// Copied to the robe's Lore by rarity index.
        /// </summary>
        private static readonly int[] LoreByRarity = { 25, 5, 10, 25, 40, 60, 80 };

        /// <summary>
        /// Each step of a bonus trait adds Step to its value and costs Cost points; Leanings lists
        /// which of the letters M, m and X favour the trait in Spend's weighting. A trait with
        /// several Opcodes becomes one effect per code with the same value, and Param2 is copied
        /// onto each of them.
        /// </summary>
        public static readonly Trait[] Traits = new[]
        {
            new Trait { Key = "ac",     Opcodes = new[] { 0 },      Step = 1,  Cost = 3, Max = 5,  Max2 = 6,  Leanings = "MXm",
                Text = "Armor Class: {0:+#;-#} bonus",           Bonus = "of Warding" },
            new Trait { Key = "str",    Opcodes = new[] { 44 },     Step = 1,  Cost = 3, Max = 2,  Max2 = 3,  Leanings = "M",
                Text = "Strength: {0:+#;-#}",                    Bonus = "of the Ox" },
            new Trait { Key = "dex",    Opcodes = new[] { 15 },     Step = 1,  Cost = 3, Max = 2,  Max2 = 3,  Leanings = "MX",
                Text = "Dexterity: {0:+#;-#}",                   Bonus = "of the Cat" },
            new Trait { Key = "con",    Opcodes = new[] { 10 },     Step = 1,  Cost = 3, Max = 2,  Max2 = 3,  Leanings = "MX",
                Text = "Constitution: {0:+#;-#}",                Bonus = "of Endurance" },
            new Trait { Key = "int",    Opcodes = new[] { 19 },     Step = 1,  Cost = 2, Max = 2,  Max2 = 3,  Leanings = "m",
                Text = "Intelligence: {0:+#;-#}",                Bonus = "of Insight" },
            new Trait { Key = "wis",    Opcodes = new[] { 49 },     Step = 1,  Cost = 2, Max = 2,  Max2 = 3,  Leanings = "mX",
                Text = "Wisdom: {0:+#;-#}",                      Bonus = "of the Sage" },
            new Trait { Key = "cha",    Opcodes = new[] { 6 },      Step = 1,  Cost = 1, Max = 2,  Max2 = 4,  Leanings = "X",
                Text = "Charisma: {0:+#;-#}",                    Bonus = "of Charm" },
            new Trait { Key = "saves",  Opcodes = new[] { 33, 34, 35, 36, 37 }, Step = 1,  Cost = 4, Max = 3,  Max2 = 4,  Leanings = "MXm",
                Text = "Saving Throws: {0:+#;-#} bonus to all",  Bonus = "of Protection" },
            new Trait { Key = "thac0",  Opcodes = new[] { 54 },     Step = 1,  Cost = 3, Max = 3,  Max2 = 4,  Leanings = "M",
                Text = "THAC0: {0:+#;-#} bonus",                 Bonus = "of Accuracy" },
            new Trait { Key = "damage", Opcodes = new[] { 73 },     Step = 1,  Cost = 3, Max = 3,  Max2 = 4,  Leanings = "M",
                Text = "Damage: {0:+#;-#} bonus",                Bonus = "of Smiting" },
            new Trait { Key = "hp",     Opcodes = new[] { 18 },     Step = 5,  Cost = 1, Max = 5,  Max2 = 10, Leanings = "MX",
                Text = "Maximum Hit Points: {0:+#;-#}",          Bonus = "of Vigor" },
            new Trait { Key = "mr",     Opcodes = new[] { 166 },    Step = 5,  Cost = 4, Max = 6,  Max2 = 10, Leanings = "mX", Percent = true,
                Text = "Magic Resistance: {0:+#;-#}%",           Bonus = "of Nullification" },
            new Trait { Key = "fire",   Opcodes = new[] { 30 },     Step = 10, Cost = 1, Max = 5,  Max2 = 7,  Leanings = "mX", Percent = true,
                Text = "Fire Resistance: {0:+#;-#}%",            Bonus = "of the Salamander" },
            new Trait { Key = "cold",   Opcodes = new[] { 28 },     Step = 10, Cost = 1, Max = 5,  Max2 = 7,  Leanings = "mX", Percent = true,
                Text = "Cold Resistance: {0:+#;-#}%",            Bonus = "of the North" },
            new Trait { Key = "elec",   Opcodes = new[] { 29 },     Step = 10, Cost = 1, Max = 5,  Max2 = 7,  Leanings = "mX", Percent = true,
                Text = "Electrical Resistance: {0:+#;-#}%",      Bonus = "of the Storm" },
            new Trait { Key = "acid",   Opcodes = new[] { 27 },     Step = 10, Cost = 1, Max = 5,  Max2 = 7,  Leanings = "mX", Percent = true,
                Text = "Acid Resistance: {0:+#;-#}%",            Bonus = "of the Bog" },
            new Trait { Key = "magicdmg", Opcodes = new[] { 31 },   Step = 10, Cost = 2, Max = 3,  Max2 = 5,  Leanings = "m",  Percent = true,
                Text = "Magic Damage Resistance: {0:+#;-#}%",    Bonus = "of Shielding" },
            new Trait { Key = "slash",  Opcodes = new[] { 86 },     Step = 5,  Cost = 2, Max = 4,  Max2 = 6,  Leanings = "M",  Percent = true,
                Text = "Slashing Resistance: {0:+#;-#}%",        Bonus = "of Iron" },
            new Trait { Key = "crush",  Opcodes = new[] { 87 },     Step = 5,  Cost = 2, Max = 4,  Max2 = 6,  Leanings = "M",  Percent = true,
                Text = "Crushing Resistance: {0:+#;-#}%",        Bonus = "of Stone" },
            new Trait { Key = "pierce", Opcodes = new[] { 88 },     Step = 5,  Cost = 2, Max = 4,  Max2 = 6,  Leanings = "M",  Percent = true,
                Text = "Piercing Resistance: {0:+#;-#}%",        Bonus = "of the Turtle" },
            new Trait { Key = "missile", Opcodes = new[] { 89 },    Step = 5,  Cost = 2, Max = 4,  Max2 = 6,  Leanings = "MX", Percent = true,
                Text = "Missile Resistance: {0:+#;-#}%",         Bonus = "of Arrow-Turning" },
            new Trait { Key = "luck",   Opcodes = new[] { 22 },     Step = 1,  Cost = 3, Max = 2,  Max2 = 3,  Leanings = "X",
                Text = "Luck: {0:+#;-#}",                        Bonus = "of Fortune" },
            new Trait { Key = "casting", Opcodes = new[] { 189 },   Step = 1,  Cost = 2, Max = 2,  Max2 = 3,  Leanings = "m",
                Text = "Casting Speed: {0:+#;-#}",               Bonus = "of Swift Words" },
            new Trait { Key = "wizard1", Opcodes = new[] { 42 },    Param2 = 1,  Step = 1,  Cost = 2, Max = 2,  Max2 = 2,  Leanings = "m",
                Text = "Wizard spell slots, level 1: {0:+#;-#}", Bonus = "of the Apprentice" },
            new Trait { Key = "wizard2", Opcodes = new[] { 42 },    Param2 = 2,  Step = 1,  Cost = 3, Max = 2,  Max2 = 2,  Leanings = "m",
                Text = "Wizard spell slots, level 2: {0:+#;-#}", Bonus = "of the Magus" },
            new Trait { Key = "wizard3", Opcodes = new[] { 42 },    Param2 = 4,  Step = 1,  Cost = 4, Max = 1,  Max2 = 2,  Leanings = "m",
                Text = "Wizard spell slots, level 3: {0:+#;-#}", Bonus = "of the Archmage" },
            new Trait { Key = "wizard4", Opcodes = new[] { 42 },    Param2 = 8,  Step = 1,  Cost = 5, Max = 1,  Max2 = 2,  Leanings = "m",
                Text = "Wizard spell slots, level 4: {0:+#;-#}", Bonus = "of the Archmage" },
            new Trait { Key = "wizard5", Opcodes = new[] { 42 },    Param2 = 16, Step = 1,  Cost = 6, Max = 0,  Max2 = 1,  Leanings = "m",
                Text = "Wizard spell slots, level 5: {0:+#;-#}", Bonus = "of the Archmage" },
            new Trait { Key = "priest1", Opcodes = new[] { 62 },    Param2 = 1,  Step = 1,  Cost = 2, Max = 2,  Max2 = 2,  Leanings = "mX",
                Text = "Priest spell slots, level 1: {0:+#;-#}", Bonus = "of Devotion" },
            new Trait { Key = "priest2", Opcodes = new[] { 62 },    Param2 = 2,  Step = 1,  Cost = 3, Max = 2,  Max2 = 2,  Leanings = "mX",
                Text = "Priest spell slots, level 2: {0:+#;-#}", Bonus = "of Devotion" },
            new Trait { Key = "priest3", Opcodes = new[] { 62 },    Param2 = 4,  Step = 1,  Cost = 4, Max = 1,  Max2 = 2,  Leanings = "m",
                Text = "Priest spell slots, level 3: {0:+#;-#}", Bonus = "of the High Priest" },
            new Trait { Key = "priest4", Opcodes = new[] { 62 },    Param2 = 8,  Step = 1,  Cost = 5, Max = 1,  Max2 = 1,  Leanings = "m",
                Text = "Priest spell slots, level 4: {0:+#;-#}", Bonus = "of the High Priest" },
        };

        /// <summary>
        /// Penalties are recognized by a key starting with a dash, and Spend never lets one sit
        /// beside the bonus whose key matches without the dash. Most steps are negative, but
        /// -spellfail steps up by 10. They set no Leanings, so they are only spent with a null
        /// leaning; Curse gives the name suffix for cursed robes.
        /// </summary>
        public static readonly Trait[] Penalties = new[]
        {
            new Trait { Key = "-ac",     Opcodes = new[] { 0 },   Step = -1,  Cost = 3, Max = 4, Max2 = 5,
                Text = "Armor Class: {0:+#;-#}",                 Curse = "of Exposure" },
            new Trait { Key = "-str",    Opcodes = new[] { 44 },  Step = -1,  Cost = 3, Max = 2, Max2 = 2,
                Text = "Strength: {0:+#;-#}",                    Curse = "of Weakness" },
            new Trait { Key = "-dex",    Opcodes = new[] { 15 },  Step = -1,  Cost = 3, Max = 4, Max2 = 5,
                Text = "Dexterity: {0:+#;-#}",                   Curse = "of Butterfingers" },
            new Trait { Key = "-con",    Opcodes = new[] { 10 },  Step = -1,  Cost = 3, Max = 2, Max2 = 2,
                Text = "Constitution: {0:+#;-#}",                Curse = "of Frailty" },
            new Trait { Key = "-int",    Opcodes = new[] { 19 },  Step = -1,  Cost = 2, Max = 3, Max2 = 4,
                Text = "Intelligence: {0:+#;-#}",                Curse = "of Dullness" },
            new Trait { Key = "-wis",    Opcodes = new[] { 49 },  Step = -1,  Cost = 2, Max = 3, Max2 = 4,
                Text = "Wisdom: {0:+#;-#}",                      Curse = "of Folly" },
            new Trait { Key = "-cha",    Opcodes = new[] { 6 },   Step = -1,  Cost = 1, Max = 6, Max2 = 8,
                Text = "Charisma: {0:+#;-#}",                    Curse = "of Repulsion" },
            new Trait { Key = "-saves",  Opcodes = new[] { 33, 34, 35, 36, 37 }, Step = -1,  Cost = 4, Max = 4, Max2 = 5,
                Text = "Saving Throws: {0:+#;-#} to all",        Curse = "of Doom" },
            new Trait { Key = "-thac0",  Opcodes = new[] { 54 },  Step = -1,  Cost = 3, Max = 4, Max2 = 5,
                Text = "THAC0: {0:+#;-#}",                       Curse = "of Flailing" },
            new Trait { Key = "-luck",   Opcodes = new[] { 22 },  Step = -1,  Cost = 3, Max = 3, Max2 = 4,
                Text = "Luck: {0:+#;-#}",                        Curse = "of Misfortune" },
            new Trait { Key = "-spellfail", Opcodes = new[] { 60 }, Step = 10, Cost = 2, Max = 5, Max2 = 6, Percent = true,
                Text = "Wizard spell failure: {0}%",             Curse = "of Mumbling" },
            new Trait { Key = "-casting", Opcodes = new[] { 189 },   Step = -1,  Cost = 2, Max = 3, Max2 = 4,
                Text = "Casting Speed: {0:+#;-#}",               Curse = "of Stammering" },
            new Trait { Key = "-fire",   Opcodes = new[] { 30 },  Step = -25, Cost = 2, Max = 2, Max2 = 2, Percent = true,
                Text = "Fire Resistance: {0:+#;-#}%",            Curse = "of Kindling" },
            new Trait { Key = "-cold",   Opcodes = new[] { 28 },  Step = -25, Cost = 2, Max = 2, Max2 = 2, Percent = true,
                Text = "Cold Resistance: {0:+#;-#}%",            Curse = "of Shivers" },
            new Trait { Key = "-elec",   Opcodes = new[] { 29 },  Step = -25, Cost = 2, Max = 2, Max2 = 2, Percent = true,
                Text = "Electrical Resistance: {0:+#;-#}%",      Curse = "of the Lightning Rod" },
            new Trait { Key = "-acid",   Opcodes = new[] { 27 },  Step = -25, Cost = 2, Max = 2, Max2 = 2, Percent = true,
                Text = "Acid Resistance: {0:+#;-#}%",            Curse = "of Rust" },
        };

        /// <summary>
        /// Indexed by the rarity's integer value, so there must be one row for each rarity.
        /// </summary>
        private static readonly string[][] Prefixes =
        {
            new[] { "Itchy", "Ill-Fitting", "Hexed", "Wretched", "Moth-Infested", "Accursed", "Sticky", "Dreadful" },
            new[] { "Threadbare", "Moth-Eaten", "Patched", "Frayed", "Faded", "Secondhand" },
            new[] { "Simple", "Homespun", "Sturdy", "Plain", "Linen", "Woolen" },
            new[] { "Fine", "Tailored", "Embroidered", "Silken", "Pleated", "Lined" },
            new[] { "Exquisite", "Gilded", "Enchanted", "Velvet", "Brocade", "Jeweled" },
            new[] { "Masterwork", "Resplendent", "Starweave", "Moonlit", "Sunfire", "Twilight" },
            new[] { "Legendary", "Mythic", "Celestial", "Haute Couture", "Eternal", "Godwoven" },
        };

        /// <summary>
        /// Keyed by leaning code; every letter in LeaningCodes needs an entry here or Name throws.
        /// </summary>
        private static readonly Dictionary<char, string[]> Nouns = new Dictionary<char, string[]>
        {
            { 'M', new[] { "Battle-Robe", "War Vestments", "Fighting Habit", "Brawler's Robe" } },
            { 'm', new[] { "Robe", "Vestments", "Mantle", "Gown" } },
            { 'X', new[] { "Traveling Robe", "Frock", "Wayfarer's Coat", "Robe" } },
        };

        /// <summary>
        /// Labels stored on the robe; this index lines up with LeaningCodes and Headlines.
        /// </summary>
        private static readonly string[] Leanings = { "melee", "magic", "mixed" };

        /// <summary>
        /// Trait keys that robes of Epic rarity and above buy first, one row per leaning index.
        /// </summary>
        private static readonly string[][] Headlines =
        {
            new[] { "ac", "str", "thac0", "damage", "saves" },
            new[] { "mr", "saves", "wizard3", "wizard4", "int" },
            new[] { "ac", "saves", "mr", "luck", "dex" },
        };

        /// <summary>
        /// The letter Spend looks for in each trait's Leanings string, chosen by the same index
        /// Make rolls.
        /// </summary>
        private static readonly char[] LeaningCodes = { 'M', 'm', 'X' };

        internal static bool IsPenalty(Trait t) { return t.Key.StartsWith("-", StringComparison.Ordinal); }

        public static int PoolCount(Rarity rarity, int size)
        {
            // The product is computed as an int before dividing, then rounded: a share of 55 and a
            // size of 100 give 5500 / 300 = 18.33, so 18 robes; a tiny share or size still yields
            // one.
            return Math.Max(1, (int)Math.Round(PoolShare[(int)rarity] * size / 300.0));
        }

        public static Rarity RollRarity(Prng random)
        {
            // Walks the running total of Odds: for n = 40 the sums are 15, 35 and 60, so index 2
            // is returned.
            int n = random.Next(100);
            int sum = 0;
            for (int i = 0; i < Odds.Length; i++)
            {
                sum += Odds[i];
                if (n < sum) return (Rarity)i;
            }
            return Rarity.Plain; // not reached: the odds always add to 100
        }

        public static RobeManifest Generate(string game, uint seed, int size)
        {
            Prng random = new Prng(seed);
            RobeManifest manifest = new RobeManifest { Game = game, Seed = seed };
            string prefix = game == "bg2" ? "DM2R" : "DM1R";
            // One set for the whole manifest, so Name can reject any name already given to an
            // earlier robe.
            HashSet<string> names = new HashSet<string>();
            foreach (Rarity rarity in All)
                for (int i = PoolCount(rarity, size); i > 0; i--)
                {
                    Robe robe = Make(game, rarity, random, names);
                    // Numbers run from 1 across the whole manifest and are padded to three digits,
                    // so the fourth robe in bg2 is DM2R004; past 999 the number simply grows to
                    // four digits.
                    robe.Resref = prefix + (manifest.Robes.Count + 1).ToString("000");
                    manifest.Robes.Add(robe);
                }
            return manifest;
        }

        public static Robe Make(string game, Rarity rarity, Prng random, HashSet<string> names)
        {
            // This one index picks the leaning label, the weighting letter, the headline row and
            // the noun list together.
            int leaning = random.Next(3);
            Robe robe = new Robe { Rarity = rarity, Leaning = Leanings[leaning], Cursed = rarity == Rarity.Cursed };
            var values = new Dictionary<Trait, int>();
            int plus = 0, minus = 0;

            if (robe.Cursed)
            {
                // Penalties go first, with a null leaning and at most five distinct entries; a
                // later bonus must fit the remaining slots under MaxEffects and cannot be the
                // opposite of a penalty already taken.
                minus = Spend(game, Penalties, null, 8 + random.Next(15), random, values, 5);
                // 30% chance of a bonus or two on top.
                if (random.Next(100) < 30)
                    plus = Spend(game, Traits, LeaningCodes[leaning], 2 + random.Next(4), random, values, MaxEffects);
            }
            else
            {
                double factor = game == "bg2" ? 1.6 : 1.0;
                // For example, Budget 11 with a draw of 30 in bg2 gives 1.6 × 1.15 = 1.84 and a
                // budget of round(20.24) = 20.
                double size = factor * (0.85 + random.Next(31) / 100.0);

                // A bonus budget: the rarity's budget, scaled by the size factor above and a
                // steady 15% either way.
                int budget = (int)Math.Round(Budget[(int)rarity] * size);

                // A drawback, and the budget it took added to the bonus budget.
                if (random.Next(100) < DrawbackChance[(int)rarity])
                {
                    // A cap of 1 on an empty dictionary allows exactly one penalty trait, though
                    // possibly several steps of it; adding its cost to the budget lets the bonuses
                    // make up for it, while minus keeps the net Points honest.
                    int cost = Spend(game, Penalties, null, 3 + random.Next(4), random, values, 1);
                    minus += cost;
                    budget += cost;
                }

                // Relies on the enum declaring Epic and the rarer values after the others.
                if (rarity >= Rarity.Epic)
                {
                    Trait[] headline = Traits.Where(t => Headlines[leaning].Contains(t.Key)).ToArray();
                    // Two fifths by integer division, so a budget of 20 gives 8; the cap of 2
                    // counts a drawback too, so after a drawback only one headline trait fits.
                    plus = Spend(game, headline, LeaningCodes[leaning], budget * 2 / 5, random, values, 2);
                }

                // Points already spent on headlines are subtracted, and the floor of 1 means even
                // a zero budget buys one step of a cost-1 trait such as cha or hp when one is
                // affordable.
                plus += Spend(game, Traits, LeaningCodes[leaning], Math.Max(1, budget - plus), random, values, MaxEffects);
            }

            // Cursed robes usually end at zero or below, which Price turns into 10 gold.
            robe.Points = plus - minus;

            // One effect per opcode, so a saves trait of +2 yields five effects, each with Param1
            // 2.
            foreach (KeyValuePair<Trait, int> pair in values)
                foreach (int code in pair.Key.Opcodes)
                    robe.Effects.Add(new RobeEffect { Trait = pair.Key.Key, Opcode = code, Param1 = pair.Value, Param2 = pair.Key.Param2 });

            // Appearance must be set before Describe runs, because the description reads its
            // weight from it.
            robe.Appearance = robe.Cursed
                ? new[] { "2W", "3W", "4W" }[random.Next(3)]
                : rarity <= Rarity.Plain ? "2W" : rarity <= Rarity.Rare ? "3W" : "4W";
            // These draws, and those in Name, come after all spending, so moving any random call
            // changes the numbers every later call receives.
            robe.Colors = new[] { random.Next(90), random.Next(90), random.Next(90) };
            robe.Lore = LoreByRarity[(int)rarity];
            robe.Price = Price(game, robe.Points);
            robe.Name = Name(rarity, leaning, values, random, names);
            robe.Description = Describe(robe, values);

            return robe;
        }

        /// <summary>
        /// Repeatedly rebuilds the list of traits that still fit, picks one by weight, and buys a
        /// random number of its steps, returning the total points spent, which never exceeds
        /// points. Every Cost in both tables is at least 1, so spent grows on each pass and the
        /// loop ends.
        /// </summary>
        private static int Spend(string game, Trait[] pool, char? leaning, int points, Prng random, IDictionary<Trait, int> values, int maxEffects)
        {
            int spent = 0;
            while (true)
            {
                int left = points - spent;
                // A trait already in values can gain steps even when the effect cap is full; a new
                // trait needs a free slot.
                List<Trait> affordable = pool.Where(t => t.Cost <= left && Steps(t, values) < t.Limit(game) && (values.ContainsKey(t) || values.Count < maxEffects) && !Clashes(t, values)).ToList();
                if (affordable.Count == 0) break;

                // With no leaning every candidate weighs 2, giving even odds; otherwise a trait
                // listing the leaning's letter weighs 6 against 1, so for 'm' int is six times as
                // likely as str.
                List<int> weights = affordable.Select(t => leaning == null ? 2 : (t.Leanings.IndexOf((char)leaning) < 0 ? 1 : 6)).ToList();
                Trait trait = affordable[Pick(weights, random)];

                // most is at least 1 because the filter ensured Cost <= left and room below the
                // limit; with left 7, Cost 3 and two steps remaining, most = min(2, 2) = 2, so 1
                // or 2 steps are bought.
                int most = Math.Min(trait.Limit(game) - Steps(trait, values), left / trait.Cost);
                int steps = 1 + random.Next(most);
                int old;
                values.TryGetValue(trait, out old);
                // Values hold signed multiples of Step, so -fire bought twice holds -50.
                values[trait] = old + steps * trait.Step;
                spent += steps * trait.Cost;
            }
            return spent;
        }

        private static int Steps(Trait t, IDictionary<Trait, int> values)
        {
            int value;
            // Turns the value back into a step count; for -fire, -50 / -25 = 2.
            return values.TryGetValue(t, out value) ? value / t.Step : 0;
        }

        private static bool Clashes(Trait t, IDictionary<Trait, int> values)
        {
            // Maps "ac" to "-ac" and back; a key with no counterpart, such as -spellfail, never
            // clashes.
            string other = t.Key.StartsWith("-", StringComparison.Ordinal) ? t.Key.Substring(1) : "-" + t.Key;
            return values.Keys.Any(k => k.Key == other);
        }

        private static int Pick(List<int> weights, Prng random)
        {
            // With weights 6, 1, 6 and r = 6: 6 − 6 = 0, then 0 − 1 = −1, so index 1; the final
            // return covers only an r outside the sum.
            int r = random.Next(weights.Sum());
            for (int i = 0; i < weights.Count; i++)
            {
                r -= weights[i];
                if (r < 0) return i;
            }
            return weights.Count - 1;
        }

        public static int Price(string game, int points)
        {
            // Any robe with zero or negative net points sells for 10 in either game; above that, 5
            // points gives 350, or 525 in bg2.
            if (points <= 0) return 10;
            // The price grows with the square of the net points and is rounded to a multiple of 5.
            // For example, 3 points gives 50 + 108 = 158, which becomes 160, and 237 becomes 235 in bg2.
            double gold = 50 + 12.0 * points * points;
            if (game == "bg2") gold *= 1.5;
            return (int)(Math.Round(gold / 5) * 5);
        }

        private static string Name(Rarity rarity, int leaning, IDictionary<Trait, int> values, Prng random, HashSet<string> names)
        {
            bool cursed = rarity == Rarity.Cursed;
            // Strength is steps times cost, so hp at +15 scores 3 × 1 = 3 while ac at +2 scores 2
            // × 3 = 6 and names the robe. Cursed robes are named for their strongest penalty and
            // others for their strongest bonus, never for a drawback; with no matching trait the
            // suffix is empty.
            Trait headline = values.Where(p => IsPenalty(p.Key) == cursed).OrderByDescending(p => Math.Abs(p.Value / p.Key.Step) * p.Key.Cost).Select(p => p.Key).FirstOrDefault();
            string bonus = headline == null ? "" : " " + (cursed ? headline.Curse : headline.Bonus);
            string name = null;
            // Up to twelve fresh draws of prefix and noun; after that the last name tried gets
            // numerals, starting at II, until one is unused.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                string[] prefixes = Prefixes[(int)rarity];
                string[] nouns = Nouns[LeaningCodes[leaning]];
                name = prefixes[random.Next(prefixes.Length)] + " " + nouns[random.Next(nouns.Length)] + bonus;
                if (names.Add(name)) return name;
            }
            for (int n = 2; ; n++)
                if (names.Add(name + " " + Roman(n))) return name + " " + Roman(n);
        }

        private static string Roman(int n)
        {
            // 2 gives II, 4 gives IV, 7 gives VII; from 9 on it writes plain digits, such as 12.
            return n < 4 ? new string('I', n) : n == 4 ? "IV" : n < 9 ? "V" + new string('I', n - 5) : n.ToString();
        }

        private static string Describe(Robe robe, IDictionary<Trait, int> values)
        {
            StringBuilder description = new StringBuilder();
            description.Append(robe.Cursed
                ? "This robe arrived by courier from a dress shop far from the Sword Coast. Something went very wrong at the sewing table."
                : "This robe arrived by courier from a dress shop far from the Sword Coast, stitched by hands that never held a sword.");
            description.Append("\n\nSTATISTICS:\n\n");
            // Bonuses come before penalties, because a penalty sorts as 0 in descending order, and
            // each group is ordered by key; the invariant culture and the +#;-# pattern print
            // values such as +2 or -3.
            foreach (KeyValuePair<Trait, int> pair in values.OrderByDescending(p => IsPenalty(p.Key) ? 0 : 1).ThenBy(p => p.Key.Key))
                description.Append(string.Format(CultureInfo.InvariantCulture, pair.Key.Text, pair.Value)).Append('\n');
            if (robe.Cursed)
                description.Append("Cursed: once worn, it cannot be removed until Remove Curse is cast on the wearer.\n");
            // Every robe gets the same usable-by line; only the weight varies, read from the
            // appearance.
            description.Append("\nWeight: ").Append(Weight(robe.Appearance)).Append("\n\nUsable by:\n Everyone");
            return description.ToString();
        }

        /// <summary>
        /// 4W weighs 6, 3W weighs 4, and any other appearance weighs 3.
        /// </summary>
        internal static int Weight(string appearance) { return appearance == "4W" ? 6 : appearance == "3W" ? 4 : 3; }
    }
}
