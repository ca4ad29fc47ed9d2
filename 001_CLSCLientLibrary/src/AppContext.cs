/*
 * Constant values a caller can pass as the logging application context.
 */
namespace CLSCLientLibrary
{
	public class AppContext
	{
		public const string Support = "support";
		public const string Study = "tracking";
		public const string Fact = "fact";
		public const string LED = "led";
	};
}
