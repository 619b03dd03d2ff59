/*
 * Enums and stage constants shared across the app. No enum member has an explicit value, so each
 * member's number is its position counting from zero, and inserting or reordering members changes
 * every integer already stored or compared.
 */
namespace DalreMex
{
    public enum Direction { Up, Down, Left, Right, UpLeft, UpRight, DownLeft, DownRight, Y }

    public enum TransformType { Translate, Rotate }

    public enum TransformationOption
    {
        /// <summary>
        /// Positions run from Mesial at 0 to WireTorqueMinus at 21, giving twenty-two options in
        /// all.
        /// </summary>
        Mesial, Distal, In, Out, Inwards, Outwards, Left, Right, Intrude, Extrude,
        RotateLeft, RotateRight, TorqueUp, TorqueDown, CrownTipLeft, CrownTipRight,
        WireToothMesial, WireToothDistal, WireBracketMesial, WireBracketDistal, WireTorquePlus, WireTorqueMinus
    }

    public enum RotationCenterOptions { Crown, Root, Mesial, Distal, Incisal }

    public enum SequenceDataType
    {
        TranslateMesialDistal, TranslateBuccalLingual, IntrudeExtrude, Rotation, Angulation, Inclination
    }

    /// <summary>
    /// Combined is the first member, so a field of this type holds Combined until it is set.
    /// </summary>
    public enum SpeedType { Combined, Translation, RotationAngulation }

    public enum AttachmentOptions { None, A, B, C }

    public enum ManipulatorType { Left, Right }

    public enum PonticShape { Tooth, Bridge, Bar, Cylinder, RetainerWire }

    public enum MeasurementType { CanineToCanine, MolarToMolar }

    public enum ThreholdValue { Normal, Low, Medium, High }

    public enum ToothArea { IncisalEdge }

    public enum BarResizeModes { None }

    public enum Axis { X, Y, Z }

    /// <summary>Stage (ModelStatus.Section) values: 0 is the pre-treatment scan, 100 the planned treatment.</summary>
    public static class ModelSections
    {
        public const int PreTreatment = 0;
        public const int PlannedTreatment = 100;
    }
}
