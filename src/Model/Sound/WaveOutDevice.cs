using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace LFSRecord2.Model.Sound
{
	/// <summary>
	/// Called on the playback thread right after a buffer was queued: prepare the samples for the next buffer
	/// </summary>
	public delegate void BufferPopulateEventHandler();

	/// <summary>
	/// Called on the playback thread for each buffer before it is queued: write size bytes of samples at data
	/// </summary>
	public delegate void BufferFillEventHandler(IntPtr data, int size);

	/// <summary>
	/// An open winmm wave-out device that keeps its buffers queued: a playback thread refills each buffer the device has played
	/// </summary>
	public class WaveOutDevice : IDisposable
	{
		static readonly int HeaderSize = Marshal.SizeOf(typeof(WaveHdr));
		/// <summary>
		/// dwFlags is read from unmanaged memory because the device updates it there; the managed
		/// copy never changes.
		/// </summary>
		static readonly int FlagsOffset = (int)Marshal.OffsetOf(typeof(WaveHdr), "dwFlags");

		IntPtr _waveOut;
		IntPtr[] _headers;
		int _bufferSize;
		AutoResetEvent _bufferDone = new AutoResetEvent(false);
		Thread _thread;
		volatile bool _stopping;
		bool _disposed;
		BufferPopulateEventHandler _populateCallback;
		BufferFillEventHandler _fillCallback;

		/// <summary>
		/// Opens the device (-1 = wave mapper) and starts playing; throws if the device cannot be opened
		/// </summary>
		public WaveOutDevice(int device, WaveFormatEx format, int bufferSize, byte bufferCount, BufferPopulateEventHandler populateCallback, BufferFillEventHandler fillCallback)
		{
			_bufferSize = bufferSize;
			_populateCallback = populateCallback;
			_fillCallback = fillCallback;
			_headers = new IntPtr[bufferCount];

			try
			{
				// The device signals the event when it is done with a buffer
				WaveHelper.Try(NativeMethods.waveOutOpen(out _waveOut, device, format, _bufferDone.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, NativeMethods.CallbackEvent));
				for (int i = 0; i < bufferCount; i++)
				{
					// Data and header are in unmanaged memory so their addresses stay fixed while
					// the device owns them.
					WaveHdr header = new WaveHdr { lpData = Marshal.AllocHGlobal(bufferSize), dwBufferLength = bufferSize };
					_headers[i] = Marshal.AllocHGlobal(HeaderSize);
					Marshal.StructureToPtr(header, _headers[i], false);
					WaveHelper.Try(NativeMethods.waveOutPrepareHeader(_waveOut, _headers[i], HeaderSize));
				}
			}
			catch
			{
				// Frees whatever was set up so far; headers not yet allocated are still
				// IntPtr.Zero and are skipped.
				Dispose();
				throw;
			}

			_thread = new Thread(Play) { IsBackground = true, Name = "WaveOut", Priority = ThreadPriority.AboveNormal };
			_thread.Start();
		}

		void Play()
		{
			// Queue every buffer, then requeue the buffers in turn as the device finishes them
			int next = 0;
			for (int i = 0; i < _headers.Length && !_stopping; i++)
			{
				Queue(i);
			}
			while (!_stopping)
			{
				// An AutoResetEvent can merge several signals into one wake, so the inner loop
				// requeues every finished buffer, not just one.
				_bufferDone.WaitOne();
				// Buffers finish in the order written, so checking next first keeps the ring
				// order.
				while (!_stopping && (Marshal.ReadInt32(_headers[next], FlagsOffset) & NativeMethods.WaveHdrDone) != 0)
				{
					Queue(next);
					next = (next + 1) % _headers.Length;
				}
			}
		}

		void Queue(int index)
		{
			// lpData is the first field of the header
			_fillCallback(Marshal.ReadIntPtr(_headers[index]), _bufferSize);
			NativeMethods.waveOutWrite(_waveOut, _headers[index], HeaderSize);
			// Populating after the write lets the next buffer be mixed while the device plays this
			// one.
			_populateCallback();
		}

		/// <summary>
		/// Stops playing and closes the device
		/// </summary>
		public void Dispose()
		{
			// A second call returns at once because the event has already been closed.
			if (_disposed)
			{
				return;
			}
			_disposed = true;

			_stopping = true;
			// Wakes the thread so it sees _stopping; the Join below ensures it writes nothing
			// during reset or freeing.
			_bufferDone.Set();
			if (_thread != null)
			{
				_thread.Join();
			}

			if (_waveOut != IntPtr.Zero)
			{
				// Returns the queued buffers so they can be unprepared and freed.
				NativeMethods.waveOutReset(_waveOut);
			}
			foreach (IntPtr header in _headers)
			{
				if (header != IntPtr.Zero)
				{
					if (_waveOut != IntPtr.Zero)
					{
						NativeMethods.waveOutUnprepareHeader(_waveOut, header, HeaderSize);
					}
					// Frees the data buffer (lpData at offset 0) before the header that points to
					// it.
					Marshal.FreeHGlobal(Marshal.ReadIntPtr(header));
					Marshal.FreeHGlobal(header);
				}
			}
			if (_waveOut != IntPtr.Zero)
			{
				NativeMethods.waveOutClose(_waveOut);
				_waveOut = IntPtr.Zero;
			}
			_bufferDone.Close();
			GC.SuppressFinalize(this);
		}
	}
}
