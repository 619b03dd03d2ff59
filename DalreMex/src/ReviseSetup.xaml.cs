/*
 * Code-behind for the revise-setup panel, which turns button clicks into edits of the orthodontic
 * model held by MainWindow and its MainViewModel. Most movement buttons raise TransformClick with
 * a fixed direction, transform kind, option and model type, then set
 * MainViewModel.something_change after the handlers return. Other handlers act on the current
 * selection in ViewPort1: they extract teeth, remove brackets, strip between teeth, set aligner
 * speed limits and copy aligner transforms between stages. MainWindow must be assigned before any
 * handler runs, because nearly every method reads it without a null check. Stage-editing methods
 * end by re-running splitting and updating the view model, so a change at one section reaches the
 * later ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using GarroTor;
using GarroLix.Tools;
using TorviLio;
using HelixToolkit.Wpf;
using DalreMex.Aligners;
using System.Media;
using System.Xml.Linq;
using StringBuilder = System.Text.StringBuilder;
using Newtonsoft.Json;
using DalreMex.Extensions;
using DalreMex.Modeling;
using Ionic.Zip;

namespace DalreMex
{
	public partial class ReviseSetup
	{
		/// <summary>
		/// Host window; every handler goes through it to the view model, sliders and viewport, so
		/// it has to be set right after construction.
		/// </summary>
		public MainWindow MainWindow { get; set; }
		/// <summary>
		/// Non-null while the object selector is active; Button_Click toggles it between a new
		/// instance and null.
		/// </summary>
		public Modifications.ObjectSelector Os { get; set; }

		public ReviseSetup()
		{
			InitializeComponent();
		}


		/// <summary>
		/// Jumps to the last version and section first, so the selector is always created or
		/// dropped on the final stage of the plan.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			MainWindow.VersionSlider.Value = MainWindow.VersionSlider.Maximum;
			MainWindow.SectionsSlider.Value = MainWindow.SectionsSlider.Maximum;
			// Both sliders are at their maximum before the move, so the view model and the slider
			// positions agree on the section shown.
			MainWindow.MainViewModel.MoveTo((int)MainWindow.SectionsSlider.Maximum, null, false);

			// The first click creates the selector, disables RSetup and loads the revision notes;
			// a later click, with Os already set, clears it and resets the button label.
			if (Os == null)
			{
				Os = new Modifications.ObjectSelector(MainWindow);
				RSetup.IsEnabled = false;
				Modifications.Revisions.Instance.LoadNotes();
			}
			else
			{
				Os = null;
				RSetup.Content = "Revise Setup";
			}
		}

		public void ButtonReset_OnClick(object sender, RoutedEventArgs e)
		{
			OnResetTransformations();
		}

		/// <summary>
		/// Handlers for these two events are attached outside this class; the buttons here only
		/// raise them.
		/// </summary>
		public event EventHandler<EventArgs> ReapplyBracket;
		public event EventHandler<EventArgs> ReapplyTooth;

		protected virtual void OnReapplyTooth()
		{
			// Copying the delegate to a local keeps the null check and the call on the same list,
			// so a handler removed between the two cannot cause a null call.
			EventHandler<EventArgs> handler = ReapplyTooth;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		protected virtual void OnReapplyBracket()
		{
			EventHandler<EventArgs> handler = ReapplyBracket;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		public event EventHandler<EventArgs> ResetTransformations;

		public virtual void OnResetTransformations()
		{
			EventHandler<EventArgs> handler = ResetTransformations;
			if (handler != null) handler(this, System.EventArgs.Empty);
		}

		public event EventHandler<TransformEventArgs> TransformClick;

		/// <summary>
		/// Wraps the four arguments and the current Viewport in TransformEventArgs for each
		/// subscriber; Viewport is passed as it is, even when it has not been set.
		/// </summary>
		public virtual void OnTransformClick(Direction dir, TransformType transformType,
			TransformationOption transformationOption, ModelTypes modelType)
		{
			EventHandler<TransformEventArgs> handler = TransformClick;
			if (handler != null)
				handler(this, new TransformEventArgs(dir, transformType, Viewport, transformationOption,
					modelType));
		}

		/// <summary>
		/// Viewport that TransformClick sends to its handlers and that TestBn_Click projects points
		/// into.
		/// </summary>
		public Viewport3D Viewport { get; set; }

		public event EventHandler<EventArgs> UndoTransformationClick;

		public virtual void OnUndoTransformationClick()
		{
			EventHandler<EventArgs> handler = UndoTransformationClick;
			if (handler != null) handler(this, EventArgs.Empty);
		}

		private void UndoTransformationBn_Click(object sender, RoutedEventArgs e)
		{
			OnUndoTransformationClick();
		}



		public void Reset_Copy_Click(object sender, RoutedEventArgs e)
		{
			OnReapplyBracket();
		}

		private void ReapplyToothBn_Click(object sender, RoutedEventArgs e)
		{
			OnReapplyTooth();
		}

		/// <summary>
		/// Each movement button below pairs a Direction with a TransformType and a
		/// TransformationOption; the handler decides from these what to move, and the flag is set
		/// after the event returns.
		/// </summary>
		public void BracketIntrudeBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Up, TransformType.Translate, TransformationOption.Intrude, ModelTypes.Bracket);
			MainWindow.MainViewModel.something_change = true;
		}

		public void BracketDistalBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Left, TransformType.Translate, TransformationOption.Distal, ModelTypes.Bracket);
			MainWindow.MainViewModel.something_change = true;
		}

		public void BracketMesialBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Right, TransformType.Translate, TransformationOption.Mesial, ModelTypes.Bracket);
			MainWindow.MainViewModel.something_change = true;
		}

		public void BracketExtrudeBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Down, TransformType.Translate, TransformationOption.Extrude, ModelTypes.Bracket);
			MainWindow.MainViewModel.something_change = true;
		}

		public void BracketAngilationRightBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Right, TransformType.Rotate, TransformationOption.RotateRight, ModelTypes.Bracket);
			MainWindow.MainViewModel.something_change = true;
		}

		/// <summary>
		/// Both bracket angulation buttons send Direction.Right; only the option tells the two
		/// apart.
		/// </summary>
		public void BracketAngulationLeftBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Right, TransformType.Rotate, TransformationOption.RotateLeft, ModelTypes.Bracket);
			MainWindow.MainViewModel.something_change = true;
		}

		public void ToothIntrudeBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Up, TransformType.Translate, TransformationOption.Intrude, ModelTypes.Tooth);
			MainWindow.MainViewModel.something_change = true;
		}

		public void ToothExtrudeBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Down, TransformType.Translate, TransformationOption.Extrude, ModelTypes.Tooth);
			MainWindow.MainViewModel.something_change = true;
		}

		public void ToothDistalBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Left, TransformType.Translate, TransformationOption.Distal, ModelTypes.Tooth);
			MainWindow.MainViewModel.something_change = true;
		}

		public void ToothMesialBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Right, TransformType.Translate, TransformationOption.Mesial, ModelTypes.Tooth);
			MainWindow.MainViewModel.something_change = true;
		}

		/// <summary>
		/// In and out for a tooth are sent as left and right translations, told apart from mesial
		/// and distal by their option.
		/// </summary>
		public void ToothInBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Left, TransformType.Translate, TransformationOption.In, ModelTypes.Tooth);

			MainWindow.MainViewModel.something_change = true;
		}

		public void ToothOutBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Right, TransformType.Translate, TransformationOption.Out, ModelTypes.Tooth);
			MainWindow.MainViewModel.something_change = true;
		}

		public void ToothRotateDistalBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Left, TransformType.Rotate, TransformationOption.RotateLeft, ModelTypes.Tooth);
			MainWindow.MainViewModel.something_change = true;
		}

		public void ToothRotateMesialBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Right, TransformType.Rotate, TransformationOption.RotateRight, ModelTypes.Tooth);
			MainWindow.MainViewModel.something_change = true;
		}

		/// <summary>
		/// Crown tip and torque buttons all send Direction.Left; the TransformationOption alone
		/// decides the kind and sense of the rotation.
		/// </summary>
		public void ToothCrownTipLeftBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Left, TransformType.Rotate, TransformationOption.CrownTipLeft, ModelTypes.Tooth);
			MainWindow.MainViewModel.something_change = true;
		}

		public void ToothCrownTipRightBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Left, TransformType.Rotate, TransformationOption.CrownTipRight, ModelTypes.Tooth);
			MainWindow.MainViewModel.something_change = true;
		}

		public void ToothTorqueInBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Left, TransformType.Rotate, TransformationOption.TorqueUp, ModelTypes.Tooth);
			MainWindow.MainViewModel.something_change = true;
		}

		public void ToothTorqueOutBn_Click(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Left, TransformType.Rotate, TransformationOption.TorqueDown, ModelTypes.Tooth);
			MainWindow.MainViewModel.something_change = true;
		}

		/// <summary>
		/// Works only when the second selected visual is a tooth; for any other visual, or none,
		/// the click does nothing.
		/// </summary>
		public void ReferenceToothBn_Click(object sender, RoutedEventArgs e)
		{
			var bv = MainWindow.ViewPort1.SelectedVisual2 as ToothArcadVisual3D;
			if (bv != null) bv.ReferenceTooth_Click(sender, e);
		}

		public void AlignToWireBn_OnClick(object sender, RoutedEventArgs e)
		{
			BracketArcadVisual3D bv = MainWindow.ViewPort1.SelectedBracket;
			bv?.AlignToWire();
		}

		/// <summary>
		/// Calls the same parameterless AlignToWire as AlignToWireBn_OnClick on the selected
		/// bracket.
		/// </summary>
		public void AlignToothAndBracketToWireBn_OnClick(object sender, RoutedEventArgs e)
		{
			BracketArcadVisual3D bv = MainWindow.ViewPort1.SelectedBracket;
			bv?.AlignToWire();
		}

		/// <summary>
		/// Raises the selected bracket's torque by one and reapplies it; with no selected bracket
		/// nothing changes.
		/// </summary>
		public void ResetBracketTorqueBn_OnClick(object sender, RoutedEventArgs e)
		{
			BracketArcadVisual3D bv = MainWindow.ViewPort1.SelectedBracket;
			if (bv == null) return;
			bv.Torque = bv.Torque + 1;
			bv.ApplyTorque();
		}

		/// <summary>
		/// Stops the gum timer for the whole pass and restarts it at the end, so the timer does not
		/// tick while teeth are reapplied.
		/// </summary>
		public void ReapplyAllToSurfaceBn_OnClick(object sender, RoutedEventArgs e)
		{
			MainWindow.MainViewModel.GumTimer.Stop();
			// Only bases that are currently children of UpperModel are removed and remembered, so
			// the loop at the end puts back exactly those, in their old order.
			var hiddenBases = new List<Visual3D>();
			foreach (var bs in MainWindow.MainViewModel.Bases.Where(item =>
				MainWindow.MainViewModel.UpperModel.Children.Contains(item)))
			{
				hiddenBases.Add(bs);
				MainWindow.MainViewModel.UpperModel.Children.Remove(bs);
			}

			// Every tooth visual is processed, selected or not, in the fixed order SimulatePost,
			// ReapplyTooth, SimulatePre.
			foreach (var at in MainWindow.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>())
			{
				at.SimulatePost();
				at.ReapplyTooth();
				at.SimulatePre();
			}

			foreach (var bs in hiddenBases)
			{
				MainWindow.MainViewModel.UpperModel.Children.Add(bs);
			}

			MainWindow.MainViewModel.GumTimer.Start();
		}

		/// <summary>
		/// While a tooth moves along the arch wire, the second movement panel, the intrude/extrude
		/// panel and the in/out panel are locked; unchecking unlocks all three.
		/// </summary>
		public void MoveToothAlongTheArchWire_OnChecked(object sender, RoutedEventArgs e)
		{
			ToothMovementsSecondPanel.IsEnabled = false;
			IntrudeExtrudePanel.IsEnabled = false;
			InOutPanel.IsEnabled = false;
		}

		public void MoveToothAlongTheArchWire_OnUnchecked(object sender, RoutedEventArgs e)
		{
			ToothMovementsSecondPanel.IsEnabled = true;
			IntrudeExtrudePanel.IsEnabled = true;
			InOutPanel.IsEnabled = true;
		}

		/// <summary>
		/// Along the wire a bracket can still move mesial and distal, but the intrude/extrude and
		/// rotate panels are locked.
		/// </summary>
		public void MoveBracketAlongTheArchWire_OnChecked(object sender, RoutedEventArgs e)
		{
			BracketIntrudeExtrudePanel.IsEnabled = false;
			BracketMesialDistalPanel.IsEnabled = true;
			BracketRotatePanel.IsEnabled = false;
		}

		public void MoveBracketAlongTheArchWire_OnUnchecked(object sender, RoutedEventArgs e)
		{
			BracketIntrudeExtrudePanel.IsEnabled = true;
			BracketMesialDistalPanel.IsEnabled = true;
			BracketRotatePanel.IsEnabled = true;
		}

		/// <summary>
		/// The wire buttons all send a left translation of the bracket model, and the option
		/// carries the actual request, torque included.
		/// </summary>
		public void WireToothDistal_OnClick(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Left, TransformType.Translate, TransformationOption.WireToothDistal, ModelTypes.Bracket);
			MainWindow.MainViewModel.something_change = true;
		}

		public void WireToothMesial_OnClick(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Left, TransformType.Translate, TransformationOption.WireToothMesial, ModelTypes.Bracket);
			MainWindow.MainViewModel.something_change = true;
		}
		public void WireBracketTorquePlusBn_OnClick(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Left, TransformType.Translate, TransformationOption.WireTorquePlus, ModelTypes.Bracket);
			MainWindow.MainViewModel.something_change = true;
		}
		public void WireBracketTorqueMinusBn_OnClick(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Left, TransformType.Translate, TransformationOption.WireTorqueMinus, ModelTypes.Bracket);
			MainWindow.MainViewModel.something_change = true;
		}

		public void WireBracketDistal_OnClick(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Left, TransformType.Translate, TransformationOption.WireBracketDistal, ModelTypes.Bracket);
			MainWindow.MainViewModel.something_change = true;
		}

		public void WireBracketMesial_OnClick(object sender, RoutedEventArgs e)
		{
			OnTransformClick(Direction.Left, TransformType.Translate, TransformationOption.WireBracketMesial, ModelTypes.Bracket);
			MainWindow.MainViewModel.something_change = true;
		}

		/// <summary>
		/// Unlike AlignToWireBn_OnClick, this passes the flags true, false, true to AlignToWire.
		/// </summary>
		public void AlignBracketToWireBn_OnClick(object sender, RoutedEventArgs e)
		{
			BracketArcadVisual3D bv = MainWindow.ViewPort1.SelectedBracket;
			bv?.AlignToWire(true, false, true);
		}

		/// <summary>
		/// Uses the first tooth and the first bracket found in the selection; unless both exist,
		/// nothing is coupled.
		/// </summary>
		private void CoupleBn_OnClick(object sender, RoutedEventArgs e)
		{
			var tooth = MainWindow.ViewPort1.SelectedVisuals.OfType<ToothArcadVisual3D>().FirstOrDefault();
			var bracket = MainWindow.ViewPort1.SelectedVisuals.OfType<BracketArcadVisual3D>().FirstOrDefault();

			if (tooth != null && bracket != null)
				MainWindow.MainViewModel.CoupleToothAndBracket(tooth, bracket);
		}

		/// <summary>
		/// Confirmation is asked only before extracting; a tooth already extracted is handled
		/// without a prompt.
		/// </summary>
		public void ExtractToothBn_OnClick(object sender, RoutedEventArgs e)
		{
			var tooth = MainWindow.ViewPort1.SelectedTooth;
			if (tooth != null)
			{
				if (!tooth.Extracted)
					if (MessageBox.Show(MainWindow.FindResource("ExtractToothWarning").ToString(), MainWindow.FindResource("ExtractTooth").ToString(), MessageBoxButton.YesNo) == MessageBoxResult.No)
					{
						return;
					}
				tooth.Extract();
				// Both labels are set from tooth.Extracted as it stands after Extract, so they
				// always show the action the next click will take.
				ExtractToothBn.Text = tooth.Extracted
					? MainWindow.FindResource("UndoExtractTooth").ToString()
					: MainWindow.FindResource("ExtractTooth").ToString();
				MainWindow.ExtractToothButton.Tag = tooth.Extracted
					? MainWindow.FindResource("UndoExtractTooth").ToString()
					: MainWindow.FindResource("ExtractTooth").ToString();

				// While the tooth is extracted its bracket cannot be removed from this panel, so
				// the button is collapsed.
				RemoveBracketBn.Visibility = tooth.Extracted ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
			}
		}
		public void RemoveBracketBn_OnClick(object sender, RoutedEventArgs e)
		{
			var bracket = MainWindow.ViewPort1.SelectedBracket;
			if (bracket == null) return;
			// As with extraction, only a bracket not yet removed asks for confirmation.
			if (!bracket.Removed)
				if (MessageBox.Show("Are you sure you want to remove this bracket?", "Remove Bracket", MessageBoxButton.YesNo) == MessageBoxResult.No)
				{
					return;
				}
			bracket.Remove();
			// Marks the bracket set as changed and then selects the bracket's tooth, so the
			// selection moves off the bracket.
			MainWindow.MainViewModel.BracketChanged = true;
			RemoveBracketBn.Text = bracket.Removed ? "Undo Remove Bracket" : "Remove Bracket";
			bracket.MyTooth.SelectVisual();
		}

		/// <summary>
		/// After importing the jig, checks the Show Jigs menu item so it is visible and moves the
		/// model to section 0.
		/// </summary>
		private void ImportArcadJigBn_OnClick(object sender, RoutedEventArgs e)
		{
			if (MainWindow.ViewPort1.SelectedBracket == null) return;
			MainWindow.ViewPort1.SelectedBracket.ImportGalronexJig();
			MainWindow.ViewPort1.GalronexContextMenu.GetMenuItem("Show Jigs").IsChecked = true;
			MainWindow.MainViewModel.MoveTo(0);
		}
		/// <summary>
		/// Replaces the current section's transform on the selected tooth with
		/// GetDividedTransform3DGroup of the nearest earlier and nearest later aligners, called
		/// with 100 and 50.
		/// </summary>
		private void MidleMovementBn_OnClick(object sender, RoutedEventArgs e)
		{
			if (MainWindow.ViewPort1.SelectedTooth == null)
			{
				return;
			}
			// Largest aligner key below the current section; First throws
			// InvalidOperationException when there is no such key, as on the lowest stage.
			var prevAlignerKey = MainWindow.ViewPort1.SelectedTooth.Aligners.Keys.OrderByDescending(p => p).First(p => p < MainWindow.MainViewModel.ModelStatus.Section);
			var prevAligner = MainWindow.ViewPort1.SelectedTooth.Aligners[prevAlignerKey];
			// Smallest key above the current section, so with keys 2, 5 and 9 and section 5 the
			// two neighbours are 2 and 9; on the last stage First throws.
			var nextAlignerKey = MainWindow.ViewPort1.SelectedTooth.Aligners.Keys.OrderBy(p => p).First(p => p > MainWindow.MainViewModel.ModelStatus.Section);
			var nextAligner = MainWindow.ViewPort1.SelectedTooth.Aligners[nextAlignerKey];
			// The current section needs its own entry in Aligners, or the indexer fails before
			// anything is written.
			MainWindow.ViewPort1.SelectedTooth.Aligners[MainWindow.MainViewModel.ModelStatus.Section].Transformation = GarroTors.GetDividedTransform3DGroup(prevAligner.Transformation, nextAligner.Transformation, 100, 50);
			MainWindow.ViewPort1.SelectedTooth.Show();
		}

		private void DeleteAttachmentBn_Click(object sender, RoutedEventArgs e)
		{
			// The selection is copied with ToList first, so the loop does not enumerate VsiList
			// while Dispose runs.
			foreach (var attach in MainWindow.MainViewModel.VsiList.OfType<AttachmentVsiVisual>().Where(p=>p.IsSelected).ToList())
			{
				attach.Dispose();
			}
		}

		private void SaveBracketToCatalogBn_Click(object sender, RoutedEventArgs e)
		{
			MainWindow.MainViewModel.SaveBracketToDisk();
		}

		private void LoadBracketFromCatalogBn_Click(object sender, RoutedEventArgs e)
		{
			// Passes null as the first argument together with the selected tooth, which may itself
			// be null.
			MainWindow.LoadBracketFromCatalog(null,MainWindow.ViewPort1.SelectedTooth);
		}

		/// <summary>
		/// Merges the bases of each arch separately, upper first and then lower.
		/// </summary>
		private void MergeBase_Click(object sender, RoutedEventArgs e)
		{
			MergeBases(Arches.Upper);
			MergeBases(Arches.Lower);
		}

		/// <summary>
		/// Acts only when the arch has exactly two bases; with one, or more than two, nothing
		/// changes.
		/// </summary>
		private void MergeBases(Arches arch)
		{
			var bases = MainWindow.MainViewModel.AllVisuals.OfType<BaseArcadVisual3D>().Where(p => p.ParentTheModel.Arch == arch).ToList();
			if (bases.Count == 2)
			{
				// The second base's vertices are added to the first base's mesh, and the second
				// base is then taken out of its model's children.
				var growtToBase = bases.First().Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D();
			var baseToMerge = bases.Skip(1).First().Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D();
			foreach (var p in baseToMerge.Positions)
			{
				growtToBase.Positions.Add(p);
				// Each added position gets one new triangle index, one more than the last index in
				// the list; for example, if the last index is 11, the added vertices get 12, 13,
				// 14 and so on. An empty index list makes Last throw.
				growtToBase.TriangleIndices.Add(growtToBase.TriangleIndices.Last() + 1);
			}
			foreach (var n in baseToMerge.Normals)
			{
				growtToBase.Normals.Add(n);
			}

			// The removed entry is the one whose Visual3D equals the second base, found with
			// First, which throws if none matches.
			var toremove = bases.Skip(1).First();
			var rem = toremove.ParentTheModel.Models.Childrens.First(p => Equals(p.Visual3D, toremove));
			toremove.ParentTheModel.Models.Childrens.Remove(rem);
			}
		}

		/// <summary>
		/// Copies the last aligner's transform and speed into the current section for the selected
		/// tooth, then recalculates its speed.
		/// </summary>
		private void CloneLastAlignerBn_Click(object sender, RoutedEventArgs e)
		{
			var tooth = MainWindow.ViewPort1.SelectedTooth;

			// The last aligner key is the highest slider tick; Max throws if the slider has no
			// ticks.
			int lastAligner = (int)MainWindow.SectionsSlider.Ticks.Max();
			// Skipped on section 0, with no selected tooth, or when the tooth has no aligner at
			// the last tick.
			if (MainWindow.MainViewModel.ModelStatus.Section > 0 && tooth != null && tooth.Aligners.ContainsKey(lastAligner))
			{
				// Clone gives the current stage its own copy of the transform.
				tooth.Aligners[MainWindow.MainViewModel.ModelStatus.Section].Transformation = tooth.Aligners[lastAligner].Transformation.Clone();
				tooth.Aligners[MainWindow.MainViewModel.ModelStatus.Section].Speed = tooth.Aligners[lastAligner].Speed;
				tooth.CalculateSpeed();
			}
		}

		/// <summary>
		/// The button's Tag picks the scale axis; X is the default, a Tag with Y picks Y, and a Tag
		/// with Z wins over both, so a Tag of XYZ scales Z only.
		/// </summary>
		private void ScaleXBn_Click(object sender, RoutedEventArgs e)
		{
			var tag = (sender as Control).Tag.ToString();
			var selectedAttachment = MainWindow.MainViewModel.AllVisuals2.OfType<AttachmentVsiVisual>().FirstOrDefault(p => p.IsSelected);
			// Each click scales by 1.01, or by 0.99 while left Shift is held, so ten clicks grow
			// an axis to about 1.01^10 ≈ 1.105 of its size.
			var ratio = 1.01;
			if (Keyboard.IsKeyDown(Key.LeftShift))
			{
				ratio = 0.99;
			}

			if (selectedAttachment != null)
			{
				// The scale is centred on the attachment's current bounds and combined with its
				// existing pre-treatment transform, so repeated clicks compound.
				var transform = Transform3DHelper.CombineTransform(new ScaleTransform3D(new Vector3D(ratio, 1, 1), selectedAttachment.Content.Bounds.GetCenter()), selectedAttachment.PreTreatmentTransform3D);
				if (tag.Contains("Y"))
				{
					transform = Transform3DHelper.CombineTransform(new ScaleTransform3D(new Vector3D(1, ratio, 1), selectedAttachment.Content.Bounds.GetCenter()), selectedAttachment.PreTreatmentTransform3D);
				}

				if (tag.Contains("Z"))
				{
					transform = Transform3DHelper.CombineTransform(new ScaleTransform3D(new Vector3D(1, 1, ratio), selectedAttachment.Content.Bounds.GetCenter()), selectedAttachment.PreTreatmentTransform3D);
				}

				// The new transform is stored, the view model is updated, and the revision event
				// is raised, in that order.
				selectedAttachment.PreTreatmentTransform3D = transform;
				MainWindow.MainViewModel.Update(false);
				selectedAttachment.OnRevisionTransformed(new EventArgs());
			}
		}

		/// <summary>
		/// Adds a stripper between the first two selected teeth in AllVisuals order; with fewer
		/// than two selected, nothing happens.
		/// </summary>
		private void AddStripperBn_Click(object sender, RoutedEventArgs e)
		{
			var selectedVis = MainWindow.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.IsSelected).Take(2).ToList();
			if (selectedVis.Count() < 2)
			{
				return;
			}

			var tV = selectedVis.ElementAt(0);
			var tV2 = selectedVis.ElementAt(1);
			MainWindow.MainViewModel.AddStripper(tV, tV2, null);
		}

		/// <summary>
		/// Strips the first stripper in the view model's list, selected or not. Holding left Shift
		/// asks for a size; otherwise a size is searched by stepping until the teeth stop
		/// colliding.
		/// </summary>
		private void StripBn_Click(object sender, RoutedEventArgs e)
		{
			var stripVi = MainWindow.MainViewModel.Strippers.FirstOrDefault();
			if (stripVi == null) return;

			var size = 0.0;

			if (Keyboard.IsKeyDown(Key.LeftShift))
			{
				// double.Parse reads the typed value in the current culture and throws
				// FormatException on text that is not a number; a cancelled dialog leaves size at
				// 0, which starts the search.
				var sw = new StripWindow();
				sw.ShowDialog();
				if (sw.DialogResult != null)
				{
					if (sw.DialogResult.Value)
					{
						size = size = double.Parse(sw.StripValueTb.Text);
					}
				}
			}

			if (size == 0)
			{
				var startingSection = MainWindow.MainViewModel.ModelStatus.Section;
				Transform3D last1 = null;
				Transform3D last2 = null;
				// Walks aligners from the current section onward; size is not reset between
				// aligners, so each stage continues from the size reached so far.
				foreach (var aligner in stripVi.Tooth1.Aligners.Where(p => p.Key >= startingSection))
				{
					// The walk stops at the first stage whose two transforms equal those of the
					// stage before it.
					if (Equals(last1, stripVi.Tooth1.Aligners[aligner.Key].Transformation) &&
					    Equals(last2, stripVi.Tooth2.Aligners[aligner.Key].Transformation))
					{
						break;
					}

					last1 = stripVi.Tooth1.Aligners[aligner.Key].Transformation;
					last2 = stripVi.Tooth2.Aligners[aligner.Key].Transformation;

					// Up to 11 steps of 0.05 per stage. For example, if StripTeeth returns the
					// size it was given and the teeth stop colliding at 0.15, the last step is
					// undone and size ends at 0.10.
					for (int i = 0; i < 11; i++)
					{
						// The search is capped at 0.5: once reached, one step is taken back and
						// the stage ends.
						if (size >= 0.5)
						{
							size -= 0.05;
							break;
						}

						size += 0.05;
						size = MainWindow.MainViewModel.StripTeeth(stripVi, size, true);
						// The tooth on the right side is always passed first to HaveCollission.
						if (!HaveCollission(
							stripVi.Tooth1.IsRightSideOf(stripVi.Tooth2) ? stripVi.Tooth1 : stripVi.Tooth2,
							stripVi.Tooth1.IsRightSideOf(stripVi.Tooth2) ? stripVi.Tooth2 : stripVi.Tooth1,
							aligner.Key))
						{
							size -= 0.05;
							break;
						}
					}
				}
			}

			// Any result under 0.1, including a search that backed off to 0, becomes 0.05; a value
			// typed in the Shift dialog falls under the same rule.
			if (size < 0.1)
			{
				size = 0.05;
			}

			// The final call passes false, and whatever StripTeeth returns is the size shown,
			// stored on the stripper and then finished.
			size = MainWindow.MainViewModel.StripTeeth(stripVi, size, false);
			MessageBox.Show("Strip Size: " + size);
			stripVi.Size = size;
			FinishStripBn_Click(sender, e);
		}

		/// <summary>
		/// Tests whether the two teeth touch at the given aligner, building a triangulated shape
		/// for each from that aligner's transformation.
		/// </summary>
		private bool HaveCollission(ToothArcadVisual3D tooth1, ToothArcadVisual3D tooth2, int aligner)
		{
			// Contact positions are computed only on first need and kept on the tooth for later
			// calls.
			if (tooth1.ContactPositions == null) tooth1.GetContactPositions();
			if (tooth2.ContactPositions == null) tooth2.GetContactPositions();
			var tooth01 = tooth1.Triangulate(tooth1.Aligners[aligner].Transformation);
			var tooth02 = tooth2.Triangulate(tooth2.Aligners[aligner].Transformation);

			// Each tooth becomes a DigitalRune collision object; the answer comes from
			// CollisionDetection.HaveContact on the pair.
			var co1 = new DigitalRune.Geometry.Collisions.CollisionObject(tooth01);
			var co2 = new DigitalRune.Geometry.Collisions.CollisionObject(tooth02);

			var collisionDetection = new DigitalRune.Geometry.Collisions.CollisionDetection();

			var collisionDomain = new DigitalRune.Geometry.Collisions.CollisionDomain(collisionDetection);
			collisionDomain.CollisionObjects.Add(co1);
			collisionDomain.CollisionObjects.Add(co2);
			var result = collisionDetection.HaveContact(co1, co2);
			return result;
		}

		private void FinishStripBn_Click(object sender, RoutedEventArgs e)
		{
			MainWindow.MainViewModel.FinishStripping();
		}

		/// <summary>
		/// Disposes only the first selected stripper indicator in VsiList; with none selected,
		/// nothing happens.
		/// </summary>
		private void UndoStripBn_Click(object sender, RoutedEventArgs e)
		{
			var stripVi = MainWindow.MainViewModel.VsiList.OfType<StripperIndicatorVsiVisual>().FirstOrDefault(p => p.IsSelected);
			if (stripVi != null)
			{
				stripVi.Dispose();
			}
		}

		/// <summary>
		/// Compares the selected tooth's screen orientation before and after treatment and writes
		/// the angle into the window title.
		/// </summary>
		private void TestBn_Click(object sender, RoutedEventArgs e)
		{
			// Removes at most one visual named testBox; the break ends the loop before the
			// enumeration of Children continues after the change.
			foreach (var modelVisual3D in Viewport.Children.Where(item => AttachedProperties.GetName(item) == "testBox"))
			{
				Viewport.Children.Remove(modelVisual3D);
				break;
			}

			var tooth = MainWindow.ViewPort1.SelectedTooth;
			if (tooth == null) return;
			MainWindow.MainViewModel.MoveTo(0);
			// The tooth's vertex with the highest Y at section 0 is the reference point paired
			// with the tooth centre.
			var pointB = tooth.Geometry.Positions.OrderByDescending(p => p.Y).First();
			// The camera is turned to look along the tooth's axis X direction, with Y up, so both
			// projections are taken from the same view.
			HelixToolkit.Wpf.CameraHelper.ChangeDirection(MainWindow.ViewPort1.Camera, MainWindow.ViewPort1.SelectedTooth.AxisToothVisual.Transform.Transform(new Vector3D(1, 0, 0)), new Vector3D(0, 1, 0), 0, 600, MainWindow.ViewPort1.Viewport, MainWindow.ViewPort1.SelectedTooth.Center);
			var btc1 = Viewport3DHelper.Point3DtoPoint2D(Viewport, tooth.Center);
			var htc1 = Viewport3DHelper.Point3DtoPoint2D(Viewport, pointB);
			var b12h2 = btc1 - htc1;
			// At the planned treatment the reference point is moved by the tooth's final transform
			// before being projected again.
			MainWindow.MainViewModel.MoveTo(ModelSections.PlannedTreatment);
			HelixToolkit.Wpf.CameraHelper.ChangeDirection(MainWindow.ViewPort1.Camera, MainWindow.ViewPort1.SelectedTooth.AxisToothVisual.Transform.Transform(new Vector3D(1, 0, 0)), new Vector3D(0, 1, 0), 0, 600, MainWindow.ViewPort1.Viewport, MainWindow.ViewPort1.SelectedTooth.Center);
			var pointB2 = tooth.GetFinalTransform3D().Transform(pointB);
			var btc2 = Viewport3DHelper.Point3DtoPoint2D(Viewport, tooth.Center);
			var htc2 = Viewport3DHelper.Point3DtoPoint2D(Viewport, pointB2);
			var b12h = btc2 - htc2;
			// Vector.AngleBetween gives signed degrees from the first screen vector to the second;
			// ell1 is placed at the point's projection.
			MainWindow.Title = Vector.AngleBetween(b12h2, b12h).ToString();
			MainWindow.ell1.Margin = new Thickness(htc2.X, htc2.Y, 0, 0);
			var mmm = new MeshBuilder().ToModelVisual3D(Materials.Blue);
			// The added visual is named testBox, so the next click removes it.
			AttachedProperties.SetName(mmm, "testBox");
			Viewport.Children.Add(mmm);
		}


		private void SetAlignerSpeed_Click(object sender, RoutedEventArgs e)
		{
			SetAlignerSpeedMethod(false);
		}

		/// <summary>
		/// With noUI false, the dialog is shown pre-filled from the selected tooth's current
		/// aligner; with true, its fields are copied from the main window boxes and treated as
		/// accepted.
		/// </summary>
		public void SetAlignerSpeedMethod(bool noUI)
		{
			// With no selected tooth, the ?. chains give null and the fields start empty.
			var setAlignerSpeedDialog = new DalreMex.Aligners.SetAlignerSpeed()
			{
				SpeedTb =
					{
						Text =
							MainWindow.ViewPort1.SelectedTooth?.CurrentAligner.MaxSpeed.ToString(
								CultureInfo.InvariantCulture)
					},
				TranslationSpeedTb =
					{
						Text = MainWindow.ViewPort1.SelectedTooth?.CurrentAligner.MaxTranslationSpeed.ToString(
								CultureInfo.InvariantCulture)
					},
				AngulationRotationSpeedTb =
					{
						Text =
							MainWindow.ViewPort1.SelectedTooth?.CurrentAligner.MaxRotationAngulationSpeed.ToString(
								CultureInfo.InvariantCulture)
					},
				TranslationMultiplyerTb =
					{
						Text = MainWindow.ViewPort1.SelectedTooth?.CurrentAligner.TranslationMultiplyer.ToString(CultureInfo.InvariantCulture)
					}
			};
			// Starts as accepted, so the noUI path goes straight to parsing.
			bool? dialogResult = true;
			if (!noUI)
			{
				setAlignerSpeedDialog.SpeedTb.Focus();
				setAlignerSpeedDialog.SpeedTb.SelectAll();

				dialogResult = setAlignerSpeedDialog.ShowDialog();
			}
			else
			{
				setAlignerSpeedDialog.SpeedTb.Text = MainWindow.AlignerCombinedSpeedTextBox.Text;
				setAlignerSpeedDialog.TranslationSpeedTb.Text = MainWindow.TranslationSpeedTextBox.Text;
				setAlignerSpeedDialog.AngulationRotationSpeedTb.Text = MainWindow.RotationSpeedTextBox.Text;
				setAlignerSpeedDialog.TranslationMultiplyerTb.Text = MainWindow.TranslationRatioTextBox.Text;
			}
			if (dialogResult != null && dialogResult.Value)
			{
				double result;
				// All values are parsed with the invariant culture and NumberStyles.Any, so a dot
				// is the decimal separator whatever the user's locale.
				var spany = double.TryParse(setAlignerSpeedDialog.SpeedTb.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out result);
				double result2;
				var spany1 = double.TryParse(setAlignerSpeedDialog.TranslationSpeedTb.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out result2);
				double result3;
				var spany2 = double.TryParse(setAlignerSpeedDialog.AngulationRotationSpeedTb.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out result3);
				double result4;
				var spany3 = double.TryParse(setAlignerSpeedDialog.TranslationMultiplyerTb.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out result4);

				double intrudeMax;
				// The twelve per-direction limits are always read from the main window boxes,
				// whether or not the dialog was shown.
				var intrudeMaxParsed = double.TryParse(MainWindow.MaxIntrude.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out intrudeMax);

				double extrudeMax;
				var extrudeMaxParsed = double.TryParse(MainWindow.MaxExtrude.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out extrudeMax);

				double translationBuccalMax;
				var translationBuccalMaxParsed = double.TryParse(MainWindow.MaxTranslationBuccal.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out translationBuccalMax);

				double translationLingualMax;
				var translationLingualMaxParsed = double.TryParse(MainWindow.MaxTranslationLingual.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out translationLingualMax);

				double translationMesialMax;
				var translationMesialMaxParsed = double.TryParse(MainWindow.MaxTranslationMesial.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out translationMesialMax);

				double translationDistalMax;
				var translationDistalMaxParsed = double.TryParse(MainWindow.MaxTranslationDistal.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out translationDistalMax);

				double rotationMesialMax;
				var rotationMesialMaxParsed = double.TryParse(MainWindow.MaxRotationMesial.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out rotationMesialMax);

				double rotationDistalMax;
				var rotationDistalMaxParsed = double.TryParse(MainWindow.MaxRotationDistal.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out rotationDistalMax);

				double angulationMesialMax;
				var angulationMesialMaxParsed = double.TryParse(MainWindow.MaxAngulationMesial.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out angulationMesialMax);

				double angulationDistalMax;
				var angulationDistalMaxParsed = double.TryParse(MainWindow.MaxAngulationDistal.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out angulationDistalMax);

				double inclinationBuccalMax;
				var inclinationBuccalMaxParsed = double.TryParse(MainWindow.MaxInclinationBucal.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out inclinationBuccalMax);

				double inclinationLingualMax;
				var inclinationLingualMaxParsed = double.TryParse(MainWindow.MaxInclinationLingual.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out inclinationLingualMax);

				// A combined speed above 0.25 overrides the translation and rotation speeds; for
				// example, 0.3 combined and 0.2 translation both become 0.3, while 0.2 combined
				// leaves both as typed.
				if (result > 0.25)
				{
					result2 = result;
					result3 = result;
				}

				// All sixteen values must parse; if any fails, no tooth changes, yet
				// UncheckCheckPoint still runs.
				if (spany && spany1 && spany2 && spany3 && intrudeMaxParsed && extrudeMaxParsed && translationBuccalMaxParsed && translationLingualMaxParsed
					&& translationMesialMaxParsed && translationDistalMaxParsed && rotationMesialMaxParsed && rotationDistalMaxParsed
					&& angulationMesialMaxParsed && angulationDistalMaxParsed && inclinationBuccalMaxParsed && inclinationLingualMaxParsed)
				{
					foreach (var tV in MainWindow.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.IsSelected))
					{
						Aligner aligner = tV.CurrentAligner;
						// On stage 0 the values go to the first setup aligner with a key above 0;
						// First throws when the tooth has none.
						if (aligner.Key == 0)
						{
							aligner = tV.Aligners.Where(p => p.Key > 0 && p.IsSetup).OrderBy(p => p.Key).First();
						}

						aligner.MaxSpeed = result;
						aligner.MaxTranslationSpeed = result2;
						aligner.MaxRotationAngulationSpeed = result3;
						aligner.TranslationMultiplyer = result4;

						aligner.MaximumSpeedData.Intrude = intrudeMax;
						aligner.MaximumSpeedData.Extrude = extrudeMax;
						aligner.MaximumSpeedData.TranslationBuccal = translationBuccalMax;
						aligner.MaximumSpeedData.TranslationLingual = translationLingualMax;
						aligner.MaximumSpeedData.TranslationMesial = translationMesialMax;
						aligner.MaximumSpeedData.TranslationDistal = translationDistalMax;
						aligner.MaximumSpeedData.RotationMesial = rotationMesialMax;
						aligner.MaximumSpeedData.RotationDistal = rotationDistalMax;
						aligner.MaximumSpeedData.AngulationMesial = angulationMesialMax;
						aligner.MaximumSpeedData.AngulationDistal = angulationDistalMax;
						aligner.MaximumSpeedData.InclinationBuccal = inclinationBuccalMax;
						aligner.MaximumSpeedData.InclinationLingual = inclinationLingualMax;

						// The same limits are copied to the tooth's own MaxSpeedData, so the tooth
						// and the aligner hold matching values.
						aligner.MyTooth.MaxSpeedData.Intrude = intrudeMax;
						aligner.MyTooth.MaxSpeedData.Extrude = extrudeMax;
						aligner.MyTooth.MaxSpeedData.TranslationBuccal = translationBuccalMax;
						aligner.MyTooth.MaxSpeedData.TranslationLingual = translationLingualMax;
						aligner.MyTooth.MaxSpeedData.TranslationMesial = translationMesialMax;
						aligner.MyTooth.MaxSpeedData.TranslationDistal = translationDistalMax;
						aligner.MyTooth.MaxSpeedData.RotationMesial = rotationMesialMax;
						aligner.MyTooth.MaxSpeedData.RotationDistal = rotationDistalMax;
						aligner.MyTooth.MaxSpeedData.AngulationMesial = angulationMesialMax;
						aligner.MyTooth.MaxSpeedData.AngulationDistal = angulationDistalMax;
						aligner.MyTooth.MaxSpeedData.InclinationBuccal = inclinationBuccalMax;
						aligner.MyTooth.MaxSpeedData.InclinationLingual = inclinationLingualMax;

						aligner.MaximumSpeedDataApplied = true;
					}

					// After all selected teeth are updated, splitting is redone once; the extra
					// Update runs only when the current section is 0.
					MainWindow.SplitBn_Click(null, null);
					MainWindow.MainViewModel.ProcessTeethSplitting();
					if (MainWindow.MainViewModel.ModelStatus.Section == 0)
					{
						MainWindow.MainViewModel.Update(false);
					}
				}

				// Runs whenever the dialog was accepted, even if parsing failed.
				MainWindow.MainViewModel.UncheckCheckPoint();
			}
		}

		private void SetAttachmentOnBn_OnClick(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// For each selected tooth, copies the next setup aligner's transform into the current
		/// section and redoes splitting and the view model update.
		/// </summary>
		public void SameAsNextBn_Click(object sender, RoutedEventArgs e)
		{
			foreach (var tV in MainWindow.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.IsSelected).ToList())
			{
				var currSection = MainWindow.MainViewModel.ModelStatus.Section;
				var selectedAligner = tV.Aligners[currSection];
				// Aligners after the current one are searched by key for the first setup stage; a
				// tooth with none is skipped.
				var nextAlignerKey = tV.Aligners.Where(p => p.Key > selectedAligner.Key && p.IsSetup).OrderBy(p => p.Key).FirstOrDefault();
				if (nextAlignerKey != null)
				{
					var nextAligner = tV.Aligners[nextAlignerKey].Value;
					// Clone gives the current stage its own copy of the transform.
					tV.Aligners[currSection].Transformation = nextAligner.Transformation.Clone();
					tV.Show();
					tV.AddBox();
					MainWindow.SplitBn_Click(null, null);
					MainWindow.MainViewModel.ProcessTeethSplitting();
					MainWindow.MainViewModel.Update(false);
					tV.AddBox();
					tV.UpdateManipulator();

					// Gum transformations of every base from the current section onward are
					// dropped; the keys are copied with ToList first, so the collection is not
					// enumerated while entries are removed.
					foreach (var baseVisual in MainWindow.MainViewModel.AllVisuals.OfType<BaseArcadVisual3D>())
					{
						foreach (var stageData in baseVisual.GumDataTransformations.Select(p => p.Key).Where(p => p >= currSection).ToList())
						{
							baseVisual.GumDataTransformations.Remove(stageData);
						}
					}
				}
			}
		}
		/// <summary>
		/// Copies the closest earlier setup aligner's transform into the current section for each
		/// selected tooth and clears that stage's sequence data and objectives.
		/// </summary>
		public void SameAsPreviousBn_OnClick(object sender, RoutedEventArgs e)
		{
			if (MainWindow.ViewPort1.SelectedTooth == null)
			{
				return;
			}
			bool hasChanged = false;
			// On section 0 the selected teeth are also moved back to section 0 after the copy, and
			// their axis, box and manipulator are refreshed.
			if (MainWindow.MainViewModel.ModelStatus.Section == 0)
			{
				hasChanged = true;
			}
			foreach (var tV in MainWindow.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().ToList().Where(p => p.IsSelected))
			{
				var selectedAligner = tV.Aligners[MainWindow.MainViewModel.ModelStatus.Section];
				// The nearest earlier setup aligner by key; a tooth with none is skipped.
				var prevAligner = tV.Aligners.Where(p => p.Key < selectedAligner.Key && p.IsSetup).OrderByDescending(p => p.Key).FirstOrDefault();
				if (prevAligner != null)
				{
					var nextAligner = tV.Aligners[prevAligner].Value;
					tV.Aligners[MainWindow.MainViewModel.ModelStatus.Section].Transformation = nextAligner.Transformation.Clone();
					tV.Aligners[MainWindow.MainViewModel.ModelStatus.Section].SequenceData = null;
					tV.Aligners[MainWindow.MainViewModel.ModelStatus.Section].Objectives.Clear();
					// Aligners strictly between the source and the current stage lose their
					// objective; with source 2 and current 5, stages 3 and 4 are cleared.
					foreach (var aligner in tV.Aligners.Where(p => p.Key > prevAligner.Key && p.Key < selectedAligner.Key))
					{
						aligner.Objective = null;
					}
					tV.Show();
					tV.AddBox();
					MainWindow.SplitBn_Click(null, null);
					MainWindow.MainViewModel.ProcessTeethSplitting();
					tV.AxisToothVisual.UpdateTransform();
					tV.AddBox(false);
					tV.UpdateManipulator();
					tV.UpdateTableOfMovements();
				}
			}

			if (hasChanged)
			{
				foreach (var tV in MainWindow.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.IsSelected))
				{
					MainWindow.MainViewModel.MoveToothAndSectionTo(tV, 0, false);
					tV.AxisToothVisual.UpdateTransform();
					tV.AddBox(false);
					tV.UpdateManipulator();
				}
			}

			// The view model update and the checkpoint reset run on every call that gets past the
			// selected-tooth check, even if no tooth changed.
			MainWindow.MainViewModel.Update(false);
			MainWindow.MainViewModel.UncheckCheckPoint();
		}
	}
}
