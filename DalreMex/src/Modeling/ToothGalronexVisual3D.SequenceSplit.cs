/*
 * Splits one tooth's movement, from the latest setup aligner to the aligner selected by
 * MainViewModel.ModelStatus.Section, into intermediate aligners driven by the per-type sequence
 * data from GetSequenceData. SplitBySequence first records each movement type's start and end
 * points in a map keyed by aligner index through AddSeqToObject. It then asks
 * GetSequenceAmountPerAlignerPerType for the cumulative amount at every breakpoint and turns those
 * amounts into transforms. Each stretch is handed to SplitByNumberOfAligners, and the aligner it
 * returns starts the next stretch. ModelStatus.Section is shared state: it picks the current
 * aligner, is set to 0 while transforms are built and is restored afterwards.
 * GetNumberOfAlignersByMoventTable separately estimates how many aligners a movement needs from
 * per-direction maximum speeds.
 */
using Galronex.CloudCommands;
using Galronex.Enums;
using Galronex.Helpers.MyExtensions;
using Galronex.MVVM.Helpers;
using Galronex.Shapes;
using DalreMex.Additions;
using DalreMex.Addition_Models;
using DalreMex.Helpers;
using DalreMex.Main_Frame;
using DalreMex.Modeling;
using DalreMex.Patient_Data;
using HelixToolkit.Wpf;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using DalreMex.Aligners;
using DalreMex.Cloudboxes;
using DalreMex.ObjectEditors;
using DalreMex.Z3DServices;
using Y3D;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        private void SplitBySequence()
        {
            // First throws if no aligner is marked as setup; if several are, the one with the
            // highest Key is the starting point.
            var setupAligner = Aligners.Where(p => p.IsSetup).OrderByDescending(p => p.Key).First();
            var currentAligner = Aligners[MainViewModel.ModelStatus.Section];
            // Integer division: a setup key of 300 gives an offset of 3. The offset shifts every
            // breakpoint index in seq2 and is the starting point for the stretch lengths counted
            // below.
            var offset = setupAligner.Key / 100;
            var IntrudeExtrudeItems = GetSequenceData(currentAligner.Key, null, SequenceDataType.IntrudeExtrude);
            var BuccalLingualItems = GetSequenceData(currentAligner.Key, null, SequenceDataType.TranslateBuccalLingual);
            var MesialDistalItems = GetSequenceData(currentAligner.Key, null, SequenceDataType.TranslateMesialDistal);
            var RotationItems = GetSequenceData(currentAligner.Key, null, SequenceDataType.Rotation);
            var AngulationItems = GetSequenceData(currentAligner.Key, null, SequenceDataType.Angulation);
            var InclinationItems = GetSequenceData(currentAligner.Key, null, SequenceDataType.Inclination);
            // Maps an aligner index to the value each movement type has reached there.
            // AddSeqToObject adds a start and an end entry per sequence item, so a shared boundary
            // collects several types.
            var seq = new Dictionary<int, Dictionary<SequenceDataType, double>>();

            foreach (var sequenceMovementData in IntrudeExtrudeItems)
                AddSeqToObject(seq, sequenceMovementData, SequenceDataType.IntrudeExtrude);

            foreach (var sequenceMovementData in BuccalLingualItems)
                AddSeqToObject(seq, sequenceMovementData, SequenceDataType.TranslateBuccalLingual);

            foreach (var sequenceMovementData in MesialDistalItems)
                AddSeqToObject(seq, sequenceMovementData, SequenceDataType.TranslateMesialDistal);

            foreach (var sequenceMovementData in RotationItems)
                AddSeqToObject(seq, sequenceMovementData, SequenceDataType.Rotation);

            foreach (var sequenceMovementData in AngulationItems)
                AddSeqToObject(seq, sequenceMovementData, SequenceDataType.Angulation);

            foreach (var sequenceMovementData in InclinationItems)
                AddSeqToObject(seq, sequenceMovementData, SequenceDataType.Inclination);


            // Breakpoints shifted by offset, each holding the cumulative amount per type at that
            // aligner, recomputed from the sequence data rather than copied from seq. Keys are
            // inserted in ascending order, and the later loop over seq2 walks them in that
            // insertion order.
            var seq2 = new Dictionary<int, Dictionary<SequenceDataType, double>>();

            foreach (var item in
                seq.Where(p => p.Key != 0)
                   .OrderBy(p => p.Key))
            {
                seq2.Add(item.Key + offset, new Dictionary<SequenceDataType, double>());
                // Only types present in some entry that also holds IntrudeExtrude are evaluated.
                // The value depends only on item.Key and the type, so repeated hits write the same
                // number; amounts of exactly zero are not stored.
                foreach (var dict in seq.Where(p => p.Value.Any(x => x.Key == SequenceDataType.IntrudeExtrude)))
                {
                    foreach (var sequenceData in dict.Value)
                    {
                        var value = GetSequenceAmountPerAlignerPerType(currentAligner, item.Key, sequenceData.Key);
                        if (Math.Abs(value) > 0)
                        {
                            if (!seq2[item.Key + offset].ContainsKey(sequenceData.Key))
                                seq2[item.Key + offset].Add(sequenceData.Key, 0);

                            seq2[item.Key + offset][sequenceData.Key] = value;
                        }
                    }
                }
            }

            // Section stays 0 while the transforms below are built and is then set back to
            // currentAligner.Key.
            MainViewModel.ModelStatus.Section = 0;


            var alignerTransform = new Dictionary<int, Transform3D>();
            foreach (var sequenceMovementData in seq2.OrderBy(p=>p.Key))
            {
                // Each breakpoint starts from its own clone of the setup transform, so combining
                // into it leaves setupAligner.Transformation untouched.
                alignerTransform.Add(sequenceMovementData.Key, setupAligner.Transformation.Clone());
                var transform = setupAligner.Transformation.Clone();
                // Types are applied one after another to the running transform. Rotation,
                // angulation and inclination values are divided by 10 before use; translations are
                // passed unchanged.
                foreach (var sequenceData in sequenceMovementData.Value)
                {
                    switch (sequenceData.Key)
                    {
                        case SequenceDataType.IntrudeExtrude:
                            transform = GetAlignerTransform(TransformationOption.Extrude, sequenceData.Value, transform, MainViewModel.TableOfMovementsRotationCenter);
                            break;
                        case SequenceDataType.TranslateBuccalLingual:
                            transform = GetAlignerTransform(TransformationOption.Out, sequenceData.Value, transform, MainViewModel.TableOfMovementsRotationCenter);
                            break;
                        case SequenceDataType.TranslateMesialDistal:
                            transform = GetAlignerTransform(TransformationOption.Distal, sequenceData.Value, transform, MainViewModel.TableOfMovementsRotationCenter);
                            break;
                        case SequenceDataType.Rotation:
                            transform = GetAlignerTransform(TransformationOption.RotateLeft, sequenceData.Value / 10, transform, MainViewModel.TableOfMovementsRotationCenter);
                            break;
                        case SequenceDataType.Angulation:
                            transform = GetAlignerTransform(TransformationOption.CrownTipRight, sequenceData.Value / 10, transform, MainViewModel.TableOfMovementsRotationCenter);
                            break;
                        case SequenceDataType.Inclination:
                            transform = GetAlignerTransform(TransformationOption.TorqueUp, sequenceData.Value / 10, transform, MainViewModel.TableOfMovementsRotationCenter);
                            break;
                    }

                    // A returned transform is combined into the breakpoint's accumulated
                    // transform. The running transform is then replaced by a matrix of that
                    // accumulated value, so the next type builds on all earlier ones; a null
                    // result leaves both unchanged.
                    if (transform != null)
                    {
                        alignerTransform[sequenceMovementData.Key] = Transform3DHelper.CombineTransform(alignerTransform[sequenceMovementData.Key], transform);

                        transform = new MatrixTransform3D(alignerTransform[sequenceMovementData.Key].Value);
                    }
                }
            }

            MainViewModel.ModelStatus.Section = currentAligner.Key;
            // The last breakpoint takes the current aligner's own transformation, so the split
            // ends exactly where that aligner already is. With no breakpoints,
            // SplitByNumberOfAligners is called once with a count of 1.
            if (seq2.Keys.Any())
                alignerTransform[seq2.Keys.Max()] = currentAligner.Transformation;
            else
                SplitByNumberOfAligners(1, setupAligner, setupAligner.Next(), currentAligner);

            // Stretch length is the gap between consecutive breakpoints. With offset 3 and
            // breakpoints 8 and 13, the counts are 5 and 5.
            var prevStart = offset;
            foreach (var sequenceMovementData in seq2)
            {
                var numberOfAlignersLocal =  sequenceMovementData.Key - prevStart;
                var transform = alignerTransform[sequenceMovementData.Key];
                prevStart = sequenceMovementData.Key;
                // When the current aligner directly follows the setup aligner, a section is added
                // at setupAligner.Key + 10 before currentAligner.Previous() is read.
                if (currentAligner.Previous() == setupAligner)
                    MainViewModel.AddSection(setupAligner.Key + 10, false);

                var tmp = currentAligner.Previous();

                // Intermediate breakpoints write their transform into the aligner before the
                // current one and use it as the end target. The last breakpoint ends at
                // currentAligner, whose transform was placed in alignerTransform above.
                if (sequenceMovementData.Key != seq2.Keys.Max())
                    tmp.Transformation = transform;
                else
                    tmp = currentAligner;

                // The returned aligner becomes the start of the next stretch, chaining the
                // stretches one after another.
                setupAligner = SplitByNumberOfAligners(numberOfAlignersLocal, setupAligner, tmp, currentAligner);
            }
        }

        /// <summary>
        /// Returns the cumulative amount of one movement type reached at a given aligner index,
        /// read from the sequence item that starts most recently before it. The Aligner argument
        /// only supplies the key for GetSequenceData; SplitBySequence passes the current aligner.
        /// </summary>
        private double GetSequenceAmountPerAlignerPerType(Aligner setupAligner, int aligner, SequenceDataType sequenceDataType)
        {
            SequenceMovementData Data = null;
            SequenceMovementData previousSeqData = null;
            var IntrudeExtrudeItems = GetSequenceData(setupAligner.Key, null, SequenceDataType.IntrudeExtrude);
            var BuccalLingualItems = GetSequenceData(setupAligner.Key, null, SequenceDataType.TranslateBuccalLingual);
            var MesialDistalItems = GetSequenceData(setupAligner.Key, null, SequenceDataType.TranslateMesialDistal);
            var RotationItems = GetSequenceData(setupAligner.Key, null, SequenceDataType.Rotation);
            var AngulationItems = GetSequenceData(setupAligner.Key, null, SequenceDataType.Angulation);
            var InclinationItems = GetSequenceData(setupAligner.Key, null, SequenceDataType.Inclination);

            // Data is the item with the greatest StartAligner strictly below aligner, and First
            // throws if there is none. previousSeqData is the item just before Data, or null when
            // Data is the first. Every case repeats this pattern for its own type.
            switch (sequenceDataType)
            {
                case SequenceDataType.IntrudeExtrude:
                    Data = IntrudeExtrudeItems
                        .Where(p => p.StartAligner < aligner)
                        .OrderByDescending(p => p.StartAligner).First();
                    previousSeqData = IntrudeExtrudeItems
                        .Where(p => p.StartAligner < Data.StartAligner)
                        .OrderByDescending(p => p.StartAligner).FirstOrDefault();
                    break;
                case SequenceDataType.TranslateBuccalLingual:
                    Data = BuccalLingualItems
                        .Where(p => p.StartAligner < aligner)
                        .OrderByDescending(p => p.StartAligner).First();
                    previousSeqData = BuccalLingualItems
                        .Where(p => p.StartAligner < Data.StartAligner)
                        .OrderByDescending(p => p.StartAligner).FirstOrDefault();
                    break;
                case SequenceDataType.TranslateMesialDistal:
                    Data = MesialDistalItems
                        .Where(p => p.StartAligner < aligner)
                        .OrderByDescending(p => p.StartAligner).First();
                    previousSeqData = MesialDistalItems
                        .Where(p => p.StartAligner < Data.StartAligner)
                        .OrderByDescending(p => p.StartAligner).FirstOrDefault();
                    break;
                case SequenceDataType.Rotation:
                    Data = RotationItems
                        .Where(p => p.StartAligner < aligner)
                        .OrderByDescending(p => p.StartAligner).First();
                    previousSeqData = RotationItems
                        .Where(p => p.StartAligner < Data.StartAligner)
                        .OrderByDescending(p => p.StartAligner).FirstOrDefault();
                    break;
                case SequenceDataType.Angulation:
                    Data = AngulationItems
                        .Where(p => p.StartAligner < aligner)
                        .OrderByDescending(p => p.StartAligner).First();
                    previousSeqData = AngulationItems
                        .Where(p => p.StartAligner < Data.StartAligner)
                        .OrderByDescending(p => p.StartAligner).FirstOrDefault();
                    break;
                case SequenceDataType.Inclination:
                    Data = InclinationItems
                        .Where(p => p.StartAligner < aligner)
                        .OrderByDescending(p => p.StartAligner).First();
                    previousSeqData = InclinationItems
                        .Where(p => p.StartAligner < Data.StartAligner)
                        .OrderByDescending(p => p.StartAligner).FirstOrDefault();
                    break;
            }

            // An item whose amount rounds to zero at two decimals contributes nothing.
            if (Math.Round(Data.TotalAmount, 2) == 0)
                return 0;

            if (aligner < Data.StartAligner)
                return 0;

            // At or past the item's last aligner, the full amount applies, scaled by
            // RunningPercentage when set. For example, amount 2.0 with RunningPercentage 0.6 gives
            // 1.2.
            if (aligner >= Data.StartAligner + Data.TotalAligners)
            {
                return Data.TotalAmount * (Data.RunningPercentage ?? 1);
            }

            var numberOfAligners = Data.TotalAligners;
            // Both operands are integers, so the percentage truncates before becoming a double.
            // StartAligner 2, TotalAligners 3 and aligner 4 give 200 / 3 = 66, not 66.67.
            double amountPercentsToDo = ((aligner - Data.StartAligner) * 100) / numberOfAligners;

            // With RunningPercentage set, linear progress is mapped between the previous item's
            // running percentage (0 for the first item) and this item's. The previous item's
            // RunningPercentage must then be set, or Value throws. Example: previous 0.4, this 1.0
            // and 50 % progress give 40 + 60 × 0.5 = 70 %.
            if (Data.RunningPercentage != null)
            {
                double previosPercents = 0;

                if (previousSeqData != null)
                    previosPercents = previousSeqData.RunningPercentage.Value;
                amountPercentsToDo = (previosPercents*100) + ((Data.RunningPercentage.Value * 100 - (previosPercents * 100)) * (amountPercentsToDo / 100));
            }

            // Without RunningPercentage, TotalAmount 2.0, start 2, 4 aligners and aligner 3 give
            // 25 %, so the result is 0.5.
            var newValue = Data.TotalAmount * (amountPercentsToDo / 100);
            return newValue;
        }

        /// <summary>
        /// Records one sequence item in seq as a start point and an end point for its type. An item
        /// whose amount rounds to zero is first overwritten in place with the first same-type item
        /// for the aligner at Section. This changes the caller's object, and RunningPercentage is
        /// not copied.
        /// </summary>
        private void AddSeqToObject(Dictionary<int, Dictionary<SequenceDataType, double>> seq, SequenceMovementData sequenceMovementData, SequenceDataType dataType)
        {
            if (!(Math.Abs(Math.Round(sequenceMovementData.TotalAmount, 2)) > 0))
            {
                var FKirstData = GetSequenceData(Aligners[MainViewModel.ModelStatus.Section].Key, null, dataType).First();
                sequenceMovementData.TotalAmount = FKirstData.TotalAmount;
                sequenceMovementData.AlignerAmount = FKirstData.AlignerAmount;
                sequenceMovementData.StartAligner = FKirstData.StartAligner;
                sequenceMovementData.TotalAligners = FKirstData.TotalAligners;
            }

            // An item that is still zero after the replacement adds nothing to seq.
            if (Math.Abs(Math.Round(sequenceMovementData.TotalAmount, 2)) > 0)
            {
                if (!seq.ContainsKey(sequenceMovementData.StartAligner))
                    seq.Add(sequenceMovementData.StartAligner, new Dictionary<SequenceDataType, double>());

                if (!seq.ContainsKey(sequenceMovementData.StartAligner + sequenceMovementData.TotalAligners))
                    seq.Add(sequenceMovementData.StartAligner + sequenceMovementData.TotalAligners, new Dictionary<SequenceDataType, double>());

                // The start value is copied from the last entry, in dictionary enumeration order,
                // that already holds this type, so consecutive items continue from the previous
                // end value; a type's first item starts at 0. Example: start 0, 5 aligners, amount
                // 2 sets seq[0] = 0 and seq[5] = 2. A following item with start 5, 5 aligners and
                // amount 3 keeps seq[5] = 2 and sets seq[10] = 3.
                var previousDataFound = seq.Where(p => p.Value.Any(x => x.Key == dataType));
                if (previousDataFound.Any())
                {
                    var previousData = previousDataFound.Last().Value.First(p => p.Key == dataType);
                    if (!seq[sequenceMovementData.StartAligner].ContainsKey(dataType))
                        seq[sequenceMovementData.StartAligner].Add(dataType, previousData.Value);
                    else
                        seq[sequenceMovementData.StartAligner][dataType] = previousData.Value;
                }
                else
                    seq[sequenceMovementData.StartAligner].Add(dataType, 0);

                // The end value is the item's full amount scaled by RunningPercentage. This
                // matches what GetSequenceAmountPerAlignerPerType returns once an aligner is past
                // the item's end.
                seq[sequenceMovementData.StartAligner + sequenceMovementData.TotalAligners][dataType] =
                    sequenceMovementData.TotalAmount * (sequenceMovementData.RunningPercentage ?? 1);
            }
        }

        /// <summary>
        /// Estimates how many aligners the current aligner's movement needs since the latest
        /// earlier setup aligner. The result is the largest count over all directions, each being
        /// the absolute change divided by that direction's maximum per-aligner speed, rounded up.
        /// </summary>
        public int GetNumberOfAlignersByMoventTable()
        {
            var currentAligner = Aligners[MainViewModel.ModelStatus.Section];
            // Aligner keys are compared with the Section value here; First throws when no setup
            // aligner lies below it.
            var prevSetupAligner =
                    Aligners.Where(p => p.Key < MainViewModel.ModelStatus.Section && p.IsSetup)
                        .OrderByDescending(p => p.Key)
                        .First();

            var currentMovementData = GetToothMovements(currentAligner.Key);
            var setupMovementData = GetToothMovements(prevSetupAligner.Key);
            var maxSpeed = currentAligner.MaximumSpeedData;
            var numberOfAligners = 0;
            // A direction counts only when its speed is positive and the current movement's label
            // ends in its letter, so at most one of each pair (I/E, B/L, M/D) applies. Example:
            // intrusion 1.23 now against 0.20 at setup, with speed 0.25, gives 1.03 / 0.25 = 4.12,
            // rounded up to 5.
            if (maxSpeed.Intrude > 0 && currentMovementData.IntrudeExtrude.EndsWith("I"))
            {
                var tmp = (int)Math.Ceiling(Math.Abs(Math.Round(Math.Round(currentMovementData.IntrudeExtrudeValue, 2) - Math.Round(setupMovementData.IntrudeExtrudeValue, 2), 2)) / maxSpeed.Intrude);
                if (tmp > numberOfAligners)
                    numberOfAligners = tmp;
            }
            if (maxSpeed.Extrude > 0 && currentMovementData.IntrudeExtrude.EndsWith("E"))
            {
                var tmp = (int)Math.Ceiling(Math.Abs(Math.Round(Math.Round(currentMovementData.IntrudeExtrudeValue, 2) - Math.Round(setupMovementData.IntrudeExtrudeValue, 2), 2)) / maxSpeed.Extrude);
                if (tmp > numberOfAligners)
                    numberOfAligners = tmp;
            }
            if (maxSpeed.TranslationBuccal > 0 && currentMovementData.TranslationInOut.EndsWith("B"))
            {
                var tmp = (int)Math.Ceiling(Math.Abs(Math.Round(Math.Round(currentMovementData.TranslationInOutValue, 2) - Math.Round(setupMovementData.TranslationInOutValue, 2), 2)) / maxSpeed.TranslationBuccal);
                if (tmp > numberOfAligners)
                    numberOfAligners = tmp;
            }
            if (maxSpeed.TranslationLingual > 0 && currentMovementData.TranslationInOut.EndsWith("L"))
            {
                var tmp = (int)Math.Ceiling(Math.Abs(Math.Round(Math.Round(currentMovementData.TranslationInOutValue, 2) - Math.Round(setupMovementData.TranslationInOutValue, 2), 2)) / maxSpeed.TranslationLingual);
                if (tmp > numberOfAligners)
                    numberOfAligners = tmp;
            }
            if (maxSpeed.TranslationMesial > 0 && currentMovementData.TranslationMesialDistal.EndsWith("M"))
            {
                var tmp = (int)Math.Ceiling(Math.Abs(Math.Round(Math.Round(currentMovementData.TranslationMesialDistalValue, 2) - Math.Round(setupMovementData.TranslationMesialDistalValue, 2), 2)) / maxSpeed.TranslationMesial);
                if (tmp > numberOfAligners)
                    numberOfAligners = tmp;
            }
            if (maxSpeed.TranslationDistal > 0 && currentMovementData.TranslationMesialDistal.EndsWith("D"))
            {
                var tmp = (int)Math.Ceiling(Math.Abs(Math.Round(Math.Round(currentMovementData.TranslationMesialDistalValue, 2) - Math.Round(setupMovementData.TranslationMesialDistalValue, 2), 2)) / maxSpeed.TranslationDistal);
                if (tmp > numberOfAligners)
                    numberOfAligners = tmp;
            }
            // Rotation, angulation and torque values are rounded to whole numbers rather than two
            // decimals before the difference is taken.
            if (maxSpeed.RotationMesial > 0 && currentMovementData.Rotation.EndsWith("M"))
            {
                var tmp = (int)Math.Ceiling(Math.Abs(Math.Round(Math.Round(currentMovementData.RotationValue, 0) - Math.Round(setupMovementData.RotationValue, 0), 0)) / maxSpeed.RotationMesial);
                if (tmp > numberOfAligners)
                    numberOfAligners = tmp;
            }
            if (maxSpeed.RotationDistal > 0 && currentMovementData.Rotation.EndsWith("D"))
            {
                var tmp = (int)Math.Ceiling(Math.Abs(Math.Round(Math.Round(currentMovementData.RotationValue, 0) - Math.Round(setupMovementData.RotationValue, 0), 0)) / maxSpeed.RotationDistal);
                if (tmp > numberOfAligners)
                    numberOfAligners = tmp;
            }
            if (maxSpeed.AngulationMesial > 0 && currentMovementData.Angulation.EndsWith("M"))
            {
                var tmp = (int)Math.Ceiling(Math.Abs(Math.Round(Math.Round(currentMovementData.AngulationValue, 0) - Math.Round(setupMovementData.AngulationValue, 0), 0)) / maxSpeed.AngulationMesial);
                if (tmp > numberOfAligners)
                    numberOfAligners = tmp;
            }
            if (maxSpeed.AngulationDistal > 0 && currentMovementData.Angulation.EndsWith("D"))
            {
                var tmp = (int)Math.Ceiling(Math.Abs(Math.Round(Math.Round(currentMovementData.AngulationValue, 0) - Math.Round(setupMovementData.AngulationValue, 0), 0)) / maxSpeed.AngulationDistal);
                if (tmp > numberOfAligners)
                    numberOfAligners = tmp;
            }
            if (maxSpeed.InclinationBuccal > 0 && currentMovementData.Torque.EndsWith("B"))
            {
                var tmp = (int)Math.Ceiling(Math.Abs(Math.Round(Math.Round(currentMovementData.TorqueValue, 0) - Math.Round(setupMovementData.TorqueValue, 0), 0)) / maxSpeed.InclinationBuccal);
                if (tmp > numberOfAligners)
                    numberOfAligners = tmp;
            }
            if (maxSpeed.InclinationLingual > 0 && currentMovementData.Torque.EndsWith("L"))
            {
                var tmp = (int)Math.Ceiling(Math.Abs(Math.Round(Math.Round(currentMovementData.TorqueValue, 0) - Math.Round(setupMovementData.TorqueValue, 0), 0)) / maxSpeed.InclinationLingual);
                if (tmp > numberOfAligners)
                    numberOfAligners = tmp;
            }

            // Returns 0 when no direction applies.
            return numberOfAligners;
        }
    }
}
