/*
 * Calls the courier's classes directly, with no child processes, and uses Started only for
 * temporary folders and GAM bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace DressmakerCourier.Tests
{
    // The rules the courier's commands rest on.
    public class RuleTests
    {
        /// <summary>
        /// Builds a summary with the four globals the courier reads: link stamp, run, gold sent and
        /// robes.
        /// </summary>
        private static SaveSummary Save(string campaign, int stamp, int run, int sent, int robes)
        {
            return new SaveSummary { Campaign = campaign, Globals = { { "DMCOUR_LINK", stamp }, { "DMCOUR_RUN", run }, { "DMCOUR_SENT", sent }, { "DMCOUR_ROBES", robes } } };
        }

        [Fact]
        public void LinkCodeParsesAPastedCodeAndOpensOnlyItsOwnSealedText()
        {
            LinkCode link = LinkCode.Create();
            // The code still parses with surrounding whitespace and with the text "courier-" in
            // place of LinkCode.Prefix.
            LinkCode pasted = LinkCode.Parse(" courier-" + link.Code.Substring(LinkCode.Prefix.Length) + "\n");
            Assert.Equal(new object[] { link.Code, link.Topic, link.Stamp }, new object[] { pasted.Code, pasted.Topic, pasted.Stamp });
            Assert.Null(LinkCode.Parse(link.Code + "A"));
            // Parse returns null for one extra character, and also when the last character is
            // replaced by '+'.
            Assert.Null(LinkCode.Parse(link.Code.Substring(0, link.Code.Length - 1) + "+"));

            byte[] plain = Encoding.UTF8.GetBytes("{\"From\":\"shop\"}");
            string box = link.Seal(plain);
            Assert.Equal(plain, pasted.Open(box));
            byte[] changed = Convert.FromBase64String(box);
            // Flipping one bit of byte 20 of the sealed bytes makes Open return null. A box sealed
            // by another link cannot be opened either.
            changed[20] ^= 1;
            Assert.Null(link.Open(Convert.ToBase64String(changed)));
            Assert.Null(LinkCode.Create().Open(box));
        }

        [Fact]
        public void ObserveSaveKeepsTheHighestTotalOfEachSaveLineOfTheLink()
        {
            var courier = new PartyCourier(new PartyState { Code = LinkCode.Create().Code, Robes = { "DM1R001", "DM1R002" } }, null, 1);
            int stamp = courier.Link.Stamp;
            // A different stamp means another link, so the 500 gold is ignored.
            Assert.False(courier.ObserveSave(Save("save", stamp + 1, 1, 500, 0)));
            Assert.True(courier.ObserveSave(Save("save", stamp, 1, 100, 1)));
            // A robe received with no new gold is a change too, so the run saves it.
            Assert.True(courier.ObserveSave(Save("save", stamp, 1, 100, 5)));
            // Trace: run 1 of "save" keeps 100, so 80 is ignored. Run 2 adds 30 and "sodsave" adds
            // 10, giving 140. RobesReceived ends at 2, though one save reported 5 and the state
            // holds two robes.
            Assert.False(courier.ObserveSave(Save("save", stamp, 1, 80, 0)));
            Assert.True(courier.ObserveSave(Save("save", stamp, 2, 30, 0)));
            Assert.True(courier.ObserveSave(Save("sodsave", stamp, 1, 10, 0)));
            Assert.Equal(140, courier.BgGoldSent);
            Assert.Equal(2, courier.State.RobesReceived);
        }

        [Fact]
        public void ObserveMessageCountsOnlyTheShopsRisingDressCounts()
        {
            var courier = new PartyCourier(new PartyState { Code = LinkCode.Create().Code }, null, 1);
            Func<Totals, string> seal = totals => courier.Link.Seal(Json.Encode(totals));
            // The party's own outgoing totals bring no news.
            Assert.False(courier.ObserveMessage(seal(courier.Outgoing(5))));
            Assert.True(courier.ObserveMessage(seal(new Totals { From = Totals.Shop, ShopId = "a", Dresses = 3, At = 50 })));
            // Shop a falling from 3 to 2 is ignored. Shop b's 1 is added to a's 3, giving 4
            // dresses.
            Assert.False(courier.ObserveMessage(seal(new Totals { From = Totals.Shop, ShopId = "a", Dresses = 2, At = 60 })));
            Assert.True(courier.ObserveMessage(seal(new Totals { From = Totals.Shop, ShopId = "b", Dresses = 1, At = 40 })));
            Assert.False(courier.ObserveMessage("not sealed"));
            Assert.Equal(4, courier.DressesFinished);
            // The value is 60, the At of shop a's second message, although that message counted
            // nothing and a later one carried 40.
            Assert.Equal(60, courier.State.LastShopMessage);
        }

        [Fact]
        public void SaveReaderSkipsAFileThatIsNotASave()
        {
            string documents = Started.Folder();
            foreach (string campaign in new[] { "save", "sodsave" }) Directory.CreateDirectory(Path.Combine(documents, campaign, "1"));
            File.WriteAllText(Path.Combine(documents, "save", "1", "BALDUR.gam"), "not a save");
            File.WriteAllBytes(Path.Combine(documents, "sodsave", "1", "BALDUR.gam"), Started.Gam(750, "DMCOUR_SENT", 9));

            // The text file in "save" is skipped, so Newest returns only the sodsave summary.
            SaveSummary save = SaveReader.Newest(documents, new[] { "save", "sodsave" }).Single();
            Assert.Equal(new object[] { "sodsave", 750, 9 }, new object[] { save.Campaign, save.Gold, save.Global("DMCOUR_SENT") });
            byte[] huge = Started.Gam(0, "DMCOUR_SENT", 9);
            // Worked example: the file holds 96 + 84 = 180 bytes. Setting the count at offset 60
            // to 2 claims 96 + 2 × 84 = 264 bytes, so Read throws.
            BitConverter.GetBytes(2).CopyTo(huge, 60);
            Assert.Throws<InvalidDataException>(() => SaveReader.Read(huge));
        }

        [Fact]
        public void RelayPollResumesAfterTheLastMessageItReturned()
        {
            var urls = new List<string>();
            // The answer mixes an open event, a non-JSON line and two messages, and Poll must
            // return only the two message texts.
            string answer = "{\"id\":\"o\",\"time\":1,\"event\":\"open\"}\n{\"id\":\"m1\",\"time\":2,\"event\":\"message\",\"message\":\"one\"}\n"
                + "not json\n{\"id\":\"m2\",\"time\":3,\"event\":\"message\",\"message\":\"two\"}\n";
            var relay = new Relay("http://relay.test/", "topic");
            // Replacing Transport records each request instead of using the network.
            relay.Transport = (method, url, body) => { urls.Add(method + " " + url); return answer; };
            Assert.Equal(new[] { "one", "two" }, relay.Poll().Select(m => m.Text));
            answer = "{\"id\":\"k\",\"time\":4,\"event\":\"keepalive\"}\n";
            Assert.Empty(relay.Poll());
            relay.Poll();
            // The first poll asks for all. Later polls resume after m2, including the poll after
            // one that returned only a keepalive.
            Assert.Equal(new[] { "all", "m2", "m2" }, urls.Select(u => u.Substring(u.LastIndexOf('=') + 1)));
            Assert.StartsWith("GET http://relay.test/topic/json?poll=1&since=", urls[0]);
        }

        [Fact]
        public void GenerateMakesEachRarityItsShareWithUniqueResrefsAndNames()
        {
            RobeManifest pool = RobeRules.Generate("bg1", 7, 300);
            // At 300 robes the rarities split 50/55/65/55/40/25/10. At 10 robes each rarity still
            // gets at least one.
            Assert.Equal(new[] { 50, 55, 65, 55, 40, 25, 10 }, RobeRules.All.Select(r => pool.Robes.Count(robe => robe.Rarity == r)));
            Assert.Equal(new[] { 2, 2, 2, 2, 1, 1, 1 }, RobeRules.All.Select(r => RobeRules.Generate("bg1", 7, 10).Robes.Count(robe => robe.Rarity == r)));
            Assert.Equal(300, pool.Robes.Select(r => r.Resref).Distinct().Count());
            Assert.Equal(300, pool.Robes.Select(r => r.Name).Distinct().Count());
            Assert.True(pool.Robes.All(r => r.Resref.StartsWith("DM1R", StringComparison.Ordinal) && r.Cursed == (r.Rarity == Rarity.Cursed) && r.Effects.Count > 0));
            // The same seed gives identical JSON, and seed 8 gives different JSON.
            Assert.Equal(Json.Text(pool), Json.Text(RobeRules.Generate("bg1", 7, 300)));
            Assert.NotEqual(Json.Text(pool), Json.Text(RobeRules.Generate("bg1", 8, 300)));
        }

        [Fact]
        public void ItmWriterWritesTheHeaderThenAnEffectBlockPerEffectAndColour()
        {
            var robe = new Robe
            {
                Appearance = "3W", Price = 160, Lore = 40, Cursed = true, Colors = new[] { 11, 22, 33, 44 },
                Effects = { new RobeEffect { Opcode = 0, Param1 = 2 }, new RobeEffect { Opcode = 42, Param1 = 1, Param2 = 4 } },
            };
            byte[] itm = ItmWriter.Write(robe);
            Func<int, int, string> text = (at, width) => Encoding.ASCII.GetString(itm, at, width).TrimEnd('\0');
            // Worked example: a 114-byte header plus five 48-byte blocks gives 354 bytes.
            Assert.Equal(114 + 5 * 48, itm.Length);
            Assert.Equal(new object[] { "ITM V1", 0x7C, "3W", 160, "ICLCK12", 40, "GCLCK02", 4, "CCLCK12", 114, 114, 5 }, new object[]
            {
                text(0, 8).Trim(), BitConverter.ToInt32(itm, 24), text(34, 2), BitConverter.ToInt32(itm, 52), text(58, 8),
                (int)BitConverter.ToInt16(itm, 66), text(68, 8), BitConverter.ToInt32(itm, 76), text(88, 8),
                BitConverter.ToInt32(itm, 100), BitConverter.ToInt32(itm, 106), (int)BitConverter.ToInt16(itm, 112),
            });
            // Reads a short at the block's start and ints at offsets 4 and 8 within the block.
            Func<int, int[]> block = i => new[] { BitConverter.ToInt16(itm, 114 + i * 48), BitConverter.ToInt32(itm, 118 + i * 48), BitConverter.ToInt32(itm, 122 + i * 48) };
            Assert.Equal(new[] { 42, 1, 4 }, block(1));
            // Blocks 2 and 4 carry opcode 7 with the robe's colours 11 and 33.
            Assert.Equal(new[] { 7, 11, 5 }, block(2));
            Assert.Equal(new[] { 7, 33, 4 }, block(4));
        }
    }
}
