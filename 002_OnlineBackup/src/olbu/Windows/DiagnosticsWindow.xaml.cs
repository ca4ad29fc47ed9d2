using System;
using System.Text;
using System.Threading;
using System.Windows;
using OnlineBackup.Utilities;

namespace OnlineBackup
{
	/// <summary>
	/// Support window (Ctrl+D in the wizard): runs every system check and the log analysis and
	/// lists what they report.
	/// </summary>
	public partial class DiagnosticsWindow : Window
	{
		public DiagnosticsWindow()
		{
			InitializeComponent();
		}

		public static void ShowWindow()
		{
			new DiagnosticsWindow().Show();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			ResultText.Text = "Checking...";
			ThreadPool.QueueUserWorkItem(state =>
			{
				StringBuilder sb = new StringBuilder();
				foreach (CSUtils.DiagnosticType type in Enum.GetValues(typeof(CSUtils.DiagnosticType)))
				{
					string detail;
					CSUtils.Result result = CSUtils.RunDiagnostics(type, out detail);
					sb.AppendLine(type + ": " + result + " " + detail);
				}
				sb.AppendLine("Log analysis: " + new ErrorAnalysisUtil().AnalyzeLog());
				Dispatcher.BeginInvoke(new Action(() => ResultText.Text = sb.ToString()));
			});
		}
	}
}
