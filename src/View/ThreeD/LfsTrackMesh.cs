using System;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace LFSRecord2.View.ThreeD
{
	/// <summary>
	/// Track mesh read from an LFS Simple Mesh Export file (SMX version 0), e.g. data\smx\Blackwood_3DH.smx.
	/// Positions are in metres in LFS's world frame (X, Y on the ground, Z up); one object per mesh object of the file.
	/// </summary>
	public class LfsTrackMesh
	{
		const double FixedPointUnitsPerMetre = 65536.0;
		const int HeaderSize = 64;
		const int ObjectHeaderSize = 24;
		const int PointSize = 16;
		const int TriangleSize = 8;

		readonly string _path;

		public int NumObjects { get; private set; }
		public LfsMeshObject[] TrackMeshObjects { get; private set; }

		public LfsTrackMesh(string path)
		{
			_path = path;
			TrackMeshObjects = new LfsMeshObject[0];
		}

		/// <summary>
		/// Reads the mesh file.
		/// </summary>
		/// <returns>false if the file does not exist</returns>
		/// <exception cref="InvalidDataException">The file is not an SMX version 0 file with vertex colours</exception>
		public bool Load()
		{
			if (!File.Exists(_path))
				return false;

			using (BinaryReader reader = new BinaryReader(File.OpenRead(_path)))
			{
				long length = reader.BaseStream.Length;
				if (length < HeaderSize + 4 || Encoding.ASCII.GetString(reader.ReadBytes(6)) != "LFSSMX")
					throw InvalidFile("no LFSSMX header");

				reader.ReadBytes(2); // game version and revision
				if (reader.ReadByte() != 0)
					throw InvalidFile("unknown SMX version");
				reader.ReadBytes(2); // dimensions and resolution
				if (reader.ReadByte() != 1)
					throw InvalidFile("no vertex colours");
				reader.ReadBytes(48); // reserved, track name, ground colour, reserved

				int numObjects = reader.ReadInt32();
				if (numObjects < 0 || numObjects > (length - HeaderSize - 4) / ObjectHeaderSize)
					throw InvalidFile("bad object count");

				LfsMeshObject[] meshObjects = new LfsMeshObject[numObjects];
				for (int i = 0; i < numObjects; i++)
				{
					if (length - reader.BaseStream.Position < ObjectHeaderSize)
						throw InvalidFile("file ends inside object " + i);

					Point3D center = ReadPoint(reader);
					int radius = reader.ReadInt32();
					int numPoints = reader.ReadInt32();
					int numTris = reader.ReadInt32();
					if (numPoints < 0 || numTris < 0 || (long)numPoints * PointSize + (long)numTris * TriangleSize > length - reader.BaseStream.Position)
						throw InvalidFile("bad point or triangle count in object " + i);

					LfsMeshObject meshObject = new LfsMeshObject(center, (int)Math.Ceiling(radius / FixedPointUnitsPerMetre), numPoints, numTris);

					// Each point has a colour (0xAARRGGBB); the object takes their average
					long a = 0, r = 0, g = 0, b = 0;
					for (int p = 0; p < numPoints; p++)
					{
						meshObject.Points[p] = ReadPoint(reader);
						uint colour = reader.ReadUInt32();
						a += colour >> 24;
						r += (colour >> 16) & 0xFF;
						g += (colour >> 8) & 0xFF;
						b += colour & 0xFF;
					}
					if (numPoints > 0)
						meshObject.setObjectColor(Color.FromArgb((byte)(a / numPoints), (byte)(r / numPoints), (byte)(g / numPoints), (byte)(b / numPoints)));

					for (int t = 0; t < numTris * 3; t += 3)
					{
						for (int v = 0; v < 3; v++)
						{
							int pointIndex = reader.ReadUInt16();
							if (pointIndex >= numPoints)
								throw InvalidFile("triangle point index out of range in object " + i);
							meshObject.Tris[t + v] = pointIndex;
						}
						reader.ReadUInt16(); // padding
					}

					meshObjects[i] = meshObject;
				}

				// Footer: the checkpoint object list, which ends the file
				if (length - reader.BaseStream.Position < 4)
					throw InvalidFile("no checkpoint list");
				int numCheckpoints = reader.ReadInt32();
				if (length - reader.BaseStream.Position != 4L * numCheckpoints)
					throw InvalidFile("bad checkpoint list");

				TrackMeshObjects = meshObjects;
				NumObjects = numObjects;
			}

			return true;
		}

		static Point3D ReadPoint(BinaryReader reader)
		{
			double x = reader.ReadInt32() / FixedPointUnitsPerMetre;
			double y = reader.ReadInt32() / FixedPointUnitsPerMetre;
			double z = reader.ReadInt32() / FixedPointUnitsPerMetre;
			return new Point3D(x, y, z);
		}

		InvalidDataException InvalidFile(string reason)
		{
			return new InvalidDataException("Track mesh '" + _path + "' is not a valid LFS SMX file: " + reason);
		}
	}
}
