/*
 * Reads and writes the list of trigger areas, each a named, numbered polygon of 2D points, stored
 * as a count followed by the areas in order. A new TriggerAreas starts with an empty list, since
 * Default adds nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Utility;

namespace Assets
{
    public class TriggerArea
    {
        public static int count = 0;
        public string name;
        public int id;
        public Vec2D[] points;
        public TriggerArea()
        {

        }
        /// <summary>
        /// Layout: the name string, a 16-bit reserved value expected to be 0, the id, a point
        /// count, the points, then a 32-bit trailer expected to be 0. A nonzero reserved value or
        /// trailer is only logged, and reading continues.
        /// </summary>
        public TriggerArea(BinaryReader br)
        {
            name = IOUtility.ReadString(br);
            short reserved = br.ReadInt16();
            if (reserved != 0)
                LogUtil.WriteLine("!\t Asset: TriggerArea expected short 0");
            id = br.ReadInt32();
            points = new Vec2D[br.ReadInt32()];
            for (int j = 0; j < points.Length; j++)
            {
                points[j] = new Vec2D(br);
            }
            int trailer = br.ReadInt32();
            if (trailer != 0)
                LogUtil.WriteLine("!\t Asset: TriggerArea expected int 0");
        }
        public void Save(BinaryWriter bw)
        {
            IOUtility.WriteString(bw, name);
            // Save writes zero for both reserved fields whatever was read, so a nonzero value
            // logged at load is not written back.
            bw.Write((short)0);
            bw.Write(id);
            bw.Write(points.Length);
            foreach (var item in points)
            {
                item.Save(bw);
            }
            bw.Write(0);

        }
    }
    public class TriggerAreas : MajorAsset
    {
        public List<TriggerArea> areas = new List<TriggerArea>();
        public TriggerAreas()
        {
            Default();
        }
        public TriggerAreas(BinaryReader br) : base(br)
        {
            var n = br.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                areas.Add(new TriggerArea(br));
            }
            CheckParsedSize(br);
        }
        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write(areas.Count);
            foreach (var item in areas)
            {
                item.Save(bw);
            }
        }

        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
        }

        public override void Default()
        {

        }

    }
}
