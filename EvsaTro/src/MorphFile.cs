/*
 * Plain data model for a morph setup: per-tooth transforms with their attachments, per-base
 * positions, aligner counts, a setup name and treatment data. The types carry no behaviour, and
 * the constructors only make the list properties start out empty.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace EvsaTro
{
    public class MorphFile
    {
        public MorphFile()
        {
            Teeth = new List<ToothMorph>();
            Bases = new List<BaseMorph>();
        }

        public List<ToothMorph> Teeth { get; set; }
        public List<BaseMorph> Bases { get; set; }
        /// <summary>
        /// No constructor sets this, so it stays null until assigned, as does TreatmentData.
        /// </summary>
        public AlignersData AlignerData { get; set; }
        public string SetupName { get; set; }
        public AzureAttachmentData TreatmentData { get; set; }
    }

    public class BaseMorph
    {
        public string ObjectId { get; set; }
        /// <summary>
        /// No constructor creates this dictionary, so it is null until assigned; each integer key
        /// maps to one point.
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
    }

    public class ToothMorph
    {
        public ToothMorph()
        {
            Attachments = new List<AttachmentMorph>();
        }

        public string ObjectId { get; set; }
        public Matrix3D Transform { get; set; }
        public string Name { get; set; }
        public List<AttachmentMorph> Attachments { get; set; }
        public ToothMovementData ToothMovementData { get; set; }
        public string ToothId { get; set; }
        public string Quadrant { get; set; }
        public int ToothIdIndex { get; set; }
    }
}
