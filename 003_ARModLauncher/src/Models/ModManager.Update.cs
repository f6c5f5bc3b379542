using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ARModLauncher.Properties;
using ARModLauncher.Utils;
using Panuon.UI.Silver;
using ZstdSharp;

namespace ARModLauncher.Models;

static partial class ModManager
{
    /// <summary>
    /// Brings the mod to the version of the chosen channel: asks first through the update window,
    /// then takes the incremental patch (.lyix) from an installed version when the feed has one,
    /// else the full package (.zst), and finally drops the old versions unless SaveOldVersion is
    /// set. An installed version equal to the latest one, or no version online, does nothing.
    /// </summary>
    public static async Task TryUpdateMod(OnlineData onlineData, IProgress<string> taskName, IProgress<int?> progress, CancellationToken cancel)
    {
        var config = AppData.LauncherConfig;
        var isInsider = config.Channel == Channel.Insider && !string.IsNullOrWhiteSpace(onlineData.InsiderModVersion);
        var newVersion = isInsider ? onlineData.InsiderModVersion : onlineData.StableModVersion;
        if (string.IsNullOrWhiteSpace(newVersion))
        {
            App.Log("No mod version online, nothing to update.");
            return;
        }

        var installedMods = AppData.AllModData.AllMods.Where(mod => !mod.IsWorldBuilder).ToList();
        if (installedMods.Any(mod => mod.ModVersion == newVersion))
        {
            App.Log($"Mod {newVersion} is installed, nothing to update.");
            return;
        }

        App.Log($"New mod version {newVersion} found ({(isInsider ? "insider" : "stable")}).");
        if (App.CreateUrlWindow(Resources.Update_ModTitle,
                string.Format(isInsider ? Resources.Update_NewTestVersionFound : Resources.Update_NewStableVersionFound, newVersion),
                MessageBoxIcon.Info, Resources.Main_ModUpdateUrlName, AppData.OfficialWebsiteUrl,
                Resources.Message_DefaultButtonContent, isInsider ? UrlType.InsiderModUpdate : UrlType.StableModUpdate) != MessageBoxResult.Yes)
        {
            App.Log("Mod update declined.");
            return;
        }

        try
        {
            await UpdateModAsync(new ModFile(newVersion), installedMods, taskName, progress, cancel);
        }
        catch (OperationCanceledException)
        {
            App.Log("Mod update cancelled.");
            App.ShowMessageBox(Resources.Update_CancelledNotification, MessageBoxIcon.Info);
        }
        catch (Exception e)
        {
            // As for the launcher update, a failure offers the manual download instead.
            App.LogError($"Mod update to {newVersion} failed: {e}");
            App.CreateUrlWindow(Resources.Update_ModTitle, Resources.Update_ErrorWarning, MessageBoxIcon.Error,
                Resources.Main_ModUpdateUrlName, AppData.OfficialWebsiteUrl, Resources.Message_DefaultButtonContent,
                isInsider ? UrlType.InsiderModUpdate : UrlType.StableModUpdate);
        }
    }

    private static async Task UpdateModAsync(ModFile newMod, List<ModFile> installedMods, IProgress<string> taskName, IProgress<int?> progress, CancellationToken cancel)
    {
        var config = AppData.LauncherConfig;
        var newVersion = newMod.ModVersion;
        taskName.Report(Resources.Update_CheckingIncrementalUpdate);
        var (data, fromVersion) = await FindModUpdateAsync(newMod, installedMods.Select(mod => mod.ModVersion).ToList(),
            progress.OnlyOnChanged(), taskName.WithPrefix(Resources.Update_ReadingRSSFeed), cancel);
        if (data is null)
            throw new FileNotFoundException($"Neither a patch nor the package of mod {newVersion} is in the feed");

        var tempFolder = config.TempFolder;
        var modFolder = Path.GetDirectoryName(newMod.ModLyiFilePath)!;
        Directory.CreateDirectory(modFolder);
        if (fromVersion is not null)
        {
            var oldMod = installedMods.First(mod => mod.ModVersion == fromVersion);
            var patchPath = newMod.GetModLyixTempPath(fromVersion);
            App.Log($"Updating mod {fromVersion} -> {newVersion} with patch {patchPath}");
            if (!IsAlreadyDownloaded(patchPath, Aria2DownloadBase.GetAria2TemporaryFile(patchPath)))
                await data.DownloadAsync(tempFolder, newMod.GetModLyixFileName(fromVersion), progress.OnlyOnChanged(),
                    taskName.WithPrefix(Resources.Update_IncrementalUpdateDownlaoding), cancel);

            taskName.Report(Resources.Update_IncrementalUpdating);
            var sourcePath = File.Exists(oldMod.ModLyiFilePath) ? oldMod.ModLyiFilePath : oldMod.ModBigFilePath;
            await PatchApplierProcess.PatchAsync(patchPath, sourcePath, newMod.ModLyiFilePath, progress.OnlyOnChanged(), cancel);
            File.Delete(patchPath);
        }
        else
        {
            var packagePath = newMod.ModZstTempPath;
            App.Log($"Updating mod to {newVersion} with package {packagePath}");
            if (!IsAlreadyDownloaded(packagePath, Aria2DownloadBase.GetAria2TemporaryFile(packagePath)))
                await data.DownloadAsync(tempFolder, newMod.ModZstFileName, progress.OnlyOnChanged(),
                    taskName.WithPrefix(Resources.Update_DownloadingMod), cancel);

            taskName.Report(Resources.Update_ExtractingMod);
            progress.Report(null);
            await Task.Run(() => ExtractModPackage(packagePath, modFolder), cancel);
            File.Delete(packagePath);
        }

        if (!config.SaveOldVersion)
        {
            // Only versions the launcher downloaded itself (ARModFolder\Armor Rush_<version>) are
            // removed; mods the user put in place stay.
            foreach (var oldMod in installedMods.Where(mod => mod.IsNewFile))
            {
                var oldFolder = Path.GetDirectoryName(oldMod.ModLyiFilePath)!;
                App.Log($"Removing old mod version {oldMod.ModFullName} at {oldFolder}");
                FsUtils.DeleteFolder(oldFolder);
            }
        }

        AppData.AllModData.Initialize();
        AppData.AllModData.SelectedMod = AppData.AllModData.AllMods.FirstOrDefault(mod => mod.ModVersion == newVersion) ?? AppData.AllModData.SelectedMod;
        taskName.Report(Resources.Update_Complete);
        App.Log($"Mod updated to {newVersion}.");
    }

    /// <summary>
    /// The patch path wins: a ".lyix" item from one of <paramref name="installedVersions"/> to the
    /// new version gives (patch, that version). Without one the full package "mod/&lt;name&gt;.zst"
    /// gives (package, null); (null, null) when the feed has neither.
    /// </summary>
    internal static async Task<(RssData? Data, string? FromVersion)> FindModUpdateAsync(ModFile newMod, List<string> installedVersions, IProgress<int?> progress, IProgress<string?> taskName, CancellationToken cancel)
    {
        var (patch, fromVersion) = await NetUtils.ReadLyixAsync(AppData.ZenvaLorTorrentFeedUrl, AppData.ZenvaLorTorrentFeedCoronaId, "patch",
            installedVersions, newMod.ModVersion, progress, taskName, cancel);
        if (patch is not null)
            return (patch, fromVersion);

        var package = await NetUtils.ReadRSSAsync(AppData.ZenvaLorTorrentFeedUrl, AppData.ZenvaLorTorrentFeedCoronaId, "mod/" + newMod.ModZstFileName,
            progress, taskName, cancel);
        return (package, null);
    }

    /// <summary>
    /// The package is a tar archive compressed with zstd, holding the files of one version.
    /// </summary>
    internal static void ExtractModPackage(string packagePath, string modFolder)
    {
        Directory.CreateDirectory(modFolder);
        using var file = File.OpenRead(packagePath);
        using var zstd = new DecompressionStream(file);
        TarFile.ExtractToDirectory(zstd, modFolder, true);
    }
}
