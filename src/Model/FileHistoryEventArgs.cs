using System;

namespace LFSRecord2.Model
{
    /// <summary>
    /// Asks for a file of the file history to be opened; the handler sets IsOpened when it has opened it
    /// </summary>
    public class FileHistoryEventArgs : EventArgs
    {
        public FileHistoryInfo File { get; private set; }

        public bool IsOpened { get; set; }

        public FileHistoryEventArgs(FileHistoryInfo file)
        {
            File = file;
        }
    }
}
