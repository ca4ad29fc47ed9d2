// Stand-in for the host program's bridge (ProxyToQB): the open company's 1099 vendors, accounts, box thresholds and vendor payments kept in memory, the 1099 summary report built from them, QuickZoom, filing and unloading the wizard.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using QB1099Wizard.Model;

public class ProxyToQB
{
    public class Vendor
    {
        public int Id;
        public bool Is1099;
        public string Name = "", TaxID = "", Phone = "", Address1 = "", Address2 = "", Address3 = "", Address4 = "", City = "", State = "", Zip = "";
        public Vendor Copy() { return (Vendor)MemberwiseClone(); }
    }

    public class Account
    {
        public int Id;
        public string Name = "", Box = "";
    }

    public class Threshold
    {
        public string Box = "";
        public double Amount;
    }

    public class Payment
    {
        public int VendorId, AccountId;
        public double Amount;
    }

    public static List<Vendor> Vendors = new List<Vendor>();
    public static List<Account> Accounts = new List<Account>();
    public static List<Threshold> Thresholds = new List<Threshold>();
    public static List<Payment> Payments = new List<Payment>();

    /// <summary>What the wizard asked the host to do, in order ("Unload", "QuickZoom name", "Filing Print", "Track 101", "Help id").</summary>
    public static List<string> Requests = new List<string>();

    public List<Vendor> Get1099Vendors() { return Vendors.Select(v => v.Copy()).ToList(); }

    public void Update1099Vendor(Vendor vendor)
    {
        int index = Vendors.FindIndex(v => v.Id == vendor.Id);
        if (index >= 0) Vendors[index] = vendor.Copy();
    }

    public List<Account> Get1099Accounts() { return Accounts.Select(a => new Account { Id = a.Id, Name = a.Name, Box = a.Box }).ToList(); }

    public void Update1099Account(int id, string box)
    {
        foreach (Account account in Accounts.Where(a => a.Id == id)) account.Box = box ?? "";
    }

    public List<Threshold> Get1099Thresholds() { return Thresholds.Select(t => new Threshold { Box = t.Box, Amount = t.Amount }).ToList(); }

    public void Update1099Threshold(string box, double amount)
    {
        foreach (Threshold threshold in Thresholds.Where(t => t.Box == box)) threshold.Amount = amount;
    }

    /// <summary>
    /// Builds the 1099 summary: a column per box that has accounts mapped to it, then the excluded
    /// total (payments in unmapped accounts, or below the box threshold); a row per 1099 vendor
    /// with payments, then a TOTAL row. Cell rows are twice the report row, columns one-based.
    /// </summary>
    public void GetReportData()
    {
        List<Threshold> boxes = ReportBoxes();
        List<Vendor> rows = ReportVendors();
        double[] totals = new double[boxes.Count + 1];
        XElement report = new XElement("Report", new XElement("ColumnHeaderField",
            boxes.Select(b => new XElement("Value", b.Box)), new XElement("Value", "Total Excluded")));
        for (int row = 0; row <= rows.Count; row++)
        {
            bool isTotal = row == rows.Count;
            double[] amounts = isTotal ? totals : VendorAmounts(rows[row], boxes);
            report.Add(new XElement("RowHeaderField", new XElement("Name", isTotal ? "TOTAL" : rows[row].Name),
                new XElement("TaxID", isTotal ? "" : rows[row].TaxID)));
            for (int column = 0; column < amounts.Length; column++)
            {
                if (!isTotal) totals[column] += amounts[column];
                report.Add(new XElement("ReportDataPerCell", new XElement("column", column + 1),
                    new XElement("row", row * 2), new XElement("ReportData", amounts[column].ToString())));
            }
        }
        QB1099DataRepository.Instance.QBReportData = report.ToString();
    }

    /// <summary>Opens the payments behind a report row (row is twice the report row).</summary>
    public void GetQZReportCell(int row, int columnCount)
    {
        List<Vendor> rows = ReportVendors();
        int index = row / 2;
        Requests.Add("QuickZoom " + (index < rows.Count ? rows[index].Name : "TOTAL"));
    }

    public void Unload1099Wizard() { Requests.Add("Unload"); }

    public void LaunchFilingMethod(string method) { Requests.Add("Filing " + method); }

    static List<Threshold> ReportBoxes() { return Thresholds.Where(t => Accounts.Any(a => a.Box == t.Box)).ToList(); }

    static List<Vendor> ReportVendors()
    {
        return Vendors.Where(v => v.Is1099 && Payments.Any(p => p.VendorId == v.Id)).OrderBy(v => v.Name).ToList();
    }

    static double[] VendorAmounts(Vendor vendor, List<Threshold> boxes)
    {
        double[] amounts = new double[boxes.Count + 1];
        foreach (Payment payment in Payments.Where(p => p.VendorId == vendor.Id))
        {
            Account account = Accounts.FirstOrDefault(a => a.Id == payment.AccountId);
            int box = account == null ? -1 : boxes.FindIndex(b => b.Box == account.Box);
            amounts[box < 0 ? boxes.Count : box] += payment.Amount;
        }
        for (int box = 0; box < boxes.Count; box++)
        {
            if (amounts[box] < boxes[box].Amount)
            {
                amounts[boxes.Count] += amounts[box];
                amounts[box] = 0;
            }
        }
        return amounts;
    }
}
