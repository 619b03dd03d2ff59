/*
 * Shrinks the meshes stored in password-protected .alb archives. ProcessAlbFile extracts an
 * archive to a new temp folder and parses its inner .alb JSON as a list of objects. It repairs
 * each object's mesh, recomputes the normals and cuts it to at most 10000 triangles. It then
 * writes the geometry back as strings and re-encrypts the JSON into a "Reduced" folder next to the
 * source, under the same file name. ProcessFolder applies this to each .alb in the top level of a
 * directory.
 */
using g3;
using gs;
using Ionic.Zip;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GarroLix.Models
{
	public class AlbManager
	{
		public void ProcessFolder(string directory)
		{
			var files = Directory.GetFiles(directory, "*.alb");

			foreach (var file in files)
			{
				ProcessAlbFile(file);
			}

		}

		public void ProcessAlbFile(string file)
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

			using (ZipFile zip = new ZipFile(file))
			{
				zip.Password = "<alb-archive-password>";
				zip.Encryption = EncryptionAlgorithm.WinZipAes256;
				zip.ExtractAll(path, ExtractExistingFileAction.OverwriteSilently);
			}

			// Takes the first .alb inside the archive; First throws InvalidOperationException when
			// there is none.
			var fileName = Directory.GetFiles(path, "*.alb").First();

			StreamReader sr = new StreamReader(Path.Combine(path, Path.GetFileName(fileName)));
			var jsonText = sr.ReadToEnd();
			sr.Close();
			sr.Dispose();

			var objects = JsonConvert.DeserializeObject<List<AlbFile>>(jsonText);

			Directory.Delete(path, true);

			var reducedDir = Path.Combine(Directory.GetParent(file).FullName, "Reduced");
			Directory.CreateDirectory(reducedDir);

			foreach (var obj in objects)
			{
				List<Vector3f> positions = obj.Geometries.Positions;
				// Stored normals are used only when there is exactly one per position; otherwise
				// null is passed.
				List<Vector3f> normals = (obj.Geometries?.Normals.Count > 0 && obj.Geometries.Normals.Count == positions.Count) ? obj.Geometries.Normals : null;
				List<int> triangles = obj.Geometries.Triangles;


				var mesh = DMesh3Builder.Build(positions, triangles, normals);

				//Clean mesh
				var meshEditor = new MeshAutoRepair(mesh);
				meshEditor.Apply();

				//Recalculate normals
				MeshNormals.QuickCompute(mesh);

				// Example: a 25000-triangle mesh is reduced to 10000, and an 8000-triangle mesh is
				// left as is.
				if (mesh.TriangleCount > 10000)
				{

					Reducer reducer = new Reducer(mesh);
					reducer.ReduceToTriangleCount(10000);
				}

				// Repair and reduction can leave gaps in vertex and triangle ids. A compact copy
				// renumbers them, so the flat triangle list built below indexes the positions list
				// directly.
				if (!mesh.IsCompact) mesh = new DMesh3(mesh, true);

				positions = mesh.Vertices().Select(v => new Vector3f(v.x, v.y, v.z)).ToList();
				normals = mesh.Normals().Select(v => new Vector3f(v.x, v.y, v.z)).ToList();
				triangles = mesh.Triangles().Select(f => new int[] { f.a, f.b, f.c }).SelectMany(x => x).ToList();

				// Each vertex becomes "x,y,z" written with the invariant culture, so the decimal
				// separator is always a period; for example, (1.5, 0, -2) becomes "1.5,0,-2". Data
				// is read from Geometries and written into Geometry.
				obj.Geometry.Positions = positions.Select(p => string.Join(",", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", p.x, p.y, p.z))).ToList();
				obj.Geometry.Normals = normals.Select(p => string.Join(",", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", p.x, p.y, p.z))).ToList();
				obj.Geometry.Triangles = triangles;
			}

			var fullPath = Path.Combine(reducedDir, Path.GetFileName(file));

			var reducedJson = JsonConvert.SerializeObject(objects);
			StreamWriter sw2 = new StreamWriter(fullPath);
			sw2.Write(reducedJson);
			sw2.Close();

			// The zip is built in a temp file and then replaces the plain JSON. Delete must run
			// before Copy because File.Copy fails when the destination already exists.
			string strZipFileName = Path.GetTempFileName();
			using (ZipFile zip = new ZipFile())
			{
				zip.Password = "<alb-archive-password>";
				zip.Encryption = EncryptionAlgorithm.WinZipAes256;
				zip.AddFile(fullPath, "");
				zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
				zip.Save(strZipFileName);
			}

			File.Delete(fullPath);
			File.Copy(strZipFileName, fullPath);
			File.Delete(strZipFileName);
		}
	}
}
