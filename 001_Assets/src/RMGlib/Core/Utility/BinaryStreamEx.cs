/*
 * Exposes IOUtility's two string writers as BinaryWriter extension methods, so a writer can call
 * them directly; the written format comes from IOUtility.
 */
using System.IO;

namespace RMGlib.Core.Utility
{
    public static class BinaryStreamEx
    {
        static public void WriteAsciiString(this BinaryWriter bw, string str)
        {
            global::Utility.IOUtility.WriteString(bw, str);
        }

        static public void WriteUnicodeString(this BinaryWriter bw, string str)
        {
            global::Utility.IOUtility.WriteStringUnicode(bw, str);
        }
    }
}
