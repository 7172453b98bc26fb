/*
 * Builds every timeline and media bin image once in initialize() and hands them out through static
 * getters. The setters are private, so nothing outside the class can swap an image. Each image
 * comes from Blank, which fills a bitmap with one grey level, and only that level tells the two
 * states of a pair apart. Until initialize() has run every getter returns null, so a converter
 * such as ValueLockImageConverter would pass null to the view.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LFSRecord2.Structures
{
    /// <summary>
    /// The images of the timeline and the media bin, made once at start by initialize().
    /// The art is not in the repository: each image is a blank placeholder of its size,
    /// light for the selected / active state and grey otherwise.
    /// </summary>
    public static class BitmapCache
    {
        /// <summary>
        /// Gray8 levels run from 0 for black to 255 for white, so 220 is a light grey and 128 a
        /// middle grey.
        /// </summary>
        private const byte ActiveShade = 220;
        private const byte InactiveShade = 128;

        // key frames (S = selected)
        public static ImageSource KFNormal { get; private set; }
        public static ImageSource KFNormalS { get; private set; }
        public static ImageSource KFEaseIn { get; private set; }
        public static ImageSource KFEaseInS { get; private set; }
        public static ImageSource KFEaseOut { get; private set; }
        public static ImageSource KFEaseOutS { get; private set; }
        public static ImageSource KFEaseInOut { get; private set; }
        public static ImageSource KFEaseInOutS { get; private set; }
        public static ImageSource KFCannotEase { get; private set; }
        public static ImageSource KFCannotEaseS { get; private set; }
        public static ImageSource KFHold { get; private set; }
        public static ImageSource KFHoldS { get; private set; }
        public static ImageSource KFEaseInHold { get; private set; }
        public static ImageSource KFEaseInHoldS { get; private set; }

        // key walker
        public static ImageSource KWLeftArrowOn { get; private set; }
        public static ImageSource KWLeftArrowOff { get; private set; }
        public static ImageSource KWCenterDotOn { get; private set; }
        public static ImageSource KWCenterDotOff { get; private set; }
        public static ImageSource KWRightArrowOn { get; private set; }
        public static ImageSource KWRightArrowOff { get; private set; }

        // property and layer rows
        public static ImageSource ValueLockOn { get; private set; }
        public static ImageSource ValueLockOff { get; private set; }
        public static ImageSource Stopwatch { get; private set; }
        public static ImageSource CollapseArrow { get; private set; }
        public static ImageSource Camera { get; private set; }

        // media
        public static ImageSource Mpr { get; private set; }
        public static ImageSource Audio { get; private set; }

        /// <summary>
        /// Creates all images
        /// </summary>
        public static void initialize()
        {
            // Key frame images are 10 wide by 14 tall; each plain image takes the darker shade and
            // its S partner the lighter one.
            KFNormal = Blank(10, 14, InactiveShade);
            KFNormalS = Blank(10, 14, ActiveShade);
            KFEaseIn = Blank(10, 14, InactiveShade);
            KFEaseInS = Blank(10, 14, ActiveShade);
            KFEaseOut = Blank(10, 14, InactiveShade);
            KFEaseOutS = Blank(10, 14, ActiveShade);
            KFEaseInOut = Blank(10, 14, InactiveShade);
            KFEaseInOutS = Blank(10, 14, ActiveShade);
            KFCannotEase = Blank(10, 14, InactiveShade);
            KFCannotEaseS = Blank(10, 14, ActiveShade);
            KFHold = Blank(10, 14, InactiveShade);
            KFHoldS = Blank(10, 14, ActiveShade);
            KFEaseInHold = Blank(10, 14, InactiveShade);
            KFEaseInHoldS = Blank(10, 14, ActiveShade);

            // Key walker buttons are 10 by 10, light when On and darker when Off.
            KWLeftArrowOn = Blank(10, 10, ActiveShade);
            KWLeftArrowOff = Blank(10, 10, InactiveShade);
            KWCenterDotOn = Blank(10, 10, ActiveShade);
            KWCenterDotOff = Blank(10, 10, InactiveShade);
            KWRightArrowOn = Blank(10, 10, ActiveShade);
            KWRightArrowOff = Blank(10, 10, InactiveShade);

            // Only the value lock pair differs by shade in this group; Stopwatch, CollapseArrow
            // and Camera have one image each.
            ValueLockOn = Blank(10, 10, ActiveShade);
            ValueLockOff = Blank(10, 10, InactiveShade);
            Stopwatch = Blank(10, 10, InactiveShade);
            CollapseArrow = Blank(10, 10, InactiveShade);
            // Camera is the only image that is wider than tall: 14 by 10.
            Camera = Blank(14, 10, InactiveShade);

            // Media bin images are 16 by 16.
            Mpr = Blank(16, 16, InactiveShade);
            Audio = Blank(16, 16, InactiveShade);
        }

        /// <summary>
        /// A frozen image of one flat shade of grey
        /// </summary>
        private static ImageSource Blank(int width, int height, byte shade)
        {
            // Gray8 keeps one byte per pixel, so the buffer holds width times height bytes, for
            // example 140 bytes for a 10 by 14 key frame image. Every byte is set to the shade.
            var pixels = new byte[width * height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = shade;

            // At 96 dpi one pixel equals one device independent unit, so the image lays out at its
            // pixel size. The stride equals width because each row holds width bytes with no
            // padding, and Gray8 needs no palette.
            BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, pixels, width);
            // Freezing makes the bitmap unchangeable, which lets one instance be shared by every
            // binding and read from any thread.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
