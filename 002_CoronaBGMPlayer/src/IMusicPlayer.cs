using System;

namespace CoronaBGMPlayer;

/// <summary>
/// Defines an interface for a class that can play background music.
/// </summary>
public interface IMusicPlayer
{
    /// <summary>
    /// Volume factor for everything this player plays; the interface places no range on it.
    /// </summary>
    float VolumeModifier { get; set; }

    /// <summary>
    /// Updates the current state of the music player.
    /// </summary>
    void Update(in TimeSpan deltaTime);

    /// <summary>
    /// Plays the specified music track
    /// </summary>
    /// <param name="musicId">The id of the track to play.</param>
    /// <param name="trackOffset">The position in the samples file representing the beginning of the track.</param>
    /// <param name="musicOffset">The position in the music file to start playback from.</param>
    /// <param name="maxLength">The maximum amount of time to play the track.</param>
    IMusicPlayerHandle Play(string musicId, TimeSpan trackOffset, TimeSpan musicOffset, TimeSpan maxLength);

    /// <inheritdoc cref="Play(string,TimeSpan,TimeSpan,TimeSpan)"/>
    /// <param name="fadeIn">The amount of time to fade in the music for.</param>
    IMusicPlayerHandle Play(string musicId, TimeSpan trackOffset, TimeSpan musicOffset, TimeSpan maxLength, TimeSpan fadeIn);

    /// <summary>
    /// Stops all tracks started through Play, with no fade-out parameter, unlike
    /// IMusicPlayerHandle.Stop.
    /// </summary>
    void StopAll();
}
