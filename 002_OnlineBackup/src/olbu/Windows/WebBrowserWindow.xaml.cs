using System.Windows;

namespace olbu
{
	/// <summary>
	/// A window that shows one web page (survey, plan and account pages, activation).
	/// </summary>
	public partial class WebBrowserWindow : Window
	{
		public WebBrowserWindow()
		{
			InitializeComponent();
		}

		public void Navigate(string url, int width, int height, string title, WindowStyle style)
		{
			Width = width;
			Height = height;
			Title = title;
			WindowStyle = style;
			Navigate(url);
		}

		protected void Navigate(string url)
		{
			if (!string.IsNullOrEmpty(url))
			{
				Browser.Navigate(url);
			}
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
