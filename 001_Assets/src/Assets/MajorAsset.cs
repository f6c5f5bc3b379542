using System.Collections.Generic;
using System.IO;
using System.Text;
using Utility;

namespace Assets
{
    /// <summary>
    /// A chunk: int32 ID (the name's index in the container's name table), uint16 version, int32
    /// body size, then the body. The class name is the chunk name.
    /// </summary>
    public abstract class MajorAsset : Asset
    {
        /// <summary>
        /// Versions written for chunks made here rather than read from a file. Chunks read from a
        /// file keep their own version.
        /// </summary>
        private static readonly Dictionary<string, ushort> defaultVersions = new Dictionary<string, ushort>
        {
            { "AssetList", 1 }, { "GlobalVersion", 1 }, { "HeightMapData", 6 }, { "BlendTileData", 27 },
            { "WorldInfo", 1 }, { "MPPositionList", 1 }, { "SidesList", 6 }, { "Teams", 1 },
            { "PlayerScriptsList", 1 }, { "ScriptList", 1 }, { "ScriptGroup", 3 }, { "Script", 4 },
            { "OrCondition", 1 }, { "ObjectsList", 3 }, { "Object", 3 }, { "TriggerAreas", 1 }, { "GlobalWaterSettings", 1 },
            { "FogSettings", 1 }, { "MissionObjectives", 1 }, { "StandingWaterAreas", 3 }, { "RiverAreas", 3 },
            { "StandingWaveAreas", 4 }, { "PostEffectsChunk", 1 }, { "CameraAnimationList", 1 }, { "WaypointsList", 1 },
        };

        public int ID { get; set; }
        protected ushort version;
        protected long dataPos;
        protected int dataSize;
        /// <summary>
        /// Raw body bytes of a chunk that is kept unparsed.
        /// </summary>
        protected byte[] rawData;
        /// <summary>
        /// Properties keyed by name.
        /// </summary>
        public Dictionary<string, SubAsset> namedSubAssets = new Dictionary<string, SubAsset>();

        /// <summary>
        /// A new chunk registers its class name at once, because Map.Save writes the name table
        /// before any chunk.
        /// </summary>
        protected MajorAsset()
        {
            version = defaultVersions.TryGetValue(GetType().Name, out var v) ? v : (ushort)1;
            if (assetContainer != null)
                RegisterSelf(assetContainer);
        }

        /// <summary>
        /// Reads the header and leaves the stream at the start of the body. The ID is kept as read.
        /// </summary>
        protected MajorAsset(BinaryReader br)
        {
            ID = br.ReadInt32();
            version = br.ReadUInt16();
            dataSize = br.ReadInt32();
            dataPos = br.BaseStream.Position;
            assetContainer?.nameIDs.addIfAbsent(GetType().Name, assetContainer.nameIDs.Count + 1);
        }

        public long DataEnd => dataPos + dataSize;

        protected abstract void SaveData(BinaryWriter bw);

        public abstract void Register(AssetContainer assetContainer);

        public abstract void Default();

        /// <summary>
        /// The size of the body as SaveData writes it.
        /// </summary>
        public virtual int CalculateDataSize()
        {
            using (var body = new MemoryStream())
            using (var bodyWriter = new BinaryWriter(body, Encoding.UTF8))
            {
                SaveData(bodyWriter);
                bodyWriter.Flush();
                return (int)body.Length;
            }
        }

        /// <summary>
        /// Writes the header and the body; the body is written first to a buffer to measure it,
        /// nested chunks included.
        /// </summary>
        public void Save(BinaryWriter bw)
        {
            using (var body = new MemoryStream())
            using (var bodyWriter = new BinaryWriter(body, Encoding.UTF8))
            {
                SaveData(bodyWriter);
                bodyWriter.Flush();
                bw.Write(ID);
                bw.Write(version);
                bw.Write((int)body.Length);
                bw.Write(body.GetBuffer(), 0, (int)body.Length);
            }
        }

        /// <summary>
        /// Adds the class name to the table if absent (ID = position) and takes its ID.
        /// </summary>
        protected void RegisterSelf(AssetContainer assetContainer)
        {
            string name = GetType().Name;
            assetContainer.nameIDs.addIfAbsent(name, assetContainer.nameIDs.Count + 1);
            ID = assetContainer.nameIDs[name];
        }

        /// <summary>
        /// Logs when parsing did not end where the header's size says.
        /// </summary>
        protected void CheckParsedSize(BinaryReader br)
        {
            long parsed = br.BaseStream.Position - dataPos;
            if (parsed != dataSize)
                LogUtil.WriteLine("!\t Asset: {0} parsed {1} bytes, expected {2}", GetType().Name, parsed, dataSize);
        }
    }
}
