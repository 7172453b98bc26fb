using System;

namespace LFSRecord2.Misc
{
	/// <summary>
	/// A byte buffer read in words of a given byte order: the words of a big endian buffer are read back in little endian order
	/// </summary>
	public class ByteBuffer
	{
		EndianTypes _endian;

		public Byte[] Buf { get; private set; }

		/// <summary>
		/// The next byte to read
		/// </summary>
		public Int32 Position { get; set; }

		public ByteBuffer(Int32 size, EndianTypes endian)
		{
			Buf = new Byte[size];
			_endian = endian;
		}

		/// <summary>
		/// Reads one word of count bytes from Position into dst at offset, least significant byte first
		/// </summary>
		public void ReadBytes(Byte[] dst, Int32 offset, Int32 count)
		{
			if (_endian == EndianTypes.BigEndian)
			{
				for (Int32 i = 0; i < count; i++)
				{
					dst[offset + i] = Buf[Position + count - 1 - i];
				}
			}
			else
			{
				Buffer.BlockCopy(Buf, Position, dst, offset, count);
			}
			Position += count;
		}
	}
}
