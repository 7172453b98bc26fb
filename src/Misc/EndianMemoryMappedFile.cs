/*
 * Reads values in sequence from a memory-mapped file. The constructor maps the file at path and
 * opens a view over all of it, and each read method advances Position by the bytes it consumes.
 * Opening another view, either whole or at an offset and size, flushes and disposes the previous
 * one, then resets Position to zero and Length to the new capacity. The endian flag affects only
 * ReadBytes; the integer readers use the accessor's own byte order.
 */
using System.IO.MemoryMappedFiles;
using System;

namespace LFSRecord2.Misc
{
	public class EndianMemoryMappedFile : IDisposable
	{
		private MemoryMappedFile _mmf;
		public MemoryMappedViewAccessor _accessor;

		private long _position;
		public long Position { get { return _position; } set { _position = value; } }
		public long Length { get; private set; }
		public bool IsLittleEndian { get; private set; }

		private byte[] buf = new byte[8];


		// Constructor
		public EndianMemoryMappedFile(string path, EndianTypes endian) {
			_mmf = MemoryMappedFile.CreateFromFile(path);
			CreateViewAccessor();
			IsLittleEndian = endian == EndianTypes.LittleEndian;
		}

		// Destructor
		~EndianMemoryMappedFile() {
			// Passing false releases nothing, because Dispose(bool) frees the accessor and mapping
			// only when disposing is true.
			Dispose(false);
		}

		// Dispose & Protected Dispose methods
		public void Dispose() {
			Dispose(true);
		}

		protected void Dispose(bool disposing) {
			if (disposing)
			{
				if (_accessor != null)
				{
					_accessor.Flush();
					_accessor.Dispose();
					_accessor = null;
				}
				if(_mmf != null)
					_mmf.Dispose();
				GC.SuppressFinalize(this);
			}
		}

		// CreateViewAccessor method
		public void CreateViewAccessor() {
			ReleaseAccessor();
			_accessor = _mmf.CreateViewAccessor();
			Position = 0;
			Length = _accessor.Capacity;
		}

		// CreateViewAccessor (Offset and Size) method
		public void CreateViewAccessor(long offset, long size) {
			ReleaseAccessor();
			_accessor = _mmf.CreateViewAccessor(offset, size);
			Position = 0;
			Length = _accessor.Capacity;
		}

		// ReleaseAccessor method
		public void ReleaseAccessor() {
			if (_accessor != null) {
				_accessor.Flush();
				_accessor.Dispose();
				_accessor = null;
			}
		}

		// ReadAnsiChars method
		public char[] ReadAnsiChars(int size) {
			char[] chars = new char[size];
			// Loop through all sent over characters and copy them into the array
			for (int i = 0; i < size; ++i) {
				chars[i] = (char)_accessor.ReadByte(Position++);
			}
			return chars;
		}
		
		// ReadInt32 method
		public Int32 ReadInt32() {
			// Position is advanced before the read, so the read uses the old offset, Position - 4.
			Position += 4;
			return (_accessor.ReadInt32(Position - 4));
		}
		
		// ReadBytes method
		public void ReadBytes(byte[] array, int offset, int count) {
			count += offset;

			// Read in reverse order for little endian architecture
			if (IsLittleEndian) {
				// Here count is the exclusive end, so little endian fills the slots from
				// offset+count-1 back to offset, which reverses the byte order; with offset 2 and
				// count 4, the file bytes go to indices 5, 4, 3, 2.
				count--;
				for (int i = count; i >= offset; i--) {
					array[i] = _accessor.ReadByte(Position++);
				}
			}
			else {
				for (int i = offset; i < count; i++) {
					array[i] = _accessor.ReadByte(Position++);
				}
			}
		}

		// ReadByte method
		public byte ReadByte() {
			return (_accessor.ReadByte(Position++));
		}
		
		// ReadUInt16 method
		public ushort ReadUInt16() {
			Position += 2;
			return (_accessor.ReadUInt16(Position - 2));
		}
		
		// ReadUInt32 method
		public uint ReadUInt32() {
			Position += 4;
			return (_accessor.ReadUInt32(Position - 4));
		}
	}
}
