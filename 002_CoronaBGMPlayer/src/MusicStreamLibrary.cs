/*
 * Keeps music file bytes in a process-wide, thread-safe map from name to bytes. The map is filled
 * either one entry at a time or from an encrypted zip archive. GetStream hands out a fresh
 * read-only stream over the stored bytes, so callers never share a position.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace CoronaBGMPlayer
{
    internal static class MusicStreamLibrary
    {
        private static readonly ConcurrentDictionary<string, byte[]> allMusics = new();

        public static MemoryStream? GetStream(string key)
        {
            if (allMusics.TryGetValue(key, out var bytes))
            {
                return new MemoryStream(bytes, false);
            }
            return null;
        }

        public static void SetStream(string key, MemoryStream musicStream)
        {
            // ToArray copies the stream's whole contents regardless of its position, and an
            // existing key is overwritten.
            allMusics[key] = musicStream.ToArray();
        }

        public static void LoadFromPAKFile(string filePath)
        {
            try
            {
                using var archiveStream = File.OpenRead(filePath);
                using var decrypted = MusicStreamCrypto.GetDecryptedStream(archiveStream);
                using var archive = new ZipArchive(decrypted);
                foreach (var entry in archive.Entries)
                {
                    MemoryStream memoryStream = new();
                    using (var entryStream = entry.Open())
                    {
                        entryStream.CopyTo(memoryStream);
                    }
                    // TryAdd keeps an existing entry, so the first load of a given entry name wins
                    // over later archives.
                    allMusics.TryAdd(entry.FullName, memoryStream.ToArray());
                }
            }
            catch
            {
                // A failure is only traced, and entries added before it stay in the map.
                Trace.WriteLine("Load PAK failed.");
            }
        }

        public static void ClearAll()
        {
            allMusics.Clear();
        }
    }
}
