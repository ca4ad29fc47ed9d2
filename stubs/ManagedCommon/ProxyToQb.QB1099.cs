// Stand-in for the host's hook of the 1099 wizard's repository to company events: there is no company to raise them, so it only counts subscriptions.
namespace ManagedCommon.Utils
{
    public partial class ProxyToQb
    {
        public static int QB1099RepositorySubscriptions { get; private set; }

        public void SubscribeToQB1099RepositoryEvents()
        {
            QB1099RepositorySubscriptions++;
            Tracing.TraceMessage.Info("QB1099 repository subscribed to company events");
        }
    }
}
