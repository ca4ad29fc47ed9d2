// Stand-in for the host program's WPF Transaction Left Pane control: only the events and event data 005 subscribes to.
using System;
using System.Windows;
using System.Windows.Controls;

namespace TransactionLeftPane
{
    public class TransactionLeftPaneUserControl : UserControl
    {
        /// <summary>Raised when the user runs a home-page command from the pane.</summary>
        public static event EventHandler<Commands.ExecutedHomePageCommandEventArgs> ExecuteCommand;
    }

    public static class Commands
    {
        public class ExecutedHomePageCommandEventArgs : EventArgs
        {
            public ExecutedHomePageCommandEventArgs(string command)
            {
                Command = command;
            }

            /// <summary>Name of the host command the pane asks to run.</summary>
            public string Command { get; private set; }
        }
    }
}

namespace TransactionLeftPane.ViewModel
{
    public class TransactionLeftPaneViewModel
    {
        private static readonly TransactionLeftPaneViewModel instance = new TransactionLeftPaneViewModel();

        public static TransactionLeftPaneViewModel Instance { get { return instance; } }

        /// <summary>Raised when the pane has loaded the data of the invoice shown beside it.</summary>
        public event RoutedEventHandler LoadInvoiceDataExecuted;
    }
}
