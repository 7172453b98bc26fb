/*
 * Draws a Replay Data layer in a 2D viewport as a blue line drawing plus a crosshair, and selects
 * the layer when the crosshair is clicked. The viewport scale and view arrive through the event
 * service. Both subscriptions are made in the constructor and removed when the layer raises
 * Disposed. Changes to the layer arrive through two dependency properties, which Loaded binds to
 * the layer's DoneUpdatingCurrentValues and IsSelected. These paths can end in redraw, which
 * rebuilds the whole drawing from CreateTransformedMesh at the current frame.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using LFSRecord2.Events;
using LFSRecord2.Model;

namespace LFSRecord2.View.ViewportStructures
{
    public partial class CompLayerRDViewObject
    {
        public bool DoneUpdatingCurrentValues
        {
            get { return (bool)GetValue(DoneUpdatingCurrentValuesProperty); }
            set { SetValue(DoneUpdatingCurrentValuesProperty, value); }
        }

        public static readonly DependencyProperty DoneUpdatingCurrentValuesProperty =
            DependencyProperty.Register("DoneUpdatingCurrentValues", typeof(bool), typeof(CompLayerRDViewObject),
            new FrameworkPropertyMetadata(OnDoneUpdatingCurrentValuesChanged));

        private static void OnDoneUpdatingCurrentValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = ((CompLayerRDViewObject)d);
            var layer = (CompLayerReplayData)view.DataContext;

            // If has parent layer we need to update in all cases
            // If no parent layer, we may only need to update if they don't match.
            bool layerHasParent = layer.HasParentLayer;
            // Views of type ThreeD are skipped only for layers without a parent; a layer with a
            // parent redraws even in ThreeD.
            if (!layerHasParent)
            {
                if ((layer.UpdatedCurrentValues == CompLayerPropertyUpdateTypes.None) || (view.CurrentView == ViewportViews.ThreeD))
                    return;
            }

            view.redraw();
        }

        public bool IsLayerSelected
        {
            get { return (bool)GetValue(IsLayerSelectedProperty); }
            set { SetValue(IsLayerSelectedProperty, value); }
        }

        public static readonly DependencyProperty IsLayerSelectedProperty =
            DependencyProperty.Register("IsLayerSelected", typeof(bool), typeof(CompLayerRDViewObject),
            new FrameworkPropertyMetadata(OnIsLayerSelectedChanged));
        
        private static void OnIsLayerSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = ((CompLayerRDViewObject)d);
            // Redrawing on a selection change switches the pen width between 1 and 2 scaled units.
            view.redraw();
        }

        /// <summary>
        /// Divisor for the drawing; the mesh and pen width shrink by 1/Scale, so at Scale 2 an
        /// unselected line is 0.5 wide.
        /// </summary>
        public double Scale = 1.0;

        public ViewportViews CurrentView = ViewportViews.Top;

        public CompLayerRDViewObject()
        {
            InitializeComponent();

            // The view starts from the controller's current scale and view, so a view created
            // after a change still matches the others.
            Scale = LfsRecordController.ViewportScale;
            CurrentView = LfsRecordController.ViewportView;

            ServicesFactory.EventService.GetEvent<ViewportScaleChangedEvent>().
                Subscribe(ViewportScaleChangedHandler);

            ServicesFactory.EventService.GetEvent<ViewportViewChangedEvent>().
                Subscribe(ViewportViewChangedHandler);
        }

        private void CompLayerRDViewObject_Loaded(object sender, RoutedEventArgs e)
        {
            var layerRD = (CompLayerReplayData)DataContext;
            // Disposed is the only place where the constructor's event subscriptions are removed.
            layerRD.Disposed += OnDataContextDispose;

            // The bindings are set here rather than in the constructor because DataContext is
            // needed as their source.
            Binding binding = new Binding("DoneUpdatingCurrentValues");
            binding.Source = layerRD;
            this.SetBinding(CompLayerRDViewObject.DoneUpdatingCurrentValuesProperty, binding);

            binding = new Binding("IsSelected");
            binding.Source = layerRD;
            this.SetBinding(CompLayerRDViewObject.IsLayerSelectedProperty, binding);

            redraw();
        }

        private void OnDataContextDispose(object sender, System.EventArgs e)
        {
            ServicesFactory.EventService.GetEvent<ViewportScaleChangedEvent>().
                Unsubscribe(ViewportScaleChangedHandler);

            ServicesFactory.EventService.GetEvent<ViewportViewChangedEvent>().
                Unsubscribe(ViewportViewChangedHandler);
        }

        private void ViewportScaleChangedHandler(double scale)
        {
            // Scale is stored even when the layer has no properties, so the next redraw uses it;
            // only this redraw is skipped.
            Scale = scale;
            var layer = (CompLayerReplayData)DataContext;
            if (layer.Properties.Count == 0)
                return;

            redraw();
        }

        public void ViewportViewChangedHandler(ViewportViewChangedEventArgs e)
        {
            CurrentView = e.View;
            // A switch to ThreeD stores the view but draws nothing.
            if (CurrentView != ViewportViews.ThreeD)
                redraw();
        }

        private void redraw()
        {
            var layer = (CompLayerReplayData)DataContext;
            // The mesh is requested for LfsRecordController.FrameIndex, with every axis scaled by
            // 1/Scale.
            var transformed = layer.CreateTransformedMesh(LfsRecordController.FrameIndex, new Vector3D(1.0 / Scale, 1.0 / Scale, 1.0 / Scale));

            var group = new GeometryGroup();

            // LineIndexes holds pairs of point indexes, and each pair forms one segment of which
            // only X and Y are used. Example: indexes 0,1,1,2 give the segments p0 to p1 and p1 to
            // p2.
            for (int i = 0; i < transformed.NumLineIndexes; i += 2)
            {
                var line = new LineGeometry(new Point(transformed.Points[transformed.LineIndexes[i]].X, transformed.Points[transformed.LineIndexes[i]].Y),
                                            new Point(transformed.Points[transformed.LineIndexes[i + 1]].X, transformed.Points[transformed.LineIndexes[i + 1]].Y));
                // Freezing makes each geometry read-only, so WPF does not track it for changes.
                line.Freeze();
                group.Children.Add(line);
            }

            var drawing = new GeometryDrawing();
            drawing.Geometry = group;
            drawing.Pen = new Pen(Brushes.Blue, this.IsLayerSelected ? 2.0 / Scale : 1.0 / Scale);

            // A DrawingImage starts its content at the drawing's bounds, so the translate by
            // Bounds.Left and Bounds.Top moves it back to mesh coordinates; Stretch.None keeps its
            // size.
            MainObject.Source = new DrawingImage(drawing);
            MainObject.Stretch = Stretch.None;
            MainObject.RenderTransform = new TranslateTransform(drawing.Bounds.Left, drawing.Bounds.Top);

            var transforms = new TransformGroup();
            // Scaling comes before the translate, so CenterPoint is applied unscaled; in the other
            // order the offset would also shrink by 1/Scale.
            Transform transform = new ScaleTransform(1.0 / Scale, 1.0 / Scale);
            transforms.Children.Add(transform);

            transform = new TranslateTransform(transformed.CenterPoint.X, transformed.CenterPoint.Y);
            transforms.Children.Add(transform);

            PositionCrossHair.RenderTransform = transforms;
        }

        private void Crosshair_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The click is marked handled so it stops at the crosshair; an unselected layer
            // replaces the selection, and a selected one keeps it.
            e.Handled = true;
            var layerRD = (CompLayerReplayData)DataContext;

            if (layerRD.IsSelected == false)
            {
                LfsRecordController.project.DeselectAll();
                layerRD.IsSelected = true;
            }
        }

        private void Crosshair_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right clicks are marked handled here so they do not reach the crosshair's parents.
            e.Handled = true;
        }
    }
}
