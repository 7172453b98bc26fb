using System;
using System.Windows.Media.Media3D;
using LFSRecord2.Misc;

namespace LFSRecord2.Model.UserActions
{
    /// <summary>
    /// User action to control differences from the current project state and the next 
    /// </summary>
    public class UserActionKeyFrameDoubleValueChanged : UserActionBase
    {
        public int LayerIndex
        {
            get;
            set;
        }

        public int PropertyIndex
        {
            get;
            set;
        }

        /// <summary>
        /// A value of -1 targets the property's CurrentValue instead of a keyframe; any other value
        /// indexes into KeyFrames.
        /// </summary>
        public int KeyFrameIndex
        {
            get;
            set;
        }

        /// <summary>
        /// Signed change from the old value to the new one. Undo subtracts it and redo adds it, so
        /// 5.0 with offset 2.5 undoes to 2.5 and redoes back to 5.0.
        /// </summary>
        public double ValueOffset
        {
            get;
            set;
        }

        public UserActionKeyFrameDoubleValueChanged() : base()
        {
            Action = UserActionTypes.KeyFrameDoubleValueChanged;
        }

        /// <summary>
        /// The cast throws InvalidCastException unless the property, or the keyframe, is the double
        /// type. The indices must still point at the same layer and property as when the action was
        /// recorded.
        /// </summary>
        public override void DoUndo()
        {
            // Check if we are working with a compLayer current value (negative keyFrameIndex value)
            // make sure also that the custom type is a double
            if ( KeyFrameIndex == -1 )
            {
                ( (CompLayerPropertyDouble)LfsRecordController.project.Layers[ LayerIndex ].Properties[ PropertyIndex ] ).CurrentValue -= ValueOffset;
            }
            else
            {
                // We are working with a keyframe

                //check validity of the keyframe index
                if ( KeyFrameIndex > LfsRecordController.project.Layers[ LayerIndex ].Properties[ PropertyIndex ].KeyFrames.Count - 1 )
                {
                    Logger.LogError( "Invalid keyframe reference while undoing kfDoubleValueAction" );
                }

                // make sure custom keyframe type is a double
                CustomDoubleKeyFrame kf = (CustomDoubleKeyFrame)LfsRecordController.project.Layers[ LayerIndex ].Properties[ PropertyIndex ].KeyFrames[ KeyFrameIndex ];
                // Only the offset is stored, so this works only if the value has not changed since
                // the action was applied.
                kf.Value -= ValueOffset;
            }

            // Runs after either branch, so the layer's current values are flagged as updated
            // whether a keyframe or a current value changed.
            LfsRecordController.project.Layers[ LayerIndex ].UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
        }

        public override void DoRedo()
        {
            // Check if we are working with a compLayer current value (negative keyFrameIndex value)
            // make sure also that the custom type is a double
            if ( KeyFrameIndex == -1 )
            {
                ( (CompLayerPropertyDouble)LfsRecordController.project.Layers[ LayerIndex ].Properties[ PropertyIndex ] ).CurrentValue += ValueOffset;
            }
            else
            {
                // We are working with a keyframe

                //check validity of the keyframe index
                if ( KeyFrameIndex > LfsRecordController.project.Layers[ LayerIndex ].Properties[ PropertyIndex ].KeyFrames.Count - 1 )
                {
                    Logger.LogError( "Invalid keyframe reference while redoing kfDoubleValueAction" );
                }

                // make sure custom keyframe type is a double
                ( (CustomDoubleKeyFrame)LfsRecordController.project.Layers[ LayerIndex ].Properties[ PropertyIndex ].KeyFrames[ KeyFrameIndex ] ).Value += ValueOffset;
            }

            LfsRecordController.project.Layers[ LayerIndex ].UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
        }
    }
}
