using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using LFSRecord2.Misc;

namespace LFSRecord2.Model
{
    /// <summary>
    /// A camera that looks from its position at a look-at point, with roll and field of view.
    /// </summary>
    public class CompLayerLookCamera : CompLayerBase
    {
        public enum PropertyTypes
        {
            Position,
            LookAt,
            Roll,
            Fov
        }

        public CompLayerLookCamera(short layerIndex, string layerName)
        {
            UniqueID = MathHelper.UniqueID;
            LayerIndex = layerIndex;
            LayerType = CompLayerTypes.LookCamera;
            LayerName = layerName;
            LayerObjectMesh = new CompLayerCameraMesh();
            IsActiveCamera = false;

            Properties = new List<CompLayerPropertyBase>(4);
            Properties.Add(new CompLayerPropertyPoint3D(this, (int)PropertyTypes.Position, "Position", new Point3D(0, 0, 20), LayerPropertyValueMeaning.Generic, true));
            Properties.Add(new CompLayerPropertyPoint3D(this, (int)PropertyTypes.LookAt, "Look At", new Point3D(0, 100, 0), LayerPropertyValueMeaning.Generic, true));
            Properties.Add(new CompLayerPropertyDouble(this, (int)PropertyTypes.Roll, "Roll", 0, LayerPropertyValueMeaning.Degrees));
            Properties.Add(new CompLayerPropertyDouble(this, (int)PropertyTypes.Fov, "FOV", 60, LayerPropertyValueMeaning.Generic));

            ((CompLayerPropertyDouble)Properties[(int)PropertyTypes.Fov]).MinValue = 10;
            ((CompLayerPropertyDouble)Properties[(int)PropertyTypes.Fov]).MaxValue = 120;

            SetCurrentTransformMatrix();
        }

        /// <summary>
        /// Returns the transform that turns the camera's +Y axis towards the look-at point (rolled about it) and moves it to the position.
        /// </summary>
        public override Matrix3D GetTransformMatrixAtFrame(int frame)
        {
            Point3D position = (Point3D)Properties[(int)PropertyTypes.Position].GetValueAtFrame(frame);
            Vector3D direction = LookAtInParentSpace(frame) - position;
            double heading = Math.Atan2(direction.Y, direction.X) * 180 / Math.PI - 90;
            double pitch = Math.Atan2(direction.Z, Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y)) * 180 / Math.PI;

            Matrix3D matrix = new Matrix3D();
            matrix.Rotate(new Quaternion(new Vector3D(0, 1, 0), (double)Properties[(int)PropertyTypes.Roll].GetValueAtFrame(frame)));
            matrix.Rotate(new Quaternion(new Vector3D(1, 0, 0), pitch));
            matrix.Rotate(new Quaternion(new Vector3D(0, 0, 1), heading));
            matrix.Translate(new Vector3D(position.X, position.Y, position.Z));
            return matrix;
        }

        /// <summary>
        /// The look-at point lies on the camera's +Y axis.
        /// </summary>
        public override void SetMeshLookAtPointAtFrame(int frame)
        {
            Point3D position = (Point3D)Properties[(int)PropertyTypes.Position].GetValueAtFrame(frame);
            LayerObjectMesh.LookAtPoint = new Point3D(0, (LookAtInParentSpace(frame) - position).Length, 0);
        }

        // the camera mesh is centred on the layer's origin
        public override void SetMeshCenterPointAtFrame(int frame)
        {
        }

        public override void RemoveParentingJump(CompLayerBase parentLayer)
        {
        }

        public override void AddParentingJump()
        {
        }

        /// <summary>
        /// Returns the look-at point in the parent's space: a look-at bound with "ignore parenting" is in world space.
        /// </summary>
        private Point3D LookAtInParentSpace(int frame)
        {
            CompLayerPropertyBase lookAt = Properties[(int)PropertyTypes.LookAt];
            Point3D point = (Point3D)lookAt.GetValueAtFrame(frame);
            if (HasParentLayer && lookAt.HasBoundProperty && lookAt.BoundPropertyIgnoreParent)
            {
                Matrix3D toParent = ParentLayer.GetParentedTransformMatrixAtFrame(frame, true);
                if (toParent.HasInverse)
                {
                    toParent.Invert();
                    point = toParent.Transform(point);
                }
            }
            return point;
        }
    }
}
