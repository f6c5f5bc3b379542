/*
 * Gives a temporary map path inside the current working directory, computed once when the class
 * initializes.
 */
using System.IO;

namespace RMGlib.Core
{
    public static class GeneralConfig
    {
        public static string tmpMapPath = Path.Combine(Directory.GetCurrentDirectory(), "tmpmap");
    }
}
