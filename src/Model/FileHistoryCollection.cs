/*
 * Keeps a most-recent-first list of file history entries, capped at ten, and raises
 * collection-change notifications for each insert, removal or reset. Each held entry's OpenFile
 * event is forwarded through the collection's own OpenFile event. When the forwarded request
 * reports the file as opened, the entry is moved to the top by a remove followed by an add.
 * ToStringCollection returns the names in list order, and the constructor rebuilds entries from
 * such a collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace LFSRecord2.Model
{
    /// <summary>
    /// Represents a collection of FileHistory objects.
    /// </summary>
    public class FileHistoryCollection : ICollection<FileHistoryInfo>, INotifyCollectionChanged
    {
        private const int MaxFileHistory = 10;

        private List<FileHistoryInfo> files = new List<FileHistoryInfo>();

        public event EventHandler<FileHistoryEventArgs> OpenFile;
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public FileHistoryCollection(StringCollection fileCollection)
        {
            // Entries loaded here keep the given order and raise no CollectionChanged events;
            // duplicates and the size cap are not checked on this path.
            if (fileCollection != null)
            {
                foreach (string file in fileCollection)
                {
                    FileHistoryInfo fhi = new FileHistoryInfo(file);
                    fhi.OpenFile += fileHistory_OpenFile;

                    files.Add(fhi);
                }
            }
        }

        public void Add(FileHistoryInfo fileHistory)
        {
            // Duplicates are detected by FileName, not by reference, so adding a second entry for
            // an already listed file does nothing.
            if (!files.Any(f => f.FileName == fileHistory.FileName))
            {
                files.Insert(0, fileHistory);
                fileHistory.OpenFile += fileHistory_OpenFile;

                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, fileHistory, 0));

                // The new entry is notified before trimming; e.g. with ten entries, adding an
                // eleventh puts it at index 0 and then removes the entry at index 10.
                if (files.Count > MaxFileHistory)
                {
                    Remove(files.Last(), files.Count - 1);
                }
            }
        }

        public bool Remove(FileHistoryInfo fileHistory)
        {
            int index = files.IndexOf(fileHistory);
            if (index > -1)
            {
                Remove(fileHistory, index);
                return true;
            }

            return false;
        }

        private void Remove(FileHistoryInfo fileHistory, int index)
        {
            files.RemoveAt(index);
            // Unhooking here stops a removed entry from still routing OpenFile through this
            // collection.
            fileHistory.OpenFile -= fileHistory_OpenFile;

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, fileHistory, index));
        }

        public StringCollection ToStringCollection()
        {
            StringCollection sc = new StringCollection();
            sc.AddRange(files.Select(f => f.FileName).ToArray());

            return sc;
        }

        public int Count
        {
            get { return files.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        private void fileHistory_OpenFile(object sender, FileHistoryEventArgs e)
        {
            // IsOpened is read only after the OpenFile subscribers have run, so what they leave in
            // the event args decides whether the entry moves.
            OnOpenFile(e);

            if (e.IsOpened)
            {
                MoveFileToTop(e.File);
            }
        }

        private void MoveFileToTop(FileHistoryInfo fileHistory)
        {
            // After the removal no entry shares the name, so Add reinserts it at index 0;
            // listeners see a Remove and then an Add notification.
            Remove(fileHistory);
            Add(fileHistory);
        }

        #region ICollection<FileHistory> Members

        public void Clear()
        {
            files.Clear();

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public bool Contains(FileHistoryInfo item)
        {
            return files.Contains(item);
        }

        public void CopyTo(FileHistoryInfo[] array, int arrayIndex)
        {
            files.CopyTo(array, arrayIndex);
        }

        public IEnumerator<FileHistoryInfo> GetEnumerator()
        {
            return files.GetEnumerator();
        }

        #endregion

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        protected virtual void OnOpenFile(FileHistoryEventArgs e)
        {
            if (OpenFile != null)
            {
                OpenFile(this, e);
            }
        }

        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (CollectionChanged != null)
            {
                CollectionChanged(this, e);
            }
        }
    }
}
