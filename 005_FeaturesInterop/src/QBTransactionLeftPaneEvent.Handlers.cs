using System.Runtime.InteropServices;
using System.Windows;
using TransactionLeftPane;

namespace FeaturesInterop
{
    /// <summary>
    /// Hands the pane's events on to the host, which runs them as its own commands.
    /// </summary>
    partial class QBTransactionLeftPaneEvent
    {
        private const string LoadInvoiceDataCommand = "LoadInvoiceData";

        [DllImport("FeaturesBridge.DLL")]
        private static extern int StartWorksExecuteQBCommand(string cmd);

        private void OnCommandExecuted(object sender, Commands.ExecutedHomePageCommandEventArgs e)
        {
            StartWorksExecuteQBCommand(e.Command);
        }

        private void OnLoadInvoiceData(object sender, RoutedEventArgs e)
        {
            StartWorksExecuteQBCommand(LoadInvoiceDataCommand);
        }
    }
}
