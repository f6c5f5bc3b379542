/*
 * Reads and writes an array of standing wave areas as an int count followed by each area, starting
 * with an empty array when built without a stream.
 */
using System.IO;
using Utility;

namespace Assets
{
    class StandingWaveAreas : MajorAsset
    {
        public StandingWaveArea[] areas;

        public StandingWaveAreas() : base()
        {
            Default();
        }
        public StandingWaveAreas(BinaryReader br) : base(br)
        {
            // The count sizes the array before any area is read, so it must be the exact number of
            // areas that follow.
            areas = new StandingWaveArea[br.ReadInt32()];
            for (int i = 0; i < areas.Length; i++)
            {
                areas[i] = new StandingWaveArea(br);
            }
            CheckParsedSize(br);
        }
        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write(areas.Length);
            foreach (StandingWaveArea area in areas)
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
            areas = new StandingWaveArea[] { };
        }
    }
}
