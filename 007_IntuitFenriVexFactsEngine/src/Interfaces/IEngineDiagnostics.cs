using System.IO;

namespace Intuit.FenriVex.FactsEngine.Interfaces
{
    /// <summary>
    /// Engine diagnostics interface.
    /// </summary>
    public interface IEngineDiagnostics
    {
        /// <summary>
        /// Add a diagnostic entry.
        /// </summary>
        /// <param name="context"> The diagnostic context. </param>
        /// <param name="identifier"> The diagnostic identifier. </param>
        /// <param name="value"> The diagnistic value. </param>
        void AddEntry(string context, string identifier, string value);

        /// <summary>
        /// Try to get a diagnostic entry.
        /// </summary>
        /// <param name="context"> The diagnostic context. </param>
        /// <param name="identifier"> The diagnostic identifier. </param>
        /// <param name="value"> The diagnostic value. </param>
        /// <returns> Whether the get was successful. </returns>
        bool TryGetEntry(string context, string identifier, out string value);

        /// <summary>
        /// Dump the diagnostics to a file's stream.
        /// </summary>
        /// <param name="stream"> The stream.</param>
        void DumpToStream(Stream stream);
    }
}
