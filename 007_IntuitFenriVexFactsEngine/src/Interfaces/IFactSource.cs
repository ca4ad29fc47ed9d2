namespace Intuit.FenriVex.FactsEngine.Interfaces
{
    /// <summary>
    /// Interface to be implemented by the source of a Fact.
    /// </summary>
    public interface IFactSource
    {
        /// <summary>
        /// Invoked by the implementation of the logger to get the ILogger implementation that can be used by the Fact source
        /// </summary>
        void Initialize(ILogger logger);

        /// <summary>
        /// Invoke by the LIE to evaluate a Fact, given a Fact definition. 
        /// </summary>
        FactValue Evaluate(FactDefinition factDefinition);

        /// <summary>
        /// Invoked by the LIE to cleanup any Fact sources (for example,
        /// disposing off all the service instances)
        /// </summary>
        void Cleanup();
    }
}
