/*
 * Controls one playing stream: it pulls samples from a source, applies a linear fade-in or
 * fade-out and the player's volume modifier, and tracks how far playback has got. Read and Stop
 * share state under one lock, so Stop can start a fade-out from another thread while the audio
 * pipeline keeps reading. IsStopped turns true once the source returns no samples.
 */
using NAudio.Wave;
using System;
using System.Text.Json.Serialization;

namespace CoronaBGMPlayer
{
    internal class NAudioHandle : IMusicPlayerHandle, ISampleProvider
    {
        #region inner types

        private enum FadeState
        {
            Silence = 0,
            FadingIn = 1,
            FullVolume = 2,
            FadingOut = 3
        }

        #endregion
        #region fields

        private readonly object _lock = new();
        private readonly NAudioPlayer _player;
        private readonly ISampleProvider _source;
        private bool _stopped;

        private int _adjustedMilliseconds;
        /// <summary>
        /// Counted in interleaved samples across all channels, while the fade counters count frames
        /// of one sample per channel.
        /// </summary>
        private long _position;

        private FadeState _fadeState = FadeState.FullVolume;
        private int _fadeSamplePosition;
        private int _fadeSampleCount;

        #endregion
        #region properties

        public bool IsStopped
        {
            get
            {
                lock (_lock) { return _stopped; }
            }
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public TimeSpan Position
        {
            get
            {
                lock (_lock) { return TimeSpan.FromMilliseconds(_adjustedMilliseconds); }
            }
        }

        #endregion
        #region methods

        public NAudioHandle(
            NAudioPlayer player,
            ISampleProvider provider,
            in TimeSpan amountSkipped, in TimeSpan fadeIn)
        {
            _player = player;
            _source = provider;
            // For stereo at 44100 Hz, a 2 s skip gives 2 × 44100 × 2 = 176400 samples and 2000 ms,
            // so Position starts at the skipped time.
            _position += (int)(WaveFormat.Channels * WaveFormat.SampleRate * amountSkipped.TotalSeconds);
            _adjustedMilliseconds = (int)amountSkipped.TotalMilliseconds;
            if (fadeIn > TimeSpan.Zero)
            {
                _fadeState = FadeState.FadingIn;
                _fadeSamplePosition = 0;
                // For 0.5 s at 44100 Hz this is 22050 frames.
                _fadeSampleCount = (int)(fadeIn.TotalSeconds * WaveFormat.SampleRate);
            }
            else
            {
                _fadeState = FadeState.FullVolume;
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            if (count == 0) return 0;
            lock (_lock)
            {
                var read = _source.Read(buffer, offset, count);
                _stopped = read == 0;
                var slice = buffer.AsSpan(offset, read);
                switch (_fadeState)
                {
                    case FadeState.Silence:
                        slice.Fill(0.0f);
                        break;
                    case FadeState.FadingIn:
                        FadeIn(slice);
                        break;
                    case FadeState.FadingOut:
                        FadeOut(slice);
                        break;
                }
                _position += read;
                // Dividing by channels times rate converts samples to time: 177282 samples of
                // stereo 44100 Hz give 177282000 / 88200 = 2010 ms.
                _adjustedMilliseconds = (int)(_position * 1000 / (WaveFormat.Channels * WaveFormat.SampleRate));

                // The modifier is applied after the fade, to every sample including ones already
                // silenced.
                var modifier = _player.VolumeModifier;
                for (var i = 0; i < slice.Length; i++)
                {
                    slice[i] *= modifier;
                }
                return read;
            }
        }

        public void Stop(in TimeSpan fadeOut)
        {
            lock (_lock)
            {
                _fadeState = FadeState.FadingOut;
                // The fade starts from full scale regardless of how far an earlier fade-in had
                // got; a zero duration silences output from the next read.
                _fadeSampleCount = (int)(fadeOut.TotalSeconds * WaveFormat.SampleRate);
                _fadeSamplePosition = 0;
            }
        }

        private void FadeIn(Span<float> floats)
        {
            var channels = WaveFormat.Channels;
            float scale = 0.0f;
            for (var i = 0; i < floats.Length; i++)
            {
                // The scale advances once per frame so all channels of a frame share one gain;
                // when the count is reached the loop stops and the rest of the slice keeps its
                // source level.
                if (i % channels == 0)
                {
                    scale = (float)_fadeSamplePosition / _fadeSampleCount;
                    _fadeSamplePosition++;
                    if (_fadeSamplePosition >= _fadeSampleCount)
                    {
                        _fadeState = FadeState.FullVolume;
                        break;
                    }
                }
                floats[i] *= scale;
            }
        }

        private void FadeOut(Span<float> floats)
        {
            var channels = WaveFormat.Channels;
            float scale = 0.0f;
            for (var i = 0; i < floats.Length; i++)
            {
                if (i % channels == 0)
                {
                    scale = 1.0f - (float)_fadeSamplePosition / _fadeSampleCount;
                    _fadeSamplePosition++;
                    if (_fadeSamplePosition >= _fadeSampleCount)
                    {
                        _fadeState = FadeState.FadingOut;
                        // Once the count is reached the remainder is zeroed, and because the
                        // position stays past the count, every later read is zeroed from its first
                        // frame.
                        floats.Slice(i).Fill(0.0f);
                        break;
                    }
                }
                floats[i] *= scale;
            }
        }

        void IMusicPlayerHandle.Stop(in TimeSpan fadeOut) => Stop(fadeOut);

        #endregion
    }
}
