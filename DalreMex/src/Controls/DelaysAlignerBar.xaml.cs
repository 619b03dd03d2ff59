/*
 * Per-tooth row in the main window's bar table of movements, with two panels: a delay grid and a
 * movement-type panel. The delay grid holds one row of editable boxes per delay step. Each box
 * edit goes through the Tooth, which may split the aligners again and refresh the window and
 * timeline. The movement-type panel builds six StepsBar rows, one per SequenceDataType, each a
 * copy of AlignerSteps.Content. Next to each row it can add a button that spreads that movement
 * over the aligners at the tooth's maximum speed. Every handler reads and writes state through the
 * Tooth property, which the owner must set before any panel is expanded or any delay is edited.
 */
using DalreMex.ControlThemes;
using DalreMex.Modeling;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DalreMex.Controls
{
    /// <summary>
    /// Interaction logic for DelaysAlignerBar.
    /// </summary>
    public partial class DelaysAlignerBar : UserControl
    {

        /// <summary>
        /// Backs ToothName; when nothing has been set, the value is DefaultToothName ("Tooth").
        /// </summary>
        private static readonly DependencyProperty ToothNameProperty = 
            DependencyProperty.Register(
                "ToothName", 
                typeof(string), 
                typeof(DelaysAlignerBar), 
                new PropertyMetadata(DefaultToothName));
        /// <summary>
        /// Backs ToothControlPointsVisible; starts collapsed.
        /// </summary>
        private static readonly DependencyProperty ToothControlPointsVisibleProperty = 
            DependencyProperty.Register(
                "ToothControlPointsVisible", 
                typeof(Visibility), 
                typeof(DelaysAlignerBar), 
                new PropertyMetadata(DefaultToothControlPointsVisible));
        /// <summary>
        /// Backs HasSequenceData; starts collapsed, and CreateToothMoventBars forces it collapsed
        /// again for the portal/role case it checks.
        /// </summary>
        private static readonly DependencyProperty HasSequenceDataProperty = 
            DependencyProperty.Register(
                "HasSequenceData", 
                typeof(Visibility), 
                typeof(DelaysAlignerBar), 
                new PropertyMetadata(Visibility.Collapsed));
        /// <summary>
        /// Backs HasMovementTypeButtons; CreateToothMoventBars sets it to Visible only when at
        /// least one speed button was added.
        /// </summary>
        private static readonly DependencyProperty HasMovementTypeButtonsProperty =
            DependencyProperty.Register(
                "HasMovementTypeButtons",
                typeof(Visibility),
                typeof(DelaysAlignerBar),
                new PropertyMetadata(Visibility.Collapsed));
        private const string DefaultToothName = "Tooth";
        private const Visibility DefaultToothControlPointsVisible = Visibility.Collapsed;
        /// <summary>
        /// Tooth model this bar edits and reads from; most handlers dereference it without a null
        /// check, so it must be assigned before they run.
        /// </summary>
        public ToothGalronexVisual3D Tooth { get; set; }

        public DelaysAlignerBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the tooth
        /// </summary>
        [Category("DelaysAlignerBarControl")]
        public string ToothName
        {
            get
            {
                return (string)GetValue(ToothNameProperty);
            }
            set
            {
                SetValue(ToothNameProperty, value);
            }
        }

        public Visibility ToothControlPointsVisible
        {
            get
            {
                return (Visibility)GetValue(ToothControlPointsVisibleProperty);
            }
            set
            {
                SetValue(ToothControlPointsVisibleProperty, value);
            }
        }

        [Category("DelaysAlignerBarControl")]
        public Visibility HasSequenceData
        {
            get
            {
                return (Visibility)GetValue(HasSequenceDataProperty);
            }
            set
            {
                SetValue(HasSequenceDataProperty, value);
            }
        }


        [Category("DelaysAlignerBarControl")]
        public Visibility HasMovementTypeButtons
        {
            get
            {
                return (Visibility)GetValue(HasMovementTypeButtonsProperty);
            }
            set
            {
                SetValue(HasMovementTypeButtonsProperty, value);
            }
        }



        /// <summary>
        /// Toggles the movement-type panel and the +/- caption of the clicked button; collapsing
        /// removes the generated bars and buttons, expanding rebuilds them. Other handlers call it
        /// with a null RoutedEventArgs, which is fine because e is never read.
        /// </summary>
        public void ShowDelayGrid_Click(object sender, RoutedEventArgs e)
        {
            // The caption is a TextBlock inside the button; if the content is something else, btn
            // is null and only the panel toggles.
            TextBlock btn = (sender as Button).Content as TextBlock;
            if (MovementsTypeGrid.Visibility == Visibility.Visible)
            {
                ClearToothMovementBars();
                MovementsTypeGrid.Visibility = Visibility.Collapsed;
                if (btn != null)
                    btn.Text = "+";
            }
            else
            {
                MovementsTypeGrid.Visibility = Visibility.Visible;
                if (btn != null)
                {
                    btn.Text = "-";
                }
                CreateToothMoventBars();
            }
        }




        /// <summary>
        /// Rebuilds the six movement rows (grid rows 0 to 5, column 1) and their optional speed
        /// buttons (column 2). Each row copies the aligner steps with a different SequenceDataType
        /// override and lets the Tooth highlight it. The button for a row compares the movement of
        /// the highest-keyed aligner with the current aligner's maximum speed in the same
        /// direction.
        /// </summary>
        void CreateToothMoventBars()
        {
            // Clearing first keeps repeated calls from stacking duplicate bars and buttons in
            // MovementsTypeGrid.
            ClearToothMovementBars();


            //movements by order
            var orig_steps = AlignerSteps.Content;
            var selected_aligner = Tooth?.CurrentAligner;
            var selected_aligner_max_movements = selected_aligner?.MaximumSpeedData;
            // The movements shown come from the aligner with the highest key in Tooth.Aligners;
            // with no Tooth this falls back to key 0.
            int selected_aligner_prev_step_key = Tooth?.Aligners.Max(p => p.Key) ?? 0;
            var selected_aligner_prev_movements = Tooth?.GetToothMovements(selected_aligner_prev_step_key);


            var stepsBar1 = new StepsBar()
            {
                Margin = new Thickness(0, 0, 35, 0),
                Height = 35,
                VerticalAlignment = VerticalAlignment.Center,
                MaxHeight = 20,
            };
            Grid.SetColumn(stepsBar1, 1);

            stepsBar1.Content = CreateSteps(orig_steps, SequenceDataType.IntrudeExtrude);
            Tooth.HighlightSetupBarTableOfMovements(this, stepsBar1.Content, SequenceDataType.IntrudeExtrude);
            MovementsTypeGrid.Children.Add(stepsBar1);
            // OR-ed across the six rows, so the buttons column shows if any single row produced a
            // button.
            bool anyMovementButtons = false;
            // The direction suffix picks which limit is the speed: a value ending in "I" uses
            // Intrude, anything else (including null) uses Extrude. Missing data collapses to 0,
            // which AddMovementTypeButton rejects.
            anyMovementButtons |= AddMovementTypeButton(
                0,
                selected_aligner_prev_movements?.IntrudeExtrudeValue ?? 0,
                selected_aligner_prev_movements?.IntrudeExtrude?.EndsWith("I") == true ? 
                    (selected_aligner_max_movements?.Intrude ?? 0) : 
                    (selected_aligner_max_movements?.Extrude ?? 0),
                SequenceDataType.IntrudeExtrude);






            var stepsBar2 = new StepsBar()
            {
                Margin = new Thickness(0, 0, 35, 0),
                Height = 35,
                VerticalAlignment = VerticalAlignment.Center,
                MaxHeight = 20,
            };
            Grid.SetColumn(stepsBar2, 1);
            Grid.SetRow(stepsBar2, 1);

            stepsBar2.Content = CreateSteps(orig_steps, SequenceDataType.TranslateBuccalLingual);
            Tooth.HighlightSetupBarTableOfMovements(this, stepsBar2.Content, SequenceDataType.TranslateBuccalLingual);
            MovementsTypeGrid.Children.Add(stepsBar2);
            // Same pattern for buccal/lingual translation: suffix "B" selects the buccal limit,
            // otherwise lingual.
            anyMovementButtons |= AddMovementTypeButton(
                1,
                selected_aligner_prev_movements?.TranslationInOutValue ?? 0,
                selected_aligner_prev_movements?.TranslationInOut?.EndsWith("B") == true ?
                    (selected_aligner_max_movements?.TranslationBuccal ?? 0) :
                    (selected_aligner_max_movements?.TranslationLingual ?? 0),
                SequenceDataType.TranslateBuccalLingual);




            var stepsBar3 = new StepsBar()
            {
                Margin = new Thickness(0, 0, 35, 0),
                Height = 35,
                VerticalAlignment = VerticalAlignment.Center,
                MaxHeight = 20,
            };
            Grid.SetColumn(stepsBar3, 1);
            Grid.SetRow(stepsBar3, 2);

            stepsBar3.Content = CreateSteps(orig_steps, SequenceDataType.TranslateMesialDistal);
            Tooth.HighlightSetupBarTableOfMovements(this, stepsBar3.Content, SequenceDataType.TranslateMesialDistal);
            MovementsTypeGrid.Children.Add(stepsBar3);
            // Mesial/distal translation: suffix "M" selects the mesial limit, otherwise distal.
            anyMovementButtons |= AddMovementTypeButton(
                2,
                selected_aligner_prev_movements?.TranslationMesialDistalValue ?? 0,
                selected_aligner_prev_movements?.TranslationMesialDistal?.EndsWith("M") == true ?
                    (selected_aligner_max_movements?.TranslationMesial ?? 0) :
                    (selected_aligner_max_movements?.TranslationDistal ?? 0),
                SequenceDataType.TranslateMesialDistal);




            var stepsBar4 = new StepsBar()
            {
                Margin = new Thickness(0, 0, 35, 0),
                Height = 35,
                VerticalAlignment = VerticalAlignment.Center,
                MaxHeight = 20,
            };
            Grid.SetColumn(stepsBar4, 1);
            Grid.SetRow(stepsBar4, 3);

            stepsBar4.Content = CreateSteps(orig_steps, SequenceDataType.Rotation);
            Tooth.HighlightSetupBarTableOfMovements(this, stepsBar4.Content, SequenceDataType.Rotation);
            MovementsTypeGrid.Children.Add(stepsBar4);
            // Rotation: suffix "M" selects RotationMesial, otherwise RotationDistal.
            anyMovementButtons |= AddMovementTypeButton(
                3,
                selected_aligner_prev_movements?.RotationValue ?? 0,
                selected_aligner_prev_movements?.Rotation?.EndsWith("M") == true ?
                    (selected_aligner_max_movements?.RotationMesial ?? 0) :
                    (selected_aligner_max_movements?.RotationDistal ?? 0),
                SequenceDataType.Rotation);




            var stepsBar5 = new StepsBar()
            {
                Margin = new Thickness(0, 0, 35, 0),
                Height = 35,
                VerticalAlignment = VerticalAlignment.Center,
                MaxHeight = 20,
            };
            Grid.SetColumn(stepsBar5, 1);
            Grid.SetRow(stepsBar5, 4);

            stepsBar5.Content = CreateSteps(orig_steps, SequenceDataType.Angulation);
            Tooth.HighlightSetupBarTableOfMovements(this, stepsBar5.Content, SequenceDataType.Angulation);
            MovementsTypeGrid.Children.Add(stepsBar5);
            // Angulation: suffix "M" selects the mesial limit, otherwise distal.
            anyMovementButtons |= AddMovementTypeButton(
                4,
                selected_aligner_prev_movements?.AngulationValue ?? 0,
                selected_aligner_prev_movements?.Angulation?.EndsWith("M") == true ?
                    (selected_aligner_max_movements?.AngulationMesial ?? 0) :
                    (selected_aligner_max_movements?.AngulationDistal ?? 0),
                SequenceDataType.Angulation);




            var stepsBar6 = new StepsBar()
            {
                Margin = new Thickness(0, 0, 35, 0),
                Height = 35,
                VerticalAlignment = VerticalAlignment.Center,
                MaxHeight = 20,
            };
            Grid.SetColumn(stepsBar6, 1);
            Grid.SetRow(stepsBar6, 5);

            stepsBar6.Content = CreateSteps(orig_steps, SequenceDataType.Inclination);
            Tooth.HighlightSetupBarTableOfMovements(this, stepsBar6.Content, SequenceDataType.Inclination);
            MovementsTypeGrid.Children.Add(stepsBar6);
            // The Inclination row reads the Torque value and suffix; "B" selects
            // InclinationBuccal, otherwise InclinationLingual.
            anyMovementButtons |= AddMovementTypeButton(
                5,
                selected_aligner_prev_movements?.TorqueValue ?? 0,
                selected_aligner_prev_movements?.Torque?.EndsWith("B") == true ?
                    (selected_aligner_max_movements?.InclinationBuccal ?? 0) :
                    (selected_aligner_max_movements?.InclinationLingual ?? 0),
                SequenceDataType.Inclination);

            HasMovementTypeButtons = anyMovementButtons ?
                Visibility.Visible :
                Visibility.Collapsed;

            // Runs after the visibility above, so for this portal with no role or the "Doctor"
            // role both the buttons column and the sequence data stay hidden regardless of what
            // was computed.
            if (App.Portal.Contains("evdano"))
            {
                if (App.UserRole == null || App.UserRole == "Doctor")
                {
                    HasMovementTypeButtons = Visibility.Collapsed;
                    HasSequenceData = Visibility.Collapsed;
                }
            }
        }




        /// <summary>
        /// Builds a copy of the step container for one movement type. Each new AlignerMovementInfo
        /// points back to the new container and to this bar and carries the type override, so each
        /// StepsBar row renders one movement type. The original step objects are not modified.
        /// </summary>
        AlignerMovementContainer CreateSteps(AlignerMovementContainer originalSteps, SequenceDataType sequenceDataType)
        {
            var newSteps = new AlignerMovementContainer();
            newSteps.StartSteps = originalSteps.StartSteps;
            newSteps.EndSteps = originalSteps.EndSteps;

            //rest of options
            foreach (var item in originalSteps)
            {
                newSteps.Add(new AlignerMovementInfo(item.DefaultSpeed, item.StepId, item.IsLast, item.IsFirst, false, 0)
                {
                    Tooth = item.Tooth,
                    StepBar = this,
                    IsEmptyDelay = item.IsEmptyDelay,
                    Speed = item.Speed,
                    Container = newSteps,
                    SequenceDataTypeOverride = sequenceDataType
                });
            }

            return newSteps;
        }


        /// <summary>
        /// Adds a speed button to the given grid row and returns whether it did. No button is added
        /// for the portal/role case, for a movement that rounds to 0.00 (0.004 gives none, 0.3
        /// gives one) or for a non-positive speed. The Tag tuple carries the type, movement and
        /// speed to MovementTypeButton_Click.
        /// </summary>
        bool AddMovementTypeButton(int row, double movementValue, double speedValue, SequenceDataType seqType)
        {
            if (App.Portal.Contains("evdano"))
            {
                if (App.UserRole == null || App.UserRole == "Doctor")
                {
                    return false;
                }
            }
            bool shouldHaveMovements = Math.Round(Math.Abs(movementValue), 2) > 0;
            if (!shouldHaveMovements)
                return false;
            if (speedValue <= 0)
                return false;
            // The "G" format uses the current culture, so a speed of 0.25 shows as "0.25" or
            // "0,25" depending on the decimal separator.
            string speedText = speedValue.ToString("G");
            var btn = new Button()
            {
                IsEnabled = true,
                Width = 24,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Color.FromArgb(127, 221, 221, 221)),
                Tag = new Tuple<SequenceDataType, double, double>(
                    seqType, 
                    movementValue,
                    speedValue),
            };
            // An implicit Border style in the button's resources rounds the corners of Border
            // elements under the button to a radius of 8.
            Style innerBtnBorderStyle = new Style(typeof(Border));
            innerBtnBorderStyle.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(8)));
            btn.Resources.Add(typeof(Border), innerBtnBorderStyle);
            btn.Content = new TextBlock
            {
                Text = speedText,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0),
            };
            btn.Click += MovementTypeButton_Click;

            Grid.SetColumn(btn, 2);
            Grid.SetRow(btn, row);
            MovementsTypeGrid.Children.Add(btn);
            return true;
        }

        /// <summary>
        /// Writes a single sequence entry for the clicked movement type, then recomputes the
        /// aligners and refreshes the table. The entry spreads the movement over ceil(|movement| /
        /// speed) aligners, at least 1; e.g. movement -1.3 at speed 0.25 gives 5.2, so 6 aligners.
        /// The start aligner is kept from the existing entry of that type.
        /// </summary>
        void MovementTypeButton_Click(
            object sender, 
            RoutedEventArgs e)
        {
            // Buttons without the expected tuple tag are ignored.
            if ((sender as Button)?.Tag is not Tuple<SequenceDataType, double, double> btnTag)
                return;
            SequenceDataType seqType = btnTag.Item1;
            double movementVal = btnTag.Item2;
            double speedVal = btnTag.Item3;

            if (speedVal <= 0)
                return;

            var selected_aligner = Tooth?.CurrentAligner;
            if (selected_aligner == null)
                return;
            int numberOfAlignersToSpread = (int)Math.Ceiling(
                Math.Abs(movementVal) / speedVal);
            if (numberOfAlignersToSpread < 1)
                numberOfAlignersToSpread = 1;

            // On first use, all six types get one default entry from aligner 0 over the number of
            // steps with positive speed. If AlignerSteps.Content is null, the count for the
            // clicked movement is used instead. The switch below then replaces only the clicked
            // type's entry.
            if (selected_aligner.SequenceData == null)
            {
                selected_aligner.SequenceData = new SequenceData();
                var origContainer = AlignerSteps.Content;
                int alignersToSpread = origContainer?.Count(p => p.Speed > 0) ?? numberOfAlignersToSpread;
                selected_aligner.SequenceData.IntrudeExtrude = new() 
                { 
                    new()
                    {
                        StartAligner = 0,
                        TotalAligners = alignersToSpread
                    }
                };
                selected_aligner.SequenceData.TranslationBuccalLingual = new()
                {
                    new()
                    {
                        StartAligner = 0,
                        TotalAligners = alignersToSpread
                    }
                };
                selected_aligner.SequenceData.TranslationMesialDistal = new()
                {
                    new()
                    {
                        StartAligner = 0,
                        TotalAligners = alignersToSpread
                    }
                };
                selected_aligner.SequenceData.Rotation = new()
                {
                    new()
                    {
                        StartAligner = 0,
                        TotalAligners = alignersToSpread
                    }
                };
                selected_aligner.SequenceData.Angulation = new()
                {
                    new()
                    {
                        StartAligner = 0,
                        TotalAligners = alignersToSpread
                    }
                };
                selected_aligner.SequenceData.Inclination = new()
                {
                    new()
                    {
                        StartAligner = 0,
                        TotalAligners = alignersToSpread
                    }
                };
            }

            // GetExistingStartAligner runs after the defaults exist, so on first use the start is
            // 0.
            var newSeqItem = new SequenceMovementData()
            {
                StartAligner = GetExistingStartAligner(
                    selected_aligner.SequenceData,
                    seqType),
                TotalAligners = numberOfAlignersToSpread,
                TotalAmount = movementVal,
                AlignerAmount = speedVal,
            };

            // Replacing the list with one entry discards any other entries of this type; the other
            // five types are untouched.
            switch (seqType)
            {
                case SequenceDataType.IntrudeExtrude:
                    selected_aligner.SequenceData.IntrudeExtrude = new() { newSeqItem };
                    break;
                case SequenceDataType.TranslateBuccalLingual:
                    selected_aligner.SequenceData.TranslationBuccalLingual = new() { newSeqItem };
                    break;
                case SequenceDataType.TranslateMesialDistal:
                    selected_aligner.SequenceData.TranslationMesialDistal = new() { newSeqItem };
                    break;
                case SequenceDataType.Rotation:
                    selected_aligner.SequenceData.Rotation = new() { newSeqItem };
                    break;
                case SequenceDataType.Angulation:
                    selected_aligner.SequenceData.Angulation = new() { newSeqItem };
                    break;
                case SequenceDataType.Inclination:
                    selected_aligner.SequenceData.Inclination = new() { newSeqItem };
                    break;
            }

            // Recomputes the tooth's aligners from the new sequence data, then flags the model as
            // changed and redraws the window's bar table.
            Tooth.MainViewModel.ActualSplitAligners(
                Tooth,
                false,
                false);
            Tooth.MainViewModel.something2update = true;
            Tooth.MainViewModel.something_change = true;
            Tooth.MainWindow.Actual_update_bar_tableofmovements();
            // When this panel was expanded, the bars are rebuilt on the DelaysAlignerBar found in
            // the redrawn table for the same tooth, not on this instance directly.
            if (MovementsTypeGrid.Visibility == Visibility.Visible)
            {
                var res = Tooth.MainWindow
                    .BarTableOfMovementsInternalGrid
                    .Children
                    .OfType<DelaysAlignerBar>()
                    .FirstOrDefault(p => p.Tooth == Tooth);
                res?.CreateToothMoventBars();
            }
        }



        /// <summary>
        /// Removes only the generated StepsBar and Button children; other children of
        /// MovementsTypeGrid stay. ToList snapshots each set, because removing from Children while
        /// enumerating it would throw.
        /// </summary>
        private void ClearToothMovementBars()
        {
            foreach (var item in MovementsTypeGrid.Children.OfType<StepsBar>().ToList())
            {
                MovementsTypeGrid.Children.Remove(item);
            }
            foreach (var item in MovementsTypeGrid.Children.OfType<Button>().ToList())
            {
                MovementsTypeGrid.Children.Remove(item);
            }
        }



        /// <summary>
        /// Removes delay rows from the bottom up, keeping row 0, which is never created by
        /// addDelayRow. Removing the last five children per row assumes the children were appended
        /// row by row, as addDelayRow does.
        /// </summary>
        public void clearDelayGrid()
        {
            while (this.DelayGrid.RowDefinitions.Count > 1)
            {
                this.DelayGrid.RowDefinitions.RemoveAt(this.DelayGrid.RowDefinitions.Count - 1);
                this.DelayGrid.Children.RemoveAt(this.DelayGrid.Children.Count - 1);
                this.DelayGrid.Children.RemoveAt(this.DelayGrid.Children.Count - 1);
                this.DelayGrid.Children.RemoveAt(this.DelayGrid.Children.Count - 1);
                this.DelayGrid.Children.RemoveAt(this.DelayGrid.Children.Count - 1);
                this.DelayGrid.Children.RemoveAt(this.DelayGrid.Children.Count - 1);
            }
        }


        /// <summary>
        /// One delay row per delay step of the tooth, as saved.
        /// </summary>
        public void buildDelayGridFromObject()
        {
            clearDelayGrid();
            if (Tooth?.DelaySteps == null)
                return;
            foreach (var step in Tooth.DelaySteps)
                addDelayRow(step.isActive, step.AlignerStart, step.AlignerEnd, step.SpeedMDValue, step.SpeedBLValue);
        }

        /// <summary>
        /// Appends a delay row whose start aligner follows the last row. The start is
        /// Tooth.SequencingDelay plus the integer in the last DelayValue_ box, or plus 0 when there
        /// is none or it doesn't parse. E.g. SequencingDelay 3 and a last value of "2" give 5.
        /// </summary>
        private void AddDelaySpeedButton_Click(object sender, RoutedEventArgs e)
        {
            var texts = DelayGrid.Children.OfType<TextBox>().Where(p => p.Name.StartsWith("DelayValue_"));
            var lastAligner = Tooth.SequencingDelay;
            // LastOrDefault takes the box of the most recently appended row because children are
            // kept in insertion order.
            lastAligner += texts.Any() && int.TryParse(texts.LastOrDefault().Text, out var lastDelay) ? lastDelay : 0;

            var spdMd = 0f;
            var spdBl = 0f;

            // The new row starts inactive with a step delay of 0 and zero speeds; the Tooth then
            // records it from the grid's contents.
            addDelayRow(false, lastAligner, 0, spdMd, spdBl);

            if (Tooth != null)
            {
                Tooth.AddDelayStep(DelayGrid, true);
            }
        }

        /// <summary>
        /// Appends delay row N (N = 1, 2, ...): the five children clearDelayGrid and RemoveDelaySpeedButton_Click
        /// remove per row, named as the tooth reads them (DelayStatus_N, DelayAligner_N, DelayValue_N,
        /// DelaySpeedMD_N, DelaySpeedBL_N).
        /// </summary>
        private void addDelayRow(bool status = false, int aligner_number = 1, int step_delay = 0, float speed_md = 0f, float speed_bl = 0f) {
            // The new row's index is the row count minus 1 after the add, so the first delay row
            // is 1 and row 0 is left alone.
            DelayGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var row = DelayGrid.RowDefinitions.Count - 1;

            var statusCb = new CheckBox { Name = "DelayStatus_" + row, IsChecked = status, VerticalAlignment = VerticalAlignment.Center };
            statusCb.Checked += checkbox_DelayTypeChanged;
            statusCb.Unchecked += checkbox_DelayTypeChanged;
            Grid.SetRow(statusCb, row);
            Grid.SetColumn(statusCb, 0);
            DelayGrid.Children.Add(statusCb);

            // Columns 1 to 4 in this order. The speeds are written with the invariant culture, so
            // 0.5 shows as "0.5" in any locale, which matches the '.' that floatNumberValidation
            // accepts.
            var values = new[]
            {
                ("DelayAligner_", aligner_number.ToString(), false),
                ("DelayValue_", step_delay.ToString(), false),
                ("DelaySpeedMD_", speed_md.ToString(System.Globalization.CultureInfo.InvariantCulture), true),
                ("DelaySpeedBL_", speed_bl.ToString(System.Globalization.CultureInfo.InvariantCulture), true)
            };
            for (var i = 0; i < values.Length; i++)
            {
                var (prefix, text, isFloat) = values[i];
                // Text is set in the initializer before TextChanged is subscribed, so building a
                // row does not trigger textBox_TextChanged or a recompute.
                var textBox = new TextBox { Name = prefix + row, Text = text, MinWidth = 32, Margin = new Thickness(2, 0, 0, 0) };
                if (isFloat)
                    textBox.PreviewTextInput += floatNumberValidation_TextBox;
                else
                    textBox.PreviewTextInput += intNumberValidation_TextBox;
                textBox.TextChanged += textBox_TextChanged;
                Grid.SetRow(textBox, row);
                Grid.SetColumn(textBox, i + 1);
                DelayGrid.Children.Add(textBox);
            }
        }
        
        /// <summary>
        /// Passes the checkbox name (DelayStatus_N) so the view model can tell which row changed;
        /// the same handler serves checking and unchecking.
        /// </summary>
        protected void checkbox_DelayTypeChanged(object sender, RoutedEventArgs e)
        {
            Tooth.MainViewModel.UpdateDelayAlignersBar(Tooth, (sender as CheckBox).Name, DelayGrid);
        }

        
        /// <summary>
        /// Rejects any typed text that isn't an integer on its own, so single digits pass and a '-'
        /// or '.' keystroke is refused.
        /// </summary>
        private void intNumberValidation_TextBox(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !int.TryParse(e.Text, out _);
        }
        private void floatNumberValidation_TextBox(object sender, TextCompositionEventArgs e)
        {
            floatNumberValidation(sender, e);
        }
        /// <summary>
        /// Filters typed input for the speed boxes. Quick checks refuse a second '.', a second '-'
        /// or any other non-digit. The regex then tests the text as it would look after the input:
        /// an optional leading '-', digits, then an optional '.' and digits.
        /// </summary>
        private void floatNumberValidation(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(@"^(\-?0(\.\d*)?|\-?\d*(\.\d*)?)$");
            if (((sender as TextBox).Text.Contains(".") && e.Text == ".") || ((sender as TextBox).Text.Contains("-") && e.Text == "-") || (!char.IsDigit(e.Text[0]) && e.Text != "." && e.Text != "-"))
            {
                e.Handled = true;
                return;
            }
            // The regex is tested against the text that will result from this input.
            var textBox = sender as TextBox;
            // The selected text is removed and the input inserted at the caret. Typing "-" between
            // the digits of "12" gives "1-2", which fails the regex, while "2" after "1.5" gives
            // "1.52", which passes.
            var newText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, e.Text);
            e.Handled = !regex.IsMatch(newText);
        }

        /// <summary>
        /// Every edit of a delay box goes through the Tooth. The row comes from the box name, e.g.
        /// "DelayValue_3" gives row 3. If the Tooth reports a change, the model is re-split from
        /// section 0, the table is redrawn and the timeline jumps to its last tick.
        /// </summary>
        protected void textBox_TextChanged(object sender, EventArgs e)
        {
            if (Tooth != null)
            {
                string[] arr = (sender as TextBox).Name.Split('_');
                if (arr.Length > 0)
                {
                    if (Tooth.UpdateDelayStep(DelayGrid, int.Parse(arr[1]), true))
                    {
                        Tooth.MainViewModel.ModelStatus.Section = 0;
                        Tooth.MainViewModel.SplitAligners(Tooth, false, false,false);
                        Tooth.MainViewModel.something2update = true;
                        if (Tooth.MainWindow.BarTableOfMovementsBorder.Visibility == Visibility.Visible)
                        {
                            // The arch to redraw is Upper when the upper-arch button is the
                            // default button, otherwise Lower.
                            var arc = (Tooth.MainWindow.BarTableOfMovementsUpperBn.IsDefault) ? GarroLix.Tools.Arches.Upper : GarroLix.Tools.Arches.Lower;
                            Tooth.MainWindow.update_bar_tableofmovements(arc);
                        }
                        // Moving to the highest slider tick shows the final position after the
                        // aligners were split again.
                        Tooth.MainViewModel.MoveTo((int)Tooth.MainWindow.SectionsSlider.Ticks.Max());
                        Tooth.MainWindow.UpdatePlayButtons();
                    }
                }
            }
        }

        private void updateDelayElement(TextBox obj, int value = 0)
        {
            obj.Text = value.ToString();
        }


        /// <summary>
        /// Removes the last delay row's definition and its five children, always keeping row 0,
        /// then asks the Tooth to drop its last delay step. Only when the Tooth reports a removal
        /// does the same recompute and refresh as textBox_TextChanged follow.
        /// </summary>
        private void RemoveDelaySpeedButton_Click(object sender, RoutedEventArgs e)
        {
            if (DelayGrid.RowDefinitions.Count > 1)
            {
                DelayGrid.RowDefinitions.RemoveAt(
                    DelayGrid.RowDefinitions.Count - 1);
                DelayGrid.Children.RemoveAt(
                    DelayGrid.Children.Count - 1);
                DelayGrid.Children.RemoveAt(
                    DelayGrid.Children.Count - 1);
                DelayGrid.Children.RemoveAt(
                    DelayGrid.Children.Count - 1);
                DelayGrid.Children.RemoveAt(
                    DelayGrid.Children.Count - 1);
                DelayGrid.Children.RemoveAt(
                    DelayGrid.Children.Count - 1);
            }
            if (Tooth != null)
            {
                if (Tooth.removeDelayStep())
                {
                    Tooth.MainViewModel.ModelStatus.Section = 0;
                    Tooth.MainViewModel.SplitAligners(Tooth, false, false, false);
                    Tooth.MainViewModel.something2update = true;
                    if (Tooth.MainWindow.BarTableOfMovementsBorder.Visibility == Visibility.Visible)
                    {
                        var arc = (Tooth.MainWindow.BarTableOfMovementsUpperBn.IsDefault) ? GarroLix.Tools.Arches.Upper : GarroLix.Tools.Arches.Lower;
                        Tooth.MainWindow.update_bar_tableofmovements(arc);
                    }
                    Tooth.MainViewModel.MoveTo((int)Tooth.MainWindow.SectionsSlider.Ticks.Max());
                    Tooth.MainWindow.UpdatePlayButtons();
                }
            }
        }

        /// <summary>
        /// Toggles selection of the tooth stored in the clicked Grid's Tag, only in edit mode.
        /// Deselecting also removes the manipulator. The table status and the 3D paint are then
        /// updated to match.
        /// </summary>
        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ToothGalronexVisual3D object3d = (sender as Grid).Tag as ToothGalronexVisual3D;
            if (!object3d.MainWindow.edit_mode)
                return;
            if (object3d.IsSelected)
            {
                object3d.IsSelected = false;
                object3d.RemoveManipulator();
            } else
            {
                object3d.IsSelected = true;
            }

            object3d.UpdateBarTableOfMovementsSelectedStatus();
            object3d.Paint();
        }

        /// <summary>
        /// Entering a row with Left Shift held and the left button pressed selects that tooth, so
        /// dragging across rows selects several; this path only selects, never deselects.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            ToothGalronexVisual3D object3d = (sender as Grid).Tag as ToothGalronexVisual3D;
            if (!object3d.MainWindow.edit_mode)
                return;
            if (Keyboard.IsKeyDown(Key.LeftShift) &&
                e.LeftButton == MouseButtonState.Pressed)
            {
                object3d.IsSelected = true;
                object3d.UpdateBarTableOfMovementsSelectedStatus();
                object3d.Paint();
            }
        }


        /// <summary>
        /// Applies the speed-button logic to all six movement types at once. It stops early without
        /// a current aligner, previous movements or maximum speeds. Types whose movement rounds to
        /// 0.00 or whose speed is not positive keep their current entries.
        /// </summary>
        private void AutoAdjustAllBn_Click(object sender, RoutedEventArgs e)
        {
            var selected_aligner = Tooth?.CurrentAligner;
            if (selected_aligner == null)
                return;
            var selected_aligner_max_movements = selected_aligner.MaximumSpeedData;
            int selected_aligner_prev_step_key = Tooth?.Aligners.Max(p => p.Key) ?? 0;
            var selected_aligner_prev_movements = Tooth?.GetToothMovements(selected_aligner_prev_step_key);
            if (selected_aligner_prev_movements == null ||
                selected_aligner_max_movements == null)
                return;

            var origContainer = AlignerSteps.Content;
            // Default span is the count of steps with positive speed; with no step container it
            // falls back to 1, not to a computed aligner count.
            int alignersToSpread = origContainer?.Count(p => p.Speed > 0) ?? 1;
            if (selected_aligner.SequenceData == null)
            {
                selected_aligner.SequenceData = new SequenceData();
                selected_aligner.SequenceData.IntrudeExtrude = new() { new(){ StartAligner = 0, TotalAligners = alignersToSpread } };
                selected_aligner.SequenceData.TranslationBuccalLingual = new() { new() { StartAligner = 0, TotalAligners = alignersToSpread } };
                selected_aligner.SequenceData.TranslationMesialDistal = new() { new() { StartAligner = 0, TotalAligners = alignersToSpread } };
                selected_aligner.SequenceData.Rotation = new() { new() { StartAligner = 0, TotalAligners = alignersToSpread } };
                selected_aligner.SequenceData.Angulation = new() { new() { StartAligner = 0, TotalAligners = alignersToSpread } };
                selected_aligner.SequenceData.Inclination = new() { new() { StartAligner = 0, TotalAligners = alignersToSpread } };
            }

            // Each tuple pairs a movement with the speed limit for its direction, using the same
            // suffix rules as CreateToothMoventBars (Inclination reads Torque).
            var typesAndValues = new[]
            {
                (Movement: selected_aligner_prev_movements.IntrudeExtrudeValue,
                 Speed: selected_aligner_prev_movements.IntrudeExtrude?.EndsWith("I") == true ? 
                    selected_aligner_max_movements.Intrude :
                    selected_aligner_max_movements.Extrude,
                 Type: SequenceDataType.IntrudeExtrude),
                (Movement: selected_aligner_prev_movements.TranslationInOutValue,
                 Speed: selected_aligner_prev_movements.TranslationInOut?.EndsWith("B") == true ?
                    selected_aligner_max_movements.TranslationBuccal :
                    selected_aligner_max_movements.TranslationLingual,
                 Type: SequenceDataType.TranslateBuccalLingual),
                (Movement: selected_aligner_prev_movements.TranslationMesialDistalValue,
                 Speed: selected_aligner_prev_movements.TranslationMesialDistal?.EndsWith("M") == true ?
                    selected_aligner_max_movements.TranslationMesial :
                    selected_aligner_max_movements.TranslationDistal,
                 Type: SequenceDataType.TranslateMesialDistal),
                (Movement: selected_aligner_prev_movements.RotationValue,
                 Speed: selected_aligner_prev_movements.Rotation?.EndsWith("M") == true ?
                    selected_aligner_max_movements.RotationMesial :
                    selected_aligner_max_movements.RotationDistal,
                 Type: SequenceDataType.Rotation),
                (Movement: selected_aligner_prev_movements.AngulationValue,
                 Speed: selected_aligner_prev_movements.Angulation?.EndsWith("M") == true ?
                    selected_aligner_max_movements.AngulationMesial :
                    selected_aligner_max_movements.AngulationDistal,
                 Type: SequenceDataType.Angulation),
                (Movement: selected_aligner_prev_movements.TorqueValue,
                 Speed: selected_aligner_prev_movements.Torque?.EndsWith("B") == true ?
                    selected_aligner_max_movements.InclinationBuccal :
                    selected_aligner_max_movements.InclinationLingual,
                 Type: SequenceDataType.Inclination),
            };

            foreach (var item in typesAndValues)
            {
                bool shouldHaveMovements = Math.Round(Math.Abs(item.Movement), 2) > 0;
                if (!shouldHaveMovements)
                    continue;
                if (item.Speed <= 0)
                    continue;

                // E.g. a rotation of 7 at a limit of 2 gives ceil(3.5) = 4 aligners; the clamp to
                // 1 only matters for values that round to zero yet are not exactly zero.
                int numberOfAlignersToSpread = (int)Math.Ceiling(
                    Math.Abs(item.Movement) /
                    item.Speed);
                if (numberOfAlignersToSpread < 1)
                    numberOfAlignersToSpread = 1;

                var newSeqItem = new SequenceMovementData()
                {
                    StartAligner = GetExistingStartAligner(
                        selected_aligner.SequenceData, 
                        item.Type),
                    TotalAligners = numberOfAlignersToSpread,
                    TotalAmount = item.Movement,
                    AlignerAmount = item.Speed,
                };

                switch (item.Type)
                {
                    case SequenceDataType.IntrudeExtrude:
                        selected_aligner.SequenceData.IntrudeExtrude =
                            new() { newSeqItem };
                        break;
                    case SequenceDataType.TranslateBuccalLingual:
                        selected_aligner.SequenceData.TranslationBuccalLingual =
                            new() { newSeqItem };
                        break;
                    case SequenceDataType.TranslateMesialDistal:
                        selected_aligner.SequenceData.TranslationMesialDistal =
                            new() { newSeqItem };
                        break;
                    case SequenceDataType.Rotation:
                        selected_aligner.SequenceData.Rotation =
                            new() { newSeqItem };
                        break;
                    case SequenceDataType.Angulation:
                        selected_aligner.SequenceData.Angulation =
                            new() { newSeqItem };
                        break;
                    case SequenceDataType.Inclination:
                        selected_aligner.SequenceData.Inclination =
                            new() { newSeqItem };
                        break;
                }
            }

            // One recompute and refresh after all types are written, rather than one per type.
            Tooth.MainViewModel.ActualSplitAligners(
                Tooth,
                false,
                false);
            Tooth.MainViewModel.something2update = true;
            Tooth.MainViewModel.something_change = true;
            Tooth.MainWindow.Actual_update_bar_tableofmovements();
            if (MovementsTypeGrid.Visibility == Visibility.Visible)
            {
                var res = Tooth.MainWindow
                    .BarTableOfMovementsInternalGrid
                    .Children
                    .OfType<DelaysAlignerBar>()
                    .FirstOrDefault(p => p.Tooth == Tooth);
                res?.CreateToothMoventBars();
            }
        }


        /// <summary>
        /// Returns the StartAligner of the first entry for the given type. Null sequence data, a
        /// null or empty list, or a type outside the six cases gives 0, so a new entry starts where
        /// the existing one did.
        /// </summary>
        static int GetExistingStartAligner(SequenceData seqData, SequenceDataType seqType)
        {
            if (seqData == null)
                return 0;

            List<SequenceMovementData> seqList = null;
            switch (seqType)
            {
                case SequenceDataType.IntrudeExtrude:
                    seqList = seqData.IntrudeExtrude;
                    break;
                case SequenceDataType.TranslateBuccalLingual:
                    seqList = seqData.TranslationBuccalLingual;
                    break;
                case SequenceDataType.TranslateMesialDistal:
                    seqList = seqData.TranslationMesialDistal;
                    break;
                case SequenceDataType.Rotation:
                    seqList = seqData.Rotation;
                    break;
                case SequenceDataType.Angulation:
                    seqList = seqData.Angulation;
                    break;
                case SequenceDataType.Inclination:
                    seqList = seqData.Inclination;
                    break;
            }
            if (seqList == null ||
                seqList.Count <= 0)
                return 0;
            return seqList[0].StartAligner;
        }

        /// <summary>
        /// Drops all sequence data of the aligner indexed by the current section, then recomputes
        /// and redraws like the other handlers.
        /// </summary>
        private void ResetMovementTypesBn_Click(object sender, RoutedEventArgs e)
        {
            Tooth.Aligners[Tooth.MainViewModel.ModelStatus.Section].SequenceData = null;
            Tooth.MainViewModel.ActualSplitAligners(
                            Tooth,
                            false,
                            false);
            Tooth.MainViewModel.something2update = true;
            Tooth.MainViewModel.something_change = true;
            Tooth.MainWindow.Actual_update_bar_tableofmovements();
            if (MovementsTypeGrid.Visibility == Visibility.Visible)
            {
                var res = Tooth.MainWindow
                    .BarTableOfMovementsInternalGrid
                    .Children
                    .OfType<DelaysAlignerBar>()
                    .FirstOrDefault(p => p.Tooth == Tooth);
                // Calling the toggle while the panel is visible collapses it on the table's bar
                // for this tooth, clearing its bars and setting its caption to "+".
                res?.ShowDelayGrid_Click(res.ShowDelayGrid, null);
            }
        }
    }
}
