/*
 * Builds an invisible transform-only layer whose seven properties sit in Properties at the
 * positions given by PropertyTypes, so every lookup casts the enum to an index.
 * GetTransformMatrixAtFrame reads the property values at a frame and composes them into one
 * matrix. SetMeshCenterPointAtFrame puts the mesh center at the anchor. The look-at and
 * parenting-jump overrides do nothing.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using LFSRecord2.Misc;

namespace LFSRecord2.Model
{
    /// <summary>
    /// A null: an invisible object with anchor point, position, scale and rotations, used as a parent or as a bound value.
    /// </summary>
    public class CompLayerNull : CompLayerBase
    {
        /// <summary>
        /// Each value is used both as the property's PropertyIndex and as its index into
        /// Properties, so the Add calls in the constructor must follow this order.
        /// </summary>
        public enum PropertyTypes
        {
            AnchorPoint,
            Position,
            Scale,
            Orientation,
            XRotation,
            YRotation,
            ZRotation
        }

        public CompLayerNull(short layerIndex, string layerName)
        {
            UniqueID = MathHelper.UniqueID;
            LayerIndex = layerIndex;
            LayerType = CompLayerTypes.Null;
            LayerName = layerName;
            LayerObjectMesh = new CompLayerNullMesh();

            // The capacity of seven matches the enum; adding, removing or reordering an entry
            // breaks the casts in GetTransformMatrixAtFrame.
            Properties = new List<CompLayerPropertyBase>(7);
            Properties.Add(new CompLayerPropertyPoint3D(this, (int)PropertyTypes.AnchorPoint, "Anchor Point", new Point3D(0, 0, 0), LayerPropertyValueMeaning.Generic));
            Properties.Add(new CompLayerPropertyPoint3D(this, (int)PropertyTypes.Position, "Position", new Point3D(0, 0, 0), LayerPropertyValueMeaning.Generic, true));
            // With (1, 1, 1) the scale step leaves points unchanged; a component of 0 would
            // flatten that axis.
            Properties.Add(new CompLayerPropertyPoint3D(this, (int)PropertyTypes.Scale, "Scale", new Point3D(1, 1, 1), LayerPropertyValueMeaning.Percent));
            Properties.Add(new CompLayerPropertyPoint3D(this, (int)PropertyTypes.Orientation, "Orientation", new Point3D(0, 0, 0), LayerPropertyValueMeaning.Degrees));
            Properties.Add(new CompLayerPropertyDouble(this, (int)PropertyTypes.XRotation, "X Rotation", 0, LayerPropertyValueMeaning.Degrees));
            Properties.Add(new CompLayerPropertyDouble(this, (int)PropertyTypes.YRotation, "Y Rotation", 0, LayerPropertyValueMeaning.Degrees));
            Properties.Add(new CompLayerPropertyDouble(this, (int)PropertyTypes.ZRotation, "Z Rotation", 0, LayerPropertyValueMeaning.Degrees));

            // This runs last, once all seven properties exist, so the layer starts with a
            // transform built from the default values.
            SetCurrentTransformMatrix();
        }

        /// <summary>
        /// Returns the transform: around the anchor point scale (1 = 100%), orientation and the X, Y and Z rotations, then move to the position.
        /// </summary>
        public override Matrix3D GetTransformMatrixAtFrame(int frame)
        {
            // The casts rely on the Point3D properties added at these indices, because
            // GetValueAtFrame returns a boxed object.
            Point3D anchor = (Point3D)Properties[(int)PropertyTypes.AnchorPoint].GetValueAtFrame(frame);
            Point3D position = (Point3D)Properties[(int)PropertyTypes.Position].GetValueAtFrame(frame);
            Point3D scale = (Point3D)Properties[(int)PropertyTypes.Scale].GetValueAtFrame(frame);
            Point3D orientation = (Point3D)Properties[(int)PropertyTypes.Orientation].GetValueAtFrame(frame);

            // A new Matrix3D is the identity, and WPF's Translate, Scale and Rotate append each
            // step, so points go through them in the order written. Example: with anchor (1,0,0),
            // scale (2,2,2), no rotation and position (5,0,0), the point (2,0,0) becomes (1,0,0),
            // then (2,0,0), then (7,0,0), and the anchor itself lands exactly on the position.
            Matrix3D matrix = new Matrix3D();
            matrix.Translate(new Vector3D(-anchor.X, -anchor.Y, -anchor.Z));
            matrix.Scale(new Vector3D(scale.X, scale.Y, scale.Z));
            // WPF takes quaternion angles in degrees. Orientation applies Y, Z, X while the
            // rotation properties apply X, Y, Z; rotations do not commute, so reordering these
            // lines changes the result.
            matrix.Rotate(new Quaternion(new Vector3D(0, 1, 0), orientation.Y));
            matrix.Rotate(new Quaternion(new Vector3D(0, 0, 1), orientation.Z));
            matrix.Rotate(new Quaternion(new Vector3D(1, 0, 0), orientation.X));
            matrix.Rotate(new Quaternion(new Vector3D(1, 0, 0), (double)Properties[(int)PropertyTypes.XRotation].GetValueAtFrame(frame)));
            matrix.Rotate(new Quaternion(new Vector3D(0, 1, 0), (double)Properties[(int)PropertyTypes.YRotation].GetValueAtFrame(frame)));
            matrix.Rotate(new Quaternion(new Vector3D(0, 0, 1), (double)Properties[(int)PropertyTypes.ZRotation].GetValueAtFrame(frame)));
            matrix.Translate(new Vector3D(position.X, position.Y, position.Z));
            return matrix;
        }

        // a null has no look-at point
        public override void SetMeshLookAtPointAtFrame(int frame)
        {
        }

        /// <summary>
        /// The null's center is its anchor point (which the transform moves to the position).
        /// </summary>
        public override void SetMeshCenterPointAtFrame(int frame)
        {
            LayerObjectMesh.CenterPoint = (Point3D)Properties[(int)PropertyTypes.AnchorPoint].GetValueAtFrame(frame);
        }

        /// <summary>
        /// Changes of parent leave the null's property values as they are.
        /// </summary>
        public override void RemoveParentingJump(CompLayerBase parentLayer)
        {
        }

        public override void AddParentingJump()
        {
        }
    }
}
