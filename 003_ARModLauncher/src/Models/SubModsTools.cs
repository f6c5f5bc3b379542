using System.Diagnostics;

namespace ARModLauncher.Models;

/// <summary>
/// The Crates and Campaign modes load a native DLL into the game. That payload is a host program
/// that is not part of this build, so nothing is injected: the game runs with the add-on's files
/// from the skudef only.
/// </summary>
internal static class SubModsTools
{
    public static void InjectSubModsDll(Process process)
    {
        var modFile = AppData.AllModData.SelectedLaunchMod;
        if (modFile is not { IsPatch: true })
        {
            return;
        }

        App.Log($"SubModsTools: {modFile.ModFullName} would have its DLL injected into process {process.Id}; the native payload is not available, nothing injected.");
    }
}
