/*
 * Constant values a caller can pass as the logging application name.
 */
namespace CLSCLientLibrary
{
	public class AppName
	{
		public const string Qbdt = "qbdt";
		public const string Pos = "pos";
	};
}
