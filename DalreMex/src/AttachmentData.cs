/*
 * Plain data holders for a morph. A MorphFile collects tooth morphs and base morphs, along with
 * aligner data, a setup name and treatment data. Each ToothMorph carries a transform and its
 * attachments, and each attachment has an initial transform, a final transform and a lingual flag.
 * A BaseMorph holds positions keyed by an integer.
 */
using DalreMex.Modeling;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace DalreMex
{
    public class MorphFile
    {
        public MorphFile()
        {
            // Both lists start empty rather than null, so callers can add to them straight away.
            Teeth = new List<ToothMorph>();
            Bases = new List<BaseMorph>();
        }

        public List<ToothMorph> Teeth { get; set; }
        public List<BaseMorph> Bases { get; set; }
        /// <summary>
        /// The internal setter means only code in this assembly can assign the aligner data.
        /// </summary>
        public AlignersData AlignerData { get; internal set; }
        public string SetupName { get; set; }
        public EvsaTro.AzureAttachmentData TreatmentData { get; set; }
    }

    public class BaseMorph
    {
        public string ObjectId { get; set; }
        /// <summary>
        /// No constructor creates this dictionary, so it stays null until a caller assigns it.
        /// </summary>
        public Dictionary<int, Point3D> Positions { get; set; }
        public string Name { get; set; }
        public int TotalPositions { get; set; }
    }

    public class AttachmentMorph
    {
        public string FileName { get; set; }
        public Matrix3D InitialTransform { get; set; }
        public Matrix3D FinalTransform { get; set; }
        public bool Lingual { get; set; }
    }

    public class ToothMorph
    {
        public string ObjectId { get; set; }
        public Matrix3D Transform { get; set; }
        public string Name { get; set; }
        public List<AttachmentMorph> Attachments { get; set; }
        public ToothMovementData ToothMovementData { get; set; }
        public string ToothId { get; set; }
        public string Quadrant { get; set; }
        public int ToothIdIndex { get; set; }
        public bool Extracted { get; set; }

        public ToothMorph()
        {
            // Attachments starts empty, so a tooth without attachments enumerates nothing instead
            // of failing on null.
            Attachments = new List<AttachmentMorph>();
        }
    }
}
