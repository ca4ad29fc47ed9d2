// 009 EasySaver: the savings total and the cart through the REST client, against the search, cart and host stand-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EasySaver;
using EasySaver.Stubs;
using Xunit;

public class RESTClientTests : IDisposable
{
    /// <summary>
    /// The rows are id, title, list price and sale price. Two paints make "Paint" match twice, and
    /// only the first should count. Soap's sale price is above its list price, and the tests expect
    /// it to add no savings.
    /// </summary>
    private static readonly (string, string, string, string)[] Catalogue =
    {
        ("G-100", "Nitrile Gloves, box of 100", "12.50", "10.00"),
        ("N-8", "Nuts & Bolts, 200 pieces", "5.00", "4.00"),
        ("P-4", "Interior Paint, 1 gal", "8.00", "7.25"),
        ("P-5", "Exterior Paint, 5 gal", "90.00", "60.00"),
        ("S-1", "Hand Soap", "3.00", "3.50"),
    };

    /// <summary>
    /// Each test gets its own host log file. Dispose deletes it and also clears the QBPC_
    /// variables, which belong to the whole process and would otherwise leak into the next test.
    /// </summary>
    private readonly string _log = HostLog.Start();

    public void Dispose()
    {
        ForgetHostSettings();
        File.Delete(_log);
    }

    private static void ForgetHostSettings()
    {
        // Setting a variable to null removes it from the process environment.
        foreach (string name in new[] { "GetRecommendedProductsUrl", "GetAddToCartUrl", "GetCartID", "GetViewCartUrl" })
            Environment.SetEnvironmentVariable("QBPC_" + name, null);
    }

    /// <summary>
    /// Starts a search service over Catalogue, points QBPC_GetRecommendedProductsUrl at it and
    /// sends the names as numbered items. It expects UpdatePotentialSavings to return 0, then
    /// returns the "UpdateSavings" line the host log receives. Names go into the XML unescaped, so
    /// callers must escape them, as with "Nuts &amp;amp; Bolts".
    /// </summary>
    private string Savings(params string[] names)
    {
        using (var search = new SearchService(Catalogue))
        {
            Environment.SetEnvironmentVariable("QBPC_GetRecommendedProductsUrl", search.Url);
            string items = "<items>" + string.Concat(names.Select((n, i) => $"<item><id>{i + 1}</id><name>{n}</name></item>")) + "</items>";
            Assert.Equal(0, new REST_Client().UpdatePotentialSavings(items, ""));
            return HostLog.WaitFor(_log, "UpdateSavings");
        }
    }

    [Fact]
    public void SavingsTotal_AddsListLessSalePriceOfEachItemsFirstMatch()
    {
        // A German host: the service's prices are still read as written, the total is shown in the host's culture.
        var culture = CultureInfo.DefaultThreadCurrentCulture;
        // The culture is changed inside try and restored in finally so later tests do not run as
        // de-DE.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
        try
        {
            // 2.50 + 1.00 + 0.75 (first paint only) + nothing for a sale price above list.
            Assert.Equal("UpdateSavings " + 4.25.ToString("C", new CultureInfo("de-DE")), Savings("Gloves", "Nuts &amp; Bolts", "Paint", "Soap"));
        }
        finally
        {
            CultureInfo.DefaultThreadCurrentCulture = culture;
        }
    }

    [Fact]
    public void SavingsTotal_ItemWithNoMatch_AddsNothing()
    {
        // Anvil matches nothing, so the total is Gloves' 2.50, formatted in the test thread's
        // current culture.
        Assert.Equal("UpdateSavings " + 2.50.ToString("C"), Savings("Anvil", "Gloves"));
    }

    /// <summary>
    /// The callback result is passed through a TaskCompletionSource. A callback that never comes
    /// fails the assertion after 30 seconds instead of hanging the test.
    /// </summary>
    private static bool AddToCart(params RESTClientKetera.SelectedProduct[] products)
    {
        var done = new TaskCompletionSource<bool>();
        new RESTClientKetera().AddProductsToCart(products.ToList(), ok => done.SetResult(ok));
        Assert.True(done.Task.Wait(30000));
        return done.Task.Result;
    }

    [Fact]
    public void AddToCart_PostsTheProductsToTheHostsCart()
    {
        using (var cart = new CartService())
        {
            Environment.SetEnvironmentVariable("QBPC_GetAddToCartUrl", cart.Url);
            Environment.SetEnvironmentVariable("QBPC_GetCartID", "QB-CART-7781");
            Assert.True(AddToCart(
                new RESTClientKetera.SelectedProduct { id = "G-100", quantity = "1", productTitle = "Gloves & Liners", unitListPrice = "12.50", unitSalesPrice = "10.00" },
                new RESTClientKetera.SelectedProduct { id = "P-4", quantity = "1", productTitle = "Interior Paint", unitListPrice = "8.00", unitSalesPrice = "7.25" }));
            // Carts are keyed by the ID from QBPC_GetCartID. Each item's child values, joined in
            // order, are id, quantity, title, list price and sale price. The "&" in the title
            // comes back as written.
            Assert.Equal(new[] { "G-100|1|Gloves & Liners|12.50|10.00", "P-4|1|Interior Paint|8.00|7.25" },
                cart.Carts["QB-CART-7781"].Select(item => string.Join("|", item.Elements().Select(e => e.Value))));
        }
    }

    [Fact]
    public void CartIdAndViewCartUrl_ComeFromTheHost_WithoutThemNoCart()
    {
        var client = new RESTClientKetera();
        string url = null;
        Environment.SetEnvironmentVariable("QBPC_GetCartID", "QB-CART-7781");
        Assert.Equal("QB-CART-7781", client.GetCartID());

        // Once the settings are cleared, GetCartID gives "" rather than null, GetViewCartUrl
        // returns false, and adding products reports false through the callback.
        ForgetHostSettings();
        Assert.Equal("", client.GetCartID());
        Assert.False(client.GetViewCartUrl(ref url));
        Assert.False(AddToCart(new RESTClientKetera.SelectedProduct { id = "G-100", quantity = "1" }));
    }
}
