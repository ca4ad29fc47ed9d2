using System.Windows;

namespace olbu.WizardControls
{
	/// <summary>
	/// Shown once setup is finished and no backup has run yet.
	/// </summary>
	public partial class Finish : Window
	{
		public Finish()
		{
			InitializeComponent();
		}
	}
}
