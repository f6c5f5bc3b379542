using System;
using System.IO;

namespace Utility
{
    /// <summary>
    /// A mutable 2D vector of floats, stored as two floats in map files.
    /// </summary>
    public class Vec2D
    {
        public float x;
        public float y;

        public Vec2D(double x, double y)
        {
            this.x = (float)x;
            this.y = (float)y;
        }

        public Vec2D(BinaryReader br)
        {
            x = br.ReadSingle();
            y = br.ReadSingle();
        }

        public void Save(BinaryWriter bw)
        {
            bw.Write(x);
            bw.Write(y);
        }

        public float Length()
        {
            return (float)Math.Sqrt(x * x + y * y);
        }

        public float Distance(Vec2D other)
        {
            return (this - other).Length();
        }

        /// <summary>
        /// The projection of this vector onto the direction of other.
        /// </summary>
        public Vec2D Project(Vec2D other)
        {
            float lengthSquared = other.x * other.x + other.y * other.y;
            return other * ((x * other.x + y * other.y) / lengthSquared);
        }

        /// <summary>
        /// Rotated counter-clockwise by rad radians.
        /// </summary>
        public Vec2D Rotate(double rad)
        {
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            return new Vec2D(x * cos - y * sin, x * sin + y * cos);
        }

        /// <summary>
        /// Mirrored across the vertical line at x = axis.
        /// </summary>
        public Vec2D ReflectX(float axis)
        {
            return new Vec2D(2 * axis - x, y);
        }

        /// <summary>
        /// Mirrored across the horizontal line at y = axis.
        /// </summary>
        public Vec2D ReflectY(float axis)
        {
            return new Vec2D(x, 2 * axis - y);
        }

        public static Vec2D operator +(Vec2D a, Vec2D b) => new Vec2D(a.x + b.x, a.y + b.y);

        public static Vec2D operator -(Vec2D a, Vec2D b) => new Vec2D(a.x - b.x, a.y - b.y);

        public static Vec2D operator *(Vec2D a, float f) => new Vec2D(a.x * f, a.y * f);

        public static Vec2D operator /(Vec2D a, double d) => new Vec2D(a.x / d, a.y / d);

        public static explicit operator Vec3D(Vec2D v) => new Vec3D(v.x, v.y, 0);

        public override string ToString()
        {
            return $"({x}, {y})";
        }
    }
}
