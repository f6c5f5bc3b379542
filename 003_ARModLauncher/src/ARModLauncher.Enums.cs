/*
 * Defines the option sets the launcher uses: game mode, update channel, download method, display
 * mode, game and launcher language, initialization result and play status. Most members carry a
 * Description attribute with a Chinese label. Several also carry a Display attribute whose Name is
 * a key in Properties.Resources, so a label can come from either attribute. InitResult and
 * PlayStatus carry no attributes at all.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace ARModLauncher;

/// <summary>
/// 游戏模式
/// </summary>
public enum ARSpMode
{
    /// <summary>
    /// Each mode pairs a fixed Chinese Description with a localized Display name from the
    /// resources, and explicit values fix the integer behind each member.
    /// </summary>
    [Description("常规模式")]
    [Display(ResourceType = typeof(Properties.Resources), Name = nameof(Properties.Resources.Option_GeneralGameModeDefault))]
    Normal = 0,
    [Description("捡箱子模式")]
    [Display(ResourceType = typeof(Properties.Resources), Name = nameof(Properties.Resources.Option_GeneralGameModeCrates))]
    Crates = 1,
    [Description("战役模式")]
    [Display(ResourceType = typeof(Properties.Resources), Name = nameof(Properties.Resources.Option_GeneralGameModeCampaign))]
    Campaign = 2
}

/// <summary>
/// 绑定渠道
/// </summary>
public enum Channel
{
    /// <summary>
    /// Unlike ARSpMode, these members carry only a Description, so no localized Display name exists
    /// for them.
    /// </summary>
    [Description("稳定版")]
    Stable = 0,
    [Description("测试版")]
    Insider = 1
}

/// <summary>
/// 绑定下载类型
/// </summary>
public enum DownloadChannel
{
    [Description("极速下载（BT+HTTP）")]
    BT = 0,
    [Description("HTTP直链（Only HTTP）")]
    HTTP = 1
}

/// <summary>
/// 显示方式
/// </summary>
public enum GameDisplayMode
{
    [Description("全屏")]
    [Display(ResourceType = typeof(Properties.Resources), Name = nameof(Properties.Resources.Option_DisplayModeFullScreen))]
    FullScreen = 0,
    [Description("窗口化")]
    [Display(ResourceType = typeof(Properties.Resources), Name = nameof(Properties.Resources.Option_DisplayModeWindowed))]
    Windowed = 1,
    [Description("全屏窗口化")]
    [Display(ResourceType = typeof(Properties.Resources), Name = nameof(Properties.Resources.Option_DisplayModeFullScreenWindowed))]
    FullScreenWindowed = 2
}

/// <summary>
/// 游戏语言环境
/// </summary>
public enum GameLang
{
    [Description("简体中文")]
    [Display(ResourceType = typeof(Properties.Resources), Name = nameof(Properties.Resources.Option_Language_zhcn))]
    CHS = 0,
    [Description("English")]
    [Display(ResourceType = typeof(Properties.Resources), Name = nameof(Properties.Resources.Option_Language_enus))]
    ENG = 1
}

/// <summary>
/// 游戏初始化结果
/// </summary>
public enum InitResult
{
    /// <summary>
    /// No explicit values here, so members take 0 to 4 in declaration order, and reordering them
    /// changes their integers.
    /// </summary>
    UpdaterLauncherOrExitApplication,
    NotAuthorized,
    NeedCheckModUpdates,
    InvalidGamePath,
    Initialized
}

public enum LauncherLang
{
    [Description("简体中文")]
    CHS = 0,
    [Description("English")]
    ENG = 1
}

/// <summary>
/// 游戏启动状态
/// </summary>
public enum PlayStatus
{
    Allow,
    PreloadOnly
}
