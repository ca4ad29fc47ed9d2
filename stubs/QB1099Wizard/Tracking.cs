// Stand-in for the host program's usage tracking and help viewer: each event code and help topic is recorded in ProxyToQB.Requests.
namespace QB1099Wizard.Utils
{
    public static class Tracking
    {
        public static void TrackEvent(Constants.TrackingCode code)
        {
            ProxyToQB.Requests.Add("Track " + (ulong)code);
        }
    }

    public static class HELPMANAGER
    {
        public static void LaunchQBHelp(string helpId)
        {
            ProxyToQB.Requests.Add("Help " + helpId);
        }
    }
}
