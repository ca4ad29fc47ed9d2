/*
 * Holds one company file row as bindable properties; each setter stores through ModelBase.Set,
 * which raises PropertyChanged with the property's name only when the value differs.
 */
namespace olbu
{
	/// <summary>
	/// One company file row on the setup pages. Description holds the full path.
	/// </summary>
	public class CompanyFileDef : ModelBase
	{
		private string _name, _icon, _description, _size;
		private long _bytes;
		private bool _selected;

		public string Name { get { return _name; } set { Set(ref _name, value, "Name"); } }
		public string Icon { get { return _icon; } set { Set(ref _icon, value, "Icon"); } }
		public string Description { get { return _description; } set { Set(ref _description, value, "Description"); } }
		public string Size { get { return _size; } set { Set(ref _size, value, "Size"); } }
		/// <summary>
		/// Bytes and Size are separate fields: setting one leaves the other as it was, unlike
		/// FileSetDefinition.FileSetSize.
		/// </summary>
		public long Bytes { get { return _bytes; } set { Set(ref _bytes, value, "Bytes"); } }
		public bool Selected { get { return _selected; } set { Set(ref _selected, value, "Selected"); } }
	}
}
