/*
 * Opens the music's stream, picks a format reader for it and wraps that reader in a SampleChannel
 * that delivers 32-bit float samples. Length and Position are given in those float bytes,
 * converted to and from the reader's byte counts through whole sample frames. Reads and position
 * changes share one lock, so a seek cannot land in the middle of a read.
 */
using System;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CoronaBGMPlayer.NAudioReaders;
/// <summary>
/// Reads a music as IEEE float samples. The music comes from a loaded archive when it holds an entry
/// the path ends with (C:/bgm/musics/a.wav matches the entries C:/bgm/musics/a.wav, bgm/musics/a.wav,
/// musics/a.wav and a.wav, tried in that order), otherwise from the file. The extension picks the
/// reader: .mp3, .wav, .aif/.aiff, anything else through Media Foundation.
/// </summary>
public class AudioFileReader : WaveStream, ISampleProvider
{
    private readonly object _lock = new();
    private readonly Stream _stream;
    private readonly WaveStream _reader;
    private readonly SampleChannel _sampleChannel;
    private readonly int _sourceBytesPerSample;
    private readonly int _destinationBytesPerSample;
    private readonly long _length;

    public AudioFileReader(string fileName)
    {
        _stream = OpenStream(fileName);
        _reader = Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".mp3" => new Mp3FileReader(_stream),
            ".wav" => new WaveFileReader(_stream),
            ".aif" or ".aiff" => new AiffFileReader(_stream),
            _ => new StreamMediaFoundationReader(_stream)
        };
        // The false argument keeps the source's channel count instead of forcing stereo, so a mono
        // file yields mono floats.
        _sampleChannel = new SampleChannel(_reader, false);
        _sourceBytesPerSample = _reader.WaveFormat.BitsPerSample / 8 * _reader.WaveFormat.Channels;
        _destinationBytesPerSample = 4 * _sampleChannel.WaveFormat.Channels;
        _length = SourceToDestination(_reader.Length);
    }

    public override WaveFormat WaveFormat => _sampleChannel.WaveFormat;

    public override long Length => _length;

    public override long Position
    {
        get => SourceToDestination(_reader.Position);
        set
        {
            lock (_lock)
            {
                _reader.Position = DestinationToSource(value);
            }
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var waveBuffer = new WaveBuffer(buffer);
        // WaveBuffer lets the byte array be filled as floats; offset and count become float
        // counts, and the result is turned back into bytes.
        return Read(waveBuffer.FloatBuffer, offset / 4, count / 4) * 4;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (_lock)
        {
            return _sampleChannel.Read(buffer, offset, count);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The reader is disposed before the stream it reads from.
            _reader.Dispose();
            _stream.Dispose();
        }
        base.Dispose(disposing);
    }

    private static Stream OpenStream(string fileName)
    {
        var key = fileName.Replace('\\', '/');
        while (true)
        {
            if (MusicStreamLibrary.GetStream(key) is { } stream)
            {
                return stream;
            }
            var separator = key.IndexOf('/');
            if (separator < 0)
            {
                return File.OpenRead(fileName);
            }
            key = key[(separator + 1)..];
        }
    }

    /// <summary>
    /// For example, a 16-bit stereo source has 4 bytes a frame and the float output has 8, so
    /// 1,000,000 source bytes give a length of 2,000,000.
    /// </summary>
    private long SourceToDestination(long sourceBytes) => sourceBytes / _sourceBytesPerSample * _destinationBytesPerSample;

    /// <summary>
    /// Integer division drops a partial frame: with 8 float bytes a frame, 20 becomes 2 frames,
    /// which is 8 source bytes for 16-bit stereo.
    /// </summary>
    private long DestinationToSource(long destinationBytes) => destinationBytes / _destinationBytesPerSample * _sourceBytesPerSample;
}
