/*
 * Partitions a width by height grid into numbered areas and answers queries about them. The
 * height-map constructor flood-fills 4-connected cells of exactly equal height into areas numbered
 * from 1. It records each area's cell count in areaSizes, keeping index 0 for the void, and marks
 * cells that border another area in areaEdges. CountDifferentArea samples the grid cells inside a
 * rectangle around a segment, and ChangeArea moves one cell to another area while keeping
 * areaSizes in step. UpdateConnectivityMap only allocates empty connectivity data.
 */
using RMGlib.Core;
using System;
using System.Collections.Generic;
using Utility;
using System.Diagnostics;
using System.Linq;
using Assets;

namespace RA3Map
{
    public class Areas
    {
        const int maxAreasCount = (1 << 12);//仅第一次变换高度图时能定义的最大区域数
        private int width;
        private int height;
        public int maxArea;
        public int[] areaSizes;
        public int[,] areas;
        public bool[,] areaEdges;
        /// <summary>
        /// 最大可连通块，0表示空无
        /// </summary>
        public ushort[,] connectivityMap;
        /// <summary>
        /// 除去索引0（Void）外，连通块的大小
        /// </summary>
        public int[] connectivitySize;
        /// <summary>
        /// 块大小最大的那个连通块的编号，-1表示其大小小于区域总数
        /// </summary>
        public ushort connectivityMain;
        /// <summary>
        /// 顺时针方向
        /// </summary>
        public List<Direction> FormalDirections = new List<Direction>{ new Direction {x = -1, y = 0 },
            new Direction {x = 0, y = -1 }, new Direction {x = 1, y = 0 }, new Direction {x = 0, y = 1 } };
        /// <summary>
        /// Indexed as [x, y], with x running across width and y across height, matching the areas
        /// array.
        /// </summary>
        public int this[int x, int y]
        {
            get => areas[x, y];
        }
        /// <summary>
        /// 用于不区分高度时的构造
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public Areas(int width, int height)
        {
            // Every cell starts in area 0 and areaSizes holds only the void entry, so maxArea is
            // 1.
            this.width = width;
            this.height = height;
            this.areas = new int[width, height];
            this.areaEdges = new bool[width, height];
            this.areaSizes = new int[1];//存在0void块
            this.maxArea = 1;//实际区域数加一
        }
        /// <summary>
        /// 用于要区分高度时的构造
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="heightMap"></param>
        public Areas(int width, int height, float[,] heightMap)
        {
            float maxHeight = 10;//最大高度小于此则所有区域块都是1方格
            LogUtil.Write("Finding areas... ");
            Stopwatch stopwatch = Stopwatch.StartNew();
            this.width = width;
            this.height = height;
            this.areaEdges = new bool[width, height];
            this.areas = new int[width, height];
            List<int> sizes = new List<int>(1024);
            sizes.Add(0);//void的索引为0
            int areaCount = 0;
            int area = 1;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Cells are scanned row by row, and any cell not yet claimed starts a new
                    // area, so area ids increase in scan order.
                    if (this.areas[x, y] > 0)//位置已被分配
                        continue;
                    areaCount++;
                    this.areas[x, y] = area;
                    sizes.Add(1);
                    Queue<Pos> poses = new Queue<Pos>();
                    poses.Enqueue(new Pos(x, y));
                    while (poses.Count > 0)
                    {
                        // Processes the queue one breadth-first layer at a time. A cell joins an
                        // area only when its height exactly equals that of the neighbour it was
                        // reached from, so heights 1.0 and 1.0001 fall into separate areas.
                        int n = poses.Count;
                        for (int j = 0; j < n; j++)
                        {
                            Pos pos = poses.Dequeue();
                            foreach (Direction item in FormalDirections)
                            {
                                int newX = pos.x + item.x;
                                int newY = pos.y + item.y;
                                if (newX >= 0 && newX < width && newY >= 0 && newY < height &&
                                    heightMap[pos.x, pos.y].Equals(heightMap[newX, newY]) && this.areas[newX, newY] == 0)
                                {
                                    this.areas[newX, newY] = area;
                                    sizes[area]++;
                                    poses.Enqueue(new Pos(newX, newY));
                                }
                            }
                        }
                    }
                    area++;
                }
            }
            // area has been incremented past the last id, so maxArea is the area count plus one,
            // and the log prints that same value. Example: heights [0, 0, 5] on a 3 by 1 grid give
            // areas [1, 1, 2], sizes [0, 2, 1] and maxArea 3.
            maxArea = area;
            LogUtil.WriteLine("{0} Areas found in {1}ms", area, stopwatch.ElapsedMilliseconds);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    area = this.areas[x, y];
                    // A cell is an edge when any in-bounds neighbour has a different area. In the
                    // example above, cells 1 and 2 are edges and cell 0 is not.
                    if (x > 0 && this.areas[x - 1, y] != area || //左
                        x < width - 1 && this.areas[x + 1, y] != area || //右
                        y > 0 && this.areas[x, y - 1] != area || //上
                        y < height - 1 && this.areas[x, y + 1] != area) //下，y=height-1时短路，不越界
                        this.areaEdges[x, y] = true;
                }
            }
            // areaSizes ends up maxArea plus one long; the trailing 0 is an extra slot beyond the
            // last real area.
            sizes.Add(0);//最后多一个0方便查询边界总数
            areaSizes = sizes.ToArray();
            stopwatch.Stop();
        }

        private void recursiveFindArea()
        {

        }

        public void UpdateConnectivityMap(Passability[,] passabilityMap)
        {
            LogUtil.Write("Finding connected areas... ");
            Stopwatch stopwatch = Stopwatch.StartNew();
            // The arrays are allocated but never filled, so every cell reads 0 in connectivityMap,
            // all sizes are 0 and connectivityMain is 0. passabilityMap is not read.
            this.connectivityMap = new ushort[width, height];
            this.connectivitySize = new int[this.maxArea + 1];
            this.connectivityMain = 0;
            LogUtil.WriteLine("Skip finding connected areas to save time");
        }
        public int CountDifferentArea(Vec2D p1, Vec2D p2, float rectHalfWidth,
            int area, out int outOfBound, out int totalChecked, int maxDifferent)
        {
            int different = 0;
            totalChecked = 0;
            outOfBound = 0;
            float len = p1.Distance(p2);
            // Loops over the bounding box of p1 and p2, widened by rectHalfWidth; the int casts
            // truncate toward zero.
            for (int y = (int)(Math.Min(p1.y, p2.y) - rectHalfWidth); y <= (int)(Math.Max(p1.y, p2.y) + rectHalfWidth); y++)
            {
                for (int x = (int)(Math.Min(p1.x, p2.x) - rectHalfWidth); x <= (int)(Math.Max(p1.x, p2.x) + rectHalfWidth); x++)
                {
                    // Checked before each cell, so the method returns early once either counter
                    // passes maxDifferent; the returned count may then be maxDifferent plus one.
                    if (outOfBound > maxDifferent || different > maxDifferent)
                        return different;
                    Vec2D point = new Vec2D(x, y);
                    // A cell is kept only if its projection onto the p1–p2 line falls within the
                    // segment (the two distances add up to len) and it lies no more than
                    // rectHalfWidth from that projection. Example: with p1 (0,0), p2 (4,0) and
                    // half-width 1, cell (-1,0) is dropped because 1 + 5 > 4. Cell (2,1) projects
                    // to (2,0) at distance 1 and is kept.
                    Vec2D projection = (point - p1).Project(p2 - p1) + p1;
                    float projLen1 = projection.Distance(p1);//投影在起点侧
                    float projLen2 = projection.Distance(p2);//投影在终点侧
                    if (projLen1 + projLen2 > len + 0.0001f ||
                        (point - p1 - projection + p1).Length() > rectHalfWidth)
                        continue;
                    // Kept cells outside the grid count only toward outOfBound. Cells inside count
                    // toward totalChecked, and toward the result when their area differs from
                    // area.
                    if (x < 0 || y < 0)
                        outOfBound++;
                    else if (x >= width || y >= height)
                        outOfBound++;
                    else
                    {
                        totalChecked++;
                        if (areas[x, y] != area)
                            different++;
                    }
                }
            }
            return different;
        }

        /// <summary>
        /// 修改areaSizes
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="area"></param>
        public void ChangeArea(int x, int y, int area)
        {
            // Moves one cell: for example, changing a cell of area 2 to area 5 lowers areaSizes[2]
            // by one and raises areaSizes[5] by one. The new area must be a valid index into
            // areaSizes.
            areaSizes[areas[x, y]]--;
            areas[x, y] = area;
            areaSizes[areas[x, y]]++;
        }
    }
}
