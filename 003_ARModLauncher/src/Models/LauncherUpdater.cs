/*
 * Updates the launcher by reading the release feed for the installer, downloading it to the temp
 * folder unless it is already there, and starting it elevated with the launcher root as its
 * target. The steps run in this order: feed lookup, then the optional download, then process
 * start. The method returns as soon as the installer has been launched.
 */
namespace ARModLauncher.Models;

using System.Diagnostics;
using Utils;
using Properties;

internal static class LauncherUpdater
{
    public static async Task UpgradeLauncherTask(IProgress<int?> progress, IProgress<string> taskName, CancellationToken cancel)
    {
        var path = "launcher/" + AppData.LatestInstallerFileName;
        App.Log($"Obtaining RSS Data from feed ({AppData.ZenvaLorTorrentFeedUrl}, {AppData.ZenvaLorTorrentFeedCoronaId}, {path})");
        var result = await NetUtils.ReadRSSAsync(AppData.ZenvaLorTorrentFeedUrl, AppData.ZenvaLorTorrentFeedCoronaId, path, progress.OnlyOnChanged(), taskName.WithPrefix(Resources.Update_ReadingRSSFeed), cancel);
        // A null feed result stops the update with FileNotFoundException before anything is
        // downloaded or launched.
        if (result == null)
        {
            throw new FileNotFoundException($"Failed to retrieve RSS mod data for launcher installer");
        }

        var downloadedFile = Path.Combine(AppData.LauncherConfig.TempFolder, AppData.LatestInstallerFileName);

        // The aria2 temporary file path is passed along with the target, so the check sees both
        // the finished file and the partial-download marker.
        if (!ModManager.IsAlreadyDownloaded(downloadedFile, Aria2DownloadBase.GetAria2TemporaryFile(downloadedFile)))
        {
            App.Log($"Downloading newest launcher installer...");
            await result.DownloadAsync(AppData.LauncherConfig.TempFolder, AppData.LatestInstallerFileName, progress.OnlyOnChanged(), taskName.WithPrefix(Resources.Update_LauncherUpdating), cancel);
        }

        App.Log("Installer downloaded to [" + downloadedFile + "]");

        var startInfo = new ProcessStartInfo(downloadedFile)
        {
            FileName = downloadedFile
        };

        // "/D=" followed by ExeRoot is the installer's target directory argument.
        startInfo.Arguments = "/D=" + AppData.ExeRoot;

        // The "runas" verb only takes effect with UseShellExecute set to true; together they
        // request elevation.
        startInfo.UseShellExecute = true;
        startInfo.Verb = "runas";

        App.Log("Installer command line arguments: " + startInfo.FileName + "; " + startInfo.Arguments);
        App.Log("Will launch the installer now!");

        // Process.Start does not wait for the installer to exit.
        Process.Start(startInfo);
    }
}
