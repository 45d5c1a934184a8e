// Stand-in for the Gurock SmartInspect logger, a commercial library that no registry serves. Only
// the members that ZenmeNia calls: each call writes one timestamped line to standard error.
using System;
using System.Linq;

namespace Gurock.SmartInspect
{
    public static class SiAuto
    {
        public static readonly Session Main = new Session();
    }

    public class Session
    {
        void Log(string level, string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}");
        }

        public void LogDebug(string message)
        {
            Log("DEBUG", message);
        }

        public void LogMessage(string message)
        {
            Log("MESSAGE", message);
        }

        public void LogWarning(string message)
        {
            Log("WARNING", message);
        }

        public void LogError(string message)
        {
            Log("ERROR", message);
        }

        public void LogException(Exception ex)
        {
            Log("EXCEPTION", ex.ToString());
        }

        public void LogException(string title, Exception ex)
        {
            Log("EXCEPTION", title + ": " + ex);
        }

        public void LogObject(string title, object instance)
        {
            Log("OBJECT", title + " " + string.Join(", ", instance.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(instance))));
        }
    }
}
