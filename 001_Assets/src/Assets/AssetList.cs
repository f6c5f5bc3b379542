/*
 * Holds a major asset made of (type, id) pairs: reading takes a count and then that many
 * eight-byte blocks, and saving writes the count and blocks back in the same order. A second list
 * mirrors the block ids, so lookups and additions can check whether an id is already present. New
 * ids from addInstanceIdIfAbsent get one fixed type value, while Default seeds three blocks that
 * share a different type value.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Assets
{
    public class AssetList : MajorAsset
    {
        public List<AssetBlock> assets = new List<AssetBlock>();
        /// <summary>
        /// Default, the reading constructor and addInstanceIdIfAbsent fill this list, so ids loaded
        /// from a file are seen by containInstanceId.
        /// </summary>
        List<uint> instanceIdSet = new List<uint>();

        public AssetList() { Default(); }
        public AssetList(BinaryReader br) : base(br)
        {
            // The count is a signed int, so a zero or negative value leaves the list empty because
            // the loop body never runs.
            int assetNumber = br.ReadInt32();

            for(int i = 0; i < assetNumber; i++)
            {
                assets.Add(new AssetBlock(br));
                // Takes the id from the block just added, which keeps instanceIdSet in step with
                // assets entry for entry.
                instanceIdSet.Add(assets[^1].id);
            }

            CheckParsedSize(br);
        }

        protected override void SaveData(BinaryWriter bw)
        {
            // Writing the count before the blocks matches the layout that the reading constructor
            // expects.
            bw.Write(assets.Count);
            foreach(AssetBlock ab in assets)
            {
                ab.Save(bw);
            }
        }

        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
        }

        public override void Default()
        {
            assets.Add(new AssetBlock(0x21E727DA, 0x338DC5C2));
            assets.Add(new AssetBlock(0x21E727DA, 0x8387F17C));
            assets.Add(new AssetBlock(0x21E727DA, 0xA5DC3710));
            instanceIdSet.Add(0x338DC5C2);
            instanceIdSet.Add(0x8387F17C);
            instanceIdSet.Add(0xA5DC3710);
        }

        public void addInstanceIdIfAbsent(uint id){
            // Contains scans the list linearly, so each call takes time in proportion to the
            // number of ids; an id already present adds nothing.
            if (!instanceIdSet.Contains(id)){
                instanceIdSet.Add(id);
                assets.Add(new AssetBlock(0x942FFF2D, id));
            }
        }

        public bool containInstanceId(uint id){
            return instanceIdSet.Contains(id);
        }

        public class AssetBlock
        {
            uint type;
            internal uint id;

            public AssetBlock(uint Type, uint Id) { type = Type; id = Id; }
            public AssetBlock(BinaryReader br)
            {
                type = br.ReadUInt32();
                id = br.ReadUInt32();
            }

            public void Save(BinaryWriter bw)
            {
                bw.Write(type);
                bw.Write(id);
            }

            public override string ToString()
            {
                return $"0x{type:X8}, 0x{id:X8}";
            }
        }
    }
}
