/*
 * Switches the main window between edit mode and preview mode by showing or hiding editing
 * controls, starting or stopping autosave and recolouring the background according to the window
 * title. When preview is entered with pending updates, aligners are rebuilt from the visuals and
 * UpdateMainData runs on a background task. That task sends its results back through
 * Dispatcher.Invoke and re-enables the toggle only when it finishes or fails.
 * update_visibility_sequencingProtocolButton reads edit_mode, so each branch sets that field
 * before calling it. Other handlers place trimline locator keys, loaded from an STL file, against
 * each arch, and swap a few panels.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Extensions;
using DalreMex.Modeling;
using GarroLix.Tools;
using HelixToolkit.Wpf;

namespace DalreMex
{
	public partial class MainWindow : Window
	{
		#region GalronexToolBarStuff	

		/// <summary>
		/// In both branches the model moves to the last slider tick. Afterwards the table of
		/// movements, the play buttons and the IPR warning are refreshed from the new state.
		/// </summary>
		public void EditModeToggle_Click(object sender, RoutedEventArgs e)
		{

			// The handler inverts IsChecked itself, so the branches act on the state after this
			// flip. Any value other than true takes the preview branch.
			EditModeToggle.IsChecked = !EditModeToggle.IsChecked;
			if (EditModeToggle.IsChecked == true) // edit mode
			{
				// If the trimline was being edited, it is unchecked and hidden, and the base
				// visuals and data are rebuilt before entering edit mode, because the trimline
				// button is collapsed just below.
				if (trimLineEdition)
				{
					ShowTrimlineBn.IsChecked = false;

					HideTrimline();
					MainViewModel.UpdateBaseVisualsAndData();
				}
				ShowTrimlineBn.Visibility = Visibility.Collapsed;
				EditReferenceBackPoints.Visibility = Visibility.Collapsed;
				AttachmentsButton.Visibility = (Visibility)Visibility.Visible;
				// Autosave runs only between entering and leaving edit mode; the preview branch
				// stops it.
				this.MainViewModel.AutoSaveTimer.Start();
				this.edit_mode = true;
				this.MainViewModel.ShowTrimLine = false;
				this.MainViewModel.ShowReferencePoints = false;
				// Reset to 0 on every switch, in both branches.
				this.PageUpKeyPressed = 0;
				// The default background is set first and then replaced when the title matches one
				// of the branded titles. Where more than one check matches, the last one wins.
				this.NewUIGrid.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f5f6fa"));
				if (Title.Contains("EvdaNo Smile Studio"))
				{
					this.NewUIGrid.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#a1cfd1"));
					this.EditModeToggle.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#004f52"));
					this.EditModeToggle.Foreground = new SolidColorBrush(Colors.White);
				}
				if(Title.Contains("TaldeRio Orthodontics SmileStudio")){
					this.NewUIGrid.Background = new SolidColorBrush(Colors.White);
				}
				// Add and Delete setup appear for every user except this one account. On the
				// evdano portal they appear only when a role is set and that role is not Doctor.
				if (App.UserId != "doctor@demo-portal.example")
				{
					if (!App.Portal.Contains("evdano") || (App.UserRole != null && App.UserRole != "Doctor"))
					{
						this.AddSetupButton.Visibility = (Visibility)Visibility.Visible;
						this.DeleteSetupButton.Visibility = (Visibility)Visibility.Visible;
					}
				}
				this.ViewOnlySectionsSlider.Visibility = (Visibility)Visibility.Collapsed;
				this.SectionsSlider.Visibility = (Visibility)Visibility.Visible;
				this.CanMakeMovements = true;
				// Ticks must hold at least one value, because Max throws on an empty sequence.
				// With ticks 0 to 12, the model moves to step 12.
				this.MainViewModel.MoveTo((int)SectionsSlider.Ticks.Max());
				Tools.Tools.DoEvents();
				CheckPointGrid.Visibility = (Visibility)Visibility.Visible;
				UndoBn.Visibility = (Visibility)Visibility.Visible;
				RedoBn.Visibility = (Visibility)Visibility.Visible;
				AddtagTooth.Visibility = (Visibility)Visibility.Visible;
				AddBarBtn.Visibility = (Visibility)Visibility.Visible;

				// Called after edit_mode is set to true, so the Apply and Undo protocol buttons
				// follow edit mode.
				update_visibility_sequencingProtocolButton();
			}
			else // preview mode
			{
				AttachmentOptionsBorder.Visibility = Visibility.Collapsed;
				if (MainViewModel.MainModelManager != null)
				{
					// Changes made while editing mark the manager's data as not ready.
					if (MainViewModel.something_change)
					{
						MainViewModel.MainModelManager.DataStReady = false;
					}


				}
				ShowTrimlineBn.Visibility = (Visibility)Visibility.Visible;
				EditReferenceBackPoints.Visibility = Visibility.Visible;
                AttachmentsBorder.Visibility = Visibility.Collapsed;
				AttachmentsButton.Visibility = (Visibility)Visibility.Collapsed;
				this.MainViewModel.AutoSaveTimer.Stop();
				this.NewUIGrid.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFDFF0FE"));
				if (Title.Contains("EvdaNo Smile Studio"))
				{
					this.NewUIGrid.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#a1cfd1"));
					this.EditModeToggle.Background = new SolidColorBrush(Colors.Transparent);
					this.EditModeToggle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6f6f6f"));
				}
				if(Title.Contains("TaldeRio Orthodontics SmileStudio"))
				{
					this.NewUIGrid.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f5eeff"));
				}
				this.edit_mode = false;
				this.CanMakeMovements = false;
				this.PageUpKeyPressed = 0;
				this.UpdateViewOnlyBar();
				// Tag base point manipulators are hidden on each visual that has one, since
				// movements are disabled in preview.
				foreach (BaseGalronexVisual3D item in this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
				{
					if (item.TagBasePointManipulator != null)
					{
						item.TagBasePointManipulator.IsHidden = true;
					}
				}
				this.ViewOnlySectionsSlider.Visibility = (Visibility)Visibility.Visible;
				// The view-only slider and the model both go to the last tick, so the slider
				// position matches what is shown.
				ViewOnlySectionsSlider.Value = (int)SectionsSlider.Ticks.Max();
				this.MainViewModel.MoveTo((int)SectionsSlider.Ticks.Max());

				EditReferenceBackPoints.Visibility = (Visibility)Visibility.Visible;
				CheckPointGrid.Visibility = (Visibility)Visibility.Collapsed;
				UndoBn.Visibility = (Visibility)Visibility.Collapsed;
				RedoBn.Visibility = (Visibility)Visibility.Collapsed;
				AddtagTooth.Visibility = (Visibility)Visibility.Collapsed;
				AddBarBtn.Visibility = (Visibility)Visibility.Collapsed;
				PrintBarEnabledCb.Visibility = (Visibility)Visibility.Collapsed;
				gumTagCb.Visibility = (Visibility)Visibility.Collapsed;
				this.AddSetupButton.Visibility = (Visibility)Visibility.Collapsed;
				this.DeleteSetupButton.Visibility = (Visibility)Visibility.Collapsed;
				this.SectionsSlider.Visibility = (Visibility)Visibility.Collapsed;
				this.MainViewModel.ShowTrimLine = false;
				this.MainViewModel.ShowReferencePoints = false;
				this.EditReferenceBackPoints.IsChecked = false;
				update_visibility_sequencingProtocolButton();


				Tools.Tools.DoEvents();
				// With pending updates, the toggle stays disabled until UpdateMainData re-enables
				// it on the UI thread, which blocks a mode switch mid-compute. The gum copy flag
				// and the stored gum transformations are cleared first, so they come only from the
				// rebuilt aligners.
				if (this.MainViewModel.something2update)
				{

					EditModeToggle.IsEnabled = false;
					MainViewModel.gumsDataCopied = false;
					if (this.MainViewModel.MainModelManager.GumDataTransformations != null)
					{
						this.MainViewModel.MainModelManager.GumDataTransformations.Clear();
					}
					UpdateAlignersFromVisuals(this.MainViewModel.MainModelManager);

					// True when at least one tooth has one or more aligners. When it is false,
					// UpdateMainData skips all computation.
					this.MainViewModel.MainModelManager.HasAligners = this.MainViewModel.MainModelManager.Teeth.Any(p => p.Value.Aligners.Count() > 0);

					LoadingBar.IsIndeterminate = true;
					LoadingBar.Visibility = (Visibility)Visibility.Visible;
					// The handler does not wait for this task, so the steps after this branch run
					// before the data is computed.
					TaskEx.Run(() =>
					{

						this.UpdateMainData();
					});
				}
			}
			Tools.Tools.DoEvents();
			// Set to -1 after every switch, whichever branch ran.
			this.CurrentViewOnlySection = -1;

            // The table is refreshed, and its active step set, only while its border is visible.
            if (this.BarTableOfMovementsBorder.Visibility == Visibility.Visible)
			{
				this.Actual_update_bar_tableofmovements();
			}
			if (this.BarTableOfMovementsBorder.Visibility == Visibility.Visible)
			{
				this.UpdateBarTableOfMovementActiveStep();
			}
			this.UpdatePlayButtons();
			// The IPR warning shows only on the weltera portal with collisions shown, for Doctor
			// or no role, and only in edit mode. Every other combination hides it.
			if (ShowCollisionsButton.IsChecked && App.Portal == "weltera")
			{
				if (App.UserRole == null || App.UserRole == "Doctor")
				{
					if (this.EditModeToggle.IsChecked == true)
					{
						IPRWelteraDoctorWarning.Visibility = Visibility.Visible;
					}
					else
					{
						IPRWelteraDoctorWarning.Visibility = Visibility.Collapsed;
					}
				}
				else
				{
					IPRWelteraDoctorWarning.Visibility = Visibility.Collapsed;
				}
			}
			else
			{
				IPRWelteraDoctorWarning.Visibility = Visibility.Collapsed;
			}
		}
		/// <summary>
		/// Does nothing unless the sequencing panel is visible. In edit mode the arch is the upper
		/// one when SequencingProtocolUpperBn is default, and the lower one otherwise. The flag
		/// read is MovApplied when the toggle is checked and TeethApplied when it is not. Apply is
		/// enabled only while that flag is false. For example, with the toggle checked, upper
		/// default and upper MovApplied false, Apply is enabled and Undo is disabled. Outside edit
		/// mode both buttons are disabled.
		/// </summary>
		private void update_visibility_sequencingProtocolButton()
		{
			if (SequencingProtocolBorder.Visibility == Visibility.Visible)
			{
				if (edit_mode)
				{
					if (SequencingProtocolToggle.IsChecked)
					{
						if (SequencingProtocolUpperBn.IsDefault)
						{
							if (!sequencingProtocol[Arches.Upper].MovApplied)
							{
								ApplySequencingProtocolButton.IsEnabled = true;
								ApplySequencingProtocolButton.IsDefault = true;
							}
							else
							{
								ApplySequencingProtocolButton.IsEnabled = false;
								ApplySequencingProtocolButton.IsDefault = false;



							}
						}
						else
						{
							if (!sequencingProtocol[Arches.Lower].MovApplied)
							{
								ApplySequencingProtocolButton.IsEnabled = true;
								ApplySequencingProtocolButton.IsDefault = true;
							}
							else
							{
								ApplySequencingProtocolButton.IsEnabled = false;
								ApplySequencingProtocolButton.IsDefault = false;

							}

						}

					}
					else
					{
						if (SequencingProtocolUpperBn.IsDefault)
						{
							if (!sequencingProtocol[Arches.Upper].TeethApplied)
							{
								ApplySequencingProtocolButton.IsEnabled = true;
								ApplySequencingProtocolButton.IsDefault = true;
							}
							else
							{
								ApplySequencingProtocolButton.IsEnabled = false;
								ApplySequencingProtocolButton.IsDefault = false;

							}

						}
						else
						{
							if (!sequencingProtocol[Arches.Lower].TeethApplied)
							{
								ApplySequencingProtocolButton.IsEnabled = true;
								ApplySequencingProtocolButton.IsDefault = true;
							}
							else
							{
								ApplySequencingProtocolButton.IsEnabled = false;
								ApplySequencingProtocolButton.IsDefault = false;
							}
						}
					}
					// Undo mirrors Apply, so in edit mode exactly one of the two is enabled.
					UndoApplyProtocolButton.IsEnabled = !ApplySequencingProtocolButton.IsEnabled;
					UndoApplyProtocolButton.IsDefault = !ApplySequencingProtocolButton.IsDefault;
				}
				else
				{
					ApplySequencingProtocolButton.IsEnabled = false;
					ApplySequencingProtocolButton.IsDefault = false;
					UndoApplyProtocolButton.IsEnabled = false;
					UndoApplyProtocolButton.IsDefault = false;

				}

			}
		}

		/// <summary>
		/// Called on a background thread. It does a quick gum pass first so the viewer refreshes
		/// early, then a full pass. When the model has no aligners there is nothing to compute, and
		/// only the edit toggle and loading bar are given back.
		/// </summary>
		public void UpdateMainData()
		{
			try
			{
				if (this.MainViewModel.MainModelManager.HasAligners)
				{
					// AllDataComputed stays false from here until the full pass ends.
					// LastDataComputed is set once the quick pass is done.
					MainViewModel.MainModelManager.AllDataComputed = false;
					GarroTor.GarroTors.SimpleUpdateGumPointsTransformations(MainViewModel.MainModelManager);
					MainViewModel.MainModelManager.LastDataComputed = true;
					// Invoke blocks this thread until the UI has copied the quick-pass gum data.
					// This matters because the manager's GumDataTransformations are cleared just
					// after it returns.
					Dispatcher.Invoke(new Action(() =>
					{
						if (this.MainViewModel.MainModelManager.GumDataTransformations != null)
						{
							foreach (BaseGalronexVisual3D master in this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
							{
								// Each visual's gum data and refresh data are emptied before the
								// copy, so entries from an earlier pass are not mixed in.
								master.GumDataTransformations.Clear();
								master.GumLastRefreshDatas.Clear();
							}
							MainViewModel.CopyGumTransformationsFromDataModel();
							this.MainViewModel.Update(false);
						}
					}));
					if (this.MainViewModel.MainModelManager.GumDataTransformations != null)
					{
						this.MainViewModel.MainModelManager.GumDataTransformations.Clear();
					}
					// Full pass, started on an emptied transformation set.
					GarroTor.GarroTors.UpdateGumPointsTransformations(MainViewModel.MainModelManager);
					MainViewModel.MainModelManager.AllDataComputed = true;
					MainViewModel.MainModelManager.DataStReady = false;
					Dispatcher.Invoke(new Action(() =>
					{
						// Runs after the full pass: the gum data is copied again, the automation
						// is started, the grey overlay and loading bar are hidden, and the toggle
						// is given back.
						this.MainViewModel.CopyGumTransformationsFromDataModel(null, true, false);
						RunAutomationAsync();
						GrayedOutBorder.Visibility = Visibility.Collapsed;
						LoadingBar.Visibility = Visibility.Collapsed;
						EditModeToggle.IsEnabled = true;
						this.MainViewModel.Update(false);
					}));
				}
				else
				{
					Dispatcher.Invoke(new Action(() =>
					{
						LoadingBar.Visibility = Visibility.Collapsed;
						EditModeToggle.IsEnabled = true;
					}));
				}
			}
			catch (Exception ex)
			{
                // The message is written to the console before the handling below.
                Console.WriteLine(ex.Message);
				// An automatic run waits for this data: it ends as when the model cannot be built.
				if (AutomaticProces)
					ReportToQueue(ex.Message);
				// Otherwise the toggle and loading bar are given back, and the user is told that
				// the data was not computed.
				Dispatcher.Invoke(new Action(() =>
				{
					LoadingBar.Visibility = Visibility.Collapsed;
					EditModeToggle.IsEnabled = true;
					MessageBox.Show(ex.Message);
				}));
			}
		}

		/// <summary>
		/// Shows the same editing controls as the edit branch of the toggle, but it takes the
		/// background from the GalronexBackground resource and shows Add and Delete setup with no
		/// user or role check. It neither starts autosave nor sets edit_mode. FindResource throws
		/// if that resource key is absent.
		/// </summary>
		private void StartEdit()
		{
			this.NewUIGrid.Background = ((SolidColorBrush)Application.Current.FindResource("GalronexBackground"));
			this.ViewOnlySectionsSlider.Visibility = (Visibility)Visibility.Collapsed;
			this.SectionsSlider.Visibility = (Visibility)Visibility.Visible;
			this.AddSetupButton.Visibility = (Visibility)Visibility.Visible;
			this.DeleteSetupButton.Visibility = (Visibility)Visibility.Visible;
			this.CanMakeMovements = true;
			CheckPointGrid.Visibility = (Visibility)Visibility.Visible;
			UndoBn.Visibility = (Visibility)Visibility.Visible;
			RedoBn.Visibility = (Visibility)Visibility.Visible;
			AddtagTooth.Visibility = (Visibility)Visibility.Visible;
			AddBarBtn.Visibility = (Visibility)Visibility.Visible;
			this.MainViewModel.MoveTo((int)SectionsSlider.Ticks.Max());
		}

        #region SectionsSlider By Default
        /// <summary>
        /// Flips TrimLineSurface and redraws with Update(false).
        /// </summary>
        private void ExportTrimLineBn_Click(object sender, RoutedEventArgs e)
		{
			MainViewModel.TrimLineSurface = !MainViewModel.TrimLineSurface;
			this.MainViewModel.Update(false);
		}



		/// <summary>
		/// Hides the add-revision button and shows its panel in its place. The save handler below
		/// only swaps them back.
		/// </summary>
		private void AddTreatmentRevisionBn_Click(object sender, RoutedEventArgs e)
		{
			this.AddTreatmentRevisionBn.Visibility = (Visibility)Visibility.Collapsed;
			this.AddTreatmentRevisionSp.Visibility = (Visibility)Visibility.Visible;


		}

		private void AddTreatmentRevisionSaveBn_Click(object sender, RoutedEventArgs e)
		{
			this.AddTreatmentRevisionBn.Visibility = (Visibility)Visibility.Visible;
			this.AddTreatmentRevisionSp.Visibility = (Visibility)Visibility.Collapsed;
		}

		#endregion

		#region New UI Version

		/// <summary>
		/// The menu toggles only for an admin, or for a user whose role is set and is not Doctor. A
		/// Doctor or a user with no role who is not an admin gets no response.
		/// </summary>
		private void LogoNewUI_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (Admin || (App.UserRole != null && App.UserRole != "Doctor"))
			{
				if (MenuGrid.Visibility == Visibility.Visible)
				{
					MenuGrid.Visibility = Visibility.Collapsed;
				}
				else
				{
					MenuGrid.Visibility = Visibility.Visible;
				}
			}
		}

		#endregion

		/// <summary>
		/// Builds one locator for each arch present from the same STL file. Children with empty
		/// bounds are skipped, and the rest are tilted 20 degrees about X. When a visual has no
		/// stored locator transform, the key is rotated and then moved so that its extreme vertices
		/// meet the arch's cut point.
		/// </summary>
		private void LoadTrimlineLocators_Click(object sender, RoutedEventArgs e)
		{
			#region LowerTrimline
			string FilePath = Path.Combine(this.AssemblyLocation, "TrimlineKey", "LocationTab.stl");
			var reader = new StLReader();
			var data = reader.Read(FilePath);
			var paperModel = new Model3DGroup();
			// The pivot is the centre of the whole file's bounds, and every kept child shares this
			// one transform.
			var rotateTransform = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -20), data.Bounds.GetCenter());

			foreach (var child in data.Children)
			{
				if (child.Bounds != Rect3D.Empty)
				{
					child.Transform = rotateTransform;
					paperModel.Children.Add(child);
				}
			}

			var lower_visual = this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(new Func<BaseGalronexVisual3D, bool>(p => p.ParentTheModel.Arch == Arches.Lower));
			// A case without a lower arch gets no lower locator.
			if (lower_visual != null)
			{
				var lower = new Aligners.TrimlineLocatorKeyVsiVisual(lower_visual, this.ViewPort1, this.MainViewModel.LowerModel, paperModel);
				if (lower_visual.TrimlineLocatorKeyTransform.HasValue)
				{
					lower.FinalTransform3D = new MatrixTransform3D(lower_visual.TrimlineLocatorKeyTransform.Value);
				}
				else
				{
					lower.FinalTransform3D = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 90), lower.Center);
					lower.FinalTransform3D = Transform3DHelper.CombineTransform(lower.FinalTransform3D, new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 180), lower.Center));
					// The target is CutPoint when it is set. Otherwise it is the visual's centre
					// with Y at the cutting height.
					Point3D lower_cut = new Point3D(lower_visual.Center.X, lower_visual.GetCuttingHeight(), lower_visual.Center.Z);

					if (lower_visual.CutPoint != null)
					{
						lower_cut = (Point3D)lower_visual.CutPoint;
					}
					// Combines the tilt with the final transform so that vertices are measured
					// where they will be drawn. Children[0] requires the file to yield at least
					// one non-empty child.
					Transform3D transformHelper = Transform3DHelper.CombineTransform(
							new MatrixTransform3D(((paperModel as Model3DGroup).Children[0]).Transform.Value),
							new MatrixTransform3D(lower.FinalTransform3D.Value));


					// The lowest Y and the lowest Z may come from different vertices, and X is not
					// shifted. With cut Y = 5 and lowest vertex Y = -3, the key moves up by 8.
					var aux_point_y = (lower.Content as Model3DGroup).Children[0].ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Select(p => transformHelper.Transform(p)).OrderBy(p => p.Y).First();

					var aux_point_z = (lower.Content as Model3DGroup).Children[0].ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Select(p => transformHelper.Transform(p)).OrderBy(p => p.Z).First();

					lower.FinalTransform3D = Transform3DHelper.CombineTransform(lower.FinalTransform3D, new TranslateTransform3D(0, lower_cut.Y - aux_point_y.Y, lower_cut.Z - aux_point_z.Z));
				}
				lower.Show();
			}
			#endregion
			#region Upper TrimLine
			// The file is read again, so the upper locator gets its own model objects and not the
			// lower one's.
			FilePath = Path.Combine(this.AssemblyLocation, "TrimlineKey", "LocationTab.stl");
			reader = new StLReader();
			data = reader.Read(FilePath);
			paperModel = new Model3DGroup();
			rotateTransform = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -20), data.Bounds.GetCenter());

			foreach (var child in data.Children)
			{
				if (child.Bounds != Rect3D.Empty)
				{
					child.Transform = rotateTransform;
					paperModel.Children.Add(child);
				}
			}

			var upper_visual = this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(new Func<BaseGalronexVisual3D, bool>(p => p.ParentTheModel.Arch == Arches.Upper));
			// A case without an upper arch gets no upper locator.
			if (upper_visual == null)
				return;
			var upper = new Aligners.TrimlineLocatorKeyVsiVisual(upper_visual, this.ViewPort1, this.MainViewModel.UpperModel, paperModel);
			if (upper_visual.TrimlineLocatorKeyTransform.HasValue)
			{
				upper.FinalTransform3D = new MatrixTransform3D(upper_visual.TrimlineLocatorKeyTransform.Value);
			}
			else
			{
				// The upper key is turned -90 degrees about X and then 180 degrees about both Y
				// and Z. It is aligned by its highest Y and highest Z vertices, with an extra 15
				// added in Z. With cut Z = 10 and highest Z = 4, the Z shift is 10 - 4 + 15 = 21.
				upper.FinalTransform3D = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -90), upper.Center);
				upper.FinalTransform3D = Transform3DHelper.CombineTransform(upper.FinalTransform3D, new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), 180), upper.Center));
				upper.FinalTransform3D = Transform3DHelper.CombineTransform(upper.FinalTransform3D, new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 180), upper.Center));
				Point3D upper_cut = new Point3D(upper_visual.Center.X, upper_visual.GetCuttingHeight(), upper_visual.Center.Z);

				if (upper_visual.CutPoint != null)
				{
					upper_cut = (Point3D)upper_visual.CutPoint;
				}
				Transform3D transformHelper = Transform3DHelper.CombineTransform(
						new MatrixTransform3D(((paperModel as Model3DGroup).Children[0]).Transform.Value),
						new MatrixTransform3D(upper.FinalTransform3D.Value));


				var aux_point_y = (upper.Content as Model3DGroup).Children[0].ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Select(p => transformHelper.Transform(p)).OrderByDescending(p => p.Y).First();

				var aux_point_z = (upper.Content as Model3DGroup).Children[0].ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Select(p => transformHelper.Transform(p)).OrderByDescending(p => p.Z).First();

				upper.FinalTransform3D = Transform3DHelper.CombineTransform(upper.FinalTransform3D, new TranslateTransform3D(0, upper_cut.Y - aux_point_y.Y, upper_cut.Z - aux_point_z.Z + 15));

			}

			upper.Show();
			#endregion
		}
	}
	#endregion

}
