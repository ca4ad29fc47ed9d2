using System.Collections.Generic;

namespace Intuit.FenriVex.FactsEngine.Interfaces
{
    /// <summary>
    /// FactStore is the implementation here: keys are matched case-insensitively, Put replaces an
    /// existing value, and Get throws FactNotFoundException for a missing key.
    /// </summary>
    public interface IFactStore
    {
        /// <summary>
        /// Method to store the Fact into the store
        /// </summary>
        /// <param name="factDef">Fact definition object that contains all the related information
        /// for the Fact
        /// </param>
        /// <param name="factValue">The Fact value</param>
        void Put (FactDefinition factDef, FactValue factValue);

        /// <summary>
        /// Method to check whether the Fact value is already
        /// present in the Fact store.
        /// </summary>
        /// <param name="factKey">The Fact key that indicates if the Fact is already present
        /// in the store.</param>
        /// <param name="factValue">Out parameter that contains the value of the Fact if already present in the store</param>
        /// <returns>Boolean value indicating if the Fact value exists in the store</returns>
        bool TryGet(FactDefinition factKey, out FactValue factValue);

        /// <summary>
        /// Method to get the Fact from the store
        /// </summary>
        /// <param name="factDef">The Fact definition for which value needs to be retrieved</param>
        FactValue Get(FactDefinition factDef);

        /// <summary>
        /// Method returns all the fact identifiers currently stored in the store
        /// </summary>
        /// <returns>Return a list of Fact identifiers</returns>
        IList<FactDefinition> GetAllFactIdentifier();

        /// <summary>
        /// Invoked in order to persist the fact values from the store
        /// to the cached file. 
        /// </summary>
        bool PutFactsToCache();
    }
}
