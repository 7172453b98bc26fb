/*
 * Holds one mesh object's centre, radius, counts and colour. Points and Tris are created at
 * construction with numPoints and numTris default entries. Changing NumPoints or NumTris later
 * does not resize these arrays. The colour can only be set from outside through setObjectColor.
 */
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace LFSRecord2.View.Structures
{
    public class LFSMeshObject
    {
        public Color ObjectColor
        {
            get;
            private set;
        }

        public Point3D Center;
        public int Radius;
        public int NumPoints;
        public int NumTris;

        public Point3D[] Points
        {
            get;
            private set;
        }

        public int[] Tris
        {
            get;
            private set;
        }

        public LFSMeshObject(Point3D center, int radius, int numPoints, int numTris)
        {
            Center = center;
            Radius = radius;
            NumPoints = numPoints;
            NumTris = numTris;

            Points = new Point3D[NumPoints];
            Tris = new int[NumTris];
        }

        public void setObjectColor(Color col)
        {
            ObjectColor = col;
        }
    }
}
