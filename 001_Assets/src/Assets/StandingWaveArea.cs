using System.IO;
using Utility;

namespace Assets
{
    /// <summary>
    /// A wave area: int32 id, name, int32 point count, the points.
    /// </summary>
    class StandingWaveArea
    {
        public int id;
        public string name;
        public Vec2D[] points;

        public StandingWaveArea(BinaryReader br)
        {
            id = br.ReadInt32();
            name = IOUtility.ReadString(br);
            points = new Vec2D[br.ReadInt32()];
            for (int i = 0; i < points.Length; i++)
                points[i] = new Vec2D(br);
        }

        public void Save(BinaryWriter bw)
        {
            bw.Write(id);
            IOUtility.WriteString(bw, name);
            bw.Write(points.Length);
            foreach (var point in points)
                point.Save(bw);
        }
    }
}
