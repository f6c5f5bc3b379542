using System;
using System.Collections.Generic;
using System.IO;
using RA3Map;
using Utility;

namespace Assets
{
    /// <summary>
    /// Textures of the map cells. Each texture covers cellSize x cellSize tiles of 2 x 2 cells and
    /// owns the tile numbers cellStart to cellStart + cellCount - 1; a cell's tile value is
    /// 4 x tile number + its quadrant. Body: int32 width, int32 height, then per cell (x fastest)
    /// uint16 tiles, uint16 blends (1-based index into blendInfo, 0 = none) and byte passability;
    /// int32 texture count, per texture int32 cellStart, cellCount, cellSize and the name; int32
    /// blend count, per blend int32 secondary tile, six flag bytes (see BlendDirection) and int32 -1.
    /// </summary>
    public class BlendTileData : MajorAsset
    {
        public class Texture
        {
            public string name;
            public int cellStart;
            public int cellCount;
            public int cellSize;
        }

        public class BlendInfo
        {
            public ushort secondaryTile;
            public BlendDirection direction;
        }

        private const int DefaultCellSize = 4;

        /// <summary>
        /// The area the generator works on; it may be set smaller than the arrays for a while.
        /// </summary>
        public int mapWidth;
        public int mapHeight;
        public ushort[,] tiles;
        public ushort[,] blends;
        public Passability[,] passability;
        public Texture[] textures = new Texture[0];
        private List<BlendInfo> blendList = new List<BlendInfo>();
        private Dictionary<(ushort, BlendDirection), int> blendIndex = new Dictionary<(ushort, BlendDirection), int>();

        public BlendInfo[] blendInfo => blendList.ToArray();

        public BlendTileData(int width, int height)
        {
            mapWidth = width;
            mapHeight = height;
            Default();
        }

        public BlendTileData(BinaryReader br) : base(br)
        {
            mapWidth = br.ReadInt32();
            mapHeight = br.ReadInt32();
            tiles = new ushort[mapWidth, mapHeight];
            blends = new ushort[mapWidth, mapHeight];
            passability = new Passability[mapWidth, mapHeight];
            for (int y = 0; y < mapHeight; y++)
                for (int x = 0; x < mapWidth; x++)
                {
                    tiles[x, y] = br.ReadUInt16();
                    blends[x, y] = br.ReadUInt16();
                    passability[x, y] = (Passability)br.ReadByte();
                }
            textures = new Texture[br.ReadInt32()];
            for (int i = 0; i < textures.Length; i++)
            {
                textures[i] = new Texture() { cellStart = br.ReadInt32(), cellCount = br.ReadInt32(), cellSize = br.ReadInt32() };
                textures[i].name = IOUtility.ReadString(br);
            }
            int blendCount = br.ReadInt32();
            for (int i = 0; i < blendCount; i++)
            {
                ushort tile = (ushort)br.ReadInt32();
                int flags = 0;
                for (int bit = 0; bit < 6; bit++)
                    flags |= br.ReadByte() << bit;
                br.ReadInt32();
                AddBlendInfo(tile, (BlendDirection)flags);
            }
            CheckParsedSize(br);
        }

        protected override void SaveData(BinaryWriter bw)
        {
            int width = tiles.GetLength(0), height = tiles.GetLength(1);
            bw.Write(width);
            bw.Write(height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    bw.Write(tiles[x, y]);
                    bw.Write(blends[x, y]);
                    bw.Write((byte)passability[x, y]);
                }
            bw.Write(textures.Length);
            foreach (var texture in textures)
            {
                bw.Write(texture.cellStart);
                bw.Write(texture.cellCount);
                bw.Write(texture.cellSize);
                IOUtility.WriteString(bw, texture.name);
            }
            bw.Write(blendList.Count);
            foreach (var blend in blendList)
            {
                bw.Write((int)blend.secondaryTile);
                for (int bit = 0; bit < 6; bit++)
                    bw.Write((byte)(((int)blend.direction >> bit) & 1));
                bw.Write(-1);
            }
        }

        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
        }

        /// <summary>
        /// Passable cells, all of texture 0, which is "RA3Grid1".
        /// </summary>
        public override void Default()
        {
            tiles = new ushort[mapWidth, mapHeight];
            blends = new ushort[mapWidth, mapHeight];
            passability = new Passability[mapWidth, mapHeight];
            AddTexture("RA3Grid1");
        }

        /// <summary>
        /// Appends a texture; its index is the number of textures before it.
        /// </summary>
        public void AddTexture(string name)
        {
            Texture last = textures.Length > 0 ? textures[textures.Length - 1] : null;
            Array.Resize(ref textures, textures.Length + 1);
            textures[textures.Length - 1] = new Texture()
            {
                name = name,
                cellStart = last == null ? 0 : last.cellStart + last.cellCount,
                cellCount = DefaultCellSize * DefaultCellSize,
                cellSize = DefaultCellSize,
            };
        }

        public void ClearTexture()
        {
            textures = new Texture[0];
        }

        /// <summary>
        /// The tile value of texture tex at the cell.
        /// </summary>
        public ushort GetTile(int x, int y, int tex)
        {
            Texture texture = textures[tex];
            int cell = texture.cellStart + (y / 2 % texture.cellSize) * texture.cellSize + (x / 2 % texture.cellSize);
            return (ushort)(cell * 4 + (y % 2) * 2 + (x % 2));
        }

        /// <summary>
        /// The index of the texture that owns the cell's tile value; 0 if none does.
        /// </summary>
        public ushort GetTexture(int x, int y)
        {
            int cell = tiles[x, y] / 4;
            for (int i = 0; i < textures.Length; i++)
            {
                if (cell >= textures[i].cellStart && cell < textures[i].cellStart + textures[i].cellCount)
                    return (ushort)i;
            }
            return 0;
        }

        /// <summary>
        /// Blends texture tex into the cell from the given edge. Equal blends share one entry.
        /// </summary>
        public void AddBlend(int x, int y, ushort tex, BlendDirection direction)
        {
            blends[x, y] = (ushort)(AddBlendInfo(GetTile(x, y, tex), direction) + 1);
        }

        private int AddBlendInfo(ushort tile, BlendDirection direction)
        {
            if (!blendIndex.TryGetValue((tile, direction), out int index))
            {
                index = blendList.Count;
                blendIndex.Add((tile, direction), index);
                blendList.Add(new BlendInfo() { secondaryTile = tile, direction = direction });
            }
            return index;
        }

        /// <summary>
        /// Within mapWidth x mapHeight, a cell is Impassable when the slope to any of its four
        /// neighbours (10 units per cell) is steeper than MapConfig.unPassableAngle, else Passable.
        /// </summary>
        public void UpdatePassabilityMap()
        {
            float[,] elevations = assetContainer.heightMap.elevations;
            double maxRise = Math.Tan(MapConfig.unPassableAngle) * 10;
            for (int y = 0; y < mapHeight; y++)
            {
                for (int x = 0; x < mapWidth; x++)
                {
                    float e = elevations[x, y];
                    bool steep = (x > 0 && Math.Abs(e - elevations[x - 1, y]) > maxRise)
                        || (x < mapWidth - 1 && Math.Abs(e - elevations[x + 1, y]) > maxRise)
                        || (y > 0 && Math.Abs(e - elevations[x, y - 1]) > maxRise)
                        || (y < mapHeight - 1 && Math.Abs(e - elevations[x, y + 1]) > maxRise);
                    passability[x, y] = steep ? Passability.Impassable : Passability.Passable;
                }
            }
        }
    }
}
