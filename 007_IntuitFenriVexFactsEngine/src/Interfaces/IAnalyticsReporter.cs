                                             
namespace Intuit.FenriVex.FactsEngine.Interfaces
{
    /// <summary>
    /// This interface represents the analytics reporter to used to report cached fact keys/values. 
    /// Different kind of Facts sources will have many different ways of uploading I/O data
    /// and hence, ad-hoc way of doing Push wouldn't be compatible with designing a true plug-and-play system. 
    /// This object is used by the 'LIE' to upload the Facts for analytics purposes.
    /// </summary>
    public interface IAnalyticsReporter
    {
        /// <summary>
        /// This method is invoked by LIE to upload the Facts periodically.
        /// The implementation writer has freedom to implement any protocol(like REST etc) for uploading Facts
        /// The implementation writer is responsible that it doesn't kill the threads like aborting. Any possible exceptions can be handled gracefully within the method.
        /// </summary>
        /// <param name="factStore">Pass the object that is singleton in the application implementing the LIE</param>
        /// <param name="version">The version to report</param>
        void Push(IFactStore factStore, string version);
    }
}
