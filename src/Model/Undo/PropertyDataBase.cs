namespace LFSRecord2.Model.Undo
{
    /// <summary>
    /// Undo snapshot of the values every layer property type has, with its key frames
    /// </summary>
    public abstract class PropertyDataBase
    {
        public int ParentLayerIndex { get; set; }
        public int PropertyIndex { get; set; }
        public bool IsSelected { get; set; }
        public bool IsAnimated { get; set; }
        public bool ValueLock { get; set; }
        public LayerPropIndex BindingPropertyIndex { get; set; }
        public bool BoundPropertyIgnoreParent { get; set; }
        public int NumKeyFrames { get; set; }
        public KeyFrameDataBase[] KeyFrames { get; set; }
    }
}
