using System;
using System.IO;

namespace Assets
{
    /// <summary>
    /// Body: int32 width, int32 height, int32 border width, int32 border count, per border int32
    /// x and y (the playable size), int32 area, then area uint16 elevations (x fastest) in 1/16
    /// units.
    /// </summary>
    public class HeightMapData : MajorAsset
    {
        public int mapWidth;
        public int mapHeight;
        public int borderWidth;
        public float[,] elevations;

        public HeightMapData(int width, int height, int border)
        {
            mapWidth = width;
            mapHeight = height;
            borderWidth = border;
            Default();
        }

        public HeightMapData(BinaryReader br) : base(br)
        {
            mapWidth = br.ReadInt32();
            mapHeight = br.ReadInt32();
            borderWidth = br.ReadInt32();
            int borders = br.ReadInt32();
            for (int i = 0; i < borders; i++)
            {
                br.ReadInt32();
                br.ReadInt32();
            }
            int area = br.ReadInt32();
            elevations = new float[mapWidth, mapHeight];
            for (int i = 0; i < area; i++)
                elevations[i % mapWidth, i / mapWidth] = br.ReadUInt16() / 16f;

            assetContainer.mapWidth = mapWidth;
            assetContainer.mapHeight = mapHeight;
            assetContainer.borderWidth = borderWidth;
            CheckParsedSize(br);
        }

        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write(mapWidth);
            bw.Write(mapHeight);
            bw.Write(borderWidth);
            bw.Write(1);
            bw.Write(mapWidth - 2 * borderWidth);
            bw.Write(mapHeight - 2 * borderWidth);
            bw.Write(mapWidth * mapHeight);
            for (int y = 0; y < mapHeight; y++)
                for (int x = 0; x < mapWidth; x++)
                    bw.Write((ushort)Math.Clamp(Math.Round(elevations[x, y] * 16), 0, ushort.MaxValue));
        }

        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
        }

        public override void Default()
        {
            elevations = new float[mapWidth, mapHeight];
        }

        /// <summary>
        /// One grey ARGB pixel per cell, at index x + (mapHeight - 1 - y) * mapWidth so that row 0
        /// is the top of the map. With stretch the lowest to highest elevation spans 0 to 255;
        /// otherwise the grey level is the elevation / 4, capped at 255.
        /// </summary>
        public int[] SaveElevationMap(bool stretch)
        {
            float min = float.MaxValue, max = float.MinValue;
            foreach (float e in elevations)
            {
                min = Math.Min(min, e);
                max = Math.Max(max, e);
            }
            int[] pixels = new int[mapWidth * mapHeight];
            for (int y = 0; y < mapHeight; y++)
            {
                for (int x = 0; x < mapWidth; x++)
                {
                    float e = elevations[x, y];
                    int grey = stretch ? (max > min ? (int)((e - min) * 255 / (max - min)) : 0) : (int)(e / 4);
                    grey = Math.Clamp(grey, 0, 255);
                    pixels[x + (mapHeight - 1 - y) * mapWidth] = unchecked((int)0xFF000000) | grey << 16 | grey << 8 | grey;
                }
            }
            return pixels;
        }
    }
}
