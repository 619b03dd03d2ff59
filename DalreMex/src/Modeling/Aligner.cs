/*
 * Represents one aligner step for a tooth. It holds the tooth's cumulative transformation at that
 * step, plus separate rotation/angulation and translation parts, and derives its speed from the
 * change since the preceding aligner. Position is not stored: Key, PreviousAligner, Next and
 * Previous all look the aligner up in the owning tooth's Aligners collection, so they only work
 * once the aligner is in that collection. The constructor copies the tooth's per-direction speed
 * limits so each aligner gets its own editable set. CalculateSpeed passes start and end transforms
 * to the tooth's MovementsCalculator.
 */
using DalreMex.Extensions;
using DalreMex.Modeling;
using GarroLix.Modeling;
using HelixToolkit.Wpf;
using System.Windows.Media.Media3D;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using DalreMex.Aligners;

namespace DalreMex.Modeling
{
    public class Aligner
    {
        public LinkedList<Objectives> Objectives { get; set; }
        public Objectives Objective { get; set; }
        public Transform3D Transformation { get; set; }
        public Transform3D RotationAngulationTransformation { get; set; }
        public Transform3D TranslationTransformation { get; set; }
        public Matrix3D Matrix3D { get; set; }
        public int internal_key { get; set; }
        public double Speed { get; set; }
        public bool isEmptyDelay { get; set; }
        public ToothGalronexVisual3D MyTooth { get; set; }
        public double TorqueUp { get; set; }
        public double CrownTip { get; set; }
        public double Rotate { get; set; }
        public Aligner Value { get { return this; } }
        public bool IsSetup { get; set; }
        public double MaxSpeed { get; set; }
        public double MaxRotationAngulationSpeed { get; set; }
        public double MaxTranslationSpeed { get; set; }
        public double TranslationMultiplyer { get; set; }
        public double AngulationRotationSpeed { get; set; }
        public double TranslationSpeed { get; set; }
        public List<PonticData> Pontics { get; set; }
        public MaxSpeedData MaximumSpeedData { get; set; }
        public SequenceData SequenceData { get; set; }

        /// <summary>
        /// Key is derived from position, not stored: the aligner at index 3 in the tooth's Aligners
        /// gets Key 300, so keys shift whenever aligners are inserted or removed before this one.
        /// DelayStep divides these keys by 100 to get aligner numbers.
        /// </summary>
        public int Key
        {
            get
            {
                return this.MyTooth.Aligners.IndexOf(this) * 100;
            }
        }

        /// <summary>
        /// CombineTransform appends the new transform after the existing Transformation, so changes
        /// accumulate onto the pose rather than replacing it.
        /// </summary>
        public void AddTransformation(Transform3D transform)
        {
            Transformation = Transform3DHelper.CombineTransform(Transformation, transform);
        }

        /// <summary>
        /// MyTooth must be assigned before CloneMaxSpeed runs, because that method reads
        /// MyTooth.MaxSpeedData; a null tooth fails there. Speed starts at 0 and Transformation at
        /// identity until CalculateSpeed or CloneLastAligner change them.
        /// </summary>
        public Aligner(int key, ToothGalronexVisual3D myTooth)
        {
            this.Objectives = new LinkedList<Modeling.Objectives>();
            MaxSpeed = 0.25;
            MaxRotationAngulationSpeed = 0.25;
            MaxTranslationSpeed = 0.25;
            TranslationMultiplyer = 1;
            Speed = 0;
            Transformation = Transform3D.Identity;
            MyTooth = myTooth;
            this.isEmptyDelay = false;
            CloneMaxSpeed();
            this.internal_key = key;
        }

        /// <summary>
        /// Copies the twelve directional limits into a new object, so editing this aligner's limits
        /// leaves the tooth's untouched. Speed, SpeedRatio, TranslationSpeed and RotationSpeed are
        /// not copied and stay 0. A tooth without limits gives an all-default instance.
        /// </summary>
        private void CloneMaxSpeed()
        {
            if (MyTooth.MaxSpeedData != null)
            {
                MaximumSpeedData = new MaxSpeedData()
                {
                    AngulationDistal = MyTooth.MaxSpeedData.AngulationDistal,
                    Extrude = MyTooth.MaxSpeedData.Extrude,
                    AngulationMesial = MyTooth.MaxSpeedData.AngulationMesial,
                    InclinationBuccal = MyTooth.MaxSpeedData.InclinationBuccal,
                    Intrude = MyTooth.MaxSpeedData.Intrude,
                    RotationDistal = MyTooth.MaxSpeedData.RotationDistal,
                    InclinationLingual = MyTooth.MaxSpeedData.InclinationLingual,
                    RotationMesial = MyTooth.MaxSpeedData.RotationMesial,
                    TranslationBuccal = MyTooth.MaxSpeedData.TranslationBuccal,
                    TranslationDistal = MyTooth.MaxSpeedData.TranslationDistal,
                    TranslationLingual = MyTooth.MaxSpeedData.TranslationLingual,
                    TranslationMesial = MyTooth.MaxSpeedData.TranslationMesial
                };
            }
            else
            {
                MaximumSpeedData = new MaxSpeedData();
            }
        }

        /// <summary>
        /// Starts this step from the previous aligner's pose, or identity for the first aligner,
        /// and zeroes Speed, so speed must be recalculated afterwards.
        /// </summary>
        public void CloneLastAligner()
        {
            if (this.PreviousAligner != null)
            {
                // find previous aligner
                this.Transformation = this.PreviousAligner.Transformation.Clone();
            }
            else
            {
                this.Transformation = Transform3D.Identity;
            }
            this.Speed = 0;
        }

        /// <summary>
        /// The copy keeps the tooth and Speed, but this aligner's pose goes into Matrix3D while the
        /// copy's Transformation stays identity from the constructor.
        /// </summary>
        public object SimpleClone(int key)
        {
            return new Aligner(key, this.MyTooth)
            {
                internal_key = key,
                Matrix3D = this.Transformation.Value,
                Speed = this.Speed
            };
        }

        /// <summary>
        /// Returns null for the first aligner, or when the collection returns no node for this
        /// aligner.
        /// </summary>
        public Aligner PreviousAligner
        {
            get
            {
                if (this.MyTooth.Aligners[this] == null)
                {
                    return null;
                }
                else
                {
                    return this.MyTooth.Aligners[this].Previous?.Value;
                }
            }
        }

        public bool MaximumSpeedDataApplied { get; set; }
        public Matrix3D GumTransformation { get; set; }
        public int StartBiteJumpAligner { get; set; }
        public bool EndBiteJumpStage { get; set; }

        public void CalculateSpeed(SpeedType speedType = SpeedType.Combined)
        {
            var previous = this.PreviousAligner;
            if (previous == null)
            {
                this.Speed = 0;
                return;
            }
            var result = CalculateSpeed(previous, speedType);
            // A NaN result from the calculator is stored as 0.
            this.Speed = Double.IsNaN(result) ? 0 : result;
        }

        /// <summary>
        /// fromAligner must be non-null; the parameterless overload stores zero speed for the
        /// first aligner, which has no PreviousAligner.
        /// </summary>
        public double CalculateSpeed(Aligner fromAligner, SpeedType speedType = SpeedType.Combined)
        {
            var start = fromAligner.Transformation;
            var end = this.Transformation;
            if (speedType == SpeedType.RotationAngulation)
            {
                start = fromAligner.RotationAngulationTransformation;
                end = this.RotationAngulationTransformation;
            }
            if (speedType == SpeedType.Translation)
            {
                start = fromAligner.TranslationTransformation;
                end = this.TranslationTransformation;
            }
            // Only start falls back to the full Transformation when the selected part is unset;
            // end is used as selected.
            if (start == null)
            {
                start = fromAligner.Transformation;
            }
            return MyTooth.MovementsCalculator.CalculateSpeed(start, end);
        }


        /// <summary>
        /// Returns null for the last aligner.
        /// </summary>
        public Aligner Next()
        {
            return MyTooth.Aligners[this].Next?.Value;
        }
        public Aligner Previous()
        {
            return MyTooth.Aligners[this].Previous?.Value;
        }
    }
}
