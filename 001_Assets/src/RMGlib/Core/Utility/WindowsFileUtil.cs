using System.Collections.Generic;
using System.Linq;

namespace RMGlib.Core.Utility
{
    /// <summary>
    /// The file name rules of Windows, where the game reads its maps, whatever system builds them.
    /// </summary>
    public static class WindowsFileUtil
    {
        public static readonly char[] forbiddenChars = new char[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }
            .Concat(Enumerable.Range(0, 32).Select(c => (char)c)).ToArray();

        /// <summary>
        /// Upper case, as callers compare them with the upper-cased name.
        /// </summary>
        public static readonly IEnumerable<string> forbiddenNames = new string[] { "CON", "PRN", "AUX", "NUL" }
            .Concat(Enumerable.Range(1, 9).Select(i => "COM" + i))
            .Concat(Enumerable.Range(1, 9).Select(i => "LPT" + i)).ToArray();
    }
}
