namespace ARModLauncher.Models;

/// <summary>
/// Who is in front: the launcher's own music plays only while it is the launcher.
/// </summary>
public enum GameStartupState
{
    Launcher
}
