/*
 * Prepares a per-case output folder under the system temp directory for aligner export, choosing
 * the folder layout from whether the work is a print job.
 */
using g3;
using System.IO;
using static GarroLix.Common.Extensions;

namespace GarroLix
{
    public class AlignerProcessor
    {
        private string _exportPath;
        private bool _isPrintJob;
        private int _caseNumber;
        private DMesh3Splitteable _model;



        public AlignerProcessor(DMesh3Splitteable model, int caseNumber, bool isPrintJob)
        {

            _isPrintJob = isPrintJob;
            _caseNumber = caseNumber;
            _model = model;

            // Print jobs go to AViewer/Jobs/<case>; other cases go to AViewer/<case>/Aligners.
            if (_isPrintJob)
            {
                _exportPath = Path.Combine(Path.GetTempPath(), "AViewer", "Jobs", $"{_caseNumber}");
            }
            else
            {
                _exportPath = Path.Combine(Path.GetTempPath(), "AViewer", _caseNumber.ToString(), "Aligners");
            }
            // CreateDirectory also creates the missing parent folders and does nothing if the
            // folder already exists, so building a second processor for the same case is harmless.
            Directory.CreateDirectory(_exportPath);
        }


        private void ExportAligner()
        {
        }
    }
}
