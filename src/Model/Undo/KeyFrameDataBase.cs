/*
 * Abstract undo snapshot of what all key frame types share; subclasses add the frame's value.
 * ParentLayerIndex and ParentPropertyIndex locate the owning property, and KeyFrameIndex gives the
 * frame's position in that property's list.
 */
namespace LFSRecord2.Model.Undo
{
    /// <summary>
    /// Undo snapshot of the values every key frame type has
    /// </summary>
    public abstract class KeyFrameDataBase
    {
        /// <summary>
        /// Undo actions find the live key frame by this id, not by its position, when they delete
        /// it.
        /// </summary>
        public int UniqueID { get; set; }
        public CustomKeyFrameTypes KeyFrameType { get; set; }
        public int ParentPropertyIndex { get; set; }
        public int ParentLayerIndex { get; set; }
        public bool IsSelected { get; set; }
        public int FrameNum { get; set; }
        public int KeyFrameIndex { get; set; }
        public double EaseInValue { get; set; }
        public double EaseOutValue { get; set; }
        public KeyFrameInterpolationTypes InterpolationTypeIn { get; set; }
        public KeyFrameInterpolationTypes InterpolationTypeOut { get; set; }
        public CustomKeyFrameOptions Options { get; set; }
        public double DistanceToNextKeyFrame { get; set; }
        public double BezierTime { get; set; }
    }
}
