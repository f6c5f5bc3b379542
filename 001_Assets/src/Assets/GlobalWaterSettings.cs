/*
 * Holds a water reflection flag and the Z value of the reflection plane, exposed through plain
 * get/set properties and serialized as an int followed by a float.
 */
using System.IO;

namespace Assets
{
    public class GlobalWaterSettings : MajorAsset
    {
        bool reflection;
        float reflectionPlaneZ;

        public bool Reflection {
            get { return reflection; }
            set { reflection = value; }
        }

        public float ReflectionPlaneZ {
            get { return reflectionPlaneZ; }
            set { reflectionPlaneZ = value; }
        }

        public GlobalWaterSettings() { Default(); }
        public GlobalWaterSettings(BinaryReader br) : base(br)
        {
            // Only 1 reads as true, and saving writes 1 or 0, so any other stored int becomes 0
            // after one read and save.
            reflection = br.ReadInt32() == 1;
            reflectionPlaneZ = br.ReadSingle();

            CheckParsedSize(br);
        }

        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write(reflection ? 1 : 0);
            bw.Write(reflectionPlaneZ);
        }

        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
        }

        public override void Default()
        {
            reflection = false;
            reflectionPlaneZ = 0;
        }
    }
}
