namespace olbu.WizardControls
{
	/// <summary>
	/// Shows the plan-change, account or feedback page the caller sets in Url.
	/// </summary>
	public class UpgradeDowngrade : WebBrowserWindow
	{
		private string url;

		public UpgradeDowngrade()
		{
			Title = "NorvaTo";
		}

		public string Url
		{
			get { return url; }
			set { url = value; Navigate(value); }
		}
	}
}
