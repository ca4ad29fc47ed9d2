using System;

namespace Intuit.FenriVex.FactsEngine.Interfaces
{
    /// <summary>
    /// Encapsulates all the information about a Fact definition.
    /// </summary>
    public class FactDefinition
    {
        /// <summary>
        /// The name of the Fact for which the value will be retrieved.
        /// The identifier string should be unique
        /// </summary>
        public string IdentifierName { get; private set; }

        /// <summary>
        /// The description string which will be intended for 'humans'
        /// Used for diagnostics and documentation purpose. 
        /// </summary>
        public string IdentifierDescription { get; private set; }

        /// <summary>
        /// Group name to which this definition belongs. 
        /// Used for analytics purpose.
        /// </summary>
        public string IdentifierGroup { get; private set; }

        /// <summary>
        /// Type of the fact source
        /// </summary>
        public string SourceTypeName { get; private set; }

        /// <summary>
        /// The context of the fact source
        /// </summary>
        public string SourceTypeContext { get; private set; }

        /// <summary>
        /// The query for given Fact, which will be evaluated by the Fact engine
        /// </summary>
        public string Query { get; private set; }

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="identifierName">Identifier name</param>
        /// <param name="sourceTypeName">Source type name</param>
        public FactDefinition(string identifierName, string sourceTypeName) : this(identifierName, sourceTypeName, string.Empty, string.Empty, null, null)
        {
            // The chained constructor has already run by this point, so these checks only stop the
            // object from being returned.
            if (identifierName == null)
            {
                throw new ArgumentNullException("identifierName", "Parameter identifier cannot be null");
            }
            if (sourceTypeName == null)
            {
                throw new ArgumentNullException("sourceTypeName", "Parameter sourceType cannot be null");
            }
        }

        /// <summary>
        /// Same as above, except has additional parameters 
        /// </summary>
        /// <param name="identifierName">Identifier name</param>
        /// <param name="sourceTypeName">Source type name</param>
        /// <param name="identifierDescription">Fact description</param>
        /// <param name="identifierGroup">Should be passed in if Fact belongs to one of the pre-defined groups, else, pass UNDEFINED</param>
        public FactDefinition(string identifierName, string sourceTypeName, string identifierDescription, string identifierGroup) : this(identifierName, sourceTypeName, identifierDescription, identifierGroup, null, null)
        {
            if (identifierName == null)
            {
                throw new ArgumentNullException("identifierName", "Parameter identifier cannot be null");
            }
            if (sourceTypeName == null)
            {
                throw new ArgumentNullException("sourceTypeName", "Parameter sourceType cannot be null");
            }
        }

        /// <summary>
        /// Same as above, except has additional parameters 
        /// </summary>
        /// <param name="identifierName">Identifier name</param>
        /// <param name="sourceTypeName">Source type name</param>
        /// <param name="IdentifierDescription">Fact description</param>
        /// <param name="IdentifierGroup">Should be passed in if Fact belongs to one of the pre-defined groups, else, pass UNDEFINED</param>
        /// <param name="SourceTypeContext">Context of the fact source</param>
        /// <param name="query">The query string, else pass null</param>
        public FactDefinition(string identifierName, string sourceTypeName, String IdentifierDescription, String IdentifierGroup, String SourceTypeContext, String query)
        {
            IdentifierName = identifierName;
            SourceTypeName = sourceTypeName;
            this.IdentifierDescription = IdentifierDescription;
            this.IdentifierGroup = IdentifierGroup;
            this.SourceTypeContext = SourceTypeContext;
            // Query and SourceTypeContext are not part of the identity used by
            // FactDefinitionComparer.
            this.Query = query;
        }

        /// <summary>
        /// Method gets the string representation for the factValue object
        /// </summary>
        /// <returns>Returns String</returns>
        public override string ToString()
        {
            // FactStore.Get uses this text in its not-found message.
            return String.Format("Identifier:{0} Description:{1} Group:{2} SourceTypeName:{3} SourceContext:{4}", IdentifierName, IdentifierDescription, IdentifierGroup, SourceTypeName, SourceTypeContext);
        }
    }
}
