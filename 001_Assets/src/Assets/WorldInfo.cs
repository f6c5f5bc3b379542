/*
 * Keeps the map-wide properties in the inherited property dictionary and exposes three of them as
 * typed properties. A new instance fills them with defaults; a read one takes whatever the stream
 * held.
 */
using System.IO;

namespace Assets
{
    /// <summary>
    /// Map-wide properties; the body is one property list.
    /// </summary>
    public class WorldInfo : MajorAsset
    {
        public WorldInfo()
        {
            Default();
        }

        public WorldInfo(BinaryReader br) : base(br)
        {
            SubAsset.ReadList(br, namedSubAssets);
            CheckParsedSize(br);
        }

        public string MapName
        {
            // Throws KeyNotFoundException when the property list has no mapName entry, as the
            // other getters do for their own keys.
            get => (namedSubAssets["mapName"] as SubAsset<string>).data;
            // Each set builds a new property that replaces the old one under the same key; the map
            // name is marked for the Unicode string form.
            set => new SubAsset<string>("mapName", value, namedSubAssets).type = SubAsset.SubAssetType.unicodeStringType;
        }

        public float CameraGroundMinHeight
        {
            get => (namedSubAssets["cameraGroundMinHeight"] as SubAsset<float>).data;
            set => new SubAsset<float>("cameraGroundMinHeight", value, namedSubAssets);
        }

        public float CameraGroundMaxHeight
        {
            get => (namedSubAssets["cameraGroundMaxHeight"] as SubAsset<float>).data;
            set => new SubAsset<float>("cameraGroundMaxHeight", value, namedSubAssets);
        }

        protected override void SaveData(BinaryWriter bw)
        {
            SubAsset.SaveList(bw, namedSubAssets);
        }

        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
            SubAsset.RegisterList(assetContainer, namedSubAssets);
        }

        public override void Default()
        {
            MapName = "";
            CameraGroundMinHeight = 0;
            CameraGroundMaxHeight = 0;
        }
    }
}
