/*
 * Builds scripts with the CustomScript and CustomScript2 builders on a new 20 × 20 map, then saves
 * and reloads the map to check conditions, actions, folders and flags. Numeric arguments go in as
 * doubles and must come back as ints or floats. One test shows that unknown names and badly typed
 * arguments add nothing. The last test runs Map.modifyMap on a saved copy with the static map
 * paths redirected and then restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assets;
using RA3Map;
using RMGlib;
using RMGlib.Core;
using RMGlib.Core.Utility;
using Utility;
using Xunit;

namespace MapCreatorCoreLib.Tests
{
    /// <summary>
    /// Issue 4: scripts built as user JavaScript builds them (numbers arrive as doubles), saved and loaded back.
    /// </summary>
    [Collection("MapState")]
    public class ScriptTests : IDisposable
    {
        /// <summary>
        /// Per-instance folder; Dispose removes it and turns partial parsing off in case a test
        /// left it on.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "script_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            ParseConfig.partialParse = false;
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        private static Map newMap()
        {
            var map = new Map() { mapWidth = 20, mapHeight = 20 };
            map.create();
            return map;
        }

        private AssetContainer saveAndLoad(Map map)
        {
            // Reloaded from root/scripts/scripts.map so the assertions see only what the file
            // kept.
            map.Save("scripts", false, root);
            var loaded = new Map();
            loaded.Load(Path.Combine(root, "scripts", "scripts.map"));
            return loaded.assetContainer;
        }

        private static int playerIndex(AssetContainer container, string name)
        {
            // FindIndex gives -1 for a missing side, which would make the list indexing in the
            // tests throw.
            return container.sidesList.players.FindIndex(p => p.playerName.data == name);
        }

        [Fact]
        public void ScriptInNestedFoldersSurvivesSaveAndLoad()
        {
            var map = newMap();
            // Conditions before OR form the first group and those after it the second; ed places
            // the script in Player_1's list under folder, then sub.
            CustomScript2.begin()
                .condition("COUNTER", "kills", 0.0, 3.0)
                .conditionNot("FLAG", "done", true)
                .OR()
                .condition("CONDITION_TRUE")
                .onTrue("CREATE_OBJECT", "OreNode", "Player_1/teamPlayer_1", new Vec3D(10, 20, 30), 90.0)
                .onTrue("SET_FLAG", "done", true)
                .onFalse("DEBUG_MESSAGE_BOX", "not yet")
                .sequentialOnTeam("Player_1/teamPlayer_1", 2)
                .setRepeat()
                .interval(5)
                .setName("win")
                .ed("Player_1/folder/sub");

            var loaded = saveAndLoad(map);

            var list = loaded.playerScriptsList.scriptList[playerIndex(loaded, "Player_1")];
            var script = list.scriptGroups["folder"].scriptGroups["sub"].scripts["win"];
            // The two groups on either side of OR.
            Assert.Equal(2, script.scriptOrConditions.Count);
            var first = script.scriptOrConditions[0].conditions;
            Assert.Equal(new[] { "COUNTER", "FLAG" }, first.Select(c => c.scriptContent.contentName));
            Assert.Equal(new[] { false, true }, first.Select(c => c.IsInverted));
            Assert.Equal(new[] { 2, 3 }, first.Select(c => c.scriptContent.contentType));
            Assert.Equal("kills", first[0].scriptContent.arguments[0].stringValue);
            // The double 3.0 comes back as the int 3, and on the next line true comes back as 1.
            Assert.Equal(3, first[0].scriptContent.arguments[2].intValue);
            Assert.Equal(1, first[1].scriptContent.arguments[1].intValue);
            Assert.Equal("CONDITION_TRUE", script.scriptOrConditions[1].conditions.Single().scriptContent.contentName);
            var create = script.scriptActionTrues[0];
            Assert.Equal("CREATE_OBJECT", create.contentName);
            // The Vec3D lands in an argument of type 16 that carries a position.
            Assert.Equal(16, create.arguments[2].argumentType);
            Assert.Equal((10f, 20f, 30f), (create.arguments[2].position.x, create.arguments[2].position.y, create.arguments[2].position.z));
            Assert.Equal(90f, create.arguments[3].floatValue);
            Assert.Equal("SET_FLAG", script.scriptActionTrues[1].contentName);
            Assert.Equal("not yet", script.scriptActionFalses.Single().arguments[0].stringValue);
            // setRepeat leaves DeactivateUponSuccess false; sequentialOnTeam's count of 2 sets
            // LoopActions and LoopCount, and interval sets EvaluationInterval.
            Assert.Equal((false, 5, true, 2, (byte)0), (script.DeactivateUponSuccess, script.EvaluationInterval, script.LoopActions, script.LoopCount, script.SequentialTargetType));
            Assert.Equal("Player_1/teamPlayer_1", script.SequentialTargetName);
            Assert.Contains("COUNTER", ScriptCollection.conditions.Keys);
        }

        [Fact]
        public void CustomScriptBeginAddsToFirstListAndEdReachesLastSide()
        {
            var map = newMap();
            var customMap = new CustomMap("scripts", map);
            // addTo puts the script into the first script list of the given CustomMap, and or()
            // splits its two conditions into two groups.
            CustomScript.begin().name("first").condition("CONDITION_TRUE").or().condition("CONDITION_FALSE").onTrue("VICTORY").addTo(customMap);
            CustomScript.begin().setName("japan").condition("TIMER_EXPIRED", "t").onTrue("NO_OP").ed("SkirmishJapan/ai");
            // ed() without a path also lands in list 0, next to first.
            CustomScript.begin().setName("top").onTrue("DEFEAT").ed();

            var loaded = saveAndLoad(map);

            Assert.Equal(new[] { "first", "top" }, loaded.playerScriptsList.scriptList[0].scripts.Keys.OrderBy(k => k));
            Assert.Equal(2, loaded.playerScriptsList.scriptList[0].scripts["first"].scriptOrConditions.Count);
            var japan = loaded.playerScriptsList.scriptList[playerIndex(loaded, "SkirmishJapan")].scriptGroups["ai"].scripts["japan"];
            Assert.Equal("TIMER_EXPIRED", japan.scriptOrConditions[0].conditions.Single().scriptContent.contentName);
        }

        [Fact]
        public void UnknownWordsAndUnfittingArgumentsAddNothing()
        {
            // Created only to have a current map: the builder below is never given this one.
            newMap();
            // Each call is refused: an unknown name, too few arguments, 1.5 where an int is
            // needed, a string where a bool is needed, wrong types for SET_COUNTER, a string where
            // a position is needed, and an extra argument for VICTORY.
            var script = CustomScript2.begin()
                .condition("NO_SUCH_CONDITION")
                .condition("COUNTER", "kills", 0.0)
                .condition("COUNTER", "kills", 0.0, 1.5)
                .conditionNot("FLAG", "done", "yes")
                .onTrue("SET_COUNTER", 4.0, 1.0)
                .onTrue("CREATE_OBJECT", "OreNode", "Player_1/teamPlayer_1", "here", 0.0)
                .onFalse("VICTORY", 1.0);

            // The one empty group shows that refused conditions add nothing to it.
            Assert.Empty(script.scriptOrConditions.Single().conditions);
            Assert.Empty(script.scriptActionTrues);
            Assert.Empty(script.scriptActionFalses);
            // null inputs are refused rather than throwing.
            Assert.False(ScriptSpec.checkScriptAction(null, null));
        }

        [Fact]
        public void ModifyMapRunsScriptsOnCopyOfGameMap()
        {
            string maps = Path.Combine(root, "maps");
            // Both paths are static, so they are saved here and restored in finally whatever
            // happens in the test.
            string saved = IOUtility.RA3MapFolder;
            string tmp = GeneralConfig.tmpMapPath;
            IOUtility.RA3MapFolder = maps;
            GeneralConfig.tmpMapPath = Path.Combine(root, "tmpmap");
            try
            {
                newMap().Save("orig", true, maps);
                var map = new Map();

                // modifyMap loads orig from the game map folder, runs the action on it and writes
                // copy under tmpMapPath.
                map.modifyMap("orig", "copy", () => CustomScript.begin().setName("added").condition("CONDITION_TRUE").onTrue("VICTORY").ed("Player_2"));

                // Partial parsing is off again once modifyMap returns.
                Assert.False(ParseConfig.partialParse);
                Assert.True(File.Exists(Path.Combine(GeneralConfig.tmpMapPath, "copy", "copy_art.tga")));
                var loaded = new Map();
                loaded.Load(Path.Combine(GeneralConfig.tmpMapPath, "copy", "copy.map"));
                var container = loaded.assetContainer;
                Assert.Contains("added", container.playerScriptsList.scriptList[playerIndex(container, "Player_2")].scripts.Keys);
            }
            finally
            {
                IOUtility.RA3MapFolder = saved;
                GeneralConfig.tmpMapPath = tmp;
            }
        }
    }
}
