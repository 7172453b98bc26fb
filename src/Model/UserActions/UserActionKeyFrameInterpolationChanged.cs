/*
 * Records one keyframe's interpolation change as old and new in/out types, addressed by layer,
 * property and keyframe indices into the project. DoUndo writes the old pair back and DoRedo
 * writes the new pair. Both resolve the indices when called, so the indices must still point at
 * the same keyframe when undo or redo runs.
 */
using System;
using System.Windows.Media.Media3D;
using LFSRecord2.Misc;

namespace LFSRecord2.Model.UserActions
{
    /// <summary>
    /// User action to control differences from the current project state and the next 
    /// </summary>
    public class UserActionKeyFrameInterpolationChanged : UserActionBase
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
    
        public int KeyFrameIndex
        {
            get;
            set;
        }

        public KeyFrameInterpolationTypes OldIntIn
        {
            get;
            set;
        }

        public KeyFrameInterpolationTypes NewIntIn
        {
            get;
            set;
        }

        public KeyFrameInterpolationTypes OldIntOut
        {
            get;
            set;
        }

        public KeyFrameInterpolationTypes NewIntOut
        {
            get;
            set;
        }

        public UserActionKeyFrameInterpolationChanged() : base()
        {
            Action = UserActionTypes.KeyFrameInterpolationChanged;
        }

        public override void DoUndo()
        {
            // An index past the last keyframe of the property is logged as an invalid reference.
            if ( KeyFrameIndex > LfsRecordController.project.Layers[ LayerIndex ].Properties[ PropertyIndex ].KeyFrames.Count - 1 )
            {
                Logger.LogError( "Invalid keyframe reference while undoing kfIntAction" );
            }

            // The in and out types are set together, so the keyframe returns to both of its
            // earlier settings at once.
            LfsRecordController.project.Layers[ LayerIndex ].Properties[ PropertyIndex ].KeyFrames[ KeyFrameIndex ].InterpolationTypeIn  = OldIntIn;
            LfsRecordController.project.Layers[ LayerIndex ].Properties[ PropertyIndex ].KeyFrames[ KeyFrameIndex ].InterpolationTypeOut = OldIntOut;
        }

        public override void DoRedo()
        {
            if ( KeyFrameIndex > LfsRecordController.project.Layers[ LayerIndex ].Properties[ PropertyIndex ].KeyFrames.Count - 1 )
            {
                Logger.LogError( "Invalid keyframe reference while redoing kfIntAction" );
            }

            LfsRecordController.project.Layers[ LayerIndex ].Properties[ PropertyIndex ].KeyFrames[ KeyFrameIndex ].InterpolationTypeIn  = NewIntIn;
            LfsRecordController.project.Layers[ LayerIndex ].Properties[ PropertyIndex ].KeyFrames[ KeyFrameIndex ].InterpolationTypeOut = NewIntOut;
        }
    }
}
