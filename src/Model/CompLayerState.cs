/*
 * Groups a layer's type, five 3D points, three rotation angles and a field-of-view value into one
 * copyable struct, along with a flag for whether each value has an expression.
 */
using System.Windows.Media.Media3D;

namespace LFSRecord2.Model
{
    public struct CompLayerState
    {
        /// <summary>
        /// RollPoint and LayerType are the only values without a matching flag.
        /// </summary>
        public bool AnchorHasExpression;
        public bool PositionHasExpression;
        public bool LookAtHasExpression;
        public bool ScaleHasExpression;
        public bool RotateXHasExpression;
        public bool RotateYHasExpression;
        public bool RotateZHasExpression;
        public bool FOVHasExpression;
        public CompLayerTypes LayerType;
        public Point3D Anchor;
        public Point3D Position;
        public Point3D LookAt;
        public Point3D RollPoint;
        public Point3D Scale;
        public double RotateX;
        public double RotateY;
        public double RotateZ;
        public double FOV;
    }
}
