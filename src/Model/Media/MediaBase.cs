using System;
using System.ComponentModel;
using System.IO;

namespace LFSRecord2.Model.Media
{
	/// <summary>
	/// A media file in the project's media bin
	/// </summary>
	public abstract class MediaBase : INotifyPropertyChanged
	{
		public MediaTypes MediaType { get; protected set; }

		public MediaIconTypes MediaIconType { get; protected set; }

		String _filePath = "";
		public String FilePath
		{
			get { return _filePath; }
			set
			{
				_filePath = value;
				OnPropertyChanged("FilePath");
				// FileName is derived from FilePath, so its listeners must be told as well.
				OnPropertyChanged("FileName");
			}
		}

		/// <summary>
		/// The file name with extension, shown in the media bin
		/// </summary>
		public String FileName
		{
			get { return Path.GetFileName(_filePath); }
		}

		bool _isSelected;
		public bool IsSelected
		{
			get { return _isSelected; }
			set
			{
				// Raises a notification only on a real change. FileStatus, below, raises one on
				// every set.
				if (_isSelected != value)
				{
					_isSelected = value;
					OnPropertyChanged("IsSelected");
				}
			}
		}

		MediaFileStatus _fileStatus = MediaFileStatus.None;
		public MediaFileStatus FileStatus
		{
			get { return _fileStatus; }
			protected set
			{
				_fileStatus = value;
				OnPropertyChanged("FileStatus");
			}
		}

		/// <summary>
		/// Why the file could not be loaded
		/// </summary>
		public String FileErrorString { get; protected set; }

		/// <summary>
		/// Reads the file anew from FilePath and sets FileStatus
		/// </summary>
		public void ReloadFile()
		{
			// Cleared first so that a successful reload does not keep an earlier error message.
			FileErrorString = "";
			// Checked before loading so a missing file gets NotFound, kept apart from a file that
			// exists but fails to load (NotLoaded).
			if (!File.Exists(_filePath))
			{
				FileErrorString = "File not found";
				FileStatus = MediaFileStatus.NotFound;
				return;
			}

			try
			{
				LoadFile();
			}
			catch (Exception ex)
			{
				FileErrorString = ex.Message;
				FileStatus = MediaFileStatus.NotLoaded;
				// The earlier data object stays when LoadFile assigns it last, as both subclasses
				// do.
				return;
			}
			FileStatus = MediaFileStatus.Loaded;
		}

		/// <summary>
		/// Reads the media data from FilePath; throws if the file is not of this media type
		/// </summary>
		protected abstract void LoadFile();

		/// <summary>
		/// Renames (or moves) the file on disk and points FilePath at its new name
		/// </summary>
		public void RenameFile(String newFilePath)
		{
			if (newFilePath == _filePath)
			{
				return;
			}
			// File.Move throws if the move fails. FilePath is set only after a successful move, so
			// on failure it still names the old file.
			File.Move(_filePath, newFilePath);
			FilePath = newFilePath;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(String propertyName)
		{
			// Copied to a local so an unsubscribe between the null check and the call cannot cause
			// a null invocation.
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
