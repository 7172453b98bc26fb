using LFSRecord2.Events;
using LFSRecord2.Misc;
using LFSRecord2.Model;
using LFSRecord2.Structures;
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace LFSRecord2.ViewModel
{
	public class ViewportViewModel : ViewModelBase
	{
		public static readonly DependencyProperty CurrentTrackProperty =
			DependencyProperty.Register("CurrentTrack", typeof(String), typeof(ViewportViewModel));

		/// <summary>
		/// WPF shares this one default LfsCamera as the WorldCam of every ViewportViewModel until
		/// that instance sets its own.
		/// </summary>
		public static readonly DependencyProperty WorldCamProperty =
			DependencyProperty.Register("WorldCam", typeof(LfsCamera), typeof(ViewportViewModel),
										new PropertyMetadata(new LfsCamera()));

		public static readonly DependencyProperty CurrentFrameProperty =
			DependencyProperty.Register("CurrentFrame", typeof(Int32), typeof(ViewportViewModel), new PropertyMetadata(0));

		
		public ObservableCollection<CompLayerBase> AllLayers
		{
			get;
			private set;
		}

		public bool CamMovesCurrentValues
		{
			get
			{
				return this._camMovesCurrentValues;
			}
			set
			{
				this._camMovesCurrentValues = value;
				OnPropertyChanged("CamMovesCurrentValues");
			}
		}

		public String CurrentTrack
		{
			get
			{
				return (String)GetValue(ViewportViewModel.CurrentTrackProperty);
			}
			set
			{
				SetValue(ViewportViewModel.CurrentTrackProperty, value);
			}
		}

		public LfsCamera WorldCam
		{
			get
			{
				return (LfsCamera)GetValue(ViewportViewModel.WorldCamProperty);
			}
			
			set
			{
				SetValue(ViewportViewModel.WorldCamProperty, value);
				// Raising WorldCam runs OnMyWorldCamChanged, which publishes WorldCamChangedEvent
				// with this as Sender. OnWorldCamChanged skips senders of this type, so the camera
				// does not come back here.
				OnPropertyChanged("WorldCam");

				// Only cameras set through this property reach the project's active camera.
				// Cameras from the event bypass the setter.
				if (this._camMovesCurrentValues)
				{
					LFSRecord2.Model.LfsRecordController.project.SetActiveCameraValues(this.WorldCam, true);
				}
			}
		}

		/// <summary>
		/// The current frame of the project
		/// </summary>
		public Int32 CurrentFrame
		{
			get
			{
				return (Int32)GetValue(ViewportViewModel.CurrentFrameProperty);
			}

			set
			{
				SetValue(ViewportViewModel.CurrentFrameProperty, value);
			}
		}

		bool _camMovesCurrentValues = true;

		public ViewportViewModel()
		{
			// This is the project's own collection, not a copy, so layer changes in the project
			// show here.
			this.AllLayers = LfsRecordController.project.Layers;
			
			this.PropertyChanged += this.OnMyWorldCamChanged;

			
			// Subscribe to the world cam change event
			ServicesFactory.EventService.GetEvent<WorldCamChangedEvent>().Subscribe(
				this.OnWorldCamChanged);

			// Also subscribe to frame number changes
			ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Subscribe(
				this.OnCurrentFrameChanged, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.UIThread);
			
			// Listen for track changes
			ServicesFactory.EventService.GetEvent<TrackChangedEvent>().Subscribe(
				this.OnTrackChanged, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.UIThread);
		}

		public void OnTrackChanged(String trackName)
		{
			this.CurrentTrack = trackName;
		}

		/// <summary>
		/// Called if world cam changes, pushes new world cam to LfsWorld
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void OnMyWorldCamChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName != "WorldCam") return;
			ServicesFactory.EventService.GetEvent<WorldCamChangedEvent>().Publish(
				new WorldCamChangedEventArgs { Sender = this, Cam = this.WorldCam });
		}

		/// <summary>
		/// Called if world cam changes, gets new world cam from LfsWorld
		/// </summary>
		/// <param name="e"></param>
		void OnWorldCamChanged(WorldCamChangedEventArgs e)
		{
			// Ignore if event came from a viewport
			if (e.Sender == null || e.Sender.GetType() != typeof(ViewportViewModel))
			{
				// SetValue is used instead of the WorldCam setter, so a camera from elsewhere is
				// neither published again nor written into the active camera values. Events from
				// any ViewportViewModel are skipped, not only this one's. A null Sender counts as
				// coming from outside.
				SetValue(ViewportViewModel.WorldCamProperty, e.Cam);
			}
		}

		/// <summary>
		/// Called when current frame of project is changed from somewhere outside this class,
		/// also called if Simulator changes frame index
		/// </summary>
		/// <param name="e"></param>
		private void OnCurrentFrameChanged(FrameIndexChangedEventArgs e)
		{
			// Ignore if event came from a viewport
			if (e.Sender == null || e.Sender.GetType() != typeof(ViewportViewModel))
			{
				// This runs on the UI thread, as subscribed, because a dependency property may
				// only be set on the thread that owns this object. Frames from any
				// ViewportViewModel are skipped, like cameras.
				SetValue(ViewportViewModel.CurrentFrameProperty, e.NewFrameIndex);
			}
		}

		/// <summary>
		/// Stops listening to the events the constructor subscribed to
		/// </summary>
		/// <param name="disposing">Whether the object is being disposed</param>
		protected override void Dispose(bool disposing)
		{
			// Each handler must be the same method that was subscribed, or the event keeps this
			// view model alive.
			ServicesFactory.EventService.GetEvent<WorldCamChangedEvent>().Unsubscribe(this.OnWorldCamChanged);
			ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Unsubscribe(this.OnCurrentFrameChanged);
			ServicesFactory.EventService.GetEvent<TrackChangedEvent>().Unsubscribe(this.OnTrackChanged);

			base.Dispose(disposing);
		}
	}
}
