/*
 * Draws a look-at camera layer in the 2D viewport: its mesh wireframe, a line and circle at its
 * look-at point, one crosshair on its position and one on its look-at point, and the sub-frame
 * motion paths of both points. On Loaded it binds its dependency properties to the layer and to
 * the layer's Position and LookAt properties, and their change callbacks call redraw,
 * redrawKeyframes and DrawSubRectangles. Scale and view events from the event service update Scale
 * and CurrentView and redraw. Those subscriptions are dropped when the layer raises Disposed. The
 * crosshair mouse handlers drag either point: each screen delta is mapped back through the
 * inverted parented view matrix, applied to keyframes or current values, and summed so that mouse
 * up can record one undoable value change with the opposite sign.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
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
using LFSRecord2.View.TimelineStructures;

namespace LFSRecord2.View.ViewportStructures
{
    /// <summary>
    /// Interaction logic for CompLayerLookCameraViewObject.xaml
    /// </summary>
    public partial class CompLayerLookCameraViewObject : Canvas
    {
        /// <summary>
        /// The value itself is never read here. Because it is bound to the layer's property of the
        /// same name, each change of that property runs OnDoneUpdatingCurrentValuesChanged.
        /// </summary>
        public bool DoneUpdatingCurrentValues
        {
            get { return (bool)GetValue(DoneUpdatingCurrentValuesProperty); }
            set { SetValue(DoneUpdatingCurrentValuesProperty, value); }
        }
        public static readonly DependencyProperty DoneUpdatingCurrentValuesProperty = DependencyProperty.Register("DoneUpdatingCurrentValues", typeof(bool), typeof(CompLayerLookCameraViewObject), new FrameworkPropertyMetadata(new PropertyChangedCallback(OnDoneUpdatingCurrentValuesChanged)));
        /// <summary>
        /// Returns at once when the layer reports no updated values or the viewport shows the 3D
        /// view. Every other case ends in redraw(). A parented layer redraws its keyframe drawings
        /// only when its parent also has updates. An unparented layer redraws keyframes and both
        /// paths only on a full (All) update.
        /// </summary>
        private static void OnDoneUpdatingCurrentValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerLookCameraViewObject target = (CompLayerLookCameraViewObject)d;
            CompLayerLookCamera layer = (CompLayerLookCamera)target.DataContext;
            if (layer.UpdatedCurrentValues == CompLayerPropertyUpdateTypes.None || target.CurrentView == ViewportViews.ThreeD)
                return;

            // Parented layers get no explicit path redraw here, because redraw() itself calls
            // DrawSubRectangles when HasParentLayer is true.
            if(layer.HasParentLayer)
            {
                if (layer.ParentLayer.UpdatedCurrentValues > CompLayerPropertyUpdateTypes.None)
                {
                    target.redrawKeyframes();
                }
            }
            else if(layer.UpdatedCurrentValues == CompLayerPropertyUpdateTypes.All)
            {
                target.redrawKeyframes();
                target.DrawSubRectangles(target.PositionSubFrameRectangles,target.PositionPointCache);
                target.DrawSubRectangles(target.POISubFrameRectangles, target.POIPointCache);
            }
            target.redraw();
        }

        /// <summary>
        /// Bound to the Position property's Point3DFrameCache. The callback redraws the position
        /// path only when a different collection instance is assigned, not when items inside the
        /// same collection change.
        /// </summary>
        public Collection<Point3DFrameCacheObject> PositionPointCache
        {
            get { return (Collection<Point3DFrameCacheObject>)GetValue(PositionPointCacheProperty); }
            set { SetValue(PositionPointCacheProperty, value); }
        }
        public static readonly DependencyProperty PositionPointCacheProperty = DependencyProperty.Register("PositionPointCache", typeof(Collection<Point3DFrameCacheObject>), typeof(CompLayerLookCameraViewObject), new FrameworkPropertyMetadata(new PropertyChangedCallback(OnPositionPointCacheChanged)));
        private static void OnPositionPointCacheChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerLookCameraViewObject target = (CompLayerLookCameraViewObject)d;
            target.DrawSubRectangles(target.PositionSubFrameRectangles, target.PositionPointCache);
        }
        /// <summary>
        /// Bound to the LookAt property's Point3DFrameCache. It works the same way as
        /// PositionPointCache, but feeds POISubFrameRectangles and POIPath.
        /// </summary>
        public Collection<Point3DFrameCacheObject> POIPointCache
        {
            get { return (Collection<Point3DFrameCacheObject>)GetValue(POIPointCacheProperty); }
            set { SetValue(POIPointCacheProperty, value); }
        }
        public static readonly DependencyProperty POIPointCacheProperty = DependencyProperty.Register("POIPointCache", typeof(Collection<Point3DFrameCacheObject>), typeof(CompLayerLookCameraViewObject), new FrameworkPropertyMetadata(new PropertyChangedCallback(OnPOIPointCacheChanged)));
        private static void OnPOIPointCacheChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerLookCameraViewObject target = (CompLayerLookCameraViewObject)d;
            target.DrawSubRectangles(target.POISubFrameRectangles, target.POIPointCache);
        }
        /// <summary>
        /// Bound to the layer's IsSelected. redraw uses it to choose a white or grey pen, and each
        /// change also refreshes the keyframe drawings.
        /// </summary>
        public bool IsLayerSelected
        {
            get { return (bool)GetValue(IsLayerSelectedProperty); }
            set { SetValue(IsLayerSelectedProperty, value); }
        }
        public static readonly DependencyProperty IsLayerSelectedProperty = DependencyProperty.Register("IsLayerSelected", typeof(bool), typeof(CompLayerLookCameraViewObject), new FrameworkPropertyMetadata(new PropertyChangedCallback(OnIsLayerSelectedChanged)));
        private static void OnIsLayerSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerLookCameraViewObject target = (CompLayerLookCameraViewObject)d;
            target.redrawKeyframes();
            target.redraw();
        }


        /// <summary>
        /// Current viewport zoom. Pen widths, marker sizes and drag deltas are divided by it, so
        /// they stay the same size on screen. For example, at Scale 4 a 1-unit line becomes 0.25.
        /// </summary>
        public double Scale = 1d;
        /// <summary>
        /// While this is ThreeD, the update callback returns early and the view-change handler
        /// skips redrawing.
        /// </summary>
        public ViewportViews CurrentView = ViewportViews.Top;
        /// <summary>
        /// Takes the scale and view from the controller so the first redraw matches the viewport.
        /// The two subscriptions made here are removed only in OnDataContextDispose.
        /// </summary>
        public CompLayerLookCameraViewObject()
        {
            InitializeComponent();
            Scale = LfsRecordController.ViewportScale;
            CurrentView = LfsRecordController.ViewportView;
            ServicesFactory.EventService.GetEvent<ViewportScaleChangedEvent>().Subscribe(ViewportScaleChangedHandler);
            ServicesFactory.EventService.GetEvent<ViewportViewChangedEvent>().Subscribe(ViewportViewChangedHandler);
        }
        /// <summary>
        /// Property being dragged or given a context menu. The left and right button handlers set
        /// it, and mouse up clears it.
        /// </summary>
        CompLayerPropertyPoint3D _propDrag;
        /// <summary>
        /// Last mouse position relative to the window root (GetPosition(null)), used to compute the
        /// per-move delta.
        /// </summary>
        Point _prevPoint;
        /// <summary>
        /// Set by the first non-zero mouse move. Mouse up records undo actions only when this is
        /// true.
        /// </summary>
        bool _objectHasMoved = false;
        /// <summary>
        /// True once a Ctrl-drag of the position has also shifted the look-at point, so mouse up
        /// records that second change too.
        /// </summary>
        bool _poiSecondaryMoved;
        /// <summary>
        /// Running sum of the layer-space deltas (already divided by Scale) for the dragged
        /// property during one drag.
        /// </summary>
        Vector3D _objectMoveVec;
        /// <summary>
        /// Running sum of the deltas applied to the look-at point while Ctrl moves it together with
        /// the position.
        /// </summary>
        Vector3D _poiSecondaryMoveVec;
        /// <summary>
        /// True when the drag edits a selected keyframe at the current frame. False when it edits
        /// the property's current value, until a mouse move creates a keyframe.
        /// </summary>
        bool _hasUnderlyingKeyFrame;
        /// <summary>
        /// Requires DataContext to already be a CompLayerLookCamera. Sets up all bindings and then
        /// draws once, because the binding callbacks fire only on later changes.
        /// </summary>
        private void CompLayerCameraViewObject_Loaded(object sender, RoutedEventArgs e)
        {
            CompLayerLookCamera dataContext = (CompLayerLookCamera)DataContext;
            dataContext.Disposed += OnDataContextDispose;
            Binding transformBind;
            transformBind = new Binding("DoneUpdatingCurrentValues") { Source = dataContext };
            SetBinding(DoneUpdatingCurrentValuesProperty, transformBind);

            transformBind = new Binding("IsSelected") { Source = dataContext };
            SetBinding(IsLayerSelectedProperty, transformBind);

            // The binding source is the Position property object itself, so the path reads that
            // property's frame cache.
            transformBind = new Binding("Point3DFrameCache") { Source = (CompLayerPropertyPoint3D)dataContext.Properties[(int)CompLayerLookCamera.PropertyTypes.Position] };
            SetBinding(PositionPointCacheProperty, transformBind);

            transformBind = new Binding("Point3DFrameCache") { Source = (CompLayerPropertyPoint3D)dataContext.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt] };
            SetBinding(POIPointCacheProperty, transformBind);
            redraw();
        }
        /// <summary>
        /// Removes the viewport subscriptions so the view of a disposed layer stops reacting to
        /// scale and view events.
        /// </summary>
        private void OnDataContextDispose(object sender, EventArgs e)
        {
            ServicesFactory.EventService.GetEvent<ViewportScaleChangedEvent>().Unsubscribe(ViewportScaleChangedHandler);
            ServicesFactory.EventService.GetEvent<ViewportViewChangedEvent>().Unsubscribe(ViewportViewChangedHandler);
        }
        /// <summary>
        /// Binds ItemsSource, so the keyframe list follows if the Position property's KeyFrames
        /// value is replaced.
        /// </summary>
        private void PositionKeyFramesControl_Loaded(object sender, RoutedEventArgs e)
        {
            CompLayerLookCamera dataContext = (CompLayerLookCamera)DataContext;
            Binding transformBind;
            transformBind = new Binding("KeyFrames") { Source = dataContext.Properties[(int)CompLayerLookCamera.PropertyTypes.Position] };
            PositionKeyFramesControl.SetBinding(ItemsControl.ItemsSourceProperty, transformBind);
        }
        /// <summary>
        /// Assigned directly rather than bound, so this keeps the LookAt KeyFrames collection that
        /// exists at load time.
        /// </summary>
        private void POIKeyFramesControl_Loaded(object sender, RoutedEventArgs e)
        {
            CompLayerLookCamera dataContext = (CompLayerLookCamera)DataContext;
            POIKeyFramesControl.ItemsSource = dataContext.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt].KeyFrames;
        }

        /// <summary>
        /// Stores the new scale first, because every redraw step below divides by it. Returns when
        /// the layer has no properties, since the steps below index into Properties.
        /// </summary>
        public void ViewportScaleChangedHandler(double scale)
        {
            Scale = scale;
            CompLayerLookCamera dataContext = (CompLayerLookCamera)DataContext;
            if (dataContext.Properties.Count == 0)
                return;
            redraw();
            updateKeyFrameDrawingScales();
            DrawSubRectangles(PositionSubFrameRectangles, PositionPointCache);
            DrawSubRectangles(POISubFrameRectangles, POIPointCache);
        }
        /// <summary>
        /// Redraws the mesh and paths only for 2D views. The new view is still passed to every
        /// keyframe drawing, including when switching to 3D.
        /// </summary>
        public void ViewportViewChangedHandler(ViewportViewChangedEventArgs e)
        {
            CurrentView = e.View;
            if (CurrentView != ViewportViews.ThreeD)
            {
                redraw();
                DrawSubRectangles(PositionSubFrameRectangles, PositionPointCache);
                DrawSubRectangles(POISubFrameRectangles, POIPointCache);
            }

            CompLayerLookCamera dataContext = (CompLayerLookCamera)DataContext;
            Collection<CompLayerKeyFrameDrawing> children;
            // For each Position keyframe, finds the keyframe drawings inside that item's generated
            // container and forwards the view.
            for (int i = 0; i < dataContext.Properties[(int)CompLayerLookCamera.PropertyTypes.Position].KeyFrames.Count; i++)
            {
                children = VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(PositionKeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));
                foreach (CompLayerKeyFrameDrawing drawing in children)
                {
                    drawing.ViewportViewChangedHandler(CurrentView);
                }
            }
            for (int i = 0; i < dataContext.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt].KeyFrames.Count; i++)
            {
                children = VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(POIKeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));
                foreach (CompLayerKeyFrameDrawing drawing in children)
                {
                    drawing.ViewportViewChangedHandler(CurrentView);
                }
            }
        }
        /// <summary>
        /// Passes the current Scale to every keyframe drawing of both properties and sets both path
        /// strokes to 0.5/Scale. For example, Scale 2 gives 0.25.
        /// </summary>
        private void updateKeyFrameDrawingScales()
        {
            CompLayerLookCamera dataContext = (CompLayerLookCamera)DataContext;
            Collection<CompLayerKeyFrameDrawing> children;
            for (int i = 0; i < dataContext.Properties[(int)CompLayerLookCamera.PropertyTypes.Position].KeyFrames.Count; i++)
            {
                children = VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(PositionKeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));
                foreach (CompLayerKeyFrameDrawing drawing in children)
                {
                    drawing.ViewportScaleChangedHandler(Scale);
                }
            }
            for (int i = 0; i < dataContext.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt].KeyFrames.Count; i++)
            {
                children = VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(POIKeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));
                foreach (CompLayerKeyFrameDrawing drawing in children)
                {
                    drawing.ViewportScaleChangedHandler(Scale);
                }
            }

            PositionPath.StrokeThickness = .5d / Scale;
            POIPath.StrokeThickness = .5d / Scale;
        }
        /// <summary>
        /// Does nothing for an unselected layer. Otherwise it redraws each keyframe drawing of both
        /// properties and resets the path stroke thickness for the current Scale.
        /// </summary>
        private void redrawKeyframes()
        {
            CompLayerLookCamera dataContext = (CompLayerLookCamera)DataContext;
            if (!dataContext.IsSelected)
                return;

            Collection<CompLayerKeyFrameDrawing> children;
            for (int i = 0; i < dataContext.Properties[(int)CompLayerLookCamera.PropertyTypes.Position].KeyFrames.Count; i++)
            {
                children = VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(PositionKeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));
                foreach (CompLayerKeyFrameDrawing drawing in children)
                {
                    drawing.redraw();
                }
            }
            for (int i = 0; i < dataContext.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt].KeyFrames.Count; i++)
            {
                children = VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(POIKeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));
                foreach (CompLayerKeyFrameDrawing drawing in children)
                {
                    drawing.redraw();
                }
            }

            PositionPath.StrokeThickness = .5d / Scale;
            POIPath.StrokeThickness = .5d / Scale;
        }
        /// <summary>
        /// Rebuilds the whole 2D wireframe for the current frame. The mesh is created with a
        /// 1/Scale scale vector so its on-screen size does not change with zoom. Then both
        /// crosshairs are placed, and parented layers also redraw their paths.
        /// </summary>
        private void redraw()
        {
            CompLayerLookCamera dataContext = (CompLayerLookCamera)DataContext;
            CompLayerMeshBase mesh;

            //main mesh
            mesh = dataContext.CreateTransformedMesh(LfsRecordController.FrameIndex, new Vector3D(1d / Scale, 1d / Scale, 1d / Scale));
            GeometryGroup meshGroup = new GeometryGroup();
            LineGeometry line;
            // LineIndexes holds point indexes in pairs, start and end, so j steps by 2. Only X and
            // Y are used, which projects the points onto the viewport plane.
            for (int j = 0; j < mesh.NumLineIndexes; j += 2)
            {
                line = new LineGeometry(new Point(mesh.Points[mesh.LineIndexes[j]].X, mesh.Points[mesh.LineIndexes[j]].Y), new Point(mesh.Points[mesh.LineIndexes[j + 1]].X, mesh.Points[mesh.LineIndexes[j + 1]].Y));
                // Freezing each geometry makes it immutable before it is added to the frozen
                // drawing.
                line.Freeze();
                meshGroup.Children.Add(line);
            }

            //connecting lines with ellipse for point of interest
            line = new LineGeometry(new Point(mesh.CenterPoint.X, mesh.CenterPoint.Y), new Point(mesh.LookAtPoint.X, mesh.LookAtPoint.Y));
            line.Freeze();
            meshGroup.Children.Add(line);

            // The look-at marker has a 1/Scale radius, so it is the same size on screen at any
            // zoom.
            var lookatEllipse = new EllipseGeometry(new Point(mesh.LookAtPoint.X, mesh.LookAtPoint.Y), 1d / Scale, 1d / Scale);
            lookatEllipse.Freeze();
            meshGroup.Children.Add(lookatEllipse);

            GeometryDrawing meshDrawing = new GeometryDrawing();
            meshDrawing.Geometry = meshGroup;
            // Selected layers use a white pen and others use grey (180,180,180). Pen width is
            // 1/Scale.
            meshDrawing.Pen = new System.Windows.Media.Pen(IsLayerSelected ? Brushes.White : new SolidColorBrush(Color.FromArgb(255, 180, 180, 180)), 1d / Scale);
            meshDrawing.Freeze();
            MainObject.Source = new DrawingImage(meshDrawing);
            // A DrawingImage shows only the area inside its drawing's bounds, starting at the
            // image origin. Translating by Bounds.Left and Bounds.Top puts the wireframe back at
            // its real coordinates.
            MainObject.RenderTransform = new TranslateTransform(meshDrawing.Bounds.Left, meshDrawing.Bounds.Top);

            TransformGroup crosshairTransform = new TransformGroup();
            // Order matters: the crosshair is scaled by 1/Scale around its own origin first, then
            // moved to the camera centre, so its placement does not depend on zoom.
            crosshairTransform.Children.Add(new ScaleTransform(1d / Scale, 1d / Scale));
            crosshairTransform.Children.Add(new TranslateTransform(mesh.CenterPoint.X, mesh.CenterPoint.Y));
            PositionCrossHair.RenderTransform = crosshairTransform;
            Matrix3D viewTransformMatrix;
            // When the LookAt property is bound with BoundPropertyIgnoreParent, an identity matrix
            // is used, so only the view transform is applied to the look-at value.
            if (dataContext.HasParentLayer && dataContext.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt].HasBoundProperty && dataContext.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt].BoundPropertyIgnoreParent)
            {
                viewTransformMatrix = new Matrix3D();
            }
            else
            {
                viewTransformMatrix = dataContext.GetParentedTransformMatrixAtFrame(LfsRecordController.FrameIndex, false);
            }
            // Matrix3D.Multiply(a, b) applies a and then b, so the parent transform is applied
            // before the viewport's view transform.
            viewTransformMatrix = Matrix3D.Multiply(viewTransformMatrix, LfsRecordController.ViewTransformMatrix);
            Point3D poiTransformed = viewTransformMatrix.Transform((Point3D)((CompLayerPropertyPoint3D)dataContext.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt]).GetValueAtFrame(LfsRecordController.FrameIndex));

            crosshairTransform = new TransformGroup();
            crosshairTransform.Children.Add(new ScaleTransform(1d / Scale, 1d / Scale));
            crosshairTransform.Children.Add(new TranslateTransform(poiTransformed.X, poiTransformed.Y));
            POICrossHair.RenderTransform = crosshairTransform;

            if(dataContext.HasParentLayer)
            {
                DrawSubRectangles(PositionSubFrameRectangles, PositionPointCache);
                DrawSubRectangles(POISubFrameRectangles, POIPointCache);
            }
        }
        /// <summary>
        /// Draws one motion path from the cached sub-frame points, each mapped through the parented
        /// view matrix. A null or empty cache clears the image and the matching path. For a
        /// selected layer, a small square marker is also drawn per point into targetImage;
        /// otherwise the image is cleared and only the path is kept. The path target is chosen by
        /// the image's Name, and any name other than PositionSubFrameRectangles goes to POIPath.
        /// </summary>
        private void DrawSubRectangles(Image targetImage, Collection<Point3DFrameCacheObject> pointCache)
        {
            CompLayerLookCamera dataContext = (CompLayerLookCamera)DataContext;
            if (pointCache == null || pointCache.Count == 0)
            {
                targetImage.Source = null;
                if (targetImage.Name == "PositionSubFrameRectangles")
                    PositionPath.Data = null;
                else
                    POIPath.Data = null;
                return;
            }

            Matrix3D parentMatrix = Matrix3D.Multiply(dataContext.GetParentedTransformMatrixAtFrame(LfsRecordController.FrameIndex, false), LfsRecordController.ViewTransformMatrix);

            Point3D point;
            GeometryGroup finalGroup = new GeometryGroup();
            StreamGeometry pathGeometry = new StreamGeometry();
            StreamGeometryContext streamContext = pathGeometry.Open();

            GeometryGroup rectangleGroup = new GeometryGroup();
            rectangleGroup.FillRule = FillRule.Nonzero;

            if (dataContext.IsSelected)
            {
                StreamGeometry rectangleGeometry;
                // Each marker is a horizontal segment 2r long, drawn with a pen 2r thick, so it
                // appears as a square. At Scale 1.5, r is 0.5 and each square is 1 unit wide.
                double rectangleRadius = .75d / Scale;
                StreamGeometryContext rectangleContext;
                for (int i = 0; i < pointCache.Count; i++)
                {
                    point = parentMatrix.Transform(pointCache[i].Value);

                    rectangleGeometry = new StreamGeometry();
                    rectangleContext = rectangleGeometry.Open();
                    // The figure is neither filled nor closed, so only the pen stroke is drawn.
                    rectangleContext.BeginFigure(new Point(point.X - rectangleRadius, point.Y), false, false);
                    rectangleContext.LineTo(new Point(point.X + rectangleRadius, point.Y), true, false);
                    rectangleContext.Close();
                    rectangleGeometry.Freeze();

                    rectangleGroup.Children.Add(rectangleGeometry);

                    // The first cached point starts the path figure, and each later point adds a
                    // stroked LineTo from the previous one.
                    if (i == 0)
                        streamContext.BeginFigure(new Point(point.X, point.Y), false, false);
                    else
                        streamContext.LineTo(new Point(point.X, point.Y), true, false);
                }
                streamContext.Close();

                GeometryDrawing drawing = new GeometryDrawing();
                drawing.Geometry = rectangleGroup;
                drawing.Brush = Brushes.Beige;
                
                drawing.Pen = new System.Windows.Media.Pen(Brushes.White, rectangleRadius * 2d);
                drawing.Freeze();

                targetImage.Source = new DrawingImage(drawing);
                // The same bounds offset as in redraw keeps the markers at their true coordinates.
                targetImage.RenderTransform = new TranslateTransform(drawing.Bounds.Left, drawing.Bounds.Top);
            }
            else
            {
                targetImage.Source = null;
                for (int i = 0; i < pointCache.Count; i++)
                {
                    point = parentMatrix.Transform(pointCache[i].Value);

                    if (i == 0)
                        streamContext.BeginFigure(new Point(point.X, point.Y), false, false);
                    else
                        streamContext.LineTo(new Point(point.X, point.Y), true, false);
                }
                streamContext.Close();
            }

            pathGeometry.Freeze();
            finalGroup.Children.Add(pathGeometry);

            // Assigns the path geometry to whichever path matches the image passed in.
            if (targetImage.Name == "PositionSubFrameRectangles")
                PositionPath.Data = pathGeometry;
            else
                POIPath.Data = pathGeometry;
        }





        /// <summary>
        /// Chooses the property by the crosshair ID: POI means LookAt, anything else means
        /// Position. Bound properties cannot be dragged. An animated property with a key at the
        /// current frame selects that key, and other selections are cleared unless the key was
        /// already selected or Shift is held. Without such a key, the layer and property are
        /// selected only if the layer was unselected. A static property always becomes the only
        /// selection.
        /// </summary>
        private void Crosshair_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            CompLayerLookCamera layer = (CompLayerLookCamera)DataContext;
            if (((ViewportObjectCrosshair)sender).ID == "POI")
                _propDrag = (CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt];
            else
                _propDrag = (CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerLookCamera.PropertyTypes.Position];

            if (_propDrag.HasBoundProperty)
                return;

            if(_propDrag.IsAnimated)
            {
                _hasUnderlyingKeyFrame = true;
                CustomPoint3DKeyFrame key = (CustomPoint3DKeyFrame)_propDrag.GetKeyAtTime(LfsRecordController.FrameIndex);
                if (key == null)
                {
                    _hasUnderlyingKeyFrame = false;
                    if(!layer.IsSelected)
                    {
                        LfsRecordController.project.DeselectAll();
                        layer.IsSelected = true;
                        _propDrag.IsSelected = true;
                    }
                }
                else
                {
                    if (!key.IsSelected && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                        LfsRecordController.project.DeselectAll();

                    key.IsSelected = true;
                }
            }
            else
            {
                _hasUnderlyingKeyFrame = false;
                LfsRecordController.project.DeselectAll();
                layer.IsSelected = true;
                _propDrag.IsSelected = true;
            }

            // Capturing the mouse on the main window and hooking its MouseMove and MouseUp keeps
            // the drag running when the pointer leaves this canvas.
            Application.Current.MainWindow.CaptureMouse();
            Application.Current.MainWindow.MouseMove += new MouseEventHandler(Crosshair_MouseMove);
            Application.Current.MainWindow.MouseUp += new MouseButtonEventHandler(Crosshair_MouseUp);
            _prevPoint = e.GetPosition(null);
            // The canvas ignores hit testing until Crosshair_MouseUp sets this back to true.
            IsHitTestVisible = false;

            // The accumulators are reset for each drag so mouse up records only this drag's
            // movement.
            _objectHasMoved = false;
            _poiSecondaryMoved = false;
            _objectMoveVec = new Vector3D();
            _poiSecondaryMoveVec = new Vector3D();
        }

        /// <summary>
        /// Removing handlers with new delegate instances works because C# delegates compare equal
        /// when they share the same target and method.
        /// </summary>
        private void Crosshair_MouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            IsHitTestVisible = true;
            Application.Current.MainWindow.ReleaseMouseCapture();
            Application.Current.MainWindow.MouseMove -= new MouseEventHandler(Crosshair_MouseMove);
            Application.Current.MainWindow.MouseUp -= new MouseButtonEventHandler(Crosshair_MouseUp);

            // Mouse moves subtract the delta from values, so the recorded offset is the negated
            // sum. For example, with an identity matrix at Scale 2, a 10 px move to the right
            // gives diff.X of -10, the value grows by 5, _objectMoveVec.X is -5, and the recorded
            // offset is +5.
            if (_objectHasMoved)
            {
                // Keyframe drags go through the selected-keyframe submission. Otherwise a
                // value-change action is recorded with KeyFrameIndex -1.
                if (_hasUnderlyingKeyFrame)
                    LfsRecordController.project.SubmitUserActionSelectedKeyFramePoint3DValueChange(new Vector3D(-_objectMoveVec.X, -_objectMoveVec.Y, -_objectMoveVec.Z));
                else
                    LfsRecordController.RecordUserAction(new UserActionKeyFramePoint3DValueChanged()
                    {
                        LayerIndex = _propDrag.ParentLayer.LayerIndex,
                        PropertyIndex = _propDrag.PropertyIndex,
                        KeyFrameIndex = -1,
                        ValueOffset = new Vector3D(-_objectMoveVec.X, -_objectMoveVec.Y, -_objectMoveVec.Z)
                    });

                // Records the Ctrl-drag look-at change separately. With no key at the frame it
                // uses KeyFrameIndex -1, and with an unselected key it uses that key's index. A
                // selected look-at key records nothing here.
                if (_propDrag.PropertyName == "Position" && _poiSecondaryMoved)
                {
                    CompLayerLookCamera layer = (CompLayerLookCamera)DataContext;
                    CompLayerPropertyPoint3D poiProp = (CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt];
                    CustomPoint3DKeyFrame key = (CustomPoint3DKeyFrame)poiProp.GetKeyAtTime(LfsRecordController.FrameIndex);
                    if (key == null)
                    {
                        LfsRecordController.RecordUserAction(new UserActionKeyFramePoint3DValueChanged()
                        {
                            LayerIndex = poiProp.ParentLayer.LayerIndex,
                            PropertyIndex = poiProp.PropertyIndex,
                            KeyFrameIndex = -1,
                            ValueOffset = new Vector3D(-_poiSecondaryMoveVec.X, -_poiSecondaryMoveVec.Y, -_poiSecondaryMoveVec.Z)
                        });
                    }
                    else if (!key.IsSelected)
                    {
                        LfsRecordController.RecordUserAction(new UserActionKeyFramePoint3DValueChanged()
                        {
                            LayerIndex = poiProp.ParentLayer.LayerIndex,
                            PropertyIndex = poiProp.PropertyIndex,
                            KeyFrameIndex = key.KeyFrameIndex,
                            ValueOffset = new Vector3D(-_poiSecondaryMoveVec.X, -_poiSecondaryMoveVec.Y, -_poiSecondaryMoveVec.Z)
                        });
                    }
                }

                // Called once after all of this drag's actions are recorded, and only when
                // something moved.
                LfsRecordController.CreateUndoLevel();
            }

            _objectHasMoved = false;
            _propDrag = null;
        }

        /// <summary>
        /// diff is the previous point minus the current point, with Z set to 0. The parented view
        /// matrix is stripped of its translation and inverted, so only its rotation and scale map
        /// the screen delta back into layer space. Dividing by Scale turns pixels into layer units.
        /// </summary>
        private void Crosshair_MouseMove(object sender, MouseEventArgs e)
        {
            Point currentPoint = e.GetPosition(null);
            Vector3D diff = new Vector3D(_prevPoint.X - currentPoint.X, _prevPoint.Y - currentPoint.Y, 0d);
            _prevPoint = currentPoint;

            // A move with no position change is ignored, so a simple click records no undo action.
            if (diff.X == 0d && diff.Y == 0d)
                return;

            _objectHasMoved = true;
            CompLayerLookCamera layer = (CompLayerLookCamera)DataContext;

            Matrix3D matrix = Matrix3D.Multiply(layer.GetParentedTransformMatrixAtFrame(LfsRecordController.FrameIndex, false), LfsRecordController.ViewTransformMatrix);
            matrix.OffsetX = 0d;
            matrix.OffsetY = 0d;
            matrix.OffsetZ = 0d;
            matrix.Invert();
            diff = matrix.Transform(diff);

            _objectMoveVec += diff / Scale;

            // On the first real move of an animated property without a key at this frame, a key is
            // created and selected and its creation is recorded. From then on the drag counts as a
            // keyframe drag. If no key can be created, this move stops here.
            if(!_hasUnderlyingKeyFrame && _propDrag.IsAnimated)
            {
                CustomPoint3DKeyFrame key = (CustomPoint3DKeyFrame)_propDrag.SetKeyAtCurrentTime(LfsRecordController.FrameIndex);
                if (key == null)
                    return;

                LfsRecordController.project.DeselectAll();
                key.IsSelected = true;
                _hasUnderlyingKeyFrame = true;

                LfsRecordController.RecordUserAction(new LFSRecord2.Model.UserActions.UserActionAddKeyframe() { LayerIndex = key.ParentLayer.LayerIndex, PropertyIndex = key.ParentProperty.PropertyIndex, KeyFrame = key.DataStructure() }, true);
            }

            // For animated properties every selected keyframe is translated. Ctrl while dragging
            // the position also moves the look-at point in the opposite direction of diff. It
            // creates and records a look-at key when the animated LookAt has none at this frame,
            // or it shifts current values when an existing look-at key is unselected.
            if(_propDrag.IsAnimated)
            {
                LfsRecordController.project.TranslateSelectedKeyFrames(diff.X / Scale, diff.Y / Scale, diff.Z / Scale);

                if (_propDrag.PropertyName == "Position" && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                {
                    CompLayerPropertyPoint3D poiProp = (CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt];
                    CustomPoint3DKeyFrame poiKey = (CustomPoint3DKeyFrame)poiProp.GetKeyAtTime(LfsRecordController.FrameIndex);
                    if (poiKey == null && poiProp.IsAnimated)
                    {
                        CustomPoint3DKeyFrame newKey = (CustomPoint3DKeyFrame)poiProp.SetKeyAtCurrentTime(LfsRecordController.FrameIndex);
                        if (newKey != null)
                        {
                            LfsRecordController.RecordUserAction(new LFSRecord2.Model.UserActions.UserActionAddKeyframe() { LayerIndex = newKey.ParentLayer.LayerIndex, PropertyIndex = newKey.ParentProperty.PropertyIndex, KeyFrame = newKey.DataStructure() }, true);
                            newKey.Value = new Point3D(newKey.Value.X - diff.X / Scale, newKey.Value.Y - diff.Y / Scale, newKey.Value.Z - diff.Z / Scale);
                            _poiSecondaryMoveVec += diff / Scale;
                            _poiSecondaryMoved = true;
                        }
                    }
                    else if (poiKey != null)
                    {
                        if (!poiKey.IsSelected)
                        {
                            poiProp.CurrentXValue -= diff.X / Scale;
                            poiProp.CurrentYValue -= diff.Y / Scale;
                            poiProp.CurrentZValue -= diff.Z / Scale;
                            poiProp.OnCurrentValueChange();
                            _poiSecondaryMoveVec += diff / Scale;
                            _poiSecondaryMoved = true;
                        }
                    }
                }
            }
            else
            {
                // For a static property the current values are shifted directly, and
                // OnCurrentValueChange is called to notify listeners of the new value.
                _propDrag.CurrentXValue -= diff.X / Scale;
                _propDrag.CurrentYValue -= diff.Y / Scale;
                _propDrag.CurrentZValue -= diff.Z / Scale;
                _propDrag.OnCurrentValueChange();

                if (_propDrag.PropertyName == "Position")
                {
                    // Ctrl keeps the look-at point fixed relative to the camera by applying the
                    // same shift to it.
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        CompLayerPropertyPoint3D poiProp = (CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt];
                        poiProp.CurrentXValue -= diff.X / Scale;
                        poiProp.CurrentYValue -= diff.Y / Scale;
                        poiProp.CurrentZValue -= diff.Z / Scale;
                        poiProp.OnCurrentValueChange();
                        _poiSecondaryMoveVec += diff / Scale;
                        _poiSecondaryMoved = true;
                    }
                }
            }
            // Without an underlying keyframe, the layer's transform matrix is recomputed and the
            // wireframe is redrawn here, right after the value change.
            if (!_hasUnderlyingKeyFrame)
            {
                layer.SetCurrentTransformMatrix();
                redraw();
            }
            // Only the active camera publishes this change event, with UpdateCurrentValues set to
            // false.
            if(layer.IsActiveCamera)
            {
                ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(new CompLayerPropertyChangedEventArgs() { Sender = this, PropertyType = "Value", UpdateCurrentValues = false });
            }
        }

        /// <summary>
        /// Uses the same crosshair-to-property choice as the left button handler. If the property
        /// is not bound and has a key at the current frame, that key's context menu is opened
        /// through a new KeyImageControl and the event is marked handled.
        /// </summary>
        private void Crosshair_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CompLayerLookCamera layer = (CompLayerLookCamera)DataContext;
            if (((ViewportObjectCrosshair)sender).ID == "POI")
                _propDrag = (CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt];
            else
                _propDrag = (CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerLookCamera.PropertyTypes.Position];

            if (_propDrag.HasBoundProperty)
                return;

            CustomPoint3DKeyFrame key = (CustomPoint3DKeyFrame)_propDrag.GetKeyAtTime(LfsRecordController.FrameIndex);
            if (key != null)
            {
                e.Handled = true;
                KeyImageControl kf = new KeyImageControl();
                kf.DataContext = key;
                kf.SetupContextMenu();
                kf.ContextMenu.IsOpen = true;
            }
            _propDrag = null;
        }
    }
}
