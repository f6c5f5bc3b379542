using System;
using System.Collections.Generic;

namespace CoronaBGMPlayer;

/// <summary>
/// Unit ids compare ignoring case, so Tank and tank collide on Load; music ids stay case-sensitive.
/// </summary>
public class BgmData
{
    /// <summary>
    /// Gets the list of <see cref="Track"/>s.
    /// </summary>
    public List<Track> Tracks { get; set; } = new();

    /// <summary>
    /// Gets the mapping from musicIds to musicPath.
    /// </summary>
    public Dictionary<string, string> Musics { get; set; } = new();

    /// <summary>
    /// Gets the mapping from unitIds to weights.
    /// </summary>
    public Dictionary<string, double> UnitWeights { get; set; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets the Fsm config.
    /// </summary>
    public FsmConfig? FsmConfig { get; set; }
}
