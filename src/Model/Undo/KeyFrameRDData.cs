/*
 * Keyframe record for undo storage whose value is an RDIdent.
 */
using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model.Undo
{
    public class KeyFrameRDData : KeyFrameDataBase
    {
        public RDIdent Value { get; set; }
    }
}
