/*
 * Exercises mod scanning, playsets, temporary .skudef generation, command-line rewriting and
 * launches against real files under a fresh temporary root. The constructor points AppData's data
 * and documents folders into that root. It installs a log writer, a LauncherConfig whose game path
 * is inside it, an empty AllModData and online data carrying a game licence, then creates the
 * config's folders. AppData is static and shared, so the tests sit in one xUnit collection, which
 * runs them one after another. Dispose deletes the whole root, and the helpers create empty files
 * or shell scripts that record their arguments.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using ARModLauncher.BackgroundTasks;
using ARModLauncher.Models;
using ARModLauncher.Utils;
using CommandLine;
using Xunit;

namespace ARModLauncher.Tests;

/// <summary>
/// Mod scan, playsets, the temporary .skudef, argument rewriting and the game and World Builder
/// launches, in a temporary data folder, documents folder and game folder.
/// </summary>
[Collection("AppData")]
public class ModTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty directory with
    /// this prefix.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("arml-mods-").FullName;
    private readonly LauncherConfig _config;

    public ModTests()
    {
        AppData.DefaultDataFolder = Path.Combine(_root, "Data");
        AppData.DocumentModPath = Path.Combine(_root, "Documents", "Mods");
        Directory.CreateDirectory(AppData.DefaultDataFolder);
        // These three properties are set by name through SetAppData; the other AppData members are
        // assigned directly.
        SetAppData(nameof(AppData.LogWriter), new LogWriter(Path.Combine(_root, "Launcher.log")));
        _config = new LauncherConfig { GamePath = Path.Combine(_root, "Game") };
        SetAppData(nameof(AppData.LauncherConfig), _config);
        SetAppData(nameof(AppData.AllModData), new AllModData());
        AppData.OnlineData = new OnlineData { GameLicense = "game-licence" };
        // CreateDirectories runs only after GamePath and the AppData folders above are set, since
        // the folders it makes are based on them.
        _config.CreateDirectories();
    }

    /// <summary>
    /// The recursive delete also removes the fake programs and their args.txt files.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// If the name matches no public property, GetProperty gives null and the null-forgiving call
    /// throws NullReferenceException.
    /// </summary>
    private static void SetAppData(string property, object value) =>
        typeof(AppData).GetProperty(property)!.SetValue(null, value);

    private static string Touch(params string[] parts)
    {
        var path = Path.Combine(parts);
        // Parent folders are created first, so any depth of path works; an existing file is
        // overwritten with empty content.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    /// <summary>
    /// A stand-in executable: a shell script that writes its arguments to args.txt beside it.
    /// </summary>
    private static string FakeProgram(params string[] parts)
    {
        var path = Touch(parts);
        // The whole loop's output is redirected, so each argument lands on its own line of
        // args.txt beside the script; running it needs /bin/sh and the execute bit set below.
        File.WriteAllText(path, "#!/bin/sh\nfor a in \"$@\"; do echo \"$a\"; done > \"$(dirname \"$0\")/args.txt\"\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private static async Task<string[]> ReadArguments(string program)
    {
        var file = Path.Combine(Path.GetDirectoryName(program)!, "args.txt");
        // This polls up to 100 times at 50 ms, about 5 s, for the launched script to create
        // args.txt. The shell creates the file before the loop writes to it, hence the extra 100
        // ms wait. If the file never appears, ReadAllLines throws FileNotFoundException.
        for (var i = 0; i < 100 && !File.Exists(file); i++)
            await Task.Delay(50);
        await Task.Delay(100);
        return File.ReadAllLines(file);
    }

    private class Reports<T> : IProgress<T>
    {
        public List<T> Values { get; } = new();
        /// <summary>
        /// The lock lets reports arriving on any thread be added without racing each other.
        /// </summary>
        public void Report(T value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public void InitMods_finds_downloaded_skudef_world_builder_and_sub_mods()
    {
        Touch(_config.ARModFolder, "Armor Rush_1.5", "Armor Rush_1.5.lyi");
        // This folder also holds a .lyi, so it is still expected as a downloaded mod despite the
        // leftover .skudef; 1.4 has only a .skudef.
        Touch(_config.ARModFolder, "Armor Rush_1.5", "Armor Rush_1.5.skudef"); // generated at an earlier launch
        Touch(_config.ARModFolder, "Armor Rush_1.4", "Armor Rush_1.4.skudef");
        Touch(AppData.DocumentModPath, "Test", "Test_1.0.skudef");
        Touch(AppData.DocumentModPath, "Test", "Test_0.9m.skudef");
        Touch(_config.ARWBFolder, "Armor Rush_1.5m", "Armor Rush_1.5m.skudef");
        Touch(_config.ActualDataFolder, "ARCrates", "Armor Rush_1.5", "ARCrates_2.lyi");
        Touch(_config.ActualDataFolder, "ARCampaign", "Armor Rush_1.4", "ARCampaign_1.big");
        _config.SelectedModName = "Armor Rush_1.5";
        _config.SelectedSpMode = ARSpMode.Crates;
        var data = AppData.AllModData;

        data.InitMods();

        // Expected order is the documents-folder mod first, then the downloaded versions with 1.5
        // ahead of 1.4.
        Assert.Equal(["Test_1.0", "Armor Rush_1.5", "Armor Rush_1.4"], data.AllMods.Select(mod => mod.ModFullName));
        // IsNewFile is expected true only for Armor Rush_1.5, the one folder holding a .lyi.
        Assert.Equal([false, true, false], data.AllMods.Select(mod => mod.IsNewFile));
        // Test_0.9m sits beside Test_1.0 yet is expected among the World Builder mods, as is Armor
        // Rush_1.5m from ARWBFolder. SelectedWBModName, which the test never sets, must become the
        // first of them.
        Assert.Equal(["Test_0.9m", "Armor Rush_1.5m"], data.AllWBMods.Select(mod => mod.ModFullName));
        Assert.Equal("Test_0.9m", _config.SelectedWBModName);
        // Supported versions are the subfolder names under ARCrates and ARCampaign, whether they
        // hold a .lyi or a .big.
        Assert.Equal(["Armor Rush_1.5"], data.AllARCratesSupportVersions);
        Assert.Equal(["Armor Rush_1.4"], data.AllARCampaignSupportVersions);
        var launchMod = data.SelectedLaunchMod!;
        // With Armor Rush_1.5 selected in Crates mode, the mod to launch is the ARCrates_2 add-on.
        // It is a patch whose PatchMod is the same object as SelectedMod.
        Assert.Equal("ARCrates_2", launchMod.ModFullName);
        Assert.True(launchMod.IsPatch);
        Assert.Same(data.SelectedMod, launchMod.PatchMod);
    }

    [Fact]
    public void Temporary_skudef_of_a_crates_launch_loads_mod_add_on_custom_config_and_active_contents()
    {
        var lyi = Touch(_config.ARModFolder, "Armor Rush_1.5", "Armor Rush_1.5.lyi");
        var chs = Touch(_config.ARModFolder, "Armor Rush_1.5", "AR_chs_1.5.big");
        var crates = Touch(_config.ActualDataFolder, "ARCrates", "Armor Rush_1.5", "ARCrates_2.big");
        var maps = Touch(AppData.CustomContentFolder, "Maps", "maps.big");
        // The content's FilePath is relative to the json's folder. Its full name, used by the
        // playset below, is Id_Version, here Maps_1.
        File.WriteAllText(Path.Combine(AppData.CustomContentFolder, "Maps", "maps.json"), """{"Id":"Maps","Version":"1","FilePath":"maps.big"}""");
        Touch(AppData.CustomConfigFilePath);
        _config.CustomContentPlaysets = new() { ["Mine"] = [new CustomContentSetting("Maps_1", true)] };
        _config.SelectedSpMode = ARSpMode.Crates;
        AppData.AllModData.Initialize();
        var mod = AppData.AllModData.SelectedLaunchMod!;

        Assert.True(ModManager.GenerateTempSkudefFile(mod));

        // Both generated files start with the same three lines: mod-game 1.12, the custom config,
        // then the .big of each active content.
        string[] common = ["mod-game 1.12", $"add-config {AppData.CustomConfigFilePath}", $"add-big {maps}"];
        // The add-on's file then pulls in the base mod's temporary .skudef before its own crates
        // .big.
        Assert.Equal([.. common, $"add-config {mod.PatchMod!.TempModSkudefFilePath}", $"add-big {crates}"],
            File.ReadAllLines(mod.TempModSkudefFilePath));
        // AR_misc_1.5.big is never created, yet it is expected in the listing after the .lyi and
        // the language .big.
        var misc = Path.Combine(_config.ARModFolder, "Armor Rush_1.5", "AR_misc_1.5.big");
        Assert.Equal([.. common, $"add-big {lyi}", $"add-big {chs}", $"add-big {misc}"],
            File.ReadAllLines(mod.PatchMod.TempModSkudefFilePath));

        var missing = new ModFile("2.0");
        // ModFile("2.0") has no files on disk, so generation fails and MissingFilePath is expected
        // to name its .lyi path.
        Assert.False(ModManager.GenerateTempSkudefFile(missing));
        Assert.Equal(missing.ModLyiFilePath, missing.MissingFilePath);
    }

    [Fact]
    public void Playsets_are_rebuilt_from_the_config_added_reordered_and_deleted()
    {
        File.WriteAllText(Touch(AppData.CustomContentFolder, "a", "a.json"), """{"Id":"A","Version":"1","FilePath":"a.big"}""");
        // b.json gives no FilePath. c.json is not valid JSON, and InitCustomContents must not
        // throw on it.
        File.WriteAllText(Touch(AppData.CustomContentFolder, "b.json"), """{"Id":"B","Version":"2"}""");
        File.WriteAllText(Touch(AppData.CustomContentFolder, "c.json"), "{ not json");
        _config.CustomContentPlaysets = new() { ["Saved"] = [new("B_2", true), new("Gone_1", true)] };
        var data = AppData.AllModData;

        data.InitCustomContents();

        Assert.Equal(Path.Combine(AppData.CustomContentFolder, "a", "a.big"), data.AllCustomContents[0].FilePath);
        var saved = data.SelectedCustomContentPlayset!;
        // Loading the saved playset keeps B_2 active and drops Gone_1, which has no matching
        // content. A_1, which the playset lacked, is appended as inactive.
        Assert.Equal([("B_2", true), ("A_1", false)], saved.Items.Select(item => (item.FullName, item.IsActive)));

        data.AddNewPlayset("New");
        // Adding the same name twice yields only one new playset. It becomes the selected one with
        // every item inactive.
        data.AddNewPlayset("New");
        Assert.Equal(["Saved", "New"], data.AllCustomContentPlaysets.Select(playset => playset.Name));
        Assert.Equal("New", data.SelectedCustomContentPlayset!.Name);
        Assert.All(data.SelectedCustomContentPlayset.Items, item => Assert.False(item.IsActive));

        // Moving the first item down swaps A_1 and B_2 and renumbers Index to 0 and 1. The ends
        // then report IsNotFirst and IsNotLast as false.
        saved.Items[0].MoveDownPlaysetItem.Execute(null);
        Assert.Equal(["A_1", "B_2"], saved.Items.Select(item => item.FullName));
        Assert.Equal([0, 1], saved.Items.Select(item => item.Index));
        Assert.False(saved.Items[0].IsNotFirst);
        Assert.False(saved.Items[1].IsNotLast);

        // What the DeletePlayset command leaves; saving then drops the playset from the config.
        data.AllCustomContentPlaysets = data.AllCustomContentPlaysets.Where(playset => playset.Name != "New").ToList();
        // SaveToConfig writes the playsets in their current state: the removed New is gone, and
        // Saved keeps the swapped order with each item's active flag.
        data.SaveToConfig();
        Assert.Equal(["Saved"], _config.CustomContentPlaysets.Keys);
        Assert.Equal([new CustomContentSetting("A_1", false), new CustomContentSetting("B_2", true)], _config.CustomContentPlaysets["Saved"]);
    }

    [Fact]
    public void Game_command_line_is_rewritten_to_start_the_mod()
    {
        var game = Touch(_config.GamePath, "Data", "ra3_1.12.game");
        File.WriteAllText(game, "... <<< DID YOU REMEMBER TO BUILD DATA??? >>> ...");
        var gameConfig = Path.Combine(_config.GamePath, "Data", "RA3_english_1.12.SkuDef");
        Touch(_config.ARModFolder, "Armor Rush_1.5", "Armor Rush_1.5.lyi");
        var mod = new ModFile("1.5");

        // The true flag turns on auto hook. The line below shows that with it off, even vanilla
        // arguments are left alone.
        var result = GameLauncher.RewriteArguments($"\"{game}\" -config \"{gameConfig}\" -win", true, mod)!;

        var dataPath = Path.Combine(AppData.DefaultDataFolder, "SpecialModData");
        var newConfig = Path.Combine(dataPath, "RA3_english_1.12.Skudef");
        var arguments = result.NewArguments.SplitArgs(false);
        // The -config value is replaced by a new file under SpecialModData, spelled .Skudef.
        // -modconfig with the temporary skudef and -runver 1.12 are appended after the original
        // -win.
        Assert.Equal([game, "-config", newConfig, "-win", "-modconfig", mod.TempModSkudefFilePath, "-runver", "1.12"], arguments);
        Assert.True(File.Exists(mod.TempModSkudefFilePath));
        var searchPath = Path.Combine(dataPath, "mods", "Armor Rush");
        Assert.True(Directory.Exists(searchPath));
        // The new file first adds the original config. It then sets a semicolon-separated search
        // path: the mod's folder under SpecialModData/mods, big:, and the original config's
        // folder.
        Assert.Equal([$"add-config {gameConfig}", $"set-search-path {searchPath};big:;{Path.GetDirectoryName(gameConfig)}"], File.ReadAllLines(newConfig));
        using var lua = JsonDocument.Parse(result.LuaBridgeCustomData);
        Assert.Equal("1.5", lua.RootElement.GetProperty("modVersion").GetString());
        Assert.Equal(dataPath, lua.RootElement.GetProperty("dataPath").GetString());
        Assert.Equal("game-licence", result.GameLicense);
        Assert.Contains("writedump -", result.DebugCommand);
    }

    [Fact]
    public void Game_command_line_of_vanilla_without_auto_hook_of_another_mod_or_without_config_is_left_alone()
    {
        var mod = new ModFile("1.5");

        // Each call returns null for a different reason: auto hook off; -modconfig already naming
        // another mod; or no -config argument, even though the -modconfig names this mod.
        Assert.Null(GameLauncher.RewriteArguments("game -config RA3.SkuDef", false, mod));
        Assert.Null(GameLauncher.RewriteArguments("game -config RA3.SkuDef -modconfig Other_1.0.skudef", true, mod));
        Assert.Null(GameLauncher.RewriteArguments("game -modconfig Armor Rush_1.5.skudef", true, mod));
    }

    [Fact]
    public void World_builder_command_line_gets_the_world_builder_mod_unless_another_is_given()
    {
        var wbMod = new ModFile(Path.Combine(_config.ARWBFolder, "WB"), "WB_1.0m", true);

        var result = GameLauncher.RewriteWuWorldBuilderArguments("\"C:\\Program Files\\WB\\WorldBuilder.exe\" -a^^b", wbMod)!;

        // The doubled caret comes back as one, and the World Builder mod's skudef is appended as a
        // single quoted --modConfig argument.
        Assert.Equal($"\"C:\\Program Files\\WB\\WorldBuilder.exe\" -a^b \"--modConfig={wbMod.ModSkudefFilePath}\"", result.NewArguments);
        Assert.Equal("", result.LuaBridgeCustomData);
        // A command line that already carries another --modConfig is left alone.
        Assert.Null(GameLauncher.RewriteWuWorldBuilderArguments("WorldBuilder.exe --modConfig=Other_1.0.skudef", wbMod));
    }

    [Fact]
    public async Task GameIpc_answers_the_hook_of_a_world_builder_with_the_rewritten_command_line()
    {
        var wbMod = new ModFile(Path.Combine(_config.ARWBFolder, "WB"), "WB_1.0m", true);
        AppData.AllModData.SelectedWBMod = wbMod;
        // Run must return while the pipe server keeps listening, because the client connects only
        // afterwards.
        new GameIpc().Run();

        using var client = new NamedPipeClientStream(".", GameIpc.ServerName, PipeDirection.InOut);
        await client.ConnectAsync(10000);
        // The encoder writes no byte order mark ahead of the first line, and leaveOpen keeps the
        // pipe open when the writer is disposed, so the reply can still be read.
        using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, true);
        // Of the two lines sent, the answer is built from the second, the full command line: its
        // -x survives and the mod config is appended.
        await writer.WriteLineAsync("C:\\WB\\WorldBuilder.exe");
        await writer.WriteLineAsync("C:\\WB\\WorldBuilder.exe -x");
        await writer.FlushAsync();
        using var reader = new StreamReader(client, leaveOpen: true);
        // The reply is one JSON line with camelCase property names, so the options are needed to
        // map them onto OutputMessage.
        var answer = JsonSerializer.Deserialize<GameIpc.OutputMessage>((await reader.ReadLineAsync())!,
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })!;

        Assert.Equal($"C:\\WB\\WorldBuilder.exe -x \"--modConfig={wbMod.ModSkudefFilePath}\"", answer.NewArguments);
        Assert.Equal("game-licence", answer.GameLicense);
    }

    [Fact]
    public async Task Missing_required_file_fails_verification() =>
        Assert.False(await Experimental.IntegrityVerifier.VerifyFile(new(Path.Combine(_root, "missing.dll"), 0, 0, true), Experimental.IntegrityVerifier.Mode.Fast));

    [Fact]
    public async Task LaunchModAsync_starts_the_game_with_the_temporary_skudef()
    {
        var ra3 = FakeProgram(_config.GamePath, "RA3.exe");
        // RA3.exe and the 1.12 .game file are both needed for RA3Instance to pass IsRA3PathValid.
        Touch(_config.GamePath, "Data", "ra3_1.12.game");
        AppData.RA3Instance = new RA3.Tools.RA3Instance(_config.GamePath);
        Touch(_config.ARModFolder, "Armor Rush_1.5", "Armor Rush_1.5.lyi");
        _config.GameDisplayMode = GameDisplayMode.Windowed;
        var mod = new ModFile("1.5");
        var progress = new Reports<LaunchProgress>();

        Assert.True(await GameLauncher.LaunchModAsync(mod, progress));

        // The recorded arguments show the mod switches first and the Windowed display mode's -win
        // last.
        Assert.Equal(["-modconfig", mod.TempModSkudefFilePath, "-runver", "1.12", "-win"], await ReadArguments(ra3));
        Assert.True(File.Exists(mod.TempModSkudefFilePath));
        // Take(2) allows further progress reports after Launching and Launched.
        Assert.Equal([LaunchProgress.Launching, LaunchProgress.Launched], progress.Values.Take(2));
    }

    [Theory]
    [InlineData("WorldBuilder_Mod_1.12.exe", "-config", null)]
    [InlineData("WorldBuilder.exe", null, "--modConfig=")]
    public async Task World_builder_starts_with_the_generated_config(string exe, string? option, string? prefix)
    {
        var worldBuilder = FakeProgram(_root, "WB", exe);
        var wbMod = new ModFile(Path.Combine(_config.ARWBFolder, "WB"), "WB_1.0m", true);
        Touch(wbMod.ModSkudefFilePath);
        var progress = new Reports<LaunchProgress>();

        // LaunchWorldBuilderAsync returns a function, and calling it with the progress sink
        // performs the launch.
        Assert.True(await WorldBuilderLauncher.LaunchWorldBuilderAsync(wbMod, worldBuilder)(progress));

        var config = Path.Combine(_config.TempFolder, "AutoGeneratedWBConfig.txt");
        // WorldBuilder_Mod_1.12.exe is expected to get -config and the file as two arguments;
        // WorldBuilder.exe gets one --modConfig= argument.
        string[] expected = option is null ? [prefix + config] : [option, config];
        Assert.Equal(expected, await ReadArguments(worldBuilder));
        // The generated config sets a search path, adds StaticVersion.big from the resource
        // folder, adds the mod's skudef, then adds WBData.big from the executable's own folder.
        Assert.Equal(["set-search-path big:;.", $"add-big {Path.Combine(AppData.DefaultResourceFolder, "StaticVersion.big")}",
            $"add-config {wbMod.ModSkudefFilePath}", $"add-big {Path.Combine(_root, "WB", "WBData.big")}"], File.ReadAllLines(config));
    }
}
