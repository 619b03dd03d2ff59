/*
 * Runs the sequencing-protocol panel of the main window for one arch, picked by whichever arch
 * button is the default one (upper or lower). Spinner changes turn display strings into that
 * arch's isolated and combined movement directions in the shared sequencingProtocol, then refresh
 * the maximum-distance data. The apply button hands off to a by-movement or a by-teeth routine.
 * The by-teeth routine needs a direction and a positive distance. It picks or creates a starting
 * aligner section and gets per-column aligner counts from an 8 by 8 position grid. It staggers
 * delays column by column, matches aligner totals with the other arch, can carry untouched teeth
 * forward through each aligner, and finally records an undo action and a checkpoint.
 */
using GarroLix.Modeling;
using GarroLix.Tools;
using DalreMex.Controls;
using DalreMex.CustomUIs;
using DalreMex.Modeling;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Aligner = DalreMex.Modeling.Aligner;

namespace DalreMex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both spinners are read on every change, so editing either one rewrites both direction
        /// fields of the current arch.
        /// </summary>
        private void SequenceMovTypeSpinnerControl_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<string> e)
        {
            // Any state other than the upper button being the default one means the Lower arch.
            Arches arch;

            if (SequencingProtocolUpperBn.IsDefault)
                arch = Arches.Upper;
            else
                arch = Arches.Lower;

            // These stay "None" when the guard below fails, and "None" matches no case, so the
            // stored directions are then left as they were.
            string isolatedMovementType = "None";
            string combinedMovementType = "None";

            // The mapping is skipped while either spinner is still null or while the protocol does
            // not hold exactly two entries.
            if (SequenceMovTypeSpinnerControl != null && this.sequencingProtocol.Count == 2 && SequenceMovTypeSpinnerControl_1 != null)
            {
                isolatedMovementType = SequenceMovTypeSpinnerControl.FormattedValue;
                combinedMovementType = SequenceMovTypeSpinnerControl_1.FormattedValue;

                // Each display string maps to the Directions member of the same name with hyphens
                // turned into underscores, e.g. "Rot-Distal" to Rot_Distal. A string that matches
                // no case changes nothing.
                switch (isolatedMovementType)
                {
                    case "Intrude":
                        this.sequencingProtocol[arch].MovementDirection = Directions.Intrude;
                        break;
                    case "Extrude":
                        this.sequencingProtocol[arch].MovementDirection = Directions.Extrude;
                        break;
                    case "Distal":
                        this.sequencingProtocol[arch].MovementDirection = Directions.Distal;
                        break;
                    case "Mesial":
                        this.sequencingProtocol[arch].MovementDirection = Directions.Mesial;
                        break;
                    case "Lingual":
                        this.sequencingProtocol[arch].MovementDirection = Directions.Lingual;
                        break;
                    case "Buccal":
                        this.sequencingProtocol[arch].MovementDirection = Directions.Buccal;
                        break;
                    case "Rot-Distal":
                        this.sequencingProtocol[arch].MovementDirection = Directions.Rot_Distal;
                        break;
                    case "Rot-Mesial":
                        this.sequencingProtocol[arch].MovementDirection = Directions.Rot_Mesial;
                        break;
                    case "Tip-Distal":
                        this.sequencingProtocol[arch].MovementDirection = Directions.Tip_Distal;
                        break;
                    case "Tip-Mesial":
                        this.sequencingProtocol[arch].MovementDirection = Directions.Tip_Mesial;
                        break;
                    case "Torque-Out":
                        this.sequencingProtocol[arch].MovementDirection = Directions.Torque_Out;
                        break;
                    case "Torque-In":
                        this.sequencingProtocol[arch].MovementDirection = Directions.Torque_In;
                        break;
                }

                // Same mapping as above, written to the combined direction instead of the isolated
                // one.
                switch (combinedMovementType)
                {
                    case "Intrude":
                        this.sequencingProtocol[arch].CombineMovementDirection = Directions.Intrude;
                        break;
                    case "Extrude":
                        this.sequencingProtocol[arch].CombineMovementDirection = Directions.Extrude;
                        break;
                    case "Distal":
                        this.sequencingProtocol[arch].CombineMovementDirection = Directions.Distal;
                        break;
                    case "Mesial":
                        this.sequencingProtocol[arch].CombineMovementDirection = Directions.Mesial;
                        break;
                    case "Lingual":
                        this.sequencingProtocol[arch].CombineMovementDirection = Directions.Lingual;
                        break;
                    case "Buccal":
                        this.sequencingProtocol[arch].CombineMovementDirection = Directions.Buccal;
                        break;
                    case "Rot-Distal":
                        this.sequencingProtocol[arch].CombineMovementDirection = Directions.Rot_Distal;
                        break;
                    case "Rot-Mesial":
                        this.sequencingProtocol[arch].CombineMovementDirection = Directions.Rot_Mesial;
                        break;
                    case "Tip-Distal":
                        this.sequencingProtocol[arch].CombineMovementDirection = Directions.Tip_Distal;
                        break;
                    case "Tip-Mesial":
                        this.sequencingProtocol[arch].CombineMovementDirection = Directions.Tip_Mesial;
                        break;
                    case "Torque-Out":
                        this.sequencingProtocol[arch].CombineMovementDirection = Directions.Torque_Out;
                        break;
                    case "Torque-In":
                        this.sequencingProtocol[arch].CombineMovementDirection = Directions.Torque_In;
                        break;
                }


            }

            // Runs even when the guard skipped the mapping, so the max-distance data is refreshed
            // after every spinner change.
            this.update_maxdistance_data();

        }

        /// <summary>
        /// Buttons are switched before the apply so undo becomes the default action. If the apply
        /// routine reports failure, only the apply button is turned back on.
        /// </summary>
        private void ApplySequencingProtocolButton_Click(object sender, RoutedEventArgs e)
        {
            ApplySequencingProtocolButton.IsEnabled = false;
            UndoApplyProtocolButton.IsEnabled = true;
            UndoApplyProtocolButton.IsDefault = true;

            Arches arch;

            if (SequencingProtocolUpperBn.IsDefault)
                arch = Arches.Upper;
            else
                arch = Arches.Lower;

            bool resultApply;

            // A checked toggle selects movement-based sequencing. Unchecked runs the teeth-based
            // routine below.
            if (SequencingProtocolToggle.IsChecked)
                resultApply = ApplySequencingProtocolByMovement(arch);
            else
                resultApply = ApplySequencingProtocolByTeeth(arch);

            if (!resultApply)
            {
                ApplySequencingProtocolButton.IsEnabled = true;
            }

            // The bar table is refreshed only while it is shown, whatever the apply returned.
            if (this.BarTableOfMovementsBorder.Visibility == Visibility.Visible)
                update_bar_tableofmovements(arch);
        }


        /// <summary>
        /// Apply sequencializartion by teeth
        /// </summary>
        /// <param name="arch"></param>
        /// <returns></returns>
        private bool ApplySequencingProtocolByTeeth(Arches arch)
        {

            // Verify if the movement and the movement value are not null or 0
            if (this.sequencingProtocol[arch].MovementDirection != 0 && this.sequencingProtocol[arch].MaxDistance > 0)
            {

                // verifica se o outro arco em sequenciamento foi aplicado definição
                Arches other_arch;

                // The other arch decides both where this sequence starts and how aligner totals
                // are matched further down.
                if (arch == Arches.Upper)
                    other_arch = Arches.Lower;
                else
                    other_arch = Arches.Upper;

                // Only assigned in the branch that creates a new section.
                int newAligner;

                // Validar se o outro arco ja foi aplicado a sequencialização
                if (this.sequencingProtocol[other_arch].TeethApplied)
                {
                    // Avança a visualisação para um novo aligner que possa aplicar essa configuração visual
                    var nextAligners = this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().First().Aligners.Where(p => p.IsSetup && p.Key > this.sequencingProtocol[arch].InitialAligner * 100).OrderBy(p => p.Key);

                    // Valida se um aligner foi selecionado corretamente para a aplicação da sequencialização
                    if (nextAligners.FirstOrDefault() != null)
                    {
                        // Starts at the first set-up aligner whose key is strictly above
                        // InitialAligner*100, e.g. above 300 for initial aligner 3. The list is
                        // read from the first tooth visual.
                        this.MainViewModel.ModelStatus.Section = nextAligners.FirstOrDefault().Key;
                    }
                    else
                    {
                        // Returns before any delay or section change when there is no later set-up
                        // aligner, which makes the click handler turn its apply button back on.
                        return false;
                    }
                }
                else
                {
                    // A section keyed InitialAligner*100+10 is added. For initial aligner 3 that
                    // is 310, and the key marked set up below is 310+90 = 400.
                    this.MainViewModel.AddSection(this.sequencingProtocol[arch].InitialAligner * 100 + 10, false);

                    newAligner = this.sequencingProtocol[arch].InitialAligner * 100 + 10; ;

                    // Later aligner lookups read only the first tooth visual, so the key is marked
                    // on every visual to keep them all in step.
                    foreach (ToothArcadVisual3D visual in this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>())
                        visual.Aligners[newAligner + 90].IsSetup = true;

                    // The view moves to the newly marked aligner, which the aligner query further
                    // down uses as its lower bound.
                    this.MainViewModel.ModelStatus.Section = newAligner + 90;
                }

                // Positions form an 8 by 8 grid keyed i + j*8, where i is the column and j the
                // row; key 10 is column 2, row 1.
                List<string> teethToApply = new List<string>();

                #region Applyes movement delays

                {
                    // Percorre a linha do arco até 8 dentes
                    for (int i = 0; i < 8; i++)
                    {
                        // Percorre a coluna do arco até 8 dentes
                        for (int j = 0; j < 8; j++)
                        {
                            // Verifica se o dente / posição pertence a aplicação atual de sequencialização
                            if (this.sequencingProtocol[arch].OrderTeeth.ContainsKey(i + j * 8))
                            {
                                // Recebe o modelo do dente especificado
                                ToothArcadVisual3D toothVisual = this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ToothId == this.sequencingProtocol[arch].OrderTeeth[i + j * 8]).FirstOrDefault();

                                // Ids are gathered column by column, with the rows of each column
                                // in order.
                                teethToApply.Add(toothVisual.ToothId);
                            }
                        }
                    }
                }
                #endregion

                #region + Logic of calculation (Do not Delete)

                // colRes holds, for each column, how many aligners that column runs before the
                // next column begins.
                List<int> colRes = new List<int>() { 0, 0, 0, 0, 0, 0, 0, 0 };

                int maxValue = 0;
                int maxValueTemp = 0;

                {
                    for (int i = 0; i < 8; i++)
                    {
                        maxValue = 0;

                        for (int j = 0; j < 8; j++)
                        {
                            // A column's length is the largest value returned over its eight rows,
                            // so the slowest tooth in the column sets it.
                            maxValueTemp = ProcessSequencializationByTeeth(arch, i + j * 8);

                            if (maxValueTemp > maxValue)
                            {
                                maxValue = maxValueTemp;
                            }
                        }

                        // Crossover shortens each column by its percentage: a maximum of 10 with
                        // 30% crossover gives 10*70/100 = 7 aligners.
                        colRes[i] = (int)Math.Ceiling((maxValue * (100 - this.sequencingProtocol[arch].CrossOverPercentage) / 100));
                    }

                    // Columns are walked from 7 down to 1, so column 0 gets no delay and starts at
                    // the initial aligner. Each column waits for the sum of all columns before it;
                    // with colRes starting 7, 4, 5, column 2 is delayed by 11 aligners.
                    for (int i = 7; i > 0; i--)
                    {
                        // Prepera um contador que será o calcula o número de referência da sobrepasse dos movimentos do dente atual e anterior
                        int sum = 0;

                        // Calcula o número de referência onde esse dente irá ultrapassar o dente anterior
                        for (int j = 0; j < i; j++)
                        {
                            sum += colRes[j];
                        }

                        // Only rows 0 and 1 (keys i and i+8) get delays here. Deeper rows count
                        // towards colRes but are not delayed.
                        if (this.sequencingProtocol[arch].OrderTeeth.ContainsKey(i))
                        {
                            // Recebe o modelo do dente especificado
                            ToothArcadVisual3D toothVisual = this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ToothId == this.sequencingProtocol[arch].OrderTeeth[i]).FirstOrDefault();

                            // Atribuiu os delays de valor de sobrepasse do dente desejável para com o dente anterior
                            DelayStep ds = new DelayStep(toothVisual);

                            // The delay spans from the initial aligner to the initial aligner plus
                            // the sum, with zero speed. It is flagged as in sequencing rather than
                            // from it.
                            ds.AlignerStart = sequencingProtocol[arch].InitialAligner;
                            ds.AlignerEnd = sequencingProtocol[arch].InitialAligner + sum;
                            ds.SpeedMDValue = 0;
                            ds.fromSequencialization = false;
                            ds.inSequencialization = true;
                            ds.isActive = true;

                            toothVisual.DelaySteps.Add(ds);

                            toothVisual.addEmptyDelays(true);
                        }

                        // Verifica se a posição então tem dente

                        if (this.sequencingProtocol[arch].OrderTeeth.ContainsKey(i + 8))
                        {
                            // Recebe o modelo do dente especificado
                            ToothArcadVisual3D toothVisual = this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ToothId == this.sequencingProtocol[arch].OrderTeeth[i + 8]).FirstOrDefault();

                            // Atribuiu os delays de valor de sobrepasse do dente desejável para com o dente anterior
                            DelayStep ds = new DelayStep(toothVisual);

                            ds.AlignerStart = sequencingProtocol[arch].InitialAligner;
                            ds.AlignerEnd = sequencingProtocol[arch].InitialAligner + sum;
                            ds.SpeedMDValue = 0;
                            ds.fromSequencialization = false;
                            ds.inSequencialization = true;
                            ds.isActive = true;

                            toothVisual.DelaySteps.Add(ds);

                            toothVisual.addEmptyDelays(true);
                        }

                    }

                }
                #endregion

                // This arch's total sequence length is the sum of every column length, e.g. 7+4+5
                // = 16 when the remaining columns are 0.
                int maxNumberOfAligners = 0;

                {
                    for (int k = 0; k < 8; k++)
                    {
                        maxNumberOfAligners += colRes[k];
                    }

                    // Three cases follow: the other arch was applied with fewer aligners, the
                    // other arch was applied with as many or more, or the other arch is not
                    // applied yet. Whenever the other arch was applied, both arches end with the
                    // same total.
                    if (this.sequencingProtocol[other_arch].TeethApplied && this.sequencingProtocol[other_arch].MaxNumberOfAligners < maxNumberOfAligners)
                    {
                        // The other arch's unordered teeth are padded by the shortfall: totals of
                        // 12 and 16 give 4, which is passed as 5.
                        int diferenceToAdd = maxNumberOfAligners - this.sequencingProtocol[other_arch].MaxNumberOfAligners;

                        this.sequencingProtocol[arch].MaxNumberOfAligners = maxNumberOfAligners;

                        this.sequencingProtocol[other_arch].MaxNumberOfAligners = maxNumberOfAligners;


                        // Only teeth outside each arch's order are reorganised, because ordered
                        // teeth keep their sequencing delays.
                        foreach (ToothArcadVisual3D visual in this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == other_arch && !this.sequencingProtocol[other_arch].OrderTeeth.ContainsValue(p.ToothId)))
                            visual.organize_delay_steps(diferenceToAdd + 1);

                        // This arch's unordered teeth are organised to the new shared total plus
                        // one.
                        foreach (ToothArcadVisual3D visual in this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == arch && !this.sequencingProtocol[arch].OrderTeeth.ContainsValue(p.ToothId)))
                            visual.organize_delay_steps(this.sequencingProtocol[arch].MaxNumberOfAligners + 1);

                    }
                    else if (this.sequencingProtocol[other_arch].TeethApplied)
                    {
                        // The other arch is at least as long, so this arch takes its total and
                        // only this arch's unordered teeth are reorganised.
                        this.sequencingProtocol[arch].MaxNumberOfAligners = this.sequencingProtocol[other_arch].MaxNumberOfAligners;

                        foreach (ToothArcadVisual3D visual in this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == arch && !this.sequencingProtocol[arch].OrderTeeth.ContainsValue(p.ToothId)))
                            visual.organize_delay_steps(this.sequencingProtocol[arch].MaxNumberOfAligners + 1);
                    }
                    else
                    {
                        // The first arch applied keeps its own total, and a later apply on the
                        // other arch is matched against it.
                        this.sequencingProtocol[arch].MaxNumberOfAligners = maxNumberOfAligners;

                        foreach (ToothArcadVisual3D visual in this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == arch && !this.sequencingProtocol[arch].OrderTeeth.ContainsValue(p.ToothId)))
                            visual.organize_delay_steps(this.sequencingProtocol[arch].MaxNumberOfAligners + 1);
                    }

                    // Once this flag is set, a later apply on the other arch takes the
                    // existing-section branch and the matching above.
                    this.sequencingProtocol[arch].TeethApplied = true;
                }

                // Aligners come from the first tooth visual only, from the current section
                // onwards. The section set above is itself set up, so First finds at least that
                // one.
                IOrderedEnumerable<Aligner> aligners = this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().First().Aligners.Where(p => p.IsSetup && p.Key >= this.MainViewModel.ModelStatus.Section).OrderBy(p => p.Key);
                Aligner firstAligner = aligners.First();

                // Prepara os dentes da arcada atual que vão / não vão ser movimentados durante as interações
                if (this.SequencingProtocolIsolateMovementCb.IsChecked == false)
                {
                    // The teeth carried forward are every tooth of the other arch plus this arch's
                    // teeth outside its order. The ordered teeth are left to their delays.
                    List<string> toothsMovement = this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == other_arch || !this.sequencingProtocol[arch].OrderTeeth.Any(x => x.Value == p.ToothId)).Select(p => p.ToothId).ToList();

                    foreach (Aligner align in aligners)
                    {
                        // Clica nos dentes que vão ser movimentados na próxima interação
                        this.MainViewModel.MoveTo(align.Key, null, null);

                        foreach (string toothId in toothsMovement)
                        {
                            ToothArcadVisual3D toothVis = this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().FirstOrDefault(p => p.ToothId == toothId);

                            // At each aligner, from the current section onwards, every carried
                            // tooth is selected in turn and the same-as-next handler is called
                            // with null arguments.
                            this.ViewPort1.SelectTooth(toothVis.ToothId);

                            // Clica em Apply to Next Interation
                            ReviseSetupControl.SameAsNextBn_Click(null, null);
                        }
                    }
                }



                // A aplicação da sequeincialização volta para o primeiro aligner de interação programado para sequeincialização
                this.MainViewModel.MoveTo(firstAligner.Key, null, null);

                // Clears the selection left behind by the loop above.
                this.ViewPort1.OnAllDeselected(null);

                // Undo actions are recorded as 1 for the upper arch and 2 for the lower arch.
                this.MainViewModel.AddUndoAction(arch == Arches.Upper ? 1 : 2);

                // The checkpoint icon is loaded as an absolute URI from Images/flat20r.png in the
                // folder of the running assembly.
                CheckPointBn.Source = new BitmapImage(new Uri(Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Images/flat20r.png"), UriKind.Absolute));
                CheckPointActive = true;
                this.UpdateNumberOfCheckPoints();

                // On success the click handler leaves the apply button turned off.
                return true;

            }
            // Reached when no movement direction is set or the maximum distance is not positive,
            // with nothing changed.
            return false;
        }
    }
}
