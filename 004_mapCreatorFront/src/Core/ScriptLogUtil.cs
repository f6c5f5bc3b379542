/*
 * Buffers script log text in memory: reset starts a new buffer headed by a millisecond timestamp,
 * log appends lines, and get returns the text so far.
 */
using System;
using System.Linq;
using System.Text;

namespace mapCreatorFront.Core
{
    public class ScriptLogUtil
    {
        public StringBuilder sb = new StringBuilder();
        public void reset()
        {
            sb = new StringBuilder();
            sb.Append(">>>" + System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "\n");
        }
        public void log(params string[] strs)
        {
            // Pieces are joined without separators, so log("a", "b") adds "ab" and a newline.
            sb.Append(string.Concat(strs) + $"\n");
        }
        public string get()
        {
            return sb.ToString();
        }
    }
}
