// Stand-in for the audio device: an OutputDeviceConfig whose device writes what it plays to a WAV file.
using NAudio.Wave;

namespace CoronaBGMPlayer;

/// <summary>
/// Chosen through Controller.AudioOutputDeviceConfig like the Windows devices; Path is the WAV file
/// written, replaced each time a device is created.
/// </summary>
public sealed record WaveFileConfig : OutputDeviceConfig
{
    public string Path { get; init; } = "output.wav";

    public override IWavePlayer CreateOutputDevice() => new WaveFilePlayer(Path, Latency);
}
