/*
 * Holds one aligner's settings as plain settable state with no logic: a Matrix3D, speed and angle
 * values, pontic, movement, sequence and bite-jump data.
 */
using DalreMex.Aligners;
using DalreMex.Modeling;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace DalreMex
{
    public class AlignerSetup
    {
        public Matrix3D Aligner { get; set; }
        /// <summary>
        /// A public field rather than a property, so WPF property binding won't see it.
        /// </summary>
        public bool isEmptyDelay;
        
        public double Speed { get; set; }
        public bool IsSetup { get; set; }
        public double MaxSpeed { get; set; }
        public double MaxRotationAngulationSpeed { get; set; }
        public double MaxTranslationSpeed { get; set; }
        public double TranslationMultiplyer { get; set; }
        /// <summary>
        /// Nullable, unlike the other speed values, so readers must check for null before use.
        /// </summary>
        public double? TranslationSpeed { get; set; }
        public double? AngulationRotationSpeed { get; set; }
        public double Rotate { get; set; }
        public double CrownTip { get; set; }
        public double TorqueUp { get; set; }
        /// <summary>
        /// Starts null; assign a list before adding pontics.
        /// </summary>
        public List<PonticData> Pontics { get; set; }
        public ToothMovementData ToothMovementData { get; set; }
        public MaxSpeedData MaxSpeedData { get; set; }
        public bool MaximumSpeedDataApplied { get; set; }

        public SequenceData SequenceData { get; set; }
        /// <summary>
        /// As a WPF Matrix3D struct, it reads as the identity transform until assigned.
        /// </summary>
        public Matrix3D BiteJumpTransformation { get; set; }
        public int StartBiteJumpAligner { get; set; }
        public bool EndBiteJumpStage { get; set; }
        public bool Objective { get; set; }
    }
}
