/*
 * Undoable change to one Point3D keyframe's bezier handles, stored as in and out offsets and
 * located by layer, property and keyframe index. Undo subtracts the offsets and redo adds them, so
 * the two steps are exact inverses. Each step then raises BezierControl on the keyframe, which
 * makes the owning property rebuild its path cache and mark itself edited.
 */
using System.Windows.Media.Media3D;
using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model.UserActions
{
    public class UserActionKeyFrameBezierChanged : UserActionBase
    {
        public int LayerIndex { get; set; }
        public int PropertyIndex { get; set; }
        public int KeyFrameIndex { get; set; }
        public Vector3D BezierControlInOffset { get; set; }
        public Vector3D BezierControlOutOffset { get; set; }

        public UserActionKeyFrameBezierChanged()
        {
            Action = UserActionTypes.KeyFrameBezierChanged;
        }
        public override void DoUndo() 
        {
            if (KeyFrameIndex > LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].KeyFrames.Count - 1)
            {
                LFSRecord2.Misc.Logger.LogError("Invalid keyframe reference while undoing kfBezierAction");
            }
            CustomPoint3DKeyFrame currKeyframe = (CustomPoint3DKeyFrame)LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].KeyFrames[KeyFrameIndex];
            // The keyframe is found by its current index in the list, so its position must not
            // have changed since the action was recorded.
            currKeyframe.BezierControlIn -= BezierControlInOffset;
            currKeyframe.BezierControlOut -= BezierControlOutOffset;
            currKeyframe.OnPropertyChanged("BezierControl");
        }
        public override void DoRedo() 
        {
            if (KeyFrameIndex > LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].KeyFrames.Count - 1)
            {
                LFSRecord2.Misc.Logger.LogError("Invalid keyframe reference while redoing kfBezierAction");
            }
            CustomPoint3DKeyFrame currKeyframe = (CustomPoint3DKeyFrame)LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].KeyFrames[KeyFrameIndex];
            currKeyframe.BezierControlIn += BezierControlInOffset;
            currKeyframe.BezierControlOut += BezierControlOutOffset;
            currKeyframe.OnPropertyChanged("BezierControl");
        }
    }
}
