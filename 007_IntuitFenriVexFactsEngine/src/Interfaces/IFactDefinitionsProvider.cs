using System.Collections.Generic;

namespace Intuit.FenriVex.FactsEngine.Interfaces
{
    /// <summary>
    /// Interface used by LIE clients to provide the Facts to the FactsRequest engine
    /// </summary>
    public interface IFactDefinitionsProvider
    {
        /// <summary>
        /// The list of FactDefinitions.
        /// </summary>
        IList<FactDefinition> FactDefinitionsList { get; }

        /// <summary>
        /// Invoked by LIE to reload the changed list of fact definitions
        /// </summary>
        void ReloadDefinitions();


        /// <summary>
        /// Version string of the definitions, which an IAnalyticsReporter is given in Push.
        /// </summary>
        string Version { get; }
    }
}
