using System.Reflection;
using ARModLauncher.Utils;
using RA3.Tools;

namespace ARModLauncher.Models;

/// <summary>
/// The launcher's state: its configuration, the online data, the mods, the paths it works in, its identity and the
/// web addresses it talks to. <see cref="Initialize"/> fills it before any window opens; the web addresses and the
/// folders that come from the user or the machine are settings and can be changed.
/// </summary>
internal static class AppData
{
    #region State

    public static LauncherConfig LauncherConfig { get; private set; } = null!;

    public static AllModData AllModData { get; private set; } = null!;

    /// <summary>
    /// The saved copy after <see cref="Initialize"/>, the downloaded one once it has arrived.
    /// </summary>
    public static OnlineData OnlineData { get; set; } = null!;

    public static RA3Instance RA3Instance { get; set; } = null!;

    public static BattleNetLauncher BattleNet { get; private set; } = null!;

    public static LogWriter LogWriter { get; private set; } = null!;

    /// <summary>
    /// The machine id, read in the background from <see cref="Initialize"/> on.
    /// </summary>
    public static Task<string> UuidTask { get; private set; } = null!;

    /// <summary>
    /// The machine id once <see cref="CompleteInitializationAsync"/> has it; null when it could not be read.
    /// </summary>
    public static string? Uuid { get; private set; }

    public static bool IsInsider { get; private set; }

    public static GameStartupState LauncherPlayStatus { get; set; } = GameStartupState.Launcher;

    public static bool LaunchingVanillaRa3 { get; set; }

    public static bool EnableAria2LogFile { get; set; }

    public static bool EnableWindowEffects { get; set; } = true;

    #endregion

    #region Identity

    public const string Name = "ARModLauncher";

    public static string LauncherVersion { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.1.0.0";

    /// <summary>
    /// The version of the mod chosen for launching, if any.
    /// </summary>
    public static string? CurrentModVersion => AllModData?.SelectedLaunchMod?.ModVersion;

    public const string LatestInstallerFileName = "ARModLauncherSetup.exe";

    /// <summary>
    /// A public beta lets every user play; this build is none.
    /// </summary>
    public const bool PublicBeta = false;

    #endregion

    #region Paths

    public static string ExeRoot => AppContext.BaseDirectory;

    /// <summary>
    /// Where the launcher keeps its configuration, log, downloads and mods unless the user chose another data folder.
    /// </summary>
    public static string DefaultDataFolder { get; set; } = Path.Combine(ExeRoot, "Data");

    public static string DefaultResourceFolder => Path.Combine(ExeRoot, "Resources");

    public static string LogPath => Path.Combine(DefaultDataFolder, "Launcher.log");

    public static string LauncherConfigPath => Path.Combine(DefaultDataFolder, "LauncherConfig.json");

    public static string OnlineDataPath => Path.Combine(DefaultDataFolder, "OnlineData.json");

    public static string CustomContentFolder => Path.Combine(DefaultDataFolder, "CustomContent");

    /// <summary>
    /// A user's own mod configuration, added to every temporary .skudef when it exists.
    /// </summary>
    public static string CustomConfigFilePath => Path.Combine(CustomContentFolder, "Custom.skudef");

    public static string BattleNetPath => Path.Combine(DefaultDataFolder, "BattleNet");

    /// <summary>
    /// The background pictures the main window shows in turn.
    /// </summary>
    public static string ArtworkFolder => Path.Combine(DefaultDataFolder, "Artworks");

    public static string BGMPath => Path.Combine(DefaultResourceFolder, "BGM", "BGM.xml");

    public static string LuaPluginPath => Path.Combine(ExeRoot, "bin", "RA3LuaPlugin.dll");

    /// <summary>
    /// The game's own mod folder in the user's documents.
    /// </summary>
    public static string DocumentModPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Red Alert 3", "Mods");

    public static string Ra3Path => Path.Combine(LauncherConfig.GamePath, "RA3.exe");

    /// <summary>
    /// The folders the launcher writes to: created by <see cref="Initialize"/>, and opened to the user by the
    /// permission fixer (--setupdirectories).
    /// </summary>
    public static IEnumerable<string> Folders => new[] { DefaultDataFolder, CustomContentFolder, BattleNetPath, ArtworkFolder };

    /// <summary>
    /// The World Builder's own archives (in its folder), loaded with every mod.
    /// </summary>
    public static IEnumerable<string> WorldBuilderIncludes => new[] { "WBData.big" };

    #endregion

    #region Web addresses (settings)

    public static string ApiUrl { get; set; } = "http://127.0.0.1:8080";

    public static string ZenvaLorTorrentFeedUrl { get; set; } = "http://127.0.0.1:8080/feed.xml";

    public static string ZenvaLorTorrentFeedCoronaId { get; set; } = "corona";

    public static string LauncherUpdateUrl { get; set; } = "http://127.0.0.1:8080/launcher";

    public static string OfficialWebsiteUrl { get; set; } = "http://127.0.0.1:8080";

    public static string BattleNetOfficialWebsiteUrl { get; set; } = "http://127.0.0.1:8080/battlenet";

    public static string BattleNetUpdateUrl { get; set; } = "http://127.0.0.1:8080/battlenet/version.json";

    public static string BattleNetServerHost { get; set; } = "127.0.0.1";

    public static string GuideStep2TutorialUrl { get; set; } = "http://127.0.0.1:8080/guide";

    public static UrlHyperLinkLibrary WingCloudLink { get; set; } =
        new(Properties.Resources.Main_WingCloudName, "http://127.0.0.1:8080/download/wingcloud");

    public static UrlHyperLinkLibrary BaiduCloudLink { get; set; } =
        new(Properties.Resources.Main_BaiduCloudName, "http://127.0.0.1:8080/download/baidu");

    public static UrlHyperLinkLibrary ModdbLink { get; set; } =
        new(Properties.Resources.Main_ModdbName, "http://127.0.0.1:8080/download/moddb");

    public static UrlHyperLinkLibrary DiscordLink { get; set; } =
        new(Properties.Resources.Main_DiscordName, "http://127.0.0.1:8080/discord");

    public static UrlHyperLinkLibrary LauncherChangelogLink { get; set; } =
        new(Properties.Resources.Main_LauncherChangelog, "http://127.0.0.1:8080/changelog");

    public static UrlHyperLinkLibrary LauncherChangelogLink_EN { get; set; } =
        new(Properties.Resources.Main_LauncherChangelog, "http://127.0.0.1:8080/changelog/en");

    public static IEnumerable<UrlHyperLinkLibrary> QQGroupLinkList { get; set; } = new[]
    {
        new UrlHyperLinkLibrary(Properties.Resources.Main_QQGroup03, "http://127.0.0.1:8080/qq/3"),
        new UrlHyperLinkLibrary(Properties.Resources.Main_QQGroup04, "http://127.0.0.1:8080/qq/4")
    };

    #endregion

    #region Lifecycle

    /// <summary>
    /// Creates the folders, opens the log, loads the configuration and the saved online data, finds the mods and
    /// starts reading the machine id. A data folder the user may not write to throws UnauthorizedAccessException.
    /// </summary>
    public static void Initialize()
    {
        foreach (var folder in Folders)
        {
            Directory.CreateDirectory(folder);
        }

        LogWriter = new LogWriter(LogPath);
        UuidTask = Licensing.GetUuidAsync();

        LauncherConfig = LauncherConfig.Load(LauncherConfigPath);
        LauncherConfig.CreateDirectories();
        OnlineData = OnlineData.Load(OnlineDataPath);
        RA3Instance = new RA3Instance(LauncherConfig.GamePath);
        BattleNet = new BattleNetLauncher();

        AllModData = new AllModData();
        AllModData.Initialize();
    }

    /// <summary>
    /// Reads the machine id, downloads the online data (else keeps the saved copy), checks the insider licence and the
    /// game path.
    /// </summary>
    public static async Task<InitResult> CompleteInitializationAsync()
    {
        try
        {
            Uuid = await UuidTask;
        }
        catch (Exception e)
        {
            App.LogError($"Cannot read the machine id: {e}");
            Uuid = null;
        }

        await UpdateOnlineDataAsync();

        // Only insiders (or everyone, in a public beta) may use the launcher; the others are sent to the sign-up.
        IsInsider = Licensing.IsInsider(OnlineData, Uuid ?? string.Empty);
        var playStatus = Licensing.GetLauncherPlayStatus(IsInsider);
        App.Log($"Insider: {IsInsider}, play status: {playStatus}");
        if (!IsInsider && !PublicBeta)
        {
            return InitResult.NotAuthorized;
        }

        if (!RA3Instance.IsRA3PathValid())
        {
            return InitResult.InvalidGamePath;
        }

        return InitResult.Initialized;
    }

    /// <summary>
    /// Downloads the online data; the downloaded copy replaces <see cref="OnlineData"/>. Null when offline.
    /// </summary>
    public static async Task<OnlineData?> UpdateOnlineDataAsync()
    {
        var onlineData = await Licensing.GetOnlineDataAsync();
        if (onlineData is not null)
        {
            OnlineData = onlineData;
        }

        return onlineData;
    }

    public static void SaveConfig() => LauncherConfig.Save(LauncherConfigPath);

    #endregion
}
