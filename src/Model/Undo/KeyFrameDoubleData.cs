/*
 * Adds a double value to the shared keyframe data fields.
 */
namespace LFSRecord2.Model.Undo
{
	// KeyframeDoubleData
	public class KeyFrameDoubleData : KeyFrameDataBase
	{
		public double Value { get; set; }

		public KeyFrameDoubleData()
			: base()
		{
		}
	}
}
