/*
 * When the canvas loads, it is shifted by 1280 in both directions and given one child view chosen
 * by the LayerType of the CompLayerBase held in its DataContext. The child gets the same
 * DataContext, so its bindings read the same layer object. The Children.Count check stops a repeat
 * Loaded from adding a second child.
 */
using System.Windows;
using System.Windows.Controls;

namespace LFSRecord2.View.Structures
{
    /// <summary>
    /// Interaction logic for CompLayerViewObject.xaml
    /// </summary>
    public partial class CompLayerViewObject : Canvas
    {
        public CompLayerViewObject()
        {
            InitializeComponent();
        }

        private void CompLayerViewObject_Loaded(object sender, RoutedEventArgs e)
        {
            if (Children.Count > 0) return; // loaded again: the layer's view object is already here

            // move to center
            RenderTransform = new System.Windows.Media.TranslateTransform(1280, 1280);

            // The cast requires DataContext to be a CompLayerBase: another type throws
            // InvalidCastException, and null throws on reading LayerType. Layer types not listed
            // below add no child, so the canvas stays empty.
            switch (((Model.CompLayerBase)DataContext).LayerType)
            {

                case Model.CompLayerTypes.LookCamera:
                    var lc = new CompLayerLookCameraViewObject();
                    lc.DataContext = DataContext;
                    Children.Add(lc);
                    break;
                case Model.CompLayerTypes.FreeCamera:
                    var fc = new CompLayerFreeCameraViewObject();
                    fc.DataContext = DataContext;
                    Children.Add(fc);
                    break;
                case Model.CompLayerTypes.Null:
                    var n = new CompLayerNullViewObject();
                    n.DataContext = DataContext;
                    Children.Add(n);
                    break;
            }




        }
    }
}
