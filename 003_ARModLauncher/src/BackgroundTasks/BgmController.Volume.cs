using System;

namespace ARModLauncher.BackgroundTasks;

public sealed partial class BgmController
{
    /// <summary>
    /// Reads the game's music volume once, without a retry.
    /// </summary>
    public void UpdateVolume() => UpdateVolume(null);

    /// <summary>
    /// Reads the music volume from the player's Options.ini and announces a change. When the file
    /// is busy, <paramref name="retry"/> is called once a second later.
    /// </summary>
    public void UpdateVolume(Action? retry)
    {
        var volume = GetPlayerMusicVolume(_profilesPath, retry);
        if (GameMusicVolume == volume)
            return;
        GameMusicVolume = volume;
        RaiseEvent(WhatHasChanged.GameMusicVolumeChanged);
    }
}
