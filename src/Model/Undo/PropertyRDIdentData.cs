/*
 * Undo data for a property whose current value is an RDIdent.
 */
using System.Windows.Media.Media3D;

namespace LFSRecord2.Model.Undo
{
    public class PropertyRDIdentData : PropertyDataBase
    {
        public RDIdent CurrentValue { get; set; }

    }
}
