/*
 * Holds one map, built either by reading a stream or from default chunks, and gives typed access
 * to its chunks. Both constructors first set the static Asset.assetContainer, because chunk
 * constructors use it: they add names to this table, and HeightMapData copies the map size here.
 * When reading, the name table comes first. Each chunk's ID is then peeked and turned back into
 * its name, which picks a parser or keeps the bytes unparsed. Only after every chunk exists does
 * each one Register itself, and then the typed views are refreshed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RMGlib;

namespace Assets
{
    /// <summary>
    /// One map: the name table and the chunks in file order, with typed views of the chunks the
    /// code works on (null when the chunk is absent or kept unparsed).
    /// </summary>
    public class AssetContainer
    {
        /// <summary>
        /// Chunk classes by chunk name. Any other chunk is kept as UnknownMajorAsset.
        /// </summary>
        private static readonly Dictionary<string, Func<BinaryReader, MajorAsset>> chunkReaders = new Dictionary<string, Func<BinaryReader, MajorAsset>>
        {
            { nameof(AssetList), br => new AssetList(br) },
            { nameof(GlobalVersion), br => new GlobalVersion(br) },
            { nameof(HeightMapData), br => new HeightMapData(br) },
            { nameof(BlendTileData), br => new BlendTileData(br) },
            { nameof(WorldInfo), br => new WorldInfo(br) },
            { nameof(MPPositionList), br => new MPPositionList(br) },
            { nameof(SidesList), br => new SidesList(br) },
            { nameof(Teams), br => new Teams(br) },
            { nameof(PlayerScriptsList), br => new PlayerScriptsList(br) },
            { nameof(ObjectsList), br => new ObjectsList(br) },
            { nameof(TriggerAreas), br => new TriggerAreas(br) },
            { nameof(GlobalWaterSettings), br => new GlobalWaterSettings(br) },
            { nameof(FogSettings), br => new FogSettings(br) },
            { nameof(MissionObjectives), br => new MissionObjectives(br) },
            { nameof(StandingWaterAreas), br => new StandingWaterAreas(br) },
            { nameof(RiverAreas), br => new RiverAreas(br) },
            { nameof(StandingWaveAreas), br => new StandingWaveAreas(br) },
            { nameof(PostEffectsChunk), br => new PostEffectsChunk(br) },
            { nameof(CameraAnimationList), br => new CameraAnimationList(br) },
            { nameof(WaypointsList), br => new WaypointsList(br) },
        };

        /// <summary>
        /// Name → ID, in ID order; each ID is the name's 1-based position.
        /// </summary>
        public OrderedDictionary<string, int> nameIDs = new OrderedDictionary<string, int>();
        /// <summary>
        /// Keyed by chunk class name. When reading, a chunk whose name repeats replaces the earlier
        /// one; in the size constructor, Add throws on a repeat instead.
        /// </summary>
        public Dictionary<string, MajorAsset> majorAssets = new Dictionary<string, MajorAsset>();

        /// <summary>
        /// Set by the size constructor, or while reading by HeightMapData's constructor through
        /// Asset.assetContainer; they stay 0 when that chunk is absent or kept unparsed.
        /// </summary>
        public int mapWidth;
        public int mapHeight;
        public int borderWidth;

        public HeightMapData heightMap;
        public BlendTileData blendTile;
        public WorldInfo worldInfo;
        public ObjectsList objectList;
        public MPPositionList mpPositionList;
        public SidesList sidesList;
        public PlayerScriptsList playerScriptsList;
        public Teams teams;
        public TriggerAreas triggerAreas;
        public WaypointsList waypointsList;
        public GlobalWaterSettings globalWaterSettings;
        public StandingWaterAreas standingWaterAreas;
        public PostEffectsChunk postEffectsChunk;
        public MissionObjectives missionObjectives;

        /// <summary>
        /// Reads the name table (int32 count, then name and int32 ID per entry) and the chunks up
        /// to the end of the stream. With ParseConfig.partialParse only the chunks named in
        /// ParseConfig.parseAssetNames are parsed.
        /// </summary>
        public AssetContainer(BinaryReader br)
        {
            // Must come before any chunk is read, since MajorAsset(BinaryReader) adds its class
            // name to this container's nameIDs.
            Asset.assetContainer = this;

            int count = br.ReadInt32();
            var names = new List<KeyValuePair<string, int>>();
            for (int i = 0; i < count; i++)
            {
                string name = br.ReadString();
                names.Add(new KeyValuePair<string, int>(name, br.ReadInt32()));
            }
            // Inserting in ID order makes table position follow ID; read pairs ("B",2),("A",1) go
            // in as A then B. Later additions take Count + 1, which stays equal to the position
            // only while the read IDs run 1..n without gaps.
            foreach (var pair in names.OrderBy(pair => pair.Value))
                nameIDs.Add(pair.Key, pair.Value);

            while (br.BaseStream.Position < br.BaseStream.Length)
            {
                // The ID is peeked and the stream stepped back 4 bytes, so the chunk constructor
                // reads the whole header itself.
                int id = br.ReadInt32();
                br.BaseStream.Position -= 4;
                // First throws if no name in the table has this ID.
                string name = nameIDs.First(item => item.Value == id).Key;
                MajorAsset asset;
                // A chunk with no reader, or one left out under partial parsing, is kept as
                // UnknownMajorAsset.
                if (chunkReaders.TryGetValue(name, out var reader) && (!ParseConfig.partialParse || ParseConfig.parseAssetNames.Contains(name)))
                    asset = reader(br);
                else
                    asset = new UnknownMajorAsset(br);
                // Seeking to the end given by the header's size puts the next read at the next
                // chunk, even when a parser read more or fewer bytes than that.
                br.BaseStream.Position = asset.DataEnd;
                majorAssets[name] = asset;
            }

            // Registration runs after all chunks exist, so names first met here are appended after
            // those read from the table.
            foreach (var asset in majorAssets.Values)
                asset.Register(this);
            // Views are null for chunks that are absent or kept as UnknownMajorAsset, because the
            // as cast fails.
            UpdateViews();
        }

        /// <summary>
        /// A new map of width x height cells (border included in both) with the default chunks.
        /// </summary>
        public AssetContainer(int width, int height, int border)
        {
            // Set before the Add calls so each MajorAsset constructor registers its class name as
            // it is built. The list order below therefore sets the IDs: AssetList gets 1,
            // GlobalVersion 2, and so on.
            Asset.assetContainer = this;
            mapWidth = width;
            mapHeight = height;
            borderWidth = border;

            Add(new AssetList());
            Add(new GlobalVersion());
            Add(new HeightMapData(width, height, border));
            Add(new BlendTileData(width, height));
            Add(new WorldInfo());
            Add(new MPPositionList());
            Add(new SidesList());
            Add(new Teams());
            Add(new PlayerScriptsList());
            Add(new ObjectsList());
            Add(new TriggerAreas());
            Add(new GlobalWaterSettings());
            Add(new FogSettings());
            Add(new MissionObjectives());
            Add(new StandingWaterAreas());
            Add(new RiverAreas());
            Add(new StandingWaveAreas());
            Add(new PostEffectsChunk());
            Add(new CameraAnimationList());
            Add(new WaypointsList());

            foreach (var asset in majorAssets.Values)
                asset.Register(this);
            UpdateViews();
        }

        private void Add(MajorAsset asset)
        {
            // Dictionary.Add throws if a chunk of the same class is added twice.
            majorAssets.Add(asset.GetType().Name, asset);
        }

        private void UpdateViews()
        {
            heightMap = View<HeightMapData>();
            blendTile = View<BlendTileData>();
            worldInfo = View<WorldInfo>();
            objectList = View<ObjectsList>();
            mpPositionList = View<MPPositionList>();
            sidesList = View<SidesList>();
            playerScriptsList = View<PlayerScriptsList>();
            teams = View<Teams>();
            triggerAreas = View<TriggerAreas>();
            waypointsList = View<WaypointsList>();
            globalWaterSettings = View<GlobalWaterSettings>();
            standingWaterAreas = View<StandingWaterAreas>();
            postEffectsChunk = View<PostEffectsChunk>();
            missionObjectives = View<MissionObjectives>();
        }

        private T View<T>() where T : MajorAsset
        {
            // Null when the name is absent or the stored chunk is not a T.
            return majorAssets.TryGetValue(typeof(T).Name, out var asset) ? asset as T : null;
        }

        /// <summary>
        /// Registers the property's name if absent and returns its ID.
        /// </summary>
        public int Register(SubAsset subAsset)
        {
            // A new name gets Count + 1, so with 5 names "foo" becomes 6; a name already present
            // keeps its ID.
            nameIDs.addIfAbsent(subAsset.name, nameIDs.Count + 1);
            return nameIDs[subAsset.name];
        }
    }
}
