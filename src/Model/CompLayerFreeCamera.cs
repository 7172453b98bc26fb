/*
 * Builds a free-camera layer whose six animatable properties are stored in a list indexed by the
 * PropertyTypes values, and turns their values at a given frame into a transform matrix. The
 * constructor's Add calls must follow the enum order, because every lookup reads
 * Properties[(int)PropertyTypes.X]. GetTransformMatrixAtFrame appends the orientation rotations,
 * then the roll, pitch and heading rotations, and the translation last. The mesh and parenting
 * overrides are left empty.
 */
using LFSRecord2.Misc;
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace LFSRecord2.Model
{
	public class CompLayerFreeCamera : CompLayerBase
    {
		/// <summary>
		/// Each value doubles as the index of its property in Properties, so Position is 0 and Fov
		/// is 5.
		/// </summary>
		public enum PropertyTypes
		{
			Position,
			Orientation,
			Heading,
			Pitch,
			Roll,
			Fov
		}

		/// <summary>
		/// One bit per property so several can be combined, e.g. Position | Fov = 33.
		/// </summary>
		[Flags]
		public enum PropertyTypesFlags
		{
			None = 0,
			Position = 1,
			Orientation = 2,
			Heading = 4,
			Pitch = 8,
			Roll = 16,
			Fov = 32
		}

		public CompLayerFreeCamera(Int16 layerIndex, String layerName)
		{
			this.UniqueID = MathHelper.UniqueID;
			this.LayerIndex = layerIndex;
			this.LayerType = CompLayerTypes.FreeCamera;
			this.LayerName = layerName;
			LayerObjectMesh = new CompLayerCameraMesh();

			this.IsActiveCamera = false;

			// Properties
			this.Properties = new List<CompLayerPropertyBase>(5);
			this.Properties.Add(new CompLayerPropertyPoint3D(this, (int)PropertyTypes.Position, "Position", new Point3D(0, 0, 20), LayerPropertyValueMeaning.Generic, true));
			this.Properties.Add(new CompLayerPropertyPoint3D(this, (int)PropertyTypes.Orientation, "Orientation", new Point3D(0, 0, 0), LayerPropertyValueMeaning.Degrees, false));
			this.Properties.Add(new CompLayerPropertyDouble(this, (int)PropertyTypes.Heading, "Heading", 0, LayerPropertyValueMeaning.Degrees));
			this.Properties.Add(new CompLayerPropertyDouble(this, (int)PropertyTypes.Pitch, "Pitch", 0, LayerPropertyValueMeaning.Degrees));
			this.Properties.Add(new CompLayerPropertyDouble(this, (int)PropertyTypes.Roll, "Roll", 0, LayerPropertyValueMeaning.Degrees));
			// FOV starts at 60 and is then bounded to the range 10 to 120.
			this.Properties.Add(new CompLayerPropertyDouble(this, (int)PropertyTypes.Fov, "FOV", 60, LayerPropertyValueMeaning.Generic));

			((CompLayerPropertyDouble)this.Properties[(int)PropertyTypes.Fov]).MinValue = 10;
			((CompLayerPropertyDouble)this.Properties[(int)PropertyTypes.Fov]).MaxValue = 120;

			// Called only once every property and the FOV limits exist.
			this.SetCurrentTransformMatrix();
		}

		public override Matrix3D GetTransformMatrixAtFrame(int frame)
		{
			Matrix3D globalMatrixInit = new Matrix3D();

			// rotate
			Point3D orientation = (Point3D)this.Properties[(int)PropertyTypes.Orientation].GetValueAtFrame(frame);
			// Matrix3D.Rotate appends each rotation, so they apply in the order written; the
			// Quaternion angles are read as degrees.
			globalMatrixInit.Rotate(new Quaternion(new Vector3D(0, 1, 0), orientation.Y));
			globalMatrixInit.Rotate(new Quaternion(new Vector3D(0, 0, 1), orientation.Z));
			globalMatrixInit.Rotate(new Quaternion(new Vector3D(1, 0, 0), orientation.X));

			// Roll turns about the Y axis, pitch about X and heading about Z, each applied after
			// the orientation rotations.
			globalMatrixInit.Rotate(new Quaternion(new Vector3D(0, 1, 0), (double)this.Properties[(int)PropertyTypes.Roll].GetValueAtFrame(frame)));
			globalMatrixInit.Rotate(new Quaternion(new Vector3D(1, 0, 0), (double)this.Properties[(int)PropertyTypes.Pitch].GetValueAtFrame(frame)));
			globalMatrixInit.Rotate(new Quaternion(new Vector3D(0, 0, 1), (double)this.Properties[(int)PropertyTypes.Heading].GetValueAtFrame(frame)));

			// translation needs to be done last, so that we rotate around the camera axis, not the world axis
			Point3D position = (Point3D)this.Properties[(int)PropertyTypes.Position].GetValueAtFrame(frame);
			globalMatrixInit.Translate(new Vector3D(position.X, position.Y, position.Z));

			return globalMatrixInit;
		}

		// camera mesh does not have a look at point
		public override void SetMeshLookAtPointAtFrame(int frame)
		{
		}

		/// <summary>
		/// Empty, so this layer does nothing when the base class asks it to place a mesh centre
		/// point.
		/// </summary>
		public override void SetMeshCenterPointAtFrame(int frame)
		{
		}

		/// <summary>
		/// Both parenting-jump overrides are empty, so parenting changes leave this layer's values
		/// as they are.
		/// </summary>
		public override void RemoveParentingJump(CompLayerBase parentLayer)
		{
		}

		public override void AddParentingJump()
		{
		}
	}
}
