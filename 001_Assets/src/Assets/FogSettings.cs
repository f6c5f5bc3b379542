/*
 * Stores a fog on/off flag, a start and end distance and an RGB colour, read and written as one
 * int followed by five floats in this order.
 */
using System.IO;

namespace Assets
{
    class FogSettings : MajorAsset
    {
        public bool enabled;
        public float start;
        public float end;
        public float r, g, b;

        public FogSettings() { Default(); }
        public FogSettings(BinaryReader br) : base(br)
        {
            // Only the value 1 counts as enabled; any other int reads as false, and saving writes
            // back 1 or 0.
            enabled = br.ReadInt32() == 1;
            start = br.ReadSingle();
            end = br.ReadSingle();

            r = br.ReadSingle();
            g = br.ReadSingle();
            b = br.ReadSingle();

            CheckParsedSize(br);
        }

        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write(enabled ? 1 : 0);
            bw.Write(start);
            bw.Write(end);

            bw.Write(r);
            bw.Write(g);
            bw.Write(b);
        }

        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
        }

        public override void Default()
        {
            enabled = true;
            start = 0;
            end = 20;
            r = g = b = 0.5f;
        }
    }
}
