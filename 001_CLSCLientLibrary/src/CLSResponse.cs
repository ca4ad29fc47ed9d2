/*
 * Result of one logging call: overall status plus URL-decoded text of everything sent.
 */
namespace CLSCLientLibrary
{
	public class CLSResponse
	{
		public Status CLSStatus { get; set; }

		public string Payload { get; set; }
	}
}
