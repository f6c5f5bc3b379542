using System;

namespace CoronaBGMPlayer;

/// <summary>
/// Represents a currently playing music track.
/// </summary>
public interface IMusicPlayerHandle
{
    /// <summary>
    /// Gets the position of the music track.
    /// </summary>
    TimeSpan Position { get; }

    /// <summary>
    /// Reports whether this track has stopped; the interface gives no way to restart it.
    /// </summary>
    bool IsStopped { get; }

    /// <summary>
    /// Stops the music track.
    /// </summary>
    /// <param name="fadeOut">The amount of time to fade out the music for.</param>
    void Stop(in TimeSpan fadeOut);
}
