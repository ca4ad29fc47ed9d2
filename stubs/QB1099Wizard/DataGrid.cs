// Stand-in for the WPF Toolkit's DataGrid types: the framework's DataGrid, whose rows are this DataGridRow so that type checks on containers hold.
namespace Microsoft.Windows.Controls
{
    public class DataGrid : System.Windows.Controls.DataGrid
    {
        protected override System.Windows.DependencyObject GetContainerForItemOverride()
        {
            return new DataGridRow();
        }
    }

    public class DataGridRow : System.Windows.Controls.DataGridRow
    {
    }

    public class DataGridHeaderBorder : System.Windows.Controls.Border
    {
    }
}
