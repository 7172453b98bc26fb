using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using LFSRecord2.Model;
using LFSRecord2.Model.Sound;

namespace LFSRecord2.View.TimelineStructures
{
    /// <summary>
    /// An audio region on the timeline: a box as long as the region (1 pixel per frame) showing the waveform
    /// </summary>
    public partial class AudioRegionControl : UserControl
    {
        // Pixel height of the waveform bitmap; the image stretches it to the control's height
        private const int WaveHeight = 32;

        public AudioRegionControl()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded( object sender, RoutedEventArgs e )
        {
            AudioRegion region = (AudioRegion)DataContext;
            // Width is one pixel per frame, truncated, and at least 1 so a zero-length region
            // stays visible: 2.5 s at 25 fps gives 62 pixels.
            int width = Math.Max( 1, (int)( ( region.EndTime - region.StartTime ) * LfsRecordController.project.FPS ) );
            Width = width;

            // Loaded can fire again when the control is re-attached; an existing waveform is kept
            // rather than redrawn.
            if ( WaveImage.Source == null && region.AudioStream != null )
            {
                WaveImage.Source = DrawWave( region, width, LfsRecordController.project.FPS );
            }
        }

        /// <summary>
        /// Draws the peak of each frame's samples as a vertical line; reads the file through a stream of its own (the mixer reads the region's)
        /// </summary>
        private static BitmapSource DrawWave( AudioRegion region, int width, int fps )
        {
            WaveBitmap bitmap = new WaveBitmap( width, WaveHeight );
            int mid = WaveHeight / 2;

            try
            {
                using ( WaveStream stream = new WaveStream( region.AudioFilePath ) )
                {
                    WaveFormatEx format = stream.Format;
                    // Samples are interleaved, so each pixel's peak covers every channel: 16-bit
                    // stereo has a block of 4 and 2 bytes per sample.
                    int bytesPerSample = format.nBlockAlign / format.nChannels;
                    bool bigEndian = stream.AudioType == WaveTypes.Aif;

                    int bytesPerPixel = format.nAvgBytesPerSec / fps;
                    // Rounded down to whole blocks so every read starts on a sample frame: 44100
                    // Hz 16-bit stereo at 30 fps gives 5880 bytes.
                    bytesPerPixel -= bytesPerPixel % format.nBlockAlign;
                    long start = (long)( region.StartTime * format.nAvgBytesPerSec );
                    stream.Position = start - start % format.nBlockAlign;

                    // At least one block, so a data rate that rounds bytesPerPixel to 0 still
                    // reads something.
                    byte[] buf = new byte[ Math.Max( bytesPerPixel, format.nBlockAlign ) ];

                    for ( int x = 0; x < width; x++ )
                    {
                        int read = stream.Read( buf, 0, buf.Length );
                        if ( read == 0 )
                            break;

                        // Peak of the samples, from the two most significant bytes of each
                        double peak = 0;
                        // A short read that ends mid-sample skips the partial bytes.
                        for ( int i = 0; i + bytesPerSample <= read; i += bytesPerSample )
                        {
                            double value;
                            // 8-bit WAV samples are unsigned around 128, while 8-bit AIFF samples
                            // are signed.
                            if ( bytesPerSample == 1 )
                                value = bigEndian ? (sbyte)buf[ i ] / 128.0 : ( buf[ i ] - 128 ) / 128.0;
                            else if ( bigEndian )
                                value = (short)( ( buf[ i ] << 8 ) | buf[ i + 1 ] ) / 32768.0;
                            else
                                value = (short)( ( buf[ i + bytesPerSample - 1 ] << 8 ) | buf[ i + bytesPerSample - 2 ] ) / 32768.0;

                            peak = Math.Max( peak, Math.Abs( value ) );
                        }

                        // Peak is at most 1.0 (-32768 / 32768), so h reaches mid (16); mid + h
                        // would be 32 and is clamped to the last row, 31.
                        int h = (int)( peak * mid );
                        bitmap.setVLine( x, mid - h, Math.Min( mid + h, WaveHeight - 1 ) );
                    }
                }
            }
            catch ( Exception )
            {
                // The file changed since it was loaded: no waveform
                return null;
            }

            return bitmap.CreateBitmapSource();
        }
    }
}
