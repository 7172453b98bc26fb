using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace LFSRecord2.Model.Sound
{
	/// <summary>
	///     Simple class for working with raw bitmap data
	/// </summary>
	public class WaveBitmap
	{
		public int Width { get; private set; }
		public int Height { get; private set; }
		public int Stride { get; private set; }
		public byte[] BitmapData { get; private set; }

		/// <summary>
		/// Four bytes per pixel, in the blue, green, red, alpha order that Bgra32 expects.
		/// </summary>
		private const int _bpp = 4;
		private int t; // Temporary pixel offset


		// Constructor
		public WaveBitmap(int width, int height) {
			Width = width;
			Height = height;
			Stride = width * _bpp;
			BitmapData = new byte[Width * Height * _bpp];
		}

		public void setPixel(int x, int y) {
			// Byte offset of the pixel, e.g. x=2, y=1 at width 10 gives 8 + 40 = 48.
			t = x * _bpp + y * Stride;

			BitmapData[t++] = 10; // Blue
			BitmapData[t++] = 128; // Green
			BitmapData[t++] = 255; // Red
			BitmapData[t] = 255; // Alpha / Transparency
		}

		public void setVLine(int x, int fromY, int toY) {
			int height = toY - fromY;
			setPixel(x, fromY);
			// Fills rows fromY up to toY - 1; only fromY is set when toY <= fromY + 1.
			for(int i=1;i<height;i++){
				setPixel(x, fromY + i);
			}
		}

		// Create a Bitmap Source for WPF Images from the BitmapData
		public BitmapSource CreateBitmapSource()
		{
			return BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgra32, null, BitmapData, Width * _bpp);
		}
	}
}
