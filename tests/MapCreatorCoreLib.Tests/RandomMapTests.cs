/*
 * Checks random map generation end to end: config builds the JSON settings, generate runs them and
 * parses the GenerateResult, and load opens the .map written under the temporary map path. The
 * constructor points GeneralConfig.tmpMapPath and the game map folder into a per-instance root
 * that Dispose deletes. The tests cover every map type with both terrain algorithms, mirroring on
 * tournament maps, game modes and switches that become skirmish scripts, and rejected names. They
 * also cover seed determinism, the Areas region counter and preview-only generation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Assets;
using RA3Map;
using RMGlib.Core;
using RMGlib.Core.Utility;
using Xunit;

namespace MapCreatorCoreLib.Tests
{
    /// <summary>
    /// Random maps as 004's genRandomMap makes them: new CustomMap("randomMap").getRealMap().generate(json, action).
    /// MapConfig is static, so every config names all the fields the tests change.
    /// </summary>
    [Collection("MapState")]
    public class RandomMapTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance; both static paths the constructor sets point below it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "rmg_" + Guid.NewGuid().ToString("N"));

        public RandomMapTests()
        {
            // These paths are static, so setting them per instance works only because the MapState
            // collection runs these tests one at a time.
            GeneralConfig.tmpMapPath = Path.Combine(root, "tmpmap");
            Utility.IOUtility.RA3MapFolder = Path.Combine(root, "maps");
        }

        public void Dispose()
        {
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }

        private static string config(string mapName, GeneratorMapType mapType, TerrainAlgorithm algorithm = TerrainAlgorithm.Cell,
            GameMode gameMode = GameMode.NORMAL, int size = 120, string extra = "")
        {
            // Enums go in as their int values; mapName is serialized so quotes or backslashes in
            // bad names still give valid JSON. extra is pasted before the closing brace and must
            // start with a comma, e.g. , "money": 12345.
            return "{\"mapName\": " + JsonSerializer.Serialize(mapName) + ", \"mapType\": " + (int)mapType
                + ", \"terrainAlgorithm\": " + (int)algorithm + ", \"gameMode\": " + (int)gameMode
                + ", \"width\": " + size + ", \"height\": " + size + ", \"playerCount\": 2, \"onlyMiniMap\": false"
                + ", \"noSuperWeapon\": false, \"setMoney\": false, \"unLimitedMoney\": false, \"unLimitedPower\": false"
                + ", \"onlyInfantry\": false, \"onlyVehicle\": false" + extra + "}";
        }

        private static GenerateResult generate(string json, Action invokeCode = null)
        {
            // generate returns its result as JSON text; the first theory shows invokeCode is
            // called before the .map file is written.
            return JsonSerializer.Deserialize<GenerateResult>(new CustomMap("randomMap").getRealMap().generate(json, invokeCode));
        }

        private Map load(string name)
        {
            var map = new Map();
            // Generated maps land in tmpMapPath/name/name.map.
            map.Load(Path.Combine(GeneralConfig.tmpMapPath, name, name + ".map"));
            return map;
        }

        [Theory]
        [InlineData(GeneratorMapType.PureLand, TerrainAlgorithm.Cell)]
        [InlineData(GeneratorMapType.PureLand, TerrainAlgorithm.Noise)]
        [InlineData(GeneratorMapType.LandWithWater, TerrainAlgorithm.Cell)]
        [InlineData(GeneratorMapType.LandWithWater, TerrainAlgorithm.Noise)]
        [InlineData(GeneratorMapType.Islands, TerrainAlgorithm.Cell)]
        [InlineData(GeneratorMapType.Islands, TerrainAlgorithm.Noise)]
        [InlineData(GeneratorMapType.TournamentLand, TerrainAlgorithm.Cell)]
        [InlineData(GeneratorMapType.TournamentLand, TerrainAlgorithm.Noise)]
        [InlineData(GeneratorMapType.TournamentWater, TerrainAlgorithm.Cell)]
        [InlineData(GeneratorMapType.TournamentWater, TerrainAlgorithm.Noise)]
        [InlineData(GeneratorMapType.Test, TerrainAlgorithm.Cell)]
        public void EveryMapTypeIsGeneratedSavedWithPreviewsAndLoadsBack(GeneratorMapType mapType, TerrainAlgorithm algorithm)
        {
            // Enum names give each case its own map name, e.g. mPureLandCell.
            string name = "m" + mapType + algorithm;
            string folder = Path.Combine(GeneralConfig.tmpMapPath, name);
            bool invokedBeforeSave = false;

            // The callback records whether the .map file is still absent when it runs.
            var result = generate(config(name, mapType, algorithm), () => invokedBeforeSave = !File.Exists(Path.Combine(folder, name + ".map")));

            Assert.Equal(GenerateResult.SUCCESS, result.code);
            Assert.True(invokedBeforeSave);
            Assert.True(File.Exists(Path.Combine(folder, name + "_art.tga")));
            Assert.True(File.Exists(Path.Combine(folder, name + "_withObj.tga")));
            var loaded = load(name).assetContainer;
            // The config's size of 120 gives 120 columns of heights.
            Assert.Equal(120, loaded.heightMap.elevations.GetLength(0));
            // Every type but Test places the two player starts.
            int starts = loaded.objectList.objectList.Count(o => ObjectsList.playerStartName.Contains(o.uniqueID.data));
            Assert.Equal(mapType == GeneratorMapType.Test ? 0 : 2, starts);
        }

        [Fact]
        public void TournamentMapsMirrorTheGeneratedPart()
        {
            var result = generate(config("tour", GeneratorMapType.TournamentLand, TerrainAlgorithm.Noise));

            Assert.Equal(GenerateResult.SUCCESS, result.code);
            var elevations = load("tour").assetContainer.heightMap.elevations;
            // Two players on a square map: the lower half is mirrored onto the upper half.
            for (int x = 0; x < 120; x++)
            {
                for (int y = 0; y < 60; y++)
                {
                    // Row y is paired with row 119 - y, e.g. 0 with 119 and 59 with 60, so all 120
                    // rows are covered.
                    Assert.Equal(elevations[x, y], elevations[x, 119 - y]);
                }
            }
        }

        [Fact]
        public void GrabTerritoryPutsAllStartsOnOneCircleWithFourOreNodesInside()
        {
            var result = generate(config("grab", GeneratorMapType.PureLand, gameMode: GameMode.GrabTerritory, size: 240));

            Assert.Equal(GenerateResult.SUCCESS, result.code);
            var objects = load("grab").assetContainer.objectList.objectList;
            // Player starts are waypoints; sorting their ids makes the check independent of the
            // order they were placed in.
            var starts = objects.Where(o => o.typeName == "*Waypoints/Waypoint").ToList();
            Assert.Equal(new[] { "Player_1_Start", "Player_2_Start" }, starts.Select(o => o.uniqueID.data).OrderBy(n => n));
            var ores = objects.Where(o => o.typeName == "OreNode").ToList();
            Assert.Equal(4, ores.Count);
            // The centre is the mean of the four ore node positions, and each start must lie 400 ±
            // 1 from it.
            float centreX = ores.Average(o => o.position.x), centreY = ores.Average(o => o.position.y);
            foreach (var start in starts)
            {
                Assert.InRange(Math.Sqrt(Math.Pow(start.position.x - centreX, 2) + Math.Pow(start.position.y - centreY, 2)), 399, 401);
            }
        }

        [Fact]
        public void OilDerrickOnlyPlacesNoOreAndSwitchesBecomeSkirmishScripts()
        {
            // The switch keys repeat ones config already wrote as false; System.Text.Json keeps
            // the last value of a repeated key by default, so these settings win, along with
            // ExtraOilDerrickCount 3 and money 12345.
            string json = config("switches", GeneratorMapType.PureLand, gameMode: GameMode.OilDerrickOnly, size: 200,
                extra: ", \"ExtraOilDerrickCount\": 3, \"noSuperWeapon\": true, \"setMoney\": true, \"money\": 12345, \"unLimitedMoney\": true"
                + ", \"unLimitedPower\": true, \"onlyInfantry\": true, \"onlyVehicle\": true");

            Assert.Equal(GenerateResult.SUCCESS, generate(json).code);

            var loaded = load("switches").assetContainer;
            Assert.DoesNotContain(loaded.objectList.objectList, o => o.typeName == "OreNode");
            Assert.Contains(loaded.objectList.objectList, o => o.typeName == "OilDerrick");
            // The switch scripts sit in the first script list, each keyed by its switch's name.
            var scripts = loaded.playerScriptsList.scriptList[0].scripts;
            // Each action is reduced to (name, second argument as int, second argument as string),
            // e.g. ("PLAYER_SET_MONEY", 12345, "").
            List<(string, int, string)> actions(string name) => scripts[name].scriptActionTrues
                .Select(a => (a.contentName, a.arguments[1].intValue, a.arguments[1].stringValue)).ToList();
            // Three refineries for each of the two players.
            Assert.Equal(6, actions("OilDerrickOnly").Count);
            Assert.Contains(("PLAYER_DISABLE_BUILD", 0, "SovietSuperWeaponAdvanced"), actions("noSuperWeapon"));
            Assert.Contains(("PLAYER_DISABLE_BUILD", 0, "JapanWarFactory"), actions("onlyInfantry"));
            Assert.Contains(("PLAYER_DISABLE_BUILD", 0, "AlliedBarracks"), actions("onlyVehicle"));
            // One money action for each of the two players.
            Assert.Equal(new[] { ("PLAYER_SET_MONEY", 12345, ""), ("PLAYER_SET_MONEY", 12345, "") }, actions("setMoney"));
            Assert.Equal(2, actions("unLimitedPower").Count);
            // The unLimitedMoney script must keep running, so it is not deactivated after it
            // succeeds.
            Assert.False(scripts["unLimitedMoney"].DeactivateUponSuccess);
        }

        /// <summary>
        /// Cases: a blank name, a character not allowed in file names, a reserved device name and a
        /// leading dot, each with its own message.
        /// </summary>
        [Theory]
        [InlineData("  ", "地图名不能为空，请修改后重试")]
        [InlineData("a:b", "地图名包含非法字符，请修改后重试")]
        [InlineData("com1", "该地图名不被允许，请修改后重试")]
        [InlineData(".map", "地图名不能以 . 开头，请修改后重试")]
        public void BadMapNamesAreRefused(string mapName, string message)
        {
            var result = generate(config(mapName, GeneratorMapType.PureLand));

            Assert.Equal(GenerateResult.ERROR, result.code);
            Assert.Equal(message, result.msg);
            // A refused name stops generation before anything is written, so the temporary map
            // folder is never created.
            Assert.False(Directory.Exists(GeneralConfig.tmpMapPath));
        }

        [Fact]
        public void TheSameSeedsGiveTheSameMapAndAnotherSeedAnother()
        {
            // The seeds are long fields, which the JSON never sets.
            generate(config("seedA", GeneratorMapType.LandWithWater, TerrainAlgorithm.Noise));
            // seedA and seedB run with the same static seeds, so they must come out alike.
            generate(config("seedB", GeneratorMapType.LandWithWater, TerrainAlgorithm.Noise));
            // Only the terrain noise seed changes for seedC; it is set back afterwards because
            // MapConfig is static and shared with later tests.
            RA3Map.MapConfig.terrainNoiseSeed = 99;
            generate(config("seedC", GeneratorMapType.LandWithWater, TerrainAlgorithm.Noise));
            RA3Map.MapConfig.terrainNoiseSeed = 12348757;

            AssetContainer a = load("seedA").assetContainer, b = load("seedB").assetContainer, c = load("seedC").assetContainer;
            // Cast flattens the 2D arrays so the values compare element by element.
            Assert.Equal(a.heightMap.elevations.Cast<float>(), b.heightMap.elevations.Cast<float>());
            Assert.Equal(a.objectList.objectList.Select(o => (o.typeName, o.position.x, o.position.y, o.angle)),
                b.objectList.objectList.Select(o => (o.typeName, o.position.x, o.position.y, o.angle)));
            Assert.NotEqual(a.heightMap.elevations.Cast<float>(), c.heightMap.elevations.Cast<float>());
        }

        [Fact]
        public void AreasCountRegionsOf65536CellsAndIdsPast65535()
        {
            // Cell (i % 256, i / 256) gets the value i, so all 65536 values differ and no two
            // neighbours are equal.
            var steps = new float[256, 256];
            for (int i = 0; i < steps.Length; i++) steps[i % 256, i / 256] = i;

            // A flat 256 × 256 grid is a single area of all 65536 cells, with its size at index 1.
            Assert.Equal(65536, new Areas(256, 256, new float[256, 256]).areaSizes[1]);
            var many = new Areas(256, 256, steps);
            // With all heights distinct each cell is its own area: the last cell, (255, 255), gets
            // id 65536, one past the ushort range, and maxArea reads 65537.
            Assert.Equal((65536, 65537), (many[255, 255], many.maxArea));
        }

        [Fact]
        public void OnlyMiniMapWritesThePreviewsAloneAndSaveToRa3CopiesTheSavedMap()
        {
            var map = new CustomMap("randomMap").getRealMap();
            // onlyMiniMap is switched on by replacing its false in the config text; the result
            // path then names the _withObj preview and the folder holds only the two previews.
            var result = JsonSerializer.Deserialize<GenerateResult>(map.generate(config("mini", GeneratorMapType.PureLand).Replace("\"onlyMiniMap\": false", "\"onlyMiniMap\": true")));
            Assert.Equal(GenerateResult.SUCCESS, result.code);
            Assert.Equal(Path.Combine(GeneralConfig.tmpMapPath, "mini", "mini_withObj.tga"), result.path);
            Assert.Equal(new[] { "mini_art.tga", "mini_withObj.tga" },
                Directory.GetFiles(Path.Combine(GeneralConfig.tmpMapPath, "mini")).Select(Path.GetFileName).OrderBy(f => f));

            // The same CustomMap generates again; SaveToRa3 must copy the saved toGame.map into
            // the game map folder byte for byte.
            map.generate(config("toGame", GeneratorMapType.PureLand));
            map.SaveToRa3();

            Assert.Equal(File.ReadAllBytes(Path.Combine(GeneralConfig.tmpMapPath, "toGame", "toGame.map")),
                File.ReadAllBytes(Path.Combine(Utility.IOUtility.RA3MapFolder, "toGame", "toGame.map")));
        }
    }
}
