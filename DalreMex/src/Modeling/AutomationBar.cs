/*
 * Loads a bar mesh from an STL file in the application's Library folder into the inherited Model,
 * colors it orange and recomputes its normals. AttachQrCode then sizes a QR mesh against that bar.
 * A loader must succeed first, because AttachQrCode casts Model to DMesh3 and reads its bounds.
 */
using g3;
using QRCoder;
using System;
using System.IO;
using GarroLix.Common;
using DalreMex.Models;

namespace DalreMex.Modeling
{
    public class AutomationBar : ModelCommon
    {
        /// <summary>
        /// Both loaders set this to true on success. AttachQrCode then uses a fixed height of 8
        /// instead of the bar's own height.
        /// </summary>
        private bool _isBestSmile = false;
        public void LoadBestSmileBar()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Library","Gebiss_Requirements_Steg_04_Mod_180.stl");
            // A missing file returns without touching Model or the flag, so any earlier bar stays
            // loaded.
            if(!File.Exists(path))
            {
                return;
            }
            _isBestSmile = true;
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(path), isSplitable: true);
            ((DMesh3)Model).EnableVertexColors(Colors.Orange);

            for (int i =1; i< ((DMesh3)Model).VertexCount; i++)
            {
                ((DMesh3)Model).SetVertexColor(i, Colors.Orange);
            }

            MeshNormals.QuickCompute((DMesh3)Model);
        }

        public void LoadStandardBar(bool isStar = false)
        {
            string systemPath = AppDomain.CurrentDomain.BaseDirectory;
            string path = Path.Combine(systemPath, "Library", "standard_bar.stl");

            if (isStar)
            {
                path = Path.Combine(systemPath, "Library", "standard_bar_for_star.stl");
            }


            if (!File.Exists(path))
            {
                return;
            }
            _isBestSmile = true;
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(path), isSplitable: true);
            ((DMesh3)Model).EnableVertexColors(Colors.Orange);

            for (int i = 1; i < ((DMesh3)Model).VertexCount; i++)
            {
                ((DMesh3)Model).SetVertexColor(i, Colors.Orange);
            }

            MeshNormals.QuickCompute((DMesh3)Model);
        }

        public void AttachQrCode(DMesh3 qrMesh)
        {
            AxisAlignedBox3d qrBounds = qrMesh.CachedBounds;
            AxisAlignedBox3d barBouds = ((DMesh3)Model).CachedBounds;

            double barQrHeight = _isBestSmile ? 8 : barBouds.Height;
            // Ratio of target height to QR height; for example, with the flag set and a QR 4 units
            // tall, 8 / 4 = 2.
            double scale = barQrHeight / qrBounds.Height;
           
        }

    }
}
