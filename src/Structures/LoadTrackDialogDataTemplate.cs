using System.Linq;
using LFSRecord2.Misc;

namespace LFSRecord2.Structures
{
    public class LoadTrackDialogDataTemplate
    {
        /// <summary>
        /// Long names of the tracks LfsHelper knows, for the dialog's track list
        /// </summary>
        public string[] Tracks
        {
            get { return new[] { "BL", "SO", "FE", "AU", "WE", "KY", "AS" }.Select(LfsHelper.ShortToLongTrack).ToArray(); }
        }

        public string SelectedTrack { get; set; }
    }
}
