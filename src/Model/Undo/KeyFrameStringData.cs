/*
 * Extends KeyFrameDataBase with a key frame's string Value for undo data.
 */
namespace LFSRecord2.Model.Undo
{
	public class KeyFrameStringData : KeyFrameDataBase
	{
		public string Value { get; set; }
	}
}
