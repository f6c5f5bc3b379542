// Stand-in for the unserved package RA3.Tools: one Red Alert 3 installation and the files of its players.
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace RA3.Tools;

public class RA3Instance
{
    public RA3Instance(string gamePath)
    {
        GamePath = gamePath;
    }

    public string GamePath { get; }

    /// <summary>
    /// Whether the game is to be started through the RA3Bar quick loader rather than RA3.exe itself.
    /// </summary>
    public bool UseBarLauncher { get; set; }

    /// <summary>
    /// A valid installation holds RA3.exe and the 1.12 game data.
    /// </summary>
    public bool IsRA3PathValid()
    {
        return !string.IsNullOrWhiteSpace(GamePath)
               && File.Exists(Path.Combine(GamePath, "RA3.exe"))
               && File.Exists(Path.Combine(GamePath, "Data", "ra3_1.12.game"));
    }

    /// <summary>
    /// Deletes Skirmish.ini from every player profile, so each skirmish starts from the game's defaults.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public void DeleteAllSkirmishINI()
    {
        var profilesFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ReadGameSetting("UserDataLeafName", "Red Alert 3"),
            ReadGameSetting("ProfileFolderName", "Profiles"));
        if (!Directory.Exists(profilesFolder))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(profilesFolder, "Skirmish.ini", SearchOption.AllDirectories))
        {
            File.Delete(file);
        }
    }

    [SupportedOSPlatform("windows")]
    private static string ReadGameSetting(string name, string defaultValue)
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using var key = baseKey.OpenSubKey(Registry.GameKeyPath);
        return key?.GetValue(name) as string ?? defaultValue;
    }
}
