using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZenmeNia
{
    /// <summary>
    /// The lines of a text screen.
    /// </summary>
    public class Screen
    {
        public readonly string[] Lines;

        public Screen(IEnumerable<string> lines)
        {
            Lines = lines.ToArray();
        }

        /// <summary>
        /// An empty file gives null.
        /// </summary>
        public static Screen LoadFromFile(string path)
        {
            var lines = File.ReadAllLines(path);
            return lines.Length == 0 ? null : new Screen(lines);
        }
    }
}
