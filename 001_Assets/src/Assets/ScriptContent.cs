/*
 * Stores one condition or action entry: a type, a name packed together with a sub-asset type into
 * one int, an argument list and an enable word. The stream constructor unpacks the name through
 * the container's nameIDs. Register refreshes nameIndex, and SaveData then packs it back into the
 * same int.
 */
using System;
using System.Linq;
using RMGlib.Core.Utility;
using Utility;
using System.IO;
using System.Collections.Generic;
using static Utility.IOUtility;

namespace Assets
{
    public class ScriptContent : MajorAsset
    {
        public int contentType = 0;

        public string contentName;

        public int nameIndex = 0;
        public SubAsset.SubAssetType subAssetType = SubAsset.SubAssetType.stringType;

        private int enable = 1;

        public List<ScriptArgument> arguments = new List<ScriptArgument>();

        public ScriptContent() : base() {

        }
        public ScriptContent(BinaryReader br) : base(br) {
            contentType = br.ReadInt32();
            // The low 8 bits hold the sub-asset type and the rest hold the name index. For
            // example, 0x00000503 gives type 3 and index 5.
            int key = br.ReadInt32();
            subAssetType = (SubAsset.SubAssetType)(key & 0xFF);
            nameIndex = (key >> 8);
            contentName = Asset.assetContainer.nameIDs.First(item => (item.Value == nameIndex)).Key;
            uint argumentCount = br.ReadUInt32();
            for (int i = 0; i < argumentCount; i++) {
                arguments.Add(new ScriptArgument(br));
            }

            // Kept privately and written back unchanged.
            enable = (int)br.ReadUInt32();
        }
        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write(contentType);
            // Packs the int back as type + (nameIndex << 8). Because the type is a byte, this
            // equals OR-ing the two parts.
            bw.Write((byte)subAssetType + (nameIndex << 8));
            bw.Write(arguments.Count);
            foreach(var arg in arguments) {
                arg.Save(bw);
            }
            bw.Write(enable);
        }

        public override void Default()
        {

        }

        /// <summary>
        /// Registers contentName as a string sub-asset and stores the returned index, so SaveData
        /// writes the index the container now holds.
        /// </summary>
        public override void Register(AssetContainer assetContainer) {
            nameIndex = assetContainer.Register(new SubAsset<string>(contentName, "", namedSubAssets));
        }
    }
}
