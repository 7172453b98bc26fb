using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media.Media3D;
using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model
{
    /// <summary>
    /// The base of all composition layers: identity, selection, parenting, properties, mesh and transforms.
    /// Transforms use WPF's row-vector convention: a point in layer space times the layer's matrix gives the point in its parent's space.
    /// </summary>
    public abstract class CompLayerBase : INotifyPropertyChanged, IDisposable
    {
        private string _layerName;
        private bool _isActiveCamera;
        private bool _isCollapsed;
        private bool _isSelected;
        private bool _doneUpdatingCurrentValues;
        private CompLayerBase _parentLayer;

        protected CompLayerBase()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Occurs when the layer is disposed (its views let go of it).
        /// </summary>
        public event EventHandler Disposed;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public int UniqueID { get; set; }

        public short LayerIndex { get; set; }

        public CompLayerTypes LayerType { get; protected set; }

        public string LayerName
        {
            get { return _layerName; }
            set
            {
                _layerName = value;
                OnPropertyChanged("LayerName");
            }
        }

        public bool IsActiveCamera
        {
            get { return _isActiveCamera; }
            set
            {
                _isActiveCamera = value;
                OnPropertyChanged("IsActiveCamera");
            }
        }

        public bool IsCollapsed
        {
            get { return _isCollapsed; }
            set
            {
                _isCollapsed = value;
                OnPropertyChanged("IsCollapsed");
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Gets or sets the layer this layer is parented to (null: none).
        /// </summary>
        public CompLayerBase ParentLayer
        {
            get { return _parentLayer; }
            set
            {
                _parentLayer = value;
                OnPropertyChanged("ParentLayer");
                OnPropertyChanged("HasParentLayer");
            }
        }

        public bool HasParentLayer
        {
            get { return _parentLayer != null; }
        }

        public List<CompLayerPropertyBase> Properties { get; protected set; }

        /// <summary>
        /// Gets the mesh the viewport draws for this layer, in layer space (null for layers that are not drawn).
        /// </summary>
        public CompLayerMeshBase LayerObjectMesh { get; protected set; }

        /// <summary>
        /// Gets or sets which current values were updated last; read by the views when DoneUpdatingCurrentValues toggles.
        /// </summary>
        public CompLayerPropertyUpdateTypes UpdatedCurrentValues { get; set; }

        /// <summary>
        /// Gets or sets a flag that is toggled each time the current values have been updated, so that bound views redraw.
        /// </summary>
        public bool DoneUpdatingCurrentValues
        {
            get { return _doneUpdatingCurrentValues; }
            set
            {
                _doneUpdatingCurrentValues = value;
                OnPropertyChanged("DoneUpdatingCurrentValues");
            }
        }

        public bool HasSelectedProperties()
        {
            return Properties.Any(p => p.IsSelected);
        }

        /// <summary>
        /// Brings the layer's mesh (center and look-at point) up to date with the values at the current frame;
        /// call it after the layer's values or parent changed. (The transforms themselves are computed on request, so they are never stale.)
        /// </summary>
        public void SetCurrentTransformMatrix()
        {
            SetMeshCenterPointAtFrame(LfsRecordController.FrameIndex);
            SetMeshLookAtPointAtFrame(LfsRecordController.FrameIndex);
        }

        /// <summary>
        /// Returns the transform from layer space to world space at the given frame: the layer's own transform (if includeSelf)
        /// followed by those of its parents.
        /// </summary>
        public Matrix3D GetParentedTransformMatrixAtFrame(int frame, bool includeSelf)
        {
            Matrix3D matrix = includeSelf ? GetTransformMatrixAtFrame(frame) : Matrix3D.Identity;
            for (CompLayerBase parent = _parentLayer; parent != null; parent = parent.ParentLayer)
            {
                matrix = Matrix3D.Multiply(matrix, parent.GetTransformMatrixAtFrame(frame));
            }
            return matrix;
        }

        /// <summary>
        /// Returns the layer's mesh at the given frame in view space: the mesh points scaled by scale (to keep their size on screen),
        /// then transformed with the layer, its parents and the viewport's view; CenterPoint and LookAtPoint unscaled.
        /// </summary>
        public CompLayerMeshBase CreateTransformedMesh(int frame, Vector3D scale)
        {
            SetMeshCenterPointAtFrame(frame);
            SetMeshLookAtPointAtFrame(frame);

            Matrix3D matrix = Matrix3D.Multiply(GetParentedTransformMatrixAtFrame(frame, true), LfsRecordController.ViewTransformMatrix);
            Matrix3D pointMatrix = Matrix3D.Identity;
            pointMatrix.Scale(scale);
            pointMatrix = Matrix3D.Multiply(pointMatrix, matrix);

            Point3D[] points = (Point3D[])LayerObjectMesh.Points.Clone();
            pointMatrix.Transform(points);
            return new CompLayerMeshBase(points, LayerObjectMesh.LineIndexes)
            {
                CenterPoint = matrix.Transform(LayerObjectMesh.CenterPoint),
                LookAtPoint = matrix.Transform(LayerObjectMesh.LookAtPoint)
            };
        }

        /// <summary>
        /// Returns the layer's data for undo / redo.
        /// </summary>
        public LayerData DataStructure()
        {
            LayerData data = new LayerData()
            {
                LayerIndex = LayerIndex,
                UniqueID = UniqueID,
                LayerType = LayerType,
                LayerName = LayerName,
                IsCollapsed = IsCollapsed,
                IsSelected = IsSelected,
                IsActiveCamera = IsActiveCamera,
                ParentLayerIndex = HasParentLayer ? ParentLayer.LayerIndex : -1,
                NumProperties = Properties.Count,
                Properties = new PropertyDataBase[Properties.Count]
            };
            for (int i = 0; i < Properties.Count; i++)
            {
                data.Properties[i] = Properties[i].DataStructure();
            }
            return data;
        }

        /// <summary>
        /// Returns the layer's own transform (without its parents) at the given frame.
        /// </summary>
        public abstract Matrix3D GetTransformMatrixAtFrame(int frame);

        /// <summary>
        /// Sets the mesh's LookAtPoint (in layer space) for the given frame.
        /// </summary>
        public abstract void SetMeshLookAtPointAtFrame(int frame);

        /// <summary>
        /// Sets the mesh's CenterPoint (in layer space) for the given frame.
        /// </summary>
        public abstract void SetMeshCenterPointAtFrame(int frame);

        /// <summary>
        /// Removes the parenting jump values for all properties of this layer.
        /// </summary>
        public abstract void RemoveParentingJump(CompLayerBase parentLayer);

        /// <summary>
        /// Adds the parenting jump values for all properties of this layer.
        /// </summary>
        public abstract void AddParentingJump();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                EventHandler handler = Disposed;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
                foreach (CompLayerPropertyBase property in Properties)
                {
                    property.Dispose();
                }
                Disposed = null;
                PropertyChanged = null;
            }
        }
    }
}
