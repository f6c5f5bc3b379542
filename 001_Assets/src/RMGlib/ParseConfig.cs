/*
 * Static parse switches; CustomMap.loadMap enables partialParse and lists three asset names.
 */
using System.Collections.Generic;

namespace RMGlib
{
    public static class ParseConfig
    {
        public static bool partialParse = false;

        public static List<string> parseAssetNames = new List<string>();
    }
}
