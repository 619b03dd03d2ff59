/*
 * Carries per-case settings and contact details. Reading PatientName replaces every apostrophe
 * with an underscore, and two static properties hand out identical ready-made instances.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace GarroLix.Common
{
    public class CaseMetaData
    {
        private string _patientName;
        public int CaseNumber { get; set; }
        public string PatientEmail { get; set; }
        public string LogoFilePath { get; set; }
        public string LogoFileName { get; set; }
        public bool KeepOriginals { get; set; }
        public bool OnlyFirstAndLastPic { get; set; }
        public string PatientName
        {
            get
            {
                // The replacement is written back to the field on first read, so O'Neil is stored
                // and returned as O_Neil from then on; null or blank names come back unchanged.
                if (!string.IsNullOrWhiteSpace(_patientName) && _patientName.Contains("'"))
                {
                    _patientName = _patientName.Replace("'", "_");
                }
                return _patientName;
            }
            set => _patientName = value;
        }

        /// <summary>
        /// Returns a new instance on each access, so callers may modify it freely; ManualProcessing
        /// returns the same values.
        /// </summary>
        public static CaseMetaData SampleMessage
        {
            get => new CaseMetaData { CaseNumber = 20116141, PatientName = "Sample Patient", PatientEmail = "sample@mail.example" };
        }

        public static CaseMetaData ManualProcessing
        {
            get => new CaseMetaData { CaseNumber = 20116141, PatientName = "Sample Patient", PatientEmail = "sample@mail.example" };
        }
    }
}
