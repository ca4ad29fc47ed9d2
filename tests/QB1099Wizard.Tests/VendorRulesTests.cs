/*
 * Tests the vendor checks reached through IDataErrorInfo, where a null message means the property
 * is valid. It also covers how the address and city-state-zip text split into their parts and are
 * rebuilt from them, and how leaving the 1099 selection turns all checks off.
 */
using System.ComponentModel;
using QB1099Wizard.Model;
using Xunit;

// QB1099DataRepository (and so the entity-data classes and the Name check) cannot load under Mono:
// it has a field typed by the WPF WizardController. These tests cover the vendor rules that run.
public class VendorRulesTests
{
    /// <summary>
    /// Reads the error text for one property through the interface indexer; null means no error.
    /// </summary>
    static string Error(QBVendorEntity vendor, string property)
    {
        return ((IDataErrorInfo)vendor)[property];
    }

    [Fact]
    public void TaxId_NineDigitsGetHyphen_OtherFormsAreRejected()
    {
        // Nine bare digits get a hyphen after the second digit, and the 123-45-6789 form is
        // accepted as it is.
        QBVendorEntity vendor = new QBVendorEntity { Is1099 = true, TaxID = "123456789" };
        Assert.Equal("12-3456789", vendor.TaxID);
        Assert.Null(Error(vendor, "TaxID"));
        vendor.TaxID = "123-45-6789";
        Assert.Null(Error(vendor, "TaxID"));
        vendor.TaxID = "123 45 6789";
        Assert.NotNull(Error(vendor, "TaxID"));
        vendor.TaxID = "12345";
        Assert.NotNull(Error(vendor, "TaxID"));
    }

    [Fact]
    public void Address_SplitsIntoLines_AndLinesRebuildItWithoutEmptyParts()
    {
        // The empty part between the two commas is dropped, so only two lines fill and Address3 is
        // left as a single space.
        QBVendorEntity vendor = new QBVendorEntity { Is1099 = true, Address = "1 Main St,, Suite 2" };
        Assert.Equal("1 Main St", vendor.Address1);
        Assert.Equal("Suite 2", vendor.Address2);
        Assert.Equal(" ", vendor.Address3);

        QBVendorEntity loaded = new QBVendorEntity { Is1099 = true, Address1 = "1 Main St" };
        loaded.Address4 = "";
        Assert.Equal("1 Main St", loaded.Address);

        // Without Is1099, an empty line is still skipped and the rest are joined with ", ".
        loaded = new QBVendorEntity { Address1 = "Acme", Address2 = "", Address3 = "PO Box 5" };
        loaded.Address4 = "Floor 2";
        Assert.Equal("Acme, PO Box 5, Floor 2", loaded.Address);

        // A 1099 vendor with no address gets an error.
        Assert.NotNull(Error(new QBVendorEntity { Is1099 = true }, "Address"));
    }

    [Fact]
    public void CityStateZip_SplitsIntoParts_AndFollowsLaterChanges()
    {
        // Each part is trimmed, and the state keeps its lower case.
        QBVendorEntity vendor = new QBVendorEntity { Is1099 = true, CityStateZip = " Austin , tx , 78701-1234 " };
        Assert.Equal("Austin", vendor.City);
        Assert.Equal("tx", vendor.State);
        Assert.Equal("78701-1234", vendor.Zip);
        Assert.Null(Error(vendor, "CityStateZip"));

        vendor.City = "Dallas";
        vendor.State = "Texas";
        // Changing City or State rebuilds the combined text, and a spelled-out state name passes
        // the check.
        Assert.Equal("Dallas, Texas, 78701-1234", vendor.CityStateZip);
        Assert.Null(Error(vendor, "CityStateZip"));

        // Rejected in turn: an unknown state, no commas, a four-digit zip and an empty city.
        foreach (string bad in new[] { "Austin, XX, 78701", "Austin TX 78701", "Austin, TX, 7870", ", TX, 78701" })
        {
            vendor.CityStateZip = bad;
            Assert.NotNull(Error(vendor, "CityStateZip"));
        }
    }

    [Fact]
    public void Non1099Vendor_SkipsAllChecks()
    {
        QBVendorEntity vendor = new QBVendorEntity { Is1099 = true, TaxID = "bad" };
        // SelectedIndex 1 clears Is1099 and with it every check; index 0 turns the TaxID error
        // back on.
        vendor.SelectedIndex = 1;
        Assert.False(vendor.Is1099);
        Assert.Null(Error(vendor, "TaxID"));
        Assert.Null(Error(vendor, "Address"));
        vendor.SelectedIndex = 0;
        Assert.NotNull(Error(vendor, "TaxID"));
    }
}
