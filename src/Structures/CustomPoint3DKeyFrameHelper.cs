/*
 * Holds one sample used in path building: a point, its normalized time, and a bezier time that
 * starts at zero.
 */
using System.Windows.Media.Media3D;

namespace LFSRecord2.Structures
{
    public class CustomPoint3DKeyFrameHelper
    {
        public double BezierTime { get; set; }
        public Point3D Value { get; set; }
        public double NormalizedTime { get; set; }

        public CustomPoint3DKeyFrameHelper(double normalizedTime, Point3D pt)
        {
            // Starts at zero for the caller to fill in.
            this.BezierTime = 0.0;
            this.NormalizedTime = normalizedTime;
            this.Value = pt;
        }
    }
}
