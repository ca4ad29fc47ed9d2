namespace Intuit.FenriVex.FactsEngine.Interfaces
{
    /// <summary>
    /// Interface used by LIE clients to provide the CF metadata about the company instance.
    /// </summary>
    public interface ICFMetadataProvider
    {

        /// <summary>
        /// GUID representing the company.
        /// </summary>
        string CompanyGUID { get;}

         /// <summary>
        /// The realmId of the company on which operation is being performed. A realmId identifies the company to
        /// CommonFramework.  
        /// </summary>
        string CompanyRealmID { get; }

        /// <summary>
        /// Product Version
        /// </summary>
        string QBVersion { get; }
    }
}
