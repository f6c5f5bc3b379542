using System;
using System.IO;
using System.Text;
using Compress;

namespace Utility
{
    /// <summary>
    /// String and compression helpers for the map file format, and the game's maps folder.
    /// </summary>
    public static class IOUtility
    {
        /// <summary>
        /// The game's maps folder: "Red Alert 3\Maps" under the user's application data. Maps live
        /// in RA3MapFolder/&lt;name&gt;/&lt;name&gt;.map. Settable.
        /// </summary>
        public static string RA3MapFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Red Alert 3", "Maps");

        /// <summary>
        /// A uint16 byte count followed by the bytes.
        /// </summary>
        public static string ReadString(BinaryReader br)
        {
            ushort length = br.ReadUInt16();
            return Encoding.UTF8.GetString(br.ReadBytes(length));
        }

        public static void WriteString(BinaryWriter bw, string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str ?? "");
            bw.Write((ushort)bytes.Length);
            bw.Write(bytes);
        }

        /// <summary>
        /// A uint16 character count followed by UTF-16LE characters.
        /// </summary>
        public static string ReadStringUnicode(BinaryReader br)
        {
            ushort length = br.ReadUInt16();
            return Encoding.Unicode.GetString(br.ReadBytes(length * 2));
        }

        public static void WriteStringUnicode(BinaryWriter bw, string str)
        {
            str = str ?? "";
            bw.Write((ushort)str.Length);
            bw.Write(Encoding.Unicode.GetBytes(str));
        }

        /// <summary>
        /// Reads a RefPack stream from the current position of src to its end and writes the
        /// decompressed bytes to dst.
        /// </summary>
        public static void DecompressData(BinaryReader src, BinaryWriter dst)
        {
            byte[] compressed = src.ReadBytes((int)(src.BaseStream.Length - src.BaseStream.Position));
            dst.Write(RefpackHelper.RefPackDecompress(compressed));
            dst.Flush();
        }
    }
}
