using LFSRecord2.Misc;
using System.Windows.Media.Media3D;
using System.Collections.Generic;
using LFSRecord2.Model.Undo;
using LFSRecord2.Structures;
using System;

namespace LFSRecord2.Model
{
	/// <summary>
	/// The Composition Layer Replay Control class
	/// </summary>
	public class CompLayerReplayControl : CompLayerBase
	{
		/// <summary>
		/// The property types
		/// </summary>
		[Flags]
		public enum PropertyTypesFlags
		{
			/// <summary>
			/// One bit per property; each bit's shift equals the matching PropertyTypes value.
			/// </summary>
			None = 0,
			ReplayName = 1 << 0,
			TimeOffset = 1 << 1,
		}

		/// <summary>
		/// Each value doubles as the index of its property in Properties, so it must match the
		/// order of the Add calls in the constructor.
		/// </summary>
		public enum PropertyTypes
		{
			ReplayName = 0,
			TimeOffset = 1,
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CompLayerReplayControl" /> class.
		/// </summary>
		/// <param name="layerIndex">Index of the layer.</param>
		/// <param name="layerName">Name of the layer.</param>
		public CompLayerReplayControl(short layerIndex, string layerName)
			: base()
		{
			this.UniqueID = MathHelper.UniqueID;
			this.LayerIndex = layerIndex;
			this.LayerType = CompLayerTypes.ReplayControl;
			this.LayerName = layerName;
			this.IsActiveCamera = false;

			// Setup property channels, order is important!
			this.Properties = new List<CompLayerPropertyBase>(2);

			// Added first so it sits at index 0 (PropertyTypes.ReplayName); the casts in HasReplay
			// rely on that position.
			this.Properties.Add(new CompLayerPropertyString(this, (int) CompLayerReplayControl.PropertyTypes.ReplayName, "Replay", "", LayerPropertyValueMeaning.Generic));

			// Added second for index 1. The time offset gets a lower bound of 0.
			this.Properties.Add(new CompLayerPropertyDouble(this, (int) CompLayerReplayControl.PropertyTypes.TimeOffset, "Time Offset", 0.0d, LayerPropertyValueMeaning.Timestamp));
			((CompLayerPropertyDouble) this.Properties[(int) CompLayerReplayControl.PropertyTypes.TimeOffset]).MinValue = 0;
		}

		/// <summary>
		/// Determines if this replay control layer has a Replay specified.
		/// </summary>
		/// <returns></returns>
		public bool HasReplay()
		{
			// Check the value first
			CompLayerPropertyString replayNameProperty = (CompLayerPropertyString) this.Properties[(int) CompLayerReplayControl.PropertyTypes.ReplayName];
			// A non-empty current value is enough. An empty one is not, because a keyframe may
			// still name a replay at another frame.
			if (replayNameProperty.CurrentValue.Length > 0)
				return true;

			if (replayNameProperty.KeyFrames.Count > 0)
			{
				// Any keyframe with a non-empty name counts. False is returned only when the
				// current value and every keyframe value are empty.
				foreach (CustomStringKeyFrame kFrame in replayNameProperty.KeyFrames)
				{
					if (kFrame.Value.Length > 0)
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Gets the effective transform matrix for this <see cref="CompLayerBase" /> at the specified frame.
		/// </summary>
		/// <param name="frame">The frame.</param>
		/// <returns>A Matrix3d containing all effective transform values.</returns>
		public override Matrix3D GetTransformMatrixAtFrame(int frame)
		{
			// This layer has no spatial transform, so every frame gets the default identity
			// matrix.
			return new Matrix3D();
		}

		/// <summary>
		/// Sets the value for the 'LookAt' mesh property at the specified frame (if unset, then the nearest left or right keyframe is used)
		/// </summary>
		/// <param name="frame">The frame.</param>
		public override void SetMeshLookAtPointAtFrame(int frame)
		{
			// NoOp
		}

		/// <summary>
		/// Sets the value for the 'CenterPoint' mesh property at the specified frame (if unset, then the nearest left or right keyframe is used)
		/// </summary>
		/// <param name="frame">The frame.</param>
		public override void SetMeshCenterPointAtFrame(int frame)
		{
			// NoOp
		}

		/// <summary>
		/// Removes the parenting jump values for all properties of this layer.
		/// </summary>
		/// <param name="parentLayer">The Layer the parenting jump occured on.</param>
		public override void RemoveParentingJump(CompLayerBase parentLayer)
		{
			// NoOp
		}

		/// <summary>
		/// Adds the parenting jump values for all properties of this layer.
		/// </summary>
		public override void AddParentingJump()
		{
			// NoOp
		}
	}
}
