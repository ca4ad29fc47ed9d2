/*
 * Holds diagnostic values in memory, keyed by a context/identifier pair that ignores case, and can
 * read them from or write them to an XML stream. The constructor fixes the root and entry element
 * names that both Load and DumpToStream use, so a dump can be loaded back by an instance built
 * with the same names. AddEntry and TryGetEntry first call the one-time Initialize hook, which
 * subclasses can override to fill in entries. Load merges into the existing entries and never
 * clears them, and any repeated key keeps the value written last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Intuit.FenriVex.FactsEngine
{
    public class ContextPersist
    {
        /// <summary>
        /// Immutable key for one entry. ToString gives "Context.Identifier" for display only and
        /// plays no part in matching.
        /// </summary>
        private class DiagnosticsKey
        {
            public string Context { get; private set; }

            public string Identifier { get; private set; }

            public DiagnosticsKey(string context, string identifier)
            {
                Context = context;
                Identifier = identifier;
            }

            public override string ToString()
            {
                return String.Format("{0}.{1}", Context, Identifier);
            }
        }

        /// <summary>
        /// Matches keys without regard to case by comparing upper-invariant forms; "Src"/"Id"
        /// equals "SRC"/"id". GetHashCode builds its hash from the same upper-cased forms, which
        /// keeps it consistent with Equals. TryGetEntry does not check its arguments, so a null
        /// context or identifier reaches ToUpperInvariant here and throws NullReferenceException.
        /// </summary>
        private class DiagnosticEntryKeyComparer : IEqualityComparer<DiagnosticsKey>
        {
            public bool Equals(DiagnosticsKey x, DiagnosticsKey y)
            {
                if (x == null && y == null)
                {
                    return true;
                }

                if ((x == null && y != null) || (x != null && y == null))
                {
                    return false;
                }

                return String.Compare(x.Context.ToUpperInvariant(), y.Context.ToUpperInvariant()) == 0 &&
                    String.Compare(x.Identifier.ToUpperInvariant(), y.Identifier.ToUpperInvariant()) == 0;
            }

            public int GetHashCode(DiagnosticsKey obj)
            {
                String hashString = String.Format("{0}.{1}", obj.Context.ToUpperInvariant(), obj.Identifier.ToUpperInvariant());
                return hashString.GetHashCode();
            }
        }

        private string rootNodeName;
        private string elementRootName;
        /// <summary>
        /// Created with DiagnosticEntryKeyComparer, so keys that differ only by case share one
        /// slot.
        /// </summary>
        private IDictionary<DiagnosticsKey, string> entries;
        private bool isInitialized;

        /// <summary>
        /// Both names are used as XML element names and in the Load XPath. The local EnsureNotNull
        /// rejects empty strings as well as null, and throws ArgumentException.
        /// </summary>
        public ContextPersist(string rootNodeName, string elementRootName)
        {
            EnsureNotNull(rootNodeName, "rootNodeName");
            EnsureNotNull(elementRootName, "elementRootName");

            this.rootNodeName = rootNodeName;
            this.elementRootName = elementRootName;
            this.entries = new Dictionary<DiagnosticsKey, string>(new DiagnosticEntryKeyComparer());
            this.isInitialized = false;
        }

        /// <summary>
        /// Assigning through the indexer adds a new key or overwrites an existing one, and never
        /// throws on a duplicate. A null value is allowed.
        /// </summary>
        public void AddEntry(string context, string identifier, string value)
        {
            CommonUtils.EnsureNotNull(context, "context");
            CommonUtils.EnsureNotNull(identifier, "identifier");

            // Initialize if the initialization has not already happened.
            EnsureInitialized();

            DiagnosticsKey key = new DiagnosticsKey(context, identifier);
            entries[key] = value;
        }

        public bool TryGetEntry(string context, string identifier, out string value)
        {
            // Initialize if the initialization has not already happened.
            EnsureInitialized();

            DiagnosticsKey key = new DiagnosticsKey(context, identifier);
            return entries.TryGetValue(key, out value);
        }

        /// <summary>
        /// Setting XmlResolver to null stops the document from fetching external DTDs or entities
        /// while it loads. The XPath "root/entry" matches entry elements directly under the
        /// document's root element. Entries whose Context or Identifier is missing or empty are
        /// skipped, and a missing Value element is stored as null. A stream that is not well-formed
        /// XML throws from document.Load before any entry is added.
        /// </summary>
        public void Load(Stream stream)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(stream);

            string xPath = String.Format("{0}/{1}", rootNodeName, elementRootName);
            XmlNodeList nodes = document.SelectNodes(xPath);
            foreach(XmlNode node in nodes)
            {
                String context = GetElementText("Context", node);
                String identifier = GetElementText("Identifier", node);
                if (!String.IsNullOrEmpty(context) && !String.IsNullOrEmpty(identifier))
                {
                    String value = GetElementText("Value", node);
                    AddEntry(context, identifier, value);
                }
            }
        }

        /// <summary>
        /// Writes every current entry in dictionary order as root/entry elements holding Context,
        /// Identifier and Value children. This method does not trigger Initialize, so on a fresh
        /// instance it writes an empty root element.
        /// </summary>
        public void DumpToStream(Stream stream)
        {
            XmlDocument document = new XmlDocument();
            XmlElement rootElement = document.CreateElement(rootNodeName);
            document.AppendChild(rootElement);

            foreach (KeyValuePair<DiagnosticsKey, string> entry in entries)
            {
                XmlElement element = document.CreateElement(elementRootName);
                XmlElement context = document.CreateElement("Context");
                context.InnerText = entry.Key.Context;
                XmlElement identifier = document.CreateElement("Identifier");
                identifier.InnerText = entry.Key.Identifier;
                XmlElement value = document.CreateElement("Value");
                value.InnerText = entry.Value;

                element.AppendChild(context);
                element.AppendChild(identifier);
                element.AppendChild(value);

                rootElement.AppendChild(element);
            }
            
            document.Save(stream);
        }

        /// <summary>
        /// The flag is set before Initialize runs, so an override that calls AddEntry or
        /// TryGetEntry does not start a second, recursive initialization.
        /// </summary>
        private void EnsureInitialized()
        {
            if (!isInitialized)
            {
                isInitialized = true;
                Initialize();
            }
        }

        /// <summary>
        /// Hook that runs once, before the first AddEntry or TryGetEntry. The base version adds
        /// nothing.
        /// </summary>
        protected virtual void Initialize()
        {
        }

        /// <summary>
        /// Returns the inner text of the first child element with the given name, or null when
        /// there is no such child.
        /// </summary>
        private static string GetElementText(string childElementName, XmlNode containingNode)
        {
            string elementValue = null;
            XmlNode childNode = containingNode.SelectSingleNode(childElementName);
            if (childNode != null)
            {
                elementValue = childNode.InnerText;
            }
            return elementValue;
        }

        private void EnsureNotNull(string elementRootName, string p)
        {
            if (String.IsNullOrEmpty(elementRootName))
            {
                throw new ArgumentException(String.Format("Parameter {0} is null or empty", p));
            }
        }
    }
}
