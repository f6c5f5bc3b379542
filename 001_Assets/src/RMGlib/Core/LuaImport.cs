/*
 * Holds one static JSON string for the whole process, starting empty.
 */
using System.Runtime.CompilerServices;

namespace RMGlib.Core
{
    public static class LuaImport
    {
        public static string jsonStr = "";
    }

}
