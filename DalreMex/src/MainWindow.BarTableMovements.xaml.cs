/*
 * Builds the per-tooth bar table of movements for the arch picked by the upper/lower buttons, and
 * the tooth and movement button grids used by the sequencing protocol. A rebuild first clears the
 * table and remembers which teeth had their movement grid open. It then fills one DelaysAlignerBar
 * row per tooth from section sets shared by the whole arch, marks the active step, and reopens the
 * remembered teeth. The IsDefault flags of the two arch buttons are the shared state that every
 * rebuild reads to choose the arch. The sequencing handlers refill fixed grid positions with tooth
 * buttons (16) and movement buttons (6).
 */
using DalreMex.Constants;
using DalreMex.ControlThemes;
using DalreMex.Controls;
using DalreMex.CustomUIs;
using DalreMex.Modeling;
using GarroTor;
using GarroTor.PortalConfig;
using GarroTor.Portals;
using GarroLix.Tools;
using DigitalRune.Mathematics.Algebra;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Vector = System.Windows.Vector;

namespace DalreMex
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Fills the bartable movements.
		/// </summary>
		/// <param name="arch">The arch.</param>
		/// <param name="stepId">The step identifier.</param>
		public void FillBarTableofMovements(Arches arch, int stepId = -1)
		{
			#region get delays info

			// Highest step number used by any tooth in the arch, taken from aligner keys that are
			// step times 100: a tooth whose last keyed aligner is 700 gives 7.
			int aligners_count = 0;

			List<ToothGalronexVisual3D> teeth = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == arch).ToList();
			// These sets are unions over every tooth in the arch, so a section used by any tooth
			// gets a column in every tooth's bar.
			var sectionsWithSpeed = new HashSet<int>();
			var sectionsWithSpeedWithDelayOrSetup = new HashSet<int>();
			foreach (var toothGalronexVisual3D in teeth)
			{
				foreach (var aligner in toothGalronexVisual3D.Aligners)
				{
					if (aligner.Speed > 0)
						sectionsWithSpeed.Add(aligner.Key);
					if (aligner.Speed > 0 || aligner.isEmptyDelay || aligner.IsSetup)
						sectionsWithSpeedWithDelayOrSetup.Add(aligner.Key);
				}
				// Only aligners with speed, an empty delay or a setup count, so a trailing aligner
				// with none of these does not lengthen the table; integer division turns key 700
				// into step 7.
				Aligner lastToothAligner = toothGalronexVisual3D.Aligners.Where(p => p.Speed > 0 || p.isEmptyDelay || p.IsSetup).OrderBy(p => p.Key).LastOrDefault();
				if (lastToothAligner != null && aligners_count < lastToothAligner.Key / 100)
					aligners_count = lastToothAligner.Key / 100;
			}
			#endregion
			// The grid is collapsed while rows are added, and its earlier visibility is restored
			// at the end rather than forced to visible.
			Visibility oldVisibility = BarTableOfMovementsInternalGrid.Visibility;
			BarTableOfMovementsInternalGrid.Visibility = Visibility.Collapsed;
			// Each CreateDelayAlignerBar call appends a row, so call order sets row order: right
			// quadrant from the highest tooth index down, then left quadrant upward.
			foreach (var item in teeth.Where(p => p.ToothQuadrant == Quadrant.Right).OrderByDescending(p => p.ToothIdIndex))
			{
				CreateDelayAlignerBar(item, aligners_count, stepId, sectionsWithSpeed, sectionsWithSpeedWithDelayOrSetup);
			}
			foreach (var item in teeth.Where(p => p.ToothQuadrant == Quadrant.Left).OrderBy(p => p.ToothIdIndex))
			{
				CreateDelayAlignerBar(item, aligners_count, stepId, sectionsWithSpeed, sectionsWithSpeedWithDelayOrSetup);
			}

			BarAlignersSp.Children.Clear();
			BarAlignersSp2.Children.Clear();
			int index = 1;
			// The header numbers follow the first bar's step items; with no bars an empty
			// container is used, so the header panels end up empty.
			var steps = BarTableOfMovementsInternalGrid.Children.OfType<DelaysAlignerBar>().FirstOrDefault()?.AlignerSteps.Content ?? new AlignerMovementContainer();

			var totalAligners = arch != Arches.Upper ? MainViewModel.Aligners.LowerArch : MainViewModel.Aligners.UpperArch;
			foreach (AlignerMovementInfo movement in steps)
			{
				// Filler items (StepId -1) and steps whose aligner number is "*" show blank; the
				// width of 18 matches the 18 per item used for each bar's container width.
				var alignerNumberTextBlock = new TextBlock
				{
					Text = movement.StepId == -1 ? "" : (movement.Tooth.GetAlignerNumber(movement.StepId * 100) == "*" ? "" : movement.Tooth.GetAlignerNumber(movement.StepId * 100)),
					Width = 18,
					HorizontalAlignment = HorizontalAlignment.Center,
					TextAlignment = TextAlignment.Center
				};
				// The same label is built again for the second header panel, because one TextBlock
				// can only have one parent.
				var alignerNumberTextBlock2 = new TextBlock
				{
					Text = movement.StepId == -1 ? "" : (movement.Tooth.GetAlignerNumber(movement.StepId * 100) == "*" ? "" : movement.Tooth.GetAlignerNumber(movement.StepId * 100)),
					Width = 18,
					HorizontalAlignment = HorizontalAlignment.Center,
					TextAlignment = TextAlignment.Center
				};
				BarAlignersSp.Children.Add(alignerNumberTextBlock);
				BarAlignersSp2.Children.Add(alignerNumberTextBlock2);
				Grid.SetColumn(alignerNumberTextBlock, 0);
				if (!movement.EndAligner)
					index++;
			}

			BarTableOfMovementsInternalGrid.Visibility = oldVisibility;
		}

		/// <summary>
		/// Creates the delay aligner bar.
		/// </summary>
		/// <param name="tooth">The tooth.</param>
		/// <param name="aligners_count">The aligners count.</param>
		/// <param name="stepId">The step identifier.</param>
		/// <param name="sectionsWithSpeed">The sections with speed.</param>
		/// <param name="sectionsWithSpeedOrDelay">The sections with speed or delay.</param>
		private void CreateDelayAlignerBar(ToothGalronexVisual3D tooth, int aligners_count, int stepId, HashSet<int> sectionsWithSpeed, HashSet<int> sectionsWithSpeedOrDelay)
		{
			// The label switches to European numbering unless the config asks for normal
			// numbering; control points show only when some aligner has objectives and no aligner
			// carries sequence data.
			DelaysAlignerBar alignBar = new DelaysAlignerBar()
			{
				Name = tooth.ToothId,
				Tooth = tooth,
				ToothName = _portalConfig.RxNumerationType == RxNumerationType.Normal ? tooth.ToothId : MainViewModel.GetEuropeanToothId(tooth.ToothId),
				ToothControlPointsVisible = tooth.Aligners.Any(p => p.Objectives.Any()) && tooth.Aligners.All(p => p.SequenceData == null) ? Visibility.Visible : Visibility.Collapsed
			};

			// Tooth's movements info container
			AlignerMovementContainer selectedContainer = new AlignerMovementContainer();

			// The grey background relies on the bar's content being a Grid whose first child is a
			// Border.
			if (tooth.IsSelected)
			{
				tooth.UpdateBarTableOfMovementsSelectedStatus();
				((((alignBar.Content as Grid).Children[0]) as Border).Background) = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#dedede"));
			}
			// Marks that the next section item starts a run; true for the first section and again
			// after each continued movement.
			bool inicial = true;
			AlignerMovementInfo last_stack = null;
			// In sections-only mode columns come from speed sections alone; otherwise delays and
			// setups add columns too.
			bool viewOnlySections = ViewOnlySectionsSlider.Visibility == Visibility.Visible;
			// Step i stands for aligner key i*100; a step is skipped when no tooth in the arch
			// used it.
			for (int i = 1; i <= aligners_count; i++)
			{
				bool hasContinuedMovement = false;
				if (viewOnlySections ? sectionsWithSpeed.Contains(i * 100) : sectionsWithSpeedOrDelay.Contains(i * 100))
				{

					// Because && binds tighter than ||, this is true on the last step, or when
					// this tooth has a setup here and another setup later. With 5 steps and setups
					// at 200 and 400, steps 2 and 5 qualify, step 4 does not.
					if (i == aligners_count || tooth.Aligners.ContainsKey(i * 100) && tooth.Aligners[i * 100].IsSetup && tooth.Aligners.Any(p => p.Key > i * 100 && p.IsSetup))
						hasContinuedMovement = true;

					// The sequence data marker is hidden only when the portal name matches the
					// check and the role is null or Doctor.
					if (tooth.Aligners.ContainsKey(i * 100) && tooth.Aligners[i * 100].SequenceData != null)
					{
						if (!App.Portal.Contains("evdano") || (App.UserRole != null && App.UserRole != "Doctor"))
							alignBar.HasSequenceData = Visibility.Visible;
					}

					// Add the section with the movement speed: Quantity position, is it paired or not, alone (none)?
					AlignerMovementInfo alignerMovementInfo = new AlignerMovementInfo(0.25, i, false, inicial, tooth.Aligners.ContainsKey(i * 100) && tooth.Aligners[i * 100].IsSetup, tooth.Aligners.ContainsKey(i * 100) ? tooth.Aligners[i * 100].Speed : 0)
					{
						IsEmptyDelay = tooth.Aligners.ContainsKey(i * 100) && tooth.Aligners[i * 100].isEmptyDelay,
						Tooth = tooth,
						StepBar = alignBar,
						Container = selectedContainer,
						StepId = i
					};
					// Kept so the borders of the last section item can be set after the loop; it
					// stays null if no section was added.
					last_stack = alignerMovementInfo;

					// Only the step passed in is hidden; the default -1 never matches because i
					// starts at 1.
					if (stepId == i)
					{
						alignerMovementInfo.Visibility = Visibility.Hidden;
					}
					// A tooth with no aligner at this key still gets an item, with speed 0 and no
					// setup, so the columns line up with the other teeth.
					selectedContainer.Add(alignerMovementInfo);

					//View all sections
					if (ViewOnlySectionsSlider.Visibility == Visibility.Collapsed)
					{
						// StartSteps holds the container count just after the add, so the first
						// item is recorded as 1.
						if (inicial)
							selectedContainer.StartSteps.Add(selectedContainer.Count);
						if (hasContinuedMovement)
						{
							// Four filler items follow a continued movement; they carry StepId -1
							// and EndAligner, so the header shows blanks for them and does not
							// advance its index.
							for (var b = 0; b < 4; b++)
							{
								AlignerMovementInfo alignerMovement = new AlignerMovementInfo(0.25, -1, b == 3, false, false, 0)
								{
									IsEmptyDelay = false,
									Speed = 0,
									Tooth = tooth,
									StepBar = alignBar,
									Container = selectedContainer,
									EndAligner = true
								};
								selectedContainer.Add(alignerMovement);
							}
						}
						// EndSteps records the count after the fillers, so the end mark points
						// past the last filler.
						if (hasContinuedMovement)
							selectedContainer.EndSteps.Add(selectedContainer.Count);

						if (hasContinuedMovement)
							inicial = true;
						else
							inicial = false;
					}
					else
						inicial = false;
				}
			}
			// In sections-only mode the last item's borders depend on whether it is the only item;
			// with no items nothing is changed.
			if (ViewOnlySectionsSlider.Visibility == Visibility.Visible)
			{
				if (selectedContainer.Count == 1)
					last_stack.UpdateBorders(true, true);
				else if (selectedContainer.Count > 1)
					last_stack.UpdateBorders(false, true);
			}
			// Each item is 18 wide, so 7 sections plus 4 fillers give 198.
			selectedContainer.SetContainerWidth(selectedContainer.Count * 18);
			// Outside edit mode the button that opens the delay grid is disabled.
			if (!edit_mode)
				alignBar.ShowDelayGrid.IsEnabled = false;
			alignBar.AlignerSteps.Content = selectedContainer;

			// The new row goes after the existing ones: with 3 rows, cur_row is 2 and the bar
			// lands in row 3.
			int cur_row = BarTableOfMovementsInternalGrid.RowDefinitions.Count - 1;
			BarTableOfMovementsInternalGrid.RowDefinitions.Add(new RowDefinition());
			Grid.SetColumn(alignBar, 0);
			Grid.SetRow(alignBar, cur_row + 1);
			BarTableOfMovementsInternalGrid.Children.Add(alignBar);

			// Teeth listed as visible for this arch get their delay grid rebuilt and opened, but
			// only in edit mode; "-" marks the open state.
			if (internal_visible_teeth_in_movement_bar[tooth.ParentTheModel.Arch].Contains(tooth.ToothId) && edit_mode)
			{
				alignBar.MainDelayGrid.Visibility = Visibility.Visible;
				alignBar.buildDelayGridFromObject();
				alignBar.ShowTextBlock.Text = "-";
			}
		}

		/// <summary>
		/// Update BarTableOfMovements ActiveStep 
		/// </summary>
		internal void UpdateBarTableOfMovementActiveStep()
		{
			// The arch comes from the button flags; with no visual in that arch the method returns
			// without touching the bars.
			Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
			BaseGalronexVisual3D visual = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == arch);
			if (visual == null)
				return;
			// The section is converted to a step number with the same divide-by-100 rule used to
			// fill the table.
			int step = MainViewModel.ModelStatus.GetSection(visual) / 100;
			GetCurrentSliderValue();
			foreach (var item in BarTableOfMovementsInternalGrid.Children)
			{
				(item as DelaysAlignerBar)?.AlignerSteps.Content.UpdateVerticalLineVisibility(step);
			}
		}

		/// <summary>
		/// Clears the bartable of movements.
		/// </summary>
		public void ClearBarTableofMovements()
		{
			// Teeth whose movement grid is open are saved before the children are removed, so a
			// rebuild can reopen them.
			StagingTableExpandedTeeth = BarTableOfMovementsInternalGrid.Children.OfType<DelaysAlignerBar>().Where(p => p.MovementsTypeGrid.Visibility == Visibility.Visible).Select(p => p.Tooth).ToList();
			BarTableOfMovementsInternalGrid.RowDefinitions.Clear();
			BarTableOfMovementsInternalGrid.Children.Clear();
		}

		/// <summary>
		/// Handles the Click event of the BarTableOfMovementsUpperBn control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void BarTableOfMovementsUpperBn_Click(object sender, RoutedEventArgs e)
		{
			// The IsDefault pair is the arch selection that the rebuild reads, so it is set before
			// rebuilding.
			BarTableOfMovementsUpperBn.IsDefault = true;
			BarTableOfMovementsLowerBn.IsDefault = false;
			Actual_update_bar_tableofmovements();
		}

		/// <summary>
		/// Handles the Click event of the BarTableOfMovementsLowerBn control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void BarTableOfMovementsLowerBn_Click(object sender, RoutedEventArgs e)
		{
			BarTableOfMovementsUpperBn.IsDefault = false;
			BarTableOfMovementsLowerBn.IsDefault = true;
			Actual_update_bar_tableofmovements();
		}

		/// <summary>
		/// Rebuilds the bar table of movements after a change on an arch, when the table shows that arch.
		/// </summary>
		public void update_bar_tableofmovements(Arches arch)
		{
			// Both arches always trigger a rebuild; a single arch does so only when it is the one
			// shown.
			if (arch == Arches.Both || (BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower) == arch)
				Actual_update_bar_tableofmovements();
		}

		/// <summary>
		/// Actuals the update bar tableofmovements.
		/// </summary>
		public void Actual_update_bar_tableofmovements()
		{
			// Nothing is rebuilt while the table border is hidden.
			if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
			{
				Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
				// Clearing must come first because it captures the open teeth that the loop below
				// reopens.
				ClearBarTableofMovements();
				FillBarTableofMovements(arch);
				UpdateBarTableOfMovementActiveStep();
				HighlightBarTableOfMovements();
				MainViewModel.UpdateBarMovementsValues();

				BarTableOfMovementsBorder.IsEnabled = true;
				App.StopEditingStaging = false;
				foreach (var item in StagingTableExpandedTeeth)
				{
					DelaysAlignerBar delaysAlignerBar = BarTableOfMovementsInternalGrid.Children.OfType<DelaysAlignerBar>().FirstOrDefault(p => p.Tooth == item);
					// Reopening reuses the click handler with null event args; saved teeth with no
					// matching new bar are skipped.
					delaysAlignerBar?.ShowDelayGrid_Click(delaysAlignerBar.ShowDelayGrid, null);
				}
			}
		}

		

		/// <summary>
		/// The toggle picks the movement-based protocol (buttons wired with type 1) or the
		/// tooth-order protocol (type 0); both paths clear the tooth container first.
		/// </summary>
		private void SequencingProtocolUpperBn_Click(object sender, RoutedEventArgs e)
		{
			SequencingProtocolUpperBn.IsDefault = true;
			SequencingProtocolLowerBn.IsDefault = false;
			if (SequencingProtocolToggle.IsChecked)
			{
				clearTeethContainer();
				fillSelectedTeeth(Arches.Upper, 1);
				MovCollectionGrid.Children.Clear();
				fillSelectedMov();
				clearMovementsOrderContainer(Arches.Upper);
				fillProtocolTeethGridByMovements(Arches.Upper);
				fillDataFromActiveTeeth(true);
			}
			else
			{
				clearTeethContainer();
				fillSelectedTeeth(Arches.Upper, 0);
				clearTeethOrderContainer();
				fillTeethOrderContainer(Arches.Upper);
				update_protocol_data();
			}
			update_visibility_sequencingProtocolButton();
		}

		private void SequencingProtocolLowerBn_Click(object sender, RoutedEventArgs e)
		{
			SequencingProtocolUpperBn.IsDefault = false;
			SequencingProtocolLowerBn.IsDefault = true;
			if (SequencingProtocolToggle.IsChecked)
			{
				clearTeethContainer();
				fillSelectedTeeth(Arches.Lower, 1);
				MovCollectionGrid.Children.Clear();
				fillSelectedMov();
				clearMovementsOrderContainer(Arches.Lower);
				fillProtocolTeethGridByMovements(Arches.Lower);
				fillDataFromActiveTeeth(true);
			}
			else
			{
				clearTeethContainer();
				fillSelectedTeeth(Arches.Lower, 0);
				clearTeethOrderContainer();
				fillTeethOrderContainer(Arches.Lower);
				update_protocol_data();
			}
			update_visibility_sequencingProtocolButton();
		}

		/// <summary>
		/// All teeth sit in row 0: right teeth 8 to 1 take columns 0 to 7, and left teeth 1 to 8
		/// take columns 8 to 15, so UL1 is column 8 and UL8 is column 15.
		/// </summary>
		private void fillSelectedTeeth(Arches arch, int protocolType)
		{
			string toothName = arch == Arches.Upper ? "UR8" : "LR8";
			addToothButton(toothName, arch, 0, 0, protocolType);

			toothName = arch == Arches.Upper ? "UR7" : "LR7";
			addToothButton(toothName, arch, 0, 1, protocolType);

			toothName = arch == Arches.Upper ? "UR6" : "LR6";
			addToothButton(toothName, arch, 0, 2, protocolType);

			toothName = arch == Arches.Upper ? "UR5" : "LR5";
			addToothButton(toothName, arch, 0, 3, protocolType);

			toothName = arch == Arches.Upper ? "UR4" : "LR4";
			addToothButton(toothName, arch, 0, 4, protocolType);

			toothName = arch == Arches.Upper ? "UR3" : "LR3";
			addToothButton(toothName, arch, 0, 5, protocolType);

			toothName = arch == Arches.Upper ? "UR2" : "LR2";
			addToothButton(toothName, arch, 0, 6, protocolType);

			toothName = arch == Arches.Upper ? "UR1" : "LR1";
			addToothButton(toothName, arch, 0, 7, protocolType);

			toothName = arch == Arches.Upper ? "UL8" : "LL8";
			addToothButton(toothName, arch, 0, 15, protocolType);

			toothName = arch == Arches.Upper ? "UL7" : "LL7";
			addToothButton(toothName, arch, 0, 14, protocolType);

			toothName = arch == Arches.Upper ? "UL6" : "LL6";
			addToothButton(toothName, arch, 0, 13, protocolType);

			toothName = arch == Arches.Upper ? "UL5" : "LL5";
			addToothButton(toothName, arch, 0, 12, protocolType);

			toothName = arch == Arches.Upper ? "UL4" : "LL4";
			addToothButton(toothName, arch, 0, 11, protocolType);

			toothName = arch == Arches.Upper ? "UL3" : "LL3";
			addToothButton(toothName, arch, 0, 10, protocolType);

			toothName = arch == Arches.Upper ? "UL2" : "LL2";
			addToothButton(toothName, arch, 0, 9, protocolType);

			toothName = arch == Arches.Upper ? "UL1" : "LL1";
			addToothButton(toothName, arch, 0, 8, protocolType);
		}

		/// <summary>
		/// Six movement buttons fill row 1, columns 0 to 5, each pairing an element name with its
		/// display text.
		/// </summary>
		private void fillSelectedMov()
		{
			string movName = "SeqintrudeExtrudeNormal";
			addMovementButton(movName, "Intrude Extrude Translation", 1, 0);

			movName = "SeqmesialDistalNormal";
			addMovementButton(movName, "Distal Mesial Translation", 1, 1);

			movName = "SeqinOutNormal";
			addMovementButton(movName, "In Out Translation", 1, 2);

			movName = "SeqrotateDistalMesialNormal";
			addMovementButton(movName, "Distal Mesial Rotation", 1, 3);

			movName = "SeqangulationLeftRightNormal";
			addMovementButton(movName, "Distal Mesial Crown Tip", 1, 4);

			movName = "SeqtorqueInOutNormal";
			addMovementButton(movName, "Out In Torque", 1, 5);

		}

		private void fillTeethOrderContainer(Arches arch)
		{
			foreach (KeyValuePair<int, string> p in sequencingProtocol[arch].OrderTeeth)
			{
				int int_row = 0;
				int int_col = 0;
				(int row, int col) = sequencingProtocol[arch].OrderTeeth.degenerateKey(p.Key);
				int_row = row;
				int_col = col;
				if (int_row != -1 && int_col != -1)
					AddTooth2Protocol(p.Value, arch, int_row, int_col);
			}
		}

		private void fillMovementsOrderContainer(Arches arch)
		{

		}

		/// <summary>
		/// The button is enabled only when a tooth with this id exists in the arch; otherwise it is
		/// still added, but disabled.
		/// </summary>
		private void addToothButton(string name, Arches arch, int int_row = 0, int int_col = 0, int protocolType = 0)
		{
			ToothGalronexVisual3D tooth = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == arch).Where(p => p.ToothId == name).FirstOrDefault();
			ToolTip tTip = new ToolTip();
			tTip.MaxWidth = 200;
			TextBlock tb = new TextBlock();
			tb.Text = name;
			tb.FontWeight = FontWeights.Bold;
			tTip.Content = tb;


			GalronexToothButton button = new GalronexToothButton();
			button.Name = name;
			// Each state's canvas is looked up under the tooth name plus a state suffix;
			// FindResource throws if such a resource is absent.
			button.ActiveCanvas = (Canvas)FindResource(name + "Active");
			button.InactiveCanvas = (Canvas)FindResource(name + "Inactive");
			button.DisabledCanvas = (Canvas)FindResource(name + "Disabled");
			button.PressedCanvas = (Canvas)FindResource(name + "Pressed");
			button.ToolTip = tTip;
			button.Style = (Style)FindResource("ToothButtonStyle");
			// The protocol type selects both the click handler and the grid the button is added
			// to.
			if (protocolType == 0)
			{
				button.Click += new RoutedEventHandler(addToothBtn_Click);
			}
			else
			{
				button.Click += new RoutedEventHandler(addToothMovBtn_Click);
			}
			button.IsEnabled = tooth != null;
			Grid.SetRow(button, int_row);
			Grid.SetColumn(button, int_col);
			if (protocolType == 0)
			{
				TeethCollectionGrid.Children.Add(button);

			}
			else
				TeethCollectionGridMov.Children.Add(button);
		}

	}
}
