/*
 * Data-contract types for a generated robe set. A manifest carries the game, a seed and its robes,
 * and each robe carries its own list of effects. Load reads the whole file into memory and passes
 * its bytes to Json.Decode; a missing or unreadable file throws from File.ReadAllBytes.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace DressmakerCourier
{
    [DataContract]
    public sealed class RobeEffect
    {
        [DataMember] public string Trait;
        [DataMember] public int Opcode;
        [DataMember] public int Param1;
        [DataMember] public int Param2;
    }

    [DataContract]
    public sealed class Robe
    {
        [DataMember] public string Resref;
        [DataMember] public string Name;
        [DataMember] public string Leaning;
        [DataMember] public string Appearance;
        [DataMember] public string Description;
        [DataMember] public Rarity Rarity;
        [DataMember] public bool Cursed;
        [DataMember] public int Points;
        [DataMember] public int Price;
        [DataMember] public int Lore;
        [DataMember] public int[] Colors;
        /// <summary>
        /// Starts as an empty list, so a robe built in code can have effects added without a null
        /// check.
        /// </summary>
        [DataMember] public List<RobeEffect> Effects = new List<RobeEffect>();
    }

    [DataContract]
    public sealed class RobeManifest
    {
        /// <summary>
        /// Only manifests created in code start at 1; a loaded manifest takes whatever value the
        /// decoder assigns.
        /// </summary>
        [DataMember] public int Version = 1;
        [DataMember] public string Game;
        [DataMember] public uint Seed;
        [DataMember] public List<Robe> Robes = new List<Robe>();

        public static RobeManifest Load(string path)
        {
            return Json.Decode<RobeManifest>(File.ReadAllBytes(path));
        }
    }
}
