/*
 * Plays music files into one shared mixer that feeds a single output device. Play resolves a music
 * Id to a file path through Musics and wraps the file in a reader. It then matches the reader's
 * sample rate and channel count to the mixer, caps it at a maximum length, and adds it as a
 * handle. Update prunes handles and readers that have finished. The output device is built from
 * Config and rebuilt when playback stops with an error. _lock guards the lists and the Musics and
 * Config values, while the device reference and the volume value are swapped with Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using CoronaBGMPlayer.NAudioReaders;

namespace CoronaBGMPlayer
{
    public sealed class NAudioPlayer : IMusicPlayer, IDisposable
    {
        private readonly object _lock = new();
        private readonly SampleProvider _sampleProvider;
        /// <summary>
        /// Handles and readers added by Play; StopAll stops them, but they leave these lists only
        /// in Update or Dispose.
        /// </summary>
        private readonly List<NAudioHandle> _tracked = new();
        private readonly List<AutoDisposeFileReader> _disposables = new();
        private ImmutableDictionary<string, string> _musics = ImmutableDictionary<string, string>.Empty;
        private float _volumeModifier = 1f;
        private OutputDeviceConfig _config = new WasapiConfig();
        private IWavePlayer? _outputDevice;

        public event EventHandler<string>? MissingMusicId;

        public event EventHandler<string>? InvalidSampleRate;

        public event EventHandler<int>? SamplesRead
        {
            add => _sampleProvider.SamplesRead += value;
            remove => _sampleProvider.SamplesRead -= value;
        }

        public ImmutableDictionary<string, string> Musics
        {
            get
            {
                lock (_lock)
                {
                    return _musics;
                }
            }
            set
            {
                lock (_lock)
                {
                    _musics = value;
                }
            }
        }

        public float VolumeModifier
        {
            // CompareExchange with equal comparand and new value never changes the field, so it
            // acts as an atomic read.
            get => Interlocked.CompareExchange(ref _volumeModifier, 0f, 0f);
            set => Interlocked.Exchange(ref _volumeModifier, value);
        }

        public OutputDeviceConfig Config
        {
            get
            {
                lock (_lock)
                {
                    return _config;
                }
            }
            set
            {
                // The device is rebuilt before the config is stored, so a config whose device
                // fails to start is not kept.
                InitializeOutputDevice(value);
                lock (_lock)
                {
                    _config = value;
                }
            }
        }

        public WaveFormat WaveFormat => _sampleProvider.WaveFormat;

        public NAudioPlayer(int sampleRate = 44100, int channels = 2)
        {
            // For example 44100 Hz stereo 32-bit float.
            var waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
            // ReadFully makes the mixer always return the full requested count, padding with
            // silence, so the device keeps running when no input is added.
            _sampleProvider = new SampleProvider(waveFormat) { ReadFully = true };
            // The default WASAPI device exists only on Windows; elsewhere the device comes from Config.
            if (OperatingSystem.IsWindows())
                InitializeOutputDevice(Config);
        }

        public void Dispose()
        {
            DisposeOutputDevice(ref _outputDevice);
            using var _ = new Locker(_lock);
            _tracked.Clear();
            _disposables.ForEach(disposable =>
            {
                disposable.Dispose();
            });
            _disposables.Clear();
        }

        public void Update(in TimeSpan deltaTime)
        {
            using (new Locker(_lock))
            {
                _tracked.RemoveAll(track => track.IsStopped);
                _disposables.RemoveAll(disposable => disposable.IsDisposed);
            }
        }

        public IMusicPlayerHandle Play(string musicId, TimeSpan trackOffset, TimeSpan musicOffset, TimeSpan maxLength)
        {
            return Play(musicId, trackOffset, musicOffset, maxLength, TimeSpan.Zero);
        }

        public IMusicPlayerHandle Play(string musicId, TimeSpan trackOffset, TimeSpan musicOffset, TimeSpan maxLength, TimeSpan fadeIn)
        {
            using var _ = new Locker(_lock);
            return InternalPlay(musicId, trackOffset, musicOffset, maxLength, fadeIn);
        }

        public void StopAll()
        {
            using var _ = new Locker(_lock);
            _tracked.ForEach(track => track.Stop(TimeSpan.Zero));
            _disposables.ForEach(disposable =>
            {
                disposable.Dispose();
            });
        }

        void IMusicPlayer.Update(in TimeSpan deltaTime) => Update(deltaTime);

        private NAudioHandle InternalPlay(string musicId, TimeSpan trackOffset,
            TimeSpan musicOffset, TimeSpan maxLength, TimeSpan fadeIn)
        {
            ISampleProvider provider;
            // Both offsets are skipped within the file; trackOffset alone is also handed to the
            // handle.
            TimeSpan toBeSkipped = trackOffset + musicOffset;

            if (!Musics.TryGetValue(musicId, out var streamPath))
            {
                MissingMusicId?.Invoke(this, musicId);
                // A missing Id still yields a handle, over a silent reader in the mixer's format.
                provider = new NullAudioReader(_sampleProvider.WaveFormat);
            }
            else
            {
                var reader = new AutoDisposeFileReader(new AudioFileReader(streamPath), ref toBeSkipped);
                if (reader.WaveFormat.SampleRate != _sampleProvider.WaveFormat.SampleRate)
                {
                    InvalidSampleRate?.Invoke(this, musicId);
                    // Only the rate is converted here; channel count is matched later in
                    // AddMixerInput.
                    provider = new WdlResamplingSampleProvider(reader, _sampleProvider.WaveFormat.SampleRate);
                }
                else
                {
                    provider = reader;
                }
                _disposables.Add(reader);
            }

            // Take ends the input after maxLength of audio.
            return AddMixerInput(provider.Take(maxLength), in trackOffset, in fadeIn);
        }

        private void InitializeOutputDevice(OutputDeviceConfig config)
        {
            // The old device is released first, so if creating or starting the new one fails,
            // _outputDevice stays null.
            DisposeOutputDevice(ref _outputDevice);

            var outputDevice = config.CreateOutputDevice();

            try
            {
                outputDevice.Init(_sampleProvider);
                outputDevice.PlaybackStopped += OnPlayBackStopped;
                outputDevice.Play();

                // The device swapped out is normally null after the dispose above; one stored in
                // between by another call is disposed here as well.
                var disposing = Interlocked.Exchange(ref _outputDevice, outputDevice);

                DisposeOutputDevice(ref disposing);
            }
            catch
            {
                outputDevice.Dispose();
                throw;
            }
        }

        private void DisposeOutputDevice(ref IWavePlayer? outputDevice)
        {
            // Exchanging to null lets only one caller obtain and dispose a given device.
            if (Interlocked.Exchange(ref outputDevice, null) is { } disposing)
            {
                // Unsubscribing before Stop keeps the stop raised here from reaching
                // OnPlayBackStopped.
                disposing.PlaybackStopped -= OnPlayBackStopped;
                disposing.Stop();
                disposing.Dispose();
            }
        }

        private void OnPlayBackStopped(object? sender, StoppedEventArgs e)
        {
            // A normal stop carries no exception and is ignored; only a failed stop rebuilds the
            // device from the current Config.
            if (e.Exception is null)
            {
                return;
            }

            InitializeOutputDevice(Config);
        }

        private NAudioHandle AddMixerInput(ISampleProvider input, in TimeSpan skipped, in TimeSpan fadeIn)
        {
            if (input.WaveFormat.Channels != _sampleProvider.WaveFormat.Channels)
            {
                // Only mono to stereo is converted; any other mismatch throws before the input
                // reaches the mixer.
                if (input.WaveFormat.Channels == 1 && _sampleProvider.WaveFormat.Channels == 2)
                {
                    input = new MonoToStereoSampleProvider(input);
                }
                else
                {
                    throw new NotImplementedException("Not yet implemented this channel count conversion");
                }
            }

            var handle = new NAudioHandle(this, input, in skipped, in fadeIn);
            _sampleProvider.AddMixerInput(handle);
            _tracked.Add(handle);
            return handle;
        }
    }
}
