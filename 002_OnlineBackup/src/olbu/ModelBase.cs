using System.Collections.Generic;
using System.ComponentModel;

namespace olbu
{
	/// <summary>
	/// Change notification shared by the models the wizard pages bind.
	/// </summary>
	public abstract class ModelBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Stores the value and raises PropertyChanged only when it differs, so a handler that
		/// assigns the same value again does not re-enter itself.
		/// </summary>
		protected void Set<T>(ref T field, T value, string propertyName)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
				return;
			field = value;
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
