using System.Linq;

namespace ZenmeNia
{
    static class Program
    {
        /// <summary>
        /// -installcheck and -configcheck run their checks; anything else runs the service loop.
        /// </summary>
        static void Main(string[] args)
        {
            var app = new ZenmeNiaApp();
            if (args.Contains("-installcheck"))
                app.RunInstallCheck();
            else if (args.Contains("-configcheck"))
                app.RunConfigCheck();
            else
                app.Run();
        }
    }
}
