using ARModLauncher.Utils;

namespace ARModLauncher.Models;

/// <summary>
/// The version information the launcher downloads at start (ARModLauncher-VersionInfo.txt under AppData.ApiUrl),
/// saved at AppData.OnlineDataPath so that the last copy serves when offline.
/// </summary>
internal class OnlineData : JSONSettings<OnlineData>
{
    /// <summary>
    /// The licence blob handed to CrazyEditor; a copy without one is not saved.
    /// </summary>
    public string? License { get; set; }

    /// <summary>
    /// The licence passed on to the game through GameIpc.
    /// </summary>
    public string? GameLicense { get; set; }

    public string? LauncherVersion { get; set; }

    public string? StableModVersion { get; set; }

    /// <summary>
    /// The mod version of the insider channel; empty when the insiders get the stable one.
    /// </summary>
    public string? InsiderModVersion { get; set; }

    public string? NewsTitle { get; set; }

    public string? NewsTitle_EN { get; set; }

    public string? NewsContent { get; set; }

    public string? NewsContent_EN { get; set; }

    public string? NewsURL { get; set; }

    public string? NewsURL_EN { get; set; }

    public string? NewsImageURL { get; set; }

    /// <summary>
    /// Set on a freshly downloaded copy; a copy read back from disk says false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsConnectedToInternet { get; set; }
}
