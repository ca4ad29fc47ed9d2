using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;

using Intuit.FenriVex.FactsEngine;
using Intuit.FenriVex.FactsEngine.Crypto;
using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine
{
    /// <summary>
    /// Strong typed store for holding Facts
    /// </summary>
    public class FactStore : IFactStore
    {
        /// <summary>
        /// Keys are matched by FactDefinitionComparer, so two definitions that differ only in
        /// letter case, or only in SourceTypeContext or Query, share one slot.
        /// </summary>
        private Dictionary<FactDefinition, FactValue> dicFactStore;
        /// <summary>
        /// Default constructor
        /// </summary>
        public FactStore()
        {
            // Without this comparer the dictionary would match keys by reference, and a newly
            // built definition with the same fields would never find a stored value.
            dicFactStore = new Dictionary<FactDefinition, FactValue>(new FactDefinitionComparer());
        }

        /// <summary>
        /// Method to store the Fact into the store
        /// </summary>
        /// <param name="factDef">Fact definition object that contains all the related information
        /// for the Fact
        /// </param>
        /// <param name="factValue">The Fact value</param>
        public void Put(FactDefinition factDef, FactValue factValue)
        {
            CommonUtils.EnsureNotNull(factDef, "factDef");
            // The indexer replaces any value already stored under an equal key instead of throwing
            // on a duplicate. A null value is accepted and stored as is.
            dicFactStore[factDef] = factValue;
        }

        /// <summary>
        /// Method to get the Fact from the store
        /// </summary>
        /// <param name="factDef">The Fact definition for which value needs to be retrieved</param>
        public FactValue Get(FactDefinition factDef)
        {
            CommonUtils.EnsureNotNull(factDef, "factDef");

            FactValue value = null;
            try
            {
                // A stored null value is returned as null; only a key that is absent throws.
                value = dicFactStore[factDef];
            }
            catch (KeyNotFoundException excep)
            {
                //wrap the exception into a generic exception and rethrow
                throw new FactNotFoundException(String.Format("Value for fact was not found; Fact:{0}", factDef), excep);
            }

            return value;

        }

        /// <summary>
        /// Unlike Get, a missing key returns false and sets factValue to null instead of throwing.
        /// </summary>
        public bool TryGet(FactDefinition factDef, out FactValue factValue)
        {
            CommonUtils.EnsureNotNull(factDef, "factDef");
            return dicFactStore.TryGetValue(factDef, out factValue);
        }

        /// <summary>
        /// Method returns all the fact identifiers currently stored in the store
        /// </summary>
        /// <returns>Return a list of Fact identifiers</returns>
        public IList<FactDefinition> GetAllFactIdentifier()
        {
            // Returns a copy of the keys, so the caller may Put while enumerating the list.
            return dicFactStore.Keys.ToList<FactDefinition>();
        }

        /// <summary>
        /// Invoked in order to persist the fact values from the store
        /// to the cached file. 
        /// </summary>
        public bool PutFactsToCache()
        {
            ILogger logger = Factory.GetInstance<ILogger>();
            // The key list is taken once, before writing; facts Put after this point are not
            // written to this cache file.
            IList<FactDefinition> listFactDef = GetAllFactIdentifier();
            FactValue value;

            string cacheFileName = string.Empty;
            bool success = false;
            try
            {
                StringBuilder xmlContent = new StringBuilder();
                XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
                xmlWriterSettings.Encoding = Encoding.UTF8;
                using (XmlWriter writer = XmlWriter.Create(xmlContent, xmlWriterSettings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("Facts");
                    foreach (FactDefinition factDef in listFactDef)
                    {
                        // TryGet guards against a key removed after the list was taken. A key that
                        // is present but holds a null FactValue would fail at value.Value below.
                        if (TryGet(factDef, out value))
                        {
                            writer.WriteStartElement("Fact");
                            // Example: context "Src" and name "a.b" give the key "Src_a_b". With
                            // no context the key is just the name, so the XML key may not be
                            // unique across sources.
                            string key = string.IsNullOrEmpty(factDef.SourceTypeContext)
                                             ? factDef.IdentifierName
                                             : factDef.SourceTypeContext + "_" + factDef.IdentifierName;
                            //the key may contain a namespace appended by the fact source,
                            //hence replace "." with "_"
                            if ((key.Contains(".")))
                            {
                                key = key.Replace('.', '_');
                            }
                            writer.WriteElementString("Key", key);
                            // The key and value are written as element text, so XmlWriter escapes
                            // special characters.
                            writer.WriteElementString("Value", value.Value);
                            writer.WriteEndElement();
                        }
                    }
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }

                // XML is built in a StringBuilder, so the declaration reflects UTF-16 and not the
                // UTF8 setting above. The bytes here are UTF-8 all the same.
                byte[] buffer = Encoding.UTF8.GetBytes(xmlContent.ToString());
                CryptUtil crypto = new CryptUtil();
                byte[] encBuffer = crypto.EncryptData(buffer);
                cacheFileName = GetCacheFileFullPath();

                // File.WriteAllBytes throws on a read-only file, so the read-only flag is cleared
                // first.
                MakeFileWriteable(cacheFileName);
                // The file is overwritten in full; nothing from an earlier cache is merged in.
                File.WriteAllBytes(cacheFileName, encBuffer);
                success = true;
            }
            catch (Exception excep)
            {
                // Any failure, including a missing context or metadata provider, is logged only as
                // a warning and reported as false. Nothing is thrown to the caller.
                logger.LogWarning("FactStore", "An error occurred while writing Facts values to Cache file: cacheFileName: {0}; Error: {1}", cacheFileName, excep.Message);
                return success;
            }
            return success;
        }

        /// <summary>
        /// Invoked to make the cache file writeable
        /// </summary>
        /// <param name="cacheFileName"></param>
        private void MakeFileWriteable(string cacheFileName)
        {
            ILogger logger = Factory.GetInstance<ILogger>();
            try
            {
                //if file doesn't exist, return back
                if (!File.Exists(cacheFileName))
                {
                    return;
                }

                // Only the ReadOnly bit is cleared; all other attributes are kept.
                FileAttributes attribs = File.GetAttributes(cacheFileName);
                attribs &= ~FileAttributes.ReadOnly;
                File.SetAttributes(cacheFileName, attribs);
            }
            catch (Exception excep)
            {
                // Errors are logged and swallowed; the later write then fails on its own and is
                // reported by the caller.
                logger.LogWarning("FactStore", "An error occurred while trying to make file writeable : cacheFileName: {0}; Error: {1}", cacheFileName, excep.Message);
            }
        }

        /// <summary>
        /// Invoked to get the full path of cache file
        /// </summary>
        private string GetCacheFileFullPath()
        {
            string cacheFileName = string.Empty;
            string cacheFileFullPath = string.Empty;

            ICFMetadataProvider provider = Factory.GetInstance<ICFMetadataProvider>();

            //Everytime there's a new company to whom we connect to, we need to store
            //fact values again because the 'company metadata' would have changed.
            cacheFileName = provider.CompanyGUID + ".xml";

            // EngineContext.CurrentContext throws if Initialize has not run; the caller catches
            // this.
            cacheFileFullPath = Path.Combine(EngineContext.CurrentContext.FolderForPersistence, cacheFileName);

            return cacheFileFullPath;
        }
    }

    /// <summary>
    /// Compares two Fact definition and return true if the names and types are exactly the same
    /// Case insesitive comparison is used.
    /// </summary>
    internal class FactDefinitionComparer : IEqualityComparer<FactDefinition>
    {
        public bool Equals(FactDefinition x, FactDefinition y)
        {
            // Two nulls are equal; a single null is unequal to any definition.
            if (x == null && y == null)
            {
                return true;
            }

            if (x == null && y != null || x != null && y == null)
            {
                return false;
            }

            //return if the ignore case string compare returns 0 - meaning both strings are equal
            return (String.Compare(x.IdentifierName.ToUpperInvariant(), y.IdentifierName.ToUpperInvariant()) == 0
                    && String.Compare(x.IdentifierDescription.ToUpperInvariant(), y.IdentifierDescription.ToUpperInvariant()) == 0
                    && String.Compare(x.IdentifierGroup.ToUpperInvariant(), y.IdentifierGroup.ToUpperInvariant()) == 0
                    && String.Compare(x.SourceTypeName.ToUpperInvariant(), y.SourceTypeName.ToUpperInvariant()) == 0);
        }

        public int GetHashCode(FactDefinition obj)
        {
            // The hash uses only name and source type, a subset of the fields Equals compares, so
            // equal definitions always hash alike. The upper-casing must stay in step with Equals.
            string combinedString = String.Format("{0}.{1}", obj.IdentifierName.ToUpperInvariant(), obj.SourceTypeName.ToUpperInvariant());
            return combinedString.GetHashCode();
        }
    }
}
