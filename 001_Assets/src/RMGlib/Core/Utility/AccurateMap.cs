/*
 * Reads the accurate-info image named by MapConfig and turns each pixel into a height and a
 * blend-tile value, filling the container's elevation and tile arrays. The one-argument overload
 * passes the container's own arrays by reference to the three-argument one. That method walks
 * every pixel, flips rows so the image's top row lands at the highest y index, and asks
 * BlendTitleUtil for the tile value.
 */
using Assets;
using RA3Map;
using static RMGlib.Core.Utility.BlendTitleUtil;

namespace RMGlib.Core.Utility
{
    public static class AccurateMap
    {
        /// <summary>
        /// 创建精确地的高度和纹理数据 会根据info图片去读取信息
        /// </summary>
        /// <param name="assetContainer"></param>
        public static void  CreateAccurateHeightMap(ref AssetContainer assetContainer)
        {
            CreateAccurateHeightMap(ref assetContainer.heightMap.elevations, ref assetContainer.blendTile.tiles,ref assetContainer);
        }

        /// <summary>
        /// 创建精确地的高度和纹理数据
        /// </summary>
        /// <param name="heightMap">返回高度数组</param>
        /// <param name="tileMap">返回纹理数组</param>
        /// <param name="assetContainer">地图资源容器</param>
        public static void CreateAccurateHeightMap(ref float[,] heightMap, ref ushort[,] tileMap, ref AssetContainer assetContainer)
        {
            using System.Drawing.Image image = System.Drawing.Image.FromFile(MapConfig.accurateInfoImage);
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(image);
            // Both arrays must be at least as large as the image in each dimension, or indexing
            // throws.
            for (int x=0;x<bitmap.Width;x++)
            {
                for (int y = 0; y < bitmap.Height; y++)
                {
                    // For example, blue 0 gives height 140 and blue 255 gives 395.
                    System.Drawing.Color color = bitmap.GetPixel(x,y);
                    //拆分颜色来储存信息  
                    //蓝色代表基础高度 地图编辑器中最低高度为-140 为了允许绘制水面 故此加上140
                    heightMap[x,bitmap.Height-1-y] = (color.B&0b_1111_1111)+140f;
                    //代表纹理编号
                    int texIndex = (color.G&0b_1111_1111) + (color.R & 0b_1111_1111) * 255;

                    // The texture index is green plus red times 255, so red 1 and green 10 give
                    // 265; the lookup receives the unflipped y while its result is stored at the
                    // flipped row.
                    tileMap[x,bitmap.Height-1-y] = BlendTitleUtil.getBlendDataForbyte(x,y, texIndex,ref assetContainer);
                }
            }
            bitmap.Dispose();
        }
    }
}
