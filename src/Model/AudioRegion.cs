using System;
using System.ComponentModel;
using LFSRecord2.Misc;
using LFSRecord2.Model.Media;
using LFSRecord2.Model.Sound;
using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model
{
	/// <summary>
	/// An audio file from the media bin placed on an audio layer: its sample 0 plays at TimeOffset (seconds)
	/// </summary>
	public class AudioRegion : INotifyPropertyChanged
	{
		public Int32 UniqueID { get; set; }

		/// <summary>
		/// Index in the parent layer's AudioRegions
		/// </summary>
		public Int32 RegionIndex { get; set; }

		public AudioLayer ParentLayer { get; private set; }

		/// <summary>
		/// The audio file; the project points it at the new name when the media file is renamed
		/// </summary>
		public String AudioFilePath { get; set; }

		/// <summary>
		/// The sample data (null if the file is not loaded); the project repoints it when the media file is reloaded
		/// </summary>
		public WaveStream AudioStream { get; set; }

		/// <summary>
		/// The next byte of AudioStream to play; negative before the region starts
		/// </summary>
		public Int64 PlaybackPtr { get; set; }

		Double _timeOffset;
		public Double TimeOffset
		{
			get { return _timeOffset; }
			set
			{
				_timeOffset = value;
				OnPropertyChanged("TimeOffset");
			}
		}

		Double _startTime;
		/// <summary>
		/// Start of the part of the file shown, in seconds of the file
		/// </summary>
		public Double StartTime
		{
			get { return _startTime; }
			set
			{
				_startTime = value;
				OnPropertyChanged("StartTime");
			}
		}

		Double _endTime;
		/// <summary>
		/// End of the part of the file shown, in seconds of the file
		/// </summary>
		public Double EndTime
		{
			get { return _endTime; }
			set
			{
				_endTime = value;
				OnPropertyChanged("EndTime");
			}
		}

		Boolean _isSelected;
		public Boolean IsSelected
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

		public AudioRegion(AudioLayer parentLayer, Double timeOffset, MediaAudioIdent mediaIdent, WaveStream audioStream)
		{
			UniqueID = MathHelper.UniqueID;
			ParentLayer = parentLayer;
			_timeOffset = timeOffset;
			AudioFilePath = mediaIdent.AudioFilePath;
			AudioStream = audioStream;
			if (audioStream != null)
			{
				_endTime = audioStream.Duration;
			}
		}

		public AudioRegionData DataStructure()
		{
			return new AudioRegionData()
			{
				UniqueID = UniqueID,
				MediaFilePath = AudioFilePath,
				TimeOffset = TimeOffset,
				StartTime = StartTime,
				EndTime = EndTime,
				IsSelected = IsSelected
			};
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(String propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
