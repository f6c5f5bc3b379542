using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utility;

namespace Assets
{
    /// <summary>
    /// A named property. In files a property list is a uint16 count, then per property an int32
    /// key (type in the low byte, the name's index in the name table above it) and the value:
    /// bool as a byte, int32, float, or a string (ASCII form or Unicode form).
    /// </summary>
    public abstract class SubAsset : Asset
    {
        public enum SubAssetType : byte
        {
            boolType = 0,
            intType = 1,
            floatType = 2,
            stringType = 3,
            unicodeStringType = 4,
        }

        public string name;
        public SubAssetType type;

        public abstract object Value { get; }

        protected abstract void SaveValue(BinaryWriter bw);

        public void Save(BinaryWriter bw)
        {
            bw.Write((int)type | (assetContainer.nameIDs[name] << 8));
            SaveValue(bw);
        }

        /// <summary>
        /// Reads a property list into the collection.
        /// </summary>
        public static void ReadList(BinaryReader br, Dictionary<string, SubAsset> collection)
        {
            int count = br.ReadUInt16();
            for (int i = 0; i < count; i++)
            {
                int key = br.ReadInt32();
                int nameIndex = key >> 8;
                string name = assetContainer.nameIDs.First(item => item.Value == nameIndex).Key;
                switch ((SubAssetType)(key & 0xFF))
                {
                    case SubAssetType.boolType:
                        new SubAsset<bool>(name, br.ReadByte() != 0, collection);
                        break;
                    case SubAssetType.intType:
                        new SubAsset<int>(name, br.ReadInt32(), collection);
                        break;
                    case SubAssetType.floatType:
                        new SubAsset<float>(name, br.ReadSingle(), collection);
                        break;
                    case SubAssetType.stringType:
                        new SubAsset<string>(name, IOUtility.ReadString(br), collection);
                        break;
                    case SubAssetType.unicodeStringType:
                        new SubAsset<string>(name, IOUtility.ReadStringUnicode(br), collection).type = SubAssetType.unicodeStringType;
                        break;
                    default:
                        throw new Exception("unknown property type " + (key & 0xFF) + " of " + name);
                }
            }
        }

        public static void SaveList(BinaryWriter bw, Dictionary<string, SubAsset> collection)
        {
            bw.Write((ushort)collection.Count);
            foreach (var subAsset in collection.Values)
                subAsset.Save(bw);
        }

        public static void RegisterList(AssetContainer assetContainer, Dictionary<string, SubAsset> collection)
        {
            foreach (var subAsset in collection.Values)
                assetContainer.Register(subAsset);
        }
    }

    /// <summary>
    /// A property holding data of type T (bool, int or an enum, float, string). It puts itself into
    /// the collection under its name, replacing a property of the same name, and registers the name.
    /// </summary>
    public class SubAsset<T> : SubAsset
    {
        public T data;

        public SubAsset(string name, T data, Dictionary<string, SubAsset> collection)
        {
            this.name = name;
            this.data = data;
            if (data is bool)
                type = SubAssetType.boolType;
            else if (data is float)
                type = SubAssetType.floatType;
            else if (typeof(T) == typeof(string))
                type = SubAssetType.stringType;
            else
                type = SubAssetType.intType;
            if (collection != null)
                collection[name] = this;
            assetContainer?.Register(this);
        }

        public override object Value => data;

        protected override void SaveValue(BinaryWriter bw)
        {
            switch (type)
            {
                case SubAssetType.boolType:
                    bw.Write((byte)(Convert.ToBoolean(data) ? 1 : 0));
                    break;
                case SubAssetType.intType:
                    bw.Write(Convert.ToInt32(data));
                    break;
                case SubAssetType.floatType:
                    bw.Write(Convert.ToSingle(data));
                    break;
                case SubAssetType.stringType:
                    IOUtility.WriteString(bw, data as string);
                    break;
                case SubAssetType.unicodeStringType:
                    IOUtility.WriteStringUnicode(bw, data as string);
                    break;
            }
        }
    }

    public static class SubAssetExtension
    {
        public static int toInt(this bool value)
        {
            return value ? 1 : 0;
        }

        /// <summary>
        /// Adds the pair only when the key is not there yet.
        /// </summary>
        public static void addIfAbsent(this OrderedDictionary<string, int> dictionary, string key, int value)
        {
            if (!dictionary.ContainsKey(key))
                dictionary.Add(key, value);
        }
    }
}
