/*
 * Undo snapshot of a string property, adding its current value.
 */
namespace LFSRecord2.Model.Undo
{
	public class PropertyStringData:PropertyDataBase
	{
		public string CurrentValue { get; set; }
	}
}
