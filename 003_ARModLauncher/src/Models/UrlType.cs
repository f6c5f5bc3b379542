namespace ARModLauncher.Models;

/// <summary>
/// 链接类型
/// </summary>
public enum UrlType
{
    /// <summary>
    /// Values are implicit, so inserting a member renumbers those after it.
    /// </summary>
    LauncherUpdate,
    StableModUpdate,
    InsiderModUpdate,
}
