// Stand-in for the unserved package TGASharpLib: only the members the map creator calls.
// Targa decoding is handed on to Pfim; a ".tga" file that holds PNG bytes (as the map library
// writes its previews) is read by System.Drawing instead.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Pfim;

namespace TGASharpLib
{
    public class TGA
    {
        private static readonly byte[] pngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        private byte[] pngBytes;
        private IImage image;

        public static TGA FromFile(string filename)
        {
            var bytes = File.ReadAllBytes(filename);
            var tga = new TGA();
            // A file that starts with the PNG signature is read as PNG here. TGASharpLib itself
            // reads only Targa data, and ForceUseAlpha has no effect on PNG.
            if (bytes.Length >= pngSignature.Length && bytes.AsSpan(0, pngSignature.Length).SequenceEqual(pngSignature))
            {
                tga.pngBytes = bytes;
            }
            else
            {
                tga.image = Targa.Create(bytes, new PfimConfig());
            }
            return tga;
        }

        /// <param name="ForceUseAlpha">32-bit pixels keep their alpha channel; otherwise they are taken as opaque.</param>
        public Bitmap ToBitmap(bool ForceUseAlpha = false)
        {
            if (pngBytes != null)
            {
                using (var stream = new MemoryStream(pngBytes))
                using (var png = Image.FromStream(stream))
                {
                    return new Bitmap(png);
                }
            }
            PixelFormat format;
            switch (image.Format)
            {
                case Pfim.ImageFormat.Rgb24:
                    format = PixelFormat.Format24bppRgb;
                    break;
                case Pfim.ImageFormat.Rgba32:
                    format = ForceUseAlpha ? PixelFormat.Format32bppArgb : PixelFormat.Format32bppRgb;
                    break;
                case Pfim.ImageFormat.R5g6b5:
                    format = PixelFormat.Format16bppRgb565;
                    break;
                case Pfim.ImageFormat.R5g5b5:
                    format = PixelFormat.Format16bppRgb555;
                    break;
                case Pfim.ImageFormat.R5g5b5a1:
                    format = ForceUseAlpha ? PixelFormat.Format16bppArgb1555 : PixelFormat.Format16bppRgb555;
                    break;
                default:
                    throw new NotSupportedException("TGA pixel format " + image.Format);
            }
            var bitmap = new Bitmap(image.Width, image.Height, format);
            var data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, format);
            int rowLength = Math.Min(image.Stride, Math.Abs(data.Stride));
            for (int y = 0; y < image.Height; y++)
            {
                Marshal.Copy(image.Data, y * image.Stride, data.Scan0 + y * data.Stride, rowLength);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }
}
