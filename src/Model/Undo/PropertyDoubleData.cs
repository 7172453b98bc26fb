/*
 * Undo snapshot of a property whose current value is one double.
 */
namespace LFSRecord2.Model.Undo
{
    public class PropertyDoubleData : PropertyDataBase
    {
        public double CurrentValue { get; set; }
    }
}
