/*
 * Plain data describing one trait. Limit returns Max2 for "bg2" and Max for any other game string,
 * null included.
 */
namespace DressmakerCourier
{
    public sealed class Trait
    {
        public string Key;
        public string Text;
        public string Bonus;
        public string Curse;
        public int[] Opcodes;
        public int Param2;
        public int Step;
        public int Cost;
        public int Max;
        public int Max2;
        public string Leanings;
        public bool Percent;

        public int Limit(string game)
        {
            return game == "bg2" ? Max2 : Max;
        }
    }
}
