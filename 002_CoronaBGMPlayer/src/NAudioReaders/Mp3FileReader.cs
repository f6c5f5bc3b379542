using System.IO;
using NAudio.Wave;

namespace CoronaBGMPlayer.NAudioReaders;
/// <summary>
/// The file-name constructor opens the file itself and passes true so the base reader owns it; a
/// supplied stream is passed with false and left to the caller.
/// </summary>
public class Mp3FileReader : Mp3FileReaderBase
{


    /// <summary>
    /// Supports opening a MP3 file
    /// </summary>
    /// <param name="mp3FileName"></param>
    public Mp3FileReader(string mp3FileName) :
        base(File.OpenRead(mp3FileName), CreateAcmFrameDecompressor, true)
    {
    }

    /// <summary>
    /// Supports opening a MP3 file
    /// </summary>
    public Mp3FileReader(Stream inputStream) :
        base(inputStream, CreateAcmFrameDecompressor, false)
    {
    }

    /// <summary>
    /// ACM Frame decompressor factory
    /// </summary>
    /// <param name="mp3Format">WaveFormat. Ignored in the ACM decompressor.</param>
    /// <returns>A new frame decompressor</returns>
    public static IMp3FrameDecompressor CreateAcmFrameDecompressor(WaveFormat mp3Format)
    {
        // Every instance of this reader uses the ACM decompressor.
        return new AcmMp3FrameDecompressor(mp3Format);
    }
}
