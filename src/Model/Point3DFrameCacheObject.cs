using System.Windows.Media.Media3D;

namespace LFSRecord2.Model
{
    /// <summary>
    /// One frame of a Point3D property's cached animation path.
    /// </summary>
    public class Point3DFrameCacheObject
    {
        /// <summary>
        /// Gets or sets the value at this frame.
        /// </summary>
        public Point3D Value { get; set; }

        /// <summary>
        /// Gets or sets the length of the path from this frame's value to the next frame's value (0 at the last frame).
        /// </summary>
        public double BezierTime { get; set; }
    }
}
