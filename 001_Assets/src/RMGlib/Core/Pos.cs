/*
 * Holds an immutable integer x and y pair, set only through the constructor.
 */
namespace RMGlib.Core
{
    public class Pos
    {
        public Pos(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public int x { get; }

        public int y { get; }
    }
}
