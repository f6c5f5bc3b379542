namespace cfOS.Classes;

/// <summary>
/// The launcher language under the name UrlWindow uses; it is <see cref="ARModLauncher.LauncherLang"/>.
/// </summary>
internal static class LanguageClass
{
    internal static class LanguageEnum
    {
        public const ARModLauncher.LauncherLang Chinese = ARModLauncher.LauncherLang.CHS;
    }
}
