using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ARModLauncher.Utils;

/// <summary>
/// Facts about a Red Alert 3 installation and the start of its World Builders.
/// </summary>
internal static class Ra3Utils
{
    /// <summary>
    /// Steam's id of Red Alert 3, written to steam_appid.txt so the game starts without Steam
    /// restarting it.
    /// </summary>
    private const string SteamAppID = "17480";

    private const string UserGpuPreferencesKey = @"Software\Microsoft\DirectX\UserGpuPreferences";

    public enum GpuPreference
    {
        Default = 0,
        PowerSaving = 1,
        Performance = 2
    }

    /// <summary>
    /// The install folder the game registered (32-bit view), without its trailing backslash, or
    /// null when there is none.
    /// </summary>
    public static string? GetGamePathFromRegistry()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using var key = baseKey.OpenSubKey(RA3.Tools.Registry.GameKeyPath);
        var path = key?.GetValue("Install Dir") as string;
        return string.IsNullOrWhiteSpace(path) ? null : path.TrimEnd('\\', '/');
    }

    /// <summary>
    /// The mod World Builder in the game folder, or null when it is not there.
    /// </summary>
    public static string? GetWBPath(string gamePath)
    {
        if (string.IsNullOrWhiteSpace(gamePath))
        {
            return null;
        }

        var path = Path.Combine(gamePath, "WorldBuilder_Mod_1.12.exe");
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// A valid installation holds RA3.exe and the 1.12 game data.
    /// </summary>
    public static bool IsRA3PathValid(string path) => new RA3.Tools.RA3Instance(path).IsRA3PathValid();

    /// <summary>
    /// A Steam copy (inside a steamapps folder) needs steam_appid.txt until it has one.
    /// </summary>
    public static bool DoesRA3NeedSteamAppID(string path)
    {
        return !string.IsNullOrWhiteSpace(path)
               && path.Contains("steamapps", StringComparison.OrdinalIgnoreCase)
               && !File.Exists(Path.Combine(path, "steam_appid.txt"));
    }

    /// <summary>
    /// An Origin or EA app copy (it has the __Installer folder those clients write) only starts
    /// modded through the DSound proxy.
    /// </summary>
    public static bool DoesRA3NeedDSoundDll(string path)
    {
        return !string.IsNullOrWhiteSpace(path)
               && Directory.Exists(Path.Combine(path, "__Installer"));
    }

    public static void GenerateSteamAppID(string path)
    {
        File.WriteAllText(Path.Combine(path, "steam_appid.txt"), SteamAppID);
    }

    /// <summary>
    /// The graphics preference Windows keeps for the executable, or null when none is stored.
    /// </summary>
    public static GpuPreference? GetGpuPreference(string exe)
    {
        using var key = Registry.CurrentUser.OpenSubKey(UserGpuPreferencesKey);
        if (key?.GetValue(exe) is not string value)
        {
            return null;
        }

        // The value reads like "GpuPreference=2;".
        foreach (var part in value.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            if (pair.Length == 2 && pair[0].Trim() == "GpuPreference" && int.TryParse(pair[1], out var preference))
            {
                return (GpuPreference)preference;
            }
        }

        return null;
    }

    public static void SetGpuPreference(string exe, GpuPreference preference)
    {
        using var key = Registry.CurrentUser.CreateSubKey(UserGpuPreferencesKey);
        key.SetValue(exe, $"GpuPreference={(int)preference};", RegistryValueKind.String);
    }

    /// <summary>
    /// Starts the community (Wu) World Builder with the generated config as its mod config.
    /// </summary>
    public static Task<Process> LaunchWuWorldBuilderAsync(string worldBuilderPath, string configFile)
    {
        return StartWorldBuilderAsync(worldBuilderPath, $"--modConfig={configFile}");
    }

    /// <summary>
    /// Starts the mod World Builder with the generated config.
    /// </summary>
    public static Task<Process> LaunchWorldBuilderAsync(string worldBuilderPath, string configFile)
    {
        return StartWorldBuilderAsync(worldBuilderPath, "-config", configFile);
    }

    private static Task<Process> StartWorldBuilderAsync(string worldBuilderPath, params string[] arguments)
    {
        return Task.Run(() =>
        {
            var startInfo = new ProcessStartInfo(worldBuilderPath)
            {
                WorkingDirectory = Path.GetDirectoryName(worldBuilderPath) ?? string.Empty,
                UseShellExecute = false
            };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            return Process.Start(startInfo) ?? throw new InvalidOperationException($"Cannot start {worldBuilderPath}");
        });
    }
}
