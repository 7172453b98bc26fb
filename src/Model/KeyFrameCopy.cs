/*
 * Value type pairing a keyframe with the layer index and property index that locate it within a
 * project.
 */
using System.Windows.Media.Media3D;

using System.Xml.Serialization;
using System.Xml.Schema;

using LFSRecord2.Events;
using LFSRecord2.Misc;
using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model
{
    public struct KeyFrameCopy
    {
        public int LayerIndex { get; set; }
        public int PropertyIndex { get; set; }
        public KeyFrameDataBase KeyFrame { get; set; }
    }
}
