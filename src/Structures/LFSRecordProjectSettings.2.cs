/*
 * Holds a project's settings as plain mutable auto-properties, grouped into project metadata,
 * InSim connection details and recording options. Nothing is validated or defaulted here, so each
 * value starts at its type's default until set.
 */
namespace LFSRecord2.Structures
{
    public class LFSRecordProjectSettings
    {
        // Meta
        public string ProjectName { get; set; }
        public string ProjectFilePath { get; set; }
        public double ProjectLength { get; set; }
        public byte FPS { get; set; }
        // InSim
        public string InSimIP { get; set; }
        public ushort InSimPort { get; set; }
        public string InSimAdminPassword { get; set; }
        // Record
        public bool RecordFullScreenOverride { get; set; }
        public byte RecordStopHotkey { get; set; }
        public ushort RecordingWidth { get; set; }
        public ushort RecordingHeight { get; set; }
        public bool RecordHide2D { get; set; }
    }
}
