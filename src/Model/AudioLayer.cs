using LFSRecord2.Model.Media;
using LFSRecord2.Model.Sound;
using LFSRecord2.Model.Undo;
using LFSRecord2.Misc;
using LFSRecord2.Structures;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace LFSRecord2.Model
{
	public class AudioLayer : INotifyPropertyChanged, IDisposable
	{
		public enum PropertyTypes
		{
			Volume
		}

		[Flags]
		public enum PropertyTypesFlags
		{
			None = 0,
			Volume = 1,
		}

		private const double TO_FLOAT_DIV = 2147483647.0;

		#region Fields - Public

		public Int16 LayerIndex
		{
			get;
			set;
		}

		public Int32 UniqueID
		{
			get;
			set;
		}

		public CompLayerTypes LayerType
		{
			get;
			protected set;
		}

		String _layerName = "";

		public String LayerName
		{
			get
			{
				return this._layerName;
			}
			set
			{
				this._layerName = value;
				OnPropertyChanged("LayerName");
			}
		}

		private Boolean _isCollapsed = true;

		public Boolean IsCollapsed
		{
			get
			{
				return _isCollapsed;
			}
			set
			{
				this._isCollapsed = value;
				OnPropertyChanged("IsCollapsed");
			}
		}

		private Boolean _isSelected = false;
		public Boolean IsSelected
		{
			get
			{
				return this._isSelected;
			}
			set
			{
				Boolean oldIsSelected = this._isSelected;
				this._isSelected = value;

				// Only fire event if Is Selected has actually changed
				if (oldIsSelected != this._isSelected)
				{
					this.OnPropertyChanged("IsSelected");
				}
			}
		}

		private Boolean _isMuted = false;
		public Boolean IsMuted
		{
			get
			{
				return this._isMuted;
			}
			set
			{
				this._isMuted = value;

				this.OnPropertyChanged("IsMuted");
			}
		}

		#endregion

		#region Fields - Private

		List<AudioRegion> _audioRegionStore = new List<AudioRegion>();

		SortableObservableCollection<AudioRegion> _audioRegions;

		public SortableObservableCollection<AudioRegion> AudioRegions
		{
			get
			{
				if (this._audioRegions == null)
				{
					this._audioRegions = new SortableObservableCollection<AudioRegion>(this._audioRegionStore);
				}
				return this._audioRegions;
			}
		}

		public List<AudioLayerPropertyBase> Properties
		{
			get;
			protected set;
		}
		#endregion

		public Boolean HasSelectedProperties()
		{
			foreach (AudioLayerPropertyBase lp in this.Properties)
			{
				if (lp.IsSelected)
				{
					return true;
				}
			}

			return false;
		}

		// IMPLEMENT INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(String propertyName)
		{
			PropertyChangedEventHandler handler = this.PropertyChanged;

			if (handler != null)
			{
				PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
				handler(this, e);
			}
		}

		public AudioLayer(Int16 layerIndex, String layerName, Object audioLock)
		{
			this.UniqueID = MathHelper.UniqueID;
			this.LayerIndex = layerIndex;
			this.LayerType = CompLayerTypes.Audio;
			this.LayerName = layerName;
			this._audioLock = audioLock;
			this.Properties = new List<AudioLayerPropertyBase>();
		}

		#region IDisposable Members

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		public event EventHandler Disposed;

		protected virtual void Dispose(Boolean disposing)
		{
			if (disposing)
			{
				this.Properties.Clear();

				EventHandler handler = this.Disposed;
				if (handler != null)
				{
					EventArgs e = new EventArgs();
					handler(this, e);
				}

				// remove all handlers (just in case)
				this.PropertyChanged = null;
				this.Disposed = null;
			}
		}
		#endregion

		#region Audio Methods

		double _position;

		public double Position
		{
			get
			{
				return this._position;
			}
			set
			{
				this._position = value;

				lock (this._audioLock)
				{
					foreach (AudioRegion ar in this.AudioRegions)
					{
						if (ar.AudioStream != null)
						{
							ar.PlaybackPtr = (Int64)((this._position - ar.TimeOffset) * (ar.AudioStream.Format.nBlockAlign * LfsRecordController.Mixer.SampleRate));
							ar.PlaybackPtr -= ar.PlaybackPtr % ar.AudioStream.Format.nBlockAlign;
						}
					}
				}
			}
		}

		float[][] _channelBuffer;

		object _audioLock;

		public Single[][] ReadAudio(WaveFormatEx format, Int32 channelBufNumSamples, Int32 channelBufSize)
		{
			if (this._channelBuffer == null || this._channelBuffer.Length != format.nChannels)
			{
				this._channelBuffer = new float[format.nChannels][];
			}

			Int32 ch;

			for (ch = 0; ch < format.nChannels; ch++)
			{
				if (this._channelBuffer[ch] == null || this._channelBuffer[ch].Length != channelBufSize)
				{
					this._channelBuffer[ch] = new float[channelBufSize];
				}

				Array.Clear(this._channelBuffer[ch], 0, channelBufSize);
			}

			Int32 iterator;
			Int64 playbackStop;
			ByteBuffer audio;

			Single newVal;

			Int32 bytesPerMonoSample;
			Byte[] tempWord = new Byte[4];
			Int32 tempWordOffset;

			Int32 i;
			Int32 j;

			lock (this._audioLock)
			{
				foreach (AudioRegion ar in this.AudioRegions)
				{
					if (ar.AudioStream != null)
					{
						// Check whether we need to play this region or not
						if (this.IsMuted || ar.PlaybackPtr + ar.AudioStream.Format.nBlockAlign * channelBufNumSamples < 0 ||
							ar.PlaybackPtr >= ar.AudioStream.Length)
						{
							// Set pointer one step forward and go to next audio region
							ar.PlaybackPtr += ar.AudioStream.Format.nBlockAlign * channelBufNumSamples;

							continue;
						}

						if (ar.PlaybackPtr < 0)
						{
							iterator = -(Int32)(ar.PlaybackPtr / ar.AudioStream.Format.nBlockAlign);
							ar.AudioStream.Position = 0;
							ar.PlaybackPtr = 0;
						}
						else
						{
							ar.AudioStream.Position = ar.PlaybackPtr;
							iterator = 0;
						}

						playbackStop = ar.PlaybackPtr + ((channelBufNumSamples - iterator) * ar.AudioStream.Format.nBlockAlign);
						if (playbackStop > ar.AudioStream.Length)
						{
							playbackStop = ar.AudioStream.Length;
						}

						// the buffer will hold the inverted bytes in cause the wave is in big endian, 
						// so the data is always in little endian format
						audio = new ByteBuffer((Int32)(playbackStop - ar.PlaybackPtr), (ar.AudioStream.AudioType == WaveTypes.Aif) ? EndianTypes.BigEndian : EndianTypes.LittleEndian);

						ar.AudioStream.Read(audio.Buf, 0, (Int32)(playbackStop - ar.PlaybackPtr));

						audio.Position = 0;
						newVal = 0;

						// Current number of bytes per sample for a single channel of audio
						// We only support 8-bit, 16-bit, 24-bit and 32-bit here, anything else is unimplemented
						bytesPerMonoSample = ar.AudioStream.Format.nBlockAlign / ar.AudioStream.Format.nChannels;

						tempWord = new Byte[4];

						// position of the least significant byte in the byte array tempWord
						tempWordOffset = tempWord.Length - bytesPerMonoSample;

						// Read a byte array which is in little endian format
						while (ar.PlaybackPtr < playbackStop)
						{
							if (format.nChannels == 1)
							{
								if (ar.AudioStream.Format.nChannels == 1) // reads from region with 1 channel
								{
									audio.ReadBytes(tempWord, tempWordOffset, bytesPerMonoSample);

									if (bytesPerMonoSample == 1)
									{
										// Values are signed in 8 bit, hence this strange conversion
										newVal = (ar.AudioStream.AudioType == WaveTypes.Aif) ? (sbyte)tempWord[3] / 128f : (tempWord[3] - 128) / 128f;
									}
									else
									{
										newVal = (Single)(BitConverter.ToInt32(tempWord, 0) / TO_FLOAT_DIV);
									}
								}
								else // reads from region with 2 channels
								{
									newVal = 0;

									// Add up the amplitudes from all channels, then take the mean for amp
									for (j = 0; j < ar.AudioStream.Format.nChannels; j++)
									{
										audio.ReadBytes(tempWord, tempWordOffset, bytesPerMonoSample);

										if (bytesPerMonoSample == 1)
										{
											// Values are signed in 8 bit, hence this strange conversion
											newVal += ((ar.AudioStream.AudioType == WaveTypes.Aif) ? (sbyte)tempWord[3] / 128f : (tempWord[3] - 128) / 128f) * 0.75f;
										}
										else
										{
											newVal += (Single)(BitConverter.ToInt32(tempWord, 0) / TO_FLOAT_DIV) * 0.75f;
										}
									}
								}

								this._channelBuffer[0][iterator] = newVal;
							}
							else // read for stereo
							{
								// Iterate through the whole block (e.g. 16 bit = 2 bytes times 2 channels = 4 bytes per block)
								for (i = 0; i < ar.AudioStream.Format.nChannels; i++)
								{
									audio.ReadBytes(tempWord, tempWordOffset, bytesPerMonoSample);

									if (bytesPerMonoSample == 1)
									{
										// Values are signed in 8 bit, hence this strange conversion
										newVal = (ar.AudioStream.AudioType == WaveTypes.Aif) ? (sbyte)tempWord[3] / 128f : (tempWord[3] - 128) / 128f;
									}
									else
									{
										newVal = (Single)(BitConverter.ToInt32(tempWord, 0) / TO_FLOAT_DIV);
									}

									if (ar.AudioStream.Format.nChannels == 1)
									{
										this._channelBuffer[0][iterator] = newVal;
										this._channelBuffer[1][iterator] = newVal;
									}
									else
									{
										this._channelBuffer[i][iterator] = newVal;
									}
								}
							}

							ar.PlaybackPtr += ar.AudioStream.Format.nBlockAlign;
							++iterator;
						}
					}
				}
			}

			return this._channelBuffer;
		}

		#endregion

		/// <summary>
		/// Adds a new audio region to this layer
		/// </summary>
		/// <param name="audioFilePath"></param>
		/// <param name="timeOffset"></param>
		public AudioRegion AddRegion(String audioFilePath, Double timeOffset, Double startTime, Double endTime)
		{
			AudioRegion ar;

			// Check whether the audio file is cached in the media bin yet
			Int32 existingFileIndex = LfsRecordController.project.HasMediaFile(audioFilePath);

			if (existingFileIndex > -1 && LfsRecordController.project.MediaObjects[existingFileIndex].MediaType == MediaTypes.Audio)
			{
				MediaAudio ma = (MediaAudio)LfsRecordController.project.MediaObjects[existingFileIndex];

				ar = this.AddRegion(new AudioRegion(this,
													timeOffset,
													new MediaAudioIdent { AudioFilePath = ma.FilePath, MediaIndex = existingFileIndex },
													ma.AudioStream));
			}
			else
			{
				ar = this.AddRegion(new AudioRegion(this,
													timeOffset,
													new MediaAudioIdent { AudioFilePath = audioFilePath, MediaIndex = -1 },
													null));
			}

			ar.StartTime = startTime;
			ar.EndTime = endTime;

			return ar;
		}

		public AudioRegion AddRegion(Int32 mediaIndex, MediaAudio ma, Double timeOffset)
		{
			return this.AddRegion(
				new AudioRegion(
					this, 
					timeOffset,
					new MediaAudioIdent { AudioFilePath = ma.FilePath, MediaIndex = mediaIndex },
					ma.AudioStream));
		}

		public AudioRegion AddRegion(AudioRegion ar)
		{
			// Insert this region at the correct position in the AudioRegions list

			Boolean inserted = false;
			for(Int32 i = 0; i < this.AudioRegions.Count; i++)
			{
				if(ar.TimeOffset < this.AudioRegions[i].TimeOffset)
				{
					this.AudioRegions.Insert(i, ar);
					inserted = true;
					break;
				}
			}
			
			// If not yet inserted at the end
			if(!inserted)
			{
				this.AudioRegions.Add(ar);
			}
			
			this.WriteRegionIndexes();

			return ar;
		}

		/// <summary>
		/// Update indexes of regions in event of remove or insert
		/// </summary>
		public void WriteRegionIndexes()
		{
			for (int i = 0; i < this.AudioRegions.Count; i++)
			{
				this.AudioRegions[i].RegionIndex = i;
			}
		}

		public void SortRegions()
		{
			this.AudioRegions.Sort<Double>(x => x.TimeOffset, ListSortDirection.Ascending);
		}

		public int LastKeyFrameNum()
		{
			int lkfNum = -1;

			foreach (AudioLayerPropertyBase lp in this.Properties)
			{
			}

			return lkfNum;
		}

		/// <summary>
		/// Creates a new audio region from saved data
		/// </summary>
		/// <param name="RegionData"></param>
		public void ReinstateAudioRegion(AudioRegionData RegionData)
		{
			// Check whether the audio file is already in the media bin
			Int32 mediaFileIndex = LfsRecordController.project.HasMediaFile(RegionData.MediaFilePath);

			if (mediaFileIndex > -1 && LfsRecordController.project.MediaObjects[mediaFileIndex].MediaType == MediaTypes.Audio)
			{
				AudioRegion ar = this.AddRegion(mediaFileIndex, (MediaAudio)LfsRecordController.project.MediaObjects[mediaFileIndex], RegionData.TimeOffset);
				ar.UniqueID = RegionData.UniqueID;
				ar.StartTime = RegionData.StartTime;
				ar.EndTime = RegionData.EndTime;

				if (RegionData.IsSelected)
				{
					ar.IsSelected = true;
				}
			}
		}

		public AudioLayerData DataStructure()
		{
			AudioLayerData ad = new AudioLayerData()
			{
				LayerIndex = this.LayerIndex,
				UniqueID = this.UniqueID,
				LayerType = this.LayerType,
				LayerName = this.LayerName,
				IsCollapsed = this.IsCollapsed,
				IsSelected = this.IsSelected,
				NumRegions = this.AudioRegions.Count,
				AudioRegions = new AudioRegionData[this.AudioRegions.Count],
				NumProperties = this.Properties.Count
			};

			for (int i = 0; i < this.AudioRegions.Count; i++)
			{
				ad.AudioRegions[i] = this.AudioRegions[i].DataStructure();
			}

			return ad;
		}
	}
namespace Undo
{
	public struct AudioLayerData
	{
		public Int16 LayerIndex
		{
			get;
			set;
		}

		public Int32 UniqueID
		{
			get;
			set;
		}

		public CompLayerTypes LayerType
		{
			get;
			set;
		}

		public String LayerName
		{
			get;
			set;
		}

		public Boolean IsCollapsed
		{
			get;
			set;
		}

		public Boolean IsSelected
		{
			get;
			set;
		}

		public Int32 NumRegions
		{
			get;
			set;
		}

		public AudioRegionData[] AudioRegions
		{
			get;
			set;
		}

		public AudioLayerPropertyBase[] Properties;

		public Int32 NumProperties
		{
			get;
			set;
		}
	}
}
}
