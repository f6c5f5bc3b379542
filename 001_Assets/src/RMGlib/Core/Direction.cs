/*
 * Holds a mutable integer x and y pair, both settable after construction.
 */
namespace RMGlib.Core
{
    public class Direction
    {
        public int x { get; set; }
        public int y { get; set; }
    }
}
