/*
 * Draws one 3D point keyframe in a 2D viewport, with its bezier in and out handles and connector
 * lines, and lets the user drag the key or its handles with the mouse. Seven dependency properties
 * are bound to the keyframe in DataContext when the control loads and cleared when it unloads, and
 * their change callbacks call redraw. redraw projects the key through the parent layer's transform
 * at the current frame and the view matrix. Mouse-down handlers capture the mouse on the main
 * window and attach move and up handlers there; the move handlers map screen deltas back through
 * the inverted rotation-only matrix, and the up handlers detach, record a user action and create
 * an undo level. A context menu, built on the first right-click, sends ease, interpolation,
 * auto-bezier and hold choices through one relay command, which records each changed aspect
 * separately.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using LFSRecord2.Events;
using LFSRecord2.Model;
using LFSRecord2.Model.UserActions;
using LFSRecord2.Structures;
using LFSRecord2.View.Converters;
using LFSRecord2.View.Dialogs;
using Point = System.Windows.Point;

namespace LFSRecord2.View.ViewportStructures
{
	/// <summary>
	/// Viewport drawing of a 3D point keyframe with its bezier handles.
	/// </summary>
	public partial class CompLayerKeyFrameDrawing
	{
		/// <summary>
		/// Set by the move handlers on the first nonzero mouse delta and reset on mouse-up; it
		/// decides whether a press records an undo action, so a click without movement records
		/// nothing.
		/// </summary>
		private bool _objectHasMoved;
		/// <summary>
		/// Running sum of the key drag deltas, already mapped into layer axes and divided by Scale;
		/// on mouse-up its negation is submitted as a single value change.
		/// </summary>
		private Vector3D _objectMoveVec;
		/// <summary>
		/// Last mouse position relative to the window root (GetPosition(null)); each move computes
		/// previous minus current, so a delta points opposite to the mouse motion.
		/// </summary>
		private Point _prevPoint;

		/// <summary>
		/// True while the in handle is dragged and false for the out handle; set by the two handle
		/// mouse-down handlers and read by BezierHandle_MouseMove.
		/// </summary>
		private bool _bezierHandleIn;
		/// <summary>
		/// Both controls are captured at handle mouse-down because auto tangents can change the
		/// handle that is not being dragged; mouse-up records each one's difference from these
		/// values.
		/// </summary>
		private Point3D _bInOrig; // used for undo/redo
		private Point3D _bOutOrig; // used for undo/redo

		/// <summary>
		/// The control's single RenderTransform; redraw moves the whole drawing by writing X and Y
		/// here instead of replacing the transform.
		/// </summary>
		private readonly TranslateTransform _positionTransform = new TranslateTransform();

		/// <summary>
		/// Viewport zoom factor. Shapes get a 1/Scale transform, and mouse deltas are divided by it
		/// to give model units: at Scale 2, a 10 pixel drag moves 5 units.
		/// </summary>
		public double Scale = 1; // Current scale of viewport.
		public ViewportViews CurrentView = ViewportViews.Top; // Current view of viewport.

		#region Dependency properties

		public Point3D Position
		{
			get { return (Point3D)GetValue(PositionProperty); }
			set { SetValue(PositionProperty, value); }
		}
		/// <summary>
		/// Each dependency property here registers a change callback that calls redraw, so a
		/// binding update from the keyframe repositions the drawing without any other call.
		/// </summary>
		public static readonly DependencyProperty PositionProperty =
			DependencyProperty.Register("Position", typeof(Point3D), typeof(CompLayerKeyFrameDrawing), new FrameworkPropertyMetadata(OnPositionPropertyChanged));
		private static void OnPositionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((CompLayerKeyFrameDrawing)d).redraw();
		}

		public Point3D BezierControlIn
		{
			get { return (Point3D)GetValue(BezierControlInProperty); }
			set { SetValue(BezierControlInProperty, value); }
		}
		public static readonly DependencyProperty BezierControlInProperty =
		   DependencyProperty.Register("BezierControlIn", typeof(Point3D), typeof(CompLayerKeyFrameDrawing), new FrameworkPropertyMetadata(OnBezierControlInPropertyChanged));
		private static void OnBezierControlInPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((CompLayerKeyFrameDrawing)d).redraw();
		}

		public Point3D BezierControlOut
		{
			get { return (Point3D)GetValue(BezierControlOutProperty); }
			set { SetValue(BezierControlOutProperty, value); }
		}
		public static readonly DependencyProperty BezierControlOutProperty =
		   DependencyProperty.Register("BezierControlOut", typeof(Point3D), typeof(CompLayerKeyFrameDrawing), new FrameworkPropertyMetadata(OnBezierControlOutPropertyChanged));
		private static void OnBezierControlOutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((CompLayerKeyFrameDrawing)d).redraw();
		}

		public KeyFrameInterpolationTypes InterpolationTypeIn
		{
			get { return (KeyFrameInterpolationTypes)GetValue(InterpolationTypeInProperty); }
			set { SetValue(InterpolationTypeInProperty, value); }
		}
		public static readonly DependencyProperty InterpolationTypeInProperty =
		   DependencyProperty.Register("InterpolationTypeIn", typeof(KeyFrameInterpolationTypes), typeof(CompLayerKeyFrameDrawing), new FrameworkPropertyMetadata(OnInterpolationTypeInPropertyChanged));
		private static void OnInterpolationTypeInPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((CompLayerKeyFrameDrawing)d).redraw();
		}

		public KeyFrameInterpolationTypes InterpolationTypeOut
		{
			get { return (KeyFrameInterpolationTypes)GetValue(InterpolationTypeOutProperty); }
			set { SetValue(InterpolationTypeOutProperty, value); }
		}
		public static readonly DependencyProperty InterpolationTypeOutProperty =
		   DependencyProperty.Register("InterpolationTypeOut", typeof(KeyFrameInterpolationTypes), typeof(CompLayerKeyFrameDrawing), new FrameworkPropertyMetadata(OnInterpolationTypeOutPropertyChanged));
		private static void OnInterpolationTypeOutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((CompLayerKeyFrameDrawing)d).redraw();
		}

		public CustomKeyFrameOptions KeyOptions
		{
			get { return (CustomKeyFrameOptions)GetValue(KeyOptionsProperty); }
			set { SetValue(KeyOptionsProperty, value); }
		}
		public static readonly DependencyProperty KeyOptionsProperty =
		   DependencyProperty.Register("KeyOptions", typeof(CustomKeyFrameOptions), typeof(CompLayerKeyFrameDrawing), new FrameworkPropertyMetadata(OnKeyOptionsPropertyChanged));
		private static void OnKeyOptionsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// Besides the redraw, an options change refreshes the handle fills, because the fill
			// depends on the Hold flag.
			if (e.OldValue != e.NewValue)
			{
				((CompLayerKeyFrameDrawing)d).redraw();
				((CompLayerKeyFrameDrawing)d).redrawBezierFills();
			}
		}

		public bool IsSelected
		{
			get { return (bool)GetValue(IsSelectedProperty); }
			set { SetValue(IsSelectedProperty, value); }
		}
		public static readonly DependencyProperty IsSelectedProperty =
		   DependencyProperty.Register("IsSelected", typeof(bool), typeof(CompLayerKeyFrameDrawing), new FrameworkPropertyMetadata(OnIsSelectedPropertyChanged));
		private static void OnIsSelectedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((CompLayerKeyFrameDrawing)d).redraw();
		}

		#endregion

		#region Constructor

		/// <summary>
		/// Constructor.
		/// </summary>
		public CompLayerKeyFrameDrawing()
		{
			// Scale and view are read from the controller so a drawing created while zoomed starts
			// at the current zoom; rescaleObjects runs after InitializeComponent because it uses
			// KeyRectangle.
			Scale = LfsRecordController.ViewportScale;
			CurrentView = LfsRecordController.ViewportView;

			InitializeComponent();

			// At Scale 1 the 1/Scale transform would be the identity, so it is skipped.
			if (Scale != 1) rescaleObjects();

			// Setup render transform.
			RenderTransform = _positionTransform;
		}

		/// <summary>
		/// Event called when drawing control is loaded.
		/// </summary>
		private void CompLayerKeyFrameDrawing_Loaded(object sender, RoutedEventArgs e)
		{
			// The cast throws for any DataContext that is not a CustomPoint3DKeyFrame. Each
			// binding names the key as Source, so the drawing follows this keyframe object itself.
			var key = (CustomPoint3DKeyFrame)DataContext;

			SetBinding(PositionProperty, new Binding("Value") { Source = key });
			SetBinding(BezierControlInProperty, new Binding("BezierControlIn") { Source = key });
			SetBinding(BezierControlOutProperty, new Binding("BezierControlOut") { Source = key });
			SetBinding(InterpolationTypeInProperty, new Binding("InterpolationTypeIn") { Source = key });
			SetBinding(InterpolationTypeOutProperty, new Binding("InterpolationTypeOut") { Source = key });
			SetBinding(KeyOptionsProperty, new Binding("Options") { Source = key });
			SetBinding(IsSelectedProperty, new Binding("IsSelected") { Source = key });

			// Fills are otherwise refreshed only by an options change, so they are set once here.
			redrawBezierFills();
		}

		/// <summary>
		/// Event called when drawing control is unloaded.
		/// </summary>
		private void CompLayerKeyFrameDrawing_Unloaded(object sender, RoutedEventArgs e)
		{
			if (DataContext.GetType() != typeof(CustomPoint3DKeyFrame))
			{
				DataContext = null;
			}

			// Clearing the bindings stops keyframe changes from calling redraw on an unloaded
			// control; Loaded sets them again if the control is shown again.
			BindingOperations.ClearBinding(this, PositionProperty);
			BindingOperations.ClearBinding(this, BezierControlInProperty);
			BindingOperations.ClearBinding(this, BezierControlOutProperty);
			BindingOperations.ClearBinding(this, InterpolationTypeInProperty);
			BindingOperations.ClearBinding(this, InterpolationTypeOutProperty);
			BindingOperations.ClearBinding(this, KeyOptionsProperty);
			BindingOperations.ClearBinding(this, IsSelectedProperty);
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Handler for when viewport zoom level changes.
		/// </summary>
		/// <param name="scale">New scale value.</param>
		public void ViewportScaleChangedHandler(double scale)
		{
			// The key rectangle is rescaled before redraw, and redraw rebuilds the handle
			// transforms and line thickness from the new Scale.
			Scale = scale;
			rescaleObjects();
			redraw();
		}

		/// <summary>
		/// Handler for when viewport view changes.
		/// </summary>
		/// <param name="newView">New view.</param>
		public void ViewportViewChangedHandler(ViewportViews newView)
		{
			CurrentView = newView;
			// The ThreeD view is not drawn by this control, so it skips the redraw but still
			// stores the view.
			if (CurrentView == ViewportViews.ThreeD) return;
			redraw();
		}

		#endregion

		#region Core code

		/// <summary>
		/// Code to handle redraw.
		/// </summary>
		public void redraw()
		{
			// Nothing is drawn without a keyframe.
			if (DataContext == null) return;

			var key = (CustomPoint3DKeyFrame)DataContext;

			// Layer transform at the current frame times the view transform gives viewport
			// coordinates; only X and Y of the result are used, so depth is dropped.
			Matrix3D matrix = Matrix3D.Multiply(key.ParentLayer.GetParentedTransformMatrixAtFrame(LfsRecordController.FrameIndex, false), LfsRecordController.ViewTransformMatrix);
			Point3D pointPos = matrix.Transform(key.Value);

			// Set position transform.
			_positionTransform.X = pointPos.X;
			_positionTransform.Y = pointPos.Y;

			// Update bezier handle visiability and position.
			if (key.IsSelected)
			{
				// The in handle is hidden under auto bezier or linear incoming interpolation; the
				// out handle is hidden in the same cases and also when Hold is set.
				BezierHandleIn.Visibility = (key.Options & CustomKeyFrameOptions.AutoBezier) > 0 || key.InterpolationTypeIn == KeyFrameInterpolationTypes.Linear
												? Visibility.Hidden
												: Visibility.Visible;
				BezierHandleOut.Visibility = (key.Options & CustomKeyFrameOptions.AutoBezier) > 0 || key.InterpolationTypeOut == KeyFrameInterpolationTypes.Linear ||
								(key.Options & CustomKeyFrameOptions.Hold) > 0
												? Visibility.Hidden
												: Visibility.Visible;

				// Get matrix for trans + rotation.
				matrix.OffsetX = 0;
				matrix.OffsetY = 0;
				matrix.OffsetZ = 0;

				Point3D bIn = matrix.Transform(BezierControlIn);
				Point3D bOut = matrix.Transform(BezierControlOut);

				// Fixes alignment bug in WPF if shape size is near 0
				if (Double.IsNaN(bIn.X)) bIn.X = 0;
				if (Double.IsNaN(bIn.Y)) bIn.Y = 0;
				if (Double.IsNaN(bIn.Z)) bIn.Z = 0;
				if (Double.IsNaN(bOut.X)) bOut.X = 0;
				if (Double.IsNaN(bOut.Y)) bOut.Y = 0;
				if (Double.IsNaN(bOut.Z)) bOut.Z = 0;

				// The scale comes before the translate in the group, so the handle shape shrinks
				// by 1/Scale while its offset is not divided by Scale.
				var TG = new TransformGroup(); // Makes it so controls don't scale.
				TG.Children.Add(new ScaleTransform(1 / Scale, 1 / Scale));
				TG.Children.Add(new TranslateTransform(bIn.X, bIn.Y));
				BezierHandleIn.RenderTransform = TG;

				TG = new TransformGroup(); // Makes it so controls don't scale.
				TG.Children.Add(new ScaleTransform(1 / Scale, 1 / Scale));
				TG.Children.Add(new TranslateTransform(bOut.X, bOut.Y));
				BezierHandleOut.RenderTransform = TG;

				// This test reads the KeyOptions dependency property while the visibility tests
				// read key.Options; both come from the same key through the Options binding.
				if ((KeyOptions & CustomKeyFrameOptions.AutoBezier) == 0)
				{
					BezierInConnectorLine.Visibility = (key.Options & CustomKeyFrameOptions.AutoBezier) > 0 || key.InterpolationTypeIn == KeyFrameInterpolationTypes.Linear
													? Visibility.Hidden
													: Visibility.Visible;
					// Stroke width is divided by Scale, like the handle shapes, so it keeps one
					// width as the zoom changes.
					BezierInConnectorLine.StrokeThickness = 1 / Scale;
					// Each line starts at the control's origin, which is the key's drawn position,
					// and ends at the handle offset.
					BezierInConnectorLine.X1 = 0;
					BezierInConnectorLine.Y1 = 0;
					BezierInConnectorLine.X2 = bIn.X;
					BezierInConnectorLine.Y2 = bIn.Y;

					BezierOutConnectorLine.Visibility = (key.Options & CustomKeyFrameOptions.AutoBezier) > 0 ||
														key.InterpolationTypeOut == KeyFrameInterpolationTypes.Linear ||
														(key.Options & CustomKeyFrameOptions.Hold) > 0
															? Visibility.Hidden
															: Visibility.Visible;
					BezierOutConnectorLine.StrokeThickness = 1 / Scale;
					BezierOutConnectorLine.X1 = 0;
					BezierOutConnectorLine.Y1 = 0;
					BezierOutConnectorLine.X2 = bOut.X;
					BezierOutConnectorLine.Y2 = bOut.Y;
				}
				else
				{ // Keyframe is autobezier.
					BezierInConnectorLine.Visibility = Visibility.Hidden;
					BezierOutConnectorLine.Visibility = Visibility.Hidden;
				}
			}
			else
			{ // Keyframe is not selected.
				BezierHandleIn.Visibility = Visibility.Hidden;
				BezierHandleOut.Visibility = Visibility.Hidden;
				BezierInConnectorLine.Visibility = Visibility.Hidden;
				BezierOutConnectorLine.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// Redraws bezier handle fills.
		/// </summary>
		private void redrawBezierFills()
		{
			// Hold keys get transparent handle fills, all other keys white ones.
			if ((KeyOptions & CustomKeyFrameOptions.Hold) > 0)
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

		#endregion

		#region UI Interactions

		/// <summary>
		/// Rescale objects with current global scale.
		/// </summary>
		private void rescaleObjects()
		{
			// Only the key rectangle keeps a stored scale transform; handles and lines get theirs
			// on each redraw.
			KeyRectangle.RenderTransform = new ScaleTransform(1 / Scale, 1 / Scale);
		}

		/// <summary>
		/// Handler for when mouse is clicked on key.
		/// </summary>
		private void KeyRectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Marking the event handled and turning off hit testing keeps this control from taking
			// its own mouse events during the drag, while the main window's capture delivers moves
			// made outside it.
			e.Handled = true;
			IsHitTestVisible = false;
			var key = (CustomPoint3DKeyFrame)DataContext;

			// These handlers sit on the main window, not on this control, and KeyFrame_MouseUp
			// removes them; each press adds them once.
			Application.Current.MainWindow.CaptureMouse();
			Application.Current.MainWindow.MouseUp += KeyFrame_MouseUp;
			Application.Current.MainWindow.MouseMove += KeyFrame_MouseMove;

			// A click on an unselected key selects it and clears other selections unless Left
			// Shift is held; Left Shift on a selected key deselects it; a plain click on a
			// selected key keeps the selection, so a drag moves every selected key together.
			if (!key.IsSelected)
			{
				if (!Keyboard.IsKeyDown(Key.LeftShift)) // Shift not pressed, deselect any other selections
					LfsRecordController.project.DeselectAllKeyFrames();

				key.IsSelected = true;
			}
			else if (Keyboard.IsKeyDown(Key.LeftShift)) // Keyframe was already selected and shift was down
			{
				key.IsSelected = false;
			}

			// Drag state is reset on every press, so a previous drag's total never leaks into this
			// one.
			_prevPoint = e.GetPosition(null);
			_objectHasMoved = false; // Will be set to true when mouse moves
			_objectMoveVec = new Vector3D();
		}

		/// <summary>
		/// Handler for when mouse is clicked and released on key.
		/// </summary>
		private void KeyFrame_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// Hit testing is restored and the window handlers are removed before anything is
			// recorded.
			e.Handled = true;
			IsHitTestVisible = true;

			Application.Current.MainWindow.ReleaseMouseCapture();
			Application.Current.MainWindow.MouseMove -= KeyFrame_MouseMove;
			Application.Current.MainWindow.MouseUp -= KeyFrame_MouseUp;

			// Update graph if key frame has been moved.
			if (_objectHasMoved)
			{
				// The keys were already moved live during the drag; this submits the negated sum
				// of the deltas passed to TranslateSelectedKeyFrames and then one undo level for
				// the whole drag.
				LfsRecordController.project.SubmitUserActionSelectedKeyFramePoint3DValueChange(new Vector3D(-_objectMoveVec.X, -_objectMoveVec.Y, -_objectMoveVec.Z));
				LfsRecordController.CreateUndoLevel();
			}

			_objectHasMoved = false;
		}

		/// <summary>
		/// Handler for when mouse is moving while held down on key.
		/// </summary>
		private void KeyFrame_MouseMove(object sender, MouseEventArgs e)
		{
			Point point = e.GetPosition(null);

			// Delta in window pixels with zero depth: moving from (100,50) to (104,50) gives
			// (-4,0,0).
			var moveVec = new Vector3D(_prevPoint.X - point.X, _prevPoint.Y - point.Y, 0);
			_prevPoint = point;

			// A move event without a position change returns before _objectHasMoved is set, so it
			// does not count as a drag.
			if (moveVec.X == 0 && moveVec.Y == 0) return;

			var thisKey = (CustomPoint3DKeyFrame)DataContext;

			// Same matrix as redraw with translation removed, then inverted: it maps a screen
			// delta back onto the layer's own axes, so in a side or rotated view the key moves
			// along the matching model axes.
			var matrix = Matrix3D.Multiply(thisKey.ParentLayer.GetParentedTransformMatrixAtFrame(LfsRecordController.FrameIndex, false), LfsRecordController.ViewTransformMatrix);
			matrix.OffsetX = 0;
			matrix.OffsetY = 0;
			matrix.OffsetZ = 0;
			matrix.Invert();

			moveVec = matrix.Transform(moveVec);

			_objectHasMoved = true;
			// With the identity matrix and Scale 2, a delta of (-4,0,0) adds (-2,0,0) to the total
			// and moves the keys by the same amount.
			_objectMoveVec += moveVec / Scale;

			// Scale mouse coord differences and not matrix cause scaling vectors causes weird changes.
			LfsRecordController.project.TranslateSelectedKeyFrames(moveVec.X / Scale, moveVec.Y / Scale, moveVec.Z / Scale);
		}

		/// <summary>
		/// Handler for when left bezier handle is clicked down.
		/// </summary>
		private void BezierHandleIn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// The two handle mouse-down handlers differ only in the value given to
			// _bezierHandleIn.
			var thisKey = (CustomPoint3DKeyFrame)DataContext;
			e.Handled = true;
			IsHitTestVisible = false;
			_bezierHandleIn = true;
			_prevPoint = e.GetPosition(null);
			_objectHasMoved = false; // Will be set to true when mouse moves
											 // For undo/redo
			_bInOrig = thisKey.BezierControlIn;
			_bOutOrig = thisKey.BezierControlOut;

			Application.Current.MainWindow.CaptureMouse();
			Application.Current.MainWindow.MouseMove += BezierHandle_MouseMove;
			Application.Current.MainWindow.MouseUp += BezierHandle_MouseUp;
		}

		/// <summary>
		/// Handler for when right bezier handle is clicked down.
		/// </summary>
		private void BezierHandleOut_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			var thisKey = (CustomPoint3DKeyFrame)DataContext;
			e.Handled = true;
			IsHitTestVisible = false;
			_bezierHandleIn = false;
			_prevPoint = e.GetPosition(null);
			_objectHasMoved = false; // Will be set to true when mouse moves
											 // For undo/redo
			_bInOrig = thisKey.BezierControlIn;
			_bOutOrig = thisKey.BezierControlOut;

			Application.Current.MainWindow.CaptureMouse();
			Application.Current.MainWindow.MouseMove += BezierHandle_MouseMove;
			Application.Current.MainWindow.MouseUp += BezierHandle_MouseUp;
		}

		/// <summary>
		/// Handler for when mouse button is released whilst holding down a bezier handle.
		/// </summary>
		private void BezierHandle_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// Like the key mouse-up, this restores hit testing and detaches the window handlers
			// before recording.
			var thisKey = (CustomPoint3DKeyFrame)DataContext;
			e.Handled = true;
			IsHitTestVisible = true;

			Application.Current.MainWindow.ReleaseMouseCapture();
			Application.Current.MainWindow.MouseMove -= BezierHandle_MouseMove;
			Application.Current.MainWindow.MouseUp -= BezierHandle_MouseUp;

			if (_objectHasMoved)
			{
				// Offsets are current controls minus the values captured at mouse-down, so the
				// action holds only the net change of the whole drag, followed by one undo level.
				LfsRecordController.RecordUserAction(new UserActionKeyFrameBezierChanged
				{
					LayerIndex = thisKey.ParentLayer.LayerIndex,
					PropertyIndex = thisKey.ParentProperty.PropertyIndex,
					KeyFrameIndex = thisKey.KeyFrameIndex,
					BezierControlInOffset = Point3D.Subtract(thisKey.BezierControlIn, _bInOrig),
					BezierControlOutOffset = Point3D.Subtract(thisKey.BezierControlOut, _bOutOrig)
				});
				LfsRecordController.CreateUndoLevel();
			}

			_objectHasMoved = false;
		}

		/// <summary>
		/// Handler for when mouse is moving while holding down a bezier handle.
		/// </summary>
		private void BezierHandle_MouseMove(object sender, MouseEventArgs e)
		{
			e.Handled = true;
			Point point = e.GetPosition(null);
			// Delta is previous minus current position, in window pixels, with zero depth.
			var moveVec = new Vector3D(_prevPoint.X - point.X, _prevPoint.Y - point.Y, 0);
			_prevPoint = point;

			// A zero delta returns early, leaving _objectHasMoved and the handles untouched.
			if (moveVec.X == 0 && moveVec.Y == 0) return;
			_objectHasMoved = true;

			var thisKey = (CustomPoint3DKeyFrame)DataContext;

			// Rotation-only matrix, not inverted yet: both handles are first converted to
			// screen-space offsets, and it is inverted only after that.
			Matrix3D matrix = Matrix3D.Multiply(thisKey.ParentLayer.GetParentedTransformMatrixAtFrame(LfsRecordController.FrameIndex, false), LfsRecordController.ViewTransformMatrix);
			matrix.OffsetX = 0;
			matrix.OffsetY = 0;
			matrix.OffsetZ = 0;

			// Dividing once here turns the pixel delta into model units for the subtraction below.
			moveVec /= Scale; // Offset by scale

			if (_bezierHandleIn) // Apply to bezier in.
			{
				// The dragged handle's screen offset; its 2D length before the move is kept as
				// inDist for the length ratio.
				Point3D pos = matrix.Transform(thisKey.BezierControlIn);
				var usPosIn = new Vector(pos.X, pos.Y);
				double inDist = usPosIn.Length;

				// Subtracting a previous-minus-current delta adds the mouse motion: moving right 4
				// pixels at Scale 1 raises pos.X by 4.
				pos.X -= moveVec.X;
				pos.Y -= moveVec.Y;
				pos.Z -= moveVec.Z;

				Point3D posOut = matrix.Transform(thisKey.BezierControlOut);
				var usPosOut = new Vector(posOut.X, posOut.Y);

				// From here the matrix maps screen offsets back to model offsets for both handles.
				matrix.Invert();

				// Auto tangents run unless either Ctrl key is held or the dragged handle had zero
				// length, since the length ratio below divides by inDist.
				if (inDist != 0 && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
				{ // Apply auto tangents.
					// The angle from the in handle to the out handle before the move; rotating the
					// new in direction by it keeps the handles' relative angle. Example: in
					// (-10,0) and out (10,0) give -pi; dragging in to (0,-20) gives ratio 2,
					// length 20, and unit (0,-1) rotated by -pi is (0,1), so out becomes (0,20),
					// still opposite.
					double angleDiff = Math.Atan2(usPosOut.Y, usPosOut.X) - Math.Atan2(usPosIn.Y, usPosIn.X);

					usPosIn = new Vector(pos.X, pos.Y);
					double lengthScale = usPosIn.Length / inDist;
					// An out handle of zero length stays at zero length.
					double newLength = (usPosOut.X == 0 && usPosOut.Y == 0) ? 0 : (usPosOut.Length * lengthScale);

					// A zero vector is not normalized because its length of zero would produce NaN
					// components.
					if (usPosIn.X != 0 || usPosIn.Y != 0) usPosIn.Normalize();

					// Only X and Y are rotated; the out handle's screen-space Z is kept.
					posOut = new Point3D(newLength * (usPosIn.X * Math.Cos(angleDiff) - usPosIn.Y * Math.Sin(angleDiff)),
						newLength * (usPosIn.X * Math.Sin(angleDiff) + usPosIn.Y * Math.Cos(angleDiff)),
						posOut.Z);

					thisKey.BezierControlOut = matrix.Transform(posOut);
				}

				thisKey.BezierControlIn = matrix.Transform(pos);
			}
			else // Apply to bezier out
			{
				// Mirror of the in branch with the roles swapped: the angle is measured from the
				// out handle to the in handle, and the in handle follows.
				Point3D pos = matrix.Transform(thisKey.BezierControlOut);
				var usPosOut = new Vector(pos.X, pos.Y);
				double outDist = usPosOut.Length;

				pos.X -= moveVec.X;
				pos.Y -= moveVec.Y;
				pos.Z -= moveVec.Z;

				Point3D posIn = matrix.Transform(thisKey.BezierControlIn);
				var usPosIn = new Vector(posIn.X, posIn.Y);

				matrix.Invert();

				if (outDist != 0 && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
				{ // Apply auto tangents.
					double angleDiff = Math.Atan2(usPosIn.Y, usPosIn.X) - Math.Atan2(usPosOut.Y, usPosOut.X);

					usPosOut = new Vector(pos.X, pos.Y);
					double lengthScale = usPosOut.Length / outDist;
					double newLength = (usPosIn.X == 0 && usPosIn.Y == 0) ? 0 : (usPosIn.Length * lengthScale);

					if (usPosOut.X != 0 || usPosOut.Y != 0) usPosOut.Normalize();

					posIn = new Point3D(newLength * (usPosOut.X * Math.Cos(angleDiff) - usPosOut.Y * Math.Sin(angleDiff)),
						newLength * (usPosOut.X * Math.Sin(angleDiff) + usPosOut.Y * Math.Cos(angleDiff)),
						posIn.Z);

					thisKey.BezierControlIn = matrix.Transform(posIn);
				}

				thisKey.BezierControlOut = matrix.Transform(pos);
			}

			// Autobezier removal.
			if ((thisKey.Options & CustomKeyFrameOptions.AutoBezier) > 0)
			{
				CustomKeyFrameOptions oldOption = thisKey.Options;
				thisKey.Options &= ~CustomKeyFrameOptions.AutoBezier;

				LfsRecordController.RecordUserAction(new UserActionKeyFrameOptionChanged
				{
					LayerIndex = thisKey.ParentLayer.LayerIndex,
					PropertyIndex = thisKey.ParentProperty.PropertyIndex,
					KeyFrameIndex = thisKey.KeyFrameIndex,
					OldOptions = oldOption,
					NewOptions = thisKey.Options
				});
			}

			// The key is notified under the name BezierControl, then an event with
			// UpdateCurrentValues set tells the rest of the UI and the engine about the change.
			thisKey.OnPropertyChanged("BezierControl");

			// Perform CompLayerPropertyChangedEvent to update UI / engine.
			var ea = new CompLayerPropertyChangedEventArgs { Sender = this, PropertyType = "BezierControl", UpdateCurrentValues = true };
			ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(ea);
		}

		/// <summary>
		/// Handler for when right mouse button is down on key.
		/// </summary>
		private void KeyRectangle_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			// The menu is built on the first right-click and kept; its bindings to the key keep
			// the check marks current without rebuilding.
			if (KeyRectangle.ContextMenu == null) setupContextMenu();
		}

		#endregion

		#region Context menu

		/// <summary>
		/// Dynamically creates context menu for right clicking keyframe.
		/// </summary>
		private void setupContextMenu()
		{
			// This separator goes only into the Interpolation submenu; a WPF element can have one
			// parent, so the top-level separator below is a new instance.
			var sep = new Separator();
			var contextMenu = new ContextMenu();

			// Built against the base keyframe type; KeyFrameType checks decide which entries
			// appear.
			var key = (CustomKeyFrame)DataContext;

			// Edit option
			var menuitem = new MenuItem { Header = "Edit Value" };
			menuitem.Click += EditValueClicked;
			// String keys cannot be edited here, matching EditValueClicked, which has no branch
			// for them.
			if (key.KeyFrameType == CustomKeyFrameTypes.String) menuitem.IsEnabled = false;
			contextMenu.Items.Add(menuitem);

			// Ease options
			menuitem = new MenuItem { Header = "Easing" };
			// Each entry passes a KeyFramePropertyTypes value to the shared command; IsChecked is
			// bound OneWay, so the key's state, not the click, sets the check marks.
			var menuChildItem = new MenuItem
			{
				Name = "NoEase",
				Header = "No Ease",
				Command = KeyFrameOption_ClickedCommand,
				CommandParameter = KeyFramePropertyTypes.NoEase
			};
			var binding = new Binding("HasNoEase") { Mode = BindingMode.OneWay, Source = key };
			menuChildItem.SetBinding(MenuItem.IsCheckedProperty, binding);
			menuitem.Items.Add(menuChildItem);

			menuChildItem = new MenuItem
			{
				Name = "EaseIn",
				Header = "Ease In",
				Command = KeyFrameOption_ClickedCommand,
				CommandParameter = KeyFramePropertyTypes.EaseIn
			};
			binding = new Binding("HasEaseIn") { Mode = BindingMode.OneWay, Source = key };
			menuChildItem.SetBinding(MenuItem.IsCheckedProperty, binding);
			menuitem.Items.Add(menuChildItem);

			menuChildItem = new MenuItem
			{
				Name = "EaseOut",
				Header = "Ease Out",
				Command = KeyFrameOption_ClickedCommand,
				CommandParameter = KeyFramePropertyTypes.EaseOut
			};
			binding = new Binding("HasEaseOut") { Mode = BindingMode.OneWay, Source = key };
			menuChildItem.SetBinding(MenuItem.IsCheckedProperty, binding);
			// Ease Out and Ease In&Out are disabled while Hold is set, through the inverted
			// HasHoldValue binding; No Ease and Ease In stay enabled.
			binding = new Binding("HasHoldValue") { Mode = BindingMode.OneWay, Converter = new BoolInvertConverter(), Source = key };
			menuChildItem.SetBinding(IsEnabledProperty, binding);
			menuitem.Items.Add(menuChildItem);

			menuChildItem = new MenuItem
			{
				Name = "EaseInOut",
				Header = "Ease In&Out",
				Command = KeyFrameOption_ClickedCommand,
				CommandParameter = KeyFramePropertyTypes.EaseInOut
			};
			binding = new Binding("HasEaseInOut") { Mode = BindingMode.OneWay, Source = key };
			menuChildItem.SetBinding(MenuItem.IsCheckedProperty, binding);
			binding = new Binding("HasHoldValue") { Mode = BindingMode.OneWay, Converter = new BoolInvertConverter(), Source = key };
			menuChildItem.SetBinding(IsEnabledProperty, binding);
			menuitem.Items.Add(menuChildItem);

			contextMenu.Items.Add(menuitem);

			// Interpolation choices and Auto Bezier appear only for Point3D keys.
			if (key.KeyFrameType == CustomKeyFrameTypes.Point3D)
			{ // Interpolation options
				menuitem = new MenuItem { Header = "Interpolation" };

				menuChildItem = new MenuItem
				{
					Header = "Linear:Linear",
					Name = "LinearLinear",
					Command = KeyFrameOption_ClickedCommand,
					CommandParameter = KeyFramePropertyTypes.InterpolationLinearLinear
				};
				binding = new Binding("HasLinearLinear") { Mode = BindingMode.OneWay, Source = key };
				menuChildItem.SetBinding(MenuItem.IsCheckedProperty, binding);
				menuitem.Items.Add(menuChildItem);

				menuChildItem = new MenuItem
				{
					Header = "Linear:Bezier",
					Name = "LinearBezier",
					Command = KeyFrameOption_ClickedCommand,
					CommandParameter = KeyFramePropertyTypes.InterpolationLinearBezier
				};
				binding = new Binding("HasLinearBezier") { Mode = BindingMode.OneWay, Source = key };
				menuChildItem.SetBinding(MenuItem.IsCheckedProperty, binding);
				menuitem.Items.Add(menuChildItem);

				menuChildItem = new MenuItem
				{
					Header = "Bezier:Linear",
					Name = "BezierLinear",
					Command = KeyFrameOption_ClickedCommand,
					CommandParameter = KeyFramePropertyTypes.InterpolationBezierLinear
				};
				binding = new Binding("HasBezierLinear") { Mode = BindingMode.OneWay, Source = key };
				menuChildItem.SetBinding(MenuItem.IsCheckedProperty, binding);
				menuitem.Items.Add(menuChildItem);

				menuChildItem = new MenuItem
				{
					Header = "Bezier:Bezier",
					Name = "BezierBezier",
					Command = KeyFrameOption_ClickedCommand,
					CommandParameter = KeyFramePropertyTypes.InterpolationBezierBezier
				};
				binding = new Binding("HasBezierBezier") { Mode = BindingMode.OneWay, Source = key };
				menuChildItem.SetBinding(MenuItem.IsCheckedProperty, binding);
				menuitem.Items.Add(menuChildItem);

				menuitem.Items.Add(sep);

				menuChildItem = new MenuItem
				{
					Header = "Auto Bezier",
					Name = "AutoBezier",
					Command = KeyFrameOption_ClickedCommand,
					CommandParameter = KeyFramePropertyTypes.AutoBezier
				};
				binding = new Binding("HasAutoBezier") { Mode = BindingMode.OneWay, Source = key };
				menuChildItem.SetBinding(MenuItem.IsCheckedProperty, binding);
				menuitem.Items.Add(menuChildItem);

				contextMenu.Items.Add(menuitem);
			}

			// Post interpolation
			contextMenu.Items.Add(new Separator());

			// The command toggles Hold with XOR, so the same entry turns it on and off.
			menuitem = new MenuItem { Header = "Toggle Hold", Name = "ToggleHold", Command = KeyFrameOption_ClickedCommand, CommandParameter = KeyFramePropertyTypes.Hold };
			binding = new Binding("HasHoldValue") { Mode = BindingMode.OneWay, Source = key };
			menuitem.SetBinding(MenuItem.IsCheckedProperty, binding);
			contextMenu.Items.Add(menuitem);

			// Apply final context menu to keyframe rectangle.
			KeyRectangle.ContextMenu = contextMenu;
		}

		/// <summary>
		/// Handler for when edit value option is clicked.
		/// </summary>
		private void EditValueClicked(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			var key = (CustomKeyFrame)DataContext;

			// The double dialog edits the key directly through its DataContext, so the old value
			// is saved first and restored on cancel.
			if (key.KeyFrameType == CustomKeyFrameTypes.Double)
			{
				var thisKey = (CustomDoubleKeyFrame)key;
				double oldValue = thisKey.Value;

				var dialog = new EditDoubleValueDialogBox { DataContext = key, Owner = Application.Current.MainWindow };
				dialog.ShowDialog();

				// DialogResult is nullable; null and false both count as cancel.
				if (dialog.DialogResult != null && (bool)dialog.DialogResult)
				{
					var ea = new CompLayerPropertyChangedEventArgs { Sender = this, PropertyType = "Value", UpdateCurrentValues = true };
					ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(ea);

					// The change event is published on every OK, but an action is recorded only
					// when the value differs; going from 3 to 5 records an offset of 2.
					if (oldValue != thisKey.Value)
					{ // Record only if value changed
						LfsRecordController.RecordUserAction(new UserActionKeyFrameDoubleValueChanged
						{
							LayerIndex = key.ParentLayer.LayerIndex,
							PropertyIndex = key.ParentProperty.PropertyIndex,
							KeyFrameIndex = key.KeyFrameIndex,
							ValueOffset = thisKey.Value - oldValue
						});
						LfsRecordController.CreateUndoLevel();
					}
				}
				else thisKey.Value = oldValue; // Revert value change.
			}
			else if (key.KeyFrameType != CustomKeyFrameTypes.String)
			{
				// Any other non-string key is treated as a point key; the dialog edits a separate
				// copy, so cancelling needs no revert.
				var thisKey = (CustomPoint3DKeyFrame)key;
				var editValues = new EditPoint3DDataTemplate
				{
					xValue = thisKey.xValue,
					yValue = thisKey.yValue,
					zValue = thisKey.zValue
				};

				var dialog = new EditPoint3DValueDialogBox { DataContext = editValues, Owner = Application.Current.MainWindow };
				dialog.ShowDialog();

				if (dialog.DialogResult != null && (bool)dialog.DialogResult)
				{
					if (thisKey.Value.X != editValues.xValue || thisKey.Value.Y != editValues.yValue || thisKey.Value.Z != editValues.zValue)
					{ // Record use action.
						// The offset is taken from Value before it is overwritten below: an old
						// value of (1,2,3) and entered (1,5,3) give (0,3,0).
						var ua = new UserActionKeyFramePoint3DValueChanged
						{
							LayerIndex = key.ParentLayer.LayerIndex,
							PropertyIndex = key.ParentProperty.PropertyIndex,
							KeyFrameIndex = key.KeyFrameIndex,
							ValueOffset = new Vector3D(editValues.xValue - thisKey.Value.X,
								editValues.yValue - thisKey.Value.Y,
								editValues.zValue - thisKey.Value.Z)
						};

						LfsRecordController.RecordUserAction(ua);

						thisKey.Value = new Point3D(editValues.xValue, editValues.yValue, editValues.zValue);
						LfsRecordController.CreateUndoLevel();
					}

					// recache bezier controls.
					key.OnPropertyChanged("ReCacheDummyWithAutoBezierCore");

					var ea = new CompLayerPropertyChangedEventArgs { Sender = this, PropertyType = "Value", UpdateCurrentValues = true };
					ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(ea);
				}
			}
		}

		#endregion

		#region Handling key types changes

		/// <summary>
		/// Option clicked command.
		/// </summary>
		private RelayCommand _keyFrameOption_ClickedCommand;
		public ICommand KeyFrameOption_ClickedCommand
		{
			// The command is created on first access and reused for every menu entry.
			get { return _keyFrameOption_ClickedCommand ?? (_keyFrameOption_ClickedCommand = new RelayCommand(param => KeyFrameProperty_ClickedCommandExecute(param), param => KeyFrameProperty_ClickedCommandCanExecute(param))); }
		}

		/// <summary>
		/// Occurs when can execute changes.
		/// </summary>
		/// <returns>True if yes.</returns>
		private bool KeyFrameProperty_ClickedCommandCanExecute(object param)
		{
			// Without a parameter or a keyframe, every option reports that it can run.
			if (param == null || !(DataContext is CustomKeyFrame))
				return true;

			var thisKey = (CustomKeyFrame)DataContext;
			var type = (KeyFramePropertyTypes)param;

			// Autobezier needs bezier off bezier on
			if (type == KeyFramePropertyTypes.AutoBezier && thisKey.HasLinearLinear)
				return false;
			return true;
		}

		/// <summary>
		/// Function to handle option clicking.
		/// </summary>
		private void KeyFrameProperty_ClickedCommandExecute(object optionType)
		{
			var key = (CustomKeyFrame)DataContext;
			var type = (KeyFramePropertyTypes)optionType;

			// Options, interpolation and ease values are all captured before the switch, so each
			// aspect that changed is recorded as its own action below.
			var oldOptions = key.Options;
			var oldInterpIn = key.InterpolationTypeIn;
			var oldInterpOut = key.InterpolationTypeOut;
			double oldEaseIn = key.EaseInValue;
			double oldEaseOut = key.EaseOutValue;

			switch (type)
			{
				case KeyFramePropertyTypes.NoEase:
					// Ease presets set each side to either 0 or the NoEase constant; No Ease sets
					// both to the constant and Ease In&Out sets both to 0.
					key.EaseInValue = CustomDoubleEase.NoEase;
					key.EaseOutValue = CustomDoubleEase.NoEase;
					break;
				case KeyFramePropertyTypes.EaseIn:
					key.EaseInValue = 0;
					key.EaseOutValue = CustomDoubleEase.NoEase;
					break;
				case KeyFramePropertyTypes.EaseOut:
					key.EaseInValue = CustomDoubleEase.NoEase;
					key.EaseOutValue = 0;
					break;
				case KeyFramePropertyTypes.EaseInOut:
					key.EaseInValue = 0;
					key.EaseOutValue = 0;
					break;
				case KeyFramePropertyTypes.InterpolationLinearLinear:
					key.InterpolationTypeIn = key.InterpolationTypeOut = KeyFrameInterpolationTypes.Linear;
					break;
				case KeyFramePropertyTypes.InterpolationLinearBezier:
					key.InterpolationTypeIn = KeyFrameInterpolationTypes.Linear;
					key.InterpolationTypeOut = KeyFrameInterpolationTypes.Bezier;
					break;
				case KeyFramePropertyTypes.InterpolationBezierLinear:
					key.InterpolationTypeIn = KeyFrameInterpolationTypes.Bezier;
					key.InterpolationTypeOut = KeyFrameInterpolationTypes.Linear;
					break;
				case KeyFramePropertyTypes.InterpolationBezierBezier:
					key.InterpolationTypeIn = key.InterpolationTypeOut = KeyFrameInterpolationTypes.Bezier;
					break;
				case KeyFramePropertyTypes.AutoBezier:
					// XOR flips only this flag and leaves the other option bits as they were.
					key.Options ^= CustomKeyFrameOptions.AutoBezier;
					break;
				case KeyFramePropertyTypes.Hold:
					key.Options ^= CustomKeyFrameOptions.Hold;
					break;
			}

			// Record options changed action.
			if (key.Options != oldOptions)
			{
				LfsRecordController.RecordUserAction(new UserActionKeyFrameOptionChanged
				{
					LayerIndex = key.ParentLayer.LayerIndex,
					PropertyIndex = key.ParentProperty.PropertyIndex,
					KeyFrameIndex = key.KeyFrameIndex,
					OldOptions = oldOptions,
					NewOptions = key.Options
				});
			}

			// Record ease value changed action.
			if (key.EaseInValue != oldEaseIn || key.EaseOutValue != oldEaseOut)
			{
				LfsRecordController.RecordUserAction(new UserActionKeyFrameEaseChanged
				{
					LayerIndex = key.ParentLayer.LayerIndex,
					PropertyIndex = key.ParentProperty.PropertyIndex,
					KeyFrameIndex = key.KeyFrameIndex,
					OldEaseIn = oldEaseIn,
					NewEaseIn = key.EaseInValue,
					OldEaseOut = oldEaseOut,
					NewEaseOut = key.EaseOutValue
				});
			}

			// Record interpolation changed action.
			if (key.InterpolationTypeIn != oldInterpIn || key.InterpolationTypeOut != oldInterpOut)
			{
				LfsRecordController.RecordUserAction(new UserActionKeyFrameInterpolationChanged
				{
					LayerIndex = key.ParentLayer.LayerIndex,
					PropertyIndex = key.ParentProperty.PropertyIndex,
					KeyFrameIndex = key.KeyFrameIndex,
					OldIntIn = oldInterpIn,
					NewIntIn = key.InterpolationTypeIn,
					OldIntOut = oldInterpOut,
					NewIntOut = key.InterpolationTypeOut
				});
			}

			// One undo level is created on every execution, grouping the actions recorded above.
			LfsRecordController.CreateUndoLevel();

			// Redraw viewport
			var ea = new CompLayerPropertyChangedEventArgs { Sender = this, PropertyType = "KeyFrameOptions", UpdateCurrentValues = true };
			ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(ea);
		}

		#endregion
	}
}
