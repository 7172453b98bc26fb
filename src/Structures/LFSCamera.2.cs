/*
 * Holds a camera's type, position, orientation, field of view, ShiftU flag and look-at point as
 * mutable values, and makes copies of itself, optionally with another camera type.
 */
using System.Windows.Media.Media3D;

namespace LFSRecord2.Structures
{
    public class LFSCamera
    {
        /// <summary>
        /// Point3D is a value type, so Clone copies this point and the copy never shares it with
        /// the source camera.
        /// </summary>
        public Point3D LookAt = new Point3D(0, 100, 0);

        public Model.CameraTypes CameraType { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Heading { get; set; }
        public double Pitch { get; set; }
        public double Roll { get; set; }
        public double FOV { get; set; }
        public bool ShiftU;

        /// <summary>
        /// Both constructors set the same defaults: X and Y at 0, Z at 20, no heading, pitch or
        /// roll, FOV 60 and ShiftU on; this one uses NoCamera as the type.
        /// </summary>
        public LFSCamera()
        {
            CameraType = Model.CameraTypes.NoCamera;
            X = 0;
            Y = 0;
            Z = 20;
            Heading = 0;
            Pitch = 0;
            Roll = 0;
            FOV = 60;
            ShiftU = true;
        }

        public LFSCamera(Model.CameraTypes cameraType)
        {
            CameraType = cameraType;
            X = 0;
            Y = 0;
            Z = 20;
            Heading = 0;
            Pitch = 0;
            Roll = 0;
            FOV = 60;
            ShiftU = true;
        }

        public LFSCamera Clone()
        {
            return new LFSCamera()
            {
                CameraType = this.CameraType,
                LookAt = this.LookAt,
                X = this.X,
                Y = this.Y,
                Z = this.Z,
                Heading = this.Heading,
                Pitch = this.Pitch,
                Roll = this.Roll,
                FOV = this.FOV,
                ShiftU = this.ShiftU
            };
        }

        /// <summary>
        /// Builds a full copy through Clone and then replaces only the camera type on that copy,
        /// leaving the source camera unchanged.
        /// </summary>
        public LFSCamera Clone(Model.CameraTypes cameraType)
        {
            LFSCamera tmpCamera = Clone();
            tmpCamera.CameraType = cameraType;
            return tmpCamera;
        }
    }
}
