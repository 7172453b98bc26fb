using System;
using System.Collections.Generic;

using System.Windows.Media.Media3D;

using System.Xml.Serialization;
using System.Xml.Schema;

using LFSRecord2.Misc;
using LFSRecord2.Model.Replay;
using LFSRecord2.Model.Media;

namespace LFSRecord2.Model
{
    public class CompLayerReplayData : CompLayerBase
    {
        /// <summary>
        /// Each flag is 1 shifted by the matching PropertyTypes value (Heading = 1 &lt;&lt; 3 = 8),
        /// so the two enums must keep the same order.
        /// </summary>
        [Flags]
        public enum PropertyTypesFlags
        {
            None            = (0x0),
            DataSelection   = (0x1 << (int)PropertyTypes.DataSelection),
            TimeOffset      = (0x1 << (int)PropertyTypes.TimeOffset),
            Position        = (0x1 << (int)PropertyTypes.Position),
            Heading         = (0x1 << (int)PropertyTypes.Heading)
        }

        /// <summary>
        /// These values are also the indexes into Properties, so the constructor must add the
        /// properties in exactly this order.
        /// </summary>
        public enum PropertyTypes
        {
            DataSelection,
            TimeOffset,
            Position,
            Heading,
        }

        public CompLayerReplayData(short layerIndex, string layerName)
            : base()
        {
            UniqueID = MathHelper.UniqueID;

            LayerIndex = layerIndex;
            LayerType = CompLayerTypes.ReplayData;
            LayerName = layerName;

            LayerObjectMesh = new CompLayerReplayDataMesh();

            Properties = new List<CompLayerPropertyBase>(4);
            
            // Added in PropertyTypes order, because every read uses
            // Properties[(int)PropertyTypes.X].
            Properties.Add(new CompLayerPropertyRDIdent(this, (int)PropertyTypes.DataSelection, "Data Source", new RDIdent(), LayerPropertyValueMeaning.Generic));
            Properties.Add(new CompLayerPropertyDouble(this, (int)PropertyTypes.TimeOffset, "Time Offset", 0, LayerPropertyValueMeaning.Timestamp));
            Properties.Add(new CompLayerPropertyPoint3DRD(this, (int)PropertyTypes.Position, "Position", new Point3D(0, 0, 0), LayerPropertyValueMeaning.Generic));
            Properties.Add(new CompLayerPropertyDoubleRD(this, (int)PropertyTypes.Heading, "Heading", 0, LayerPropertyValueMeaning.Degrees));

            ((CompLayerPropertyDouble)Properties[(int)PropertyTypes.TimeOffset]).MinValue = 0;

            SetCurrentTransformMatrix();
        }

        public override Matrix3D GetTransformMatrixAtFrame(int frame)
        {
            Matrix3D thisMatrix = Matrix3D.Identity;

            // The heading in degrees turns about the Z axis first, and the translation comes
            // after. The layer therefore turns about its own origin and is then moved to Position.
            thisMatrix.Rotate(new Quaternion(new Vector3D(0, 0, 1), (double)Properties[(int)PropertyTypes.Heading].GetValueAtFrame(frame)));
            Point3D p = (Point3D)Properties[(int)PropertyTypes.Position].GetValueAtFrame(frame);
            thisMatrix.Translate(new Vector3D(p.X, p.Y, p.Z));

            return thisMatrix;
        }

        public override void SetMeshLookAtPointAtFrame(int frame)
        {
        }

        public override void SetMeshCenterPointAtFrame(int frame)
        {
        }

        public override void RemoveParentingJump(CompLayerBase parentLayer)
        {
        }

        public override void AddParentingJump()
        {
        }

        public ReplayPlayerData CurrentReplayPlayerData(int frame)
        {
            // before calling this make sure the data has already been found using its name
            // e.g. for a select display combobox use the property change to look for the name in the replayobject list of names
            // this is the encouraged property type used for RD/MS data linking so that the names are preferred over indexes

            RDIdent rdIdent = (RDIdent)Properties[(int)PropertyTypes.DataSelection].GetValueAtFrame(frame);
            // The index is -1 when no media file has this path.
            int r_index = LfsRecordController.project.HasMediaFile(rdIdent.ReplayFilePath);
            if (r_index == -1 || LfsRecordController.project.MediaObjects[r_index].MediaType != MediaTypes.ReplayData) return null;

            MediaReplayData repObj = (MediaReplayData)LfsRecordController.project.MediaObjects[r_index];

            // make sure the replay file is loaded, or return null:
            if (repObj.FileStatus != MediaFileStatus.Loaded)
            {
                return null;
            }

            // ok the file is loaded, find the player:
            ReplayPlayerData thisPlayerData = repObj.RData.GetPlayerByIndex(rdIdent.PlayerIndex);
            
            // The lookup by index comes first, and the player name decides whether it hit. When
            // the names differ, the player is searched for by name instead.
            if (thisPlayerData == null || thisPlayerData.PlayerName != rdIdent.PlayerName)
            {
                // the name doesnt match, maybe the index is incorrect, so try to find it by name instead, and if no match returnn null:
                int newIndex = repObj.RData.GetPlayerIndexByName(rdIdent.PlayerName);
                if (newIndex > -1)
                {
                    // Record the index found by name in rdIdent.
                    rdIdent.PlayerIndex = newIndex;
                    return repObj.RData.GetPlayerByIndex(rdIdent.PlayerIndex);
                }
                return null;
            }
            
            return thisPlayerData;
        
        }

        public double CurrentReplayTimeOffset(int frame)
        {
            return (double)Properties[(int)PropertyTypes.TimeOffset].GetValueAtFrame(frame);
        }
        
        public RDIdent FirstRDIdent()
        {
            // With no key frames the property's current value is the selection; otherwise the
            // first key frame's value is used.
            if (Properties[(int)PropertyTypes.DataSelection].KeyFrames.Count == 0) return ((CompLayerPropertyRDIdent)Properties[(int)PropertyTypes.DataSelection]).CurrentValue;
            return ((CustomRDKeyFrame)Properties[(int)PropertyTypes.DataSelection].KeyFrames[0]).Value;
        }
    }
}
