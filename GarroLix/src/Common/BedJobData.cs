/*
 * Bundles job settings (printer name, file count, distance, and on/off options such as cutting,
 * hollowing and reducing) with a list of CaseFileData entries. It derives a total volume by
 * summing those entries each time it is read. SampleMessage returns a fully populated example
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarroLix.Common
{
    public class BedJobData
    {
        public int JobId { get; set; }
        public string PrinterName { get; set; }
        public int DefaultNumberOfFiles { get; set; }
        public double ModelDistance { get; set; }
        public bool CutBase { get; set; }
        public bool PrintVertical { get; set; }
        public bool Hollow { get; set; }
        public double HollowOffset { get; set; }
        public bool ReduceModel { get; set; }
        public bool SkipGrouping { get; set; }
        /// <summary>
        /// Nullable, so an unset value can be told apart from zero; the sample sets 98.
        /// </summary>
        public double? MaxVolume { get; set; }

        /// <summary>
        /// Recomputed on every read, with nothing cached. Volumes 10.5 and 20 give 30.5, an empty
        /// list gives 0 because Sum over nothing is 0, and a null FilesData also gives 0.
        /// </summary>
        public double TotalVolume
        {
            get
            {
                if (FilesData == null) return 0;
                // Any exception while summing, such as one from a null element in the list, is
                // swallowed and reported as 0, so a result of 0 does not prove the list is empty.
                try
                {
                    var sum = FilesData.Sum(p => p.Volume);
                    return sum;
                }
                catch { return 0; }
            }
        }
        /// <summary>
        /// Each entry's Volume stays 0 until SetVolume is called on it, so TotalVolume only
        /// reflects entries whose volume has been set.
        /// </summary>
        public List<CaseFileData> FilesData { get; set; }

        /// <summary>
        /// Builds a new object on every call, so changing one result never affects later calls.
        /// Entries alternate lower and upper arch per aligner number, with Index counting up from
        /// 0. No Volume is set, so TotalVolume of the sample is 0.
        /// </summary>
        public static BedJobData SampleMessage()
        {
            // One CaseId shared by every entry; because it begins with 20, CaseFileData.Tag
            // shortens it to 70529.
            var caseNumber = 2070529;

            var bedJobData = new BedJobData
            {
                JobId = 435,
                PrinterName = "FormLab 2",
                DefaultNumberOfFiles = 18,
                ReduceModel = false,
                PrintVertical = true,
                Hollow = true,
                CutBase = true,
                MaxVolume = 98,
                FilesData = new List<CaseFileData>
                {
                    new CaseFileData { AlignerNumber = 0, Arch = "L", CaseId = caseNumber, Index = 0, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 0, Arch = "U", CaseId = caseNumber, Index = 1, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 1, Arch = "L", CaseId = caseNumber, Index = 2, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 1, Arch = "U", CaseId = caseNumber, Index = 3, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 2, Arch = "L", CaseId = caseNumber, Index = 4, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 2, Arch = "U", CaseId = caseNumber, Index = 5, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 3, Arch = "L", CaseId = caseNumber, Index = 6, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 3, Arch = "U", CaseId = caseNumber, Index = 7, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 4, Arch = "L", CaseId = caseNumber, Index = 8, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 4, Arch = "U", CaseId = caseNumber, Index = 9, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 5, Arch = "L", CaseId = caseNumber, Index = 10, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 5, Arch = "U", CaseId = caseNumber, Index = 11, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 6, Arch = "L", CaseId = caseNumber, Index = 12, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 6, Arch = "U", CaseId = caseNumber, Index = 13, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 7, Arch = "L", CaseId = caseNumber, Index = 14, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 7, Arch = "U", CaseId = caseNumber, Index = 15, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 8, Arch = "L", CaseId = caseNumber, Index = 16, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 8, Arch = "U", CaseId = caseNumber, Index = 17, PatientName = "Dana Fielding" },
                    new CaseFileData { AlignerNumber = 9, Arch = "U", CaseId = caseNumber, Index = 18, PatientName = "Dana Fielding" },
                }
            };
            return bedJobData;
        }
    }
}
