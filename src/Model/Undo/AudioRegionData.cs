namespace LFSRecord2.Model.Undo
{
    /// <summary>
    /// Undo snapshot of an audio region
    /// </summary>
    public struct AudioRegionData
    {
        public int UniqueID { get; set; }
        public string MediaFilePath { get; set; }
        public double TimeOffset { get; set; }
        public double StartTime { get; set; }
        public double EndTime { get; set; }
        public bool IsSelected { get; set; }
    }
}
