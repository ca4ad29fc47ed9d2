// Stand-in for the host program's ManagedCommon tracing facade: writes each message to System.Diagnostics.Trace.
using System.Diagnostics;

namespace ManagedCommon.Utils.Tracing
{
    public static class TraceMessage
    {
        public static void Error(string message) { Trace.WriteLine(message, "ERROR"); }
        public static void Info(string message) { Trace.WriteLine(message, "INFO"); }
        public static void Debug(string message) { Trace.WriteLine(message, "DEBUG"); }
    }
}
