using System.Reflection;
using System.Text;
using ARModLauncher.BackgroundTasks;
using ARModLauncher.Models;
using ARModLauncher.Utils;
using AsmResolver;
using AsmResolver.PE.File;

using Xunit;

namespace ARModLauncher.Tests;

/// <summary>
/// The 4GB patch with its backups, the launcher music following the game's Options.ini, and a
/// fixer action run by its key. AppData is set up in a temporary data folder.
/// </summary>
[Collection("AppData")]
public class OptionsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("arml-options-").FullName;

    public OptionsTests()
    {
        AppData.DefaultDataFolder = Path.Combine(_folder, "LauncherData");
        AppData.DocumentModPath = Path.Combine(_folder, "Documents");
        AppData.Initialize();
    }

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// A 32-bit executable with one code section, as the game's ra3_1.12.game is.
    /// </summary>
    private static byte[] BuildExecutable()
    {
        var file = new PEFile();
        file.FileHeader.Machine = MachineType.I386;
        file.FileHeader.Characteristics = Characteristics.Image | Characteristics.Machine32Bit;
        file.OptionalHeader.Magic = OptionalHeaderMagic.PE32;
        file.Sections.Add(new PESection(".text", SectionFlags.ContentCode | SectionFlags.MemoryRead | SectionFlags.MemoryExecute,
            new DataSegment([0x90, 0x90, 0xC3])));
        file.UpdateHeaders();
        using var stream = new MemoryStream();
        file.Write(stream);
        return stream.ToArray();
    }

    [Fact]
    public void Game_4GB_patch_sets_only_the_flag_and_keeps_backups_both_ways()
    {
        var gameFolder = Path.Combine(_folder, "RA3");
        var gameFile = Path.Combine(gameFolder, "Data", "ra3_1.12.game");
        Directory.CreateDirectory(Path.GetDirectoryName(gameFile)!);
        var original = BuildExecutable();
        File.WriteAllBytes(gameFile, original);
        Assert.False(Game4GBPatchInstaller.CheckGamePatch(gameFolder));

        Assert.True(Game4GBPatchInstaller.InstallGamePatch(gameFolder, true));

        var patched = File.ReadAllBytes(gameFile);
        Assert.Equal(original, File.ReadAllBytes(gameFile + "_4gb_unpatched.backup"));
        Assert.Single(Enumerable.Range(0, original.Length).Where(i => original[i] != patched[i]));
        Assert.True(PEFile.FromBytes(patched).FileHeader.Characteristics.HasFlag(Characteristics.LargeAddressAware));

        Assert.False(Game4GBPatchInstaller.InstallGamePatch(gameFolder, false));

        Assert.Equal(original, File.ReadAllBytes(gameFile));
        Assert.Equal(patched, File.ReadAllBytes(gameFile + "_4gb_patched.backup"));
    }

    [Fact]
    public void Patch_check_of_a_missing_game_is_false()
    {
        Assert.False(Game4GBPatchInstaller.CheckGamePatch(Path.Combine(_folder, "NoGame")));
    }

    /// <summary>
    /// directory.ini names the player on its second line as UTF-16 bytes, with '_' and two hex
    /// digits for each byte that is not a plain letter; the first 15 characters are dropped.
    /// </summary>
    private static string EncodeProfileLine(string playerName)
    {
        var line = new StringBuilder();
        foreach (var b in Encoding.Unicode.GetBytes(new string('x', 15) + playerName))
        {
            line.Append(char.IsAsciiLetter((char)b) ? ((char)b).ToString() : $"_{b:X2}");
        }
        return line.ToString();
    }

    [Fact]
    public void Music_volume_follows_the_game_options()
    {
        var profiles = Path.Combine(_folder, "Profiles");
        Directory.CreateDirectory(Path.Combine(profiles, "Tester Two"));
        File.WriteAllLines(Path.Combine(profiles, "directory.ini"), ["[Profiles]", EncodeProfileLine("Tester Two")]);
        File.WriteAllLines(Path.Combine(profiles, "Tester Two", "Options.ini"), ["AudioLOD = High", "MusicVolume = 51"]);

        using var controller = new BgmController();
        // The profiles folder comes from the game's registry entry, which Linux has not.
        typeof(BgmController).GetField("_profilesPath", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(controller, profiles);
        controller.UpdateVolume();

        Assert.Equal(0.5f, controller.GameMusicVolume);
    }

    [Fact]
    public void Steam_fixer_action_writes_the_app_id_into_the_game_folder()
    {
        var gameFolder = Path.Combine(_folder, "steamapps", "common", "Red Alert 3");
        Directory.CreateDirectory(gameFolder);
        AppData.LauncherConfig.GamePath = gameFolder;
        Assert.True(Ra3Utils.DoesRA3NeedSteamAppID(gameFolder));

        LauncherFixer.ActionDictionary[LauncherFixer.ErrType.Steam]();

        Assert.True(File.Exists(Path.Combine(gameFolder, "steam_appid.txt")));
        Assert.False(Ra3Utils.DoesRA3NeedSteamAppID(gameFolder));
    }
}
