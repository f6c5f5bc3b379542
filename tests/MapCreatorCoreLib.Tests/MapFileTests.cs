/*
 * Round-trips maps through RA3Map.Map, saving them into a per-instance temporary folder, loading
 * them back and comparing chunks, names and values. chunkBodies unpacks a saved file into raw
 * chunk bytes by name, so two saves can be compared byte for byte; the partial-parse test relies
 * on it to show untouched chunks keep their bytes. ParseConfig.partialParse is static, so it is
 * reset in the constructor and in Dispose, and the MapState collection keeps tests that share that
 * state from running side by side. The last test exercises RefPack compression on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assets;
using Compress;
using RA3Map;
using RMGlib;
using Utility;
using Xunit;

namespace MapCreatorCoreLib.Tests
{
    /// <summary>
    /// Issue 3: loading and saving map files through RA3Map.Map.
    /// </summary>
    [Collection("MapState")]
    public class MapFileTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test saves into its own folder and Dispose
        /// removes it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "mapfile_" + Guid.NewGuid().ToString("N"));

        public MapFileTests()
        {
            // Reset before each test in case an earlier one left partial parsing on.
            ParseConfig.partialParse = false;
        }

        public void Dispose()
        {
            ParseConfig.partialParse = false;
            // A test may fail before anything is saved, so the folder can be missing.
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        /// <summary>
        /// A new 40 x 30 map with heights, textures, a blend, objects, a team, water, bloom and an objective.
        /// </summary>
        private static Map sampleMap()
        {
            var map = new Map() { mapWidth = 40, mapHeight = 30 };
            map.create();
            var container = map.assetContainer;
            // Heights rise 2 per column and 0.5 per row, e.g. (3, 4) gets 100 + 6 + 2 = 108, so no
            // two cells along a row match and a swapped axis would fail the comparison after
            // loading.
            for (int x = 0; x < 40; x++)
                for (int y = 0; y < 30; y++)
                    container.heightMap.elevations[x, y] = 100 + x * 2 + y * 0.5f;
            container.blendTile.AddTexture("Grass_Hawaii02");
            // Index 1 is the texture just added, after the default at 0; the load check resolves
            // (3, 4) back to Grass_Hawaii02.
            container.blendTile.tiles[3, 4] = container.blendTile.GetTile(3, 4, 1);
            // After loading this blend is found as blendInfo[blends[4, 4] - 1], so the blends grid
            // stores entries one-based, with 0 free for no blend.
            container.blendTile.AddBlend(4, 4, 1, BlendDirection.Left);
            container.blendTile.passability[5, 5] = Passability.Impassable;
            container.objectList.AddOreNode(new Vec3D(100, 120, 0), 45);
            container.objectList.AddPlayerStart(new Vec3D(50, 60, 0), 1);
            container.teams.AddTeam("attackers", "Player_1");
            // Teams are keyed by owner and name; after loading the key reads Player_1/attackers
            // and unit type 1 appears as teamUnitType1.
            container.teams.getTeam("attackers", "Player_1")._addType(1, 3, "SovietConscript");
            // Mixed Chinese and Latin text checks that non-ASCII names survive the save.
            container.worldInfo.MapName = "地图 map";
            container.standingWaterAreas.AddStandingWaterArea(110, new Vec2D(0, 0), new Vec2D(0, 300), new Vec2D(400, 300));
            container.postEffectsChunk.setBloom(0.25f);
            container.missionObjectives.addMissionObjective("obj1", "Hold", "Hold the hill", MissionObjective.ObjectiveType.Protect, true);
            return map;
        }

        private Map load(string path)
        {
            var map = new Map();
            map.Load(path);
            return map;
        }

        /// <summary>
        /// Save puts each map in a folder of its own name, e.g. root/sample/sample.map.
        /// </summary>
        private string mapFile(string folder, string name) => Path.Combine(folder, name, name + ".map");

        /// <summary>
        /// The chunk bodies of a saved (compressed) map, by chunk name.
        /// </summary>
        private static Dictionary<string, byte[]> chunkBodies(string path)
        {
            // The first 8 bytes are the header word and the unpacked length, as
            // RefPackRoundTripsRepeatsAndNoise checks; the RefPack stream starts after them.
            byte[] data = RefpackHelper.RefPackDecompress(File.ReadAllBytes(path)[8..]);
            using var br = new BinaryReader(new MemoryStream(data));
            // The leading word of the plain form is skipped.
            br.ReadUInt32();
            // The name table follows: a count, then for each entry a string and the numeric id
            // that chunks refer to.
            var names = new Dictionary<int, string>();
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string name = br.ReadString();
                names[br.ReadInt32()] = name;
            }
            var bodies = new Dictionary<string, byte[]>();
            // Each chunk is an id, a 16-bit value that is skipped, a length and that many body
            // bytes, read until the stream ends; bodies are keyed by name so saves compare chunk
            // by chunk.
            while (br.BaseStream.Position < br.BaseStream.Length)
            {
                string name = names[br.ReadInt32()];
                br.ReadUInt16();
                bodies[name] = br.ReadBytes(br.ReadInt32());
            }
            return bodies;
        }

        [Fact]
        public void SavedMapLoadsBackWithSameChunksNamesAndValues()
        {
            var original = sampleMap();
            original.Save("sample", true, root);

            Assert.True(File.Exists(Path.Combine(root, "sample", "sample_art.tga")));
            Assert.True(File.Exists(Path.Combine(root, "sample", "sample_withObj.tga")));
            Assert.Equal(0x00524145u, BitConverter.ToUInt32(File.ReadAllBytes(mapFile(root, "sample")), 0));
            // Captured before loading so the comparison is against what this save wrote, in order.
            var names = original.assetContainer.nameIDs.ToList();
            var chunks = original.assetContainer.majorAssets.Keys.ToList();

            var loaded = load(mapFile(root, "sample")).assetContainer;

            Assert.Equal(chunks, loaded.majorAssets.Keys.ToList());
            // Loading may add names after the saved ones, so only the first names.Count keys are
            // compared; the ids must still run 1, 2, 3 and so on without gaps.
            Assert.Equal(names.Select(n => n.Key), loaded.nameIDs.Keys.Take(names.Count));
            Assert.Equal(Enumerable.Range(1, loaded.nameIDs.Count), loaded.nameIDs.Values);
            Assert.Equal((40, 30), (loaded.mapWidth, loaded.mapHeight));
            Assert.Equal(original.assetContainer.heightMap.elevations, loaded.heightMap.elevations);
            Assert.Equal("Grass_Hawaii02", loaded.blendTile.textures[loaded.blendTile.GetTexture(3, 4)].name);
            Assert.Equal(BlendDirection.Left, loaded.blendTile.blendInfo[loaded.blendTile.blends[4, 4] - 1].direction);
            Assert.Equal(Passability.Impassable, loaded.blendTile.passability[5, 5]);
            var ore = loaded.objectList.objectList.Single(o => o.typeName == "OreNode");
            Assert.Equal((100f, 120f, 45f), (ore.position.x, ore.position.y, (float)Math.Round(ore.angle, 3)));
            // The ore node was added without an owner and loads with the neutral player's team.
            Assert.Equal("PlyrNeutral/teamPlyrNeutral", ore.originalOwner.data);
            Assert.Equal(1, loaded.objectList.playerStartList.Single().waypointID.data);
            // create fills the sides list with 15 players, SkirmishJapan last, and a script list
            // for each of them.
            Assert.Equal(15, loaded.sidesList.players.Count);
            Assert.Equal("SkirmishJapan", loaded.sidesList.players[14].playerName.data);
            var team = loaded.teams.teams["Player_1/attackers"];
            Assert.Equal("SovietConscript", (team.namedSubAssets["teamUnitType1"] as SubAsset<string>).data);
            Assert.Equal("地图 map", loaded.worldInfo.MapName);
            Assert.Equal(110, loaded.standingWaterAreas.areas.Single().waterHeight);
            Assert.Equal(15, loaded.playerScriptsList.scriptList.Count);
            Assert.Equal("obj1", loaded.missionObjectives.objectives.Single().name);
            // saving the loaded map again gives the same chunks, and previews of its size
            var reloaded = load(mapFile(root, "sample"));
            reloaded.Save("again", true, root);
            Assert.Equal(chunkBodies(mapFile(root, "sample")), chunkBodies(mapFile(root, "again")));
            Assert.True(File.Exists(Path.Combine(root, "again", "again_withObj.tga")));
        }

        [Fact]
        public void PlainAndCompressedFormsLoadAlike()
        {
            sampleMap().Save("sample", false, root);
            // Unpacking the save gives the plain form, whose first word is checked; it is written
            // to its own file so Load can read it uncompressed.
            byte[] plain = RefpackHelper.RefPackDecompress(File.ReadAllBytes(mapFile(root, "sample"))[8..]);
            Assert.Equal(0x704D6B43u, BitConverter.ToUInt32(plain, 0));
            string plainPath = Path.Combine(root, "plain.map");
            File.WriteAllBytes(plainPath, plain);

            var fromPlain = load(plainPath).assetContainer;
            var fromCompressed = load(mapFile(root, "sample")).assetContainer;

            Assert.Equal(fromCompressed.majorAssets.Keys, fromPlain.majorAssets.Keys);
            Assert.Equal(fromCompressed.heightMap.elevations, fromPlain.heightMap.elevations);
            // The ore node and the player start that sampleMap added.
            Assert.Equal(2, fromPlain.objectList.objectList.Count);
        }

        [Fact]
        public void PartialParseKeepsUnparsedChunksByteIdentical()
        {
            sampleMap().Save("sample", false, root);
            // With partial parsing on, only chunks named in parseAssetNames are parsed; every
            // other chunk is kept as an UnknownMajorAsset and its typed field stays null.
            ParseConfig.partialParse = true;
            ParseConfig.parseAssetNames = new List<string>() { "ObjectsList" };

            var map = load(mapFile(root, "sample"));
            Assert.IsType<UnknownMajorAsset>(map.assetContainer.majorAssets["HeightMapData"]);
            Assert.Null(map.assetContainer.heightMap);
            // Kept chunks add no class name of their own to the name table.
            Assert.DoesNotContain("UnknownMajorAsset", map.assetContainer.nameIDs.Keys);
            map.assetContainer.objectList.AddOreNode(new Vec3D(10, 10, 0), 0);
            map.Save("changed", false, root);

            var before = chunkBodies(mapFile(root, "sample"));
            var after = chunkBodies(mapFile(root, "changed"));
            Assert.Equal(before.Keys, after.Keys);
            // Each chunk but ObjectsList must be written back byte for byte, while the added ore
            // node must change ObjectsList.
            foreach (var name in before.Keys.Where(name => name != "ObjectsList"))
                Assert.Equal(before[name], after[name]);
            Assert.NotEqual(before["ObjectsList"], after["ObjectsList"]);
            // Turned off so this load parses everything: three objects are sampleMap's two plus
            // the added ore node.
            ParseConfig.partialParse = false;
            Assert.Equal(3, load(mapFile(root, "changed")).assetContainer.objectList.objectList.Count);
        }

        [Fact]
        public void NewMapSavesAndLoadsBack()
        {
            var map = new Map() { mapWidth = 20, mapHeight = 20 };
            map.create();
            map.Save("empty", true, root);

            var loaded = load(mapFile(root, "empty"));

            Assert.Equal(map.assetContainer.majorAssets.Keys, loaded.assetContainer.majorAssets.Keys);
            Assert.DoesNotContain(loaded.assetContainer.majorAssets.Values, asset => asset is UnknownMajorAsset);
            // GetLength(0) is the width, 20.
            Assert.Equal(20, loaded.assetContainer.heightMap.elevations.GetLength(0));
            Assert.Equal("RA3Grid1", loaded.assetContainer.blendTile.textures[0].name);
        }

        [Fact]
        public void UnrecognisedFirstWordLeavesMapUnloaded()
        {
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "bad.map");
            // Eight bytes whose first word matches neither known form: Load leaves assetContainer
            // null instead of throwing.
            File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });

            Assert.Null(load(path).assetContainer);
        }

        [Fact]
        public void RefPackRoundTripsRepeatsAndNoise()
        {
            byte[] repeats = new byte[300000];
            // Mostly the byte 42, with every seventh byte i / 1000, so long runs repeat while
            // changing slowly; this input must pack below 300000 / 20 = 15000 bytes.
            for (int i = 0; i < repeats.Length; i++)
                repeats[i] = (byte)(i % 7 == 0 ? i / 1000 : 42);
            byte[] noise = new byte[70000];
            // A fixed seed keeps the noise identical across runs; noise, empty and two-byte inputs
            // check round trips where little or nothing repeats.
            new Random(5).NextBytes(noise);

            foreach (var data in new[] { repeats, noise, new byte[0], new byte[] { 9, 8 } })
            {
                RefpackHelper.RefPackCompress(data, out var packed);
                Assert.Equal(0x00524145u, BitConverter.ToUInt32(packed, 0));
                // Bytes 4 to 7 hold the unpacked length, which is why readers skip the first 8
                // bytes.
                Assert.Equal((uint)data.Length, BitConverter.ToUInt32(packed, 4));
                Assert.Equal(data, RefpackHelper.RefPackDecompress(packed[8..]));
                if (data == repeats)
                    Assert.True(packed.Length < data.Length / 20);
            }
        }
    }
}
