using System.IO;

namespace Assets
{
    /// <summary>
    /// Multiplayer start position settings. The body is kept as raw bytes and written back as is;
    /// a new map has an empty body.
    /// </summary>
    public class MPPositionList : MajorAsset
    {
        public byte[] data;

        public MPPositionList()
        {
            Default();
        }

        public MPPositionList(BinaryReader br) : base(br)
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
