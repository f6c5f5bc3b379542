/*
 * Drives mapBridge's map jobs as the page would: running a script with executeCode, generating a
 * random map from a config and a plugin list with genRandomMap, and copying the result with
 * saveMap. Each job answers with JSON, which the tests parse to compare code with GenerateResult
 * values, search msg for log lines and check the preview path. Output goes to tmpmap/<name> under
 * the workspace root, named after the script file or mapName, and saveMap copies it into
 * maps/<name>. The run-button test calls reset before each executeCode, as the page does.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using RMGlib.Core.Utility;
using Xunit;

namespace mapCreatorFront.Tests
{
    /// <summary>The map jobs, called as the page calls mapBridge.</summary>
    public class MapBridgeJobTests
    {
        /// <summary>
        /// Sets up a 100 by 100 map for two players, places both starts and ends with map.save(),
        /// after which the tests expect the .map file under tmpmap.
        /// </summary>
        private const string smallMap = "map.setup(100, 100, 2);\nmap.setPlayerPos(1, 20, 50);\nmap.setPlayerPos(2, 80, 50);\nmap.save();\n";

        // Small random maps; every key is a MapConfig field.
        private const string randomConfig = "{\"mapName\":\"{0}\",\"width\":150,\"height\":150,\"playerCount\":2,\"mapType\":0,\"enableAccurate\":false}";

        /// <summary>
        /// Parses a job's JSON answer and returns its root element.
        /// </summary>
        private static JsonElement parse(string json)
        {
            return JsonDocument.Parse(json).RootElement;
        }

        /// <summary>
        /// Builds the plugin list in the shape the page sends: each entry has a name taken from the
        /// file name, empty tips, the path as given and whether its box is checked.
        /// </summary>
        private static string plugins(params (string path, bool isChecked)[] entries)
        {
            var list = new System.Collections.Generic.List<object>();
            foreach (var (path, isChecked) in entries)
            {
                list.Add(new { name = Path.GetFileNameWithoutExtension(path), tips = "", path, isChecked });
            }
            return JsonSerializer.Serialize(list);
        }

        [Fact]
        public void executeCode_runsTheScriptAndPointsAtItsPreview()
        {
            using var workspace = new Workspace();
            // The script logs the player count after saving, so the test can see that logger
            // output reaches msg.
            var path = workspace.write("scripts/small.js", smallMap + "logger.log('players ' + map.getPlayerNum());");

            var result = parse(workspace.mapBridge.executeCode(path));

            Assert.Equal(GenerateResult.SUCCESS, result.GetProperty("code").GetInt32());
            Assert.Contains("players 2\n", result.GetProperty("msg").GetString());
            // On success, msg ends with the build banner after the script's own log lines.
            Assert.EndsWith("\nBuild Success!!!\n", result.GetProperty("msg").GetString());
            // The preview path points at the _withObj image in tmpmap/small, named after the
            // script file.
            Assert.Equal(Path.Combine(workspace.root, "tmpmap", "small", "small_withObj.tga"), result.GetProperty("path").GetString());
            Assert.True(File.Exists(Path.Combine(workspace.root, "tmpmap", "small", "small.map")));
            Assert.StartsWith("data:image/png;base64,", workspace.fileUtil.getBase64("file:///" + result.GetProperty("path").GetString()));
        }

        [Fact]
        public void runButton_resetsTheMapBeforeEachRun()
        {
            using var workspace = new Workspace();
            // This setup call is expected to give an ERROR run before the good ones.
            var failing = workspace.write("scripts/failing.js", "map.setup(3000, 200, 2);\n");
            var path = workspace.write("scripts/small.js", smallMap + "logger.log('players ' + map.getPlayerNum());");

            // One failed run comes first, then the same good script twice. The waypoint check
            // below would catch start points left over or added twice.
            foreach (var script in new[] { failing, path, path })
            {
                workspace.mapBridge.reset();
                var result = parse(workspace.mapBridge.executeCode(script));

                Assert.Equal(script == failing ? GenerateResult.ERROR : GenerateResult.SUCCESS, result.GetProperty("code").GetInt32());
            }

            // Loads the saved map back and checks that exactly the two player start waypoints are
            // present, in this order.
            var saved = new RA3Map.Map();
            saved.Load(Path.Combine(workspace.root, "tmpmap", "small", "small.map"));
            Assert.Equal(new[] { "Player_1_Start", "Player_2_Start" },
                saved.assetContainer.objectList.objectList.Where(o => o.typeName == "*Waypoints/Waypoint").Select(o => o.waypointName.data));
        }

        [Fact]
        public void executeCode_syntaxError_logsTheLine()
        {
            using var workspace = new Workspace();
            var path = workspace.write("scripts/broken.js", "var a = 1;\nvar b = ;\n");

            var result = parse(workspace.mapBridge.executeCode(path));

            Assert.Equal(GenerateResult.ERROR, result.GetProperty("code").GetInt32());
            Assert.Contains("SyntaxError", result.GetProperty("msg").GetString());
            Assert.Contains("(Line 2, Column 8), -> var b = ;)", result.GetProperty("msg").GetString());
            Assert.DoesNotContain("Build Success", result.GetProperty("msg").GetString());
        }

        [Fact]
        public void executeCode_callThatThrows_logsTheLine()
        {
            using var workspace = new Workspace();
            var path = workspace.write("scripts/throws.js", "map.setup(100, 100, 2);\n\nmap.noSuchMethod(1);\nmap.save();\n");

            var result = parse(workspace.mapBridge.executeCode(path));

            Assert.Equal(GenerateResult.ERROR, result.GetProperty("code").GetInt32());
            Assert.Contains("TypeError", result.GetProperty("msg").GetString());
            Assert.Contains("(Line 3, Column 0), -> map.noSuchMethod(1);)", result.GetProperty("msg").GetString());
            // After this failed run, the path points at the _art image rather than _withObj.
            Assert.Equal(Path.Combine(workspace.root, "tmpmap", "throws", "throws_art.tga"), result.GetProperty("path").GetString());
        }

        [Fact]
        public void genRandomMap_runsOnlyTheCheckedPlugins()
        {
            using var workspace = new Workspace();
            // Plugin files carry their name and tips on the first two lines. marker leaves a
            // height of 321 at (3, 4) as its trace.
            var marker = workspace.write("plugins/script/marker.js", "// marker\n// tips\nmap.setHeight(3, 4, 321);\n");
            // broken would throw if it ran. It is unchecked, so a SUCCESS code shows it was
            // skipped.
            var broken = workspace.write("plugins/script/broken.js", "// broken\n// tips\nthrow new Error('not run');\n");

            // randomConfig holds {0} where the map name goes and is filled with plain Replace.
            // string.Format would throw on the JSON braces.
            var result = parse(workspace.mapBridge.genRandomMap(randomConfig.Replace("{0}", "random"), plugins((marker, true), (broken, false))));

            Assert.Equal(GenerateResult.SUCCESS, result.GetProperty("code").GetInt32());
            // Reads the height straight off mapBridge.customMap after generation.
            Assert.Equal(321, workspace.mapBridge.customMap.getHeight(3, 4));
            Assert.True(File.Exists(Path.Combine(workspace.root, "tmpmap", "random", "random.map")));
            Assert.Equal(Path.Combine(workspace.root, "tmpmap", "random", "random_withObj.tga"), result.GetProperty("path").GetString());
        }

        [Fact]
        public void genRandomMap_failingPlugin_givesScriptErrorWithItsLine()
        {
            using var workspace = new Workspace();
            var broken = workspace.write("plugins/script/broken.js", "// broken\n// tips\nmap.addWaypoint(1, 1, 'a');\nundefinedFunction();\n");
            var later = workspace.write("plugins/script/later.js", "// later\n// tips\nmap.setHeight(3, 4, 321);\n");

            // The entry after the failing one must not wipe its log.
            var result = parse(workspace.mapBridge.genRandomMap(randomConfig.Replace("{0}", "random"), plugins((broken, true), (later, false))));

            // SCRIPT_ERROR means the map was still generated and saved, as the file check below
            // confirms.
            Assert.Equal(GenerateResult.SCRIPT_ERROR, result.GetProperty("code").GetInt32());
            Assert.StartsWith("地图生成成功，但是以下脚本执行失败\n", result.GetProperty("msg").GetString());
            Assert.Contains("ReferenceError: undefinedFunction is not defined (Line 4, Column 0), -> undefinedFunction();)", result.GetProperty("msg").GetString());
            Assert.True(File.Exists(Path.Combine(workspace.root, "tmpmap", "random", "random.map")));
        }

        [Fact]
        public void genRandomMap_emptyMapName_givesTheGeneratorsError()
        {
            using var workspace = new Workspace();

            // A name made of a single space counts as empty, and the generator's own message comes
            // back with an ERROR code.
            var result = parse(workspace.mapBridge.genRandomMap(randomConfig.Replace("{0}", " "), "[]"));

            Assert.Equal(GenerateResult.ERROR, result.GetProperty("code").GetInt32());
            Assert.Equal("地图名不能为空，请修改后重试", result.GetProperty("msg").GetString());
        }

        [Fact]
        public void saveMap_copiesTheTemporaryMapIntoTheGameFolder()
        {
            using var workspace = new Workspace();
            // saveMap copies the last run's output, so a script is run first.
            workspace.mapBridge.executeCode(workspace.write("scripts/saved.js", smallMap));

            workspace.mapBridge.saveMap();

            Assert.True(File.Exists(Path.Combine(workspace.root, "maps", "saved", "saved.map")));
            Assert.True(File.Exists(Path.Combine(workspace.root, "maps", "saved", "saved_art.tga")));
            // getAllMaps then lists the copied map, using its folder name as the label.
            Assert.Equal("saved", parse(workspace.mapBridge.getAllMaps())[0].GetProperty("label").GetString());
        }
    }
}
