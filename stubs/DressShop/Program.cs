// Stand-in for the dress shop, the other game at the end of the link. It publishes what the shop
// sends when a dress is finished: the shop's sealed totals, with the courier's own classes.
// DressShop <relay URL> <link code> <shop id> <dresses finished>
using System;
using DressmakerCourier;

internal static class Program
{
    private static int Main(string[] args)
    {
        LinkCode link = args.Length == 4 ? LinkCode.Parse(args[1]) : null;
        if (link == null)
        {
            Console.Error.WriteLine("Usage: DressShop <relay URL> <link code> <shop id> <dresses finished>");
            return 2;
        }
        var totals = new Totals { From = Totals.Shop, ShopId = args[2], Dresses = int.Parse(args[3]) };
        totals.At = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        new Relay(args[0], link.Topic).Publish(link.Seal(Json.Encode(totals)));
        Console.WriteLine("Shop " + totals.ShopId + " has finished " + totals.Dresses + " dress(es).");
        return 0;
    }
}
