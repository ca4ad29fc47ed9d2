using System;
using System.Globalization;

namespace QB1099Wizard.Model
{
    /// <summary>
    /// One row of the 1099 summary: a vendor (or the totals row) and its amounts, kept as the
    /// formatted text the grid shows, by summary grid column (see QBReportColumn).
    /// </summary>
    public class QBReportEntity
    {
        public QBReportEntity()
        {
            Amounts = new string[QBReportColumn.TotalPaidColumn + 1];
        }

        public string Name { get; set; }
        public string TaxID { get; set; }
        public string[] Amounts { get; private set; }

        /// <summary>
        /// Stores the amount shown in a box or excluded-total column; other columns are ignored.
        /// </summary>
        public void SetAmount(int column, string amount)
        {
            if (column >= 2 && column < QBReportColumn.TotalIncludedColumn || column == QBReportColumn.TotalExcludedColumn)
            {
                Amounts[column] = amount;
            }
        }

        /// <summary>
        /// The included total is the sum of the box columns; the paid total adds the excluded one.
        /// </summary>
        public void SetTotal()
        {
            double included = 0;
            for (int column = 2; column < QBReportColumn.TotalIncludedColumn; column++)
            {
                included += ParseAmount(Amounts[column]);
            }
            Amounts[QBReportColumn.TotalIncludedColumn] = String.Format("{0:N}", included);
            Amounts[QBReportColumn.TotalPaidColumn] = String.Format("{0:N}", included + ParseAmount(Amounts[QBReportColumn.TotalExcludedColumn]));
        }

        static double ParseAmount(string amount)
        {
            return string.IsNullOrEmpty(amount) ? 0 : double.Parse(amount, NumberStyles.Number, CultureInfo.CurrentCulture);
        }
    }
}
