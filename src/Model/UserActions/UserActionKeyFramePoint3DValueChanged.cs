/*
 * Undoable shift of a Point3D value, either a property's current value (KeyFrameIndex of -1) or
 * one keyframe's point, located by layer, property and keyframe index. Undo subtracts ValueOffset
 * and redo adds it back. On a keyframe, the step then raises ReCacheDummyWithAutoBezierCore, which
 * re-runs the auto bezier handles around that key, rebuilds the path cache and marks the property
 * edited. Both branches finish by flagging a Position update on the layer, whichever property
 * changed.
 */
using System.Windows.Media.Media3D;

namespace LFSRecord2.Model.UserActions
{
    public class UserActionKeyFramePoint3DValueChanged : UserActionBase
    {
        public int LayerIndex { get; set; }
        public int PropertyIndex { get; set; }
        public int KeyFrameIndex { get; set; }
        public Vector3D ValueOffset { get; set; }

        public UserActionKeyFramePoint3DValueChanged()
        {
            Action = UserActionTypes.KeyFramePoint3DValueChanged;
        }
        public override void DoUndo() 
        {
            // Goes through the property's axis setters, so the Orientation wrap and the value lock
            // apply, and each axis raises its change event.
            if (KeyFrameIndex == -1)
            {
                ((CompLayerPropertyPoint3D)LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex]).CurrentXValue -= ValueOffset.X;
                ((CompLayerPropertyPoint3D)LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex]).CurrentYValue -= ValueOffset.Y;
                ((CompLayerPropertyPoint3D)LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex]).CurrentZValue -= ValueOffset.Z;
            }
            else
            {
                if (KeyFrameIndex > LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].KeyFrames.Count - 1)
                {
                    LFSRecord2.Misc.Logger.LogError("Invalid keyframe reference while undoing kfPoint3DValueAction");
                }
                CustomPoint3DKeyFrame currKeyframe = (CustomPoint3DKeyFrame)LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].KeyFrames[KeyFrameIndex];
                // The whole point is moved by the offset vector; the event raised next, not the
                // Value assignment, triggers the handle and cache refresh.
                currKeyframe.Value = Point3D.Subtract(currKeyframe.Value, ValueOffset);
                currKeyframe.OnPropertyChanged("ReCacheDummyWithAutoBezierCore");
            }
            LfsRecordController.project.Layers[LayerIndex].UpdatedCurrentValues = CompLayerPropertyUpdateTypes.Position;
        }
        public override void DoRedo() 
        {
            if (KeyFrameIndex == -1)
            {
                ((CompLayerPropertyPoint3D)LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex]).CurrentXValue += ValueOffset.X;
                ((CompLayerPropertyPoint3D)LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex]).CurrentYValue += ValueOffset.Y;
                ((CompLayerPropertyPoint3D)LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex]).CurrentZValue += ValueOffset.Z;
            }
            else
            {
                if (this.KeyFrameIndex > LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].KeyFrames.Count - 1)
                {
                    LFSRecord2.Misc.Logger.LogError("Invalid keyframe reference while redoing kfPoint3DValueAction");
                }
                CustomPoint3DKeyFrame currKeyframe = (CustomPoint3DKeyFrame)LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].KeyFrames[KeyFrameIndex];
                currKeyframe.Value = Point3D.Add(currKeyframe.Value, ValueOffset);
                currKeyframe.OnPropertyChanged("ReCacheDummyWithAutoBezierCore");
            }
            LfsRecordController.project.Layers[LayerIndex].UpdatedCurrentValues = CompLayerPropertyUpdateTypes.Position;
        }
    }
}
