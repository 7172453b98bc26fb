namespace LFSRecord2.Model.Undo
{
    /// <summary>
    /// Undo snapshot of a composition layer with all its properties
    /// </summary>
    public struct LayerData
    {
        public short LayerIndex { get; set; }
        public int UniqueID { get; set; }
        public CompLayerTypes LayerType { get; set; }
        public string LayerName { get; set; }
        public bool IsCollapsed { get; set; }
        public bool IsSelected { get; set; }
        public bool IsActiveCamera { get; set; }

        /// <summary>
        /// Index of the parent layer, -1 if none
        /// </summary>
        public int ParentLayerIndex { get; set; }

        public int NumProperties { get; set; }
        public PropertyDataBase[] Properties { get; set; }
    }
}
