/*
 * Sends log events as URL-encoded key=value form data to an endpoint chosen from an XML
 * configuration. The constructor loads the configuration, rejects unknown tokens, selects the URL
 * for the app name and context and checks its host, so construction either throws or leaves a URL
 * with an accepted host. Each LogSync or LogAsync call builds one basic payload, made of the fixed
 * fields plus as much basic data as fits, and splits the additional data into chunks so that basic
 * payload plus chunk stays near 4096 characters. Every chunk goes out as its own request prefixed
 * by that same basic payload, and the results merge into one CLSResponse, returned or passed to a
 * callback.
 */
using CLSClientLibrary;
using CLSCLientLibrary.Interface;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;

namespace CLSCLientLibrary
{
	internal class CloudLoggingService : ICloudLoggingService
	{
		private const string KeyValueFormat = "{0}={1}&";
		private const string DoubleQuote = "\"";
		private const string AppName = "appname";
		private const string AppContext = "appcontext";
		private const string DefaultName = "default";
		/// <summary>
		/// Limit, counted in characters of URL-encoded text, that GetBasicPayload and GetPayloads
		/// keep each request near.
		/// </summary>
		private const int MaxHttpLimitInBytes = 4096;
		/// <summary>
		/// Host suffixes ValidateIntuitDomain accepts, compared ignoring case.
		/// </summary>
		private const string DefaultDotComDomainName = ".intuit.com";
		private const string DefaultDotNetDomainName = ".intuit.net";

		private readonly string m_appname;
		private readonly string m_appcontext;
		private readonly string m_token;

		private readonly string m_configurationFilepath;
		private Configuration m_configuration;
		/// <summary>
		/// Fallback endpoint used when the file is missing or has neither a matching nor a default
		/// context.
		/// </summary>
		private readonly Uri m_defaultCloudLoggingServiceUrl;
		private readonly ICLSWebRequest m_webRequester;

		public Uri CurrentCloudLoggingServiceUrl { get; private set; }

		public CloudLoggingService(string appname, string appcontext, string token, string configurationFilepath,
			ICLSWebRequest webRequester)
		{
			m_appname = appname;
			m_appcontext = appcontext;
			m_token = token;
			m_configurationFilepath = configurationFilepath;
			m_webRequester = webRequester;
			m_defaultCloudLoggingServiceUrl = new Uri(@"https://support.qbdt.intuit.com/Supportability/MilestoneLoggerServlet");

			// Order matters: Init must create the configuration before ValidateToken reads its
			// token list, and the URL must be chosen before its host is checked; if either check
			// throws, no instance is returned.
			Init();
			ValidateToken();
			SetCurrentCloudLoggingServiceUrl();
			ValidateIntuitDomain();
		}

		private void Init()
		{
			// The configuration is created even without a file, so its built-in tokens are still
			// there for ValidateToken.
			m_configuration = new Configuration(m_configurationFilepath);
			if (!File.Exists(m_configurationFilepath))
			{
				// With no file the context list stays empty, so SetCurrentCloudLoggingServiceUrl
				// will pick this same default again.
				SetDefaultCloudLoggingServiceUrl();
				return;
			}
			else
			{
				m_configuration.Load(m_configurationFilepath);
			}
		}

		public string ConfigurationFilepath { get { return m_configurationFilepath; } }

		public CLSResponse LogSync(string scenario, string message, MessageType type, IDictionary<string, string> basicLogData,
			IDictionary<string, string> additionalLogData)
		{
			try
			{
				List<string> fullPayloadList = new List<string>();
				string basicPayload;
				IList<string> incrementalPayloadList = GetPayloads(scenario, message, type, basicLogData, additionalLogData,
					out basicPayload);
				Status summaryStatus = Status.Succeeded;
				StringBuilder fullPayloadBuilder = new StringBuilder();
				fullPayloadBuilder.Append(basicPayload.Trim('&'));

				CLSLogger.LogDebugMessage("Basic Payload :{0}", GetUrlDecodedMessage(fullPayloadBuilder.ToString()));
				CLSLogger.LogMessage(MessageType.Info, "Started sync- Payload upload");

				string fullPayload;
				Status sendSyncStatus;
				string errorMessage;
				// Each chunk is a separate blocking request; a failed status or WebException marks
				// the whole result Failed, but the remaining chunks are still sent.
				foreach (var incrementalPayload in incrementalPayloadList)
				{
					CLSLogger.LogDebugMessage("Incremental Payload to be sent: {0}", GetUrlDecodedMessage(incrementalPayload));
					var updatedBasicPayload = basicPayload.Trim('&');
					// Trimming both sides leaves exactly one separator: basic "...&tid=%22x%22&"
					// and chunk "k=%22v%22&" become "...&tid=%22x%22&k=%22v%22".
					fullPayload = updatedBasicPayload + '&' + incrementalPayload.Trim('&');
					fullPayloadList.Add(fullPayload);
					// The builder holds the basic payload once followed by every chunk, so the
					// returned Payload is the whole event rather than the last request.
					fullPayloadBuilder.Append('&' + incrementalPayload.Trim('&'));

					try
					{
						sendSyncStatus = m_webRequester.SendDataSync(CurrentCloudLoggingServiceUrl, fullPayload);
						if (sendSyncStatus != Status.Succeeded)
						{
							summaryStatus = Status.Failed;
						}
						// Logged after each chunk with the status accumulated so far.
						CLSLogger.LogMessage(MessageType.Info, "Completed sync- Payload upload. Status : {0}. Payload Count : {1}",
							summaryStatus, incrementalPayloadList.Count);
					}
					catch (System.Net.WebException ex)
					{
						errorMessage = String.Format("Error sync- Payload upload. Details: {0}.", ex);
						CLSLogger.LogErrorMessage(errorMessage);
						summaryStatus = Status.Failed;
					}
				}

				var response = new CLSResponse
				{
					CLSStatus = summaryStatus,
					Payload = GetUrlDecodedMessage(fullPayloadBuilder.ToString())
				};
				return response;
			}
			catch (Exception ex)
			{
				var errorMessage = String.Format("Error sync- Payload upload. Details: {0}", ex);
				CLSLogger.LogErrorMessage(errorMessage);
				throw;
			}
		}

		public CLSResponse LogSync(string message, MessageType type, IDictionary<string, string> basicLogData,
			IDictionary<string, string> additionalLogData)
		{
			// An empty scenario is still sent, as scenario="".
			return LogSync(string.Empty, message, type, basicLogData, additionalLogData);
		}

		public void LogAsync(string message, MessageType type, IDictionary<string, string> basicLogData,
			IDictionary<string, string> additionalLogData, Action<CLSResponse> callBack)
		{
			LogAsync(string.Empty, message, type, basicLogData, additionalLogData, callBack);
		}

		public void LogAsync(string message, MessageType type, IDictionary<string, string> basicLogData,
			IDictionary<string, string> additionalLogData)
		{
			LogAsync(message, type, basicLogData, additionalLogData, null);
		}

		public void LogAsync(string scenario, string message, MessageType type, IDictionary<string, string> basicLogData,
			IDictionary<string, string> additionalLogData, Action<CLSResponse> callBack)
		{
			try
			{
				var fullPayloadList = new List<string>();
				string basicPayload;
				var incrementalPayloadList = GetPayloads(scenario, message, type, basicLogData, additionalLogData,
					out basicPayload);
				var summaryStatus = Status.Succeeded;
				// Never starts at zero, because GetPayloads always returns at least one chunk.
				var pendingPayloadCount = incrementalPayloadList.Count;
				// Switched to 1 by the completion that reports, so the success path delivers the
				// summary at most once.
				var resultReported = 0;
				var fullPayloadBuilder = new StringBuilder();
				fullPayloadBuilder.Append(basicPayload.Trim('&'));

				CLSLogger.LogDebugMessage("Basic Payload :{0}", GetUrlDecodedMessage(fullPayloadBuilder.ToString()));
				CLSLogger.LogMessage(MessageType.Info, "Started Async- Payload upload");

				string fullPayload;
				foreach (var incrementalPayload in incrementalPayloadList)
				{
					CLSLogger.LogDebugMessage("Incremental Payload to be sent: {0}", GetUrlDecodedMessage(incrementalPayload));

					var updatedBasicPayload = basicPayload.Trim('&');
					fullPayload = updatedBasicPayload + '&' + incrementalPayload.Trim('&');
					fullPayloadList.Add(fullPayload);
					fullPayloadBuilder.Append('&' + incrementalPayload.Trim('&'));

					try
					{
						// The completion delegate may run on another thread and shares
						// summaryStatus, the counters and the builder; each chunk is appended
						// before its send starts, so when the last completion runs the builder
						// already holds every chunk.
						m_webRequester.SendDataAsync(CurrentCloudLoggingServiceUrl, fullPayload, (status) =>
						{
							if (status != Status.Succeeded)
							{
								summaryStatus = Status.Failed;
							}
							// Example with three chunks: completions take the count from 3 to 2 to
							// 1 to 0, and only the one that reaches 0 builds and delivers the
							// response.
							if ((Interlocked.Decrement(ref pendingPayloadCount) == 0) && (Interlocked.Exchange(ref resultReported, 1) == 0))
							{
								var payload = GetUrlDecodedMessage(fullPayloadBuilder.ToString());
								InvokeCallBack(summaryStatus, payload, callBack);
								CLSLogger.LogMessage(MessageType.Info, "Completed Async - Payload upload. Status : {0}. Payload Count : {1}",
									summaryStatus, incrementalPayloadList.Count);
							}
						});
					}
					catch (System.Net.WebException ex)
					{
						string errorMessage = String.Format("Error Async- Payload upload. Details: {0}.", ex);
						CLSLogger.LogMessage(MessageType.Error, errorMessage);
						// A send that throws before starting still counts as finished so the count
						// can reach zero; this path always reports Failed.
						if (Interlocked.Decrement(ref pendingPayloadCount) == 0)
						{
							var payload = GetUrlDecodedMessage(fullPayloadBuilder.ToString());
							InvokeCallBack(Status.Failed, payload, callBack);
						}
					}
				} 
			}
			catch (Exception ex)
			{
				var errorMessage = String.Format("Error Async- Payload upload. Details: {0}", ex);
				CLSLogger.LogErrorMessage(errorMessage);
				throw;
			}
		}

		public void LogAsync(string scenario, string message, MessageType type, IDictionary<string, string> basicLogData,
			IDictionary<string, string> additionalLogData)
		{
			LogAsync(scenario, message, type, basicLogData, additionalLogData, null);
		}

		private void InvokeCallBack(Status status, string payload, Action<CLSResponse> callBack)
		{
			// Overloads without a callback pass null, so the upload still runs but no response
			// object is built or delivered.
			if (callBack != null)
			{
				var response = new CLSResponse { CLSStatus = status, Payload = payload };
				callBack.Invoke(response);
			}
		}

		private void SetCurrentCloudLoggingServiceUrl()
		{
			ICollection<ConfigurationContext> contexts = m_configuration.Contexts;
			if (contexts.Count > 0)
			{
				ConfigurationContext context = null;
				ConfigurationContext defaultContext = null;

				// Looks for an exact app name and context match and for a "default"/"default"
				// entry, ignoring case; a later match replaces an earlier one until both kinds
				// have been found.
				foreach (ConfigurationContext configurationContext in contexts)
				{
					if (context != null && defaultContext != null)
					{
						break;
					}

					if (String.Equals(configurationContext.Appname, m_appname, StringComparison.OrdinalIgnoreCase) &&
						String.Equals(configurationContext.Appcontext, m_appcontext, StringComparison.OrdinalIgnoreCase))
					{
						context = configurationContext;
					}
					else if (String.Equals(configurationContext.Appname, DefaultName, StringComparison.OrdinalIgnoreCase) &&
						String.Equals(configurationContext.Appcontext, DefaultName, StringComparison.OrdinalIgnoreCase))
					{
						defaultContext = configurationContext;
					}
				}

				// Example: with entries (qbdt, support, A) and (default, default, B), qbdt/support
				// gets A, pos/support gets B, and with no default entry pos/support gets the
				// built-in URL; new Uri throws on malformed URL text.
				if (context != null)
				{
					CurrentCloudLoggingServiceUrl = new Uri(context.LoggingServiceUrl);
				}
				else if (defaultContext != null)
				{
					CurrentCloudLoggingServiceUrl = new Uri(defaultContext.LoggingServiceUrl);
				}
				else
				{
					SetDefaultCloudLoggingServiceUrl();
				}
			}
			else
			{
				SetDefaultCloudLoggingServiceUrl();
			}
		}

		private void ValidateToken()
		{
			ICollection<string> tokenList = m_configuration.TokenList;
			// Exact, case-sensitive match against the built-in tokens plus any decrypted from the
			// file; the rejected token appears in the exception message.
			string token = tokenList.FirstOrDefault(x => String.Equals(m_token, x, StringComparison.Ordinal));
			if (token == null)
			{
				throw new InvalidTokenException(String.Format("Invalid token - {0}", m_token));
			}
		}

		private void ValidateIntuitDomain()
		{
			if (CurrentCloudLoggingServiceUrl != null)
			{
				var host = CurrentCloudLoggingServiceUrl.Host;
				// Example: a host ending in ".sample.org" matches neither suffix, so the URL is
				// cleared, a warning is logged and construction fails.
				var isDotComDomain = host.EndsWith(DefaultDotComDomainName, StringComparison.OrdinalIgnoreCase);
				var isDotNetDomain = host.EndsWith(DefaultDotNetDomainName, StringComparison.OrdinalIgnoreCase);

				if (!isDotComDomain && !isDotNetDomain)
				{
					CurrentCloudLoggingServiceUrl = null;
					string errorMessage = String.Format("Ignoring Cloud Logging Server URL. Incorrect URL: {0}", host);
					CLSLogger.LogMessage(MessageType.Warning, errorMessage);
					throw new CLSClientLibraryException(errorMessage);
				}
			}
		}

		private void SetDefaultCloudLoggingServiceUrl()
		{
			CurrentCloudLoggingServiceUrl = m_defaultCloudLoggingServiceUrl;
		}

		/// <summary>
		/// Get the list of payload based on the additional LogData
		/// </summary>
		/// <param name="scenario"></param>
		/// <param name="message"></param>
		/// <param name="type"></param>
		/// <param name="basicLogData"></param>
		/// <param name="additionalLogData"></param>
		/// <param name="basicPayload"> Payload to be used for the additional Payload requests</param>
		/// <returns>The list of Incremental Payload</returns>
		private IList<string> GetPayloads(string scenario, string message, MessageType type,
			IDictionary<string, string> basicLogData, IDictionary<string, string> additionalLogData, out string basicPayload)
		{
			var payloads = new List<string>();
			IDictionary<string, string> overflowBasicPayload;
			basicPayload = GetBasicPayload(scenario, message, type, basicLogData, out overflowBasicPayload);
			// Basic entries that did not fit are added to the caller's additionalLogData, so that
			// dictionary must be writable and holds more entries after the call.
			AddOverFlowBasicPayLoadToAdditionalLogData(overflowBasicPayload, additionalLogData);
			var basicPayloadLength = basicPayload.Length;
			var factDataBuilder = new StringBuilder();
			foreach (var kvp in additionalLogData)
			{
				//key=value -- key1=mystring%2C%20That%20is%20A%20Challenge

				var keyValueBuilder = new StringBuilder();
				var key = kvp.Key;
				// The value is wrapped in quotes and URL-encoded; the key is sent as given.
				var value = GetUrlEncodedMessage("\"" + kvp.Value + "\"");
				keyValueBuilder.AppendFormat(KeyValueFormat, key, value);

				// If Fact payload exceeds the HTTP limit, create a new Payload and send it
				var factDataLength = factDataBuilder.Length;
				var keyValueLength = keyValueBuilder.Length;
				// Example with a 1000-character basic payload, 2500 characters gathered and a
				// 700-character entry: 4200 > 4096 but 1000 + 700 fits, so the 2500-character
				// chunk is closed and the entry starts the next one.
				if (basicPayloadLength + factDataLength + keyValueLength > MaxHttpLimitInBytes)
				{
					// The entry cannot fit even on its own, so any gathered chunk is closed first
					// and the entry is cut down into a chunk of its own.
					if (basicPayloadLength + keyValueLength > MaxHttpLimitInBytes)
					{
						if (factDataLength > 0)
						{
							payloads.Add(factDataBuilder.ToString());
							ClearStringBuilder(factDataBuilder);
						}
						var truncatedFactPayload = GetTruncatedPayload(keyValueBuilder, basicPayloadLength);
						factDataBuilder.Append(truncatedFactPayload);
						ClearStringBuilder(keyValueBuilder);
					}
					payloads.Add(factDataBuilder.ToString());
					ClearStringBuilder(factDataBuilder);
				}

				// After truncation keyValueBuilder is empty and this appends nothing; otherwise
				// the entry starts or extends the current chunk.
				factDataBuilder.Append(keyValueBuilder);
			}

			// An event without additional data is still sent, as its basic payload alone.
			if (factDataBuilder.Length > 0 || payloads.Count == 0)
			{
				payloads.Add(factDataBuilder.ToString());
			}

			return payloads;
		}

		private string GetTruncatedPayload(StringBuilder factDataBuilder, int basicPayloadLength)
		{
			var currentFactData = factDataBuilder.ToString();
			var endBracketLength = 5;
			// Called only when basic plus entry exceeds the limit, so allowedLength is shorter
			// than the entry. Example: a 1000-character basic payload keeps 4096 - 1000 - 5 = 3091
			// characters, then "...", an encoded closing quote and "&" are added.
			var allowedLength = MaxHttpLimitInBytes - basicPayloadLength - endBracketLength;
			var truncamtedPayLoad = String.Format("{0}...{1}&", currentFactData.Substring(0, allowedLength),
				GetUrlEncodedMessage(DoubleQuote));

			return truncamtedPayLoad;
		}

		private void AddOverFlowBasicPayLoadToAdditionalLogData(
			IDictionary<string, string> overFlowBasicPayload, IDictionary<string, string> additionalLogData)
		{
			foreach (var kvp in overFlowBasicPayload)
			{
				// On a key clash the caller's additional value is kept and the overflowing basic
				// value is dropped.
				if (!additionalLogData.ContainsKey(kvp.Key))
				{
					additionalLogData.Add(kvp.Key, kvp.Value);
				}
				else
				{
					CLSLogger.LogMessage(MessageType.Info, "additionalLogData already has data with key : {0}", kvp.Key);
				}
			}
		}

		private void ClearStringBuilder(StringBuilder builder)
		{
			// Setting Length to 0 empties the builder while keeping its buffer for the next chunk.
			builder.Length = 0;
		}

		private string GetBasicPayload(string scenario, string message, MessageType type, 
			IDictionary<string, string> basicLogData, out IDictionary<string, string> overflowBasicPayload)
		{
			overflowBasicPayload = new Dictionary<string, string>();
			var basicPayloadBuilder = new StringBuilder();
			// The fixed fields come first and never go to overflow; among them only message is
			// URL-encoded, and the token is sent without quotes.
			basicPayloadBuilder.AppendFormat(KeyValueFormat, AppName, DoubleQuote + m_appname + DoubleQuote);
			basicPayloadBuilder.AppendFormat(KeyValueFormat, AppContext, DoubleQuote + m_appcontext + DoubleQuote);
			basicPayloadBuilder.AppendFormat(KeyValueFormat, "scenario", DoubleQuote + scenario + DoubleQuote);
			basicPayloadBuilder.AppendFormat(KeyValueFormat, "message", GetUrlEncodedMessage(DoubleQuote + message + DoubleQuote));
			basicPayloadBuilder.AppendFormat(KeyValueFormat, "messagetype", DoubleQuote + type + DoubleQuote);
			basicPayloadBuilder.AppendFormat(KeyValueFormat, "token", m_token);
			// A fresh id for each call, carried by every chunk of that call because the basic
			// payload prefixes each one.
			basicPayloadBuilder.AppendFormat(KeyValueFormat, "tid", DoubleQuote + GetTranstionId() + DoubleQuote);
			var currentBasicPayloadLength = basicPayloadBuilder.ToString().Length;

			foreach (var kvp in basicLogData)
			{
				var value = GetUrlEncodedMessage(DoubleQuote + kvp.Value + DoubleQuote);
				string tempPayLoad = String.Format(KeyValueFormat, kvp.Key, value);
				// Example: at 4000 characters a 120-character entry gives 4120, which is not below
				// 4096, so it overflows; a following 50-character entry still fits.
				if (currentBasicPayloadLength + tempPayLoad.Length < MaxHttpLimitInBytes)
				{
					basicPayloadBuilder.AppendFormat(tempPayLoad);
					currentBasicPayloadLength = basicPayloadBuilder.ToString().Length;
				}
				else
				{
					// Overflow keeps the raw value; GetPayloads encodes it when it is handled as
					// additional data.
					overflowBasicPayload.Add(kvp.Key, kvp.Value);
				}
			}

			return basicPayloadBuilder.ToString();
		}

		private string GetTranstionId()
		{
			// The "D" format gives 32 hex digits in hyphenated 8-4-4-4-12 groups.
			return Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture);
		}

		private string GetUrlEncodedMessage(String input)
		{
			// HttpUtility.UrlEncode turns a double quote into %22 and a space into "+".
			return HttpUtility.UrlEncode(input);
		}
		private string GetUrlDecodedMessage(String input)
		{
			// Decoding is used only for log text and the returned Payload, never for what is sent.
			return HttpUtility.UrlDecode(input);
		}
	}
}
