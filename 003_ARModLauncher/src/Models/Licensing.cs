/*
 * Fetches the launcher's online data, which carries a license string, and caches it locally. It
 * then uses that data to decide insider status and play permission. GetOnlineDataAsync wraps
 * DownloadOnlineDataAsync and turns any exception into a null result. DownloadOnlineDataAsync
 * waits for AppData.UuidTask before sending its request. GetLauncherPlayStatus may reset the saved
 * channel to Stable.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CrazyEditor;
using CrazyEditor.Contract;

namespace ARModLauncher.Models;

internal static class Licensing
{
    public static Task<string> GetUuidAsync() => Task.Run(Lizard.Uuid);

    public static async Task<OnlineData?> GetOnlineDataAsync()
    {
        const string MethodName = nameof(GetOnlineDataAsync);

        try
        {
            App.Log($"{MethodName} - Trying to download OnlineData...");
            var onlineData = await DownloadOnlineDataAsync();

            // Only data with a non-blank License is saved to disk. Data without one is still
            // returned to the caller.
            if (!string.IsNullOrWhiteSpace(onlineData?.License))
            {
                App.Log($"{MethodName} - Client is connected to the internet, OnlineData downloaded!");
                // A save failure is logged and swallowed, so the downloaded data is still
                // returned.
                try
                {
                    onlineData.Save(AppData.OnlineDataPath);
                    App.Log($"{MethodName} - Settings saved.");
                }
                catch (Exception ex)
                {
                    App.Log($"{MethodName} - Failed to save online data: {ex}");
                }
                finally
                {
                    App.LogReturn();
                }
            }

            return onlineData;
        }
        catch (Exception ex)
        {
            App.LogError($"{MethodName} - Failure: {ex}.");
            App.LogError($"{MethodName} - Client might not be connected to the Internet.");
            App.LogReturn();
        }

        return null;
    }

    /// <summary>
    /// this function is to check if is insider
    /// </summary>
    /// <param name="onlineData">
    /// The online data.
    /// </param>
    /// <param name="uuid">
    /// The UUID.
    /// </param>
    /// <returns>True if insider is registered</returns>
    public static bool IsInsider(OnlineData onlineData, string uuid) => !string.IsNullOrEmpty(uuid) && new License(onlineData!.License!).IsInsider(uuid);

    public static PlayStatus GetLauncherPlayStatus(bool isInsider)
    {
        // turn to stable channel if out of authorization
        if (!isInsider)
        {
            // The config is saved at once, so the Stable channel persists beyond this call.
            AppData.LauncherConfig.Channel = Channel.Stable;
            AppData.LauncherConfig.Save(AppData.LauncherConfigPath);
        }

        // If the user is an insider, the result is PreloadOnly. If not, but PublicBeta is set, it
        // is also PreloadOnly. Otherwise it is Allow.
        return isInsider || AppData.PublicBeta ? PlayStatus.PreloadOnly : PlayStatus.Allow;
    }

    private static async Task<OnlineData?> DownloadOnlineDataAsync()
    {
        const string MethodName = nameof(DownloadOnlineDataAsync);

        // Waits for the UUID task to complete before any network request. Its result is not read
        // here.
        await AppData.UuidTask;

        var versionUrl = $"{AppData.ApiUrl}/raw/branch/master/ARModLauncher-VersionInfo.txt";
        App.Log($"{MethodName} - " + versionUrl);
        App.LogReturn();

        // On a null download, null is returned and IsConnectedToInternet is never set.
        var onlineData = await JSONSettings<OnlineData>.DownloadFrom(versionUrl);
        if (onlineData == null)
        {
            App.LogError($"{MethodName} - Cannot get info.");
            return null;
        }

        // The flag is set only after a successful download. Exceptions thrown by the download
        // propagate to GetOnlineDataAsync, which returns null.
        onlineData.IsConnectedToInternet = true;

        return onlineData;
    }
}
