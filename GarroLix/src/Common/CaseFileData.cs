/*
 * Describes one model file of a case and derives two strings from its fields on every read. One is
 * an .stl file name built from arch and aligner number, the other a short label built from patient
 * name, arch, case id and aligner number. Volume can only be changed through SetVolume.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Linq;

namespace GarroLix.Common
{
    public class CaseFileData
    {
        public int CaseId { get; set; }
        public int AlignerNumber { get; set; }
        public string Arch { get; set; }
        public int Index { get; set; }
        public double Volume { get; private set; }
        public string FileName => GetFileName();
        public string OriginalFileName { get; set; }
        public string DataPath { get; set; }
        public string PatientName { get; set; }
        public string Tag => GetTag();

        /// <summary>
        /// Excluded from Newtonsoft.Json serialization and deserialization.
        /// </summary>
        [JsonIgnore]
        public bool Repaired { get; set; }

        private string GetFileName()
        {
            // Only the exact string "U" gives Upper; "u", "L" or anything else gives Lower, and a
            // null Arch throws. Arch "U" with aligner 3 gives Upper_Aligner_3.stl.
            var archDescript = Arch.Equals("U") ? "Upper" : "Lower";
            return $"{archDescript}_Aligner_{AlignerNumber}.stl";
        }

        private string GetTag()
        {
            var name = PatientName;
            if (string.IsNullOrEmpty(name))
            {
                name = "N/A";
            }
            var nameSplit = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string tag;
            var caseIdStr = CaseId.ToString(CultureInfo.InvariantCulture);
            // A leading 20 is dropped, so case 2070529 becomes 70529 in the label.
            if (caseIdStr.StartsWith("20", StringComparison.OrdinalIgnoreCase))
            {
                caseIdStr = caseIdStr.Substring(2);
            }
            // Uses only the first two words of the name; empty words, as from a leading
            // space, are skipped.
            if (nameSplit.Length >= 2)
            {
                var lastName = nameSplit[1].ToUpperInvariant();
                // First initial, a dot, then up to four letters of the second word, all upper
                // case. For example "Jane Smithson", arch L, case 2070529, aligner 4 gives
                // J.SMIT-L-70529-4.
                var tagLeft = nameSplit[0].ToUpperInvariant().Substring(0, 1) + "." +
                              lastName.Substring(0, Math.Min(4, lastName.Length));
                tag = $"{tagLeft}-{Arch}-{caseIdStr}-{AlignerNumber}";
            }
            else
            {
                // With one word, no name (N/A) or only spaces, the label uses the first six
                // characters as given, with case kept, so an empty name gives N/A-U-70529-2.
                tag = $"{name.Substring(0, Math.Min(6, name.Length))}-{Arch}-{caseIdStr}-{AlignerNumber}";
            }
            return tag;
        }

        public void SetVolume(double vol) => Volume = vol;
    }
}
