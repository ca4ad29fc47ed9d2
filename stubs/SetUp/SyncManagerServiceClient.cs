// Stand-in for the sync-manager service's client: answers who syncs a company file, from the syncs the host bridge stand-in started.
using System;
using DataSyncUtils;
using Intuit.CynoRen.SyncManagerServiceCommonTypes;
using SetUp.IPPAPIs;

namespace Intuit.CynoRen.SyncManagerServiceCommonTypes
{
    public class IPPUserInfo
    {
        public string LoginId { get; set; }
    }
}

namespace Intuit.CynoRen.SyncManagerServiceConsumer
{
    public class SyncManagerServiceClient : IDisposable
    {
        /// <summary>The IPP user whose tokens the company file syncs with; throws when the file does not sync.</summary>
        public IPPUserInfo GetSyncUserInformation(string companyFile)
        {
            var sync = CompanyFileSyncStarter.FindSync(companyFile);
            if (sync == null)
                throw new InvalidOperationException("No data sync is set up for " + companyFile);
            return new IPPUserInfo { LoginId = new IPPAPIsConsumer(null, null) { OAuthTokens = sync }.GetUserId() };
        }

        public void Dispose() { }
    }
}
