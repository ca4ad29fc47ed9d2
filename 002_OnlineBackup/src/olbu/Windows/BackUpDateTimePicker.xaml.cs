/*
 * Picks the date and whole hour of the next scheduled backup, starting from the saved time, or an
 * hour from now once that has passed; OK keeps only a future choice.
 */
using System;
using System.Windows;
using OnlineBackup;
using OnlineBackup.Biz_Logic;

namespace olbu.WizardControls
{
	/// <summary>
	/// Changes the time of the next scheduled backup; later backups follow it every 24 hours.
	/// </summary>
	public partial class BackUpDateTimePicker : Window
	{
		public BackUpDateTimePicker()
		{
			InitializeComponent();
			DateTime next = OLBUPersistedSettings.GetInstance().NextBackupTime;
			if (next < DateTime.Now)
			{
				next = DateTime.Now.AddHours(1);
			}
			for (int hour = 0; hour < 24; hour++)
			{
				// Exactly 24 entries, so an item's index is its hour, which the constructor and
				// OK_Click rely on.
				BackupHour.Items.Add(new DateTime(2000, 1, 1, hour, 0, 0).ToString("t"));
			}
			BackupDate.DisplayDateStart = DateTime.Today;
			BackupDate.SelectedDate = next.Date;
			BackupHour.SelectedIndex = next.Hour;
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			DateTime when = BackupDate.SelectedDate.GetValueOrDefault(DateTime.Today).AddHours(BackupHour.SelectedIndex);
			// A past time leaves the dialog open and saves nothing.
			if (when > DateTime.Now)
			{
				IDPSchedulerConfiguration.Instance.ScheduleNextBackup(when);
				OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
				settings.NextBackupTime = when;
				settings.WriteDataToDisk();
				DialogResult = true;
			}
		}
	}
}
