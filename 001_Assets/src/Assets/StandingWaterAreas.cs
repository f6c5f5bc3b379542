/*
 * Stores an array of standing water areas as an int count followed by each area. A new instance
 * starts with an empty array. AddStandingWaterArea grows the array by one with Array.Resize, which
 * copies the existing elements on every call.
 */
using System.IO;
using Utility;

namespace Assets
{
    public class StandingWaterAreas : MajorAsset
    {
        public StandingWaterArea[] areas;

        public StandingWaterAreas() : base()
        {
            Default();
        }
        public StandingWaterAreas(BinaryReader br) : base(br)
        {
            // The count sizes the array before any area is read. A negative count makes the
            // allocation throw OverflowException.
            areas = new StandingWaterArea[br.ReadInt32()];
            for (int i = 0; i < areas.Length; i++)
            {
                areas[i] = new StandingWaterArea(br);
            }
            CheckParsedSize(br);
        }
        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write(areas.Length);
            foreach (StandingWaterArea area in areas)
            {
                area.Save(bw);
            }
        }

        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
        }

        public override void Default()
        {
            areas = new StandingWaterArea[] { };
        }

        /// <summary>
        /// For example, with 2 areas, Resize makes the length 3 and the new area goes at index 2.
        /// </summary>
        public void AddStandingWaterArea(int height, params Vec2D[] points) {
            System.Array.Resize(ref areas, areas.Length + 1);
            areas[areas.Length - 1] = new StandingWaterArea(height, points);
        }

        public override int CalculateDataSize()
        {
            return 0;
        }
    }
}
