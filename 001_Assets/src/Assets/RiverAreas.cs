/*
 * Reads and writes river areas as a count followed by each area. Register adds only the chunk
 * itself to the container.
 */
using System.IO;

namespace Assets
{
    internal class RiverAreas : MajorAsset
    {
        public RiverArea[] areas;
        public RiverAreas()
        {
            Default();
        }
        public RiverAreas(BinaryReader br) : base(br)
        {
            // The count is read first and sizes the array, then each area is read in turn.
            areas = new RiverArea[br.ReadInt32()];
            for (int i = 0; i < areas.Length; i++)
                areas[i] = new RiverArea(br);
            CheckParsedSize(br);
        }
        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write(areas.Length);
            foreach (var area in areas)
                area.Save(bw);
        }
        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
        }
        public override void Default()
        {
            // A default chunk has no areas and is saved with a count of zero.
            areas = new RiverArea[] { };
        }
    }
}
