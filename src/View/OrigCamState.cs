/*
 * Holds a camera's position, look-at point, heading and pitch together in one value-type snapshot.
 */
using System.Windows.Media.Media3D;

namespace LFSRecord2.View
{
    internal struct OrigCamState
    {
        public Point3D Position { get; set; }
        public Point3D LookAt { get; set; }
        public double Heading { get; set; }
        public double Pitch { get; set; }
    }
}
