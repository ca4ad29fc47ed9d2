using OnlineBackup.Utilities;

namespace olbu.WizardControls
{
	/// <summary>
	/// Shows an activation or free-trial page and asks the user to go on (OK) or stop (Cancel).
	/// </summary>
	public class AppActivationWindow : WebBrowserWindow
	{
		public enum buttonval { OK, Cancel };

		private string trackingName;

		public AppActivationWindow(string url, string title)
		{
			Title = title;
			ButtonPanel.Visibility = System.Windows.Visibility.Visible;
			Navigate(url);
			Closed += (s, e) =>
			{
				if (trackingName != null)
					OmnitureTracking.trackEvent("Alert_" + trackingName, ButtonResult.ToString(), Title);
			};
		}

		public buttonval ButtonResult
		{
			get { return (DialogResult == true) ? buttonval.OK : buttonval.Cancel; }
		}

		/// <summary>
		/// Names the window in tracking; the button the user chose is tracked when it closes.
		/// </summary>
		public void SetTracking(string name)
		{
			trackingName = name;
		}
	}
}
