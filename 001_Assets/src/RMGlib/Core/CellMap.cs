/*
 * Builds a terrain layout by growing land on a coarse 51×51 seed grid with a cellular automaton,
 * then scaling that grid up to the map and turning each height into a tile. generate runs
 * generateHeightMap and then assignTile. Both write into arrays the caller supplies through
 * setHeightMap and setTileMap, so those arrays, at least MapWidth by MapHeight, must be set before
 * generate, along with HeightVals and mBlendTileData. The seed grid only ever holds the three
 * values level0, level1 and level2, so every later test uses exact float equality against those
 * fields. NativeRandom is reset to MapConfig.terrainNoiseSeed at the start of every height
 * generation.
 */
using System;
using System.Linq;
using Utility;
using System.Drawing;
using System.Drawing.Imaging;
using Assets;
using System.IO;
using RA3Map;
using RMGlib.Core.Utility;





namespace RMGlib.Core
{
    public class CellMap
    {
        /// <summary>
        /// Side length of the square seed grid. The automaton passes never touch border cells 0 and
        /// 50, so those stay level0.
        /// </summary>
        private const int seedArrSize = 51;
        public int MapWidth { get; set; }

        public int MapHeight { get; set; }

        private ushort[,] mTileMap;

        private float[,] mHeightMap;

        public float level0 { get; set; }

        public float level1 { get; set; }

        public float level2 { get; set; }

        public float[] HeightVals { get; set; }

        public BlendTileData mBlendTileData { get; set; }

        public float[,] seedGrid { get; set; }

        /// <summary>
        /// Stores a reference to the caller's array, and generateHeightMap writes the scaled
        /// heights straight into it.
        /// </summary>
        public void setHeightMap(ref float[,] heightMap)
        {
            this.mHeightMap = heightMap;
        }

        /// <summary>
        /// Like setHeightMap, this keeps the caller's array, so the tiles chosen by assignTile land
        /// there.
        /// </summary>
        public void setTileMap(ref ushort[,] tileMap)
        {

            this.mTileMap = tileMap;
        }

        public void generate()
        {
            generateHeightMap();
            assignTile();
        }

        /// <summary>
        /// A cell's tile layer is its height's position in HeightVals plus one; for HeightVals {a,
        /// b, c}, height b gives layer 2. A height not found in HeightVals makes IndexOf return -1,
        /// which gives layer 0.
        /// </summary>
        private void assignTile()
        {
            for(int i = 0; i < MapWidth; i++)
            {
                for (int j = 0; j < MapHeight; j++)
                {
                    mTileMap[i, j] = mBlendTileData.GetTile(i, j, Array.IndexOf(HeightVals, mHeightMap[i, j]) + 1); 
                }
            }
        }

        private void generateHeightMap()
        {
            // The reset happens before any draw, so each generation starts the random sequence
            // from MapConfig.terrainNoiseSeed.
            NativeRandom.reset(MapConfig.terrainNoiseSeed);
            seedGrid = new float[seedArrSize, seedArrSize];
            // init with level 0


            for (int i = 0; i < seedArrSize; i++)
            {
                for (int j = 0; j < seedArrSize; j++)
                {
                    seedGrid[i, j] = level0;
                }
            }


            // The first land level gets four automaton rounds. Level 2 is added only when
            // MapConfig.landNum is at least 2, and it gets five rounds.
            int level1Round = 4;
            addLevel1(level1Round);

            // level 2
            if (MapConfig.landNum >= 2)
            {
                addLevel2(5);
            }

            // interp to mapsize

            double scaleW = MapWidth * 1.0 / (seedArrSize);
            double scaleH = MapHeight * 1.0 / (seedArrSize);

            // scaleW and scaleH are map cells per seed cell; for example, 102 / 51 = 2.
            for (int i = 0; i < MapWidth; i++)
            {
                for (int j = 0; j < MapHeight; j++)
                {
                    nearestLerp(i, scaleW, j, scaleH, this.mHeightMap);
                }
            }
        }

        /// <summary>
        /// Maps cell (i, j) back onto the seed grid and copies the nearest seed value. With scale
        /// 2, i = 5 gives 2.5, which Math.Round's default round-to-even makes 2, while i = 7 gives
        /// 3.5, which becomes 4. Both values are clamped to 50 so they stay inside the grid.
        /// </summary>
        private void nearestLerp(int i, double scaleW, int j, double scaleH, float[,] finalArr)
        {
            double seedX = Math.Min(seedArrSize - 1, i / scaleW);
            double seedY = Math.Min(seedArrSize - 1, j / scaleH);

            int x = (int)Math.Min(seedArrSize - 1, Math.Round(seedX));
            int y = (int)Math.Min(seedArrSize - 1, Math.Round(seedY));

            finalArr[i, j] = seedGrid[x, y];
        }


        /// <summary>
        /// Seeds each interior cell as level1 when nextDouble falls below MapConfig.LandPossiblity
        /// plus a 0.0001 margin, and as level0 otherwise. It then runs the given number of
        /// smoothing rounds.
        /// </summary>
        private void addLevel1(int round)
        {
            for (int i = 1; i < seedArrSize - 1; i++)
            {
                for (int j = 1; j < seedArrSize - 1; j++)
                {
                    if (NativeRandom.nextDouble() - MapConfig.LandPossiblity < 0.0001)
                    {
                        seedGrid[i, j] = level1;
                    } else
                    {
                        seedGrid[i, j] = level0;
                    }
                }
            }

            for (int k = 0; k < round; k++)
            {
                for (int i = 1; i < seedArrSize - 1; i++)
                {
                    for (int j = 1; j < seedArrSize - 1; j++)
                    {
                        // Counts level1 among the eight surrounding cells. The loops cover
                        // interior cells only, which keeps i ± 1 and j ± 1 inside the grid.
                        int neighbours = 0;
                        for (int a = -1; a <= 1; a++)
                        {
                            for (int b = -1; b <= 1; b++)
                            {
                                if (a == 0 && b == 0)
                                {
                                    continue;
                                }

                                if (seedGrid[i + a, j + b] == level1)
                                {
                                    neighbours++;
                                }
                            }
                        }
                        // A level1 cell stays level1 with at least 4 level1 neighbours, and a
                        // level0 cell becomes level1 with at least 5. Cells are overwritten in
                        // place, so cells visited later in the same round already see earlier
                        // changes.
                        if (seedGrid[i, j] == level1)
                        {
                            if (neighbours >= 4)
                            {
                                seedGrid[i, j] = level1;
                            } else
                            {
                                seedGrid[i, j] = level0;
                            }
                        } else
                        {
                            if (neighbours >= 5)
                            {
                                seedGrid[i, j] = level1;
                            } else
                            {
                                seedGrid[i, j] = level0;
                            }
                        }
                    }
                }
            }


        }

        /// <summary>
        /// Raises roughly 53% of level1 cells to level2 (nextDouble below 0.53 plus a margin) and
        /// leaves level0 alone. It then smooths only among non-level0 cells.
        /// </summary>
        private void addLevel2(int round)
        {
            for (int i = 1; i < seedArrSize - 1; i++)
            {
                for (int j = 1; j < seedArrSize - 1; j++)
                {
                    if (seedGrid[i, j] == level1)
                    {
                        if (NativeRandom.nextDouble() - 0.53 < 0.0001)
                        {
                            seedGrid[i, j] = level2;
                        } else
                        {
                            seedGrid[i, j] = level1;
                        }
                    }
                }
            }
            for (int k = 0;k < round; k++)
            {
                for(int i = 1; i < seedArrSize - 1; i++)
                {
                    for(int j = 1; j < seedArrSize - 1; j++)
                    {
                        // Level0 cells never change in this pass. Because they are not level2,
                        // they count against any level2 cell next to them.
                        if (seedGrid[i, j] == level0)
                        {
                            continue;
                        }

                        int neighbours = 0;
                        for (int a = -1; a <= 1; a++)
                        {
                            for (int b = -1; b <= 1; b++)
                            {
                                if (a == 0 && b == 0)
                                {
                                    continue;
                                }
                                if (seedGrid[i + a, j + b] == level2)
                                {
                                    neighbours += 1;
                                }
                            }
                        }

                        // Uses the same rule as addLevel1 (4 neighbours to stay, 5 to grow), but a
                        // cell that loses falls back to level1 rather than level0.
                        if (seedGrid[i, j] == level2)
                        {
                            if (neighbours >= 4)
                            {
                                seedGrid[i, j] = level2;
                            } else
                            {
                                seedGrid[i, j] = level1;
                            }
                        } else
                        {
                            if (neighbours >= 5)
                            {
                                seedGrid[i, j] = level2;
                            } else
                            {
                                seedGrid[i, j] = level1;
                            }
                        }

                    }
                }

            }

        }


        /// <summary>
        /// Draws a height array into a bitmap (level2 light green, level1 dark green, level0 blue)
        /// and writes it as test2.tga in the working directory. Any other value keeps the new
        /// bitmap's initial pixel.
        /// </summary>
        private void saveToBitmap(float[,] finalArr)
        {
            var bitmap = new Bitmap(MapWidth, MapHeight);

            for (int i = 0; i < MapWidth; i++)
            {
                for (int j = 0; j < MapHeight; j++)
                {
                    if (finalArr[i, j] == level2)
                    {
                        bitmap.SetPixel(i, j, Color.GreenYellow);
                    } else if (finalArr[i, j] == level1)
                    {
                        bitmap.SetPixel(i, j, Color.DarkGreen);
                    } else if (finalArr[i, j] == level0)
                    {
                        bitmap.SetPixel(i, j, Color.DodgerBlue);
                    }
                }
            }

            var writer = new BinaryWriter(File.Create("test2.tga"));

            // This is the 18-byte TGA header. The first int's little-endian bytes give ID length
            // 0, no colour map and image type 2 (uncompressed true-colour). The two zero ints fill
            // the colour-map spec and the x/y origin. Width and height follow, then a short whose
            // low byte 0x20 is 32 bits per pixel and whose high byte is a zero descriptor.
            writer.Write(0x00020000);
            writer.Write(0);
            writer.Write(0);
            short width = (short)bitmap.Width;
            short height = (short)bitmap.Height;
            writer.Write(width);
            writer.Write(height);
            writer.Write((short)0x20);

            // A zero descriptor means rows are stored bottom to top, so the last bitmap row is
            // written first. ToArgb's int, written little-endian, produces the B, G, R, A byte
            // order that TGA uses.
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    writer.Write(bitmap.GetPixel(j, height - 1 - i).ToArgb());
                }
            }

            writer.Close();


        }


    }
}
