using System.Reflection;
using g3;
using QRCoder;

namespace GarroLix.Common
{
    public static class QrCodeExtensions
    {
        /// <summary>
        /// The code as a solid relief: one box per dark module, moduleSize wide and depth deep (z from 0 to depth), the
        /// quiet zone left out and the top row at the largest y, so it reads upright from +z. Vertices carry color.
        /// The modules are read from the code's data (QRCode keeps it protected), not from a drawn bitmap.
        /// </summary>
        public static DMesh3 GetMesh(this QRCode qrCode, int moduleSize, Vector3f color, double depth)
        {
            var data = (QRCodeData)typeof(AbstractQRCode).GetProperty("QrCodeData", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(qrCode);
            int[,] faces = { { 0, 2, 3 }, { 0, 3, 1 }, { 4, 5, 7 }, { 4, 7, 6 }, { 0, 1, 5 }, { 0, 5, 4 },
                             { 2, 6, 7 }, { 2, 7, 3 }, { 0, 4, 6 }, { 0, 6, 2 }, { 1, 3, 7 }, { 1, 7, 5 } };
            var mesh = new DMesh3(true, true);
            int size = 17 + 4 * data.Version, quiet = (data.ModuleMatrix.Count - size) / 2;
            for (int row = 0; row < size; row++)
                for (int col = 0; col < size; col++)
                {
                    if (!data.ModuleMatrix[row + quiet][col + quiet])
                        continue;
                    var v = new int[8];
                    for (int i = 0; i < 8; i++)
                        v[i] = mesh.AppendVertex(new NewVertexInfo(new Vector3d((col + (i & 1)) * moduleSize, (size - 1 - row + (i >> 1 & 1)) * moduleSize, (i >> 2) * depth)) { c = color, bHaveC = true });
                    for (int f = 0; f < 12; f++)
                        mesh.AppendTriangle(v[faces[f, 0]], v[faces[f, 1]], v[faces[f, 2]]);
                }
            MeshNormals.QuickCompute(mesh);
            return mesh;
        }
    }
}
