/*
 * Holds one tooth's revision data with transforms kept as strings. ToRevision builds the
 * matrix-based CloudToothRevision from it: each transform string goes through ToMatrix4f, and each
 * nested aligner, attachment, stripper and penetration entry goes through its own ToRevision.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using g3;
using Newtonsoft.Json;
using GarroLix.Modeling;
using GarroLix.Extensions;

namespace GarroLix.Revision
{
    /// <summary>
    /// Has no access modifier, so the class is internal to its assembly.
    /// </summary>
    class CloudToothRevisionStrings
    {
        public string ToothId { get; set; }
        public int ToothIdIndex { get; set; }
        public int ADAToothIdIndex { get; set; }
        public string PostTreatmentTransform3D { get; set; }
        public Dictionary<int, AlignerSetupString> Aligners { get; set; }
        public bool Extracted { get; set; }
        public string AxisTransformation { get; set; }
        public List<AttachmentModelString> Attachments { get; set; }
        public bool IsPontic { get; set; }

        public List<StripperDataString> Strippers { get; set; }

        public string TagTransform { get; set; }

        public List<ToothPenetrationDataString> PenetrationData { get; set; }
        public CloudToothRevision ToRevision()
        {
            // A null transform string becomes the default matrix and a malformed one becomes
            // identity, both without an error.
            return new CloudToothRevision
            {
                Extracted = Extracted,
                AxisTransformation = AxisTransformation.ToMatrix4f(),
                TagTransform = TagTransform.ToMatrix4f(),
                IsPontic = IsPontic,
                PostTreatmentTransform3D = PostTreatmentTransform3D.ToMatrix4f(),
                ToothId = ToothId,
                ToothIdIndex = ToothIdIndex,
                ADAToothIdIndex = ADAToothIdIndex,
                Aligners = Aligners?.Select(x => new KeyValuePair<int, AlignerSetup>(x.Key, x.Value.ToRevision())).ToDictionary(x => x.Key, x => x.Value),
                Attachments = Attachments.Select(p => p.ToRevision()).ToList(),
                PenetrationData = PenetrationData?.Select(p => p.ToRevision()).ToList(),
                Strippers = Strippers?.Select(p => p.ToRevision()).ToList()
            };
        }
    }
}
