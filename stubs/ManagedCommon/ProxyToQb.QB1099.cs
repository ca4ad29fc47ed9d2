// Stand-in for the host's hook of the 1099 wizard's repository to company events: there is no company to raise them.
namespace ManagedCommon.Utils
{
    public partial class ProxyToQb
    {
        public void SubscribeToQB1099RepositoryEvents()
        {
            // No company raises events here, so there is nothing to subscribe to.
        }
    }
}
