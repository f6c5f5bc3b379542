// Stand-in for the audio device: an IWavePlayer that pulls its input in real time and writes it to a WAV file.
using System.Diagnostics;
using NAudio.Wave;

namespace CoronaBGMPlayer;

/// <summary>
/// Like a sound card, it reads one block of latency milliseconds at a time on its own thread and keeps
/// at most one block ahead of the wall clock, so the input advances at the speed it would be heard.
/// A read that throws stops playback with that exception.
/// </summary>
public sealed class WaveFilePlayer : IWavePlayer
{
    private readonly string _path;
    private readonly int _latency;
    private readonly object _lock = new();
    private IWaveProvider? _input;
    private WaveFileWriter? _writer;
    private Thread? _thread;
    private volatile PlaybackState _state = PlaybackState.Stopped;

    public WaveFilePlayer(string path, int latency)
    {
        _path = path;
        _latency = latency;
    }

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public PlaybackState PlaybackState => _state;

    /// <summary>
    /// Kept for the interface; the samples are written as read.
    /// </summary>
    public float Volume { get; set; } = 1f;

    public WaveFormat OutputWaveFormat => _input?.WaveFormat ?? throw new InvalidOperationException("Not initialised");

    public void Init(IWaveProvider waveProvider)
    {
        _input = waveProvider;
        _writer = new WaveFileWriter(_path, waveProvider.WaveFormat);
    }

    public void Play()
    {
        if (_input is null)
        {
            throw new InvalidOperationException("Not initialised");
        }
        lock (_lock)
        {
            if (_state == PlaybackState.Stopped)
            {
                _state = PlaybackState.Playing;
                _thread = new Thread(PlaybackThread) { IsBackground = true, Name = "WaveFilePlayer" };
                _thread.Start();
            }
            _state = PlaybackState.Playing;
        }
    }

    public void Pause()
    {
        lock (_lock)
        {
            if (_state == PlaybackState.Playing)
            {
                _state = PlaybackState.Paused;
            }
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_lock)
        {
            _state = PlaybackState.Stopped;
            thread = _thread;
        }
        // Stop may come from the playback thread itself, through a PlaybackStopped handler.
        if (thread is not null && thread != Thread.CurrentThread)
        {
            thread.Join();
        }
    }

    public void Dispose()
    {
        Stop();
        lock (_lock)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    private void PlaybackThread()
    {
        var format = _input!.WaveFormat;
        var buffer = new byte[Math.Max(format.BlockAlign, format.AverageBytesPerSecond * _latency / 1000 / format.BlockAlign * format.BlockAlign)];
        var clock = Stopwatch.StartNew();
        var played = TimeSpan.Zero;
        Exception? error = null;
        try
        {
            while (_state != PlaybackState.Stopped)
            {
                if (_state == PlaybackState.Playing && played <= clock.Elapsed + TimeSpan.FromMilliseconds(_latency))
                {
                    var read = _input.Read(buffer, 0, buffer.Length);
                    lock (_lock)
                    {
                        _writer?.Write(buffer, 0, read);
                        _writer?.Flush();
                    }
                    played += TimeSpan.FromSeconds((double)buffer.Length / format.AverageBytesPerSecond);
                }
                else
                {
                    Thread.Sleep(Math.Max(1, _latency / 4));
                    if (_state == PlaybackState.Paused)
                    {
                        // A pause holds the clock, so playback resumes without catching up.
                        played = clock.Elapsed;
                    }
                }
            }
        }
        catch (Exception e)
        {
            error = e;
            _state = PlaybackState.Stopped;
        }
        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }
}
