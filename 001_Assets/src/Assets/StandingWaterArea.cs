/*
 * Reads and writes one water surface with the same fields as a river plus a trailing height, and
 * can also create a new surface from a height and an outline.
 */
using System.IO;
using Utility;

namespace Assets
{
    /// <summary>
    /// A water surface: int32 id, name, int32 point count, the points (world units), int32 water
    /// height.
    /// </summary>
    public class StandingWaterArea
    {
        /// <summary>
        /// Shared by every instance. The creating constructor increments it first, so new surfaces
        /// get ids 1, 2, 3 in creation order; surfaces read from a stream leave it unchanged.
        /// </summary>
        public static int count = 0;
        public int id;
        public string name;
        public Vec2D[] points;
        public int waterHeight;

        public StandingWaterArea(int height, Vec2D[] points)
        {
            id = ++count;
            name = "StandingWaterArea" + id;
            this.points = points;
            waterHeight = height;
        }

        public StandingWaterArea(BinaryReader br)
        {
            id = br.ReadInt32();
            name = IOUtility.ReadString(br);
            points = new Vec2D[br.ReadInt32()];
            for (int i = 0; i < points.Length; i++)
                points[i] = new Vec2D(br);
            waterHeight = br.ReadInt32();
        }

        public void Save(BinaryWriter bw)
        {
            bw.Write(id);
            IOUtility.WriteString(bw, name);
            bw.Write(points.Length);
            foreach (var point in points)
                point.Save(bw);
            bw.Write(waterHeight);
        }
    }
}
