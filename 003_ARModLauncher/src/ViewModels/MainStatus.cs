/*
 * States the main window shows, from initializing through game launch to application exit.
 */
namespace ARModLauncher.ViewModels;

/// <summary>
/// 主窗口显示的状态
/// </summary>
public enum MainStatus
{
    Initializing,
    InvalidGamePath,
    UpdatingLauncher,
    NotAuthorized,
    UpdatingMod,
    UpdatingBattleNet,
    FixingProblems,
    Normal,
    GameLaunching,
    GameLaunched,
    ExitApplication
}
