/*
 * Tests how report column headers map to summary grid columns and how a report row adds up its
 * amounts into the included and paid totals.
 */
using System;
using QB1099Wizard.Model;
using Xunit;

public class ReportSummaryTests
{
    [Fact]
    public void ReportColumn_MapsHeadersToSummaryGridColumns()
    {
        Assert.Equal(2, new QBReportColumn("Box 1: Rents", 0)._ActualColumn);
        Assert.Equal(QBReportColumn.TotalExcludedColumn, new QBReportColumn("Total Excluded", 4)._ActualColumn);
        // Headers with no matching grid column, here "Box 11" and "TOTAL", map to -1.
        Assert.Equal(-1, new QBReportColumn("Box 11", 5)._ActualColumn);
        Assert.Equal(-1, new QBReportColumn("TOTAL", 6)._ActualColumn);
    }

    [Fact]
    public void ReportEntity_TotalsIncludedBoxesAndPaid()
    {
        QBReportEntity row = new QBReportEntity();
        row.SetAmount(2, String.Format("{0:N}", 1000.0));
        row.SetAmount(8, String.Format("{0:N}", 1234.5));
        row.SetAmount(QBReportColumn.TotalExcludedColumn, String.Format("{0:N}", 50.25));
        // Both 999 values must drop out: included total is 1000 + 1234.5 = 2234.5, and paid is
        // that plus the excluded 50.25 = 2284.75, replacing the 999.
        row.SetAmount(-1, "999");
        row.SetAmount(QBReportColumn.TotalPaidColumn, "999");
        row.SetTotal();
        Assert.Equal(String.Format("{0:N}", 2234.5), row.Amounts[QBReportColumn.TotalIncludedColumn]);
        Assert.Equal(String.Format("{0:N}", 2284.75), row.Amounts[QBReportColumn.TotalPaidColumn]);
    }
}
