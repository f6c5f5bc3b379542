/*
 * Keeps this asset's payload as an opaque byte array: reading copies dataSize bytes and saving
 * writes them back unchanged, with an empty array as the default.
 */
using System.IO;

namespace Assets
{
    class GlobalVersion : MajorAsset
    {
        public byte[] data;

        public GlobalVersion() { Default(); }
        public GlobalVersion(BinaryReader br) : base(br)
        {
            data = br.ReadBytes(dataSize);
        }

        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write(data);
        }

        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
        }

        public override void Default()
        {
            data = new byte[0];
        }
    }
}
