/*
 * Holds the logging endpoints for each app name and context and the accepted tokens, read from an
 * XML file. A new instance starts with no contexts and the built-in tokens. Load then replaces the
 * contexts from the root's Contexts element and appends tokens decrypted from its TokenList
 * element. CloudLoggingService reads Contexts to pick a URL and TokenList to check its token.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using CLSCLientLibrary.Crypto;

namespace CLSCLientLibrary
{
	[Serializable]
	[XmlRoot(Namespace = "", IsNullable = false)]
	[DesignerCategory("code")]
	[XmlType(AnonymousType = true)]
	internal class Configuration
	{
		private const string ContextsConst = "Contexts";

		private const string ContextConst = "Context";

		private const string AppnameConst = "Appname";

		private const string AppcontextConst = "Appcontext";

		private const string LoggingServiceUrlConst = "LoggingServiceUrl";

		private const string TokenListConst = "TokenList";

		/// <summary>
		/// Tokens must be shorter than this, so a 100-character token is rejected.
		/// </summary>
		private const int MaxTokenLength = 100;
		private List<ConfigurationContext> m_contexts;
		private List<string> m_tokenList;
		private readonly string m_configurationFilePath;

		public Configuration(string configurationFilePath)
		{
			m_configurationFilePath = configurationFilePath;
			m_contexts = new List<ConfigurationContext>();
			m_tokenList = DefaultTokenList.GetTokens().ToList();
		}

		public void Load(string configurationFilePath)
		{
			if (!File.Exists(configurationFilePath))
			{
				// CloudLoggingService checks that the file exists before calling Load, so this
				// throw only matters for other callers.
				throw new FileNotFoundException(String.Format("Configuration file - {0} not found", configurationFilePath));
			}

			var doc = XDocument.Load(configurationFilePath);
			var root = doc.Root;

			LoadContexts(root);
			LoadTokenList(root);
		}

		private void LoadContexts(XElement libraryConfigurationElement)
		{
			var contextElements = libraryConfigurationElement.Element(ContextsConst);
			if (contextElements != null)
			{
				// Every child of Contexts, whatever its name, must contain Appname, Appcontext and
				// LoggingServiceUrl elements; file order is kept, which decides ties during URL
				// selection.
				var configertationContexts = contextElements.Elements().Select(context =>
					new ConfigurationContext(context.Element(AppnameConst).Value,
						context.Element(AppcontextConst).Value,
						context.Element(LoggingServiceUrlConst).Value));

				// The lazy Select runs here; without a Contexts element the list stays empty.
				m_contexts = new List<ConfigurationContext>(configertationContexts);
			}

		}

		private void LoadTokenList(XElement libraryConfigurationElement)
		{
			var tokenListNode = libraryConfigurationElement.Element(TokenListConst);
			// A missing or empty TokenList leaves only the built-in tokens.
			if ((tokenListNode != null) && !string.IsNullOrEmpty(tokenListNode.Value))
			{
				var encryptedEncodedTokenList = tokenListNode.Value;
				var tokenListArray = DecryptTokenList(encryptedEncodedTokenList);
				// Null means decoding or decryption failed and was already logged.
				if (tokenListArray != null)
				{
					if (tokenListArray.Count() > 0)
					{
						foreach (string token in tokenListArray)
						{
							// m_tokenList grows as tokens are added, so a token repeated in the
							// file is added once.
							if (!ShouldInclude(token))
							{
								string message = String.Format("Token length should not exceed : {0} or Token already exist in default list", MaxTokenLength);
								CLSLogger.LogMessage(MessageType.Warning, message);
								CLSLogger.LogDebugMessage("Token : {0}", token);
								continue;
							}
						
							m_tokenList.Add(token);
						}
					}
				}
			}
		}

		private bool ShouldInclude(string token)
		{
			return (token.Length < MaxTokenLength) && !m_tokenList.Contains(token);
		}

		private static string[] DecryptTokenList(string tokenList)
		{
			string[] tokens = null;

			try
			{
				// Expected format: base64 of encrypted UTF-8 text holding tokens separated by ';',
				// so "abc;def" yields two tokens.
				var encryptedTokenList = Convert.FromBase64String(tokenList);
				byte[] decryptedTokenList = new CryptUtil().DecryptData(encryptedTokenList);
				string tokenString = Encoding.UTF8.GetString(decryptedTokenList);
				tokens = tokenString.Split(';');
			}
			catch (FormatException exception)
			{
				string message = String.Format("Unable to covert the token list from config file: {0}", exception);
				CLSLogger.LogMessage(MessageType.Warning, message);
			}
			catch (CryptographicException exception)
			{
				string message = String.Format("Unable to covert the token list from config file: {0}", exception);
				CLSLogger.LogMessage(MessageType.Warning, message);
			}

			return tokens;
		}

		[XmlArray(Form = XmlSchemaForm.Unqualified, ElementName = ContextsConst)]
		[XmlArrayItem(ContextConst, typeof(ConfigurationContext), Form = XmlSchemaForm.Unqualified, IsNullable = false)]
		public ICollection<ConfigurationContext> Contexts { get { return m_contexts; } }


		[XmlElement(Form = XmlSchemaForm.Unqualified, ElementName = TokenListConst)]
		public List<string> TokenList { get { return m_tokenList; } }
	}

	[Serializable]
	[DesignerCategory("code"), XmlType(AnonymousType = true)]
	[DebuggerStepThrough]
	internal class ConfigurationContext
	{
		private string m_appname;

		private string m_appcontext;

		private string m_loggingServiceUrl;

		public ConfigurationContext(string appName, string appcontext, string loggingServiceUrl)
		{
			m_appname = appName;
			m_appcontext = appcontext;
			m_loggingServiceUrl = loggingServiceUrl;
		}

		[XmlElement(Form = XmlSchemaForm.Unqualified)]
		public string Appname { get { return m_appname; } }

		[XmlElement(Form = XmlSchemaForm.Unqualified)]
		public string Appcontext { get { return m_appcontext; } }

		[XmlElement(Form = XmlSchemaForm.Unqualified)]
		public string LoggingServiceUrl { get { return m_loggingServiceUrl; } }
	}
}
