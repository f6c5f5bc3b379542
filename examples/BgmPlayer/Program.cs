// Plays a track list for some seconds into a WAV file through the WaveFileConfig stand-in device,
// printing track, state and position changes. With --make-tones it first writes a tone for every
// listed WAV music that is missing; with --game a stand-in game client drives the state machine.
using System.Diagnostics;
using CoronaBGMPlayer;
using GameIPC;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

if (args.Length < 3 || !double.TryParse(args[1], out var seconds))
{
    Console.Error.WriteLine("usage: BgmPlayer <track list.xml> <seconds> <output.wav> [--make-tones] [--game]");
    return 1;
}
var (trackList, output) = (Path.GetFullPath(args[0]), Path.GetFullPath(args[2]));
var clock = Stopwatch.StartNew();
void Print(string text) => Console.WriteLine($"[{clock.Elapsed.TotalSeconds,5:0.0} s] {text}");

if (args.Contains("--make-tones"))
{
    var frequency = 220.0;
    foreach (var music in XmlInterop.Load(trackList).Musics.Values.Where(path => path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)))
    {
        if (!File.Exists(music))
        {
            var tone = new SignalGenerator(44100, 2) { Frequency = frequency, Gain = 0.3 }.Take(TimeSpan.FromSeconds(10));
            WaveFileWriter.CreateWaveFile16(music, tone);
            Print($"wrote {music} ({frequency} Hz, 10 s)");
        }
        frequency *= 1.5;
    }
}

using var controller = new Controller();
controller.AudioOutputDeviceConfig = new WaveFileConfig { Path = output };
var shownSecond = -1;
controller.PropertyChanged += (_, message) =>
{
    switch (message)
    {
        case PropertyMessage<string> text:
            Print($"{text.Type} = {text.Value}");
            break;
        case PropertyMessage<bool> flag:
            Print($"{flag.Type} = {flag.Value}");
            break;
        case PropertyMessage<TimeSpan> { Type: nameof(Controller.CurrentPosition) } position when (int)position.Value.TotalSeconds != shownSecond:
            shownSecond = (int)position.Value.TotalSeconds;
            Print($"{controller.CurrentTrackId} at {position.Value:mm\\:ss\\.f}");
            break;
    }
};
controller.LoadXml(trackList);
Print($"loaded {controller.Tracks.Count()} tracks, {controller.Musics.Count} musics; playing {controller.CurrentTrackId}");
controller.Playing = true;

if (args.Contains("--game"))
{
    // The game: local player 1 starts a match and destroys two enemy tanks; the match ends, and a
    // second before the end the game quits.
    using var game = new GameClient();
    game.Connect(TimeSpan.FromSeconds(10));
    game.SetPlayer(1);
    game.StartMatch();
    Print("game: connected, player 1, match started");
    Thread.Sleep(TimeSpan.FromSeconds(seconds / 4));
    game.UnitDestroyed(2, "Tank");
    game.UnitDestroyed(2, "Tank");
    Print("game: two tanks of player 2 destroyed");
    Thread.Sleep(TimeSpan.FromSeconds(seconds / 4));
    game.EndMatch();
    Print("game: match ended");
    Thread.Sleep(TimeSpan.FromSeconds(seconds - 1) - clock.Elapsed);
    Print("game: disconnecting");
}
Thread.Sleep(TimeSpan.FromSeconds(seconds) - clock.Elapsed);
Print($"stopped; wrote {output}");
return 0;
