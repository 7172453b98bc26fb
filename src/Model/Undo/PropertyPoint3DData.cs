/*
 * Undo data for a 3D point property: the X, Y and Z of its current value and an animation path
 * flag.
 */
using System.Windows.Media.Media3D;

namespace LFSRecord2.Model.Undo
{
    public class PropertyPoint3DData : PropertyDataBase
    {
        public bool HasAnimationPath { get; set; }
        public double CurrentXValue { get; set; }
        public double CurrentYValue { get; set; }
        public double CurrentZValue { get; set; }
    }
}
