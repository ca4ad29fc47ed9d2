/*
 * Supplies the built-in tokens that every Configuration starts with, ahead of any read from the
 * file; each call returns a new list, so the caller can add to it without affecting later calls.
 */
using System.Collections.Generic;
 

namespace CLSCLientLibrary
{
	internal class DefaultTokenList
	{
		private const string IPDToken = "IPD_TOKEN_PLACEHOLDER";
		private const string ActiveXToken = "ACTIVEX_TOKEN_PLACEHOLDER";
		private const string JavascriptToken = "JAVASCRIPT_TOKEN_PLACEHOLDER";
		private const string LEDToken = "LED_TOKEN_PLACEHOLDER";
		private const string TernToken = "TERN_TOKEN_PLACEHOLDER";

		public static ICollection<string> GetTokens()
		{
		    return new List<string>
		    {
		        IPDToken,
		        ActiveXToken,
		        JavascriptToken,
		        LEDToken,
		        TernToken
		    };
		}
	}
}
