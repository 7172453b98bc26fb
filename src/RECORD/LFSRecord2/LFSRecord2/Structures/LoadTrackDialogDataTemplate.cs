using LFSRecord2.Misc;

namespace LFSRecord2.Structures
{
    public class LoadTrackDialogDataTemplate
    {
        public string SelectedTrack { get; set; }
    }
}
