/*
 * Wraps NAudio's mixer so that each Read pulled by the output device also raises SamplesRead with
 * the number of samples just produced. Inputs go straight to the mixer, which requires them to
 * share its wave format.
 */
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CoronaBGMPlayer
{
    class SampleProvider : ISampleProvider
    {
        private readonly MixingSampleProvider _provider;

        public event EventHandler<int>? SamplesRead;

        public WaveFormat WaveFormat => _provider.WaveFormat;

        public bool ReadFully { get => _provider.ReadFully; init => _provider.ReadFully = value; }

        public SampleProvider(WaveFormat waveFormat)
        {
            _provider = new MixingSampleProvider(waveFormat);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _provider.Read(buffer, offset, count);
            // The count is in float samples across all channels, as returned by the mixer.
            SamplesRead?.Invoke(this, read);
            return read;
        }

        public void AddMixerInput(ISampleProvider provider)
        {
            _provider.AddMixerInput(provider);
        }
    }
}
