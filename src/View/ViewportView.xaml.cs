/*
 * A WPF control that shows the project's scene either in 3D through the active camera or as a flat
 * 2D map, and lets the user drag to move the camera or pan and zoom the map. On Loaded it binds
 * WorldCam and CurrentTrack one-way to the view model, mirrors the layer list into 3D objects and
 * builds both views. A track change loads the track mesh on a background worker and the track
 * bitmap on the UI thread. CurrentView decides which surface is visible and what mouse input does.
 * MapCoord, MapScale and WorldCam are turned into render transforms by apply2DTransform and
 * apply3DTransform, and on mouse up camera edits made during a drag are recorded as undoable user
 * actions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

using LFSRecord2.Model;
using LFSRecord2.Structures;
using System.Windows.Media.Imaging;
using LFSRecord2.Misc;

namespace LFSRecord2.View
{
	/// <summary>
	/// Interaction logic for ViewportView.xaml
	/// </summary>
	public partial class ViewportView : UserControl, IDisposable
	{
		/// <summary>
		/// Decides which surface is visible and how mouse input is read; it starts at Top, so after
		/// setup the 2D canvas shows and vp3D is hidden. It is changed only in SetNewViewType.
		/// </summary>
		private ViewportViews CurrentView = ViewportViews.Top;

		/// <summary>
		/// Created in Setup2DView as a transparent 2560 x 2560 placeholder; SetNewTrack later swaps
		/// its ImageSource for the track bitmap. It is shown for Top, Bottom and any other view not
		/// listed in SetTrackBackground.
		/// </summary>
		private System.Windows.Media.ImageDrawing _trackBitmapImage;
		/// <summary>
		/// Grey two-tone backdrop shown instead of the track bitmap for the Front, Back, Left and
		/// Right views.
		/// </summary>
		private System.Windows.Media.ImageDrawing _horizonBackGroundImage;

		/// <summary>
		/// Copy of CurrentTrack that DoWork reads on the worker thread, where reading the
		/// dependency property would need the UI thread's dispatcher. It is set in
		/// OnCurrentTrackChanged before SetNewTrack starts or queues the worker.
		/// </summary>
		private string _currentTrack = "";

		/// <summary>
		/// Added to vp3D once in Setup3DView; only its Content is replaced when a new mesh arrives.
		/// </summary>
		private System.Windows.Media.Media3D.ModelVisual3D _mvTrack = new System.Windows.Media.Media3D.ModelVisual3D();
		/// <summary>
		/// Holds the two lights and one model per track mesh object; Create3DWorld replaces it on
		/// every load, and apply3DTransform sets the camera transform on it.
		/// </summary>
		private System.Windows.Media.Media3D.Model3DGroup _mgTrack = new System.Windows.Media.Media3D.Model3DGroup();
		/// <summary>
		/// One entry per layer in AllLayers, kept in the same order so that indices from
		/// collection-change events address the matching entry. Only Null and ReplayData layers
		/// also have their visual added to vp3D.
		/// </summary>
		private List<LFSRecord2.View.ThreeD.Layer3DObject> _mvLayerObjects = new List<LFSRecord2.View.ThreeD.Layer3DObject>();
		/// <summary>
		/// Loads the track mesh off the UI thread; handlers are hooked in the constructor and
		/// unhooked in Dispose.
		/// </summary>
		private System.ComponentModel.BackgroundWorker _trackMeshImportWorker = new System.ComponentModel.BackgroundWorker();
		/// <summary>
		/// Set when a track change arrives while the worker is busy. Any number of such changes
		/// collapse into one restart, which reads the newest _currentTrack.
		/// </summary>
		private bool _trackMeshImportPending;

		/// <summary>
		/// Stays at the origin looking along -Y with Z up; the camera pose is applied by moving the
		/// world instead.
		/// </summary>
		private System.Windows.Media.Media3D.PerspectiveCamera _cam3D = new System.Windows.Media.Media3D.PerspectiveCamera();
		private System.Windows.Media.Media3D.DirectionalLight _sunLight;
		private System.Windows.Media.Media3D.AmbientLight _ambientLight;
		/// <summary>
		/// Snapshot of the active camera's values taken on mouse down and compared with the values
		/// on mouse up.
		/// </summary>
		private OrigCamState _origCam;

		private DrawingGroup image2DDrawings = new DrawingGroup();
		/// <summary>
		/// Last mouse position relative to this control, used to turn each move into a delta.
		/// </summary>
		private Point _prevPoint;

		/// <summary>
		/// Pan offset in screen pixels; apply2DTransform places the map centre at the canvas centre
		/// plus this offset.
		/// </summary>
		private Point MapCoord = new Point(0, 0);
		/// <summary>
		/// Centre of the 2560 x 2560 map image, so offsets are measured from its middle.
		/// </summary>
		private Point MapAnchor = new Point(1280, 1280);
		/// <summary>
		/// Zoom factor for the 2D map; the wheel keeps it at 0.25 or above.
		/// </summary>
		private double MapScale = 1.0;

		public string CurrentTrack
		{
			get { return (string)GetValue(CurrentTrackProperty); }
			set { SetValue(CurrentTrackProperty, value); }
		}
		/// <summary>
		/// The change callback copies the new name into _currentTrack and reloads the mesh and
		/// bitmap.
		/// </summary>
		public static DependencyProperty CurrentTrackProperty = DependencyProperty.Register("CurrentTrack", typeof(string), typeof(ViewportView),
		                                                                                    new FrameworkPropertyMetadata(OnCurrentTrackChanged));

		public LfsCamera WorldCam
		{
			get { return (LfsCamera)GetValue(WorldCamProperty); }
			set { SetValue(WorldCamProperty, value); }
		}

		/// <summary>
		/// Setup3DView writes its starting values into whichever LfsCamera this holds, which after
		/// Loaded is the view model's camera.
		/// </summary>
		public static DependencyProperty WorldCamProperty = DependencyProperty.Register("WorldCam", typeof(LfsCamera), typeof(ViewportView),
																						new FrameworkPropertyMetadata(new LfsCamera{}, OnWorldCamChanged));

		/// <summary>
		/// Worker handlers are attached once here and removed in Dispose.
		/// </summary>
		public ViewportView()
		{
			InitializeComponent();

			_trackMeshImportWorker.DoWork             += new DoWorkEventHandler(bgWorkerTrackMesh_DoWork);
			_trackMeshImportWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgWorkerTrackMesh_RunWorkerCompleted);
		}

		/// <summary>
		/// The field must be set before SetNewTrack, because the worker it may start reads
		/// _currentTrack rather than the property.
		/// </summary>
		private static void OnCurrentTrackChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((ViewportView)d)._currentTrack = ((ViewportView)d).CurrentTrack;
			((ViewportView)d).SetNewTrack();
		}

		/// <summary>
		/// In the 2D views camera changes are ignored here; SetNewViewType applies them when
		/// switching to ThreeD.
		/// </summary>
		private static void OnWorldCamChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (((ViewportView)d).CurrentView == ViewportViews.ThreeD)
			{
				((ViewportView)d).apply3DTransform();
			}
		}

		#region Track Mesh Import

		private void bgWorkerTrackMesh_DoWork(object sender, DoWorkEventArgs e)
		{
			// Path is StartupDirectory\data\smx\<track>_3DH.smx; unlike the bitmap path in
			// SetNewTrack, spaces in the name are kept.
			var trackMesh = new ThreeD.LfsTrackMesh(LfsRecordController.StartupDirectory + @"\data\smx\" + _currentTrack + @"_3DH.smx");

			if (trackMesh.Load())
			{
				e.Result = trackMesh;
				return;
			}

			// A failed Load is reported as a cancel, which the completed handler shows as a
			// missing file; exceptions thrown here arrive there as e.Error instead.
			e.Cancel = true;
		}

		/// <summary>
		/// Runs on the thread that started the worker, so it can show message boxes and build WPF
		/// 3D objects.
		/// </summary>
		private void bgWorkerTrackMesh_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Checked before error, cancel and result, so the outcome of a stale load is dropped;
			// IsBusy is already false here, which lets the worker restart for the newest track.
			if (_trackMeshImportPending) { _trackMeshImportPending = false; _trackMeshImportWorker.RunWorkerAsync(); return; }
			if (e.Error != null)
			{
				MessageBox.Show(e.Error.Message);
				return;
			}

			if (e.Cancelled)
			{
				MessageBox.Show("Problem loading track mesh '" + _currentTrack + "_3DH.smx'. File missing?");
				return;
			}

			// Result is read only after the error and cancel checks, because reading it for a
			// cancelled run throws.
			Create3DWorld((ThreeD.LfsTrackMesh)e.Result);
		}

		#endregion

		#region Initialization

		private void ViewportView_Loaded(object sender, RoutedEventArgs e)
		{
			// Bound before Setup3DView runs, so the starting camera values are written into the
			// view model's camera object.
			Binding binding = new Binding("WorldCam");
			binding.Mode   = BindingMode.OneWay;
			binding.Source = (ViewModel.ViewportViewModel)DataContext;
			SetBinding(WorldCamProperty, binding);

			foreach (var tempLayer in ((ViewModel.ViewportViewModel)DataContext).AllLayers)
			{
				var layer3DObject = new ThreeD.Layer3DObject(tempLayer);
				_mvLayerObjects.Add(layer3DObject);

				// Only Null and ReplayData layers are drawn in 3D; camera and other layers are
				// kept in the list, unrendered, so indices stay aligned.
				if ((tempLayer.LayerType == CompLayerTypes.Null) || (tempLayer.LayerType == CompLayerTypes.ReplayData))
				{
					vp3D.Children.Add(layer3DObject.LayerModelView);
				}
			}

			((ViewModel.ViewportViewModel)DataContext).AllLayers.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(AllLayers_CollectionChanged);

			// Scale list first shows the current 100%.
			UpdateViewportScaleComboBox();
			// Needs DataContext, so it runs here and not in the constructor.
			UpdateViewportViewsComboBox();

			// 3D is set up before 2D and both before the CurrentTrack binding, whose setup depends
			// on the drawings created here.
			Setup3DView();
			Setup2DView();

			// Bind the track last: a track already set calls SetNewTrack, which needs the views set up
			binding        = new Binding("CurrentTrack");
			binding.Mode   = BindingMode.OneWay;
			binding.Source = (ViewModel.ViewportViewModel)DataContext;
			SetBinding(CurrentTrackProperty, binding);
		}
		
		/// <summary>
		/// Mirrors the change into _mvLayerObjects by index and adds or removes visuals only for
		/// the layer types drawn in 3D.
		/// </summary>
		private void AllLayers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			ThreeD.Layer3DObject tempLayer;
			int                           ii;

			switch (e.Action)
			{
				case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
					for (ii = 0; ii < _mvLayerObjects.Count; ii++)
					{
						tempLayer = _mvLayerObjects[ii];
						vp3D.Children.Remove(tempLayer.LayerModelView);
					}

					// Remove calls on visuals that were never added to vp3D do nothing, so the
					// loop can go over every entry.
					_mvLayerObjects.Clear();
					break;

				case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
					foreach (CompLayerBase tempNewLayer in e.NewItems)
					{
						var tempLayer3DObj = new ThreeD.Layer3DObject(tempNewLayer);

						// Inserted at the collection's own index so later Remove events still find
						// the matching object.
						_mvLayerObjects.Insert(e.NewStartingIndex, tempLayer3DObj);
						if ((tempNewLayer.LayerType == CompLayerTypes.Null) || (tempNewLayer.LayerType == CompLayerTypes.ReplayData))
						{
							vp3D.Children.Add(tempLayer3DObj.LayerModelView);
						}
					}
					break;

				case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
					// Only the first removed item is read; OldStartingIndex addresses the mirrored
					// object because both lists share the same order.
					tempLayer = _mvLayerObjects[e.OldStartingIndex];
					_mvLayerObjects.RemoveAt(e.OldStartingIndex);
					// Type is read from the removed layer itself, so only visuals that were added
					// to vp3D are removed from it.
					if ((((CompLayerBase)e.OldItems[0]).LayerType == CompLayerTypes.Null) || (((CompLayerBase)e.OldItems[0]).LayerType == CompLayerTypes.ReplayData))
					{
						vp3D.Children.Remove(tempLayer.LayerModelView);
					}
					break;
			}

			// Camera layers may have been added or removed, so the view list is rebuilt; losing
			// the last camera while in 3D switches to Top.
			UpdateViewportViewsComboBox();
		}

		/// <summary>
		/// Used in combobox from user control. Created from list of possible map scales.
		/// </summary>
		private void UpdateViewportScaleComboBox()
		{
			// remove all items
			ScaleSelectionBox.Items.Clear();

			// add current scale
			ScaleSelectionBox.Items.Add(((int)Math.Round(MapScale * 100)) + "%");

			// Separator
			ScaleSelectionBox.Items.Add(new Separator());

			// add default scales
			ScaleSelectionBox.Items.Add("25%");
			ScaleSelectionBox.Items.Add("50%");
			ScaleSelectionBox.Items.Add("100%");
			ScaleSelectionBox.Items.Add("200%");
			ScaleSelectionBox.Items.Add("400%");
			ScaleSelectionBox.Items.Add("800%");

			// Index 0 is the current-scale entry, for example "150%" for MapScale 1.5; the
			// selection handler ignores this item, so selecting it here changes nothing.
			ScaleSelectionBox.SelectedIndex = 0;
		}

		private void UpdateViewportViewsComboBox()
		{
			var availableCameras = new List<string>();

			foreach (var layer in ((ViewModel.ViewportViewModel)DataContext).AllLayers)
			{
				// Only LookCamera and FreeCamera layers make "Active Camera" available.
				if ((layer.LayerType == CompLayerTypes.LookCamera) || (layer.LayerType == CompLayerTypes.FreeCamera))
				{
					availableCameras.Add(layer.LayerName);
				}
			}

			var viewList = new List<object>();

			if (availableCameras.Count > 0)
			{
				viewList.Add("Active Camera");
				viewList.Add(new Separator());
			}
			else if (CurrentView == ViewportViews.ThreeD)
			{ // No cameras in layers, change to top
				// The 3D view needs an active camera, so with none left the viewport drops back to
				// the top view.
				SetNewViewType("Top");
			}

			// add default views
			viewList.Add("Top");
			viewList.Add("Front");
			viewList.Add("Left");
			viewList.Add("Bottom");
			viewList.Add("Back");
			viewList.Add("Right");

			// A fresh list is assigned each time, replacing the old items.
			ViewSelectionBox.ItemsSource = viewList;

			switch (CurrentView)
			{
				case ViewportViews.ThreeD: ViewSelectionBox.Text = "Active Camera"; break;
				// Enum names match the list strings, so for example ViewportViews.Left shows as
				// "Left".
				default:                              ViewSelectionBox.Text = CurrentView.ToString();          break;
			}
		}

		#endregion

		#region Track Switching

		public void SetNewTrack()
		{
			// A null or empty track leaves both the mesh and the bitmap as they are.
			if (string.IsNullOrEmpty(CurrentTrack)) { return; }

			// A busy worker is not restarted; the flag makes its completed handler start a new
			// load.
			if (_trackMeshImportWorker.IsBusy) { _trackMeshImportPending = true; }
			else { _trackMeshImportWorker.RunWorkerAsync(); }

			// Spaces become underscores, so a track named "A B" is looked up as A_B.png under
			// data\bitmaps\tracks.
			string bitmapFileName = LfsRecordController.StartupDirectory + @"\data\bitmaps\tracks\" + CurrentTrack.Replace(" ", "_") + ".png";

			if (File.Exists(bitmapFileName))
			{
				// Replacing ImageSource on the drawing already held in image2DDrawings updates the
				// map without rebuilding the drawing group.
				_trackBitmapImage.ImageSource = new BitmapImage(new Uri(bitmapFileName, UriKind.Absolute));
			}
			else
			{
				// On a missing file the previous image stays, either the transparent placeholder
				// or the last track.
				MessageBox.Show(Application.Current.MainWindow, "Problem loading track bitmap : File does not exist (" + bitmapFileName + ")", "Track load error", MessageBoxButton.OK, MessageBoxImage.Error);
			}

			// 2560 is twice MapAnchor's 1280, so the anchor is the centre of the bitmap.
			_trackBitmapImage.Rect = new System.Windows.Rect(0, 0, 2560, 2560);
		}

		#endregion

		#region Draw Handling

		/// <summary>
		/// Puts exactly one background drawing in image2DDrawings for the given view.
		/// </summary>
		public void SetTrackBackground(ViewportViews newView)
		{
			switch (newView)
			{
				case ViewportViews.Bottom:
					image2DDrawings.Children.Clear();
					image2DDrawings.Children.Add(_trackBitmapImage);
					// Mirrors the bitmap top to bottom about its centre, since Create2DWorld sets
					// the render origin to (0.5, 0.5).
					Map2DImage.RenderTransform = new ScaleTransform(1, -1);

					break;

				case ViewportViews.Front:
				case ViewportViews.Back:
				case ViewportViews.Left:
				case ViewportViews.Right:
					image2DDrawings.Children.Clear();
					image2DDrawings.Children.Add(_horizonBackGroundImage);
					Map2DImage.RenderTransform = new ScaleTransform(1, 1);

					break;

				default:
					image2DDrawings.Children.Clear();
					image2DDrawings.Children.Add(_trackBitmapImage);
					Map2DImage.RenderTransform = new ScaleTransform(1, 1);

					break;
			}
		}

		private void Setup3DView()
		{
			// These writes change values inside the camera object without replacing it, so
			// OnWorldCamChanged is not raised by them.
			WorldCam.PosX    = 0.0;
			WorldCam.PosY    = 0.0;
			WorldCam.PosZ    = 20.0;
			WorldCam.Heading = 0.0;
			WorldCam.Pitch   = 0.0;
			WorldCam.Roll    = 0.0;
			WorldCam.FOV     = 60.0;

			// Fixed camera; apply3DTransform moves the world so this pose matches WorldCam.
			_cam3D.Position        = new System.Windows.Media.Media3D.Point3D(0.0, 0.0, 0.0);
			_cam3D.LookDirection   = new System.Windows.Media.Media3D.Vector3D(0.0, -1.0, 0.0);
			_cam3D.UpDirection     = new System.Windows.Media.Media3D.Vector3D(0.0, 0.0, 1.0);
			_cam3D.FieldOfView     = WorldCam.FOV;
			// The lights are put inside _mgTrack in Create3DWorld, so they get the same camera
			// transform as the track.
			_sunLight              = new System.Windows.Media.Media3D.DirectionalLight(System.Windows.Media.Colors.White, new System.Windows.Media.Media3D.Vector3D(-0.5, -0.5, -0.5));
			_ambientLight          = new System.Windows.Media.Media3D.AmbientLight(System.Windows.Media.Colors.SlateGray);

			vp3D.Camera   = _cam3D;
			// Added once while still empty; Create3DWorld fills its Content when a mesh arrives.
			vp3D.Children.Add(_mvTrack);
			// Hidden unless the view is ThreeD, which it is not at startup.
			vp3D.Visibility      = CurrentView == ViewportViews.ThreeD ? Visibility.Visible : Visibility.Hidden;
		}

		/// <summary>
		/// Builds a fresh model group for each loaded mesh rather than editing the shown one.
		/// </summary>
		private void Create3DWorld(ThreeD.LfsTrackMesh trackMesh)
		{
			// Detaches the old group before its replacement is built.
			_mvTrack.Content = null;
			_mgTrack         = new System.Windows.Media.Media3D.Model3DGroup();

			_mgTrack.Children.Add(_sunLight);
			_mgTrack.Children.Add(_ambientLight);

			for (int ii = 0; ii < trackMesh.NumObjects; ii++)
			{
				var mesh = new System.Windows.Media.Media3D.MeshGeometry3D();

				mesh.Positions       = new System.Windows.Media.Media3D.Point3DCollection(trackMesh.TrackMeshObjects[ii].Points);
				mesh.TriangleIndices = new System.Windows.Media.Int32Collection(trackMesh.TrackMeshObjects[ii].Tris);
				// Frozen geometry, brush and material cannot change, so WPF does not need to track
				// changes to them.
				mesh.Freeze();

				var brush = new System.Windows.Media.SolidColorBrush(trackMesh.TrackMeshObjects[ii].ObjectColor);
				brush.Freeze();

				var mat   = new System.Windows.Media.Media3D.DiffuseMaterial(brush);
				mat.Freeze();

				_mgTrack.Children.Add(new System.Windows.Media.Media3D.GeometryModel3D(mesh, mat));
			}

			if (CurrentView != ViewportViews.ThreeD) { vp3D.Visibility = Visibility.Hidden; }

			// The finished group is set as content in one step, after all children are added.
			_mvTrack.Content = _mgTrack;

			// The new group has no transform yet, so the current camera pose is applied to it and
			// to the layer visuals.
			apply3DTransform();
		}

		/// <summary>
		/// Expresses the camera pose as the inverse move of the world, because _cam3D never moves.
		/// Each rotation turns about the camera point (PosX, -PosY, PosZ), which stays fixed, then
		/// the translation moves that point to the origin. With the camera at (10, 5, 20), the
		/// point (10, -5, 20) is unchanged by the rotations and shifted by (-10, 5, -20) to (0, 0,
		/// 0).
		/// </summary>
		private void apply3DTransform()
		{
			_cam3D.FieldOfView            = WorldCam.FOV;
			var cameraTransform           = new Transform3DGroup();

			// Heading turns about Z, pitch about X with its sign flipped, and roll about Y; only
			// the axis direction matters, not its length.
			cameraTransform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0.0, 0.0, 2.0), WorldCam.Heading), WorldCam.PosX, -WorldCam.PosY, WorldCam.PosZ));
			cameraTransform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(2.0, 0.0, 0.0), -WorldCam.Pitch), WorldCam.PosX, -WorldCam.PosY, WorldCam.PosZ));
			cameraTransform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0.0, 2.0, 0.0), WorldCam.Roll), WorldCam.PosX, -WorldCam.PosY, WorldCam.PosZ));
			cameraTransform.Children.Add(new TranslateTransform3D(-WorldCam.PosX, WorldCam.PosY, -WorldCam.PosZ));

			// One transform object is shared by the track and all layer visuals, so they move
			// together.
			_mgTrack.Transform                = cameraTransform;

			foreach (ThreeD.Layer3DObject tempObj in _mvLayerObjects)
			{
				tempObj.LayerModelView.Transform = cameraTransform;
			}
		}

		private void Setup2DView()
		{
			var pattern1_stops = new GradientStopCollection();

			// Two stops 0.0002 apart form a hard edge at the middle, so the top half is lighter
			// grey and the bottom half darker.
			pattern1_stops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(255, 140, 140, 140), 0.0));
			pattern1_stops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(255, 140, 140, 140), (0.5 - 0.0001)));
			pattern1_stops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(255, 110, 110, 110), (0.5 + 0.0001)));
			pattern1_stops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(255, 110, 110, 110), 1.0));

			var pattern1 = new LinearGradientBrush();
			// Start and end points run straight down, so the edge is horizontal.
			pattern1.StartPoint = new Point(0.5, 0);
			pattern1.EndPoint   = new Point(0.5, 1);
			pattern1.GradientStops = pattern1_stops;

			var pattern1_geometrydrawing = new GeometryDrawing();
			pattern1_geometrydrawing.Geometry = new RectangleGeometry(new Rect(0.0, 0.0, 2560.0, 2560.0));
			pattern1_geometrydrawing.Brush    = pattern1;

			var pattern1_drawingimage = new DrawingImage(pattern1_geometrydrawing);
			pattern1_drawingimage.Freeze();

			_horizonBackGroundImage        = new ImageDrawing();
			_horizonBackGroundImage.ImageSource = pattern1_drawingimage;
			_horizonBackGroundImage.Rect        = new System.Windows.Rect(0.0, 0.0, 2560.0, 2560.0);

			// set dummy drawing image
			var pattern0_geometrydrawing = new GeometryDrawing();
			// Transparent placeholder so the map has a full-size 2560 square before any track
			// bitmap is loaded.
			pattern0_geometrydrawing.Geometry = new RectangleGeometry(new Rect(0.0, 0.0, 2560.0, 2560.0));
			pattern0_geometrydrawing.Brush    = Brushes.Transparent;

			var pattern0_drawingimage = new DrawingImage(pattern0_geometrydrawing);
			pattern0_drawingimage.Freeze();
			
			_trackBitmapImage                = new ImageDrawing();
			_trackBitmapImage.ImageSource    = pattern0_drawingimage;
			_trackBitmapImage.Rect           = new System.Windows.Rect(0.0, 0.0, 2560.0, 2560.0);

			// Needs both drawings created above, because SetTrackBackground adds one of them.
			Create2DWorld();

			if (CurrentView == ViewportViews.ThreeD)
			{
				tab2DCanvas.Visibility = Visibility.Hidden;
			}
			else
			{
				tab2DCanvas.Visibility = Visibility.Visible;
			}
		}

		private void Create2DWorld()
		{
			// The drawing group is not frozen, so later changes to its children show through this
			// DrawingImage.
			Map2DImage.Source                        = new DrawingImage(image2DDrawings);
			// Centre origin makes the Bottom view's vertical flip mirror the map in place.
			Map2DImage.RenderTransformOrigin         = new Point(0.5,0.5);

			SetTrackBackground(CurrentView);
			apply2DTransform();
		}

		private void viewportCanvas_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Stores the active camera's current values to diff against on mouse up; for any other
			// camera type the old snapshot is kept.
			switch (LfsRecordController.project.GetActiveCameraType())
			{
				case CameraTypes.LookCamera :
				{
					var tempLayer     = (CompLayerLookCamera)LfsRecordController.project.GetActiveCameraLayer();
					var currentPos    = (CompLayerPropertyPoint3D)tempLayer.Properties[(int)CompLayerLookCamera.PropertyTypes.Position];
					var currentLookAt = (CompLayerPropertyPoint3D)tempLayer.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt];

					_origCam = new OrigCamState { Position = new Point3D(currentPos.CurrentXValue, currentPos.CurrentYValue, currentPos.CurrentZValue),
					                              LookAt = new Point3D(currentLookAt.CurrentXValue, currentLookAt.CurrentYValue, currentLookAt.CurrentZValue) };

					break;
				}

				case CameraTypes.FreeCamera :
				{
					var tempLayer       = (CompLayerFreeCamera)LfsRecordController.project.GetActiveCameraLayer();
					var currentPos      = (CompLayerPropertyPoint3D)tempLayer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Position];
					var currentHeading  = (CompLayerPropertyDouble)tempLayer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Heading];
					var currentPitch    = (CompLayerPropertyDouble)tempLayer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Pitch];

					_origCam = new OrigCamState { Position = new Point3D(currentPos.CurrentXValue, currentPos.CurrentYValue, currentPos.CurrentZValue),
					                              Heading = currentHeading.CurrentValue,
					                              Pitch = currentPitch.CurrentValue };

					break;
				}
			}

			// Notify Camera
			Application.Current.MainWindow.CaptureMouse();

			Application.Current.MainWindow.MouseMove += new MouseEventHandler(this.viewportCanvas_MouseMove);
			Application.Current.MainWindow.MouseUp   += new MouseButtonEventHandler(this.viewportCanvas_MouseUp);

			// Start point for the first move delta.
			_prevPoint = e.GetPosition(this);
		}


		private void viewportCanvas_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// Removes the handlers added on mouse down; a new delegate for the same method and
			// target matches the stored one.
			Application.Current.MainWindow.ReleaseMouseCapture();
			Application.Current.MainWindow.MouseMove -= new MouseEventHandler(this.viewportCanvas_MouseMove);
			Application.Current.MainWindow.MouseUp   -= new MouseButtonEventHandler(this.viewportCanvas_MouseUp);

			switch (LfsRecordController.project.GetActiveCameraType())
			{
				case CameraTypes.LookCamera :
				{
					var tempLayer     = (CompLayerLookCamera)LfsRecordController.project.GetActiveCameraLayer();
					var currentPos    = (CompLayerPropertyPoint3D)tempLayer.Properties[(int)CompLayerLookCamera.PropertyTypes.Position];
					var currentLookAt = (CompLayerPropertyPoint3D)tempLayer.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt];

					var currentPos3D  = new Point3D(currentPos.CurrentXValue, currentPos.CurrentYValue, currentPos.CurrentZValue);

					// Each property that changed gets its own user action with the change as an
					// offset; for example Position going from (0, 0, 20) to (3, 0, 20) records (3,
					// 0, 0).
					if (_origCam.Position != currentPos3D)
					{
						var key    = (CustomPoint3DKeyFrame)currentPos.GetKeyAtTime(LfsRecordController.FrameIndex);
						// -1 marks that there is no keyframe at the current frame.
						var keyFrameIndex = key != null ? key.KeyFrameIndex : -1;

						LfsRecordController.RecordUserAction(
							new Model.UserActions.UserActionKeyFramePoint3DValueChanged
							{
								LayerIndex = tempLayer.LayerIndex, PropertyIndex = currentPos.PropertyIndex, KeyFrameIndex = keyFrameIndex,
								ValueOffset = Point3D.Subtract(currentPos3D, _origCam.Position)
							});
					}

					var currentLookAt3D = new Point3D(currentLookAt.CurrentXValue, currentLookAt.CurrentYValue, currentLookAt.CurrentZValue);

					if (_origCam.LookAt != currentLookAt3D)
					{
						var key    = (CustomPoint3DKeyFrame)currentLookAt.GetKeyAtTime(LfsRecordController.FrameIndex);
						var keyFrameIndex = key != null ? key.KeyFrameIndex : -1;

						LfsRecordController.RecordUserAction(
							new Model.UserActions.UserActionKeyFramePoint3DValueChanged
							{
								LayerIndex = tempLayer.LayerIndex, PropertyIndex = currentLookAt.PropertyIndex, KeyFrameIndex = keyFrameIndex,
								ValueOffset = Point3D.Subtract(currentLookAt3D, _origCam.LookAt)
							});
					}

					break;
				}

				case CameraTypes.FreeCamera :
				{
					var tempLayer       = (CompLayerFreeCamera)LfsRecordController.project.GetActiveCameraLayer();
					var currentPos      = (CompLayerPropertyPoint3D)tempLayer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Position];
					var currentHeading  = (CompLayerPropertyDouble)tempLayer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Heading];
					var currentPitch    = (CompLayerPropertyDouble)tempLayer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Pitch];
					var currentPos3D    = new Point3D(currentPos.CurrentXValue, currentPos.CurrentYValue, currentPos.CurrentZValue);

					if (_origCam.Position != currentPos3D)
					{
						var key    = (CustomPoint3DKeyFrame)currentPos.GetKeyAtTime(LfsRecordController.FrameIndex);
						var keyFrameIndex = key != null ? key.KeyFrameIndex : -1;

						LfsRecordController.RecordUserAction(
							new Model.UserActions.UserActionKeyFramePoint3DValueChanged
							{
								LayerIndex = tempLayer.LayerIndex, PropertyIndex = currentPos.PropertyIndex, KeyFrameIndex = keyFrameIndex,
								ValueOffset = Point3D.Subtract(currentPos3D, _origCam.Position)
							});
					}

					if (_origCam.Heading != currentHeading.CurrentValue)
					{
						var key    = (CustomDoubleKeyFrame)currentHeading.GetKeyAtTime(LfsRecordController.FrameIndex);
						var keyFrameIndex = key != null ? key.KeyFrameIndex : -1;

						LfsRecordController.RecordUserAction(
							new Model.UserActions.UserActionKeyFrameDoubleValueChanged
							{
								LayerIndex = tempLayer.LayerIndex, PropertyIndex = currentHeading.PropertyIndex, KeyFrameIndex = keyFrameIndex,
								ValueOffset = currentHeading.CurrentValue - _origCam.Heading
							});
					}

					if (_origCam.Pitch != currentPitch.CurrentValue)
					{
						var key    = (CustomDoubleKeyFrame)currentPitch.GetKeyAtTime(LfsRecordController.FrameIndex);
						var keyFrameIndex = key != null ? key.KeyFrameIndex : -1;

						LfsRecordController.RecordUserAction(
							new Model.UserActions.UserActionKeyFrameDoubleValueChanged
							{
								LayerIndex = tempLayer.LayerIndex, PropertyIndex = currentPitch.PropertyIndex, KeyFrameIndex = keyFrameIndex,
								ValueOffset = currentPitch.CurrentValue - _origCam.Pitch
							});
					}

					break;
				}
			}

			// Called on every mouse up, including 2D pans where no action was recorded.
			LfsRecordController.CreateUndoLevel();
		}

		private void viewportCanvas_MouseMove(object sender, MouseEventArgs e)
		{
			// Positions are relative to this control even though the event comes from the main
			// window.
			var mousePosition = e.GetPosition(this);
			Point movVector;

			if ((CurrentView == ViewportViews.ThreeD) && (LfsRecordController.project.Move3DAxesInvert))
			{
				movVector = new Point(mousePosition.X - _prevPoint.X, mousePosition.Y - _prevPoint.Y);
			}
			else
			{
				// The delta is previous minus current, so dragging right by 10 px gives X = -10;
				// only the 3D view with Move3DAxesInvert uses current minus previous.
				movVector = new Point(_prevPoint.X - mousePosition.X, _prevPoint.Y - mousePosition.Y);
			}

			_prevPoint = mousePosition;

			if (CurrentView == ViewportViews.ThreeD)
			{
				var newCamera = LfsRecordController.project.GetActiveCameraAtIndex(LfsRecordController.FrameIndex);

				// Without an active camera at the current frame a 3D drag does nothing.
				if (newCamera == null) { return; }

				if (e.LeftButton == MouseButtonState.Pressed)
				{
					if (newCamera.CameraType == CameraTypes.FreeCamera)
					{
						// get sphere rotation angle
						double cameraSphereAngle = (WorldCam.Heading / 360.0) * (Math.PI * 2);

						// Project rotation
						double projX = (Math.Cos(cameraSphereAngle) * movVector.X) - (Math.Sin(cameraSphereAngle) * movVector.Y);
						// The drag vector is rotated by the camera heading so a drag moves along
						// the camera's facing; at heading 0 the vector is unchanged. Dividing by
						// 10 maps 10 px to 1 world unit.
						double projY = (Math.Sin(cameraSphereAngle) * movVector.X) + (Math.Cos(cameraSphereAngle) * movVector.Y);

						newCamera.PosX -= (projX / 10.0);
						newCamera.PosY -= (projY / 10.0);
					}
					else if (newCamera.CameraType == CameraTypes.LookCamera)
					{
						// Zoom camera in to LookAt point, if ctrl key is pressed
						if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
						{
							// With Ctrl held, a vertical drag moves the camera along its line to
							// LookAt and a horizontal drag orbits it about LookAt.
							var camVectorToLookAt = Point3D.Subtract(newCamera.LookAt, new Point3D(newCamera.PosX, newCamera.PosY, newCamera.PosZ));

							// The move is skipped when it would leave less than 0.1 between camera
							// and target; from distance 5 a step of 4.95 would leave 0.05, so
							// nothing moves.
							if ((camVectorToLookAt.Length - movVector.Y) > 0.1)
							{
								camVectorToLookAt.Normalize();

								newCamera.PosX += camVectorToLookAt.X * movVector.Y;
								newCamera.PosY += camVectorToLookAt.Y * movVector.Y;
								newCamera.PosZ += camVectorToLookAt.Z * movVector.Y;
							}

							// Rotate relative origo rotation
							var camNewPos = MathHelper.RotateZ(movVector.X / 500.0, new Point3D(newCamera.PosX - newCamera.LookAt.X,
							                                                                      newCamera.PosY - newCamera.LookAt.Y,
							                                                                      newCamera.PosZ - newCamera.LookAt.Z));

							newCamera.PosX = newCamera.LookAt.X + camNewPos.X;
							newCamera.PosY = newCamera.LookAt.Y + camNewPos.Y;
							newCamera.PosZ = newCamera.LookAt.Z + camNewPos.Z;

							// Adjust heading so that its pointing at target
							var camHeadingVector = Point3D.Subtract(newCamera.LookAt, new Point3D(newCamera.PosX, newCamera.PosY, newCamera.PosZ));
							camHeadingVector.Normalize();

							// Looking along +Y gives atan2(1, 0) = 90 degrees, so heading 0; a
							// direction of (0, 0.707, -0.707) gives pitch 45, positive when
							// looking down.
							newCamera.Heading = Math.Atan2(camHeadingVector.Y, camHeadingVector.X) * (180 / Math.PI) - 90;
							newCamera.Pitch   = -Math.Atan2(camHeadingVector.Z, Math.Sqrt(camHeadingVector.X * camHeadingVector.X + camHeadingVector.Y * camHeadingVector.Y)) * (180 / Math.PI);
						}
						else
						{
							// get sphere rotation angle
							double cameraSphereAngle = (WorldCam.Heading / 360.0) * (Math.PI * 2);

							// Project rotation
							double projX = (Math.Cos(cameraSphereAngle) * movVector.X) - (Math.Sin(cameraSphereAngle) * movVector.Y);
							double projY = (Math.Sin(cameraSphereAngle) * movVector.X) + (Math.Cos(cameraSphereAngle) * movVector.Y);

							newCamera.PosX  -= (projX / 10.0);
							newCamera.PosY  -= (projY / 10.0);
							// A plain left drag pans the camera and its target by the same amount,
							// keeping the view direction.
							newCamera.LookAt = new Point3D(newCamera.LookAt.X - (projX / 10.0), newCamera.LookAt.Y - (projY / 10.0), newCamera.LookAt.Z);
						}
					}
				}
				else if (e.RightButton == MouseButtonState.Pressed)
				{
					// A right drag turns the camera by 1 degree per 10 px.
					newCamera.Heading += (movVector.X / 10.0);
					newCamera.Pitch   += (movVector.Y / 10.0);
					
					if (newCamera.CameraType == CameraTypes.LookCamera)
					{
						// Adjust LookAt to be at heading and pitch from camera pos
						var camVectorToLookAt = Point3D.Subtract(newCamera.LookAt, new Point3D(newCamera.PosX, newCamera.PosY, newCamera.PosZ));
						// Keeps the camera-to-target distance and rebuilds LookAt at that distance
						// along the new heading and pitch, measured from the camera position.
						var rotVec            = new Point3D(0, camVectorToLookAt.Length, 0);

						// Rotate LookAt position relative to camera position
						newCamera.LookAt = MathHelper.Point3DFromHeadingPitch(rotVec, newCamera.Heading, -newCamera.Pitch);
						newCamera.LookAt = new Point3D(newCamera.LookAt.X + newCamera.PosX, newCamera.LookAt.Y + newCamera.PosY, newCamera.LookAt.Z + newCamera.PosZ);
					}
				}

				((ViewModel.ViewportViewModel)DataContext).WorldCam = newCamera;
			}
			else // 2D view
			{
				if (e.LeftButton == MouseButtonState.Pressed)
				{
					// Subtracting previous-minus-current adds the mouse delta, so the map moves
					// one pixel per pixel of drag, whatever the zoom.
					MapCoord.X -= movVector.X;
					MapCoord.Y -= movVector.Y;

					apply2DTransform();
				}
			}
		}

		private void viewportCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			// Wheel zoom works only in 2D; at the 0.25 minimum, further zoom-out is ignored.
			if ((CurrentView != ViewportViews.ThreeD) && !(((MapScale <= 0.25) && (e.Delta < 0))))
			{
				// Gives the map point under the cursor, relative to the map centre, which should
				// stay under the cursor.
				var clickOrigin = TranslatePoint(e.GetPosition(this), Map2DImage);
				clickOrigin.X -= 1280.0;
				clickOrigin.Y -= 1280.0;

				double oldScale = MapScale;

				// A standard 120-unit notch changes the scale by 0.25; for example 1.0 becomes
				// 0.75 on one notch down. There is no upper bound.
				MapScale += ((double)e.Delta / 480);
				if (MapScale < 0.25) { MapScale = 0.25; }

				_adjustMapCoordAfterScale(oldScale, clickOrigin);

				apply2DTransform();
				UpdateViewportScaleComboBox();

				// Update all user controls who are interested in scale changes...
				Events.ServicesFactory.EventService.GetEvent<Events.ViewportScaleChangedEvent>().Publish(MapScale);
			}
		}

		private void ScaleSelectionBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Marked handled so the event does not bubble to parent selectors.
			e.Handled = true;

			if (e.AddedItems.Count < 1) { return; }

			string itemName = (string)e.AddedItems[0];

			// selectedItem is the current value and are displayed as 'current value',
			// avoid picking up and handling this item
			if (ScaleSelectionBox.Items.Count > 0)
			{
				// Skips the current-scale entry, including when the combo box sets it itself;
				// choosing a preset equal to it also changes nothing.
				if (itemName == (string)ScaleSelectionBox.Items[0]) { return; }
			}

			// Strips the trailing '%', so "200%" becomes 200 and MapScale 2.0.
			int newMapScale = int.Parse(itemName.Substring(0, itemName.Length - 1), CultureInfo.InvariantCulture);

			// set MapScaleFactor and adjust MapCoords, so that the viewport stays locked to center of canvas

			double oldMapScale = MapScale;

			MapScale = ((double)newMapScale / 100);

			// The fixed point for a preset is the canvas centre, not the cursor.
			var clickOrigin = TranslatePoint(new Point(Math.Round(tab3DCanvas.ActualWidth / 2), Math.Round(tab3DCanvas.ActualHeight / 2)), Map2DImage);
			clickOrigin.X -= 1280.0;
			clickOrigin.Y -= 1280.0;

			_adjustMapCoordAfterScale(oldMapScale, clickOrigin);


			// Rerender visible bitmap
			apply2DTransform();

			UpdateViewportScaleComboBox();

			// Update all user controls who are interested in scale changes...
			Events.ServicesFactory.EventService.GetEvent<Events.ViewportScaleChangedEvent>().Publish(MapScale);
		}

		/// <summary>
		/// Changes MapCoord by (old - new) × q so the point q stays on screen. With q = 100, old 1
		/// and new 2: shift = 100 - 50 = 50, MapCoord drops by 100, and the screen position w/2 + M
		/// + 100 becomes w/2 + M - 100 + 200, the same.
		/// </summary>
		private void _adjustMapCoordAfterScale(double oldScale, Point clickOrigin)
		{
			double newVsOld = (oldScale / MapScale);

			double shiftX   = clickOrigin.X - (clickOrigin.X * newVsOld);
			double shiftY   = clickOrigin.Y - (clickOrigin.Y * newVsOld);

			MapCoord.X -= shiftX * MapScale;
			MapCoord.Y -= shiftY * MapScale;
		}

		/// <summary>
		/// Places a map point p at ActualWidth/2 + MapCoord.X + MapScale × (p - 1280) on the
		/// canvas, before any transform on Map2DImage itself, and likewise for Y. With width 800,
		/// MapCoord 0, scale 2 and p = 1380, x is 400 + 200 = 600.
		/// </summary>
		private void apply2DTransform()
		{
			var mapTransform = new TransformGroup();

			mapTransform.Children.Add(new TranslateTransform(((MapCoord.X - MapAnchor.X) / MapScale) + tab3DCanvas.ActualWidth / 2,
			                                                 ((MapCoord.Y - MapAnchor.Y) / MapScale) + tab3DCanvas.ActualHeight / 2));
			mapTransform.Children.Add(new ScaleTransform(MapScale, MapScale,
			                                             1280 + tab3DCanvas.ActualWidth / 2,
			                                             1280 + tab3DCanvas.ActualHeight / 2));

			tab2DCanvas.RenderTransform = mapTransform;

			return;
		}

		private void ViewportView_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case System.Windows.Input.Key.N:
				{
					// N is marked handled and so goes no further; other keys pass through.
					e.Handled = true;
					break;
				}
			}
		}

		#endregion

		private void ViewSelectionBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			e.Handled = true;

			if (e.AddedItems.Count < 1)
			{
				// With nothing selected the list is rebuilt and the current view shown again.
				UpdateViewportViewsComboBox();
				return;
			}

			SetNewViewType((string)e.AddedItems[0]);
		}

		private void SetNewViewType(string item)
		{
			ViewportViews newView;

			switch (item)
			{
				case "Active Camera":  newView            = ViewportViews.ThreeD;    break;
				case "Top":            newView            = ViewportViews.Top;       break;
				case "Bottom":         newView            = ViewportViews.Bottom;    break;
				case "Front":          newView            = ViewportViews.Front;     break;
				case "Back":           newView            = ViewportViews.Back;      break;
				case "Left":           newView            = ViewportViews.Left;      break;
				case "Right":          newView            = ViewportViews.Right;     break;
				// Any string not listed, including an unexpected item, selects the 3D view.
				default:               newView            = ViewportViews.ThreeD;    break;
			}

			// Picking the current view again does nothing and publishes no event.
			if (newView == CurrentView) { return; }

			if (newView == ViewportViews.ThreeD)
			{
				// Scaling applies only to the 2D map, so the scale box is disabled in 3D.
				ScaleSelectionBox.IsEnabled = false;

				vp3D.Visibility       = Visibility.Visible;
				tab2DCanvas.Visibility = Visibility.Hidden;

				apply3DTransform();
			}
			else
			{
				ScaleSelectionBox.IsEnabled = true;

				SetTrackBackground(newView);

				// transfer 3d world to 2d world
				if (CurrentView == ViewportViews.ThreeD)
				{
					// Puts the map point (1280 + PosX, 1280 + PosY) at the canvas centre; at scale
					// 1 with PosX 100, MapCoord.X is -100 and map x 1380 is centred.
					MapCoord.X = -WorldCam.PosX * MapScale;
					MapCoord.Y = -WorldCam.PosY * MapScale;
				}

				apply2DTransform();

				tab2DCanvas.Visibility = Visibility.Visible;
				vp3D.Visibility       = Visibility.Hidden;
			}

			CurrentView = newView;

			// Stores the view on the controller and publishes it to other controls, after both
			// surfaces are updated.
			LfsRecordController.ViewportView = CurrentView;
			Events.ServicesFactory.EventService.GetEvent<Events.ViewportViewChangedEvent>().Publish(new Events.ViewportViewChangedEventArgs { Sender = this, View = CurrentView });
		}

		private void Viewport_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// The 2D transform depends on the canvas size, so it is rebuilt on resize; the 3D
			// camera needs no change.
			if (CurrentView != ViewportViews.ThreeD)
			{
				apply2DTransform();
			}
		}

		#region IDisposable Implementation

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Unhooks the worker handlers attached in the constructor and disposes the worker; a load
		/// still running is not cancelled here.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// free managed resources
				_trackMeshImportWorker.DoWork             -= new DoWorkEventHandler(bgWorkerTrackMesh_DoWork);
				_trackMeshImportWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(bgWorkerTrackMesh_RunWorkerCompleted);
				_trackMeshImportWorker.Dispose();
			}
		}

		#endregion

	}
}
