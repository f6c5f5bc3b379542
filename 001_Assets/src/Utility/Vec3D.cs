/*
 * Holds a point as three floats; the constructor narrows doubles, and z defaults to zero, so
 * Vec3D(1, 2) is (1, 2, 0).
 */
namespace Utility
{
    /// <summary>
    /// A mutable 3D vector of floats.
    /// </summary>
    public class Vec3D
    {
        public float x;
        public float y;
        public float z;

        public Vec3D(double x, double y, double z = 0)
        {
            this.x = (float)x;
            this.y = (float)y;
            this.z = (float)z;
        }

        public override string ToString()
        {
            return $"({x}, {y}, {z})";
        }
    }
}
