/*
 * Records one edit of a string property so it can be undone and redone through the project's layer
 * and property lists. A KeyFrameIndex of -1 means the property's CurrentValue was edited; any
 * other index names a CustomStringKeyFrame whose Value is swapped. Undo writes OldValue and redo
 * writes NewValue, and both then set the layer's UpdatedCurrentValues to All.
 */
using LFSRecord2.Misc;
using System;

namespace LFSRecord2.Model.UserActions
{
	public class UserActionKeyFrameStringValueChanged : UserActionBase
	{
		public Int32 LayerIndex
		{
			get;
			set;
		}

		public Int32 PropertyIndex
		{
			get;
			set;
		}

		public Int32 KeyFrameIndex
		{
			get;
			set;
		}

		public String OldValue
		{
			get;
			set;
		}

		public String NewValue
		{
			get;
			set;
		}

		public UserActionKeyFrameStringValueChanged()
		{
			this.Action = UserActions.UserActionTypes.KeyFrameStringValueChanged;
		}

		public override void DoUndo()
		{
			// -1 marks a property that is not keyed, so the value lives on the property itself.
			if (this.KeyFrameIndex == -1)
			{
				((CompLayerPropertyString)LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex]).CurrentValue = this.OldValue;
			}
			else
			{
				// An index past the last keyframe is reported through the logger.
				if (this.KeyFrameIndex > LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex].KeyFrames.Count - 1)
				{
					Logger.LogError("Invalid keyframe reference while undoing kfStringValueAction");
				}
				CustomStringKeyFrame kf = (CustomStringKeyFrame)LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex].KeyFrames[this.KeyFrameIndex];
				kf.Value = this.OldValue;
			}

			// Set on both branches, whether a keyframe or the current value was changed.
			LfsRecordController.project.Layers[this.LayerIndex].UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
		}

		/// <summary>
		/// Mirrors DoUndo exactly, writing NewValue instead of OldValue.
		/// </summary>
		public override void DoRedo()
		{
			if (this.KeyFrameIndex == -1)
			{
				((CompLayerPropertyString)LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex]).CurrentValue = this.NewValue;
			}
			else
			{
				if (this.KeyFrameIndex > LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex].KeyFrames.Count - 1)
				{
					Logger.LogError("Invalid keyframe reference while redoing kfStringValueAction");
				}
				((CustomStringKeyFrame)LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex].KeyFrames[this.KeyFrameIndex]).Value = this.NewValue;
			}
			LfsRecordController.project.Layers[this.LayerIndex].UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
		}
	}
}
