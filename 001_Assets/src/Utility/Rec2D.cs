/*
 * Tests cells and vectors against inclusive bounds; every check assumes x1 ≤ x2 and y1 ≤ y2, and a
 * swapped pair contains nothing.
 */
namespace Utility
{
    /// <summary>
    /// An axis-aligned rectangle of cells; both corners are inside it.
    /// </summary>
    public class Rec2D
    {
        public int x1;
        public int y1;
        public int x2;
        public int y2;

        public Rec2D(int x1, int y1, int x2, int y2)
        {
            this.x1 = x1;
            this.y1 = y1;
            this.x2 = x2;
            this.y2 = y2;
        }

        public bool ContainsPoint(int x, int y)
        {
            return x >= x1 && x <= x2 && y >= y1 && y <= y2;
        }

        /// <summary>
        /// Float coordinates are compared without rounding, so (5, 2) lies in (0,0)-(5,5) but (5.5,
        /// 2) does not.
        /// </summary>
        public bool ContainsVector(Vec2D v)
        {
            return v.x >= x1 && v.x <= x2 && v.y >= y1 && v.y <= y2;
        }
    }
}
