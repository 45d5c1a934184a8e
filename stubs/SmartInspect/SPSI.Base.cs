// Stand-in for SPSI.Base, the maker's own base library, which can't be had: the logging helpers
// that ZenmeNia calls, forwarding to the SmartInspect stand-in.
using System;
using System.Diagnostics;
using Gurock.SmartInspect;

namespace SPSI.Base
{
    public static class BaseSmartInspect
    {
        public static void LogMessage(string message)
        {
            SiAuto.Main.LogMessage(message);
        }

        public static void LogWarning(string message)
        {
            SiAuto.Main.LogWarning(message);
        }

        public static void LogError(string message)
        {
            SiAuto.Main.LogError(message);
        }

        public static void LogException(string title, Exception ex)
        {
            SiAuto.Main.LogException(title, ex);
        }
    }

    /// <summary>
    /// Logs entering a method now and leaving it on Dispose. A null argument names the caller.
    /// </summary>
    public class LogEnterLeaveMethod : IDisposable
    {
        readonly string method;

        public LogEnterLeaveMethod(object method)
        {
            var caller = new StackFrame(1).GetMethod();
            this.method = method?.ToString() ?? caller.DeclaringType.Name + "." + caller.Name;
            SiAuto.Main.LogDebug("Enter " + this.method);
        }

        public void Dispose()
        {
            SiAuto.Main.LogDebug("Leave " + method);
        }
    }
}
