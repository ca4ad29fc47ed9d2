// Blank placeholder icons for the status page; the product's icon images are not part of the sources.
using System.Drawing;

namespace OnlineBackup.Properties
{
	internal class Resources
	{
		private static Icon blank;

		internal static Icon Backup_good { get { return Blank; } }
		internal static Icon Backup_error { get { return Blank; } }
		internal static Icon Backup_needed { get { return Blank; } }

		private static Icon Blank
		{
			get
			{
				if (blank == null)
				{
					using (Bitmap bitmap = new Bitmap(16, 16))
					{
						blank = Icon.FromHandle(bitmap.GetHicon());
					}
				}
				return blank;
			}
		}
	}
}
