/*
 * Represents an attachment whose mesh is read from the Library folder under the working path at
 * construction, and whose bracket marker points are built later on request. DownloadMarkerPoints
 * turns the API-supplied bracket's marker points into BracketPoints against that mesh. Both the
 * mesh and BracketPointsFromApi must therefore be set before calling it. Failures there are logged
 * rather than thrown.
 */
using GarroLix.Revision;
using TorviLio;
using g3;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace GarroLix.Modeling
{
    public class Attachment : ModelCommon
    {
        public bool ChangedDirection { get; set; }
        public string AttachmentFileName { get; set; }
        public Matrix4f PreTreatmentTransform3D { get; set; }
        public int StartStage { get; internal set; }
        public double Penetration { get; internal set; }
        public Bracket BracketPointsFromApi { get; set; }
        public BracketPoints BracketPoints { get; set; }

        private GalronexLog _utils = GalronexLog.Instance;
        public Attachment(string attachmentFileName)
        {
            AttachmentFileName = attachmentFileName;
            LoadAttachment(attachmentFileName);
        }
        private void LoadAttachment(string filename)
        {

            // A null name becomes empty, so the path names the Library folder itself; File.Exists
            // is false for a directory, so nothing loads and Model stays unset.
            var fileName = Path.Combine(Utils.GetWorkingPath, "Library", filename ?? "");
            if (!File.Exists(fileName))
                return;
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(fileName), true);
        }

        public void DownloadMarkerPoints()
        {
            // Null input only logs a warning, and BracketPoints keeps its previous value.
            if (BracketPointsFromApi != null)
            {
                LoadBracketPoints(BracketPointsFromApi);
            }
            else
                _utils.Log("BreacketPointsFromAPI is null.", LoggingLevel.WARNING, false);
        }

        private void LoadBracketPoints(Bracket b)
        {
            // Any exception from building the points is logged and swallowed, leaving
            // BracketPoints unchanged.
            try
            {
                BracketPoints = new BracketPoints(b.MarkerPoints, Model); //Model is the mesh of the bracket 
            }
            catch (Exception ex)
            {
                _utils.LogException("Attachment => LoadBracketPoints", ex);
            }

        }

    }
}
