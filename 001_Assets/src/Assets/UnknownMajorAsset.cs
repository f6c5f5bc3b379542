/*
 * Keeps an asset of unrecognized type as raw bytes, so SaveData writes back exactly the dataSize
 * bytes that were read; it registers nothing.
 */
using System.IO;

namespace Assets
{
    public class UnknownMajorAsset : MajorAsset
    {
        public UnknownMajorAsset(BinaryReader br) : base(br)
        {
            rawData = br.ReadBytes(dataSize);
            Asset.assetContainer.nameIDs.Remove("UnknownMajorAsset");
        }

        public override void Register(AssetContainer assetContainer)
        {

        }

        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write(rawData);
        }

        public override void Default()
        {
        }
    }
}
