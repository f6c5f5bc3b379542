/*
 * A sample provider with a given format that reports end of stream on every read.
 */
using NAudio.Wave;

namespace CoronaBGMPlayer
{
    internal class NullAudioReader : ISampleProvider
    {
        public WaveFormat WaveFormat { get; }

        public NullAudioReader(WaveFormat waveFormat)
        {
            WaveFormat = waveFormat;
        }

        public int Read(float[] buffer, int offset, int count) => 0;
    }
}
