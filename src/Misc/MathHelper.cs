using System;
using System.Threading;
using System.Windows.Media.Media3D;

namespace LFSRecord2.Misc
{
    /// <summary>
    /// Math helper functions.
    /// </summary>
    public static class MathHelper
    {
        private static int _lastUniqueID;

        /// <summary>
        /// Gets a new unique id on each read.
        /// </summary>
        public static int UniqueID
        {
            get { return Interlocked.Increment(ref _lastUniqueID); }
        }

        /// <summary>
        /// Returns the distance between two points.
        /// </summary>
        public static double PointDistance(Point3D a, Point3D b)
        {
            return (b - a).Length;
        }

        /// <summary>
        /// Rotates a point about the Z axis (anticlockwise seen from above).
        /// </summary>
        /// <param name="angle">The angle in radians.</param>
        /// <param name="p">The point.</param>
        public static Point3D RotateZ(double angle, Point3D p)
        {
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            return new Point3D(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos, p.Z);
        }

        /// <summary>
        /// Rotates a point about the X axis by the pitch (positive tilts +Y up), then about the Z axis by the heading (0 = +Y, positive anticlockwise).
        /// </summary>
        /// <param name="v">The point.</param>
        /// <param name="heading">The heading in degrees.</param>
        /// <param name="pitch">The pitch in degrees.</param>
        public static Point3D Point3DFromHeadingPitch(Point3D v, double heading, double pitch)
        {
            double p = pitch * Math.PI / 180.0;
            Point3D pitched = new Point3D(v.X, v.Y * Math.Cos(p) - v.Z * Math.Sin(p), v.Y * Math.Sin(p) + v.Z * Math.Cos(p));
            return RotateZ(heading * Math.PI / 180.0, pitched);
        }
    }
}
