// Stand-in for the unserved package RA3.Tools: writes the game's settings into the registry keys Red Alert 3 reads
// (HKLM\SOFTWARE\Electronic Arts\Electronic Arts\Red Alert 3, 32-bit view). Writing them needs administrator rights.
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace RA3.Tools;

[SupportedOSPlatform("windows")]
public static class Registry
{
    public const string GameKeyPath = @"SOFTWARE\Electronic Arts\Electronic Arts\Red Alert 3";

    /// <summary>
    /// Makes the game read the maps from the user's data folder, where the launcher and the map creator put them.
    /// </summary>
    public static void EnableMapSync()
    {
        using var key = OpenGameKey();
        key.SetValue("UseLocalUserMaps", 0, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Sets the install folder the game and its launchers use; the game expects a trailing backslash.
    /// </summary>
    public static void SetRA3Path(string path)
    {
        var installDir = path.EndsWith('\\') ? path : path + "\\";
        using var key = OpenGameKey();
        key.SetValue("Install Dir", installDir, RegistryValueKind.String);
    }

    /// <summary>
    /// Sets the language ("english", "chinese_t", …) the game installed at <paramref name="path"/> starts in.
    /// </summary>
    public static void SetLanguage(string path, string language)
    {
        using var key = OpenGameKey();
        key.SetValue("Language", language, RegistryValueKind.String);
    }

    private static RegistryKey OpenGameKey()
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        return baseKey.CreateSubKey(GameKeyPath, true);
    }
}
