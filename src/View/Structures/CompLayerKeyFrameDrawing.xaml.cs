/*
 * Draws one 3D-point keyframe in a viewport as a canvas holding a key rectangle and two Bezier
 * handles with connector lines, and lets the user edit it with the mouse and a context menu. When
 * the control loads, six dependency properties are bound to the keyframe in DataContext, and each
 * change calls redraw. redraw projects the point through the parent layer's matrix and the view
 * matrix, moves the whole canvas there, and places the handles as offsets from that origin.
 * Dragging the key or a handle captures the main window's mouse, turns screen deltas into
 * layer-space changes, and on release records a user action and an undo level. The context menu is
 * built once and routes easing, interpolation and hold changes through one RelayCommand that
 * records only what changed and publishes CompLayerPropertyChangedEvent.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using LFSRecord2.Model;
using LFSRecord2.Model.UserActions;
using LFSRecord2.Events;

namespace LFSRecord2.View.Structures
{
    /// <summary>
    /// Interaction logic for CompLayerKeyFrameDrawing.xaml
    /// </summary>
    public partial class CompLayerKeyFrameDrawing : Canvas
    { 
        /// <summary>
        /// Loaded binds Position to the keyframe's Value, so every value change reaches
        /// OnPositionPropertyChanged and redraws the marker at the new projected point.
        /// </summary>
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register("Position", typeof(Point3D), typeof(CompLayerKeyFrameDrawing),
                        new FrameworkPropertyMetadata(OnPositionPropertyChanged));
        public Point3D Position
        {
            get { return (Point3D)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }
        /// <summary>
        /// Every geometric and interpolation property uses this same pattern: cast the owner and
        /// call redraw. redraw reads the keyframe from DataContext, so the property mostly acts as
        /// a change trigger.
        /// </summary>
        private static void OnPositionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerKeyFrameDrawing frame = (CompLayerKeyFrameDrawing)d;
            frame.redraw();
        }

        /// <summary>
        /// Treated by redraw as an offset from the keyframe point, because the canvas is already
        /// translated to the key. redraw reads this property, not the keyframe, to place the
        /// in-handle.
        /// </summary>
        public static readonly DependencyProperty BezierControlInProperty = DependencyProperty.Register("BezierControlIn", typeof(Point3D), typeof(CompLayerKeyFrameDrawing),
                new FrameworkPropertyMetadata(OnBezierControlInPropertyChanged));
        public Point3D BezierControlIn
        {
            get { return (Point3D)GetValue(BezierControlInProperty); }
            set { SetValue(BezierControlInProperty, value); }
        }
        private static void OnBezierControlInPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerKeyFrameDrawing frame = (CompLayerKeyFrameDrawing)d;
            frame.redraw();
        }

        /// <summary>
        /// Out-handle counterpart of BezierControlIn. It is placed and hidden by the same rules,
        /// except that Hold also hides it.
        /// </summary>
        public static readonly DependencyProperty BezierControlOutProperty = DependencyProperty.Register("BezierControlOut", typeof(Point3D), typeof(CompLayerKeyFrameDrawing),
                new FrameworkPropertyMetadata(OnBezierControlOutPropertyChanged));
        public Point3D BezierControlOut
        {
            get { return (Point3D)GetValue(BezierControlOutProperty); }
            set { SetValue(BezierControlOutProperty, value); }
        }
        private static void OnBezierControlOutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerKeyFrameDrawing frame = (CompLayerKeyFrameDrawing)d;
            frame.redraw();
        }

        /// <summary>
        /// Bound so that switching a side between Linear and Bezier redraws and shows or hides that
        /// side's handle and connector line.
        /// </summary>
        public static readonly DependencyProperty InterpolationTypeInProperty = DependencyProperty.Register("InterpolationTypeIn", typeof(KeyFrameInterpolationTypes), typeof(CompLayerKeyFrameDrawing),
                new FrameworkPropertyMetadata(OnInterpolationTypeInPropertyChanged));
        public KeyFrameInterpolationTypes InterpolationTypeIn
        {
            get { return (KeyFrameInterpolationTypes)GetValue(InterpolationTypeInProperty); }
            set { SetValue(InterpolationTypeInProperty, value); }
        }
        private static void OnInterpolationTypeInPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerKeyFrameDrawing frame = (CompLayerKeyFrameDrawing)d;
            frame.redraw();
        }
        public static readonly DependencyProperty InterpolationTypeOutProperty = DependencyProperty.Register("InterpolationTypeOut", typeof(KeyFrameInterpolationTypes), typeof(CompLayerKeyFrameDrawing),
                new FrameworkPropertyMetadata(OnInterpolationTypeOutPropertyChanged));
        public KeyFrameInterpolationTypes InterpolationTypeOut
        {
            get { return (KeyFrameInterpolationTypes)GetValue(InterpolationTypeOutProperty); }
            set { SetValue(InterpolationTypeOutProperty, value); }
        }
        private static void OnInterpolationTypeOutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerKeyFrameDrawing frame = (CompLayerKeyFrameDrawing)d;
            frame.redraw();
        }

        /// <summary>
        /// Unlike the other properties, KeyOptions is read directly: redraw checks AutoBezier on it
        /// and redrawBezierFills checks LockBezierHandles, so a change refreshes both.
        /// </summary>
        public static readonly DependencyProperty KeyOptionsProperty = DependencyProperty.Register("KeyOptions", typeof(CustomKeyFrameOptions), typeof(CompLayerKeyFrameDrawing),
                new FrameworkPropertyMetadata(OnKeyOptionsPropertyChanged));
        public CustomKeyFrameOptions KeyOptions
        {
            get { return (CustomKeyFrameOptions)GetValue(KeyOptionsProperty); }
            set { SetValue(KeyOptionsProperty, value); }
        }
        private static void OnKeyOptionsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CompLayerKeyFrameDrawing frame = (CompLayerKeyFrameDrawing)d;
            if (e.OldValue != e.NewValue)
            {
                // Both calls are needed because redraw never touches handle fills, and the locked
                // or unlocked fill depends only on these options.
                frame.redraw();
                frame.redrawBezierFills();
            }
        }

        /// <summary>
        /// Installed as the canvas RenderTransform, so redraw moves the key rectangle, handles and
        /// lines together by writing only X and Y. The children are therefore drawn relative to the
        /// keyframe.
        /// </summary>
        private TranslateTransform _positionTransform = new TranslateTransform();
        /// <summary>
        /// Viewport zoom factor. Shapes are scaled by 1/Scale to keep a constant on-screen size,
        /// and drag deltas are divided by it; for example, Scale 2 draws the rectangle at half size
        /// and turns a 4-pixel drag into 2 layer units.
        /// </summary>
        public double Scale = 1.0;
        public ViewportViews CurrentView = ViewportViews.Top;
     
        /// <summary>
        /// Copies the controller's current zoom and view so a newly created drawing matches the
        /// viewport's current zoom and view. The rectangle is rescaled only when Scale differs from
        /// 1, since at 1 the inverse scale changes nothing.
        /// </summary>
        public CompLayerKeyFrameDrawing()
        {
            Scale = LFSRecordController.ViewportScale;
            CurrentView = LFSRecordController.ViewportView;
            InitializeComponent();
            if (Scale != 1.0)
            {
                rescaleObjects();
            }
            // One shared transform instance is kept, so later redraws mutate it instead of
            // allocating a new one.
            this.RenderTransform = _positionTransform;
        }

        /// <summary>
        /// DataContext must be a CustomPoint3DKeyFrame or this cast throws. Each binding names the
        /// keyframe as its explicit Source.
        /// </summary>
        private void CompLayerKeyFrameDrawing_Loaded(object sender, RoutedEventArgs e)
        {
            CustomPoint3DKeyFrame tempMyKeyFrame = (CustomPoint3DKeyFrame)this.DataContext;

            Binding tempMyBinding = new Binding("Value");
            tempMyBinding.Source = tempMyKeyFrame;
            this.SetBinding(CompLayerKeyFrameDrawing.PositionProperty, tempMyBinding);

            tempMyBinding = new Binding("BezierControlIn");
            tempMyBinding.Source = tempMyKeyFrame;
            this.SetBinding(CompLayerKeyFrameDrawing.BezierControlInProperty, tempMyBinding);

            tempMyBinding = new Binding("BezierControlOut");
            tempMyBinding.Source = tempMyKeyFrame;
            this.SetBinding(CompLayerKeyFrameDrawing.BezierControlOutProperty, tempMyBinding);

            tempMyBinding = new Binding("InterpolationTypeIn");
            tempMyBinding.Source = tempMyKeyFrame;
            this.SetBinding(CompLayerKeyFrameDrawing.InterpolationTypeInProperty, tempMyBinding);

            tempMyBinding = new Binding("InterpolationTypeOut");
            tempMyBinding.Source = tempMyKeyFrame;
            this.SetBinding(CompLayerKeyFrameDrawing.InterpolationTypeOutProperty, tempMyBinding);
            
            tempMyBinding = new Binding("Options");
            tempMyBinding.Source = tempMyKeyFrame;
            this.SetBinding(CompLayerKeyFrameDrawing.KeyOptionsProperty, tempMyBinding);

            // Called explicitly because a property-changed callback fires only when the value
            // differs from the current one. If the bound Options equals the property's starting
            // value, OnKeyOptionsPropertyChanged never runs and the fills would stay as declared
            // in XAML.
            redrawBezierFills();
        }

        /// <summary>
        /// DataContext is cleared first. Clearing a binding resets the property and can fire its
        /// changed callback, and with DataContext already null redraw then returns at once instead
        /// of projecting a keyframe that is going away.
        /// </summary>
        private void CompLayerKeyFrameDrawing_Unloaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = null;
            BindingOperations.ClearBinding(this, CompLayerKeyFrameDrawing.PositionProperty);
            BindingOperations.ClearBinding(this, CompLayerKeyFrameDrawing.BezierControlInProperty);
            BindingOperations.ClearBinding(this, CompLayerKeyFrameDrawing.BezierControlOutProperty);
            BindingOperations.ClearBinding(this, CompLayerKeyFrameDrawing.InterpolationTypeInProperty);
            BindingOperations.ClearBinding(this, CompLayerKeyFrameDrawing.InterpolationTypeOutProperty);
            BindingOperations.ClearBinding(this, CompLayerKeyFrameDrawing.KeyOptionsProperty);
        }
        #region Scale and view handling
        /// <summary>
        /// The rectangle is rescaled here, while the handles' 1/Scale transforms and the line
        /// thickness are rebuilt inside redraw, so both calls are needed after a zoom change.
        /// </summary>
        public void ViewportScaleChangedHandler(double scale)
        {
            Scale = scale;
            rescaleObjects();
            redraw();
        }
        /// <summary>
        /// The view is stored either way, but no redraw happens when the new view is
        /// ViewportViews.Current.
        /// </summary>
        public void ViewportViewChangedHandler(ViewportViews newView)
        {
            CurrentView = newView;
            if (CurrentView != ViewportViews.Current)
            {
                redraw();
            }
        }
        #endregion

        #region redraw
        /// <summary>
        /// Public so owners can force a refresh. It does nothing without a DataContext, and
        /// otherwise recomputes the key position, handle visibility and placement, and connector
        /// lines from scratch on every call.
        /// </summary>
        public void redraw()
        {
            if (this.DataContext == null)
            {
                return;
            }

            CustomPoint3DKeyFrame dp = (CustomPoint3DKeyFrame)this.DataContext;

            // Matrix3D.Multiply(a, b) applies a first and then b, so the point goes through the
            // parent layer's matrix for the current FrameIndex and then into view space. The same
            // product is rebuilt in both drag handlers.
            Matrix3D tM = Matrix3D.Multiply(dp.ParentLayer.GetParentedTransformMatrixAtFrame(LFSRecordController.FrameIndex, false, true), LFSRecordController.ViewTransformMatrix);
            Point3D tPoint = tM.Transform(dp.Value);
            _positionTransform.X = tPoint.X;
            _positionTransform.Y = tPoint.Y;
            // An in-handle is hidden when that side is auto-Bezier or Linear. Hidden, unlike
            // Collapsed, keeps its layout slot.
            BezierHandleIn.Visibility = (((dp.Options & CustomKeyFrameOptions.AutoBezierIn) != 0) || (dp.InterpolationTypeIn == KeyFrameInterpolationTypes.Linear)) ? Visibility.Hidden : Visibility.Visible;
            // The out-handle has the extra Hold condition, so a holding key shows no outgoing
            // handle even when its out interpolation is Bezier.
            BezierHandleOut.Visibility = (((dp.Options & CustomKeyFrameOptions.AutoBezierOut) != 0) || (dp.InterpolationTypeOut == KeyFrameInterpolationTypes.Linear) || ((dp.Options & CustomKeyFrameOptions.Hold) != 0)) ? Visibility.Hidden : Visibility.Visible;

            // Zeroing the translation leaves only rotation and scale, so control offsets turn with
            // the view but are not moved. For example, with a matrix that only translates by
            // (100,50,0), an offset of (10,0,0) stays (10,0,0) and is drawn 10 units right of the
            // key.
            tM.OffsetX = 0.0;
            tM.OffsetY = 0.0;
            tM.OffsetZ = 0.0;
            Point3D tBIn = tM.Transform(this.BezierControlIn);
            Point3D tBOut = tM.Transform(this.BezierControlOut);

            // Any NaN component is replaced by 0, which draws that handle, and its line end, on
            // the key itself instead of passing NaN into the transforms.
            if (Double.IsNaN(tBIn.X)) tBIn.X = 0.0;
            if (Double.IsNaN(tBIn.Y)) tBIn.Y = 0.0;
            if (Double.IsNaN(tBIn.Z)) tBIn.Z = 0.0;
            if (Double.IsNaN(tBOut.X)) tBOut.X = 0.0;
            if (Double.IsNaN(tBOut.Y)) tBOut.Y = 0.0;
            if (Double.IsNaN(tBOut.Z)) tBOut.Z = 0.0;

            // The scale comes before the translation in the group, so the handle shape is shrunk
            // around its own origin and the offset itself is not divided by Scale.
            TransformGroup tempBezierHandleInT = new TransformGroup();
            tempBezierHandleInT.Children.Add(new ScaleTransform(1.0 / Scale, 1.0 / Scale));
            tempBezierHandleInT.Children.Add(new TranslateTransform(tBIn.X, tBIn.Y));
            BezierHandleIn.RenderTransform = tempBezierHandleInT;

            TransformGroup tempBezierHandleOutT = new TransformGroup();
            tempBezierHandleOutT.Children.Add(new ScaleTransform(1.0 / Scale, 1.0 / Scale));
            tempBezierHandleOutT.Children.Add(new TranslateTransform(tBOut.X, tBOut.Y));
            BezierHandleOut.RenderTransform = tempBezierHandleOutT;

            // This test uses the bound KeyOptions property, while the handle visibility above uses
            // dp.Options. With AutoBezier set, both connector lines are hidden whatever the
            // per-side flags say.
            if ((KeyOptions & CustomKeyFrameOptions.AutoBezier) == 0)
            {
                BezierInConnectorLine.Visibility = (((dp.Options & CustomKeyFrameOptions.AutoBezierIn) != 0) || (dp.InterpolationTypeIn == KeyFrameInterpolationTypes.Linear)) ? Visibility.Hidden : Visibility.Visible;
                // The stroke uses 1/Scale so the line stays about one unit thick on screen at any
                // zoom. Each line runs from the canvas origin, which is the key, to its handle
                // offset.
                BezierInConnectorLine.StrokeThickness = 1.0 / Scale;
                BezierInConnectorLine.X1 = 0.0;
                BezierInConnectorLine.Y1 = 0.0;
                BezierInConnectorLine.X2 = tBIn.X;
                BezierInConnectorLine.Y2 = tBIn.Y;

                BezierOutConnectorLine.Visibility = (((dp.Options & CustomKeyFrameOptions.AutoBezierOut) != 0) || (dp.InterpolationTypeOut == KeyFrameInterpolationTypes.Linear) || ((dp.Options & CustomKeyFrameOptions.Hold) != 0)) ? Visibility.Hidden : Visibility.Visible;
                BezierOutConnectorLine.StrokeThickness = 1.0 / Scale;
                BezierOutConnectorLine.X1 = 0.0;
                BezierOutConnectorLine.Y1 = 0.0;
                BezierOutConnectorLine.X2 = tBOut.X;
                BezierOutConnectorLine.Y2 = tBOut.Y;
            }
            else
            {
                BezierInConnectorLine.Visibility = Visibility.Hidden;
                BezierOutConnectorLine.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Locked handles are drawn hollow, with a transparent fill, and unlocked ones solid white.
        /// Any non-zero LockBezierHandles bit counts as locked.
        /// </summary>
        private void redrawBezierFills()
        {
            if ((this.KeyOptions & CustomKeyFrameOptions.LockBezierHandles) > 0)
            {
                BezierHandleIn.Fill = Brushes.Transparent;
                BezierHandleOut.Fill = Brushes.Transparent;
            }
            else
            {
                BezierHandleIn.Fill = Brushes.White;
                BezierHandleOut.Fill = Brushes.White;
            }
        }

        /// <summary>
        /// Only the key rectangle is scaled here; the handles get their scale inside redraw,
        /// together with their translation.
        /// </summary>
        private void rescaleObjects()
        {
            KeyRectangle.RenderTransform = new ScaleTransform(1.0 / Scale, 1.0 / Scale);
        }
        #endregion

        #region Dragging
        /// <summary>
        /// Last mouse position relative to the window, since GetPosition(null) is used. Key and
        /// handle drags share it, and each move computes previous minus current and then overwrites
        /// it.
        /// </summary>
        private Point _prevPoint;
        /// <summary>
        /// Marking the event handled stops it from bubbling to parent handlers. Mouse capture and
        /// the MouseUp and MouseMove handlers are attached to the main window, so drag events keep
        /// arriving after the pointer leaves the small rectangle.
        /// </summary>
        private void KeyRectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            this.IsHitTestVisible = false;
            CustomPoint3DKeyFrame dp = (CustomPoint3DKeyFrame)this.DataContext;
     
            Application.Current.MainWindow.CaptureMouse();
            Application.Current.MainWindow.MouseUp +=KeyFrame_MouseUp;
            Application.Current.MainWindow.MouseMove += KeyFrame_MouseMove;
            // A plain click on an unselected key makes it the only selection, and LeftShift adds
            // it to the selection instead. A LeftShift click on a selected key deselects it, but
            // the drag still moves whatever stays selected.
            if (!dp.IsSelected)
            {
                if (!Keyboard.IsKeyDown(Key.LeftShift)) LFSRecordController.project.DeselectAllKeyFrames();
                dp.IsSelected = true;
            }
            else if (Keyboard.IsKeyDown(Key.LeftShift))
            {
                dp.IsSelected = false;
            }
            // The drag state is reset on every press, so one drag never adds its total to the
            // previous one.
            _prevPoint = e.GetPosition(null);
            _objectHasMoved = false;
            _objectMoveVec = new Vector3D();
        }

        /// <summary>
        /// Set by either move handler once a non-zero delta occurs. It decides whether mouse-up
        /// records an undoable action, so a click with no motion leaves no undo entry.
        /// </summary>
        private bool _objectHasMoved = false;
        /// <summary>
        /// Running layer-space sum of every translation applied to the selected keyframes during
        /// the current key drag.
        /// </summary>
        private Vector3D _objectMoveVec;
        /// <summary>
        /// Detaches exactly the handlers that KeyRectangle_MouseLeftButtonDown attached and
        /// restores hit testing.
        /// </summary>
        private void KeyFrame_MouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            this.IsHitTestVisible = true;
            Application.Current.MainWindow.ReleaseMouseCapture();
            Application.Current.MainWindow.MouseMove -= KeyFrame_MouseMove;
            Application.Current.MainWindow.MouseUp -= KeyFrame_MouseUp;
            if (_objectHasMoved)
            {           
                // The accumulated total is negated before submission; for example, move deltas
                // (2,0,0) and (3,0,0) sum to (5,0,0) and are submitted as (-5,0,0). An undo level
                // is created only when the key actually moved.
                LFSRecordController.project.SubmitUserActionSelectedKeyFramePoint3DValueChange(new Vector3D(-_objectMoveVec.X, -_objectMoveVec.Y, -_objectMoveVec.Z));
                LFSRecordController.CreateUndoLevel();
            }
            _objectHasMoved = false;
        }

        /// <summary>
        /// Moves every selected keyframe live while the button is held, changing model values on
        /// each event rather than only at release.
        /// </summary>
        private void KeyFrame_MouseMove(object sender, MouseEventArgs e)
        {
            Point tCurPoint = e.GetPosition(null);

            Vector3D tVec = new Vector3D(_prevPoint.X - tCurPoint.X, _prevPoint.Y - tCurPoint.Y, 0.0);
            _prevPoint = tCurPoint;
            // A zero screen delta returns early, so _objectHasMoved stays false for jitter-free
            // clicks.
            if (tVec.X == 0.0 && tVec.Y == 0.0) return;
            // Transform from screen space to layer space then translate.
            CustomPoint3DKeyFrame dp = (CustomPoint3DKeyFrame)this.DataContext;

            // Same parent-layer and view product as redraw, but with its translation removed and
            // then inverted. This maps a screen-space delta back into layer space as a direction,
            // not a position.
            Matrix3D tM = Matrix3D.Multiply(dp.ParentLayer.GetParentedTransformMatrixAtFrame(LFSRecordController.FrameIndex, false, true), LFSRecordController.ViewTransformMatrix);
            tM.OffsetX = 0.0;
            tM.OffsetY = 0.0;
            tM.OffsetZ = 0.0;
            // Matrix3D.Invert throws InvalidOperationException when the matrix has no inverse, so
            // this step needs an invertible layer-and-view transform.
            tM.Invert();
            tVec = tM.Transform(tVec);
            _objectHasMoved = true;
            // With Scale 2 and an identity matrix, moving from (100,100) to (104,100) gives tVec
            // (-4,0,0), so each selected key shifts by (-2,0,0) and the same amount is added to
            // _objectMoveVec.
            _objectMoveVec += tVec / Scale;
            LFSRecordController.project.TranslateSelectedKeyFrames(tVec.X / Scale, tVec.Y / Scale, tVec.Z / Scale);
        }
        #endregion

        #region BezierHandleHandling
        /// <summary>
        /// Tells BezierHandle_MouseMove which handle is dragged: true for the in-handle, false for
        /// the out-handle.
        /// </summary>
        private bool _bezierHandleIn = false;
        /// <summary>
        /// Identical to the out-handle handler except for the flag. Both control points are
        /// snapshotted because a drag can change both, and the undo offsets are measured from these
        /// copies.
        /// </summary>
        private void BezierHandleIn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CustomPoint3DKeyFrame tTS = (CustomPoint3DKeyFrame)this.DataContext;
            e.Handled = true;
            this.IsHitTestVisible = false;
            _bezierHandleIn = true;
            _prevPoint = e.GetPosition(null);
            _objectHasMoved = false;
            _bInOrig = tTS.BezierControlIn;
            _bOutOrig = tTS.BezierControlOut;
            Application.Current.MainWindow.CaptureMouse();
            Application.Current.MainWindow.MouseMove += BezierHandle_MouseMove;
            Application.Current.MainWindow.MouseUp += BezierHandle_MouseUp;
        }
        private void BezierHandleOut_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CustomPoint3DKeyFrame tTS = (CustomPoint3DKeyFrame)this.DataContext;
            e.Handled = true;
            this.IsHitTestVisible = false;
            _bezierHandleIn = false;
            _prevPoint = e.GetPosition(null);
            _objectHasMoved = false;
            _bInOrig = tTS.BezierControlIn;
            _bOutOrig = tTS.BezierControlOut;
            Application.Current.MainWindow.CaptureMouse();
            Application.Current.MainWindow.MouseMove += BezierHandle_MouseMove;
            Application.Current.MainWindow.MouseUp += BezierHandle_MouseUp;
        }
        /// <summary>
        /// Records the change as offsets from the snapshots for both controls, since the undragged
        /// handle may have been rotated to mirror the dragged one.
        /// </summary>
        private void BezierHandle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            CustomPoint3DKeyFrame tTS = (CustomPoint3DKeyFrame)this.DataContext;
            e.Handled = true;
            this.IsHitTestVisible = true;
            Application.Current.MainWindow.ReleaseMouseCapture();
            Application.Current.MainWindow.MouseMove -= BezierHandle_MouseMove;
            Application.Current.MainWindow.MouseUp -= BezierHandle_MouseUp;
            if (_objectHasMoved)
            {
                LFSRecordController.RecordUserAction(new UserActionKeyFrameBezierChanged()
                {
                    LayerIndex = tTS.ParentLayer.LayerIndex,
                    PropertyIndex = tTS.ParentProperty.PropertyIndex,
                    KeyFrameIndex = tTS.KeyFrameIndex,
                    BezierControlInOffset = Point3D.Subtract(tTS.BezierControlIn, _bInOrig),
                    BezierControlOutOffset = Point3D.Subtract(tTS.BezierControlOut, _bOutOrig)
                });
                LFSRecordController.CreateUndoLevel();
            }
            _objectHasMoved = false;
        }
        /// <summary>
        /// Control values captured at handle press, used only to compute the offsets stored in
        /// UserActionKeyFrameBezierChanged.
        /// </summary>
        private Point3D _bInOrig;
        private Point3D _bOutOrig;
        /// <summary>
        /// Edits the handles in screen space and writes the results back to layer space. Unlike the
        /// key drag, the delta is divided by Scale before the matrix is applied, and the opposite
        /// handle is kept at a fixed angle unless Ctrl is held.
        /// </summary>
        private void BezierHandle_MouseMove(object sender, MouseEventArgs e)
        {
            e.Handled = true;
            Point tCurPoint = e.GetPosition(null);

            Vector3D tVec = new Vector3D(_prevPoint.X - tCurPoint.X, _prevPoint.Y - tCurPoint.Y, 0.0);   // Full delta
            _prevPoint = tCurPoint;
            if (tVec.X == 0.0 && tVec.Y == 0.0) return;
            // Transform from screen space to layer space then translate.
            _objectHasMoved = true;
            CustomPoint3DKeyFrame tTS = (CustomPoint3DKeyFrame)this.DataContext;
            Matrix3D tM = Matrix3D.Multiply(tTS.ParentLayer.GetParentedTransformMatrixAtFrame(LFSRecordController.FrameIndex, false, true), LFSRecordController.ViewTransformMatrix);   // Get transform matrix. 
            tM.OffsetX = 0.0;
            tM.OffsetY = 0.0;
            tM.OffsetZ = 0.0;
            // The translation-free matrix maps each handle into screen space, where the scaled
            // delta is subtracted from the dragged handle.
            tVec = tVec / Scale;    // Offset needed to transform from screen to layer space.
            Vector tInBz;
            Vector tOutBz;
            Point3D p;
            if (_bezierHandleIn)
            {
                p = tM.Transform(tTS.BezierControlIn);   // Bezier In as seen from the screen
                tInBz = new Vector(p.X, p.Y);

                // Screen length of the dragged handle before the move. When it is zero, pairing is
                // skipped, because the length ratio below would divide by zero and a zero vector
                // has no direction.
                double tref = tInBz.Length;
                p.X -= tVec.X;
                p.Y -= tVec.Y;
                p.Z -= tVec.Z;

                Point3D tO1 = tM.Transform(tTS.BezierControlOut);   // Bezier Out as seen from the screen
                tOutBz = new Vector(tO1.X, tO1.Y);

                // Inverted only after both handles have been read in screen space; from here tM
                // maps screen results back to layer space.
                tM.Invert();
                if (tref != 0.0 && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // For example, in at (10,0) and out at (-20,0) give an angle of π. If the
                    // in-handle moves to (5,0), the scale is 0.5 and the out length becomes 10.
                    // The unit in-direction (1,0) rotated by π gives an out-handle of (-10,0), so
                    // the handles stay opposite.
                    double initialAngle = Math.Atan2(tOutBz.Y, tOutBz.X) - Math.Atan2(tInBz.Y, tInBz.X); // Get the angle between Bezier control out and Bezier Control In.
                    tInBz = new Vector(p.X, p.Y);   // Get new Bezier In on the screen.
                    double scale = tInBz.Length / tref;   // calculate the length ratio between tInBz and Point.
                    // An out-handle of zero length stays at zero length instead of being scaled.
                    double newOutRefLen = (tOutBz.X != 0.0 || tOutBz.Y != 0.0) ? (tOutBz.Length * scale) : 0.0;
                    // Normalize runs only for a non-zero vector; a zero in-handle leaves tInBz at
                    // zero, so the rebuilt out-handle becomes (0,0) in X and Y.
                    if (tInBz.X != 0.0 || tInBz.Y != 0.0) tInBz.Normalize();
                    // A standard 2D rotation by initialAngle, scaled by the new length. The
                    // out-handle keeps its screen-space Z, since only X and Y are paired.
                    tO1 = new Point3D((newOutRefLen * ((tInBz.X * Math.Cos(initialAngle)) - (tInBz.Y * Math.Sin(initialAngle)))), (newOutRefLen * ((tInBz.X * Math.Sin(initialAngle)) + (tInBz.Y * Math.Cos(initialAngle)))), tO1.Z);
                    tTS.BezierControlOut = tM.Transform(tO1);
                }
                // The dragged handle is written after the paired one, and both values go through
                // the inverted matrix back into layer space.
                tTS.BezierControlIn = tM.Transform(p);
            }
            else
            {
                p = tM.Transform(tTS.BezierControlOut);   // Bezier Out as seen from the screen
                tOutBz = new Vector(p.X, p.Y);

                double tref = tOutBz.Length;
                p.X -= tVec.X;
                p.Y -= tVec.Y;
                p.Z -= tVec.Z;

                Point3D tI1 = tM.Transform(tTS.BezierControlIn);   // Bezier In as seen from the screen
                tInBz = new Vector(tI1.X, tI1.Y);

                tM.Invert();
                // Mirror of the in-handle branch with the roles swapped: the out-handle is dragged
                // and the in-handle follows at the original angle and the scaled length.
                if (tref != 0.0 && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    double initialAngle = Math.Atan2(tInBz.Y, tInBz.X) - Math.Atan2(tOutBz.Y, tOutBz.X); // Get the angle between Bezier control out and Bezier Control In.
                    tOutBz = new Vector(p.X, p.Y);   // Get new Bezier Out on the screen.
                    double scale = tOutBz.Length / tref;   // calculate the length ratio between tOutBz and Point.
                    double newInRefLen = (tInBz.X != 0.0 || tInBz.Y != 0.0) ? (tInBz.Length * scale) : 0.0;
                    if (tOutBz.X != 0.0 || tOutBz.Y != 0.0) tOutBz.Normalize();
                    tI1 = new Point3D((newInRefLen * ((tOutBz.X * Math.Cos(initialAngle)) - (tOutBz.Y * Math.Sin(initialAngle)))), (newInRefLen * ((tOutBz.X * Math.Sin(initialAngle)) + (tOutBz.Y * Math.Cos(initialAngle)))), tI1.Z);
                    tTS.BezierControlIn = tM.Transform(tI1);
                }
                tTS.BezierControlOut = tM.Transform(p);
            }
            // Dragging a locked handle unlocks it and records that as its own option-change
            // action. Since the flag is cleared here, this happens at most once per drag.
            // Subtraction equals clearing the bit because the bit is known to be set.
            if ((tTS.Options & CustomKeyFrameOptions.LockBezierHandles) != 0)
            {
                var tOldOptions = tTS.Options;
                tTS.Options -= CustomKeyFrameOptions.LockBezierHandles;
                LFSRecordController.RecordUserAction(new UserActionKeyFrameOptionChanged()
                {
                    LayerIndex = tTS.ParentLayer.LayerIndex,
                    PropertyIndex = tTS.ParentProperty.PropertyIndex,
                    KeyFrameIndex = tTS.KeyFrameIndex,
                    OldOptions = tOldOptions,
                    NewOptions = tTS.Options
                });
            }
            // Raises a change notification for "BezierControl" on the keyframe and publishes
            // CompLayerPropertyChangedEvent with this control as the sender, on every non-zero
            // move.
            tTS.OnPropertyChanged("BezierControl");
            ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(
                new CompLayerPropertyChangedEventArgs()
                {
                    Sender = this,
                    PropertyType = "BezierControl",
                    UpdateCurrentValues = true
                });
        }
        #endregion

        #region ContextMenu
        /// <summary>
        /// The context menu is built on the first right-click only and then reused, so its items
        /// and bindings are created once per control.
        /// </summary>
        private void KeyRectangle_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (KeyRectangle.ContextMenu != null) return;
            setupContextMenu();
        }
        /// <summary>
        /// Uses the base CustomKeyFrame type so Double and String keyframes also get a menu. Each
        /// check mark is a OneWay binding to a Has* property of the keyframe, and every option item
        /// shares KeyFrameOption_ClickedCommand with a KeyFramePropertyTypes parameter.
        /// </summary>
        private void setupContextMenu()
        {
            ContextMenu tCM = new ContextMenu();
            CustomKeyFrame tKeyFrame = (CustomKeyFrame)this.DataContext;

            MenuItem tMIEditValue = new MenuItem();
            tMIEditValue.Header = "Edit Value";
            tMIEditValue.Click += EditValueClicked;
            // String keyframes get a disabled Edit Value item.
            if (tKeyFrame.KeyFrameType == CustomKeyFrameTypes.String)
            {
                tMIEditValue.IsEnabled = false;
            }
            tCM.Items.Add(tMIEditValue);

            MenuItem tMIEase = new MenuItem();
            tMIEase.Header = "Easing";
            MenuItem tNoEaseMI = new MenuItem();
            tNoEaseMI.Name = "NoEase";
            tNoEaseMI.Header = "No Ease";
            Binding tNoEaseMIBinding = new Binding("HasNoEase");
            tNoEaseMIBinding.Mode = BindingMode.OneWay;
            tNoEaseMIBinding.Source = tKeyFrame;
            tNoEaseMI.SetBinding(MenuItem.IsCheckedProperty, tNoEaseMIBinding);
            tNoEaseMI.Command = KeyFrameOption_ClickedCommand;
            tNoEaseMI.CommandParameter = KeyFramePropertyTypes.NoEase;
            tMIEase.Items.Add(tNoEaseMI);

            MenuItem tEaseInMI = new MenuItem();
            tEaseInMI.Name = "EaseIn";
            tEaseInMI.Header = "Ease In";
            Binding tEaseInMIBinding = new Binding("HasEaseIn");
            tEaseInMIBinding.Mode = BindingMode.OneWay;
            tEaseInMIBinding.Source = tKeyFrame;
            tEaseInMI.SetBinding(MenuItem.IsCheckedProperty, tEaseInMIBinding);
            tEaseInMI.Command = KeyFrameOption_ClickedCommand;
            tEaseInMI.CommandParameter = KeyFramePropertyTypes.EaseIn;
            tMIEase.Items.Add(tEaseInMI);
            MenuItem tEaseOutMI = new MenuItem();
            tEaseOutMI.Name = "EaseOut";
            tEaseOutMI.Header = "Ease Out";
            Binding tEaseOutMIBinding = new Binding("HasEaseOut");
            tEaseOutMIBinding.Mode = BindingMode.OneWay;
            tEaseOutMIBinding.Source = tKeyFrame;
            tEaseOutMI.SetBinding(MenuItem.IsCheckedProperty, tEaseOutMIBinding);
            // BoolInvertConverter turns HasHoldValue into IsEnabled, so Ease Out is disabled while
            // the key holds; Ease In and No Ease stay enabled.
            Binding tEaseOutEnabledMIBinding = new Binding("HasHoldValue");
            tEaseOutEnabledMIBinding.Mode = BindingMode.OneWay;
            tEaseOutEnabledMIBinding.Converter = new LFSRecord2.View.Converters.BoolInvertConverter();
            tEaseOutEnabledMIBinding.Source = tKeyFrame;
            tEaseOutMI.SetBinding(MenuItem.IsEnabledProperty, tEaseOutEnabledMIBinding);
            tEaseOutMI.Command = KeyFrameOption_ClickedCommand;
            tEaseOutMI.CommandParameter = KeyFramePropertyTypes.EaseOut;
            tMIEase.Items.Add(tEaseOutMI);

            MenuItem tEaseInOut = new MenuItem();
            tEaseInOut.Name = "EaseInOut";
            tEaseInOut.Header = "Ease In&Out";
            Binding tEaseInOutMIBinding = new Binding("HasEaseInOut");
            tEaseInOutMIBinding.Mode = BindingMode.OneWay;
            tEaseInOutMIBinding.Source = tKeyFrame;
            tEaseInOut.SetBinding(MenuItem.IsCheckedProperty, tEaseInOutMIBinding);
            // Ease In&Out follows the same rule as Ease Out: it is disabled while hold is on.
            Binding tEaseInOutEnabledMIBinding = new Binding("HasHoldValue");
            tEaseInOutEnabledMIBinding.Mode = BindingMode.OneWay;

            tEaseInOutEnabledMIBinding.Converter = new LFSRecord2.View.Converters.BoolInvertConverter();
            tEaseInOutEnabledMIBinding.Source = tKeyFrame;
            tEaseInOut.SetBinding(MenuItem.IsEnabledProperty, tEaseInOutEnabledMIBinding);
            tEaseInOut.Command = KeyFrameOption_ClickedCommand;
            tEaseInOut.CommandParameter = KeyFramePropertyTypes.EaseInOut;
            tMIEase.Items.Add(tEaseInOut);

            tCM.Items.Add(tMIEase);

            // The Interpolation submenu appears only for Point3D keyframes. It reuses the easing
            // variables for its items.
            if (tKeyFrame.KeyFrameType == CustomKeyFrameTypes.Point3D)
            {
                tMIEase = new MenuItem();
                tMIEase.Header = "Interpolation";
                tNoEaseMI = new MenuItem();
                tNoEaseMI.Header = "Linear:Linear";
                tNoEaseMI.Name = "LinearLinear";
                tNoEaseMIBinding = new Binding("HasLinearLinear");
                tNoEaseMIBinding.Mode = BindingMode.OneWay;
                tNoEaseMIBinding.Source = tKeyFrame;
                tNoEaseMI.SetBinding(MenuItem.IsCheckedProperty, tNoEaseMIBinding);
                tNoEaseMI.Command = KeyFrameOption_ClickedCommand;
                tNoEaseMI.CommandParameter = KeyFramePropertyTypes.InterpolationLinearLinear;
                tMIEase.Items.Add(tNoEaseMI);

                tNoEaseMI = new MenuItem();
                tNoEaseMI.Header = "Linear:Bezier";
                tNoEaseMI.Name = "LinearBezier";
                tNoEaseMIBinding = new Binding("HasLinearBezier");
                tNoEaseMIBinding.Mode = BindingMode.OneWay;
                tNoEaseMIBinding.Source = tKeyFrame;
                tNoEaseMI.SetBinding(MenuItem.IsCheckedProperty, tNoEaseMIBinding);
                tNoEaseMI.Command = KeyFrameOption_ClickedCommand;
                tNoEaseMI.CommandParameter = KeyFramePropertyTypes.InterpolationLinearBezier;
                tMIEase.Items.Add(tNoEaseMI);


                tNoEaseMI = new MenuItem();
                tNoEaseMI.Header = "Bezier:Linear";
                tNoEaseMI.Name = "BezierLinear";
                tNoEaseMIBinding = new Binding("HasBezierLinear");
                tNoEaseMIBinding.Mode = BindingMode.OneWay;
                tNoEaseMIBinding.Source = tKeyFrame;
                tNoEaseMI.SetBinding(MenuItem.IsCheckedProperty, tNoEaseMIBinding);
                tNoEaseMI.Command = KeyFrameOption_ClickedCommand;
                tNoEaseMI.CommandParameter = KeyFramePropertyTypes.InterpolationBezierLinear;
                tMIEase.Items.Add(tNoEaseMI);

                tNoEaseMI = new MenuItem();
                tNoEaseMI.Header = "Bezier:Bezier";
                tNoEaseMI.Name = "BezierBezier";
                tNoEaseMIBinding = new Binding("HasBezierBezier");
                tNoEaseMIBinding.Mode = BindingMode.OneWay;
                tNoEaseMIBinding.Source = tKeyFrame;
                tNoEaseMI.SetBinding(MenuItem.IsCheckedProperty, tNoEaseMIBinding);
                tNoEaseMI.Command = KeyFrameOption_ClickedCommand;
                tNoEaseMI.CommandParameter = KeyFramePropertyTypes.InterpolationBezierBezier;
                tMIEase.Items.Add(tNoEaseMI);

                tMIEase.Items.Add(new Separator());

                // Auto Bezier is greyed out by KeyFrameProperty_ClickedCommandCanExecute while the
                // key is Linear:Linear.
                tNoEaseMI = new MenuItem();
                tNoEaseMI.Header = "Auto Bezier";
                tNoEaseMI.Name = "AutoBezier";
                tNoEaseMIBinding = new Binding("HasAutoBezier");
                tNoEaseMIBinding.Mode = BindingMode.OneWay;
                tNoEaseMIBinding.Source = tKeyFrame;
                tNoEaseMI.SetBinding(MenuItem.IsCheckedProperty, tNoEaseMIBinding);
                tNoEaseMI.Command = KeyFrameOption_ClickedCommand;
                tNoEaseMI.CommandParameter = KeyFramePropertyTypes.AutoBezier;
                
                tMIEase.Items.Add(tNoEaseMI);

                tCM.Items.Add(tMIEase);
            }

            tCM.Items.Add(new Separator());

            MenuItem tMIHoldValue = new MenuItem();
            tMIHoldValue.Header = "Toggle Hold";
            tMIHoldValue.Name = "ToggleHold";
            Binding tMIHoldValueBinding = new Binding("HasHoldValue");
            tMIHoldValueBinding.Mode = BindingMode.OneWay;
            tMIHoldValueBinding.Source = tKeyFrame;
            tMIHoldValue.SetBinding(MenuItem.IsCheckedProperty, tMIHoldValueBinding);
            tMIHoldValue.Command = KeyFrameOption_ClickedCommand;
            tMIHoldValue.CommandParameter = KeyFramePropertyTypes.Hold;
            tCM.Items.Add(tMIHoldValue);
        
            // Assigning the menu also marks it as built, which KeyRectangle_MouseRightButtonDown
            // checks before building again.
            KeyRectangle.ContextMenu = tCM;
        }

        /// <summary>
        /// The Double branch lets the dialog edit the keyframe directly, so a cancel must restore
        /// the old value. The Point3D branch edits a detached copy, so a cancel needs no restore.
        /// </summary>
        private void EditValueClicked(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            CustomKeyFrame tKeyFrame = (CustomKeyFrame)this.DataContext;
            if (tKeyFrame.KeyFrameType == CustomKeyFrameTypes.Double)
            {
                double tOldValue = ((CustomDoubleKeyFrame)tKeyFrame).Value;
                View.Dialogs.EditDoubleValueDialogBox tED = new View.Dialogs.EditDoubleValueDialogBox();
                tED.DataContext = tKeyFrame;
                tED.Owner = Application.Current.MainWindow;
                tED.ShowDialog();
                if (tED.DialogResult == true)
                {
                    ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(
                        new CompLayerPropertyChangedEventArgs()
                        {
                            Sender = this,
                            PropertyType = "Value",
                            UpdateCurrentValues = true
                        });

                    // The event is published on OK even when the value is unchanged. An action and
                    // undo level are recorded only on a real change; for example, from 3 to 5 the
                    // ValueOffset is 2.
                    if (tOldValue != ((CustomDoubleKeyFrame)tKeyFrame).Value)
                    {
                        LFSRecordController.RecordUserAction(new UserActionKeyFrameDoubleValueChanged()
                        {
                            LayerIndex = tKeyFrame.ParentLayer.LayerIndex,
                            PropertyIndex = tKeyFrame.ParentProperty.PropertyIndex,
                            KeyFrameIndex = tKeyFrame.KeyFrameIndex,
                            ValueOffset = ((CustomDoubleKeyFrame)tKeyFrame).Value - tOldValue
                        });
                        LFSRecordController.CreateUndoLevel();
                    }
                }
                else
                {
                    ((CustomDoubleKeyFrame)tKeyFrame).Value = tOldValue;
                }
            }
            else if (tKeyFrame.KeyFrameType != CustomKeyFrameTypes.String)
            {
                // Every type other than Double and String reaches this branch and is cast to
                // CustomPoint3DKeyFrame.
                LFSRecord2.Structures.EditPoint3DDataTemplate tData = new LFSRecord2.Structures.EditPoint3DDataTemplate();
                tData.xValue = ((CustomPoint3DKeyFrame)tKeyFrame).xValue;
                tData.yValue = ((CustomPoint3DKeyFrame)tKeyFrame).yValue;
                tData.zValue = ((CustomPoint3DKeyFrame)tKeyFrame).zValue;

                View.Dialogs.EditPoint3DValueDialogBox tED = new View.Dialogs.EditPoint3DValueDialogBox();
                tED.DataContext = tData;
                tED.Owner = Application.Current.MainWindow;
                tED.ShowDialog();
                if (tED.DialogResult == true)
                {
                    if (((CustomPoint3DKeyFrame)tKeyFrame).Value.X != tData.xValue ||
                        ((CustomPoint3DKeyFrame)tKeyFrame).Value.Y != tData.yValue || 
                        ((CustomPoint3DKeyFrame)tKeyFrame).Value.Z != tData.zValue)
                    {
                        // The offset is computed from the value still in the keyframe, so the
                        // action must be recorded before the new Point3D is assigned. Swapping the
                        // two steps would record a zero offset.
                        LFSRecordController.RecordUserAction(new UserActionKeyFramePoint3DValueChanged()
                        {
                            LayerIndex = tKeyFrame.ParentLayer.LayerIndex,
                            PropertyIndex = tKeyFrame.ParentProperty.PropertyIndex,
                            KeyFrameIndex = tKeyFrame.KeyFrameIndex,
                            ValueOffset = new Vector3D(tData.xValue - ((CustomPoint3DKeyFrame)tKeyFrame).Value.X, tData.yValue - ((CustomPoint3DKeyFrame)tKeyFrame).Value.Y, tData.zValue - ((CustomPoint3DKeyFrame)tKeyFrame).Value.Z)
                        });
                        ((CustomPoint3DKeyFrame)tKeyFrame).Value = new Point3D(tData.xValue, tData.yValue, tData.zValue);
                        LFSRecordController.CreateUndoLevel();
                    }
                    // This notification and the event run after every OK, changed or not.
                    tKeyFrame.OnPropertyChanged("ReCacheDummyWithAutoBezierCore");
                    ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(
                        new CompLayerPropertyChangedEventArgs()
                        {
                            Sender = this,
                            PropertyType = "Value",
                            UpdateCurrentValues = true
                        });
                }
            }
        }
       
        /// <summary>
        /// Created lazily on first access and cached, so all menu items share one command instance.
        /// </summary>
        private RelayCommand _keyFrameOption_ClickedCommand;
        public ICommand KeyFrameOption_ClickedCommand
        {
            get
            {
                if (_keyFrameOption_ClickedCommand == null)
                {
                    _keyFrameOption_ClickedCommand = new RelayCommand(
                        param => this.KeyFrameProperty_ClickedCommandExecute(param),
                        param => this.KeyFrameProperty_ClickedCommandCanExecute(param));
                }

                return _keyFrameOption_ClickedCommand;
            }
        }

        /// <summary>
        /// A null parameter is always allowed. Only AutoBezier is ever refused, and only while the
        /// key is Linear:Linear.
        /// </summary>
        private bool KeyFrameProperty_ClickedCommandCanExecute(object param)
        {
            if (param == null) return true;

            CustomKeyFrame tKeyFrame = (CustomKeyFrame)this.DataContext;
            KeyFramePropertyTypes tPropertyType = (KeyFramePropertyTypes)param;
            if (tPropertyType == KeyFramePropertyTypes.AutoBezier)
            {
                if (!tKeyFrame.HasLinearLinear) return true;
                else return false;
            }
            return true;
        }

        /// <summary>
        /// Snapshots options, interpolation and ease values, applies the change, then records one
        /// user action per category that actually changed. CreateUndoLevel and the event run every
        /// time, even when picking an already-checked item changed nothing.
        /// </summary>
        private void KeyFrameProperty_ClickedCommandExecute(object optionType)
        {
            CustomKeyFrame tKeyFrame = (CustomKeyFrame)this.DataContext;
            KeyFramePropertyTypes tPropertyType = (KeyFramePropertyTypes)optionType;

            CustomKeyFrameOptions tOldFrameOptions = tKeyFrame.Options;
            KeyFrameInterpolationTypes tOldInInterpol = tKeyFrame.InterpolationTypeIn;
            KeyFrameInterpolationTypes tOldOutInterpol = tKeyFrame.InterpolationTypeOut;

            double tEaseIn = tKeyFrame.EaseInValue;
            double tEaseOut = tKeyFrame.EaseOutValue;

            switch (tPropertyType)
            {
                case KeyFramePropertyTypes.NoEase:
                    // The easing items set absolute ease values, so choosing one replaces both
                    // ease values rather than toggling them.
                    tKeyFrame.EaseInValue = CustomDoubleEase.NoEase;
                    tKeyFrame.EaseOutValue = CustomDoubleEase.NoEase;
                    break;
                case KeyFramePropertyTypes.EaseIn:
                    tKeyFrame.EaseInValue = CustomDoubleEase.DefaultInValue;
                    tKeyFrame.EaseOutValue = CustomDoubleEase.NoEase;
                    break;
                case KeyFramePropertyTypes.EaseOut:
                    tKeyFrame.EaseInValue = CustomDoubleEase.NoEase;
                    tKeyFrame.EaseOutValue = CustomDoubleEase.DefaultOutValue;
                    break;
                case KeyFramePropertyTypes.EaseInOut:
                    tKeyFrame.EaseInValue = CustomDoubleEase.DefaultInValue;
                    tKeyFrame.EaseOutValue = CustomDoubleEase.DefaultOutValue;
                    break;
                case KeyFramePropertyTypes.InterpolationLinearLinear:
                    tKeyFrame.InterpolationTypeIn = tKeyFrame.InterpolationTypeOut = KeyFrameInterpolationTypes.Linear;
                    break;
                case KeyFramePropertyTypes.InterpolationLinearBezier:
                    tKeyFrame.InterpolationTypeIn = KeyFrameInterpolationTypes.Linear;
                    tKeyFrame.InterpolationTypeOut = KeyFrameInterpolationTypes.Bezier;
                    break;
                case KeyFramePropertyTypes.InterpolationBezierLinear:
                    tKeyFrame.InterpolationTypeIn = KeyFrameInterpolationTypes.Bezier;
                    tKeyFrame.InterpolationTypeOut = KeyFrameInterpolationTypes.Linear;
                    break;
                case KeyFramePropertyTypes.InterpolationBezierBezier:
                    tKeyFrame.InterpolationTypeIn = tKeyFrame.InterpolationTypeOut = KeyFrameInterpolationTypes.Bezier;
                    break;
                case KeyFramePropertyTypes.AutoBezier:
                    // XOR toggles the bit. For example, with Hold already set, choosing Toggle
                    // Hold clears it and records the old and new options.
                    tKeyFrame.Options ^= CustomKeyFrameOptions.AutoBezier;
                    break;
                case KeyFramePropertyTypes.Hold:
                    tKeyFrame.Options ^= CustomKeyFrameOptions.Hold;
                    break;
                default:
                    break;
            }
            if (tKeyFrame.Options != tOldFrameOptions)
            {
                LFSRecordController.RecordUserAction(new UserActionKeyFrameOptionChanged()
                {
                    LayerIndex = tKeyFrame.ParentLayer.LayerIndex,
                    PropertyIndex = tKeyFrame.ParentProperty.PropertyIndex,
                    KeyFrameIndex = tKeyFrame.KeyFrameIndex,
                    OldOptions = tOldFrameOptions,
                    NewOptions = tKeyFrame.Options
                });
            }
            if (tKeyFrame.EaseInValue != tEaseIn || tKeyFrame.EaseOutValue != tEaseOut)
            {
                LFSRecordController.RecordUserAction(new UserActionKeyFrameEaseChanged()
                {
                    LayerIndex = tKeyFrame.ParentLayer.LayerIndex,
                    PropertyIndex = tKeyFrame.ParentProperty.PropertyIndex,
                    KeyFrameIndex = tKeyFrame.KeyFrameIndex,
                    OldEaseIn = tEaseIn,
                    NewEaseIn = tKeyFrame.EaseInValue,
                    OldEaseOut = tEaseOut,
                    NewEaseOut = tKeyFrame.EaseOutValue
                });
            }
            if (tKeyFrame.InterpolationTypeIn != tOldInInterpol || tKeyFrame.InterpolationTypeOut != tOldOutInterpol)
            {
                LFSRecordController.RecordUserAction(new UserActionKeyFrameInterpolationChanged()
                {
                    LayerIndex = tKeyFrame.ParentLayer.LayerIndex,
                    PropertyIndex = tKeyFrame.ParentProperty.PropertyIndex,
                    KeyFrameIndex = tKeyFrame.KeyFrameIndex,
                    OldIntIn = tOldInInterpol,
                    NewIntIn = tKeyFrame.InterpolationTypeIn,
                    OldIntOut = tOldOutInterpol,
                    NewIntOut = tKeyFrame.InterpolationTypeOut
                });
            }
            LFSRecordController.CreateUndoLevel();
            ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(
                new CompLayerPropertyChangedEventArgs()
            {
                Sender = this,
                PropertyType = "KeyFrameOptions",
                UpdateCurrentValues = true
            });
        }
        #endregion
    }
}
