/*
 * Plain data holders with no behaviour: a per-tooth revision with its transforms, aligners,
 * attachments, strippers, IPR values and root revisions; a stored occlusion point pairing a
 * transform with integer-keyed values; and a record of delay steps over an aligner range with two
 * speed values and several flags.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using DalreMex.Aligners;
using DigitalRune.Geometry;

namespace DalreMex.Modeling
{
    public class CloudToothRevision
    {
        public string ToothId { get; set; }
        public int ToothIdIndex { get; set; }
        public int ADAToothIdIndex { get; set; }
        public Matrix3D PostTreatmentTransform3D { get; set; }
        public Dictionary<int, AlignerSetup> Aligners { get; set; }
        public bool Extracted { get; set; }
        /// <summary>
        /// Nullable, so null means no axis transformation was stored, as distinct from an identity
        /// matrix.
        /// </summary>
        public Matrix3D? AxisTransformation { get; set; }
        public List<AttachmentModel> Attachments { get; set; }
        public bool IsPontic { get; set; }
        public List<Aligners.StripperData> Strippers { get; set; }
        /// <summary>
        /// Also nullable: null means the tooth has no tag transform.
        /// </summary>
        public Matrix3D? TagTransform { get; set; }
        public List<ToothPenetrationData> PenetrationData { get; set; }
        public Matrix3D CurrentTransformation { get; set; }
        public List<PocoDelaySteps> DelaySteps { get; set; }
        public IPRData IprInfo { get; set; }
        public string Quadrant { get; set; }
        public double? OverridenIpr { get; set; }
        public string OverridenIprStartingAt { get; set; }
        public List<CBCTRootRevision> MyRootRevisions { get; set; }
        public string OverridenIprOriginalValue { get; set; }
    }

    public class StoredOcclussionPoint
    {
        public Matrix3D Transform3D { get; set; }
        /// <summary>
        /// Values keyed by integer, stored alongside the point's transform.
        /// </summary>
        public Dictionary<int, double> Data { get; set; }
    }

    /// <summary>
    /// Covers aligners from AlignerStart to AlignerEnd, with separate float speeds and flags
    /// recording its sequencing state and setup number.
    /// </summary>
    public class PocoDelaySteps
    {
        public int AlignerStart { get; set; }
        public int AlignerEnd { get; set; }
        public float SpeedMDValue { get; set; }
        public float SpeedBLValue { get; set; }
        public bool isActive { get; set; }
        public bool fromSequencialization { get; set; }
        public bool inSequencialization { get; set; }
        public int SetupNumber { get; set; }
    }
}
