/*
 * Wraps an AudioFileReader as a sample provider that seeks to a start time when built and disposes
 * the underlying reader as soon as it runs out of data, either because the seek landed past the
 * end or because a read returned nothing. IsDisposed lets a caller tell when the source is
 * finished.
 */
using System;
using CoronaBGMPlayer.NAudioReaders;
using NAudio.Wave;

namespace CoronaBGMPlayer
{
    internal class AutoDisposeFileReader : ISampleProvider, IDisposable
    {
        private readonly AudioFileReader _reader;
        private readonly object _lock = new object();
        private bool _isDisposed;

        /// <summary>
        /// The skip argument is passed by reference and overwritten with the position the reader
        /// actually reached, so the caller learns the real start even when seeking was inexact or
        /// overshot the end.
        /// </summary>
        public AutoDisposeFileReader(AudioFileReader reader, ref TimeSpan skip)
        {
            _reader = reader;

            // Attempt to skip to specific duration
            _reader.CurrentTime = skip;

            // Out of file duration, dispose reader
            if (_reader.CurrentTime >= _reader.TotalTime)
            {
                System.Diagnostics.Trace.WriteLine($"AutoDisposeFileReader - Moved beyond file length: {skip} => {_reader.CurrentTime}");
                skip = _reader.CurrentTime;
                Dispose();
                return;
            }

            if (_reader.CurrentTime != skip)
            {
                System.Diagnostics.Trace.WriteLine($"AutoDisposeFileReader - Inexact timespan: {skip} => {_reader.CurrentTime}");
            }
            skip = _reader.CurrentTime;
        }

        public WaveFormat WaveFormat => _reader.WaveFormat;

        public bool IsDisposed
        {
            get
            {
                lock (_lock) { return _isDisposed; }
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            using var _ = new Locker(this);
            if (_isDisposed) return 0;
            var read = _reader.Read(buffer, offset, count);
            if (read == 0) Dispose();
            return read;
        }

        public void Dispose()
        {
            using var _ = new Locker(this);
            _isDisposed = true;
            _reader.Dispose();
        }
    }
}
