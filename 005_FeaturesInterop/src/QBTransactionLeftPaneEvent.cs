/*
 * Each new instance subscribes itself to a static command event on the left-pane control and to an
 * invoice-loading event on the shared view-model instance.
 */
using System;
using TransactionLeftPane.ViewModel;
using TransactionLeftPane;
using System.Windows;
using System.Windows.Threading;

namespace FeaturesInterop
{
    partial class QBTransactionLeftPaneEvent
    {
        public QBTransactionLeftPaneEvent()
        {
            // A static event keeps this object reachable for as long as the handler stays
            // attached.
            TransactionLeftPaneUserControl.ExecuteCommand += new EventHandler<Commands.ExecutedHomePageCommandEventArgs>(OnCommandExecuted);
            TransactionLeftPaneViewModel.Instance.LoadInvoiceDataExecuted += new RoutedEventHandler(OnLoadInvoiceData);
        }
    }
}
