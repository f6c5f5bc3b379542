using System.IO.Pipes;
using GameIPC;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

// Every Controller listens on the same pipe name, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CoronaBGMPlayer.Tests;

internal static class PrivatePipes
{
    /// <summary>
    /// On Linux a pipe is a socket in the temp folder; a folder of this run's own keeps other runs
    /// on the machine off the pipe name.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseOwnTempFolder()
    {
        var folder = Directory.CreateTempSubdirectory("bgm-tests").FullName;
        Environment.SetEnvironmentVariable("TMPDIR", folder + "/");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, true);
    }
}

/// <summary>
/// Track lists, tone files and a playing Controller in a temporary folder.
/// </summary>
internal sealed class Bgm : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("bgm").FullName;
    public string Output => Path.Combine(Folder, "output.wav");
    public LuaController Controller { get; } = new();
    public List<IPropertyMessage> Messages { get; } = new();
    private bool _stopped;

    public Bgm()
    {
        Controller.PropertyChanged += (_, message) => { lock (Messages) Messages.Add(message); };
    }

    public static string Jump(string target, string fade = "00:00") =>
        $"<JumpTo TargetTrackId=\"{target}\" TargetOffset=\"00:00\" FadeOutDelay=\"00:00\" FadeOutDuration=\"{fade}\" TargetFadeInDelay=\"00:00\" TargetFadeInDuration=\"{fade}\" />";

    public static string Track(string id, string music, string checkPoints = "") =>
        $"<Track Id=\"{id}\" MusicId=\"{music}\" StartOffset=\"00:00\" Length=\"00:04\" BeatsPerMinutes=\"120\" BeatsPerBar=\"4\"><CheckPoints>{checkPoints}</CheckPoints></Track>";

    public static string CheckPoint(string time, string condition, string destination, string defaultDestinations = "") =>
        $"<CheckPoint Time=\"{time}\"><Destinations><Item Key=\"{condition}\"><Value>{destination}</Value></Item></Destinations>"
        + $"<DefaultDestinations>{defaultDestinations}</DefaultDestinations></CheckPoint>";

    public string TrackList(string items)
    {
        var path = Path.Combine(Folder, "BGM.xml");
        File.WriteAllText(path, $"<XmlBgmData><Items>{items}</Items></XmlBgmData>");
        return path;
    }

    public static void Tone(string path, double frequency, float gain = 0.8f) =>
        WaveFileWriter.CreateWaveFile16(path, new SignalGenerator(44100, 2) { Frequency = frequency, Gain = gain }.Take(TimeSpan.FromSeconds(4)));

    /// <summary>
    /// Loads the list and plays it into Output.
    /// </summary>
    public void Play(string items)
    {
        Controller.AudioOutputDeviceConfig = new WaveFileConfig { Path = Output, Latency = 50 };
        Controller.LoadXml(TrackList(items));
        Controller.Playing = true;
    }

    public static void WaitFor(Func<bool> condition, double seconds = 5)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Largest absolute sample written to Output, read once the Controller is stopped.
    /// </summary>
    public float OutputPeak()
    {
        Stop();
        using var reader = new WaveFileReader(Output);
        var samples = reader.ToSampleProvider();
        var buffer = new float[4096];
        var peak = 0f;
        for (int read; (read = samples.Read(buffer, 0, buffer.Length)) > 0;)
        {
            peak = Math.Max(peak, buffer.Take(read).Max(Math.Abs));
        }
        return peak;
    }

    /// <summary>
    /// Disposes the Controller, which closes Output; later calls do nothing.
    /// </summary>
    public void Stop()
    {
        if (_stopped)
        {
            return;
        }
        _stopped = true;
        Controller.Dispose();
        // The pipe reader closes its listener later, on its own thread. Until then a game client
        // would still get through to it, and the next Controller could not listen.
        WaitFor(() =>
        {
            using var probe = new NamedPipeClientStream(".", GameClient.PipeName);
            try
            {
                probe.Connect(0);
                return false;
            }
            catch (TimeoutException)
            {
                return true;
            }
        });
    }

    public void Dispose()
    {
        Stop();
        Directory.Delete(Folder, true);
    }

    public sealed class LuaController : Controller
    {
        public object LuaState => _lua["state"];
    }
}
