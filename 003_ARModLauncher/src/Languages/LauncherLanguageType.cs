namespace ARModLauncher.Languages;

/// <summary>
/// The launcher language under the name some files use; it is <see cref="LauncherLang"/>.
/// </summary>
internal static class LauncherLanguageType
{
    public const LauncherLang ChineseSimplified = LauncherLang.CHS;
}
