/*
 * Checks the bridge calls that fill the page's lists: game maps, plugin descriptions, the map API
 * declaration and terrain textures. Each is read from a fixed folder under the workspace root, so
 * the tests write files there and compare the parsed JSON. When there is nothing to list, the
 * answer is empty text.
 */
using System.IO;
using System.Text.Json;
using Xunit;

namespace mapCreatorFront.Tests
{
    /// <summary>The bridge jobs that fill the page's lists: game maps, plugins, the API text, textures.</summary>
    public class MapBridgeListTests
    {
        [Fact]
        public void getAllMaps_listsFoldersHoldingTheirMapFile()
        {
            using var workspace = new Workspace();
            // Before any map is written, the answer is empty text, not an empty JSON array.
            Assert.Equal("", workspace.mapBridge.getAllMaps());

            workspace.write(Path.Combine("maps", "地图一", "地图一.map"), "");
            // A folder counts as a map only when it holds a .map file named after the folder.
            // noMap holds other.map and is left out.
            workspace.write(Path.Combine("maps", "noMap", "other.map"), "");
            var maps = JsonDocument.Parse(workspace.mapBridge.getAllMaps()).RootElement;

            Assert.Equal(1, maps.GetArrayLength());
            Assert.Equal("地图一", maps[0].GetProperty("label").GetString());
            Assert.Equal(Path.Combine(workspace.root, "maps", "地图一"), maps[0].GetProperty("path").GetString());
        }

        [Fact]
        public void getCustomScriptDescs_readsNameAndTipsFromTheFirstTwoLines()
        {
            using var workspace = new Workspace();
            workspace.write(Path.Combine("plugins", "script", "a.js"), "// 加水\n// 把水位设为 100\nmap.setWaterHeight(100);\n");
            // b.js has only one line and no tips line, so it is not listed.
            workspace.write(Path.Combine("plugins", "script", "b.js"), "// one line only\n");

            var descs = JsonDocument.Parse(workspace.mapBridge.getCustomScriptDescs()).RootElement;

            Assert.Equal(1, descs.GetArrayLength());
            Assert.Equal("加水", descs[0].GetProperty("name").GetString());
            Assert.Equal("把水位设为 100", descs[0].GetProperty("tips").GetString());
            // path is relative, joined from plugins/script, unlike the absolute paths in the other
            // lists.
            Assert.Equal(Path.Combine("plugins/script", "a.js"), descs[0].GetProperty("path").GetString());
            Assert.False(descs[0].GetProperty("isChecked").GetBoolean());
        }

        [Fact]
        public void getCustomScriptDescs_missingFolder_isCreatedAndGivesEmptyText()
        {
            using var workspace = new Workspace();
            // Removing the folder checks that the call creates it again.
            Directory.Delete(Path.Combine(workspace.root, "plugins", "script"));

            Assert.Equal("", workspace.mapBridge.getCustomScriptDescs());
            Assert.True(Directory.Exists(Path.Combine(workspace.root, "plugins", "script")));
        }

        [Fact]
        public void getMapApi_givesTheDeclarationFileOrEmptyText()
        {
            using var workspace = new Workspace();
            Assert.Equal("", workspace.mapBridge.getMapApi());

            // Copies the declaration file shipped next to the test binaries into plugins/defines
            // of the workspace, where the call reads it.
            var shipped = File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "plugins", "defines", "map.d.ts"));
            workspace.write(Path.Combine("plugins", "defines", "map.d.ts"), shipped);

            Assert.Contains("declare const map: CustomMap;", workspace.mapBridge.getMapApi());
        }

        [Fact]
        public void getTextureNamePicMap_namesEachPictureByFileName()
        {
            using var workspace = new Workspace();
            Assert.Equal("", workspace.mapBridge.getTextureNamePicMap());

            // Only the file name matters here. An empty file with a .png name is enough to be
            // listed, named without its extension.
            workspace.write(Path.Combine("data", "terrain", "Dirt_Heidelberg01.png"), "");
            var textures = JsonDocument.Parse(workspace.mapBridge.getTextureNamePicMap()).RootElement;

            Assert.Equal("Dirt_Heidelberg01", textures[0].GetProperty("name").GetString());
            Assert.Equal(Path.Combine(workspace.root, "data", "terrain", "Dirt_Heidelberg01.png"), textures[0].GetProperty("picPath").GetString());
        }
    }
}
