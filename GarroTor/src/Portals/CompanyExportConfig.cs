/*
 * Plain data shapes for a company's export settings. CompanyExportConfig groups per-portal export
 * options, patient, portal and order details, studio display flags, per-tooth movement thresholds
 * and per-tooth movement speeds. The types hold values only and carry no logic, so any rules on
 * them belong to the code that fills and reads them.
 */
using System.Collections.Generic;
using GarroLix.Common;

namespace GarroTor.Portals
{
    public class CompanyExportConfig
    {
        public PortalConfig PortalConfig { get; set; }
        public PatientData Patient { get; set; }
        public PortalData Portal { get; set; }
        public OrderData Order { get; set; }        
        public SmileStudioConfig SmileStudioConfig { get; set; }
        /// <summary>
        /// Thresholds and MoveSpeed are per-tooth lists, and nothing here enforces one entry per
        /// tooth, so duplicates or gaps pass through unchanged.
        /// </summary>
        public List<Threshold> Thresholds { get; set; }
        public List<MovementSpeed> MoveSpeed { get; set; }
    }

    public class MovementSpeed
    {
        public int Id { get; set; }
        public string Tooth { get; set; }
        public double Extrude { get; set; }
        public double Intrude { get; set; }
        public double ADistal { get; set; }
        public double AMesial { get; set; }
        public double IBuccal { get; set; }
        public double ILingual { get; set; }
        public double RDistal { get; set; }
        public double RMesial { get; set; }
        public double TBuccal { get; set; }
        public double TLingual { get; set; }
        public double TDistal { get; set; }
        public double TMesial { get; set; }
        /// <summary>
        /// Speed, SpeedRatio, TranslationSpeed and RotationSpeed start at 0.25 when no value is
        /// supplied, while the directional fields above start at zero.
        /// </summary>
        public double Speed { get; set; } = 0.25;
        public double SpeedRatio { get; set; } = 0.25;
        public double TranslationSpeed { get; set; } = 0.25;
        public double RotationSpeed { get; set; } = 0.25;
    }

    public class SmileStudioConfig
    {
        public bool MouseButtonsInverted { get; set; }
        public bool PreTreatmentDisplay { get; set; }
    }

    public class PortalConfig
    {
        public int Id { get; set; }
        public int PortalId { get; set; }
        public bool ExportToothTag { get; set; }
        public bool ExportBaseTag { get; set; }
        public bool ExportBar { get; set; }
        public bool Repair { get; set; }
        /// <summary>
        /// The cut thicknesses are float here, while PortalExporter keeps its matching properties
        /// as double.
        /// </summary>
        public float CutUpperBaseThickness { get; set; }
        public float CutLowerBaseThickness { get; set; } 
        public bool Download3Shape { get; set; }
        public string OrderConfig { get; set; }     
        public bool ExportRetainer { get; set; }
        public double TextSize { get; set; }
        public double Spacing { get; set; }
        public string FixtureName { get; set; }
        public RxNumerationType RxNumerationType { get; set; }
        public string GumTextPattern { get; set; }
        public double gumTextSize { get; set; }
        public double Overcompensation { get; set; }
        public string FixtureLineOne { get; set; }
        public string FixtureLineTwo { get; set; }
        public string FixtureAuxiliaryLine { get; set; }
    }

    public class PortalData
    {
        public int Id { get; set; }        
        public string Name { get; set; }
        public string Title { get; set; }
    }

    public class PatientData
    {
        public string Name { get; set; }
        public string DoctorName { get; set; }
    }

    public class OrderData
    {
        public bool IsAligner { get; set; }
        public bool IsBracket { get; set; }
        public string ReferenceNo { get; set; }
    }

    /// <summary>
    /// Order message fields; OrderPublicId is numeric while AlrovanId is kept as text.
    /// </summary>
    public class AlrovanServiceModelMessage
    {
        public int OrderPublicId { get; set; }
        public string DentistFullName { get; set; }
        public string PatientFirstName { get; set; }
        public string PatientLastName { get; set; }
        public string AlrovanId { get; set; }
        public string OrderType { get; set; }
}

    public class MovementThreshold
    {
        /// <summary>
        /// Wraps the same list shape that CompanyExportConfig.Thresholds holds directly.
        /// </summary>
        public List<Threshold> Threshold { get; set; }
}

    public class Threshold
    {
        /// <summary>
        /// ToothId is text, like MovementSpeed.Tooth, rather than a numeric id.
        /// </summary>
        public string ToothId { get; set; }
        public List<ThresholdAction> Actions { get; set; }
}

    public class ThresholdAction
    {
        public string Name { get; set; }
        public double Value1 { get; set; }
        public double Value2 { get; set; }
        public double Value3 { get; set; }
        /// <summary>
        /// Attachments is a list of inner lists, so options arrive grouped rather than as one flat
        /// list.
        /// </summary>
        public List<List<AttachmentOption>> Attachments { get; set; }    

    }

    public class AttachmentOption
    {
        public int AttachmentType { get; set; }
        public Offset Offset { get; set; }
        public double Rotation { get; set; }
    }

        /// <summary>
        /// Offset sits at namespace level despite its indentation, so it is GarroTor.Portals.Offset
        /// and is not nested in AttachmentOption.
        /// </summary>
        public class Offset
        {
            public double X { get; set; }
            public double Y { get; set; }
        }
}
