/*
 * Gives access to audio devices. Static members query output and input device counts and
 * capabilities through NativeMethods, and an instance creates and releases a WaveOutDevice for
 * playback. Playback needs the constructor that takes the populate and fill callbacks.
 * StartPlayback hands those callbacks, WaveFormat, the buffer size and the buffer count to
 * WaveOutDevice, and StopPlayback and Dispose release the device. Device indices here start at -1,
 * and CurrentWaveOutDevice defaults to -1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace LFSRecord2.Model.Sound
{
    /// <summary>
	/// Wave IO class
	/// </summary>
	public class WaveIO : IDisposable
	{
        /// <summary>
        /// Created lazily with 44100, 16 and 2 when nothing has been assigned. Setting null makes
        /// the next read recreate that default.
        /// </summary>
        public WaveFormatEx WaveFormat
		{
            get
            {
                if ( _waveFormat == null )
                {
                    _waveFormat = new WaveFormatEx( 44100, 16, 2 );
                }

                return _waveFormat;
            }
            set
            {
                _waveFormat = value;
            }
		}

        public int CurrentWaveOutDevice
        {
            get;
            set;
        }

        public int CurrentWaveInDevice
        {
            get;
            set;
        }

        public static int NumOutputDevices
        {
            get
            {
                return NativeMethods.waveOutGetNumDevs();
            }
        }

        public static int NumInputDevices
        {
            get
            {
                return NativeMethods.waveInGetNumDevs();
            }
        }

        /// <summary>
        /// Buffer size and count passed to WaveOutDevice. The default size is 4096 * 4 = 16384, and
        /// the second constructor replaces only the size.
        /// </summary>
        private int _waveOutBufSize = 4096 * 4;
        private byte _waveOutBufCount = 3;

        private WaveOutDevice _waveOut;
        private WaveFormatEx _waveFormat;
        
        BufferFillEventHandler    _bufferFillCallback    = null;
        BufferPopulateEventHandler _bufferPopulateCallback = null;

        /// <summary>
        /// Leaves both callbacks null, so StartPlayback does nothing on an instance built this way.
        /// </summary>
        public WaveIO()
        {
            CurrentWaveOutDevice = -1;
        }

        public WaveIO( BufferPopulateEventHandler bufferPopulateCallback, BufferFillEventHandler bufferFillCallback, int waveOutBufSize )
        {
            CurrentWaveOutDevice   = -1;
            CurrentWaveInDevice    = -1;
            _bufferPopulateCallback = bufferPopulateCallback;
            _bufferFillCallback    = bufferFillCallback;
            _waveOutBufSize           = waveOutBufSize;
        }

        /// <summary>
        /// Runs Dispose if it was never called explicitly; Dispose then suppresses further
        /// finalization.
        /// </summary>
        ~WaveIO()
        {
            Dispose();
        }

        public void Dispose()
        {
            StopPlayback();
            StopRecord();

            // With the callbacks cleared, any later StartPlayback does nothing.
            _bufferFillCallback    = null;
            _bufferPopulateCallback = null;
            
            GC.SuppressFinalize( this );
        }

		/// <summary>
		/// Fetches the specified output devices capabilities.
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public static WaveOutCaps DeviceCaps(int index) 
		{

			// Accepts -1 through NumOutputDevices - 1; any other index throws before the native
			// call.
			if (index >= NumOutputDevices || index < -1) 
                throw new Exception( "Invalid device index" );

            WaveOutCaps caps = new WaveOutCaps();
            NativeMethods.waveOutGetDevCaps(index, ref caps, Marshal.SizeOf(caps));
			return caps;
		}

        /// <summary>
        /// Enumerates the output devices.
        /// </summary>
        public static List< WaveOutCaps > EnumOutDevices()
		{
            List< WaveOutCaps > devices = new List< WaveOutCaps >();

            // Starts at -1, so the list holds NumOutputDevices + 1 entries, with the -1 device
            // first.
            for ( int device = -1; device < NumOutputDevices; device++ )
			{
                WaveOutCaps caps = new WaveOutCaps();
                NativeMethods.waveOutGetDevCaps(device, ref caps, Marshal.SizeOf(caps));

				devices.Add( caps );

                WaveDeviceFormats formats = (WaveDeviceFormats)Enum.Parse( typeof( WaveDeviceFormats ), caps.dwFormats.ToString( CultureInfo.InvariantCulture ) );
			}

			return devices;
		}

        /// <summary>
		/// Enumerates the input devices.
		/// </summary>
        public static List< WaveInCaps > EnumInDevices()
		{
            List< WaveInCaps > devices = new List< WaveInCaps >();

            // As with output devices, index -1 is included, giving NumInputDevices + 1 entries.
            for ( int device = -1; device < NumInputDevices; device++ )
			{
                WaveInCaps caps = new WaveInCaps();
                NativeMethods.waveInGetDevCaps(device, ref caps, Marshal.SizeOf(caps));

				devices.Add(caps);

                WaveDeviceFormats formats = (WaveDeviceFormats)Enum.Parse( typeof( WaveDeviceFormats ), caps.dwFormats.ToString( CultureInfo.InvariantCulture ) );
			}

			return devices;
		}

        /// <summary>
        /// Gets sample rates with a specified dwFormats value.
        /// </summary>
        /// <param name="dwFormats">dwFormats value.</param>
        public static List< string > GetSampleRatesList( uint dwFormats )
        {
            List< string > sampleRates = new List< string >();

            // Tests bits 0 to 19, but only bits 3, 7, 11, 15 and 19 add a rate, in ascending
            // order. For dwFormats 0x808 (bits 3 and 11) the result is "11025", "44100". Other set
            // bits are ignored.
            for ( int bit = 0; bit < 20; bit++ )
            {
                uint compareToValue = (uint)Math.Pow( 2, bit );

                if ( ( dwFormats & compareToValue ) > 0 )
                {
                    switch ( bit )
                    {
                        case 3:
                            sampleRates.Add( "11025" );
                            break;
                        case 7:
                            sampleRates.Add( "22050" );
                            break;
                        case 11:
                            sampleRates.Add( "44100" );
                            break;
                        case 15:
                            sampleRates.Add( "48000" );
                            break;
                        case 19:
                            sampleRates.Add( "96000" );
                            break;
                    }
                }
            }

            return sampleRates;
        }

        /// <summary>
        /// Initiates playback.
        /// </summary>
        public void StartPlayback()
        {
            // Any running device is released first, so calling this again restarts playback with
            // the current WaveFormat and device index.
            StopPlayback();

            // Does nothing when there is no output device or either callback is missing.
            if ( NumOutputDevices > 0 && _waveOut == null && _bufferFillCallback != null && _bufferPopulateCallback != null )
            {
                try
                {
                    _waveOut = new WaveOutDevice( CurrentWaveOutDevice, WaveFormat, _waveOutBufSize, _waveOutBufCount, _bufferPopulateCallback, _bufferFillCallback );
                }
                catch
                {
                    StopPlayback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Stops playback.
        /// </summary>
        public void StopPlayback()
        {
            if ( _waveOut != null )
            {
                try
                {
                    // Exceptions from disposing are swallowed and the field is cleared either way,
                    // so the next StartPlayback can create a new device.
                    _waveOut.Dispose();
                }
                catch ( Exception )
                {
                }
                finally
                {
                    _waveOut = null;
                }
            }
        }

        /// <summary>
        /// Starts recording.
        /// </summary>
        public void StartRecord()
		{
		}

		/// <summary>
		/// Stops recording.
		/// </summary>
		public void StopRecord()
		{
		}
	}

    public static class WaveHelper
    {
        /// <summary>
        /// Try to excute a native call and check the result
        /// </summary>
        /// <param name="result"></param>
        public static void Try( int result )
        {
            // Zero counts as success; any other result is thrown with the numeric code as its
            // message.
            if ( result != 0 )
                throw new Exception( result.ToString( CultureInfo.InvariantCulture ) );
        }
    }
}
