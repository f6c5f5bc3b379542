// Stand-in for the unserved package TechnologyAssembler.Core: Paul Hsieh's SuperFastHash over the string's UTF-8 bytes.
using System.Text;

namespace TechnologyAssembler.Core.Hashing;

public static class FastHash
{
    public static uint GetHashCode(string text)
    {
        var data = Encoding.UTF8.GetBytes(text);
        if (data.Length == 0)
        {
            return 0;
        }
        var hash = (uint)data.Length;
        var index = 0;
        for (var blocks = data.Length >> 2; blocks > 0; blocks--, index += 4)
        {
            hash += Get16Bits(data, index);
            var temp = (Get16Bits(data, index + 2) << 11) ^ hash;
            hash = (hash << 16) ^ temp;
            hash += hash >> 11;
        }
        switch (data.Length & 3)
        {
            case 3:
                hash += Get16Bits(data, index);
                hash ^= hash << 16;
                hash ^= (uint)((sbyte)data[index + 2] << 18);
                hash += hash >> 11;
                break;
            case 2:
                hash += Get16Bits(data, index);
                hash ^= hash << 11;
                hash += hash >> 17;
                break;
            case 1:
                hash += (uint)(sbyte)data[index];
                hash ^= hash << 10;
                hash += hash >> 1;
                break;
        }
        // Final avalanche.
        hash ^= hash << 3;
        hash += hash >> 5;
        hash ^= hash << 4;
        hash += hash >> 17;
        hash ^= hash << 25;
        hash += hash >> 6;
        return hash;
    }

    private static uint Get16Bits(byte[] data, int index) => (uint)(data[index] | data[index + 1] << 8);
}
