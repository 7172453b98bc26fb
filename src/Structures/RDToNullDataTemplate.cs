/*
 * Holds a frame thinning count and whether to close the Replay Data layer, both set by either
 * constructor.
 */
namespace LFSRecord2.Structures
{
    public class RDToNullDataTemplate
    {
        public int FrameThinning { get; set; }

        /// <summary>
        /// Close the Replay Data layer
        /// </summary>
        public bool CloseRDLayer { get; set; }

        /// <summary>
        /// Defaults to FrameThinning 0 and CloseRDLayer true by chaining to the two-argument
        /// constructor.
        /// </summary>
        public RDToNullDataTemplate() : this(0, true)
        { }

        public RDToNullDataTemplate(int frameThinning, bool closeRDLayer)
        {
            FrameThinning = frameThinning;
            CloseRDLayer = closeRDLayer;
        }
    }
}
