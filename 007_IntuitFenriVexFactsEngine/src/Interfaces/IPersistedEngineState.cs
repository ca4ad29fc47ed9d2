namespace Intuit.FenriVex.FactsEngine.Interfaces
{
    /// <summary>
    /// Interface that describes how to persist engine state.
    /// </summary>
    public interface IPersistedEngineState
    {
        /// <summary>
        /// Add an entry to the context.
        /// </summary>
        /// <param name="context"> The diagnostic context. </param>
        /// <param name="identifier"> The diagnostic identifier. </param>
        /// <param name="value"> The diagistic value.</param>
        void AddEntry(string context, string identifier, string value);

        /// <summary>
        /// Try and get an entry to the context.
        /// </summary>
        /// <param name="context"> The diagnostic context.</param>
        /// <param name="identifier"> The diagnostic identifier.</param>
        /// <param name="value"> The diagistic value.</param>
        bool TryGetEntry(string context, string identifier, out string value);

        /// <summary>
        /// Save the state at the current location.
        /// </summary>
        void Save();
    }
}
