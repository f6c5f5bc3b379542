/*
 * Holds one script argument and reads or writes it in a layout that argumentType chooses.
 */
using System.IO;
using static Utility.IOUtility;
using Utility;
using RMGlib.Core.Utility;

namespace Assets
{
    public class ScriptArgument
    {
        public int argumentType = 0;
        public Vec3D position = new Vec3D(0, 0, 0);
        public int intValue = 0;
        public float floatValue = 0;
        public string stringValue = "";

        public ScriptArgument() { }

        public ScriptArgument(BinaryReader br) {
            // Read as uint and cast to int, so values above int.MaxValue become negative.
            argumentType = (int)br.ReadUInt32();
            // Type 16 reads three floats into position. Every other type reads an int, a float and
            // a string in that order, and unread fields keep their defaults.
            if (argumentType == 16) {
                position = new Vec3D(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            }
            else {
                intValue = br.ReadInt32();
                floatValue = br.ReadSingle();
                stringValue = ReadString(br);
            }
        }

        /// <summary>
        /// Mirrors the constructor: for type 16, intValue, floatValue and stringValue are not
        /// written.
        /// </summary>
        public void Save(BinaryWriter bw) {
            bw.Write(argumentType);
            if (argumentType == 16) {
                bw.Write(position.x);
                bw.Write(position.y);
                bw.Write(position.z);
            }
            else {
                bw.Write(intValue);
                bw.Write(floatValue);
                bw.WriteAsciiString(stringValue);
            }
        }
    }

}
