/*
 * Defines the intermediate shapes that the XML serializer reads and writes: a root with include
 * paths and a mixed item array, plus include, music-file and unit-weight entries that are
 * immutable and set only through their constructors.
 */
using System.IO;

namespace CoronaBGMPlayer;

internal class XmlBgmData
{
    public Include[]? Includes { get; set; }

    public object[]? Items { get; set; }
}

internal class Include
{
    public string Path { get; }

    public Include(string path)
    {
        Path = path;
    }
}

internal class MusicFile
{
    public string MusicId { get; }
    public string Path { get; }

    public MusicFile(string musicId, string path)
    {
        MusicId = musicId;
        Path = path;
    }
}

internal class UnitWeight
{
    public string UnitId { get; }
    public double Weight { get; }

    public UnitWeight(string unitId, double weight)
    {
        // Rejects null, empty or whitespace ids when the entry is built, whether it comes from XML
        // or from Save.
        if (string.IsNullOrWhiteSpace(unitId))
        {
            throw new InvalidDataException($"Invalid unit id: `{unitId ?? "null"}`");
        }
        UnitId = unitId;
        Weight = weight;
    }
}
