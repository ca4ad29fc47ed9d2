// Stand-in for the host program's ManagedCommon proxy; each part that uses it adds its members in a partial file beside this one.
namespace ManagedCommon.Utils
{
    public partial class ProxyToQb
    {
    }
}
