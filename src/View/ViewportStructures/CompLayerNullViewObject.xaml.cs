/*
 * Canvas that draws a null layer in the 2D viewport: red mesh lines, a crosshair at its center, a
 * path through cached per-frame positions and, when the layer is selected, a small mark at each of
 * those positions. Loaded binds the layer's update flag, selection and position cache to
 * dependency properties, whose change callbacks decide what to rebuild; viewport scale and view
 * events subscribed in the constructor are dropped when the layer is disposed. Dragging the
 * crosshair captures the mouse on the main window, maps each screen delta back through the
 * inverted layer and view matrix, moves either the selected keyframes or the static position, and
 * on release records one undoable action.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using LFSRecord2.Events;
using LFSRecord2.Misc;
using LFSRecord2.Model;
using LFSRecord2.Model.UserActions;
using LFSRecord2.Structures;
using LFSRecord2.View.TimelineStructures;
using System.Windows.Interop;

namespace LFSRecord2.View.ViewportStructures
{
	public partial class CompLayerNullViewObject : Canvas
	{
		/// <summary>
		/// The casts throughout assume property 1 is a CompLayerPropertyPoint3D holding position
		/// and property 2 one holding scale.
		/// </summary>
		const int PositionPropertyIndex = 1;
		const int ScalePropertyIndex = 2;

		public bool DoneUpdatingCurrentValues
		{
			get { return (bool)GetValue(DoneUpdatingCurrentValuesProperty); }
			set { SetValue(DoneUpdatingCurrentValuesProperty, value); }
		}
		public static readonly DependencyProperty DoneUpdatingCurrentValuesProperty = DependencyProperty.Register("DoneUpdatingCurrentValues", typeof(bool), typeof(CompLayerNullViewObject), new FrameworkPropertyMetadata(OnDoneUpdatingCurrentValuesChanged));

		/// <summary>
		/// Only the flip matters, not the new value: the layer toggles the flag after an update (as
		/// MouseMove does below), and UpdatedCurrentValues says what changed.
		/// </summary>
		static void OnDoneUpdatingCurrentValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var v = (CompLayerNullViewObject)d;
			var m = (CompLayerNull)v.DataContext;
			// A parented layer moves with its parent even when its own values are unchanged, so it
			// always takes the redraw path.
			bool redrawKF = m.HasParentLayer;
			if ((m.UpdatedCurrentValues & CompLayerPropertyUpdateTypes.Scale) > 0)
			{
				// Scale values are percentages, so 150 becomes 1.5.
				v.NullScale.X = ((CompLayerPropertyPoint3D)m.Properties[ScalePropertyIndex]).CurrentXValue / 100;
				v.NullScale.Y = ((CompLayerPropertyPoint3D)m.Properties[ScalePropertyIndex]).CurrentYValue / 100;
				v.NullScale.Z = ((CompLayerPropertyPoint3D)m.Properties[ScalePropertyIndex]).CurrentZValue / 100;
				redrawKF = true;
			}

			if (redrawKF == false)
			{
				// Without a scale change or parent, nothing is redrawn for an empty update or
				// while in 3D view, matching the view handler, which also skips the 2D rebuild in
				// 3D.
				if (m.UpdatedCurrentValues == CompLayerPropertyUpdateTypes.None || v.CurrentView == ViewportViews.ThreeD)
					return;
			}

			if (m.HasParentLayer)
			{
				if (m.ParentLayer.UpdatedCurrentValues > CompLayerPropertyUpdateTypes.None)
				{
					v.redrawKeyframes();
				}
			}
			else
			{
				// An unparented layer rebuilds keyframes and the position path only on a full
				// update; redraw below still runs in every case that reaches it.
				if (m.UpdatedCurrentValues == CompLayerPropertyUpdateTypes.All)
				{
					v.redrawKeyframes();
					v.DrawSubRectangles();
				}
			}

			v.redraw();
		}

		public Collection<Point3DFrameCacheObject> PositionPointCache
		{
			get { return (Collection<Point3DFrameCacheObject>)GetValue(PositionPointCacheProperty); }
			set { SetValue(PositionPointCacheProperty, value); }
		}
		public static readonly DependencyProperty PositionPointCacheProperty = DependencyProperty.Register("PositionPointCache", typeof(Collection<Point3DFrameCacheObject>), typeof(CompLayerNullViewObject), new FrameworkPropertyMetadata(OnPositionPointCacheChanged));

		static void OnPositionPointCacheChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var v = (CompLayerNullViewObject)d;
			v.DrawSubRectangles();
		}

		public bool IsLayerSelected
		{
			get { return (bool)GetValue(IsLayerSelectedProperty); }
			set { SetValue(IsLayerSelectedProperty, value); }
		}
		public static readonly DependencyProperty IsLayerSelectedProperty = DependencyProperty.Register("IsLayerSelected", typeof(bool), typeof(CompLayerNullViewObject), new FrameworkPropertyMetadata(OnIsLayerSelectedChanged));

		static void OnIsLayerSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var v = (CompLayerNullViewObject)d;
			v.redrawKeyframes();
			v.redraw();
		}

		/// <summary>
		/// Viewport zoom; pen widths and radii are divided by it, so at Scale 4 the unselected mesh
		/// pen is 0.25 units wide.
		/// </summary>
		public double Scale = 1;
		/// <summary>
		/// Filled from the scale property in Loaded and on scale updates; as a struct field it is
		/// changed in place one component at a time.
		/// </summary>
		public Point3D NullScale = new Point3D(1, 1, 1);
		public ViewportViews CurrentView = ViewportViews.Top;

		/// <summary>
		/// Scale and view start from the controller's current values; the subscriptions last until
		/// the bound layer raises Disposed.
		/// </summary>
		public CompLayerNullViewObject()
		{
			InitializeComponent();
			Scale = LfsRecordController.ViewportScale;
			CurrentView = LfsRecordController.ViewportView;

			ServicesFactory.EventService.GetEvent<ViewportScaleChangedEvent>().Subscribe(ViewportScaleChangedHandler);
			ServicesFactory.EventService.GetEvent<ViewportViewChangedEvent>().Subscribe(ViewportViewChangedHandler);
		}

		/// <summary>
		/// DataContext must already be a CompLayerNull here, and the bindings use it as source so
		/// its property changes reach the static callbacks above.
		/// </summary>
		public void CompLayerNullViewObject_Loaded(object sender, RoutedEventArgs e)
		{
			var null_layer = (CompLayerNull)DataContext;
			null_layer.Disposed += OnDataContextDispose;

			NullScale.X = ((CompLayerPropertyPoint3D)null_layer.Properties[ScalePropertyIndex]).CurrentXValue / 100;
			NullScale.Y = ((CompLayerPropertyPoint3D)null_layer.Properties[ScalePropertyIndex]).CurrentYValue / 100;
			NullScale.Z = ((CompLayerPropertyPoint3D)null_layer.Properties[ScalePropertyIndex]).CurrentZValue / 100;

			var bd = new Binding("DoneUpdatingCurrentValues");
			bd.Source = null_layer;
			SetBinding(DoneUpdatingCurrentValuesProperty, bd);

			bd = new Binding("IsSelected");
			bd.Source = null_layer;
			SetBinding(IsLayerSelectedProperty, bd);

			bd = new Binding("Point3DFrameCache");
			// The position cache comes from the position property itself, not the layer.
			bd.Source = (CompLayerPropertyPoint3D)null_layer.Properties[PositionPropertyIndex];
			SetBinding(PositionPointCacheProperty, bd);

			redraw();
		}

		void OnDataContextDispose(Object sender, EventArgs e)
		{
			ServicesFactory.EventService.GetEvent<ViewportScaleChangedEvent>().Unsubscribe(ViewportScaleChangedHandler);
			ServicesFactory.EventService.GetEvent<ViewportViewChangedEvent>().Unsubscribe(ViewportViewChangedHandler);
		}

		/// <summary>
		/// Index i of this ItemsSource is what the loops below use to find container i.
		/// </summary>
		private void KeyFramesControl_Loaded(object sender, RoutedEventArgs e)
		{
			var null_layer = (CompLayerNull)DataContext;
			KeyFramesControl.ItemsSource = null_layer.Properties[PositionPropertyIndex].KeyFrames;
		}

		private void ViewportScaleChangedHandler(double scale)
		{
			Scale = scale;
			var null_layer = (CompLayerNull)DataContext;
			// Redraw and the keyframe loops index Properties, so an empty list stops here.
			if (null_layer.Properties.Count == 0)
				return;
			redraw();
			updateKeyFrameDrawingScales();
			DrawSubRectangles();
		}

		public void ViewportViewChangedHandler(ViewportViewChangedEventArgs e)
		{
			CurrentView = e.View;

			// In 3D view the 2D mesh and path are not rebuilt, but keyframe drawings are still
			// told the new view.
			if (CurrentView != ViewportViews.ThreeD)
			{
				redraw();
				DrawSubRectangles();
			}

			var null_layer = (CompLayerNull)DataContext;
			for (int i = 0; i < null_layer.Properties[PositionPropertyIndex].KeyFrames.Count; i++)
			{
				var v = VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(KeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));
				foreach (var vi in v)
				{
					vi.ViewportViewChangedHandler(CurrentView);
				}
			}
		}

		void updateKeyFrameDrawingScales()
		{
			var null_layer = (CompLayerNull)DataContext;
			for (int i = 0; i < null_layer.Properties[PositionPropertyIndex].KeyFrames.Count; i++)
			{
				var v = VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(KeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));
				foreach (var vi in v)
				{
					vi.ViewportScaleChangedHandler(Scale);
				}
			}
			// At Scale 2 the path stroke is 0.25 units.
			PositionPath.StrokeThickness = 0.5 / Scale;
		}

		void redrawKeyframes()
		{
			var null_layer = (CompLayerNull)DataContext;
			
			// Keyframe drawings are only refreshed for a selected layer.
			if (null_layer.IsSelected == false)
				return;

			for (int i = 0; i < null_layer.Properties[PositionPropertyIndex].KeyFrames.Count; i++)
			{
				var v = VisualHelper.FindVisualChildren<CompLayerKeyFrameDrawing>(KeyFramesControl.ItemContainerGenerator.ContainerFromIndex(i));
				foreach (var vi in v)
				{
					vi.redraw();
				}
			}
			PositionPath.StrokeThickness = 0.5 / Scale;
		}
		void redraw()
		{
			var null_layer = (CompLayerNull)DataContext;
			// The mesh for the current frame is built already shrunk by 1/Scale; only X and Y of
			// its points are used, so Z is dropped.
			var m = null_layer.CreateTransformedMesh(LfsRecordController.FrameIndex, new Vector3D(1 / Scale, 1 / Scale, 1 / Scale));
			GeometryGroup gg = new GeometryGroup();
			LineGeometry line;
			// LineIndexes holds pairs, hence the double step: with 6 indexes the segments are
			// (0,1), (2,3) and (4,5).
			for (int i = 0; i < m.NumLineIndexes; i++, i++)
			{
				line = new LineGeometry(new Point(m.Points[m.LineIndexes[i]].X, m.Points[m.LineIndexes[i]].Y),
										new Point(m.Points[m.LineIndexes[i + 1]].X, m.Points[m.LineIndexes[i + 1]].Y));
				line.Freeze();
				gg.Children.Add(line);
			}

			GeometryDrawing gd = new GeometryDrawing();
			gd.Geometry = gg;
			// A selected layer's lines are twice as wide: 2/Scale against 1/Scale.
			gd.Pen = new Pen(Brushes.Red, IsLayerSelected ? 2 / Scale : 1 / Scale);
			MainObject.Source = new DrawingImage(gd);
			MainObject.Stretch = Stretch.None;
			// An Image showing a DrawingImage places the drawing's bounds at its own origin, so
			// this translate puts the geometry back at its real coordinates.
			MainObject.RenderTransform = new TranslateTransform(gd.Bounds.Left, gd.Bounds.Top);

			var tg = new TransformGroup();
			// Scaling comes before the translate so the crosshair keeps a fixed screen size while
			// the offset to the mesh center stays unscaled.
			tg.Children.Add(new ScaleTransform(1 / Scale, 1 / Scale));
			tg.Children.Add(new TranslateTransform(m.CenterPoint.X, m.CenterPoint.Y));
			PositionCrossHair.RenderTransform = tg;

			// A parented layer's path depends on the parent's matrix, so it is rebuilt with every
			// redraw.
			if (null_layer.HasParentLayer == true)
			{
				DrawSubRectangles();
			}
		}

		void DrawSubRectangles()
		{
			var null_layer = (CompLayerNull)DataContext;
			// With no cached positions both the marks and the path are cleared.
			if (PositionPointCache == null || PositionPointCache.Count == 0)
			{
				PositionSubFrameRectangles.Source = null;
				PositionPath.Data = null;
				return;
			}

			// The parented matrix at the current frame, followed by the view matrix, maps each
			// cached position into viewport coordinates.
			var m = Matrix3D.Multiply(null_layer.GetParentedTransformMatrixAtFrame(LfsRecordController.FrameIndex, false), LfsRecordController.ViewTransformMatrix);
			Point3D p;
			GeometryGroup g = new GeometryGroup();
			StreamGeometry sg = new StreamGeometry();
			StreamGeometryContext ctx = sg.Open();
			GeometryGroup gg_rect = new GeometryGroup();
			gg_rect.FillRule = FillRule.Nonzero;
			// Each mark is a horizontal line of length 2r stroked with width 2r, which with the
			// pen's default flat caps gives a square: at Scale 1, r is 0.75 and each mark is 1.5
			// by 1.5.
			double r = 0.75 / Scale;

			for (int i = 0; i < PositionPointCache.Count; i++)
			{
				p = m.Transform(PositionPointCache[i].Value);
				if (null_layer.IsSelected == true)
				{
					var gs = new StreamGeometry();
					gs.FillRule = FillRule.EvenOdd;
					using (StreamGeometryContext sc = gs.Open())
					{
						sc.BeginFigure(new Point(p.X - r, p.Y), false, false);
						sc.LineTo(new Point(p.X + r, p.Y), true, false);
					}
					gs.Freeze();
					gg_rect.Children.Add(gs);
				}
				// The first point starts one open, unfilled figure and every later point extends
				// it, so the path joins positions in cache order.
				if (i == 0)
					ctx.BeginFigure(new Point(p.X, p.Y), false, false);
				else
					ctx.LineTo(new Point(p.X, p.Y), true, false);
			}
			ctx.Close();

			if (null_layer.IsSelected == true)
			{
				GeometryDrawing gd_rect = new GeometryDrawing();
				gd_rect.Geometry = gg_rect;
				gd_rect.Brush = Brushes.Beige;
				gd_rect.Pen = new Pen(Brushes.White, r * 2);
				gd_rect.Freeze();
				PositionSubFrameRectangles.Source = new DrawingImage(gd_rect);
				// Same bounds offset as the mesh image in redraw.
				PositionSubFrameRectangles.RenderTransform = new TranslateTransform(gd_rect.Bounds.Left, gd_rect.Bounds.Top);
			}
			else
				PositionSubFrameRectangles.Source = null;

			sg.Freeze();
			g.Children.Add(sg);
			PositionPath.Data = sg;
		}

		void Crosshair_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
			var null_layer = (CompLayerNull)DataContext;
			var PositionProperty = (CompLayerPropertyPoint3D)null_layer.Properties[PositionPropertyIndex];
			// A bound position cannot be dragged, so the press is ignored after being marked
			// handled.
			if (PositionProperty.HasBoundProperty == true)
				return;

			// On an animated property the drag targets a keyframe at the current frame; if none
			// exists the layer alone is selected and MouseMove creates one on the first real
			// movement.
			if (PositionProperty.IsAnimated == true)
			{
				_hasUnderlyingKeyFrame = true;
				var key = (CustomPoint3DKeyFrame)PositionProperty.GetKeyAtTime(LfsRecordController.FrameIndex);
				if (key == null)
				{
					_hasUnderlyingKeyFrame = false;

					if (null_layer.IsSelected == false)
					{
						LfsRecordController.project.DeselectAll();
						null_layer.IsSelected = true;
					}
				}
				else
				{
					// Other selections are cleared unless the key was already selected or a shift
					// key is held, so shift-click adds to the selection.
					if (key.IsSelected == false && Keyboard.IsKeyDown(Key.LeftShift) == false && Keyboard.IsKeyDown(Key.RightShift) == false)
						LfsRecordController.project.DeselectAll();
					key.IsSelected = true;
				}
			}
			else
			{
				_hasUnderlyingKeyFrame = false;
				LfsRecordController.project.DeselectAll();
				null_layer.IsSelected = true;
			}
			
			// Capturing on the main window and listening there keeps moves and the release
			// arriving after the pointer leaves the crosshair; hit testing is off for the drag.
			Application.Current.MainWindow.CaptureMouse();
			Application.Current.MainWindow.MouseMove += Crosshair_MouseMove;
			Application.Current.MainWindow.MouseUp += Crosshair_MouseUp;
			// Stored so MouseMove measures each delta in the same coordinate space.
			_prevPoint = e.GetPosition(null);
			this.IsHitTestVisible = false;
			_objectHasMoved = false;
			_objectMoveVec = new Vector3D();
		}

		private Point _prevPoint;
		private bool _objectHasMoved = false;
		/// <summary>
		/// Total drag in layer space, summed from every move and used once on release for the undo
		/// action.
		/// </summary>
		private Vector3D _objectMoveVec;

		void Crosshair_MouseUp(object sender, MouseButtonEventArgs e)
		{
			var null_layer = (CompLayerNull)DataContext;
			var PositionProperty = (CompLayerPropertyPoint3D)null_layer.Properties[PositionPropertyIndex];

			e.Handled = true;
			this.IsHitTestVisible = true;
			Application.Current.MainWindow.ReleaseMouseCapture();
			Application.Current.MainWindow.MouseMove -= Crosshair_MouseMove;
			Application.Current.MainWindow.MouseUp -= Crosshair_MouseUp;

			// A click without movement records nothing and creates no undo level.
			if (_objectHasMoved == true)
			{
				if (_hasUnderlyingKeyFrame == true)
				{
					// The negated sum is recorded as the offset, in one action, then one undo
					// level closes the drag.
					LfsRecordController.project.SubmitUserActionSelectedKeyFramePoint3DValueChange(new Vector3D(-_objectMoveVec.X, -_objectMoveVec.Y, -_objectMoveVec.Z));
				}
				else
				{
					LfsRecordController.RecordUserAction(new UserActionKeyFramePoint3DValueChanged()
					{
						LayerIndex = PositionProperty.ParentLayer.LayerIndex,
						PropertyIndex = PositionProperty.PropertyIndex,
						KeyFrameIndex = -1,
						ValueOffset = new Vector3D(-_objectMoveVec.X, -_objectMoveVec.Y, -_objectMoveVec.Z)
					});
				}
				LfsRecordController.CreateUndoLevel();
			}
			_objectHasMoved = false;
		}

		/// <summary>
		/// True when the drag acts on a keyframe at the current frame; set on press, or by the
		/// first move once a key is created.
		/// </summary>
		bool _hasUnderlyingKeyFrame = false;

		void Crosshair_MouseMove(object sender, MouseEventArgs e)
		{
			var point = e.GetPosition(null);
			// Delta is previous minus current, so moving right gives a negative X; a zero delta
			// returns before the drag counts as moved.
			Vector3D diff_v = new Vector3D(_prevPoint.X - point.X, _prevPoint.Y - point.Y, 0);
			_prevPoint = point;
			if (diff_v.X == 0 && diff_v.Y == 0)
				return;

			_objectHasMoved = true;

			var null_layer = (CompLayerNull)DataContext;
			var m = Matrix3D.Multiply(null_layer.GetParentedTransformMatrixAtFrame(LfsRecordController.FrameIndex, false), LfsRecordController.ViewTransformMatrix);
			// With offsets zeroed only the linear part is inverted, mapping the screen delta to a
			// direction in layer space.
			m.OffsetX = 0;
			m.OffsetY = 0;
			m.OffsetZ = 0;
			m.Invert();
			diff_v = m.Transform(diff_v);
			_objectMoveVec += diff_v / Scale;
			
			var PositionProperty = (CompLayerPropertyPoint3D)null_layer.Properties[PositionPropertyIndex];
			// First real move on an animated property without a key: a key is made at the current
			// frame, becomes the only selection and its creation is recorded so undo can remove
			// it; a null key ends the move unapplied.
			if (_hasUnderlyingKeyFrame == false && PositionProperty.IsAnimated == true)
			{
				var key = (CustomPoint3DKeyFrame)PositionProperty.SetKeyAtCurrentTime(LfsRecordController.FrameIndex);
				if (key == null)
					return;
				LfsRecordController.project.DeselectAll();
				key.IsSelected = true;
				_hasUnderlyingKeyFrame = true;
				LfsRecordController.RecordUserAction(new UserActionAddKeyframe()
				{
					LayerIndex = key.ParentLayer.LayerIndex,
					PropertyIndex = key.ParentProperty.PropertyIndex,
					KeyFrame = key.DataStructure()
				});
			}

			if (PositionProperty.IsAnimated == true)
			{
				LfsRecordController.project.TranslateSelectedKeyFrames(diff_v.X / Scale, diff_v.Y / Scale, diff_v.Z / Scale);
			}
			else
			{
				// Static value: at Scale 2 with identity matrices, a 10-pixel move right gives
				// diff X of -10, so CurrentXValue grows by 5.
				PositionProperty.CurrentXValue -= diff_v.X / Scale;
				PositionProperty.CurrentYValue -= diff_v.Y / Scale;
				PositionProperty.CurrentZValue -= diff_v.Z / Scale;
				PositionProperty.OnCurrentValueChange();
			}

			// The current transform matrix is rebuilt here only when no keyframe underlies the
			// drag.
			if (_hasUnderlyingKeyFrame == false)
				null_layer.SetCurrentTransformMatrix();

			null_layer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.Position;
			// Marks a position-only update and flips the flag so every bound view, this one
			// included, runs its redraw callback.
			null_layer.DoneUpdatingCurrentValues = !null_layer.DoneUpdatingCurrentValues;
		}

		/// <summary>
		/// Right-click opens the keyframe context menu through a new KeyImageControl that is never
		/// added to the tree; with no key at the current frame the event stays unhandled.
		/// </summary>
		void Crosshair_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			var null_layer = (CompLayerNull)DataContext;
			var PositionProperty = (CompLayerPropertyPoint3D)null_layer.Properties[PositionPropertyIndex];

			if (PositionProperty.HasBoundProperty == true)
				return;

			var key = (CustomPoint3DKeyFrame)PositionProperty.GetKeyAtTime(LfsRecordController.FrameIndex);
			if (key != null)
			{
				e.Handled = true;
				KeyImageControl KIC = new KeyImageControl();
				KIC.DataContext = key;
				KIC.SetupContextMenu();
				KIC.ContextMenu.IsOpen = true;
			}
		}
	}
}
