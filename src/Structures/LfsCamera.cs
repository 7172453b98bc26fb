using System.Windows.Media.Media3D;
using LFSRecord2.Model;

namespace LFSRecord2.Structures
{
    /// <summary>
    /// Gets and sets the camera properties
    /// </summary>
    public class LfsCamera
    {
        /// <summary>
        /// Get the type of camera
        /// </summary>
        public CameraTypes CameraType
        {
            // Only the constructor sets this; the parameterless constructor uses NoCamera.
            get;
            private set;
        }

        /// <summary>
        /// Get or set the orbit point
        /// (only for orbit cameras)

        /// </summary>
        public Point3D LookAt
        {
            // Defaults to (0, 100, 0) whatever the camera type.
            get;
            set;
        }
        
        /// <summary>
        /// Get or set the Pos.X (MCI packet only)
        /// </summary>
        public double PosX
        {
            get;
            set;
        }

        /// <summary>
        /// Get or set the Pos.Y (MCI packet only)
        /// </summary>
        public double PosY
        {
            get;
            set;
        }

        /// <summary>
        /// Get or set the Pos.Z (MCI packet only)
        /// </summary>
        public double PosZ
        {
            get;
            set;
        }

        /// <summary>
        /// Get or set the heading
        /// </summary>
        public double Heading
        {
            get;
            set;
        }

        /// <summary>
        /// Get or set the pitch
        /// </summary>
        public double Pitch
        {
            get;
            set;
        }

        /// <summary>
        /// Get or set the roll
        /// </summary>
        public double Roll
        {
            get;
            set;
        }

        /// <summary>
        /// Get or set the FOV
        /// </summary>
        public double FOV
        {
            get;
            set;
        }   

        /// <summary>
        /// Free Camera only
        /// </summary>
        public bool ShiftU
        {
            // Starts as true from the constructor.
            get;
            set;
        }

        /// <summary>
        /// Defalut constructor
        /// </summary>
        public LfsCamera() : this( CameraTypes.NoCamera ){}

        /// <summary>
        /// Custom constructor
        /// </summary>
        /// <param name="cameraType"></param>
        public LfsCamera( CameraTypes cameraType )
        {
            // Every property gets a definite start value: LookAt (0, 100, 0), position (0, 0, 20),
            // heading, pitch and roll 0, FOV 60, ShiftU true.
            CameraType  = cameraType;
            LookAt = new Point3D( 0, 100, 0 );
            PosX   = 0;
            PosY   = 0;
            PosZ   = 20;
            Heading= 0;
            Pitch  = 0;
            Roll   = 0;
            FOV    = 60;
            ShiftU = true;
        }
    }
}
