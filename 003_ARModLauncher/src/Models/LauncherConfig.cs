/*
 * Holds every launcher, game, audio and debug setting that is kept as JSON through the
 * JSONSettings base, together with the folder paths derived from them. The constructor fills in
 * defaults, and for the game path it reads the registry. The folder properties are excluded from
 * JSON and are recomputed from DataFolder on each read, so changing DataFolder moves them all at
 * once. CreateDirectories makes the four working folders beneath that root, and ToString
 * serializes the current instance to JSON.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using Json = System.Text.Json.Serialization;
using ARModLauncher.Utils;

namespace ARModLauncher.Models;

/// <summary>
/// 通过JSON序列化存储。
/// </summary>
internal class LauncherConfig : JSONSettings<LauncherConfig>, INotifyPropertyChanged
{
    /// <summary>
    /// Declared to satisfy INotifyPropertyChanged; the auto-property setters shown here do not
    /// raise it.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    #region Properties

    // 启动器原有选项
    public string LauncherVersion { get; set; }                         // 最后一次运行后的Version
    public string BattleNetVersion { get; set; }                        // BattleNet最后一次运行后的Version
    public bool ShowWizardWindow { get; set; }                          // 是否显示警告窗口
    public string ChargeWarningHash { get; set; }                       // 付费Mod的Hash值
    public int WindowPositionX { get; set; }                            // 启动器X坐标
    public int WindowPositionY { get; set; }                            // 启动器Y坐标
    public string SelectedModName { get; set; }                         // 上次选定的Mod名
    public ARSpMode SelectedSpMode { get; set; }                        // 上次选定的SP模式
    public string SelectedWBModName { get; set; }                       // 上次选定的世界编辑器Mod名
    public LauncherLang LauncherLanguage { get; set; }                  // 启动器界面语言
    public bool UpdateAtLaunch { get; set; }                            // 是否在启动时检查更新
    public bool ShowNews { get; set; }                                  // 是否显示新闻
    public bool RunAsAdmin { get; set; }                                // 上次启动器是否使用管理员运行
    public bool DownloadAfterExit { get; set; }                         // 是否退出后下载

    // 游戏设置
    public GameLang GameLanguage { get; set; }                          // 游戏语言
    public GameDisplayMode GameDisplayMode { get; set; }                // 游戏显示模式
    public bool GameUseCustomRes { get; set; }                          // 使用自定义分辨率
    public int GameResolutionX { get; set; }                            // 自定义分辨率宽度
    public int GameResolutionY { get; set; }                            // 自定义分辨率高度
    public string SelectedSkyBoxName { get; set; }                      // 上次选定的天空盒名
    public bool EnableHDShadow { get; set; }                            // 启用高清阴影
    public string GamePath { get; set; }                                // 游戏路径
    public string WorldBuilderPath { get; set; }                        // 世界编辑器路径
    public string GameParameter { get; set; }                           // 游戏启动参数

    // 游戏高级设置
    public bool AlwaysEnableEngineFix { get; set; }                     // 每次启动都检查Engine修复
    public bool EnableAutoHook { get; set; }                            // 启用自动钩子
    public bool UseDSoundDll { get; set; }                              // 使用DSound.dll替代引擎修复
    public bool EnableBattleNet { get; set; }                           // 启用BattleNet兼容
    public bool UpdateBattleNet { get; set; }                           // 是否更新BattleNet
    /// <summary>
    /// Keyed by string, each entry holding a list of content settings; it starts as an empty
    /// dictionary, not null.
    /// </summary>
    public Dictionary<string, IList<CustomContentSetting>> CustomContentPlaysets { get; set; }  // 玩法集列表
    public string SelectedPlayset { get; set; }                         // 上次选定的玩法集

    // 进阶与其他特性
    public string? DataFolder { get; set; }                             // 储存Mod的数据文件夹
    public bool SaveOldVersion { get; set; }                            // 保存旧版本
    public Channel Channel { get; set; }                                // 下载分支
    public DownloadChannel DownloadChannel { get; set; }

    // BGM播放器配置
    public bool EnableCompact { get; set; }                             // 是否启用BGM播放器增强兼容模式
	public bool EnableBgmPlayer { get; set; }                           // 是否启用BGM播放器
    public float BGMWeight { get; set; }                                // BGM播放器音量
	public bool UseBGMEditor { get; set; }                              // 是否使用BGM播放器音频编辑器
    public bool FixGameAudioDevice { get; set; }                        // 是否强制指定输出设备
    public BackgroundTasks.BgmDeviceMode BGMDeviceMode { get; set; }    // 输出设备模式
    public BackgroundTasks.BgmDevice BGMDevice { get; set; }            // 输出设备

    // 调试配置
    public bool DisableSkyAndPatches { get; set; }                      // 禁用天空盒和补丁
    public bool GenerateDump { get; set; }                              // 为游戏进程生成dmp
    public bool GenerateDesyncDebugFile { get; set; }                   // 为四机调试生成调试文本

    #endregion

    #region Json Ignored Properties

    /// <summary>
    /// None of these computed paths are serialized; each read combines them from the current
    /// DataFolder, e.g. DataFolder "D:\Data" yields ARModFolder "D:\Data\Armor Rush" and
    /// TempModFolder "D:\Data\Temp\Mod".
    /// </summary>
    [Json.JsonIgnore]
    public string ActualDataFolder => !string.IsNullOrWhiteSpace(DataFolder) ? DataFolder : AppData.DefaultDataFolder;
    [Json.JsonIgnore]
    public string ARModFolder => Path.Combine(ActualDataFolder, "Armor Rush");
    [Json.JsonIgnore]
    public string ARWBFolder => Path.Combine(ActualDataFolder, "Armor Rush WB");
    [Json.JsonIgnore]
    public string TempFolder => Path.Combine(ActualDataFolder, "Temp");
    [Json.JsonIgnore]
    public string TempModFolder => Path.Combine(TempFolder, "Mod");
    [Json.JsonIgnore]
    public string ImagesFolder => Path.Combine(ActualDataFolder, "Images");
    /// <summary>
    /// Based on the executable root rather than the data folder, so changing DataFolder does not
    /// move this path.
    /// </summary>
    [Json.JsonIgnore]
    public string MapCreatorFolder => Path.Combine(AppData.ExeRoot, "tools", "MapCreator");
    #endregion

    /// <summary>
    /// 以默认配置初始化实例。
    /// </summary>
    public LauncherConfig()
    {
        // 启动器原有选项
        LauncherVersion = AppData.LauncherVersion;
        BattleNetVersion = "0.0.0.0";
        ShowWizardWindow = true;
        ChargeWarningHash = string.Empty;
        WindowPositionX = 0;
        WindowPositionY = 0;
        SelectedModName = string.Empty;
        SelectedWBModName = string.Empty;
        LauncherLanguage = LauncherLang.CHS;
        UpdateAtLaunch = true;
        ShowNews = true;
        RunAsAdmin = false;
        DownloadAfterExit = false;

        // 游戏设置
        GameLanguage = GameLang.CHS;
        GameDisplayMode = GameDisplayMode.FullScreen;
        GameUseCustomRes = false;
        // A resolution is stored even though GameUseCustomRes starts false, so switching the
        // option on has a ready value.
        GameResolutionX = 2560;
        GameResolutionY = 1440;
        SelectedSkyBoxName = string.Empty;
        // The registry lookup may throw, so any exception is caught and GamePath falls back to an
        // empty string; a null result is also turned into empty. This keeps construction of the
        // defaults from failing.
        try
        {
            GamePath = Ra3Utils.GetGamePathFromRegistry() ?? string.Empty;
        }
        catch
        {
            GamePath = string.Empty;
        }
        // Must run after GamePath is set because it derives the editor path from it; when no game
        // path was found it receives an empty string, and a null result becomes empty.
        WorldBuilderPath = Ra3Utils.GetWBPath(GamePath) ?? string.Empty;
        GameParameter = string.Empty;
        EnableHDShadow = false;

        // 游戏高级设置
        AlwaysEnableEngineFix = false;
        EnableAutoHook = false;
        UseDSoundDll = false;
        EnableBattleNet = true;
        // Copies EnableBattleNet's default once, so both start true; the two properties stay
        // independent afterwards.
        UpdateBattleNet = EnableBattleNet;
        CustomContentPlaysets = [];
        SelectedPlayset = string.Empty;

        // 进阶与其他特性
        DataFolder = null;
        SaveOldVersion = false;
        Channel = Channel.Stable;
        DownloadChannel = DownloadChannel.BT;

        // BGM播放器配置
        EnableBgmPlayer = true;
        EnableCompact = false;
        BGMWeight = 0.65f;
        UseBGMEditor = false;
        FixGameAudioDevice = false;
        BGMDeviceMode = BackgroundTasks.BgmDeviceMode.Wasapi;
        // No output device is chosen by default; only the mode is preset.
        BGMDevice = null;

        // 调试配置
        DisableSkyAndPatches = false;
        GenerateDump = false;
        GenerateDesyncDebugFile = false;
    }

    /// <summary>
    /// 创建数据路径下的需求文件夹，错误不捕获。
    /// </summary>
    public void CreateDirectories()
    {
        // Each of the four folders is created only if it is missing, and only created folders are
        // logged. Directory.CreateDirectory also builds missing parents, so a missing data root is
        // created too. Exceptions are left to the caller.
        App.Log("At LauncherConfig.CreateDirectories(): ");
        foreach (var folder in new[]{ARModFolder, ARWBFolder, TempFolder, ImagesFolder})
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
                App.Log($"     Created folder: {folder}");
            }
        }
        // Reached only when no folder creation threw.
        App.LogReturn();
    }

    /// <summary>
    /// 所有值转换为字串，即转存为JSON字符串。
    /// </summary>
    /// <returns>装载所有属性的JSON字符串。</returns>
    public override string ToString() => JsonSerializer.Serialize(this);
}
