/*
 * Plain value snapshot of project-level settings: name and path, length and frame rate, InSim
 * connection details, recording options, default interpolation and layer data. NumLayers is
 * separate from the Layers array, so whoever fills them must keep the two in agreement.
 */
using System;

using LFSRecord2.Misc;

namespace LFSRecord2.Model.Undo
{
    public struct ProjectData
    {
        public string ProjectName { get; set; }
        public string ProjectFilePath { get; set; }

        public double ProjectLength { get; set; }
        public byte FPS { get; set; }

        public string InSimIP { get; set; }
        public ushort InSimPort { get; set; }
        public string InSimAdminPassword { get; set; }

        public bool RecordFullScreenOverride { get; set; }
        public byte RecordStopHotkey { get; set; }
        public ushort RecordingWidth { get; set; }
        public ushort RecordingHeight { get; set; }
        public Boolean RecordHide2D { get; set; }
        public Boolean Move3DAxesInvert { get; set; }

        /// <summary>
        /// A public array field; copying the struct copies the reference, so the copies share one
        /// array.
        /// </summary>
        public LayerData[] Layers;
        public Int32 NumLayers { get; set; }

        public KeyFrameInterpolationTypes DefaultInterpolationType { get; set; }
    }
}
