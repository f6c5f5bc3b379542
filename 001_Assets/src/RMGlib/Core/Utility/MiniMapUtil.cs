using System.Collections.Generic;
using System.Drawing;
using Assets;

namespace RMGlib.Core.Utility
{
    /// <summary>
    /// Colours of the map preview.
    /// </summary>
    public static class MiniMapUtil
    {
        /// <summary>
        /// Texture name → ARGB colour in the preview.
        /// </summary>
        public static Dictionary<string, int> blendColorMap = new Dictionary<string, int>();

        /// <summary>
        /// Adds or replaces colours from the file named by MapConfig.blendColorMap: one texture a
        /// line as setTextureColor takes it, "textureName,r,g,b" (0..255); blank lines are skipped.
        /// </summary>
        public static void parseBlendColorMap()
        {
            foreach (var line in System.IO.File.ReadAllLines(RA3Map.MapConfig.blendColorMap))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                var fields = line.Split(',');
                blendColorMap[fields[0].Trim()] = Color.FromArgb(int.Parse(fields[1]), int.Parse(fields[2]), int.Parse(fields[3])).ToArgb();
            }
        }

        /// <summary>
        /// The texture's colour; grey for a texture without one.
        /// </summary>
        public static int getColorForBlend(string textureName)
        {
            return blendColorMap.TryGetValue(textureName, out int color) ? color : Color.Gray.ToArgb();
        }

        /// <summary>
        /// Draws waypoints and ore nodes onto the bitmap (see ObjectsList.SaveObjectsMap).
        /// </summary>
        public static Bitmap drawObjectsToMiniMap(Bitmap bitmap, ObjectsList objectsList)
        {
            return objectsList.SaveObjectsMap(bitmap);
        }
    }
}
