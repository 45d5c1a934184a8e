using System;
using System.Collections.Generic;
using System.Linq;
using FacadeDeaClient.ServiceReference_FacadeDea;

namespace ZenmeNia
{
    /// <summary>
    /// The console of one Run: a header, the last refresh or failure of the main loop and one line
    /// per resolver. Every change redraws the whole screen. Calls come from several threads.
    /// </summary>
    public class Display
    {
        static readonly object sync = new object();
        string info = "";
        string lastMain = "";
        readonly Dictionary<object, string> lines = new Dictionary<object, string>();

        public void SetInfo(string exeDirectory, string instance, Guid connectionPointUid)
        {
            lock (sync)
            {
                info = $"ZenmeNia  instance: {instance}  connection point: {connectionPointUid}  directory: {exeDirectory}";
                Redraw();
            }
        }

        public void LastMainError(FiTRefreshConnectionPointTasksResponse tasks)
        {
            lock (sync)
            {
                lastMain = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} refresh  active: {tasks.IsActive}  recipients: {tasks.FiTRecipientTaskItems?.Length ?? 0}  senders: {tasks.FiTSenderTaskItems?.Length ?? 0}";
                Redraw();
            }
        }

        public void LastMainError(Exception ex)
        {
            lock (sync)
            {
                lastMain = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ex.GetType().Name}: {ex.Message}";
                Redraw();
            }
        }

        public void SetLine(object owner, string line)
        {
            lock (sync)
            {
                lines[owner] = line;
                Redraw();
            }
        }

        public void RemoveLine(object owner)
        {
            lock (sync)
            {
                lines.Remove(owner);
                Redraw();
            }
        }

        void Redraw()
        {
            ShowScreen(new Screen(new[] { info, lastMain }.Concat(lines.Values)), "");
        }

        /// <summary>
        /// Clears the console only when the output is not redirected.
        /// </summary>
        public static void ShowScreen(Screen screen, string message)
        {
            lock (sync)
            {
                if (!Console.IsOutputRedirected)
                    Console.Clear();
                foreach (var line in screen.Lines)
                    Console.WriteLine(line);
                Console.WriteLine(message);
            }
        }
    }
}
