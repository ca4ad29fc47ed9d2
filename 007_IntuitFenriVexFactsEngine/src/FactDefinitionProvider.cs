/*
 * Loads fact definitions lazily: the first read of FactDefinitionsList or Version runs the loader,
 * and ReloadDefinitions empties the list and clears the flag so the next read loads again. The
 * default loader reads the file, decrypts it with CryptUtil and decodes it as ASCII. It parses the
 * XML, taking the version from the root attribute and one definition from each Fact child.
 * Incomplete entries are skipped, as is the entry named like OldFactDefinitionVersionName when a
 * version is present. A failing load is logged and leaves whatever was added before the failure,
 * and the resulting count is written to diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Intuit.FenriVex.FactsEngine.Crypto;
namespace Intuit.FenriVex.FactsEngine
{
    public class FactDefinitionProvider : Interfaces.IFactDefinitionsProvider
    {
        private static readonly string LoggerSourceName = "FactDefinitions";
        public static readonly string DiagnosticSourceName = "FactDefinitionProvider";
        private static class DiagnosticIdentifiers
        {
            public static readonly string FactCountDefined = "FactCountDefined";
        }
        private const string VersionName = "version";
        /// <summary>
        /// A fact whose identifier matches this name, ignoring case, is treated as a version marker
        /// and left out of the list.
        /// </summary>
        public const string OldFactDefinitionVersionName = "dbFactDefinitionVersion";
        public const string NewFactDefinitionVersionName = "FactDefinitionVersion";

        public FactDefinitionProvider(string pathToFactDefinitionsFile)
        {
            this.listOfFactDefinitions = new List<Interfaces.FactDefinition>();
            this.isInitialized = false;
            this.pathToFactDefinitionsFile = pathToFactDefinitionsFile;
            // The default loader reads from pathToFactDefinitionsFile.
            this.FactDefinitionLoader = this.GetFactsFromFile;
        }

        /// <summary>
        /// The supplied loader must add its definitions to the list it is given. The path is left
        /// empty, so load errors from this loader log an empty path.
        /// </summary>
        public FactDefinitionProvider(Action<IList<Interfaces.FactDefinition>,Interfaces.ILogger> factDefinitionLoader)
        {
            this.listOfFactDefinitions = new List<Interfaces.FactDefinition>();
            this.isInitialized = false;
            this.pathToFactDefinitionsFile = string.Empty;
            this.FactDefinitionLoader = factDefinitionLoader;
        }

        /// <summary>
        /// Always returns the same list instance, and ReloadDefinitions clears it in place, so a
        /// caller holding the list sees it emptied on reload.
        /// </summary>
        public IList<Interfaces.FactDefinition> FactDefinitionsList
        {
            get
            {
                EnsureFactsReloaded();
                return listOfFactDefinitions;
            }
        }

        /// <summary>
        /// Empties the list and clears the flag; the next property read reloads.
        /// </summary>
        public void ReloadDefinitions()
        {
            this.listOfFactDefinitions.Clear();
            this.isInitialized=false;
        }

        public string Version
        {
            get
            {
                EnsureFactsReloaded();

                return this._version;
            }
        }

        /// <summary>
        /// The flag is set before loading, so a load that throws is not retried until
        /// ReloadDefinitions. It also means the Version read inside GetFactFromNode returns the
        /// current value instead of starting a nested load.
        /// </summary>
        private void EnsureFactsReloaded()
        {
            if(!this.isInitialized)
            {
                this.isInitialized = true;
                InitializeFactDefinitions();
            }
        }

        private void InitializeFactDefinitions()
        {
           Interfaces.ILogger logger = Factory.GetInstance<Interfaces.ILogger>();
            try
            {
                // An exception part way through leaves the definitions added so far, and the count
                // is still logged.
                this.FactDefinitionLoader(listOfFactDefinitions,logger);
            }
            catch (Exception exp)
            {
                logger.LogError(LoggerSourceName, "Error while loading facts from file:{0}; Error:{1}",
                    pathToFactDefinitionsFile, exp.Message);
            }

            LogFactCountDefined();
        }

        private void GetFactsFromFile(IList<Interfaces.FactDefinition> factDefinitions, Interfaces.ILogger logger)
        {
            XmlDocument document = new XmlDocument();
            // With no resolver, external DTDs and entities named in the document are not fetched.
            document.XmlResolver = null;
            string payload = GetFactsFromFile(this.pathToFactDefinitionsFile);
            document.LoadXml(payload);

            // Selected from the document node, this finds only a root element named Facts; without
            // one, factsNode is null and the next line throws, which InitializeFactDefinitions
            // logs.
            XmlNode factsNode = document.SelectSingleNode("Facts");
            XmlAttribute versionAtt = factsNode.Attributes[VersionName];
            if(versionAtt != null)
            {
                // When the attribute is absent, _version keeps whatever value it already had.
                _version = versionAtt.Value;
            }
            XmlNodeList nodes = document.SelectNodes("Facts/Fact");
            foreach (XmlNode xmlNode in nodes)
            {
                Interfaces.FactDefinition factDef = GetFactFromNode(xmlNode);
                if (factDef != null)
                {
                    factDefinitions.Add(factDef);
                }
            }
        }

        /// <summary>
        /// Returns null for an entry missing Name or SourceType/Name, for the version-marker entry,
        /// and for any exception while reading. Description and Group default to empty, while
        /// Context and Query stay null when absent.
        /// </summary>
        private Interfaces.FactDefinition GetFactFromNode(XmlNode node)
        {
            Interfaces.FactDefinition factDef = null;
            Interfaces.ILogger logger = Factory.GetInstance<Interfaces.ILogger>();

            try
            {
                string identifierName = GetTextForChildNode(node, "Identifier/Name");
                string identifierDescription = GetTextForChildNode(node, "Identifier/Description") ?? string.Empty;
                string identifierGroup = GetTextForChildNode(node, "Identifier/Group") ?? string.Empty;
                string sourceTypeName = GetTextForChildNode(node, "SourceType/Name");
                string sourceTypeContext = GetTextForChildNode(node, "SourceType/Parameters/Context");
                string query = GetTextForChildNode(node, "Query");

                // Incomplete
                if (string.IsNullOrEmpty(identifierName) ||
                    string.IsNullOrEmpty(sourceTypeName))
                {
                    logger.LogWarning(LoggerSourceName, "Fact definition is incomplete; Ignoring; Identifier:{0}; SourceType:{1}",
                        identifierName, sourceTypeName);
                    return null;
                }

                // Because the load flag is already set, Version here returns the value read from
                // the root attribute earlier in this load.
                if(!ReferenceEquals(Version,null))
                {
                    //Check and ignore the fact which has the version
                    if(IgnoreFactDefinition(identifierName,sourceTypeName))
                    {
                        return null;
                    }
                }


                factDef = new Interfaces.FactDefinition(
                    identifierName,
                    sourceTypeName,
                    identifierDescription,
                    identifierGroup,
                    sourceTypeContext,
                    query);
            }
            catch (Exception exp)
            {
                logger.LogWarning(LoggerSourceName, "Error creating a fact definition from XML node; Error:{0}",
                    exp.ToString());
            }

            return factDef;
        }

        /// <summary>
        /// Comparison ignores case, so "DBFACTDEFINITIONVERSION" is also ignored.
        /// </summary>
        private bool IgnoreFactDefinition(string idName,string sourceTypeName)
        {
            Interfaces.ILogger logger = Factory.GetInstance<Interfaces.ILogger>();
            if(StringComparer.OrdinalIgnoreCase.Equals(idName,OldFactDefinitionVersionName))
            {
                logger.LogInfo(LoggerSourceName, "Fact Version is found in root node; Ignoring the fact Identifier:{0}; Sourcetype:{1}",
                    idName, sourceTypeName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when the path matches nothing; InnerText joins the text of all descendants.
        /// </summary>
        private string GetTextForChildNode(XmlNode node, string childNodeName)
        {
            string childText = null;
            XmlNode childNode = node.SelectSingleNode(childNodeName);
            if (childNode != null)
            {
                childText = childNode.InnerText;
            }
            return childText;
        }

        /// <summary>
        /// ASCII decoding turns any byte above 127 into '?', so the decrypted file must be plain
        /// ASCII XML.
        /// </summary>
        private static string GetFactsFromFile(string factsFilePath)
        {

            byte[] encData_1 = File.ReadAllBytes(factsFilePath);

            CryptUtil cryptObj = new CryptUtil();
            byte[] origData = cryptObj.DecryptData(encData_1);
            return System.Text.Encoding.ASCII.GetString(origData);
        }
        private void LogFactCountDefined()
        {
            Interfaces.IEngineDiagnostics diag = Factory.GetInstance<Interfaces.IEngineDiagnostics>();
            // Count is formatted with the invariant culture so the diagnostic value has no
            // culture-specific digits.
            diag.AddEntry(DiagnosticSourceName, DiagnosticIdentifiers.FactCountDefined, listOfFactDefinitions.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        private readonly IList<Interfaces.FactDefinition> listOfFactDefinitions;
        private bool isInitialized;
        private readonly string pathToFactDefinitionsFile;
        private Action<IList<Interfaces.FactDefinition>,Interfaces.ILogger> FactDefinitionLoader;
        private string _version;
    }
}
