/*
 * Runs user JavaScript through a Workspace's MapBridge against the global map object, then checks
 * the logged output, the result code and the files saved under the workspace. run writes the
 * script under scripts, executes it and reads code and msg from the JSON reply, and loadSaved
 * opens what map.save produced. Several scripts end with a call that must fail after save, so one
 * test can check the error text and that the earlier save stuck. Later tests cover image terrain,
 * TerrainLua shapes, loading and modifying game maps with plugins, and accurateGenerate. Static
 * flags those steps can change are reset in finally blocks.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using Assets;
using RMGlib.Core.Utility;
using Xunit;

namespace mapCreatorFront.Tests
{
    /// <summary>
    /// The CustomMap API (global `map`) as user JavaScript calls it through MapBridge.executeCode,
    /// one script per method group, plus the image map and map modification rules.
    /// </summary>
    public class CustomMapApiTests
    {
        /// <summary>
        /// msg holds every logger.log line, each ending in \n, plus any error text, so the tests
        /// search it with Contains.
        /// </summary>
        private static (int code, string msg) run(Workspace workspace, string name, string code)
        {
            var result = JsonDocument.Parse(workspace.mapBridge.executeCode(workspace.write("scripts/" + name + ".js", code))).RootElement;
            return (result.GetProperty("code").GetInt32(), result.GetProperty("msg").GetString());
        }

        private static AssetContainer loadSaved(Workspace workspace, string name)
        {
            var map = new RA3Map.Map();
            // map.save writes to tmpmap/name/name.map inside the workspace, where name is the
            // script's file name.
            map.Load(Path.Combine(workspace.root, "tmpmap", name, name + ".map"));
            return map.assetContainer;
        }

        [Fact]
        public void setupHeightsAndPlayerPositions()
        {
            using var workspace = new Workspace();

            // Player 3 is added and then deleted, leaving two; the closing setHeight at x = 64 is
            // outside a 64-wide map, which turns the result into ERROR after save has already run.
            var (code, msg) = run(workspace, "players", @"
map.setup(64, 48, 2);
map.setHeight(3, 4, 250);
logger.log('height ' + map.getHeight(3, 4) + ' ' + map.getHeight(5, 5));
map.setPlayerPos(1, 10, 10);
map.setPlayerPos(1, 20, 20);
map.setPlayerPos(2, 50, 40);
map.addPlayerPos(map.Vec2D(300, 300), 3, true);
map.deletePlayerPos(3);
logger.log('players ' + map.getPlayerNum());
map.save();
map.setHeight(64, 0, 1);");

            Assert.Equal(GenerateResult.ERROR, code);
            // The untouched cell (5, 5) reads 120, the height setup gives every cell.
            Assert.Contains("height 250 120\n", msg);
            Assert.Contains("players 2\n", msg);
            Assert.Contains("传入坐标(64, 0)超出地图范围", msg);
            var saved = loadSaved(workspace, "players");
            Assert.Equal(250, saved.heightMap.elevations[3, 4]);
            var starts = saved.objectList.objectList.Where(o => o.typeName == "*Waypoints/Waypoint").Select(o => (o.waypointName.data, o.position.x, o.position.y));
            // Cell coordinates are saved times 10, e.g. player 2 at (50, 40) is stored at (500,
            // 400).
            Assert.Equal(new[] { ("Player_1_Start", 100f, 100f), ("Player_2_Start", 500f, 400f) }, starts);
        }

        [Fact]
        public void texturesAreSetByNameAndMixed()
        {
            using var workspace = new Workspace();

            // setTexture accepts only names given to initTextures, so the trailing Snow_Iceland01
            // call fails after the save.
            var (code, msg) = run(workspace, "textures", @"
map.setup(32, 32, 0);
map.initTextures(['Grass_Hawaii02', 'Dirt_Yucatan01']);
for (var x = 10; x < 20; x++) for (var y = 10; y < 20; y++) map.setTexture(x, y, 'Dirt_Yucatan01');
map.mixTextures();
map.save();
map.setTexture(1, 1, 'Snow_Iceland01');");

            Assert.Equal(GenerateResult.ERROR, code);
            Assert.Contains("贴图名称不在已经设置的贴图列表里", msg);
            var blendTile = loadSaved(workspace, "textures").blendTile;
            Assert.Equal("Dirt_Yucatan01", blendTile.textures[blendTile.GetTexture(15, 15)].name);
            // Cells outside the 10 to 19 square keep texture index 0.
            Assert.Equal(0, blendTile.GetTexture(5, 5));
            // mixTextures produced at least one blend entry.
            Assert.NotEmpty(blendTile.blendInfo);
        }

        [Fact]
        public void passabilityFollowsTheSlopeOrIsSetByHand()
        {
            using var workspace = new Workspace();

            // Column 16 is raised to 200 on flat ground; with seUnPassableAngle at 0.5, the ridge
            // cell comes out impassable and the flat cell at x = 8 passable until setPassability
            // turns it off.
            var (code, msg) = run(workspace, "passability", @"
map.setup(32, 32, 0);
map.seUnPassableAngle(0.5);
for (var y = 0; y < 32; y++) map.setHeight(16, y, 200);
map.updatePassabilityAuto();
logger.log('slope ' + map.getPassability(16, 10) + ' ' + map.getPassability(8, 10));
map.setPassability(8, 10, false);
logger.log('hand ' + map.getPassability(8, 10));");

            Assert.Equal(GenerateResult.SUCCESS, code);
            Assert.Contains("slope false true\n", msg);
            Assert.Contains("hand false\n", msg);
        }

        [Fact]
        public void rampSlopesBetweenItsEndHeights()
        {
            using var workspace = new Workspace();

            // The ends are (10, 10) at 100 and (30, 10) at 200: the midpoint (20, 10) gets 150;
            // (15, 12) lies within width 2 and gets 100 + 5 / 20 × 100 = 125; (15, 13) lies
            // outside and keeps 120.
            var (code, msg) = run(workspace, "ramp", @"
map.setup(40, 20, 0);
map.setHeight(10, 10, 100);
map.setHeight(30, 10, 200);
map.ramp(10, 10, 30, 10, 2);
logger.log('ramp ' + map.getHeight(20, 10) + ' ' + map.getHeight(15, 12) + ' ' + map.getHeight(15, 13));");

            Assert.Equal(GenerateResult.SUCCESS, code);
            Assert.Contains("ramp 150 125 120\n", msg);
        }

        [Fact]
        public void waterPostEffectsAndMissionObjectivesAreSaved()
        {
            using var workspace = new Workspace();

            // setWaterHeight adds a standing water area and moves the reflection plane to the same
            // height, both checked below.
            var (code, _) = run(workspace, "water", @"
map.setup(32, 32, 0);
map.setWaterHeight(150);
map.setBloom(0.8);
map.setLookupTable('LUSaturateColors_Vol', 0.3);
map.addMissionObj('objective1', 'Take the hill', 'The hill in the north', 2, true);
map.save();");

            Assert.Equal(GenerateResult.SUCCESS, code);
            var saved = loadSaved(workspace, "water");
            Assert.Equal(150, saved.standingWaterAreas.areas.Last().waterHeight);
            Assert.Equal(150, saved.globalWaterSettings.ReflectionPlaneZ);
            var objective = Assert.Single(saved.missionObjectives.objectives);
            // The objective type 2 passed from the script loads as Capture.
            Assert.Equal(("objective1", MissionObjective.ObjectiveType.Capture, true), (objective.name, objective.type, objective.bonus));
            // effects is read by reflection as a private instance field of the loaded chunk.
            var effects = (System.Collections.Generic.List<PostEffect>)typeof(PostEffectsChunk)
                .GetField("effects", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(saved.postEffectsChunk);
            Assert.Equal(0.8f, (float)effects.Single(e => e.name == "Bloom").parameters[0].data);
            // LookupTable's first parameter holds a float array whose first entry is the 0.3
            // passed in.
            Assert.Equal(0.3f, ((float[])effects.Single(e => e.name == "LookupTable").parameters[0].data)[0]);
        }

        [Fact]
        public void objectsWaypointsPathsAndAreasAreAddedAndFiltered()
        {
            using var workspace = new Workspace();

            var (code, _) = run(workspace, "objects", @"
map.setup(64, 64, 0);
map.addOreNode(10, 10, 45);
map.addObject('AlliedBarracks', 'Player_1', 'teamPlayer_1', 20, 20, 90, 'base');
map.addObject('AlliedRefinery', 'Player_1', 'teamPlayer_1', 25, 20, 0);
map.addWaypoint(30, 30, 'keep');
map.addWaypoint(31, 31, 'drop');
map.addWaypointPath('route', [map.Vec2D(40, 40), map.Vec2D(50, 50)]);
map.addArea('zone', [map.Vec2D(1, 1), map.Vec2D(5, 1), map.Vec2D(5, 5)]);
map.clearWaypointExcept('keep', '_Waypoint4', '_Waypoint5');
map.clearObjectExcept('OreNode', 'AlliedBarracks', '*Waypoints/Waypoint');
map.save();");

            Assert.Equal(GenerateResult.SUCCESS, code);
            var saved = loadSaved(workspace, "objects");
            var objects = saved.objectList.objectList;
            // The refinery and the drop waypoint are gone; the two path points remain under their
            // generated names _Waypoint4 and _Waypoint5, after keep.
            Assert.Equal(new[] { "OreNode", "AlliedBarracks", "*Waypoints/Waypoint", "*Waypoints/Waypoint", "*Waypoints/Waypoint" }, objects.Select(o => o.typeName));
            // The owner is player and team joined by a slash; x 20 is saved as 200.
            Assert.Equal(("Player_1/teamPlayer_1", 200f, 90f), (objects[1].originalOwner.data, objects[1].position.x, objects[1].angle));
            Assert.Equal(new[] { "keep", "_Waypoint4", "_Waypoint5" }, objects.Skip(2).Select(o => o.waypointName.data));
            // Only the first path label is set, and the other two read empty.
            Assert.Equal(("route", "", ""), (objects[4].waypointPathLabel1.data, objects[4].waypointPathLabel2?.data, objects[4].waypointPathLabel3?.data));
            Assert.Equal(500f, objects[4].position.x);
            var area = Assert.Single(saved.triggerAreas.areas);
            // Area points are scaled by 10 as well: (5, 5) is saved with y 50.
            Assert.Equal(("zone", 50f), (area.name, area.points[2].y));
        }

        [Fact]
        public void teamsGetUnitsInitScriptAndMicroManager()
        {
            using var workspace = new Workspace();

            // beginTeam alone leaves the team out of the map; only teamAdd puts one in, as the
            // check for Player_2/notAdded shows.
            var (code, _) = run(workspace, "teams", @"
map.setup(32, 32, 2);
var loose = map.beginTeam('Player_2', 'notAdded');
map.teamAdd('Player_1', 'attackers');
map.teamAddType('Player_1', 'attackers', 1, 3, 'AlliedInfantryPeacekeeper');
map.teamAddType('Player_1', 'attackers', 0, 2, 'AlliedAntiVehicleVehicleTech1');
map.teamAddInitAction('Player_1', 'attackers', 'attackScript');
map.teamSetMicroManager('Player_1', 'attackers', 'manager');
map.save();");

            Assert.Equal(GenerateResult.SUCCESS, code);
            var teams = loadSaved(workspace, "teams").teams.teams;
            Assert.DoesNotContain("Player_2/notAdded", teams.Keys);
            var properties = teams["Player_1/attackers"].namedSubAssets;
            string text(string key) => (properties[key] as SubAsset<string>).data;
            int number(string key) => (properties[key] as SubAsset<int>).data;
            // Unit type slots follow the order of teamAddType calls: the second call fills
            // teamUnitType2 with min 0 and max 2.
            Assert.Equal(("AlliedAntiVehicleVehicleTech1", 0, 2), (text("teamUnitType2"), number("teamUnitMinCount2"), number("teamUnitMaxCount2")));
            Assert.Equal(3, number("teamUnitMaxCount1"));
            Assert.Equal(("attackScript", "manager"), (text("teamOnCreateScript"), text("teamMicroManager")));
        }

        [Fact]
        public void textureColoursColourThePreview()
        {
            using var workspace = new Workspace();
            // Each colour line is a texture name followed by red, green and blue.
            workspace.write("colors.txt", "Dirt_Yucatan01,200,100,50\n");

            var (code, _) = run(workspace, "colors", @"
map.setup(16, 16, 0);
map.initTextures(['Dirt_Yucatan01']);
for (var x = 0; x < 16; x++) for (var y = 0; y < 8; y++) map.setTexture(x, y, 'Dirt_Yucatan01');
map.setTextureColor('RA3Grid1', 10, 20, 30);
map.loadTextureColorMap('colors.txt');
map.save();");

            Assert.Equal(GenerateResult.SUCCESS, code);
            // Map rows 0 to 7 hold Dirt_Yucatan01, coloured (200, 100, 50) by the file, and the
            // rest keep RA3Grid1 at (10, 20, 30); on 16 rows, pixel row 12 is map row 3 and pixel
            // row 3 is map row 12.
            using var preview = new Bitmap(Path.Combine(workspace.root, "tmpmap", "colors", "colors_art.tga"));
            // Image rows run from the top, map rows from the bottom.
            Assert.Equal(Color.FromArgb(200, 100, 50).ToArgb(), preview.GetPixel(8, 12).ToArgb());
            Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), preview.GetPixel(8, 3).ToArgb());
        }

        [Fact]
        public void scriptsAreClearedAndObjectListsLoaded()
        {
            using var workspace = new Workspace();
            // Each line gives type, player, team, x, y, angle and an optional name; the blank line
            // is skipped and coordinates are scaled by 10, e.g. 7.5 to 75.
            workspace.write("objects.txt", "OreNode,PlyrNeutral,teamPlyrNeutral,5,6,45\n\nOilDerrick,PlyrNeutral,teamPlyrNeutral,7.5,8,0,derrick\n");

            var (code, _) = run(workspace, "lists", @"
map.setup(32, 32, 2);
script.begin().setName('gone').condition('CONDITION_TRUE').onTrue('NO_OP').ed();
map.clearAllScripts();
map.loadObjectList('objects.txt');
map.loadObjectListStr('AlliedBarracks,Player_1,teamPlayer_1,10,10,90');
map.save();");

            Assert.Equal(GenerateResult.SUCCESS, code);
            var saved = loadSaved(workspace, "lists");
            Assert.All(saved.playerScriptsList.scriptList, list => Assert.Empty(list.scripts));
            var objects = saved.objectList.objectList.Select(o => (o.typeName, o.position.x, o.position.y, o.angle, o.originalOwner.data));
            Assert.Equal(new[] { ("OreNode", 50f, 60f, 45f, "PlyrNeutral/teamPlyrNeutral"), ("OilDerrick", 75f, 80f, 0f, "PlyrNeutral/teamPlyrNeutral"),
                ("AlliedBarracks", 100f, 100f, 90f, "Player_1/teamPlayer_1") }, objects);
        }

        [Fact]
        public void imageTerrainGivesHeightsFromBlueAndTexturesFromRedGreen()
        {
            using var workspace = new Workspace();
            using (var image = new Bitmap(20, 10, PixelFormat.Format24bppRgb))
            {
                for (int x = 0; x < 20; x++)
                {
                    for (int y = 0; y < 10; y++)
                    {
                        // Left half: texture 1 (Asphalt02), height 60 + 140; right half: texture 256 (R 1, G 1), height 10 + 140.
                        image.SetPixel(x, y, x < 10 ? Color.FromArgb(0, 1, 60) : Color.FromArgb(1, 1, 10));
                    }
                }
                // The top-left pixel gets blue 100, i.e. height 240; because image rows run from
                // the top it lands at map (0, 9), while map (0, 0) is the bottom-left pixel at 60
                // + 140 = 200.
                image.SetPixel(0, 0, Color.FromArgb(0, 1, 100));
                image.Save(Path.Combine(workspace.root, "terrain.png"), ImageFormat.Png);
            }

            var (code, msg) = run(workspace, "image", @"
map.setup(20, 10, 0);
map.loadImageTerrain('terrain.png');
logger.log('heights ' + map.getHeight(0, 9) + ' ' + map.getHeight(0, 0) + ' ' + map.getHeight(15, 5));
map.save();");

            Assert.Equal(GenerateResult.SUCCESS, code);
            Assert.Contains("heights 240 200 150\n", msg);
            var blendTile = loadSaved(workspace, "image").blendTile;
            Assert.Equal("Asphalt02", blendTile.textures[blendTile.GetTexture(2, 2)].name);
            Assert.Equal("Pavement_TokyoHarbor05", blendTile.textures[blendTile.GetTexture(15, 2)].name);
        }

        [Fact]
        public void terrainLuaDrawsShapesIntoTheMapHeights()
        {
            using var workspace = new Workspace();

            // TerrainLua draws on its own grid, and save writes the shapes into the map given by
            // setCustomMap; fillPolygon takes the height first and then corner pairs, and map (0,
            // 19) is left at 120.
            var (code, msg) = run(workspace, "shapes", @"
var core = importNamespace('RMGlib.Core');
map.setup(30, 20, 0);
var terrain = new core.TerrainLua();
terrain.setup(30, 20);
terrain.fillCircle(5, 5, 3, 300, '');
terrain.fillEllipse(12, 2, 6, 4, 0, 280, '');
function pair(x, y) { var p = new core.CustomMap.Pair(); p.first = x; p.second = y; return p; }
terrain.fillPolygon(260, '', pair(20, 10), pair(29, 10), pair(29, 19), pair(20, 19));
terrain.setCustomMap(map);
terrain.save();
logger.log('shapes ' + map.getHeight(5, 5) + ' ' + map.getHeight(15, 4) + ' ' + map.getHeight(25, 15) + ' ' + map.getHeight(0, 19));");

            Assert.Equal(GenerateResult.SUCCESS, code);
            // Image (x, y) is map (x, y), though BMP stores rows bottom-up. A width of 30 pads each BMP row.
            Assert.Contains("shapes 300 280 260 120\n", msg);
        }

        [Fact]
        public void loadMapChangesAGameMapAndResetStartsAfresh()
        {
            using var workspace = new Workspace();
            // The map is saved as orig under tmpmap; saveMap then places it in the workspace's
            // maps folder, where loadMap finds it by name.
            run(workspace, "orig", "map.setup(32, 32, 2);\nmap.setHeight(1, 2, 222);\nmap.setPlayerPos(1, 5, 5);\nmap.save();");
            workspace.mapBridge.saveMap();

            try
            {
                // loadMap reads orig with its one player start, the added waypoint is saved back
                // as orig, and reset clears the map so a new setup has no players.
                var (code, msg) = run(workspace, "edit", @"
map.loadMap('orig');
map.addWaypoint(7, 8, 'added');
map.save();
logger.log('loaded ' + map.getPlayerNum());
map.reset();
map.setup(16, 16, 0);
logger.log('reset ' + map.getPlayerNum());");

                Assert.Equal(GenerateResult.SUCCESS, code);
                Assert.Contains("loaded 1\nreset 0\n", msg);
            }
            finally
            {
                // Reset even on failure because the flag is static and other tests need full
                // parsing.
                RMGlib.ParseConfig.partialParse = false;
            }
            // Saving over a loaded game map leaves a .backup of the earlier file in the maps
            // folder.
            Assert.True(File.Exists(Path.Combine(workspace.root, "maps", "orig", "orig.map.backup")));
            var saved = loadSaved(workspace, "orig");
            Assert.Equal(new[] { "Player_1_Start", "added" }, saved.objectList.objectList.Select(o => o.waypointName.data));
            Assert.Equal(222, saved.heightMap.elevations[1, 2]);
        }

        [Fact]
        public void modifyMapKeepsTheUnparsedChunksAndAddsTheScriptsChanges()
        {
            using var workspace = new Workspace();
            run(workspace, "base", @"
map.setup(40, 40, 2);
map.initTextures(['Dirt_Yucatan01']);
map.setTexture(3, 3, 'Dirt_Yucatan01');
map.teamAdd('Player_1', 'guards');
map.save();");
            workspace.mapBridge.saveMap();
            // A plugin file starts with a name line and a tips line, followed by the code run on
            // the loaded map.
            var plugin = workspace.write("plugins/script/change.js", @"// change
// tips
map.addWaypoint(10, 10, 'rally');
map.addArea('zone', [map.Vec2D(1, 1), map.Vec2D(4, 1), map.Vec2D(4, 4)]);
script.begin().setName('added').condition('CONDITION_TRUE').onTrue('NO_OP').ed('Player_1/folder');");
            // The plugin list is JSON entries of name, tips, path and isChecked.
            var plugins = JsonSerializer.Serialize(new[] { new { name = "change", tips = "", path = plugin, isChecked = true } });

            // modifyMap takes the game map folder, the new name and the plugin list, and writes
            // the result to tmpmap/changed.
            var result = JsonDocument.Parse(workspace.mapBridge.modifyMap(Path.Combine(workspace.root, "maps", "base"), "changed", plugins)).RootElement;

            Assert.Equal(GenerateResult.SUCCESS, result.GetProperty("code").GetInt32());
            Assert.False(RMGlib.ParseConfig.partialParse);
            var original = loadSaved(workspace, "base");
            var changed = loadSaved(workspace, "changed");
            Assert.Equal("Dirt_Yucatan01", changed.blendTile.textures[changed.blendTile.GetTexture(3, 3)].name);
            // Tiles must match exactly and the art preview is copied byte for byte, so the
            // plugin's changes leave the untouched data as it was.
            Assert.Equal(original.blendTile.tiles.Cast<ushort>(), changed.blendTile.tiles.Cast<ushort>());
            Assert.Contains("Player_1/guards", changed.teams.teams.Keys);
            Assert.Contains(changed.objectList.objectList, o => o.typeName == "*Waypoints/Waypoint" && o.waypointName.data == "rally");
            Assert.Equal("zone", Assert.Single(changed.triggerAreas.areas).name);
            int player1 = changed.sidesList.players.FindIndex(p => p.playerName.data == "Player_1");
            Assert.Contains("added", changed.playerScriptsList.scriptList[player1].scriptGroups["folder"].scripts.Keys);
            Assert.Equal(File.ReadAllBytes(Path.Combine(workspace.root, "maps", "base", "base_art.tga")),
                File.ReadAllBytes(Path.Combine(workspace.root, "tmpmap", "changed", "changed_art.tga")));

            // An unchecked entry after a failing one keeps its log.
            var broken = workspace.write("plugins/script/broken.js", "// broken\n// tips\nundefinedFunction();\n");
            plugins = JsonSerializer.Serialize(new[] { new { name = "broken", tips = "", path = broken, isChecked = true }, new { name = "change", tips = "", path = plugin, isChecked = false } });
            result = JsonDocument.Parse(workspace.mapBridge.modifyMap(Path.Combine(workspace.root, "maps", "base"), "failed", plugins)).RootElement;
            Assert.Equal(GenerateResult.SCRIPT_ERROR, result.GetProperty("code").GetInt32());
            Assert.Contains("undefinedFunction is not defined (Line 3", result.GetProperty("msg").GetString());
        }

        [Fact]
        public void accurateGenerateTakesSizeNameHeightsTexturesAndObjectsFromItsFiles()
        {
            using var workspace = new Workspace();
            string image = Path.Combine(workspace.root, "guided.png");
            using (var bitmap = new Bitmap(120, 100, PixelFormat.Format24bppRgb))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // Top half: texture 2 (Asphalt03) at 180 + 140; bottom half: texture 0 (Asphalt01) at 20 + 140.
                graphics.FillRectangle(new SolidBrush(Color.FromArgb(0, 2, 180)), 0, 0, 120, 50);
                graphics.FillRectangle(new SolidBrush(Color.FromArgb(0, 0, 20)), 0, 50, 120, 50);
                bitmap.Save(image, ImageFormat.Png);
            }
            // Same format as loadObjectList, so (30, 70) is saved as (300, 700).
            string objects = workspace.write("objects.txt", "AlliedBarracks,Player_1,teamPlayer_1,30,70,90,hq\n");
            try
            {
                // The map takes its name, guided, from the image's file name and its size from the
                // image's pixels.
                var result = JsonDocument.Parse(workspace.mapBridge.accurateGenerate(image, objects, "[]")).RootElement;

                Assert.Equal(GenerateResult.SUCCESS, result.GetProperty("code").GetInt32());
                var saved = loadSaved(workspace, "guided");
                Assert.Equal((120, 100), (saved.heightMap.elevations.GetLength(0), saved.heightMap.elevations.GetLength(1)));
                // Image rows run from the top, so the top half lands at high map y: (60, 90) gets
                // 180 + 140 = 320 and (60, 10) gets 20 + 140 = 160.
                Assert.Equal((320f, 160f), (saved.heightMap.elevations[60, 90], saved.heightMap.elevations[60, 10]));
                Assert.Equal("Asphalt03", saved.blendTile.textures[saved.blendTile.GetTexture(60, 90)].name);
                Assert.Equal("Asphalt01", saved.blendTile.textures[saved.blendTile.GetTexture(60, 10)].name);
                var barracks = Assert.Single(saved.objectList.objectList, o => o.typeName == "AlliedBarracks");
                Assert.Equal((300f, 700f, "Player_1/teamPlayer_1"), (barracks.position.x, barracks.position.y, barracks.originalOwner.data));

                // An unchecked entry after a failing one keeps its log.
                var broken = workspace.write("plugins/script/broken.js", "// broken\n// tips\nundefinedFunction();\n");
                var plugins = JsonSerializer.Serialize(new[] { new { name = "broken", tips = "", path = broken, isChecked = true }, new { name = "other", tips = "", path = broken, isChecked = false } });
                result = JsonDocument.Parse(workspace.mapBridge.accurateGenerate(image, objects, plugins)).RootElement;
                Assert.Equal(GenerateResult.SCRIPT_ERROR, result.GetProperty("code").GetInt32());
                Assert.Contains("undefinedFunction is not defined (Line 3", result.GetProperty("msg").GetString());

                // The image file is overwritten with a 50 × 50 bitmap, which accurateGenerate
                // rejects with a size message.
                using (var small = new Bitmap(50, 50))
                {
                    small.Save(image, ImageFormat.Png);
                }
                result = JsonDocument.Parse(workspace.mapBridge.accurateGenerate(image, objects, "[]")).RootElement;
                Assert.Equal(GenerateResult.ERROR, result.GetProperty("code").GetInt32());
                Assert.Equal("图像像素的长和宽不能小于300并且不能大于2000", result.GetProperty("msg").GetString());
            }
            finally
            {
                // The static flag is cleared whatever happened above, so later tests start with it
                // off.
                RA3Map.MapConfig.enableAccurate = false;
            }
        }
    }
}
