/*
 * Draws a small light blue crosshair image: a circle of radius 3 around the origin with four ticks
 * reaching from 3 to 6 along each axis.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LFSRecord2.View.ViewportStructures
{
    /// <summary>
    /// Interaction logic for ViewportObjectCrosshair.xaml
    /// </summary>
    public partial class ViewportObjectCrosshair : Image
    {
        public string ID { get; set; }
        public ViewportObjectCrosshair()
        {
            InitializeComponent();
        }

        void CrossHairImage_Loaded(object sender, RoutedEventArgs e)
        {
            GeometryGroup cg = new GeometryGroup();
            cg.Children.Add(new EllipseGeometry(new Point(0, 0), 3, 3));
            // Each tick runs from 6 units out to the circle's edge at 3, leaving the centre clear.
            cg.Children.Add(new LineGeometry(new Point(-3 -3, 0), new Point(-3, 0)));
            cg.Children.Add(new LineGeometry(new Point(3 +3, 0), new Point(3, 0)));
            cg.Children.Add(new LineGeometry(new Point(0, 3 +3), new Point(0, 3)));
            cg.Children.Add(new LineGeometry(new Point(0, -3 -3), new Point(0, -3)));

            GeometryDrawing newdrawing = new GeometryDrawing();
            newdrawing.Geometry = cg;
            newdrawing.Pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.LightSkyBlue, 1);
            // Freezing makes the drawing read-only, so WPF can share it without tracking changes.
            newdrawing.Freeze();

            this.Source = new DrawingImage(newdrawing);

            this.Stretch = Stretch.None;
            // The margins of -6 shift the image up and left by the tick reach, so the crosshair's
            // centre sits near the element's placement point rather than at its top-left corner.
            this.Margin = new Thickness(-3 -3, -3 -3, 0, 0);
        }
    }
}
