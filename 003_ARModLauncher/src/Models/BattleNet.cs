using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using ARModLauncher.Properties;
using ARModLauncher.Utils;

namespace ARModLauncher.Models;

/// <summary>
/// What the Battle.Net live content needs. The order matters: every kind up to and including
/// Noneed means there is nothing to install.
/// </summary>
public enum BattleNetUpdateKind
{
    CheckFailed,
    Noneed,
    NeedUpdate,
    NeedInstall
}

/// <summary>
/// The labels the options window shows for the Battle.Net compatibility (AppData.BattleNet).
/// </summary>
internal class BattleNetLauncher : INotifyPropertyChanged
{
    private string _pingLabelText = string.Empty;
    private string _versionLabelText = string.Empty;
    private long _pingTime = -1;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string PingLabelText
    {
        get => _pingLabelText;
        set
        {
            if (string.Equals(_pingLabelText, value, StringComparison.Ordinal))
                return;
            _pingLabelText = value;
            PropertyChanged?.Invoke(this, PropertyChangedEventArgsCache.PingLabelText);
        }
    }

    public string VersionLabelText
    {
        get => _versionLabelText;
        set
        {
            if (string.Equals(_versionLabelText, value, StringComparison.Ordinal))
                return;
            _versionLabelText = value;
            PropertyChanged?.Invoke(this, PropertyChangedEventArgsCache.VersionLabelText);
        }
    }

    /// <summary>
    /// Round trip in milliseconds of the last ping, -1 when it failed.
    /// </summary>
    public long PingTime
    {
        get => _pingTime;
        set
        {
            if (_pingTime == value)
                return;
            _pingTime = value;
            PropertyChanged?.Invoke(this, PropertyChangedEventArgsCache.PingTime);
        }
    }
}

internal static class BattleNet
{
    public const string DllName = "BattleNet.dll";

    /// <summary>
    /// The live content DLL that is injected into the game.
    /// </summary>
    public static string DllPath => Path.Combine(AppData.BattleNetPath, DllName);

    /// <summary>
    /// Pings the Battle.Net server and refreshes the labels. Failures only show in the label.
    /// </summary>
    public static async Task Ping()
    {
        var launcher = AppData.BattleNet;
        launcher.VersionLabelText = string.Format(Resources.Main_BattleNetVersion, AppData.LauncherConfig.BattleNetVersion);
        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            var reply = await ping.SendPingAsync(AppData.BattleNetServerHost, 3000);
            if (reply.Status == IPStatus.Success)
            {
                launcher.PingTime = reply.RoundtripTime;
                launcher.PingLabelText = string.Format(Resources.Main_BattleNetPingSuccess, reply.RoundtripTime);
                return;
            }
            App.Log($"BattleNet ping to {AppData.BattleNetServerHost}: {reply.Status}");
        }
        catch (Exception e)
        {
            App.LogError($"BattleNet ping to {AppData.BattleNetServerHost} failed: {e.Message}");
        }
        launcher.PingTime = -1;
        launcher.PingLabelText = Resources.Main_BattleNetPingFailed;
    }

    /// <summary>
    /// The live content DLL goes into the game when the compatibility is enabled and the DLL is
    /// installed. The injection is done by the native payload, a host program that is not part of
    /// this build, so here it is only logged.
    /// </summary>
    public static void InjectBattleNet(Process process)
    {
        if (!AppData.LauncherConfig.EnableBattleNet)
            return;
        if (!File.Exists(DllPath))
        {
            App.LogError($"BattleNet live content not found: {DllPath}");
            return;
        }
        App.Log($"BattleNet: {DllPath} would be injected into process {process.Id}; the native payload is not available, nothing injected.");
    }
}

/// <summary>
/// The version file at AppData.BattleNetUpdateUrl (JSON): the latest live content, its
/// changelogs and the zip that holds it.
/// </summary>
internal record BattleNetVersionData(string LiveContentVersion, string? ChangelogEN, string? ChangelogCN, string DownloadUrl);

internal class BattleNetUpdater
{
    public BattleNetVersionData? VersionData { get; private set; }

    /// <summary>
    /// No readable latest version: CheckFailed; not installed: NeedInstall; installed version at
    /// least the latest: Noneed; otherwise (older or unreadable): NeedUpdate.
    /// </summary>
    public async Task<BattleNetUpdateKind> CheckUpdateKindAsync()
    {
        try
        {
            using var client = new HttpClient();
            VersionData = await client.GetFromJsonAsync<BattleNetVersionData>(AppData.BattleNetUpdateUrl);
        }
        catch (Exception e)
        {
            App.LogError($"Cannot read BattleNet version from {AppData.BattleNetUpdateUrl}: {e.Message}");
            VersionData = null;
        }

        var kind = VersionData is null || !Version.TryParse(VersionData.LiveContentVersion, out var latestVersion) ? BattleNetUpdateKind.CheckFailed
            : !File.Exists(BattleNet.DllPath) ? BattleNetUpdateKind.NeedInstall
            : Version.TryParse(AppData.LauncherConfig.BattleNetVersion, out var installed) && installed >= latestVersion ? BattleNetUpdateKind.Noneed
            : BattleNetUpdateKind.NeedUpdate;
        App.Log($"BattleNet installed {AppData.LauncherConfig.BattleNetVersion}, latest {VersionData?.LiveContentVersion}: {kind}");
        return kind;
    }

    /// <summary>
    /// Downloads the zip named by VersionData, unpacks it over AppData.BattleNetPath and records the
    /// new version in the config.
    /// </summary>
    public async Task UpdateLiveContentAsync(IProgress<string> taskName, IProgress<int?> progress, IProgress<string> speed, CancellationToken cancel)
    {
        var data = VersionData ?? throw new InvalidOperationException("No BattleNet version data; call CheckUpdateKindAsync first.");
        var tempFolder = AppData.LauncherConfig.TempFolder;
        var fileName = Path.GetFileName(new Uri(data.DownloadUrl).AbsolutePath);
        var zipPath = Path.Combine(tempFolder, fileName);
        // A stale copy would be taken as complete, so the zip is always fetched anew.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        var aria2TempPath = Aria2DownloadBase.GetAria2TemporaryFile(zipPath);
        if (File.Exists(aria2TempPath)) File.Delete(aria2TempPath);

        App.Log($"Downloading BattleNet live content {data.LiveContentVersion} from {data.DownloadUrl}");
        await Aria2Download.DownloadAsync(data.DownloadUrl, tempFolder, fileName, progress.OnlyOnChanged(), speed!, cancel);

        taskName.Report(Resources.Update_Unzipping);
        progress.Report(null);
        await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, AppData.BattleNetPath, true), cancel);
        File.Delete(zipPath);

        AppData.LauncherConfig.BattleNetVersion = data.LiveContentVersion;
        AppData.SaveConfig();
        AppData.BattleNet.VersionLabelText = string.Format(Resources.Main_BattleNetVersion, data.LiveContentVersion);
        App.Log($"BattleNet live content {data.LiveContentVersion} installed to {AppData.BattleNetPath}");
    }
}
