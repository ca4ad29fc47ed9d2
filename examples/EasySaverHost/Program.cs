// The host program's part for 009 EasySaver: it hands the REST client the search service's URL, sends its
// items to REST_Client.UpdatePotentialSavings and shows the savings total it is sent back.
using System;
using System.Globalization;
using EasySaver.Stubs;

static class Program
{
    static int Main()
    {
        using (var search = new SearchService(
            ("G-100", "Nitrile Gloves, box of 100", "12.50", "10.00"),
            ("P-4", "Interior Paint, 1 gal", "8.00", "7.25"),
            ("T-24", "Paper Towels, 24 rolls", "21.99", "18.49")))
        {
            // The host's culture formats the total (a US host here).
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
            Environment.SetEnvironmentVariable("QBPC_GetRecommendedProductsUrl", search.Url);
            string log = HostLog.Start();
            string items = "<items><item><id>1</id><name>Gloves</name></item><item><id>2</id><name>Paint</name></item>"
                + "<item><id>3</id><name>Paper_x0020_Towels</name></item><item><id>4</id><name>Anvil</name></item></items>";
            Console.WriteLine("items: " + items);
            Console.WriteLine("UpdatePotentialSavings returned " + new EasySaver.REST_Client().UpdatePotentialSavings(items, ""));
            string received = HostLog.WaitFor(log, "UpdateSavings");
            Console.WriteLine("host received: " + (received ?? "nothing"));
            return received == null ? 1 : 0;
        }
    }
}
