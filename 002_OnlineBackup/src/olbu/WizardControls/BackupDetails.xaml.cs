using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OnlineBackup;

namespace olbu.WizardControls
{
	/// <summary>
	/// "View details" page: the backup and restore history, newest first, with a line for each set.
	/// </summary>
	public partial class BackupDetails : UserControl
	{
		public BackupDetails()
		{
			InitializeComponent();
		}

		private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (IsVisible)
			{
				HistoryList.Items.Clear();
				foreach (OLBUHistory.OLBUHistoryEvent ev in OLBUHistory.GetInstance().EventList.Values.Reverse())
				{
					HistoryList.Items.Add(ev.eventTime + "  " + ev.eventSummary);
					if (ev.eventDetails != null)
					{
						foreach (OLBUHistory.OLBUHistoryEventDetailLine line in ev.eventDetails)
						{
							HistoryList.Items.Add("    " + line.setName + ": " + line.detailInfo);
						}
					}
				}
			}
		}
	}
}
