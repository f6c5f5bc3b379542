using System;
using System.Linq;
using System.Reflection;
using Assets;

namespace RMGlib.Core.Utility
{
    public static class BlendTitleUtil
    {
        /// <summary>
        /// Texture number n of a guide image is the n-th texture name of the resource class (one
        /// bitmap per terrain texture) in ordinal order: 0 is Asphalt01, 1 is Asphalt02, and so on.
        /// Only the property names are read, not the bitmaps.
        /// </summary>
        private static readonly string[] textureNames = typeof(MapCreatorCoreLib.Core.MapResouces)
            .GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
            .Where(p => p.PropertyType == typeof(System.Drawing.Bitmap))
            .Select(p => p.Name)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();

        /// <summary>
        /// Adds the texture to the map when it is not there yet and returns the tile of that
        /// texture for cell (x, y).
        /// </summary>
        public static ushort getBlendDataForbyte(int x, int y, int texIndex, ref AssetContainer assetContainer)
        {
            string name = textureNames[texIndex];
            var blendTile = assetContainer.blendTile;
            int index = Array.FindIndex(blendTile.textures, texture => texture.name == name);
            if (index < 0)
            {
                index = blendTile.textures.Length;
                blendTile.AddTexture(name);
            }
            return blendTile.GetTile(x, y, index);
        }
    }
}
