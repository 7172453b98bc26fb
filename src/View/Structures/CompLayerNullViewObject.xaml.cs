/*
 * Draws a null layer in the 2D viewport as a red wireframe from its transformed mesh, a crosshair
 * at its centre, and a path through the position property's cached per-frame points, with small
 * markers when selected. The Loaded handler binds three dependency properties to the layer and its
 * position property, and their change callbacks drive the redraws. Viewport scale and view events
 * are subscribed in the constructor and unsubscribed when the layer is disposed. Dragging the
 * crosshair captures the mouse on the main window and moves the position value or the selected key
 * frames, creating a key frame if needed. Release records one user action and an undo level, and
 * right-click opens the context menu of the key frame at the current frame.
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
using LFSRecord2.Structures;
using LFSRecord2.View.Structures;

namespace LFSRecord2.View.Structures
{
    public partial class CompLayerNullViewObject : Canvas
    {
        /// <summary>
        /// Last mouse position in window coordinates. Each move computes its delta from this value
        /// and then replaces it.
        /// </summary>
        private Point _prevPoint;
        /// <summary>
        /// Set by the first non-zero move of a drag. MouseUp records a user action and undo level
        /// only when this is true, so a plain click leaves the undo history unchanged.
        /// </summary>
        private bool _objectHasMoved;
        /// <summary>
        /// Sum of every move of the current drag, in layer space and divided by Scale. It is reset
        /// on button down and submitted negated, matching the subtraction applied to the static
        /// value during the drag.
        /// </summary>
        private Vector3D _objectMoveVec;
        /// <summary>
        /// True when the drag edits a key frame, either one found at the current frame or one
        /// created on the first move. It decides which user action MouseUp records and stops
        /// MouseMove from creating further key frames.
        /// </summary>
        private bool _hasUnderlyingKeyFrame;

        /// <summary>
        /// Bound to the layer's flag of the same name. The layer toggles it, as MouseMove does, to
        /// announce fresh current values, so only the change matters and not the value itself.
        /// </summary>
        public static readonly DependencyProperty DoneUpdatingCurrentValuesProperty =
            DependencyProperty.Register("DoneUpdatingCurrentValues", typeof(Boolean), typeof(CompLayerNullViewObject), new FrameworkPropertyMetadata(new PropertyChangedCallback(OnDoneUpdatingCurrentValuesChanged)));

        public Boolean DoneUpdatingCurrentValues
        {
            get { return (Boolean)GetValue(DoneUpdatingCurrentValuesProperty); }
            set { SetValue(DoneUpdatingCurrentValuesProperty, value); }
        }

        private static void OnDoneUpdatingCurrentValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerNullViewObject obj = (CompLayerNullViewObject)d;

            CompLayerNull cLayer = (CompLayerNull)obj.DataContext;

            // A parented layer always redraws, because its placement depends on the parent even
            // when its own update flags are None.
            bool doRedraw = (cLayer.HasParentLayer) ? true : false;

            // UpdatedCurrentValues is treated as a bit set, so the scale bit is tested on its own.
            if ((cLayer.UpdatedCurrentValues & CompLayerPropertyUpdateTypes.Scale) > 0)
            {
                // Scale values are stored as percentages. For example, 150 becomes 1.5 and 100
                // becomes 1.
                obj.NullScale.X = ((CompLayerPropertyPoint3D)cLayer.Properties[2]).CurrentXValue / 100;
                obj.NullScale.Y = ((CompLayerPropertyPoint3D)cLayer.Properties[2]).CurrentYValue / 100;
                obj.NullScale.Z = ((CompLayerPropertyPoint3D)cLayer.Properties[2]).CurrentZValue / 100;

                doRedraw = true;
            }

            if (!doRedraw)
            {
                // An unparented layer with nothing updated, or any unparented layer while the
                // Camera view is active, skips drawing entirely.
                if (cLayer.UpdatedCurrentValues == CompLayerPropertyUpdateTypes.None || obj.CurrentView == ViewportViews.Camera)
                {
                    return;
                }
            }
            // Key frame markers are redrawn only when the parent itself reports updated values.
            // redrawKeyframes still returns early for an unselected layer.
            if (cLayer.HasParentLayer && cLayer.ParentLayer.UpdatedCurrentValues > CompLayerPropertyUpdateTypes.None)
            {
                obj.redrawKeyframes();
            }
            obj.redraw();
        }


        public static readonly DependencyProperty PositionPointCacheProperty =
            DependencyProperty.Register("PositionPointCache", typeof(List<Point3DFrameCacheObject>), typeof(CompLayerNullViewObject), new FrameworkPropertyMetadata(new PropertyChangedCallback(OnPositionPointCacheChanged)));

        public List<Point3DFrameCacheObject> PositionPointCache
        {
            get { return (List<Point3DFrameCacheObject>)GetValue(PositionPointCacheProperty); }
            set { SetValue(PositionPointCacheProperty, value); }
        }

        /// <summary>
        /// A new frame cache means the position path changed, so only the path and markers are
        /// rebuilt, not the wireframe.
        /// </summary>
        private static void OnPositionPointCacheChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerNullViewObject obj = (CompLayerNullViewObject)d;
            obj.DrawSubRectangles();
        }

        public static readonly DependencyProperty IsLayerSelectedProperty =
            DependencyProperty.Register("IsLayerSelected", typeof(Boolean), typeof(CompLayerNullViewObject), new FrameworkPropertyMetadata(new PropertyChangedCallback(OnIsLayerSelectedChanged)));

        public Boolean IsLayerSelected
        {
            get { return (Boolean)GetValue(IsLayerSelectedProperty); }
            set { SetValue(IsLayerSelectedProperty, value); }
        }

        /// <summary>
        /// Selection changes the wireframe pen (2/Scale versus 1/Scale) and decides whether key
        /// frame drawings and sub-frame markers are drawn, so both redraws run.
        /// </summary>
        private static void OnIsLayerSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerNullViewObject obj = (CompLayerNullViewObject)d;
            obj.redrawKeyframes();
            obj.redraw();
        }

        /// <summary>
        /// Viewport zoom. Sizes divided by it keep a constant on-screen thickness; for example, at
        /// Scale 4 the unselected pen is 0.25 units wide.
        /// </summary>
        public double Scale = 1;
        public Point3D NullScale = new Point3D(1, 1, 1);
        /// <summary>
        /// While this is Camera, view changes skip the wireframe redraw, and unparented layers
        /// ignore value updates.
        /// </summary>
        public ViewportViews CurrentView = ViewportViews.Top;

        /// <summary>
        /// Copies the controller's current scale and view so the first draw matches the viewport
        /// before any change event arrives. The subscriptions last until the layer's Disposed event
        /// fires.
        /// </summary>
        public CompLayerNullViewObject()
        {
            InitializeComponent();
            Scale = LFSRecordController.ViewportScale;
            CurrentView = LFSRecordController.ViewportView;
            
            ServicesFactory.EventService.GetEvent<ViewportScaleChangedEvent>().Subscribe(ViewportScaleChangedHandler);
            ServicesFactory.EventService.GetEvent<ViewportViewChangedEvent>().Subscribe(ViewportViewChangedHandler);
        }

        /// <summary>
        /// Expects DataContext to be a CompLayerNull whose property at index 1 is the position and
        /// at index 2 the scale, both CompLayerPropertyPoint3D.
        /// </summary>
        public void CompLayerNullViewObject_Loaded(object sender, RoutedEventArgs e)
        {
            CompLayerNull layer = (CompLayerNull)this.DataContext;
            // Unsubscribing on layer dispose ties the event-service subscriptions to the layer's
            // lifetime rather than to this control's.
            layer.Disposed += new EventHandler(OnDataContextDispose);

            // Set initial desired scale
            NullScale.X = ((CompLayerPropertyPoint3D)layer.Properties[2]).CurrentXValue / 100;
            NullScale.Y = ((CompLayerPropertyPoint3D)layer.Properties[2]).CurrentYValue / 100;
            NullScale.Z = ((CompLayerPropertyPoint3D)layer.Properties[2]).CurrentZValue / 100;

            // Create bindings and stuffs
            Binding b = new Binding("DoneUpdatingCurrentValues");
            b.Source = layer;
            this.SetBinding(CompLayerNullViewObject.DoneUpdatingCurrentValuesProperty, b);

            b = new Binding("IsSelected");
            b.Source = layer;
            this.SetBinding(CompLayerNullViewObject.IsLayerSelectedProperty, b);

            // Each new Point3DFrameCache set on the position property fires
            // OnPositionPointCacheChanged, which redraws the path.
            b = new Binding("Point3DFrameCache");
            b.Source = (CompLayerPropertyPoint3D)layer.Properties[1];
            this.SetBinding(CompLayerNullViewObject.PositionPointCacheProperty, b);

            // Draw initial representation
            redraw();
        }

        private void OnDataContextDispose(object sender, EventArgs e)
        {
            ServicesFactory.EventService.GetEvent<ViewportScaleChangedEvent>().Unsubscribe(ViewportScaleChangedHandler);
            ServicesFactory.EventService.GetEvent<ViewportViewChangedEvent>().Unsubscribe(ViewportViewChangedHandler);
        }

        private void KeyFramesControl_Loaded(object sender, RoutedEventArgs e)
        {
            CompLayerNull layer = (CompLayerNull)this.DataContext;
            // Each position key frame becomes one generated container. Later loops reach its
            // CompLayerKeyFrameDrawing children through ContainerFromIndex using the key frame's
            // index.
            this.KeyFramesControl.ItemsSource = layer.Properties[1].KeyFrames;
        }

        private void ViewportScaleChangedHandler(double scale)
        {
            Scale = scale;
            CompLayerNull layer = (CompLayerNull)this.DataContext;
            // Every later step indexes Properties, so an empty list would throw there.
            if (layer.Properties.Count == 0)
            {
                // Null or not initialized parent, don't draw
                return;
            }
            redraw();
            updateKeyFrameDrawingScales();
            DrawSubRectangles();
        }

        /// <summary>
        /// The wireframe and path are skipped in the Camera view, but key frame drawings are told
        /// about every view change, including Camera.
        /// </summary>
        public void ViewportViewChangedHandler(ViewportViewChangedEventArgs e)
        {
            CurrentView = e.View;
            if (CurrentView != ViewportViews.Camera)
            {
                redraw();
                DrawSubRectangles();
            }

            CompLayerNull layer = (CompLayerNull)this.DataContext;
            for (int i = 0; i < layer.Properties[1].KeyFrames.Count; i++)
            {
                var children = VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(KeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));
                foreach (CompLayerKeyFrameDrawing child in children)
                {
                    child.ViewportViewChangedHandler(CurrentView);
                }
            }

        }

        /// <summary>
        /// Pushes the new scale into each key frame drawing and rescales the path stroke to
        /// 0.5/Scale.
        /// </summary>
        private void updateKeyFrameDrawingScales()
        {
            CompLayerNull layer = (CompLayerNull)this.DataContext;
            for (int i = 0; i < layer.Properties[1].KeyFrames.Count; i++)
            {
                var children = VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(KeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));
                foreach (CompLayerKeyFrameDrawing child in children)
                {
                    child.ViewportScaleChangedHandler(Scale);
                }
            }
            PositionPath.StrokeThickness = 0.5 / Scale;
        }

        /// <summary>
        /// Does nothing for an unselected layer. Otherwise it redraws every key frame drawing and
        /// resets the path stroke thickness.
        /// </summary>
        private void redrawKeyframes()
        {
            CompLayerNull layer = (CompLayerNull)this.DataContext;
            if (layer.IsSelected == false)
            {
                return;
            }

            for (int i = 0; i < layer.Properties[1].KeyFrames.Count; i++)
            {
                var children = VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(KeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));
                foreach (CompLayerKeyFrameDrawing child in children)
                {
                    child.redraw();
                }
            }

            PositionPath.StrokeThickness = 0.5 / Scale;
        }

        private void redraw()
        {
            CompLayerNull cLayer = (CompLayerNull)this.DataContext;

            // The mesh is built at the current frame with a 1/Scale scale vector, so the wireframe
            // keeps the same on-screen size at any zoom.
            CompLayerMeshBase topViewTransformedMesh = cLayer.CreateTransformedMesh(LFSRecordController.FrameIndex, new Vector3D(1 / Scale, 1 / Scale, 1 / Scale));

            GeometryGroup geometryGroup = new GeometryGroup();
            LineGeometry lineGeometry;
            // LineIndices holds endpoint pairs: entries i and i+1 index the two Points of one
            // segment, and only X and Y are used as the 2D projection.
            for (int i = 0; i < topViewTransformedMesh.NumLineIndices; i += 2)
            {
                lineGeometry = new LineGeometry(
                    new Point(topViewTransformedMesh.Points[topViewTransformedMesh.LineIndices[i]].X,
                              topViewTransformedMesh.Points[topViewTransformedMesh.LineIndices[i]].Y),
                    new Point(topViewTransformedMesh.Points[topViewTransformedMesh.LineIndices[i + 1]].X,
                              topViewTransformedMesh.Points[topViewTransformedMesh.LineIndices[i + 1]].Y)
                    );
                // Freezing makes each geometry immutable, so WPF can render it without change
                // tracking.
                lineGeometry.Freeze();
                geometryGroup.Children.Add(lineGeometry);
            }

            GeometryDrawing GD = new GeometryDrawing();
            GD.Geometry = geometryGroup;
            GD.Pen = new Pen(Brushes.Red, IsLayerSelected ? 2.0 / Scale : 1.0 / Scale);
            // A DrawingImage shows only its drawing's bounds. Translating by Bounds.Left/Top puts
            // the lines back at their own coordinates instead of at the canvas origin.
            this.MainObject.Source = new DrawingImage(GD);
            this.MainObject.Stretch = Stretch.None;
            this.MainObject.RenderTransform = new TranslateTransform(GD.Bounds.Left, GD.Bounds.Top);

            TransformGroup transformGroup = new TransformGroup();
            // The crosshair is first shrunk by 1/Scale to keep its screen size and then moved to
            // the mesh centre, so the scale is applied before the translation.
            transformGroup.Children.Add(new ScaleTransform(1 / Scale, 1 / Scale));
            transformGroup.Children.Add(new TranslateTransform(topViewTransformedMesh.CenterPoint.X, topViewTransformedMesh.CenterPoint.Y));
            this.PositionCrossHair.RenderTransform = transformGroup;

            // A parent's transform also moves this layer's path, so parented layers rebuild it on
            // every redraw.
            if (cLayer.HasParentLayer)
            {
                DrawSubRectangles();
            }
        }

        private void DrawSubRectangles()
        {
            CompLayerNull cLayer = (CompLayerNull)this.DataContext;

            // With no cached points there is nothing to draw, so both path images are cleared.
            if (PositionPointCache == null || PositionPointCache.Count == 0)
            {
                PositionSubFrameRectangles.Source = null;
                PositionPath.Data = null;
                return;
            }

            Boolean drawSubRectangles = true;
            if (cLayer.IsSelected == false)
            {
                drawSubRectangles = false;
            }

            // WPF matrices act on row vectors, so this applies the layer's parented transform
            // first and the viewport's view transform second.
            Matrix3D mat = Matrix3D.Multiply(cLayer.GetParentedTransformMatrixAtFrame(LFSRecordController.FrameIndex, false, true), LFSRecordController.ViewTransformMatrix);

            Point3D realPoint;
            GeometryGroup geometryGroup = new GeometryGroup();
            StreamGeometry sg = new StreamGeometry();
            StreamGeometryContext sgc = sg.Open();
            GeometryGroup rectangleGroup = new GeometryGroup();
            rectangleGroup.FillRule = FillRule.Nonzero;
            // Each marker is a horizontal segment of length 1.5/Scale stroked with a pen of the
            // same width, which gives a square. At Scale 2 it runs from x-0.375 to x+0.375 with a
            // 0.75-wide pen.
            double subFrameRectangleHalfWidth = 0.75 / Scale;
            for (int i = 0; i < PositionPointCache.Count; i++)
            {
                realPoint = mat.Transform(PositionPointCache[i].Value);

                if (drawSubRectangles)
                {
                    StreamGeometry rect = new StreamGeometry();
                    rect.FillRule = FillRule.EvenOdd;
                    using (StreamGeometryContext sgcrect = rect.Open())
                    {
                        sgcrect.BeginFigure(new Point(realPoint.X - subFrameRectangleHalfWidth, realPoint.Y), false, false);
                        sgcrect.LineTo(new Point(realPoint.X + subFrameRectangleHalfWidth, realPoint.Y), true, false);
                    }
                    rect.Freeze();

                    rectangleGroup.Children.Add(rect);
                }

                // The first point opens the single unfilled figure and each later point adds a
                // line segment to it. A one-point cache produces a figure with no segments.
                if (i == 0)
                {
                    sgc.BeginFigure(new Point(realPoint.X, realPoint.Y), false, false);
                }
                else
                {
                    sgc.LineTo(new Point(realPoint.X, realPoint.Y), true, false);
                }
            }
            // The context must be closed before the geometry is frozen and rendered.
            sgc.Close();

            if (drawSubRectangles)
            {
                GeometryDrawing GD2 = new GeometryDrawing();
                GD2.Geometry = rectangleGroup;
                GD2.Brush = System.Windows.Media.Brushes.Beige;
                GD2.Pen = new Pen(Brushes.White, subFrameRectangleHalfWidth * 2);
                GD2.Freeze();

                PositionSubFrameRectangles.Source = new DrawingImage(GD2);
                // The same bounds offset as in redraw puts the marker image at the markers' real
                // coordinates.
                PositionSubFrameRectangles.RenderTransform = new TranslateTransform(GD2.Bounds.Left, GD2.Bounds.Top);
            }
            else
            {
                PositionSubFrameRectangles.Source = null;
            }
            sg.Freeze();
            geometryGroup.Children.Add(sg);

            PositionPath.Data = sg;
        }

        private void Crosshair_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps ancestors from also acting on this click.
            e.Handled = true;

            CompLayerNull cLayer = (CompLayerNull)this.DataContext;
            CompLayerPropertyPoint3D CPP = (CompLayerPropertyPoint3D)cLayer.Properties[1];

            if (CPP.HasBoundProperty)
            {
                // can't move bound crosshair
                return;
            }

            // On an animated position, a key frame at the current frame becomes the drag target.
            // Otherwise only the layer is selected, and a key frame is created on the first actual
            // move.
            if (CPP.IsAnimated)
            {
                _hasUnderlyingKeyFrame = true;

                CustomPoint3DKeyFrame underlyingKeyFrame = (CustomPoint3DKeyFrame)CPP.GetKeyAtTime(LFSRecordController.FrameIndex);
                if (underlyingKeyFrame == null)
                {
                    // there is no key frame at the current time
                    _hasUnderlyingKeyFrame = false;
                    if (cLayer.IsSelected == false)
                    {
                        LFSRecordController.project.DeselectAll();
                        cLayer.IsSelected = true;
                    }
                }
                else
                {
                    // Clicking an unselected key frame clears the other selections unless Shift is
                    // held. Clicking an already selected one keeps the multi-selection so the drag
                    // moves every selected key.
                    if (underlyingKeyFrame.IsSelected == false && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                    {
                        LFSRecordController.project.DeselectAll();
                    }
                    underlyingKeyFrame.IsSelected = true;
                }
            }
            else
            {
                _hasUnderlyingKeyFrame = false;
                LFSRecordController.project.DeselectAll();
                cLayer.IsSelected = true;
            }

            // Capture and handlers go on the main window so the drag keeps receiving moves outside
            // this control. MouseUp detaches them again.
            Application.Current.MainWindow.CaptureMouse();
            Application.Current.MainWindow.MouseMove += new MouseEventHandler(Crosshair_MouseMove);
            Application.Current.MainWindow.MouseUp += new MouseButtonEventHandler(Crosshair_MouseUp);
            _prevPoint = e.GetPosition(null);

            // Hit testing stays off for the whole drag and is restored in MouseUp.
            this.IsHitTestVisible = false;

            _objectHasMoved = false;
            _objectMoveVec = new Vector3D();
        }

        private void Crosshair_MouseUp(object sender, MouseButtonEventArgs e)
        {
            CompLayerNull cLayer = (CompLayerNull)this.DataContext;
            CompLayerPropertyPoint3D CPP = (CompLayerPropertyPoint3D)cLayer.Properties[1];

            e.Handled = true;
            this.IsHitTestVisible = true;
            Application.Current.MainWindow.ReleaseMouseCapture();
            // Removing a new delegate works because delegates compare equal by target and method.
            Application.Current.MainWindow.MouseMove -= new MouseEventHandler(Crosshair_MouseMove);
            Application.Current.MainWindow.MouseUp -= new MouseButtonEventHandler(Crosshair_MouseUp);

            if (_objectHasMoved)
            {
                if (_hasUnderlyingKeyFrame)
                {
                    // Key frame drags submit one offset for the selected key frames, while static
                    // drags use KeyFrameIndex -1. Both pass the negated total so the action
                    // matches what was applied.
                    LFSRecordController.project.SubmitUserActionSelectedKeyFramePoint3DValueChange(new Vector3D(-_objectMoveVec.X, -_objectMoveVec.Y, -_objectMoveVec.Z));
                }
                else
                {
                    LFSRecordController.RecordUserAction(new Model.UserActions.UserActionKeyFramePoint3DValueChanged
                    {
                        LayerIndex = CPP.ParentLayer.LayerIndex,
                        PropertyIndex = CPP.PropertyIndex,
                        KeyFrameIndex = -1, //static property, no key index exists.
                        ValueOffset = new Vector3D(-_objectMoveVec.X, -_objectMoveVec.Y, -_objectMoveVec.Z),
                    });
                }

                // One undo level per completed drag, created after its user action is recorded.
                LFSRecordController.CreateUndoLevel();
            }
            _objectHasMoved = false;
        }

        private void Crosshair_MouseMove(object sender, MouseEventArgs e)
        {
            Point curPoint = e.GetPosition(null);
            // The delta is previous minus current. A move from (100,50) to (103,50) gives
            // (-3,0,0), and subtracting that at Scale 1 adds 3 to X.
            Vector3D objectMoveVec = new Vector3D(_prevPoint.X - curPoint.X, _prevPoint.Y - curPoint.Y, 0);
            _prevPoint = curPoint;

            // Zero moves are ignored so a click never creates a key frame or marks the drag as
            // moved.
            if (objectMoveVec.X == 0 && objectMoveVec.Y == 0)
            {
                return;
            }
            _objectHasMoved = true;

            CompLayerNull cLayer = (CompLayerNull)this.DataContext;

            // Translation is cleared before inverting, so only rotation and scale turn the screen
            // delta into the layer's local position axes.
            Matrix3D rotMat = Matrix3D.Multiply(cLayer.GetParentedTransformMatrixAtFrame(LFSRecordController.FrameIndex, false, true), LFSRecordController.ViewTransformMatrix);
            rotMat.OffsetX = 0;
            rotMat.OffsetY = 0;
            rotMat.OffsetZ = 0;
            rotMat.Invert();

            objectMoveVec = rotMat.Transform(objectMoveVec);

            _objectMoveVec = _objectMoveVec + objectMoveVec / Scale;

            CompLayerPropertyPoint3D CPP = (CompLayerPropertyPoint3D)cLayer.Properties[1];

            if ((_hasUnderlyingKeyFrame == false) && CPP.IsAnimated)
            {
                // create new key frame from here
                CustomPoint3DKeyFrame newKeyFrame = (CustomPoint3DKeyFrame)CPP.SetKeyAtCurrentTime(LFSRecordController.FrameIndex);
                if (newKeyFrame == null)
                {
                    // Failed to key frame, just return
                    return;
                }

                LFSRecordController.project.DeselectAll();
                newKeyFrame.IsSelected = true;

                _hasUnderlyingKeyFrame = true;
            }

            if (CPP.IsAnimated)
            {
                // Moves every selected key frame, which may include key frames beyond this
                // layer's.
                LFSRecordController.project.TranslateSelectedKeyFrames( objectMoveVec.X / Scale, objectMoveVec.Y / Scale, objectMoveVec.Z / Scale );
            }
            else
            {
                // A static position is edited directly, and OnCurrentValueChange is called after
                // all three axes are set.
                CPP.CurrentXValue -= objectMoveVec.X / Scale;
                CPP.CurrentYValue -= objectMoveVec.Y / Scale;
                CPP.CurrentZValue -= objectMoveVec.Z / Scale;

                CPP.OnCurrentValueChange();
            }

            if (!_hasUnderlyingKeyFrame)
            {
                // Only a static value changes the layer's current values here, so its transform
                // matrix is rebuilt directly.
                cLayer.SetCurrentTransformMatrix();
            }

            // Flagging Position and then toggling the done flag fires the change callback of every
            // view bound to this layer.
            cLayer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.Position;
            cLayer.DoneUpdatingCurrentValues = !cLayer.DoneUpdatingCurrentValues;
        }

        private void Crosshair_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CompLayerNull cLayer = (CompLayerNull)this.DataContext;
            CompLayerPropertyPoint3D CPP = (CompLayerPropertyPoint3D)cLayer.Properties[1];

            if (CPP.HasBoundProperty)
            {
                // can't move bound crosshair
                return;
            }

            // The menu opens only when a key frame sits at the current frame; otherwise the event
            // is left unhandled for others.
            CustomPoint3DKeyFrame underlyingKeyFrame = (CustomPoint3DKeyFrame)CPP.GetKeyAtTime(LFSRecordController.FrameIndex);
            if (underlyingKeyFrame != null)
            {
                e.Handled = true;

                Structures.KeyImageControl keyControl = new KeyImageControl();
                keyControl.DataContext = underlyingKeyFrame;
                keyControl.SetupContextMenu();
                keyControl.ContextMenu.IsOpen = true;
            }
        }
    }
}
