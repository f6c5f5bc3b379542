/*
 * Encrypts a whole stream with Rijndael and PKCS7 padding, and reverses it. The encrypted form is
 * the freshly generated key, then the IV, then the ciphertext, and decryption reads the key and IV
 * back from the front of the same stream. Both directions buffer the full input and output in
 * memory and return a MemoryStream rewound to position 0.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace CoronaBGMPlayer
{
    public static class MusicStreamCrypto
    {
        public static Stream GetEncryptedStream(Stream stream)
        {
            MemoryStream encryptedStream = new();
            using (var rijndael = Rijndael.Create())
            {
                rijndael.Padding = PaddingMode.PKCS7;
                // Key and IV are written before any ciphertext, which is the layout
                // GetDecryptedStream reads back.
                encryptedStream.Write(rijndael.Key);
                encryptedStream.Write(rijndael.IV);
                using MemoryStream memoryStream = new();
                stream.CopyTo(memoryStream);
                memoryStream.Seek(0, SeekOrigin.Begin);
                using MemoryStream cacheStream = new();
                var encryptor = rijndael.CreateEncryptor();
                using (var cyptStream = new CryptoStream(cacheStream, encryptor, CryptoStreamMode.Write))
                {
                    byte[] buffer = new byte[1024];
                    int read = memoryStream.Read(buffer, 0, buffer.Length);
                    while (read > 0)
                    {
                        cyptStream.Write(buffer, 0, read);
                        read = memoryStream.Read(buffer, 0, buffer.Length);
                    }
                    // Writes the final padded block; without it the last partial block would never
                    // reach cacheStream.
                    cyptStream.FlushFinalBlock();
                    cacheStream.Seek(0, SeekOrigin.Begin);
                    cacheStream.CopyTo(encryptedStream);
                }
            }
            encryptedStream.Seek(0, SeekOrigin.Begin);
            return encryptedStream;
        }

        public static Stream GetDecryptedStream(Stream stream)
        {
            MemoryStream decryptedStream = new();
            // The sizes are fixed at 32 bytes of key and 16 of IV, matching a 256-bit key and a
            // 128-bit block.
            byte[] key = new byte[32];
            byte[] iv = new byte[16];
            if (stream.Read(key, 0, 32) != 32)
            {
                throw new Exception("Cannot read key with size 256.");
            }
            if (stream.Read(iv, 0, 16) != 16)
            {
                throw new Exception("Cannot read iv with size 128.");
            }
            using (var rijndael = Rijndael.Create())
            {
                rijndael.Key = key;
                rijndael.IV = iv;
                rijndael.Padding = PaddingMode.PKCS7;
                using MemoryStream memoryStream = new();
                // Copies only what follows the 48 header bytes already read.
                stream.CopyTo(memoryStream);
                memoryStream.Seek(0, SeekOrigin.Begin);
                using MemoryStream cacheStream = new();
                var decryptor = rijndael.CreateDecryptor();
                using (var cyptStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                {
                    byte[] buffer = new byte[1024];
                    // Reading through the CryptoStream strips the PKCS7 padding at the end, so the
                    // output is as long as the original plaintext.
                    int read = cyptStream.Read(buffer, 0, buffer.Length);
                    while (read > 0)
                    {
                        cacheStream.Write(buffer, 0, read);
                        read = cyptStream.Read(buffer, 0, buffer.Length);
                    }
                    cyptStream.Flush();
                    cacheStream.Seek(0, SeekOrigin.Begin);
                    cacheStream.CopyTo(decryptedStream);
                }
            }
            decryptedStream.Seek(0, SeekOrigin.Begin);
            return decryptedStream;
        }
    }
}
