// Stand-in for the native core CrazyEditor: the hash behind the paid-mod warning value, here plain MD5.
using System.Security.Cryptography;

namespace CrazyEditor;

public static class CustomMD5
{
    public static IEnumerable<byte> Calculate(byte[] data) => MD5.HashData(data);
}
