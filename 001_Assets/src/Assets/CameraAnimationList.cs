/*
 * Handles camera animation data without decoding it: reading keeps only the leading count and
 * skips the rest, while saving writes just that count.
 */
using System.IO;
using Utility;

namespace Assets
{
    class CameraAnimationList : MajorAsset
    {
        int count;

        public CameraAnimationList() { Default(); }

        public CameraAnimationList(BinaryReader br) : base(br)
        {
            count = br.ReadInt32();

            // The count's four bytes are already consumed, so skipping dataSize minus four reaches
            // the end of this asset's data.
            br.BaseStream.Position += dataSize - 4;
            LogUtil.WriteLine("!\t Asset: CameraAnimationList not implemented, skipping data");

            CheckParsedSize(br);
        }

        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write(count);
            LogUtil.WriteLine("!\t Asset: CameraAnimationList not implemented, writing blank data");
        }

        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
        }

        public override void Default()
        {
            count = 0;
        }
    }
}
