/*
 * Compresses bytes into an EAR-headed RefPack file and decodes a bare RefPack stream. At each
 * position the compressor finds earlier positions sharing three bytes through hash-chain heads and
 * a ring of back links. It keeps the longest match that some command form can hold, and emits
 * pending literals in 4-byte blocks or in a match's 0-3 byte field.
 */
using System;
using System.IO;

namespace Compress
{
    /// <summary>
    /// RefPack (EA's LZ77 variant) as used by compressed map files. A compressed file is "EAR\0",
    /// the uint32 little-endian uncompressed size, then the RefPack stream: the flags byte 0x10
    /// (0x90 with 4-byte sizes), 0xFB, the big-endian uncompressed size, then commands.
    /// Commands (p = literal bytes copied before the match, l = match length, o = offset back):
    /// 0xxxxxxx 2 bytes, p 0-3, l 3-10, o 1-1024; 10xxxxxx 3 bytes, p 0-3, l 4-67, o 1-16384;
    /// 110xxxxx 4 bytes, p 0-3, l 5-1028, o 1-131072; 111xxxxx below 0xFC: 4-112 literal bytes;
    /// 0xFC-0xFF: the last 0-3 literal bytes and the end of the stream.
    /// </summary>
    public static class RefpackHelper
    {
        /// <summary>
        /// This is the largest offset any command holds, and also the size of the back-link ring,
        /// so a position's link is kept for as long as that position is within reach.
        /// </summary>
        private const int WindowSize = 131072;
        private const int MaxMatch = 1028;
        private const int HashBits = 16;
        private const int MaxChainSteps = 64;

        public static void RefPackCompress(byte[] input, out byte[] output)
        {
            using (var ms = new MemoryStream(input.Length / 2 + 64))
            {
                ms.Write(new byte[] { (byte)'E', (byte)'A', (byte)'R', 0 }, 0, 4);
                // RefPackDecompress does not read these 8 bytes, so its input must start after
                // them.
                ms.Write(BitConverter.GetBytes((uint)input.Length), 0, 4);
                WriteStream(input, ms);
                output = ms.ToArray();
            }
        }

        /// <summary>
        /// Decodes a RefPack stream (starting at its flags byte) into the uncompressed bytes.
        /// </summary>
        public static byte[] RefPackDecompress(byte[] data)
        {
            int pos = 0;
            byte flags = data[pos++];
            pos++; // 0xFB
            // Bit 0x80 selects 4-byte sizes and bit 0x01 adds a compressed-size field; the 0x10
            // and 0x90 flags that WriteStream writes leave bit 0x01 clear.
            int sizeBytes = (flags & 0x80) != 0 ? 4 : 3;
            if ((flags & 0x01) != 0)
                pos += sizeBytes; // compressed size, unused
            int size = 0;
            for (int i = 0; i < sizeBytes; i++)
                size = (size << 8) | data[pos++];

            byte[] output = new byte[size];
            int outPos = 0;
            while (pos < data.Length)
            {
                int b0 = data[pos++];
                int plain, length = 0, offset = 0;
                if (b0 < 0x80)
                {
                    int b1 = data[pos++];
                    plain = b0 & 0x03;
                    // Example: b0 0x0D and b1 0x04 give plain 1, length (0x0C >> 2) + 3 = 6 and
                    // offset 4 + 1 = 5.
                    length = ((b0 & 0x1C) >> 2) + 3;
                    offset = ((b0 & 0x60) << 3) + b1 + 1;
                }
                else if (b0 < 0xC0)
                {
                    int b1 = data[pos++];
                    int b2 = data[pos++];
                    plain = b1 >> 6;
                    length = (b0 & 0x3F) + 4;
                    offset = ((b1 & 0x3F) << 8) + b2 + 1;
                }
                else if (b0 < 0xE0)
                {
                    int b1 = data[pos++];
                    int b2 = data[pos++];
                    int b3 = data[pos++];
                    plain = b0 & 0x03;
                    // Bits 2-3 of b0 become bits 8-9 of the length, and bit 4 becomes bit 16 of
                    // the offset, so the maxima are 768 + 255 + 5 = 1028 and 65536 + 65535 + 1 =
                    // 131072.
                    length = ((b0 & 0x0C) << 6) + b3 + 5;
                    offset = ((b0 & 0x10) << 12) + (b1 << 8) + b2 + 1;
                }
                else if (b0 < 0xFC)
                {
                    // 0xE0 gives 4 literal bytes and 0xFB gives 27 * 4 + 4 = 112.
                    plain = ((b0 & 0x1F) << 2) + 4;
                }
                else
                {
                    plain = b0 & 0x03;
                    Buffer.BlockCopy(data, pos, output, outPos, plain);
                    outPos += plain;
                    break;
                }

                Buffer.BlockCopy(data, pos, output, outPos, plain);
                pos += plain;
                outPos += plain;
                // Byte by byte, because a match may overlap the bytes it produces.
                for (int i = 0; i < length; i++, outPos++)
                    output[outPos] = output[outPos - offset];
            }
            return output;
        }

        private static void WriteStream(byte[] input, Stream s)
        {
            int length = input.Length;
            bool bigSize = length > 0xFFFFFF;
            s.WriteByte(bigSize ? (byte)0x90 : (byte)0x10);
            s.WriteByte(0xFB);
            for (int i = bigSize ? 3 : 2; i >= 0; i--)
                s.WriteByte((byte)(length >> (i * 8)));

            // head holds the latest position for each hash, or -1 if there is none. previous
            // holds, in slot pos % WindowSize, the prior position with the same hash.
            int[] head = new int[1 << HashBits];
            Array.Fill(head, -1);
            int[] previous = new int[WindowSize];

            int pos = 0;
            int literalStart = 0;
            while (pos < length)
            {
                int bestLength = 0, bestOffset = 0;
                if (pos + 3 <= length)
                {
                    int hash = Hash(input, pos);
                    int candidate = head[hash];
                    int maxLength = Math.Min(MaxMatch, length - pos);
                    // Candidates always lie before pos, so every read stays in range. A match may
                    // run past pos, which the decoder's byte-by-byte copy reproduces.
                    for (int steps = 0; candidate >= 0 && pos - candidate <= WindowSize && steps < MaxChainSteps; steps++)
                    {
                        int matchLength = 0;
                        while (matchLength < maxLength && input[candidate + matchLength] == input[pos + matchLength])
                            matchLength++;
                        int offset = pos - candidate;
                        // A longer match wins only if it is encodable. For example, a match of
                        // length 4 at offset 20000 is dropped, because offsets over 16384 need a
                        // length of 5 or more.
                        if (matchLength > bestLength && Encodable(matchLength, offset))
                        {
                            bestLength = matchLength;
                            bestOffset = offset;
                            if (matchLength == maxLength)
                                break;
                        }
                        int next = previous[candidate % WindowSize];
                        // After the window wraps, a ring slot may hold a newer position. A link
                        // that does not point strictly backward is stale and ends the chain.
                        if (next >= candidate)
                            break;
                        candidate = next;
                    }
                }

                // With no usable match, the byte joins the pending literal run that starts at
                // literalStart.
                if (bestLength == 0)
                {
                    Insert(input, pos, head, previous);
                    pos++;
                    continue;
                }

                // Flushes literals in 4-byte multiples until 0-3 remain; those remaining bytes
                // ride in the match command's plain field.
                WriteLiterals(input, ref literalStart, pos, s, 3);
                WriteMatch(input, literalStart, pos - literalStart, bestLength, bestOffset, s);
                for (int i = 0; i < bestLength; i++)
                    Insert(input, pos + i, head, previous);
                pos += bestLength;
                literalStart = pos;
            }

            WriteLiterals(input, ref literalStart, length, s, 3);
            // At most 3 literals remain here. Empty input yields only the 5-byte stream header
            // followed by 0xFC.
            s.WriteByte((byte)(0xFC | (length - literalStart)));
            s.Write(input, literalStart, length - literalStart);
        }

        private static int Hash(byte[] input, int pos)
        {
            // Packs the three bytes into 24 bits, multiplies by a fixed constant in wrapping uint
            // arithmetic and keeps the top HashBits bits, giving 0 to 65535.
            return (int)((uint)(input[pos] << 16 | input[pos + 1] << 8 | input[pos + 2]) * 2654435761u >> (32 - HashBits));
        }

        private static void Insert(byte[] input, int pos, int[] head, int[] previous)
        {
            if (pos + 3 > input.Length)
                return;
            int hash = Hash(input, pos);
            previous[pos % WindowSize] = head[hash];
            head[hash] = pos;
        }

        private static bool Encodable(int length, int offset)
        {
            return (length >= 3 && length <= 10 && offset <= 1024)
                || (length >= 4 && length <= 67 && offset <= 16384)
                || (length >= 5 && offset <= WindowSize);
        }

        /// <summary>
        /// Writes pending literals in blocks of 4 to 112 bytes until at most keep bytes remain.
        /// </summary>
        private static void WriteLiterals(byte[] input, ref int literalStart, int end, Stream s, int keep)
        {
            while (end - literalStart > keep)
            {
                // The loop runs only while more than keep (3) bytes are pending, so count is 4 to
                // 112. For example, 10 pending bytes give count 8 and command 0xE1, leaving 2.
                int count = Math.Min(112, (end - literalStart) & ~3);
                s.WriteByte((byte)(0xE0 | ((count - 4) >> 2)));
                s.Write(input, literalStart, count);
                literalStart += count;
            }
        }

        private static void WriteMatch(byte[] input, int literalStart, int plain, int length, int offset, Stream s)
        {
            int o = offset - 1;
            // The forms are tried in the same order and ranges as Encodable, so every accepted
            // match fits one of them.
            if (length <= 10 && offset <= 1024)
            {
                // Example: offset 5, length 6 and plain 1 give o 4 and the bytes 0x0D and 0x04,
                // which the decoder reads back as those values.
                s.WriteByte((byte)(((o >> 3) & 0x60) | ((length - 3) << 2) | plain));
                s.WriteByte((byte)o);
            }
            else if (length <= 67 && offset <= 16384)
            {
                s.WriteByte((byte)(0x80 | (length - 4)));
                s.WriteByte((byte)((plain << 6) | (o >> 8)));
                s.WriteByte((byte)o);
            }
            else
            {
                int l = length - 5;
                // Puts length bits 8-9 into bits 2-3 and offset bit 16 into bit 4, the inverse of
                // the decoder's 4-byte branch.
                s.WriteByte((byte)(0xC0 | ((o >> 12) & 0x10) | ((l >> 6) & 0x0C) | plain));
                s.WriteByte((byte)(o >> 8));
                s.WriteByte((byte)o);
                s.WriteByte((byte)l);
            }
            // The literal bytes follow the command bytes, which is where the decoder reads them.
            s.Write(input, literalStart, plain);
        }
    }
}
