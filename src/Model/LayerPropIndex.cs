namespace LFSRecord2.Model
{
    /// <summary>
    /// Points at a property of a layer (layer index and property index), as written to project files (Int16 + SByte).
    /// A property that is not bound reports -1 / -1 as its binding index.
    /// </summary>
    public struct LayerPropIndex
    {
        /// <summary>
        /// Gets or sets the index of the layer.
        /// </summary>
        public short LayerIndex { get; set; }

        /// <summary>
        /// Gets or sets the index of the property within the layer.
        /// </summary>
        public sbyte PropertyIndex { get; set; }
    }
}
