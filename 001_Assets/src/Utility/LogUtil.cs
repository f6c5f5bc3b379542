using System;

namespace Utility
{
    /// <summary>
    /// Console log. Text given without arguments is written as it is.
    /// </summary>
    public static class LogUtil
    {
        public static void Write(string format, params object[] args)
        {
            Console.Write(args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        public static void WriteLine(string format, params object[] args)
        {
            Console.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
