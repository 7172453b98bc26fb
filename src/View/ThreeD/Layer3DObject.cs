/*
 * Shows a composition layer in a WPF 3D scene as a flat red 100-by-100 square and moves it to
 * match the layer. The constructor builds the square once and binds the DoneUpdatingCurrentValues
 * property to the same-named value on the layer. When that bound value changes, the property
 * callback calls ApplyLayerTransform. ApplyLayerTransform picks ApplyTransform for null layers or
 * ApplyReplayDataTransform for replay data layers. Either method replaces the model's Transform
 * with a new group; other layer types leave it unchanged.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using LFSRecord2.Model;

namespace LFSRecord2.View.ThreeD
{
    public class Layer3DObject : DependencyObject, INotifyPropertyChanged
    {

        public ModelVisual3D LayerModelView { get; set; }
        public CompLayerBase Layer { get; set; }

        /// <summary>
        /// The single model shared by the constructor and both transform methods, each of which
        /// overwrites its Transform.
        /// </summary>
        private GeometryModel3D LayerModelGeometry;

        /// <summary>
        /// WPF invokes the callback only when the effective value actually differs, so the layer
        /// must change the flag for every update it wants shown.
        /// </summary>
        public static readonly DependencyProperty DoneUpdatingCurrentValuesProperty = DependencyProperty.Register("DoneUpdatingCurrentValues", typeof(bool), typeof(Layer3DObject),new FrameworkPropertyMetadata(OnDoneUpdatingCurrentValuesChanged));
        public bool DoneUpdatingCurrentValues
        {
            get { return (bool)GetValue(DoneUpdatingCurrentValuesProperty); }
            set { SetValue(DoneUpdatingCurrentValuesProperty, value); }
        }

        private static void OnDoneUpdatingCurrentValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Layer3DObject)d).ApplyLayerTransform();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying to a local keeps a concurrent unsubscribe from nulling the delegate between
            // the check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if(handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        public Layer3DObject(CompLayerBase layer)
        {
            LayerModelView = new ModelVisual3D();
            Layer = layer;

            // Corners (0,0,0), (100,0,0), (100,0,100) and (0,0,100) make a square in the XZ plane
            // at Y = 0, with p0 at the origin.
            MeshGeometry3D geometry = new MeshGeometry3D();
            Point3D p0 = new Point3D();
            Point3D p1 =new Point3D(100,0,0);
            Point3D p2 = new Point3D(100, 0, 100);
            Point3D p3 = new Point3D(0, 0, 100);
            geometry.Positions.Add(p0);
            geometry.Positions.Add(p1);
            geometry.Positions.Add(p2);
            geometry.Positions.Add(p3);


            // Two triangles, 0-1-2 and 0-2-3, share the diagonal from p0 to p2 and together cover
            // the square.
            geometry.TriangleIndices.Add(0);
            geometry.TriangleIndices.Add(1);
            geometry.TriangleIndices.Add(2);
            geometry.TriangleIndices.Add(0);
            geometry.TriangleIndices.Add(2);
            geometry.TriangleIndices.Add(3);

            // Both come out as (0,-10000,0): for example, (100,0,0) crossed with (0,0,100) gives
            // (0,-10000,0).
            geometry.Normals.Add(CalculateNormal(p0, p1, p2));
            geometry.Normals.Add(CalculateNormal(p0, p2, p3));

            MaterialGroup mat = new MaterialGroup();
            mat.Children.Add(new DiffuseMaterial(Brushes.Black));
            // Emissive red is added regardless of lights, so the square reads as red even with the
            // black diffuse and no lighting.
            mat.Children.Add(new EmissiveMaterial(Brushes.Red));
            LayerModelGeometry = new GeometryModel3D(geometry,mat);
            // The same material on the back side keeps the square visible when viewed from below.
            LayerModelGeometry.BackMaterial = mat;
            LayerModelView.Content = LayerModelGeometry;

            Binding binding = new Binding("DoneUpdatingCurrentValues");
            binding.Source = Layer;
            BindingOperations.SetBinding(this, DoneUpdatingCurrentValuesProperty, binding);
            // Called directly so the square is placed at construction, whether or not setting the
            // binding triggered the callback.
            ApplyLayerTransform();
        }
        /// <summary>
        /// Crosses the edges p0→p1 and p1→p2; the result is not normalized, and its length is twice
        /// the triangle's area.
        /// </summary>
        private static Vector3D CalculateNormal(Point3D p0, Point3D p1, Point3D p2)
        {
            Vector3D v0 = new Vector3D(p1.X - p0.X, p1.Y - p0.Y, p1.Z - p0.Z);
            Vector3D v1 = new Vector3D(p2.X - p1.X, p2.Y - p1.Y, p2.Z - p1.Z);

            return Vector3D.CrossProduct(v0, v1);
        }

        // Apply the layer's current values to the object (only Null and Replay Data layers are shown in 3D).
        public void ApplyLayerTransform()
        {
            if (Layer.LayerType == CompLayerTypes.Null)
            {
                ApplyTransform();
            }
            else if (Layer.LayerType == CompLayerTypes.ReplayData)
            {
                ApplyReplayDataTransform();
            }
        }

        // Apply current transform values to null object.
        public void ApplyTransform()
        {
            // The cast throws InvalidCastException unless Layer is a CompLayerNull, so direct
            // callers must check the type first.
            CompLayerNull layer = (CompLayerNull)Layer;
            // The anchor point is the pivot for the scale and all three rotations.
            Point3D nullPOI = new Point3D(((CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerNull.PropertyTypes.AnchorPoint]).CurrentXValue, ((CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerNull.PropertyTypes.AnchorPoint]).CurrentYValue, ((CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerNull.PropertyTypes.AnchorPoint]).CurrentZValue);
            Transform3DGroup t3DGroup = new Transform3DGroup();
            // Apply in reverse order
            t3DGroup.Children.Add(new ScaleTransform3D(((CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerNull.PropertyTypes.Scale]).CurrentXValue, ((CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerNull.PropertyTypes.Scale]).CurrentYValue, ((CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerNull.PropertyTypes.Scale]).CurrentZValue, nullPOI.X, nullPOI.Y, nullPOI.Z));
            // Angles are in degrees, and the axis length does not matter because the rotation uses
            // only the axis direction.
            t3DGroup.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 2, 0), ((CompLayerPropertyDouble)layer.Properties[(int)CompLayerNull.PropertyTypes.YRotation]).CurrentValue), nullPOI.X, nullPOI.Y, nullPOI.Z));
            t3DGroup.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 2), -((CompLayerPropertyDouble)layer.Properties[(int)CompLayerNull.PropertyTypes.ZRotation]).CurrentValue), nullPOI.X, nullPOI.Y, nullPOI.Z));
            t3DGroup.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(2, 0, 0), ((CompLayerPropertyDouble)layer.Properties[(int)CompLayerNull.PropertyTypes.XRotation]).CurrentValue), nullPOI.X, nullPOI.Y, nullPOI.Z));
            // The anchor stays fixed under the earlier steps and then lands at (PosX, -PosY,
            // PosZ): anchor (10,20,0) and position (50,30,5) give translation (40,-50,5), which
            // moves the anchor to (50,-30,5).
            t3DGroup.Children.Add(new TranslateTransform3D(((CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerNull.PropertyTypes.Position]).CurrentXValue - nullPOI.X, -((CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerNull.PropertyTypes.Position]).CurrentYValue - nullPOI.Y, ((CompLayerPropertyPoint3D)layer.Properties[(int)CompLayerNull.PropertyTypes.Position]).CurrentZValue - nullPOI.Z));
            
            LayerModelGeometry.Transform = t3DGroup;
        }

        // Apply the replay data car's position and heading at the current frame to the object.
        public void ApplyReplayDataTransform()
        {
            // Reads values at the controller's current frame instead of the Current values that
            // ApplyTransform uses.
            Point3D position = (Point3D)Layer.Properties[(int)CompLayerReplayData.PropertyTypes.Position].GetValueAtFrame(LfsRecordController.FrameIndex);
            double heading = (double)Layer.Properties[(int)CompLayerReplayData.PropertyTypes.Heading].GetValueAtFrame(LfsRecordController.FrameIndex);
            Transform3DGroup t3DGroup = new Transform3DGroup();
            // Rotates about the Z axis through the origin, which is corner p0, and then translates
            // with Y negated as in ApplyTransform.
            t3DGroup.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 2), -heading)));
            t3DGroup.Children.Add(new TranslateTransform3D(position.X, -position.Y, position.Z));

            LayerModelGeometry.Transform = t3DGroup;
        }
    }
}
