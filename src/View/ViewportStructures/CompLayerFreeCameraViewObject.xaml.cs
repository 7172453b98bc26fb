/*
 * Draws a free-camera layer in a 2D viewport as a wireframe image, a crosshair at its center and a
 * path through its cached positions, and lets the user drag the crosshair to move it. On load,
 * three dependency properties are bound to the layer and its position property, and their change
 * callbacks decide what to redraw. Viewport scale and view changes arrive through the event
 * service and are passed on to the keyframe drawings inside PositionKeyFramesControl. A
 * left-button drag edits the position value or the selected keyframes, and the release records one
 * user action and undo level.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using LFSRecord2.Model;
using LFSRecord2.Events;
using LFSRecord2.Misc;
using System.Windows.Media.Media3D;
using System.Collections.ObjectModel;
using LFSRecord2.Structures;
using LFSRecord2.Model.UserActions;
using LFSRecord2.View.TimelineStructures;

namespace LFSRecord2.View.ViewportStructures
{
    public partial class CompLayerFreeCameraViewObject : Canvas
    {
        /// <summary>
        /// Bound on load to the layer's DoneUpdatingCurrentValues; each change runs the redraw
        /// decision in OnDoneUpdatingCurrentValuesChanged.
        /// </summary>
        public static readonly DependencyProperty DoneUpdatingCurrentValuesProperty =
            DependencyProperty.Register("DoneUpdatingCurrentValues",
            typeof(bool), typeof(CompLayerFreeCameraViewObject),
            new FrameworkPropertyMetadata(OnDoneUpdatingCurrentValuesChanged));
        /// <summary>
        /// Bound on load to the position property's Point3DFrameCache; a new collection rebuilds
        /// the path and its point markers.
        /// </summary>
        public static readonly DependencyProperty PositionPointCacheProperty =
            DependencyProperty.Register("PositionPointCache",
            typeof(Collection<Point3DFrameCacheObject>), typeof(CompLayerFreeCameraViewObject),
            new FrameworkPropertyMetadata(OnPositionPointCacheChanged));
        /// <summary>
        /// Bound on load to the layer's IsSelected; a change redraws the mesh, whose pen color
        /// depends on selection.
        /// </summary>
        public static readonly DependencyProperty IsLayerSelectedProperty =
            DependencyProperty.Register("IsLayerSelected",
            typeof(bool), typeof(CompLayerFreeCameraViewObject),
            new FrameworkPropertyMetadata(OnIsLayerSelectedChanged));

        private static void OnDoneUpdatingCurrentValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerFreeCameraViewObject viewObj = (CompLayerFreeCameraViewObject)d;
            CompLayerFreeCamera layer = (CompLayerFreeCamera)viewObj.DataContext;

            // Returns without drawing when the layer reported no updated values or the viewport
            // shows the 3D view.
            if (layer.UpdatedCurrentValues == CompLayerPropertyUpdateTypes.None || viewObj.CurrentView == ViewportViews.ThreeD)
            {
                return;
            }

            // A parented layer redraws its keyframes only when its parent changed; its path is
            // rebuilt inside redraw, which handles parented layers itself.
            if (layer.HasParentLayer)
            {
                if (layer.ParentLayer.UpdatedCurrentValues > CompLayerPropertyUpdateTypes.None)
                {
                    viewObj.redrawKeyframes();
                }
            }
            else if (layer.UpdatedCurrentValues == CompLayerPropertyUpdateTypes.All)
            {
                // Without a parent, keyframes and path are redrawn only for an All update, so a
                // partial update redraws just the mesh and crosshair.
                viewObj.redrawKeyframes();
                viewObj.DrawSubRectangles(viewObj.PositionSubFrameRectangles, viewObj.PositionPointCache);
            }

            // Reached by every case that passes the early return.
            viewObj.redraw();
        }
        private static void OnPositionPointCacheChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerFreeCameraViewObject viewObj = (CompLayerFreeCameraViewObject)d;
            viewObj.DrawSubRectangles(viewObj.PositionSubFrameRectangles, viewObj.PositionPointCache);
        }
        private static void OnIsLayerSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerFreeCameraViewObject viewObj = (CompLayerFreeCameraViewObject)d;
            // redrawKeyframes returns early for an unselected layer, so on deselection only the
            // mesh is redrawn, in gray.
            viewObj.redrawKeyframes();
            viewObj.redraw();
        }

        /// <summary>
        /// Position property taken at mouse-down for the current drag; the release handler clears
        /// it.
        /// </summary>
        private CompLayerPropertyPoint3D                    _propDrag               = null;
        /// <summary>
        /// Last mouse position in window coordinates; each move measures its delta from here and
        /// then replaces it.
        /// </summary>
        private Point                                       _prevPoint;
        /// <summary>
        /// Set by the first move with a non-zero delta; it decides whether the release records
        /// anything.
        /// </summary>
        private bool                                        _objectHasMoved         = false;
        /// <summary>
        /// Sum of all move deltas in layer space, already divided by Scale; its negation is
        /// recorded as the value offset on release.
        /// </summary>
        private Vector3D                                    _objectMoveVec;
        /// <summary>
        /// True when the drag edits a keyframe at the current frame, either found at mouse-down or
        /// created on the first move. It decides how the release records the change and whether
        /// moves redraw directly.
        /// </summary>
        private bool _hasUnderlyingKeyFrame = false;

        public bool DoneUpdatingCurrentValues
        {
            get
            {
                return (bool)this.GetValue(DoneUpdatingCurrentValuesProperty);
            }
            set
            {
                this.SetValue(DoneUpdatingCurrentValuesProperty, value);
            }
        }
        public Collection<Point3DFrameCacheObject> PositionPointCache
        {
            get
            {
                return (Collection<Point3DFrameCacheObject>)this.GetValue(PositionPointCacheProperty);
            }
            set
            {
                this.SetValue(PositionPointCacheProperty, value);
            }
        }
        public bool IsLayerSelected
        {
            get
            {
                return (bool)this.GetValue(IsLayerSelectedProperty);
            }
            set
            {
                this.SetValue(IsLayerSelectedProperty, value);
            }
        }
        /// <summary>
        /// Viewport zoom; pen widths, marker sizes and the mesh scale are divided by it, e.g. at
        /// Scale 2 the mesh pen is 0.5 wide.
        /// </summary>
        public double       Scale = 1;
        /// <summary>
        /// Last view received; the 3D view suppresses the 2D redraws.
        /// </summary>
        public ViewportViews    CurrentView = ViewportViews.Top;

        public CompLayerFreeCameraViewObject()
        {
            this.InitializeComponent();

            // Starts from the controller's current scale and view, because the events below report
            // only later changes.
            Scale = LfsRecordController.ViewportScale;
            CurrentView = LfsRecordController.ViewportView;

            // Both subscriptions are removed in OnDataContextDispose when the layer is disposed.
            ServicesFactory.EventService.GetEvent<ViewportScaleChangedEvent>().Subscribe(ViewportScaleChangedHandler);
            ServicesFactory.EventService.GetEvent<ViewportViewChangedEvent>().Subscribe(ViewportViewChangedHandler);
        }

        private void CompLayerCameraViewObject_Loaded(object sender, RoutedEventArgs e)
        {
            // The DataContext must be a CompLayerFreeCamera; this cast and the ones in every
            // handler rely on it.
            CompLayerFreeCamera dataContext = (CompLayerFreeCamera)this.DataContext;
            // Hooked so the event-service subscriptions made in the constructor are dropped
            // together with the layer.
            dataContext.Disposed += OnDataContextDispose;

            Binding binding = new Binding("DoneUpdatingCurrentValues");
            binding.Source = dataContext;
            this.SetBinding(DoneUpdatingCurrentValuesProperty, binding);

            binding = new Binding("IsSelected");
            binding.Source = dataContext;
            this.SetBinding(IsLayerSelectedProperty, binding);

            // The path cache lives on the position property rather than on the layer, so this
            // binding uses a different source.
            binding = new Binding("Point3DFrameCache");
            binding.Source = (CompLayerPropertyPoint3D)dataContext.Properties[(int)CompLayerFreeCamera.PropertyTypes.Position];
            this.SetBinding(PositionPointCacheProperty, binding);

            // First draw; later draws come from the property callbacks and viewport events.
            redraw();
        }
        private void OnDataContextDispose(object sender, EventArgs e)
        {
            ServicesFactory.EventService.GetEvent<ViewportScaleChangedEvent>().Unsubscribe(ViewportScaleChangedHandler);
            ServicesFactory.EventService.GetEvent<ViewportViewChangedEvent>().Unsubscribe(ViewportViewChangedHandler);
        }

        private void KeyFramesControl_Loaded(object sender, RoutedEventArgs e)
        {
            CompLayerFreeCamera layer = (CompLayerFreeCamera)this.DataContext;
            // Fills the keyframe items control with the position keyframes. The loops below reach
            // each keyframe's drawing through these items' containers.
            PositionKeyFramesControl.ItemsSource = layer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Position].KeyFrames;
        }

        public void ViewportScaleChangedHandler(double scale)
        {
            Scale = scale;

            CompLayerFreeCamera layer = (CompLayerFreeCamera)this.DataContext;
            // A layer without properties is skipped, as the keyframe and path steps index into
            // Properties.
            if (layer.Properties.Count == 0)
            {
                return;
            }

            // redraw rectangles
            redraw();
            // Order matters: the mesh is redrawn first, then the keyframes and path thickness are
            // rescaled, and then the markers are rebuilt with the new size.
            updateKeyFrameDrawingScales();
            DrawSubRectangles(PositionSubFrameRectangles, PositionPointCache);
        }
        public void ViewportViewChangedHandler(ViewportViewChangedEventArgs e)
        {
            CurrentView = e.View;

            // In the 3D view the mesh and path are left alone, but the keyframe drawings below
            // still receive the new view.
            if (CurrentView != ViewportViews.ThreeD)
            {
                redraw();
                DrawSubRectangles(PositionSubFrameRectangles, PositionPointCache);
            }

            // tell keyframes
            CompLayerFreeCamera layer = (CompLayerFreeCamera)this.DataContext;
            // Searches each position keyframe's item container for CompLayerKeyFrameDrawing
            // visuals and passes the view to each one found.
            for (int i = 0; i < layer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Position].KeyFrames.Count; i++)
            {
                Collection<CompLayerKeyFrameDrawing> keyFrames = VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(PositionKeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));
                foreach (CompLayerKeyFrameDrawing keyFrame in keyFrames)
                {
                    keyFrame.ViewportViewChangedHandler(this.CurrentView);
                }
            }
        }

        private void updateKeyFrameDrawingScales()
        {
            CompLayerFreeCamera layer = (CompLayerFreeCamera)this.DataContext;
            for (int i = 0; i < layer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Position].KeyFrames.Count; i++)
            {
                Collection<CompLayerKeyFrameDrawing> keyFrames = VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(PositionKeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));
                foreach (CompLayerKeyFrameDrawing keyFrame in keyFrames)
                {
                    keyFrame.ViewportScaleChangedHandler(Scale);
                }
            }

            // The path stays thin at any zoom: 0.5 / Scale, e.g. 0.25 at Scale 2.
            PositionPath.StrokeThickness = 0.5 / Scale;
        }
        private void redrawKeyframes()
        {
            CompLayerFreeCamera layer = (CompLayerFreeCamera)this.DataContext;
            // Keyframe drawings are refreshed only while the layer is selected.
            if (layer.IsSelected == false)
            {
                return;
            }

            for (int i = 0; i < layer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Position].KeyFrames.Count; i++)
            {
                Collection<CompLayerKeyFrameDrawing> keyFrames = VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(PositionKeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));
                foreach (CompLayerKeyFrameDrawing keyFrame in keyFrames)
                {
                    keyFrame.redraw();
                }
            }

            PositionPath.StrokeThickness = 0.5 / Scale;
        }
        private void redraw()
        {
            CompLayerFreeCamera layer = (CompLayerFreeCamera)this.DataContext;
            // Builds the camera mesh at the current frame, scaled by 1/Scale on each axis, e.g.
            // 0.5 at Scale 2.
            CompLayerMeshBase mesh = layer.CreateTransformedMesh(LfsRecordController.FrameIndex, new Vector3D(1 / Scale, 1 / Scale, 1 / Scale));

            GeometryGroup      geomGroup = new GeometryGroup();
            LineGeometry        lineGeo;

            // LineIndexes holds one pair of point indexes per segment, so the loop steps by two
            // and reads i and i + 1. Z is dropped from both points.
            for (int i = 0; i < mesh.NumLineIndexes; i++, i++)
            {
                lineGeo = new LineGeometry(new Point(mesh.Points[mesh.LineIndexes[i]].X, mesh.Points[mesh.LineIndexes[i]].Y),
                    new Point(mesh.Points[mesh.LineIndexes[i + 1]].X, mesh.Points[mesh.LineIndexes[i + 1]].Y));
                lineGeo.Freeze();
                geomGroup.Children.Add(lineGeo);
            }

            GeometryDrawing geomDrawing = new GeometryDrawing();
            geomDrawing.Geometry = geomGroup;
            // A selected layer draws in white and any other in light gray, with a pen 1/Scale
            // wide.
            geomDrawing.Pen = new Pen((IsLayerSelected ? Brushes.White : new SolidColorBrush(Color.FromArgb(255, 180, 180, 180))), 1 / Scale);
            geomDrawing.Freeze();

            MainObject.Source = new DrawingImage(geomDrawing);
            // A DrawingImage places its content's bounds at its own origin. Translating by the
            // bounds' top-left puts the lines back at their mesh coordinates.
            MainObject.RenderTransform = new TranslateTransform(geomDrawing.Bounds.Left, geomDrawing.Bounds.Top);

            TransformGroup transformGroup = new TransformGroup();
            // The crosshair is shrunk by 1/Scale first and then moved to the mesh center, so the
            // offset itself is not scaled.
            transformGroup.Children.Add(new ScaleTransform(1 / Scale, 1 / Scale));
            transformGroup.Children.Add(new TranslateTransform(mesh.CenterPoint.X, mesh.CenterPoint.Y));

            PositionCrossHair.RenderTransform = transformGroup;

            // A parented layer's path depends on the parent's transform at this frame, so the path
            // is rebuilt with every mesh redraw.
            if (layer.HasParentLayer)
            {
                DrawSubRectangles(PositionSubFrameRectangles, PositionPointCache);
            }
        }
        private void DrawSubRectangles(Image targetImage, Collection<Point3DFrameCacheObject> pointCache)
        {
            CompLayerFreeCamera layer = (CompLayerFreeCamera)this.DataContext;

            // A missing or empty cache clears both the markers and the path.
            if (pointCache == null || pointCache.Count == 0)
            {
                targetImage.Source = null;
                PositionPath.Data = null;
                return;
            }

            // create geometry
            Matrix3D transformMatrix = Matrix3D.Multiply(layer.GetParentedTransformMatrixAtFrame(LfsRecordController.FrameIndex, false), LfsRecordController.ViewTransformMatrix);
            Point3D point;

            StreamGeometry streamGeo = new StreamGeometry();
            StreamGeometryContext streamContext = streamGeo.Open();

            GeometryGroup selectedRectangles = new GeometryGroup();
            selectedRectangles.FillRule = FillRule.Nonzero;
            StreamGeometry subStreamGeo;
            // Half a marker's length: at Scale 2 it is 0.375, so each marker spans 0.75 units.
            double rectangleRadius = 0.75 / Scale;

            for (int i = 0; i < pointCache.Count; i++)
            {
                point = transformMatrix.Transform(pointCache[i].Value);
                // Only a selected layer gets markers. Each one is a short horizontal stroke
                // through the point, drawn later with a pen as wide as the stroke is long, so it
                // shows as a square.
                if (layer.IsSelected)
                {
                    subStreamGeo = new StreamGeometry();
                    subStreamGeo.FillRule = FillRule.EvenOdd;
                    using (StreamGeometryContext subSgc = subStreamGeo.Open())
                    {
                        subSgc.BeginFigure(new Point(point.X - rectangleRadius, point.Y), false, false);
                        subSgc.LineTo(new Point(point.X + rectangleRadius, point.Y), true, false);
                    }
                    subStreamGeo.Freeze();
                    selectedRectangles.Children.Add(subStreamGeo);
                }

                // The first point opens the figure and each later point extends it, giving one
                // open, unfilled polyline through the cache.
                if (i == 0)
                {
                    streamContext.BeginFigure(new Point(point.X, point.Y), false, false);
                }
                else
                {
                    streamContext.LineTo(new Point(point.X, point.Y), true, false);
                }
            }
            streamContext.Close();

            if (layer.IsSelected)
            {
                GeometryDrawing subRGeometryDrawing = new GeometryDrawing();
                subRGeometryDrawing.Geometry = selectedRectangles;
                subRGeometryDrawing.Brush = Brushes.Beige;
                subRGeometryDrawing.Pen = new Pen(Brushes.White, rectangleRadius * 2);
                subRGeometryDrawing.Freeze();
                targetImage.Source = new DrawingImage(subRGeometryDrawing);
                // Uses the same bounds offset as the mesh image, so the markers line up with the
                // path.
                targetImage.RenderTransform = new TranslateTransform(subRGeometryDrawing.Bounds.Left, subRGeometryDrawing.Bounds.Top);
            }
            else
            {
                targetImage.Source = null;
            }

            // The path is shown whether or not the layer is selected; only the markers depend on
            // selection.
            streamGeo.Freeze();
            PositionPath.Data = streamGeo;
        }
        private void Crosshair_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so parent elements do not also act on this click.
            e.Handled = true;
            CompLayerFreeCamera layer = (CompLayerFreeCamera)this.DataContext;

            _propDrag = (CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Position];
            // A position bound to another property cannot be dragged: no capture is taken and no
            // handlers are attached.
            if (_propDrag.HasBoundProperty)
            {
                return;
            }

            if (_propDrag.IsAnimated)
            {
                _hasUnderlyingKeyFrame = true;
                CustomPoint3DKeyFrame keyFrame = (CustomPoint3DKeyFrame)_propDrag.GetKeyAtTime(LfsRecordController.FrameIndex);
                // With no keyframe at this frame, only the layer is selected for now; the first
                // move creates the keyframe.
                if (keyFrame == null)
                {
                    _hasUnderlyingKeyFrame = false;
                    if (layer.IsSelected == false)
                    {
                        LfsRecordController.project.DeselectAll();
                        layer.IsSelected = true;
                    }
                }
                else
                {
                    // Clicking an unselected keyframe without Shift replaces the selection; with
                    // either Shift key it is added to the selection.
                    if (keyFrame.IsSelected == false && Keyboard.IsKeyDown(Key.LeftShift) == false && Keyboard.IsKeyDown(Key.RightShift) == false)
                    {
                        LfsRecordController.project.DeselectAll();
                    }
                    keyFrame.IsSelected = true;
                }
            }
            else
            {
                // An unanimated position is edited directly, so the layer alone is selected.
                _hasUnderlyingKeyFrame = false;
                LfsRecordController.project.DeselectAll();
                layer.IsSelected = true;
            }

            // Capture and handlers go on the main window so the drag keeps tracking outside this
            // element. This element stops hit testing until the release.
            Application.Current.MainWindow.CaptureMouse();
            Application.Current.MainWindow.MouseMove += Crosshair_MouseMove;
            Application.Current.MainWindow.MouseUp += Crosshair_MouseUp;
            // Window-relative, matching the coordinates the move handler reads.
            _prevPoint = e.GetPosition(null);
            this.IsHitTestVisible = false;

            _objectHasMoved = false;
            _objectMoveVec = new Vector3D();
        }
        private void Crosshair_MouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Undoes in turn each piece of setup made at mouse-down.
            this.IsHitTestVisible = true;
            Application.Current.MainWindow.ReleaseMouseCapture();
            Application.Current.MainWindow.MouseMove -= Crosshair_MouseMove;
            Application.Current.MainWindow.MouseUp -= Crosshair_MouseUp;

            // A click without movement records nothing and creates no undo level.
            if (_objectHasMoved)
            {
                if (_hasUnderlyingKeyFrame)
                {
                    // A keyframe edit is recorded against the selected keyframes, with the negated
                    // total as the offset.
                    LfsRecordController.project.SubmitUserActionSelectedKeyFramePoint3DValueChange(new Vector3D(-_objectMoveVec.X, -_objectMoveVec.Y, -_objectMoveVec.Z));
                }
                else
                {
                    // Each move subtracted its delta from the value, so the net offset is the
                    // negated accumulated vector. No keyframe is involved, so KeyFrameIndex is -1.
                    LfsRecordController.RecordUserAction(new UserActionKeyFramePoint3DValueChanged()
                    {
                        LayerIndex = _propDrag.ParentLayer.LayerIndex,
                        PropertyIndex = _propDrag.PropertyIndex,
                        KeyFrameIndex = -1,
                        ValueOffset = new Vector3D(-_objectMoveVec.X, -_objectMoveVec.Y, -_objectMoveVec.Z)
                    });
                }

                // One undo level per drag, created after the user action is recorded.
                LfsRecordController.CreateUndoLevel();
            }

            _objectHasMoved = false;
            _propDrag = null;
        }
        private void Crosshair_MouseMove(object sender, MouseEventArgs e)
        {
            Point newPoint = e.GetPosition(null);
            // The delta is previous minus new, e.g. from (100, 50) to (110, 50) it is (-10, 0, 0).
            Vector3D deltaVec = new Vector3D(_prevPoint.X - newPoint.X, _prevPoint.Y - newPoint.Y, 0);

            _prevPoint = newPoint;

            // Events without movement are ignored, so a click alone never counts as a move.
            if (deltaVec.X == 0 && deltaVec.Y == 0)
            {
                return;
            }
            _objectHasMoved = true;

            // get movement based on camera rotation
            CompLayerFreeCamera layer = (CompLayerFreeCamera)this.DataContext;
            Matrix3D transformMatrix = Matrix3D.Multiply(layer.GetParentedTransformMatrixAtFrame(LfsRecordController.FrameIndex, false), LfsRecordController.ViewTransformMatrix);
            // Clearing the offsets before inverting keeps only the rotation and scale, so the
            // screen delta becomes a direction in the layer's space with no translation.
            transformMatrix.OffsetX = 0;
            transformMatrix.OffsetY = 0;
            transformMatrix.OffsetZ = 0;
            transformMatrix.Invert();
            deltaVec = transformMatrix.Transform(deltaVec);

            // Dividing by Scale turns pixels into scene distance, e.g. 10 pixels at Scale 2 adds
            // 5.
            _objectMoveVec += deltaVec / Scale;

            // On the first move of an animated position with no keyframe at this frame, a keyframe
            // is created, selected alone and recorded as an add action. Later moves then translate
            // it.
            if (_hasUnderlyingKeyFrame == false && _propDrag.IsAnimated)
            {
                CustomPoint3DKeyFrame keyFrame = (CustomPoint3DKeyFrame)_propDrag.SetKeyAtCurrentTime(LfsRecordController.FrameIndex);
                if (keyFrame == null)
                {
                    // If no keyframe was returned, nothing further is moved for this event.
                    return;
                }

                LfsRecordController.project.DeselectAll();

                keyFrame.IsSelected = true;

                _hasUnderlyingKeyFrame = true;
                LfsRecordController.RecordUserAction(new UserActionAddKeyframe()
                {
                    LayerIndex = keyFrame.ParentLayer.LayerIndex,
                    PropertyIndex = keyFrame.ParentProperty.PropertyIndex,
                    KeyFrame = keyFrame.DataStructure()
                });
            }

            if (_propDrag.IsAnimated)
            {
                // An animated position moves by translating the project's selected keyframes, by
                // the same scaled delta.
                LfsRecordController.project.TranslateSelectedKeyFrames(deltaVec.X / Scale, deltaVec.Y / Scale, deltaVec.Z / Scale);
            }
            else
            {
                // Subtracting the previous-minus-new delta makes the value follow the pointer;
                // OnCurrentValueChange then announces the new value.
                _propDrag.CurrentXValue -= deltaVec.X / Scale;
                _propDrag.CurrentYValue -= deltaVec.Y / Scale;
                _propDrag.CurrentZValue -= deltaVec.Z / Scale;
                _propDrag.OnCurrentValueChange();
            }

            // Only a drag without an underlying keyframe refreshes the layer's transform matrix
            // and redraws here.
            if (_hasUnderlyingKeyFrame == false)
            {
                layer.SetCurrentTransformMatrix();
                redraw();
            }

            // When this camera is the active camera, a value change is published with
            // UpdateCurrentValues set to false.
            if (layer.IsActiveCamera)
            {
                ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(new CompLayerPropertyChangedEventArgs() { Sender = this, PropertyType = "Value", UpdateCurrentValues = false });
            }
        }
        private void Crosshair_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CompLayerFreeCamera layer = (CompLayerFreeCamera)this.DataContext;

            _propDrag = (CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Position];
            if (_propDrag.HasBoundProperty)
            {
                return;
            }

            // A right-click opens a menu only when a keyframe sits at the current frame. It uses
            // the context menu of a KeyImageControl that this method does not add to the visual
            // tree.
            CustomPoint3DKeyFrame keyFrame = (CustomPoint3DKeyFrame)_propDrag.GetKeyAtTime(LfsRecordController.FrameIndex);
            if (keyFrame != null)
            {
                e.Handled = true;
                KeyImageControl keyImg = new KeyImageControl();
                keyImg.DataContext = keyFrame;
                keyImg.SetupContextMenu();
                keyImg.ContextMenu.IsOpen = true;
            }

            // Cleared because the property is needed only within this handler.
            _propDrag = null;
        }
    }
}
