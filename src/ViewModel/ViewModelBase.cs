using System;
using System.ComponentModel;
using System.Windows;

namespace LFSRecord2.ViewModel
{
	/// <summary>
	/// Provides a base class from which all ViewModels in
	/// LFSR2 inherit.  This class provides an implementation
	/// for the INotifyPropertyChanged interface and a means
	/// of disposing itself when it has been removed from the
	/// ViewModel (see OnDispose).
	/// </summary>
	/// <remarks>
	/// The ViewModel is a design-pattern typically used
	/// in data binding scenarios (such as with WPF and
	/// Silverlight).
	/// </remarks>
	public abstract class ViewModelBase : DependencyObject, INotifyPropertyChanged, IDisposable
	{
		#region Constructors

		protected ViewModelBase()
		{
		}

		#endregion // Constructors

		#region INotifyPropertyChanged Members

		/// <summary>
		/// Raised when a public property of this object is set.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises this object's PropertyChanged event.
		/// </summary>
		/// <param name="propertyName">The property that has a new value.</param>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			// Copying the handler to a local keeps a subscriber that leaves between the null check
			// and the call from causing a NullReferenceException.
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
			{
				var e = new PropertyChangedEventArgs(propertyName);
				handler(this, e);
			}
		}

		#endregion // INotifyPropertyChanged Members

		#region IDisposable Members

		/// <summary>
		/// Invoked when this object is being removed from the application
		/// and will be subject to garbage collection.
		/// </summary>
		public void Dispose()
		{
			// Passing true marks this as an explicit Dispose call.
			this.Dispose(true);
			// Cleanup is already done here, so the finalizer is skipped.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Child classes can override this method to perform
		/// clean-up logic, such as removing event handlers.
		/// </summary>
		/// <param name="disposing">Whether the object is being disposed</param>
		protected virtual void Dispose(bool disposing)
		{
			// Clearing the event drops every subscriber, so this object no longer references them
			// and sends no further notifications. Overrides that skip the base call leave
			// subscribers attached.
			this.PropertyChanged = null;
		}

		#endregion // IDisposable Members
	}
}
