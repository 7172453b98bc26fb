/*
 * Draws a look-camera layer in a 2D viewport as a wireframe with position and point-of-interest
 * (POI) crosshairs and per-frame motion paths, and lets the user drag either crosshair to edit the
 * layer. The dependency properties are bound to the layer and its two point properties in the
 * Loaded handler, and their change callbacks redraw whenever the layer finishes updating, changes
 * selection or replaces a frame cache. The constructor subscribes to viewport scale and view
 * events, and the layer's Disposed event removes those subscriptions. A drag runs from mouse down,
 * which picks the property and selects keys, through mouse moves, which edit values or keyframes,
 * to mouse up, which records the undoable action. Throughout, the code treats Properties[0] as the
 * position and Properties[1] as the POI.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using LFSRecord2.Events;
using LFSRecord2.Misc;
using LFSRecord2.Model;
using LFSRecord2.Model.UserActions;
using LFSRecord2.Structures;

namespace LFSRecord2.View.Structures
{
    /// <summary>
    /// Interaction logic for CompLayerLookCameraViewObject.xaml
    /// </summary>
    public partial class CompLayerLookCameraViewObject : Canvas
    {
        /// <summary>
        /// Bound to the layer's DoneUpdatingCurrentValues in the Loaded handler. WPF calls the
        /// change callback only when the value actually differs, so the layer must change the flag
        /// for a redraw to happen.
        /// </summary>
        public static readonly DependencyProperty DoneUpdatingCurrentValuesProperty =
            DependencyProperty.Register("DoneUpdatingCurrentValues", typeof (bool),
                typeof (CompLayerLookCameraViewObject),
                new FrameworkPropertyMetadata(OnDoneUpdatingCurrentValuesChanged));

        /// <summary>
        /// Bound to Properties[0].Point3DFrameCache. Replacing the list instance triggers a redraw
        /// of the position ticks and path; changing the same list in place does not, because the
        /// reference is unchanged.
        /// </summary>
        public static readonly DependencyProperty PositionPointCacheProperty =
            DependencyProperty.Register("PositionPointCache", typeof (List<Point3DFrameCacheObject>),
                typeof (CompLayerLookCameraViewObject),
                new FrameworkPropertyMetadata(OnPositionPointCacheChanged));

        /// <summary>
        /// Bound to Properties[1].Point3DFrameCache, with the same replace-to-redraw rule as the
        /// position cache.
        /// </summary>
        public static readonly DependencyProperty POIPointCacheProperty =
            DependencyProperty.Register("POIPointCache", typeof (List<Point3DFrameCacheObject>),
                typeof (CompLayerLookCameraViewObject),
                new FrameworkPropertyMetadata(OnPOIPointCacheChanged));

        /// <summary>
        /// Mirrors the layer's IsSelected. It picks the wireframe pen colour, and the selection
        /// state also decides whether keyframes and sub-frame ticks are drawn.
        /// </summary>
        public static readonly DependencyProperty IsLayerSelectedProperty =
            DependencyProperty.Register("IsLayerSelected", typeof (bool),
                typeof (CompLayerLookCameraViewObject),
                new FrameworkPropertyMetadata(OnIsLayerSelectedChanged));

        /// <summary>
        /// The point property being dragged, chosen on mouse down by the crosshair's ID and cleared
        /// at mouse up.
        /// </summary>
        private CompLayerPropertyPoint3D _propDrag;
        /// <summary>
        /// Last mouse position relative to the root, used to compute each move's delta.
        /// </summary>
        private Point _prevPoint;
        /// <summary>
        /// Set by the first non-zero move. Mouse up records a user action and an undo level only
        /// when this is true.
        /// </summary>
        private bool _objectHasMoved;
        /// <summary>
        /// Running total of the inverse-transformed deltas divided by Scale. Mouse up negates it to
        /// get the offset it records.
        /// </summary>
        private Vector3D _objectMoveVec;
        /// <summary>
        /// Viewport zoom. Pen widths, dot radius and crosshair scale use 1/Scale, so at Scale 2 a
        /// stroke is 0.5 units wide.
        /// </summary>
        public double Scale = 1.0D;
        /// <summary>
        /// In Camera view the wireframe and ticks are not redrawn.
        /// </summary>
        public ViewportViews CurrentView = ViewportViews.Top;
        /// <summary>
        /// True when a keyframe at the current frame receives the drag. This decides between
        /// translating selected keyframes and editing current values, and which action mouse up
        /// records.
        /// </summary>
        private bool _hasUnderlyingKeyFrame;

        public bool DoneUpdatingCurrentValues
        {
            get { return (bool) GetValue(DoneUpdatingCurrentValuesProperty); }
            set { SetValue(DoneUpdatingCurrentValuesProperty, value); }
        }

        private static void OnDoneUpdatingCurrentValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Assumes the DataContext is a CompLayerLookCamera; the cast throws otherwise.
            var obj = (CompLayerLookCameraViewObject) d;
            var layer = (CompLayerLookCamera) obj.DataContext;

            // Skips all drawing when the layer reports no updated values or the viewport shows the
            // camera view.
            if (layer.UpdatedCurrentValues == CompLayerPropertyUpdateTypes.None || obj.CurrentView == ViewportViews.Camera) return;
            // The `> None` test relies on None being the lowest update type. Keyframe drawings are
            // refreshed only when the parent layer also changed.
            if (layer.HasParentLayer && layer.ParentLayer.UpdatedCurrentValues > CompLayerPropertyUpdateTypes.None)
                obj.redrawKeyframes();
            obj.redraw();
        }

        public List<Point3DFrameCacheObject> PositionPointCache
        {
            get { return (List<Point3DFrameCacheObject>) GetValue(PositionPointCacheProperty); }
            set { SetValue(PositionPointCacheProperty, value); }
        }

        private static void OnPositionPointCacheChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var obj = (CompLayerLookCameraViewObject) d;
            // Redraws only the position ticks and path; the POI image is left alone.
            obj.DrawSubRectangles(obj.PositionSubFrameRectangles, obj.PositionPointCache);
        }

        public List<Point3DFrameCacheObject> POIPointCache
        {
            get { return (List<Point3DFrameCacheObject>) GetValue(POIPointCacheProperty); }
            set { SetValue(POIPointCacheProperty, value); }
        }

        private static void OnPOIPointCacheChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var obj = (CompLayerLookCameraViewObject) d;
            obj.DrawSubRectangles(obj.POISubFrameRectangles, obj.POIPointCache);
        }

        public bool IsLayerSelected
        {
            get { return (bool) GetValue(IsLayerSelectedProperty); }
            set { SetValue(IsLayerSelectedProperty, value); }
        }

        private static void OnIsLayerSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // need to redraw the keyframes to go from !visible to visible
            var obj = (CompLayerLookCameraViewObject) d;
            // redrawKeyframes does nothing while the layer is unselected, so deselecting mainly
            // changes the pen colour through redraw.
            obj.redrawKeyframes();
            obj.redraw();
        }

        public CompLayerLookCameraViewObject()
        {
            // Starts from the controller's current scale and view, so an object created after
            // zooming or switching views matches the viewport.
            InitializeComponent();

            // current values
            Scale = LFSRecordController.ViewportScale;
            CurrentView = LFSRecordController.ViewportView;

            // subscribe to events
            ServicesFactory.EventService.GetEvent<ViewportScaleChangedEvent>().Subscribe(ViewportScaleChangedHandler);
            // These subscriptions stay active until the layer raises Disposed.
            ServicesFactory.EventService.GetEvent<ViewportViewChangedEvent>().Subscribe(ViewportViewChangedHandler);
        }


        /// <summary>
        /// Needs the DataContext to be a CompLayerLookCamera whose first two properties are
        /// CompLayerPropertyPoint3D. Setting each binding can itself invoke the matching change
        /// callback when the source value differs from the default.
        /// </summary>
        private void CompLayerCameraViewObject_Loaded(object sender, RoutedEventArgs e)
        {
            // the complayer related to this viewobject
            var layer = (CompLayerLookCamera) DataContext;
            // Lets the event subscriptions made in the constructor be removed when the layer goes
            // away.
            layer.Disposed += OnDataContextDispose;

            //// bind the properties we want to get notified about
            // DoneUpdatingCurrentValues
            var binding = new Binding("DoneUpdatingCurrentValues");
            binding.Source = layer;
            SetBinding(DoneUpdatingCurrentValuesProperty, binding);
            // IsSelected
            binding = new Binding("IsSelected");
            binding.Source = layer;
            SetBinding(IsLayerSelectedProperty, binding);
            // position point cache
            binding = new Binding("Point3DFrameCache");
            // Position frame cache comes from Properties[0].
            binding.Source = (CompLayerPropertyPoint3D) layer.Properties[0];
            SetBinding(PositionPointCacheProperty, binding);
            // poi point cache
            binding = new Binding("Point3DFrameCache");
            // POI frame cache comes from Properties[1].
            binding.Source = (CompLayerPropertyPoint3D) layer.Properties[1];
            SetBinding(POIPointCacheProperty, binding);

            // draw
            redraw();
        }

        /// <summary>
        /// Removes both viewport handlers, which otherwise keep this object subscribed to the
        /// shared event service.
        /// </summary>
        private void OnDataContextDispose(object sender, EventArgs e)
        {
            // unsubscribe to events
            ServicesFactory.EventService.GetEvent<ViewportScaleChangedEvent>().Unsubscribe(ViewportScaleChangedHandler);
            ServicesFactory.EventService.GetEvent<ViewportViewChangedEvent>().Unsubscribe(ViewportViewChangedHandler);
        }

        private void KeyFramesControl_Loaded(object sender, RoutedEventArgs e)
        {
            var layer = (CompLayerLookCamera) DataContext;
            // The item containers generated here are later looked up by index to reach each
            // CompLayerKeyFrameDrawing.
            PositionKeyFramesControl.ItemsSource = layer.Properties[0].KeyFrames;
            POIKeyFramesControl.ItemsSource = layer.Properties[1].KeyFrames;
        }

        /// <summary>
        /// Stores the new zoom, then rebuilds the wireframe, rescales every keyframe drawing and
        /// redraws both tick sets, since all of them size their strokes from 1/Scale.
        /// </summary>
        public void ViewportScaleChangedHandler(double scale)
        {
            Scale = scale;

            var layer = (CompLayerLookCamera) DataContext;

            // A layer with no properties is left undrawn, because later steps index Properties[0]
            // and Properties[1].
            if (layer.Properties.Count == 0) return;

            // redraw camera
            redraw();

            // ... keyframes
            updateKeyFrameDrawingScales();

            // sub-rectangles
            DrawSubRectangles(PositionSubFrameRectangles, PositionPointCache);
            DrawSubRectangles(POISubFrameRectangles, POIPointCache);
        }

        /// <summary>
        /// Camera view skips this object's own drawing, but the new view is still forwarded to
        /// every keyframe drawing of both properties.
        /// </summary>
        public void ViewportViewChangedHandler(ViewportViewChangedEventArgs e)
        {
            CurrentView = e.View;

            if (CurrentView != ViewportViews.Camera)
            {
                redraw();
                DrawSubRectangles(PositionSubFrameRectangles, PositionPointCache);
                DrawSubRectangles(POISubFrameRectangles, POIPointCache);
            }

            var layer = (CompLayerLookCamera) DataContext;

            // Walks every generated container of the position keyframes and passes the view to
            // each keyframe drawing inside it.
            for (int i = 0; i < layer.Properties[0].KeyFrames.Count; i++)
            {
                List<CompLayerKeyFrameDrawing> childrenDrawings =
                    VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(
                        PositionKeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));

                foreach (CompLayerKeyFrameDrawing cflDrawing in childrenDrawings)
                {
                    cflDrawing.ViewportViewChangedHandler(CurrentView);
                }
            }

            for (int i = 0; i < layer.Properties[1].KeyFrames.Count; i++)
            {
                List<CompLayerKeyFrameDrawing> childrenDrawings =
                    VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(
                        POIKeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));

                foreach (CompLayerKeyFrameDrawing cflDrawing in childrenDrawings)
                {
                    cflDrawing.ViewportViewChangedHandler(CurrentView);
                }
            }
        }

        /// <summary>
        /// Pushes the current Scale to every keyframe drawing of both properties by searching each
        /// item container's visual tree.
        /// </summary>
        private void updateKeyFrameDrawingScales()
        {
            var layer = (CompLayerLookCamera) DataContext;

            for (int i = 0; i < layer.Properties[0].KeyFrames.Count; i++)
            {
                List<CompLayerKeyFrameDrawing> childrenDrawings =
                    VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(
                        PositionKeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));

                foreach (CompLayerKeyFrameDrawing cflDrawing in childrenDrawings)
                {
                    cflDrawing.ViewportScaleChangedHandler(Scale);
                }
            }

            for (int i = 0; i < layer.Properties[1].KeyFrames.Count; i++)
            {
                List<CompLayerKeyFrameDrawing> childrenDrawings =
                    VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(
                        POIKeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));

                foreach (CompLayerKeyFrameDrawing cflDrawing in childrenDrawings)
                {
                    cflDrawing.ViewportScaleChangedHandler(Scale);
                }
            }

            // The path stroke shrinks as Scale grows; Scale 4 gives 0.125.
            PositionPath.StrokeThickness = 0.5/Scale;
            POIPath.StrokeThickness = 0.5/Scale;
        }

        /// <summary>
        /// Asks every keyframe drawing of both properties to redraw, but only while the layer is
        /// selected, and resets the path strokes to 0.5/Scale.
        /// </summary>
        private void redrawKeyframes()
        {
            var layer = (CompLayerLookCamera) DataContext;
            if (!layer.IsSelected) return;

            for (int i = 0; i < layer.Properties[0].KeyFrames.Count; i++)
            {
                List<CompLayerKeyFrameDrawing> childrenDrawings =
                    VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(
                        PositionKeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));

                foreach (CompLayerKeyFrameDrawing cflDrawing in childrenDrawings)
                {
                    cflDrawing.redraw();
                }
            }

            for (int i = 0; i < layer.Properties[1].KeyFrames.Count; i++)
            {
                List<CompLayerKeyFrameDrawing> childrenDrawings =
                    VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(
                        POIKeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));

                foreach (CompLayerKeyFrameDrawing cflDrawing in childrenDrawings)
                {
                    cflDrawing.redraw();
                }
            }

            PositionPath.StrokeThickness = 0.5/Scale;
            POIPath.StrokeThickness = 0.5/Scale;
        }


        /// <summary>
        /// Rebuilds the camera wireframe for the current frame as one frozen DrawingImage, then
        /// places both crosshairs and, for parented layers, redraws the motion paths.
        /// </summary>
        private void redraw()
        {
            var layer = (CompLayerLookCamera) DataContext;

            // initial vertices
            CompLayerMeshBase meshInitial = layer.CreateTransformedMesh(LFSRecordController.FrameIndex,
                new Vector3D(1/Scale, 1/Scale, 1/Scale));

            // Every child geometry is frozen before being added, and the drawing is frozen as a
            // whole.
            var geom = new GeometryGroup();

            // edge lines
            for (int i = 0; i < meshInitial.NumLineIndices; i += 2)
            {
                var line = new LineGeometry(new Point(meshInitial.Points[meshInitial.LineIndices[i]].X,
                    meshInitial.Points[meshInitial.LineIndices[i]].Y),
                    new Point(meshInitial.Points[meshInitial.LineIndices[i + 1]].X,
                        meshInitial.Points[meshInitial.LineIndices[i + 1]].Y));
                line.Freeze();
                geom.Children.Add(line);
            }

            // line that connects position and POI
            var lineConnectingPositionAndPOI = new LineGeometry(
                new Point(meshInitial.CenterPoint.X,
                    meshInitial.CenterPoint.Y),
                new Point(meshInitial.LookAtPoint.X,
                    meshInitial.LookAtPoint.Y));
            lineConnectingPositionAndPOI.Freeze();
            geom.Children.Add(lineConnectingPositionAndPOI);


            // center point
            var poiPoint = new EllipseGeometry(new Point(meshInitial.LookAtPoint.X, meshInitial.LookAtPoint.Y),
                1/Scale, 1/Scale);
            poiPoint.Freeze();
            geom.Children.Add(poiPoint);

            // turn the geometry into an actual path/drawing
            var geomDrawing = new GeometryDrawing();
            geomDrawing.Geometry = geom;
            // White when selected, otherwise opaque grey (180, 180, 180).
            geomDrawing.Pen = new Pen(IsLayerSelected ? Brushes.White : new SolidColorBrush(Color.FromArgb(255, 180, 180, 180)),
                1/Scale);
            geomDrawing.Freeze();

            MainObject.Source = new DrawingImage(geomDrawing);
            // A DrawingImage starts at its content's bounds, so the image is shifted by
            // Bounds.Left/Top. A drawing spanning x 40 to 60 is moved right by 40 to sit at its
            // true coordinates.
            MainObject.RenderTransform = new TranslateTransform(geomDrawing.Bounds.Left,
                geomDrawing.Bounds.Top);


            // update crosshair rendering/position

            // Position
            var tGroup = new TransformGroup();
            tGroup.Children.Add(new ScaleTransform(1 / Scale, 1 / Scale));
            tGroup.Children.Add(new TranslateTransform(meshInitial.CenterPoint.X, meshInitial.CenterPoint.Y));
            PositionCrossHair.RenderTransform = tGroup;


            // POI
            Matrix3D poiTransMatrix; 
            // A parented layer whose POI is bound with BoundPropertyIgnoreParent places its POI
            // without the parent transform.
            if (layer.HasParentLayer == true &&
                layer.Properties[1].HasBoundProperty == true &&
                ((CompLayerPropertyPoint3D)layer.Properties[1]).BoundPropertyIgnoreParent == true)
            {
                poiTransMatrix = new Matrix3D();
                poiTransMatrix.SetIdentity();
            }
            else
            {
                poiTransMatrix = layer.GetParentedTransformMatrixAtFrame(LFSRecordController.FrameIndex, false, true);
            }
            // Matrix3D.Multiply(a, b) applies a first and then b, so points go through the
            // parented transform and then the view.
            poiTransMatrix = Matrix3D.Multiply(poiTransMatrix, LFSRecordController.ViewTransformMatrix);


            // The POI crosshair is placed from the property's value at the current frame, not from
            // the mesh's LookAtPoint.
            Point3D poiPos =
                poiTransMatrix.Transform(
                    ((CompLayerPropertyPoint3D) layer.Properties[1]).GetValueAtTime(LFSRecordController.FrameIndex));

            var tGroupPOI = new TransformGroup();
            tGroupPOI.Children.Add(new ScaleTransform(1 / Scale, 1 / Scale));
            tGroupPOI.Children.Add(new TranslateTransform(poiPos.X, poiPos.Y));
            POICrossHair.RenderTransform = tGroupPOI;



            // The motion paths use the parented transform at the current frame, so a parented
            // layer redraws them whenever it redraws.
            if (layer.HasParentLayer)
            {
                DrawSubRectangles(PositionSubFrameRectangles, PositionPointCache);
                DrawSubRectangles(POISubFrameRectangles, POIPointCache);
            }
        }


        /// <summary>
        /// Draws one cached motion path. The cache points are mapped through the parented and view
        /// matrices and joined into a single unfilled polyline, which becomes the matching Path's
        /// Data. While the layer is selected, each point also gets a short horizontal tick in
        /// targetImage. targetImage.Name decides which Path receives the data.
        /// </summary>
        private void DrawSubRectangles(Image targetImage, List<Point3DFrameCacheObject> pointCache)
        {
            var layer = (CompLayerLookCamera) DataContext;

            // A null or empty cache clears both the image and the matching Path, so no stale path
            // stays visible.
            if (pointCache == null || pointCache.Count == 0)
            {
                targetImage.Source = null;


                // also, reset the path data pointing to the sub-frame drawing geometry
                if (targetImage.Name == "PositionSubFrameRectangles")
                    PositionPath.Data = null;
                else
                    POIPath.Data = null;

                return;
            }


            // should we draw the sub-frame rectangle drawing objects? only draw if the current layer is selected
            bool drawSubRectangles = true;

            // An unselected layer keeps its path but shows no ticks; the image source is cleared
            // further down.
            if (!layer.IsSelected) drawSubRectangles = false;

            // this transformation matrix multiplies the point cache coordinates by the parented transform and the view transform.
            Matrix3D toWorldSpace = Matrix3D.Multiply(layer.GetParentedTransformMatrixAtFrame(LFSRecordController.FrameIndex, false, true), LFSRecordController.ViewTransformMatrix);


            Point3D ptTransformed;

            // define geometry for both actual frames that kinda point somewhere (but not always) and the rects to be drawn
            var geom = new GeometryGroup();


            // define a thick path along which the sub-frame rectangles will lie for mouse selection purposes and visually nice tracking path visuals
            var geomStreamThick = new StreamGeometry();
            StreamGeometryContext contextThick = geomStreamThick.Open();


            // define all arrows in a single geometry element for more efficient redrawing during seeking
            var geomArrows = new GeometryGroup();
            geomArrows.FillRule = FillRule.Nonzero;

            StreamGeometry geomArrow;


            // Each tick reaches 0.75/Scale to either side of the point and is stroked with twice
            // that width. At Scale 2 a tick runs from x-0.375 to x+0.375 with a 0.75-wide pen.
            double scaledArrowPointerLength = 0.75/Scale;

            for (int i = 0; i < pointCache.Count; i++)
            {
                ptTransformed = toWorldSpace.Transform(pointCache[i].Value);


                if (drawSubRectangles)
                {
                    geomArrow = new StreamGeometry();
                    using (StreamGeometryContext context = geomArrow.Open())
                    {
                        context.BeginFigure(
                            new Point(ptTransformed.X - scaledArrowPointerLength, ptTransformed.Y),
                            false, false);

                        context.LineTo(
                            new Point(ptTransformed.X + scaledArrowPointerLength, ptTransformed.Y),
                            true, false);
                    }
                    geomArrow.Freeze();
                    geomArrows.Children.Add(geomArrow);
                }


                // The first point opens an unfilled, open figure; each later point adds a stroked
                // segment, giving one continuous polyline.
                if (i == 0)
                {
                    contextThick.BeginFigure(
                        new Point(ptTransformed.X,
                            ptTransformed.Y), false,
                        false);
                }
                else
                {
                    contextThick.LineTo(
                        new Point(ptTransformed.X,
                            ptTransformed.Y), true,
                        false);
                }
            }
            // The context must be closed before the geometry is frozen and assigned below.
            contextThick.Close();

            if (drawSubRectangles)
            {
                // save frame-rect labels/arrows geometry as an image drawing
                var geomDrawing = new GeometryDrawing();
                geomDrawing.Geometry = geomArrows;
                geomDrawing.Brush = Brushes.Beige;
                geomDrawing.Pen = new Pen(Brushes.White, scaledArrowPointerLength*2);
                geomDrawing.Freeze();
                targetImage.Source = new DrawingImage(geomDrawing);
                // needed to align the image content with the origin of the image object
                targetImage.RenderTransform = new TranslateTransform(geomDrawing.Bounds.Left,
                    geomDrawing.Bounds.Top);
            }
            else
            {
                targetImage.Source = null;
            }

            geomStreamThick.Freeze();
            geom.Children.Add(geomStreamThick);


            // set the path data pointing to the sub-frame drawing geometry
            if (targetImage.Name == "PositionSubFrameRectangles")
                PositionPath.Data = geomStreamThick;
            else
                POIPath.Data = geomStreamThick;
        }

        /// <summary>
        /// Starts a drag on a crosshair: picks the position or POI property, selects the layer,
        /// property or keyframe, then captures the mouse and hooks move and up handlers on the main
        /// window.
        /// </summary>
        private void Crosshair_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            var layer = (CompLayerLookCamera) DataContext;

            // pick the property that belongs to the clicked crosshair
            if (((TimelineViewCrosshair) sender).ID == "POI")
                _propDrag = (CompLayerPropertyPoint3D) layer.Properties[1];
            else
                _propDrag = (CompLayerPropertyPoint3D) layer.Properties[0];


            // Bound properties cannot be dragged, and no handlers are attached for them.
            if (_propDrag.HasBoundProperty == true) return;

            // check in case there is a keyframe here
            // if there is, see if it's selected and deselect others if not (unless SHIFT key is still down)
            if (_propDrag.IsAnimated == true)
            {
                _hasUnderlyingKeyFrame = true;

                var key = (CustomPoint3DKeyFrame) _propDrag.GetKeyAtTime(LFSRecordController.FrameIndex);
                // The property is animated but has no key at this frame. The first real move will
                // create one, so for now only the layer and property are selected, and only if the
                // layer was not already selected.
                if (key == null)
                {
                    _hasUnderlyingKeyFrame = false;
                    // deselect other layers, if we don't have an underlying key-frame yet
                    if (!layer.IsSelected)
                    {
                        LFSRecordController.project.DeselectAll();
                        layer.IsSelected = true;
                        _propDrag.IsSelected = true;
                    }
                }
                else
                {
                    // Other selections are cleared only when the clicked key is not yet selected
                    // and neither Shift key is held, so Shift extends the selection.
                    if (!key.IsSelected && Keyboard.IsKeyDown(Key.LeftShift) == false &&
                        Keyboard.IsKeyDown(Key.RightShift) == false)

                        LFSRecordController.project.DeselectAll();

                    key.IsSelected = true;
                }
            }
            else
            {
                _hasUnderlyingKeyFrame = false;
                LFSRecordController.project.DeselectAll();
                layer.IsSelected = true;
                _propDrag.IsSelected = true;
            }


            // set up handlers to detect mouse movement and up events
            Application.Current.MainWindow.CaptureMouse();
            Application.Current.MainWindow.MouseMove += Crosshair_MouseMove;
            Application.Current.MainWindow.MouseUp += Crosshair_MouseUp;

            _prevPoint = e.GetPosition(null);
            IsHitTestVisible = false;


            _objectHasMoved = false;
            _objectMoveVec = new Vector3D();
        }

        /// <summary>
        /// Ends the drag by restoring hit testing and removing the capture and handlers. If
        /// anything moved, it records the total offset as one action and one undo level.
        /// </summary>
        private void Crosshair_MouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            IsHitTestVisible = true;


            // remove mouse move capture down and up

            Application.Current.MainWindow.ReleaseMouseCapture();
            Application.Current.MainWindow.MouseMove -= Crosshair_MouseMove;
            Application.Current.MainWindow.MouseUp -= Crosshair_MouseUp;


            // Deltas are previous minus current and values are changed by subtraction, so the
            // recorded offset is the negated total. With an identity matrix at Scale 1, moving the
            // mouse 10 right gives delta.X of -10, the value rises by 10, and +10 is recorded.
            if (_objectHasMoved)
            {
                if (_hasUnderlyingKeyFrame)
                {
                    LFSRecordController.project.SubmitUserActionSelectedKeyFramePoint3DValueChange(new Vector3D(-_objectMoveVec.X, -_objectMoveVec.Y,
                        -_objectMoveVec.Z));
                }
                else
                {
                    // KeyFrameIndex -1 marks a change to current values rather than to a keyframe.
                    LFSRecordController.RecordUserAction(new UserActionKeyFramePoint3DValueChanged
                    {
                        LayerIndex = _propDrag.ParentLayer.LayerIndex,
                        PropertyIndex = _propDrag.PropertyIndex,
                        KeyFrameIndex = -1,
                        ValueOffset = new Vector3D(-_objectMoveVec.X, -_objectMoveVec.Y, -_objectMoveVec.Z)
                    });
                }

                LFSRecordController.CreateUndoLevel();
            }


            _objectHasMoved = false;
            _propDrag = null;
        }

        /// <summary>
        /// Converts the mouse delta into property space and applies it, either to selected
        /// keyframes or to current values. It also creates a keyframe on the first move of an
        /// animated property, and notifies the viewport when this is the active camera.
        /// </summary>
        private void Crosshair_MouseMove(object sender, MouseEventArgs e)
        {
            var currPoint = e.GetPosition(null);

            // compute the delta from the previous mouse position
            var delta = new Vector3D(_prevPoint.X - currPoint.X, _prevPoint.Y - currPoint.Y, 0);
            _prevPoint = currPoint;

            // A zero move leaves _objectHasMoved untouched, so clicking without dragging records
            // nothing.
            if (delta.X == 0 && delta.Y == 0) return;
            _objectHasMoved = true;


            //// now, transform the delta by the inverse parented view matrix product

            // transform value

            var layer = (CompLayerLookCamera) DataContext;

            Matrix3D transMatrix = layer.GetParentedTransformMatrixAtFrame(LFSRecordController.FrameIndex, false,
                true);
            transMatrix = Matrix3D.Multiply(transMatrix, LFSRecordController.ViewTransformMatrix);

            // Translation is zeroed before inverting, so only the rotation and scale of the
            // parent-and-view transform are undone; a screen-space delta needs no offset.
            transMatrix.OffsetX = 0;
            transMatrix.OffsetY = 0;
            transMatrix.OffsetZ = 0;
            transMatrix.Invert();

            delta = transMatrix.Transform(delta);


            // accumulate delta (scaled, as the move below)
            _objectMoveVec += delta/Scale;


            // no underlying keyframe found at the current time
            if (!_hasUnderlyingKeyFrame)
            {
                // set up an underlying keyframe if property is animated
                if (_propDrag.IsAnimated == true)
                {
                    // create a keyframe at the current time
                    var kfPos =
                        (CustomPoint3DKeyFrame)
                            _propDrag.SetKeyAtCurrentTime(LFSRecordController.FrameIndex);
                    // If no key can be created, this move is not applied, although it has already
                    // been counted and accumulated.
                    if (kfPos == null) return;

                    LFSRecordController.project.DeselectAll();
                    kfPos.IsSelected = true;

                    _hasUnderlyingKeyFrame = true;

                    // Creating the key is recorded as its own action, separate from the offset
                    // recorded at mouse up.
                    LFSRecordController.RecordUserAction(new UserActionAddKeyframe
                    {
                        LayerIndex = kfPos.ParentLayer.LayerIndex,
                        PropertyIndex = kfPos.ParentProperty.PropertyIndex,
                        KeyFrame = kfPos.DataStructure()
                    });
                }
            }


            // update all currently selected key-frames too
            if (_propDrag.IsAnimated == true)
            {
                // Moves every selected keyframe in the project, which includes the key under the
                // crosshair.
                LFSRecordController.project.TranslateSelectedKeyFrames(delta.X/Scale, delta.Y/Scale, delta.Z/Scale);

                // since the camera POI, and position can now be linked, we need to check if the POI point is selected if we are moving the position, and move the POI too

                if (_propDrag.PropertyName == "Position" && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                {
                    var poi = (CompLayerPropertyPoint3D) layer.Properties[1];
                    var poiKey = (CustomPoint3DKeyFrame) poi.GetKeyAtTime(LFSRecordController.FrameIndex);
                    // A selected POI key at this frame has already been moved by
                    // TranslateSelectedKeyFrames, so only otherwise are the POI current values
                    // shifted, to avoid moving it twice.
                    if (poiKey == null || poiKey.IsSelected == false)
                    {
                        // poi point is not selected, translate the poi non-animated property manually
                        poi.CurrentXValue -= delta.X/Scale;
                        poi.CurrentYValue -= delta.Y/Scale;
                        poi.CurrentZValue -= delta.Z/Scale;
                        poi.OnCurrentValueChange();
                    }
                }
            }
            else
            {
                // Non-animated property: its current values are edited directly and change
                // listeners are notified.
                _propDrag.CurrentXValue -= delta.X/Scale;
                _propDrag.CurrentYValue -= delta.Y/Scale;
                _propDrag.CurrentZValue -= delta.Z/Scale;

                _propDrag.OnCurrentValueChange();

                // position property is not animated, update POI property, but only if the ctrl key is down
            if (_propDrag.PropertyName == "Position")
                {
                    // Holding Ctrl while dragging the position moves the POI by the same amount.
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        var poi = (CompLayerPropertyPoint3D) layer.Properties[1];

                        poi.CurrentXValue -= delta.X/Scale;
                        poi.CurrentYValue -= delta.Y/Scale;
                        poi.CurrentZValue -= delta.Z/Scale;
                        poi.OnCurrentValueChange();
                    }
                }
            }


            // Only the direct current-value path sets the layer's transform matrix and redraws
            // here.
            if (!_hasUnderlyingKeyFrame)
            {
                ((CompLayerLookCamera) DataContext).SetCurrentTransformMatrix();
                redraw();
            }

            // selected complayer is an  'active' camera, need to update the viewport scene
            if (((CompLayerLookCamera) DataContext).IsActiveCamera)
            {
                // For the active camera, a Value change is published with UpdateCurrentValues
                // false so the viewport scene refreshes.
                ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(new CompLayerPropertyChangedEventArgs
                {
                    Sender = this,
                    PropertyType = "Value",
                    UpdateCurrentValues = false
                });
            }
        }

        /// <summary>
        /// Opens the context menu of the keyframe under a crosshair at the current frame. A
        /// KeyImageControl is created only to host that menu, and the event is marked handled only
        /// when a key exists.
        /// </summary>
        private void Crosshair_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var layer = (CompLayerLookCamera) DataContext;

            // pick the property that belongs to the clicked crosshair
            if (((TimelineViewCrosshair) sender).ID == "POI")
                _propDrag = (CompLayerPropertyPoint3D) layer.Properties[1];
            else
                _propDrag = (CompLayerPropertyPoint3D) layer.Properties[0];


            if (_propDrag.HasBoundProperty == true) return;

            var key = (CustomPoint3DKeyFrame) _propDrag.GetKeyAtTime(LFSRecordController.FrameIndex);
            if (key != null)
            {
                e.Handled = true;

                var kic = new KeyImageControl();
                kic.DataContext = key;
                kic.SetupContextMenu();
                kic.ContextMenu.IsOpen = true;
            }

            // No drag follows a right click, so the picked property is cleared right away.
            _propDrag = null;
        }
    }
}
