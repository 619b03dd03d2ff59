/*
 * Holds per-case queue data, such as contacts, logo details and a keep-originals flag. Reading
 * PatientName replaces each apostrophe with an underscore.
 */
using System.Security;

namespace TorviLio
{
    public class QueueData
    {
        private string _patientName;
        public long CaseNumber { get; set; }
        public string PatientEmail { get; set; }
        public string LogoFilePath { get; set; }
        public string LogoFileName { get; set; }
        public bool KeepOriginals { get; set; }

        public string PatientName
        {
            get
            {
                // The replaced value is written back to the field, so "O'Neil" is both returned
                // and kept as "O_Neil".
                if (!string.IsNullOrWhiteSpace(_patientName) && _patientName.Contains("'"))
                {
                    _patientName = _patientName.Replace("'", "_");
                }

                return _patientName;
            }
            set => _patientName = value;
        }

        public string ClientName { get; set; }
        public string ClientEmail { get; set; }
    }
}
