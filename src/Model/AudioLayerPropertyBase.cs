/*
 * Holds the shared state of one audio layer property: its owning layer, index, name, value type
 * and meaning, plus selection and animation flags. Subclasses fill these through the protected
 * setters. Bound views are told of changes through INotifyPropertyChanged. Disposing drops the
 * parent reference and every change subscriber.
 */
using System;

using System.ComponentModel;

using LFSRecord2.Model.Undo;
using LFSRecord2.Model.Media;

namespace LFSRecord2.Model
{
    public class AudioLayerPropertyBase : INotifyPropertyChanged, IDisposable
    {

        private Boolean _isSelected;
        protected Boolean _isAnimated;
        public Boolean Initializing { get; set; }
        public AudioLayer ParentLayer { get; protected set; }

        public Int32 PropertyIndex { get; protected set; }
        public String PropertyName { get; protected set; }
        public LayerPropertyValueTypes PropertyValueType { get; protected set; }
        public LayerPropertyValueMeaning PropertyValueMeaning { get; protected set; }

        public Boolean IsSelected
        {
            get { return _isSelected; }
            // Raises IsSelected only when the value actually flips, so setting the same value
            // twice fires nothing.
            set {
                Boolean old = _isSelected;
                _isSelected = value;
                if (old != _isSelected) OnPropertyChanged("IsSelected");
            }
        }

        public Boolean IsAnimated
        {
            get { return _isAnimated; }
            // Unlike IsSelected, setting this raises no change notification, so bindings to
            // IsAnimated do not refresh on their own.
            set { _isAnimated = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                // This is what deals with the data-binding
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed path clears the parent link and the PropertyChanged subscriber list;
        /// with disposing false nothing is released.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                ParentLayer = null;
                PropertyChanged = null;
            }
        }
    }
}
