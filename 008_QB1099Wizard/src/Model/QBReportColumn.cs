using System;
using System.Text.RegularExpressions;

namespace QB1099Wizard.Model
{
    /// <summary>
    /// A column of the host's 1099 summary report. _ActualColumn is the summary grid column that
    /// shows it: 2 to 13 for the boxes, in the order of BoxColumns, 15 for the excluded total,
    /// -1 for a column the grid does not show.
    /// </summary>
    public class QBReportColumn
    {
        public const int TotalIncludedColumn = 14;
        public const int TotalExcludedColumn = 15;
        public const int TotalPaidColumn = 16;

        static readonly int[] BoxColumns = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 13, 14 };
        static readonly Regex BoxNumber = new Regex(@"^\s*BOX\s*(\d+)", RegexOptions.IgnoreCase);

        public readonly int _ActualColumn;

        public QBReportColumn(string header, int pos)
        {
            _ActualColumn = -1;
            Match box = BoxNumber.Match(header);
            if (box.Success)
            {
                int index = Array.IndexOf(BoxColumns, int.Parse(box.Groups[1].Value));
                if (index >= 0)
                {
                    _ActualColumn = index + 2;
                }
            }
            else if (header.ToUpper().Contains("EXCLUDED"))
            {
                _ActualColumn = TotalExcludedColumn;
            }
        }
    }
}
