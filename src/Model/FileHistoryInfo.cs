/*
 * Holds one recent-file entry: the full path, a shortened display name, and an OpenFile event that
 * the entry's command raises with the entry itself as the argument. Listeners decide how the file
 * is actually opened.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows.Input;

namespace LFSRecord2.Model
{
	/// <summary>
	/// The File History Info class
	/// </summary>
	public class FileHistoryInfo
	{
		const int TruncateLength = 4;

		public event EventHandler<FileHistoryEventArgs> OpenFile;

		public string FileName { get; private set; }

		public string Name { get; private set; }

		public ICommand OpenFileCommand
		{
			get
			{
				// Each read of the property builds a new command that raises OpenFile for this
				// entry.
				return new RelayCommand((param) =>	OnOpenFile(new FileHistoryEventArgs(this)));
			}
		}

		public FileHistoryInfo(string fileName)
		{
			this.FileName = fileName;
			this.Name = TruncateLongFilePath(fileName);
		}

		/// <summary>
		/// Paths with more than five separator-split parts keep the first part, an ellipsis and the
		/// last four parts. For example, C:\a\b\c\d\e\f.lfs has seven parts and becomes
		/// C:\...\c\d\e\f.lfs. Paths with five or fewer parts are returned unchanged.
		/// </summary>
		static string TruncateLongFilePath(string fileName)
		{
			string[] parts = fileName.Split(new[] { Path.DirectorySeparatorChar });

			if (parts.Length > TruncateLength + 1)
			{
				string files = string.Join(Path.DirectorySeparatorChar.ToString(), parts.Skip(parts.Length - TruncateLength).Take(TruncateLength));
				return string.Format("{0}{1}...{1}{2}", parts[0], Path.DirectorySeparatorChar, files);
			}

			return fileName;
		}

		protected virtual void OnOpenFile(FileHistoryEventArgs e)
		{
			if (OpenFile != null)
				OpenFile(this, e);
		}
	}
}
