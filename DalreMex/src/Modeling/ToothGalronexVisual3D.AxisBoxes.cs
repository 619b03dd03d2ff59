/*
 * Builds the axis box around a tooth and the bracket measurements drawn on it. AddBox is the entry
 * point. It computes the box and creates or refreshes AxisVisualBox. It can then reposition the
 * bracket at section 0 before going back to the original section, and it finishes by redrawing the
 * measurement overlays as children of AxisVisualBox. GetBracketHeight and GetBracketMesialDistal
 * express the bracket base center in box-local coordinates, rounded to 0.1, and both the overlays
 * and the Specified* properties depend on them. CalculateSpeed steps through aligner sections to
 * recompute speeds, then returns to the section it started on and repaints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FontAwesome.WPF;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using DigitalRune.Collections;
using Microsoft.WindowsAzure.Storage.Blob;
using GarroLix;
using Galronex.Shared.Enums;
using DalreMex.Aligners;
using DalreMex.Communication;
using DalreMex.Ribbon;
using DalreMex.Ribbon.Command;
using DalreMex.Subdivisions;
using GarroTor;
using GarroLix.Shared.Interfaces;
using GarroLix.Tools;
using TorviLio;
using HelixToolkit.Wpf;
using Ionic.Zip;
using Microsoft.WindowsAzure;
using TorviLio.UserControls;
using DalreMex.Extensions;
using Colors = System.Windows.Media.Colors;
using Point3D = System.Windows.Media.Media3D.Point3D;
using DalreMex.Modeling.AxisFunctions;
using DalreMex.Aligners.UserControls;
using Microsoft.WindowsAzure.Storage.Auth;
using System.Security.Cryptography;
using GarroLix.Model.Utils.Interfaces;
using TorviLio.LogsViewer;
using DalreMex.Ribbon.Command.Measurements;
using Newtonsoft.Json.Bson;
    
namespace DalreMex.Modeling
{
	public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable 
		{
			/// <summary>
			/// Draws the red wireframe box from CalculateBox, with edges 0.2 thick. Then, when
			/// adjustBracket or centerBracket is set and a bracket exists, it places the bracket
			/// relative to that box. Afterwards it refreshes SpecifiedBracketHeight and
			/// SpecifiedBracketMesialDistal from the bracket's actual position, unless
			/// fixRotationAndAngulation or indicatedPosition asks to keep them, and finally redraws
			/// the overlays.
			/// </summary>
			public void AddBox(bool fixRotationAndAngulation = false, bool centerBracket = false,
				bool adjustBracket = false, bool indicatedPosition = false, bool transformed = false, bool front = true,
				bool recalculate = false)
			{
				// Without an axis tooth there is no frame to build the box in, so nothing is drawn
				// or changed.
				if (AxisToothVisual == null) return;
				// The axis transform is cloned into OriginalTransform3D, so the box is built in
				// local axis coordinates and placed in the scene through that transform.
				Transform3D transform = GetAxisTransform3D();

				MeshBuilder meshBuilder = new MeshBuilder();
				var box = CalculateBox(null, front, true);
				UpdateStatus();
				meshBuilder.AddBoundingBox(box, 0.2);
				var finalModel = meshBuilder.ToModelVisual3D(Materials.Red);
				// An existing box visual is reused: its content and transform are replaced and it
				// is shown again, so repeated calls do not add more box visuals to the scene.
				if (AxisVisualBox != null)
				{
					AxisVisualBox.BoxVisual = finalModel;
					AxisVisualBox.Content = finalModel.Content;
					AxisVisualBox.OriginalTransform3D = transform.Clone();
					AxisVisualBox.Transform = AxisVisualBox.GetFinalTransform3D();
					AxisVisualBox.Show();
					AxisVisualBox.UpdateBox();
				}
				else
				{
					AxisVisualBox = null;
					// create new TheModel
					var modelBuilder = new TheModelBuilder("ToothBox", ParentTheModel.Arch, ModelTypes.ToothBox);
					// create new AxisGalronexVisual
					AxisVisualBox = new ToothBoxGalronexVisual(0, modelBuilder.TheModel, this.GalronexViewPort, finalModel.Content, this, box, finalModel) { OriginalTransform3D = transform.Clone() };
					// A first call wraps the box in a new ToothBox model and registers it with the
					// main view model, which puts it in the scene.
					this.MainViewModel.AddGalronexVisual(modelBuilder.AddVisualGetFinalTheModel(AxisVisualBox));
				}

				// The current section is remembered so the model can return to it after the
				// bracket has been moved at section 0.
				var section = MainViewModel.ModelStatus.Section;
				if (MyBracket != null && (adjustBracket || centerBracket))
				{
					if (section != 0)
					{
						MainViewModel.MoveTo(0);
					}

					// World-space midpoint of the occlusal edge, between the distal and mesial
					// occlusal corners.
					var bracketMidPoint = AxisVisualBox.GetFinalTransform3D().Transform(AxisVisualBox.ToothBox.DistalOcclussal)
						.GetMidPoint3D(AxisVisualBox.GetFinalTransform3D().Transform(AxisVisualBox.ToothBox.MesialOcclussal));
					var bracketHeightMidPoint = AxisVisualBox.GetFinalTransform3D().Transform(AxisVisualBox.ToothBox.DistalGingival)
						.GetMidPoint3D(AxisVisualBox.GetFinalTransform3D().Transform(AxisVisualBox.ToothBox.MesialGingival));


					// midPoint is the center of the box face. exactDistance is half the
					// occlusal-to-gingival span, so a 9.0 span gives 4.5, and exactDistancePt1 is
					// the distance from the occlusal midpoint to the distal occlusal corner.
					var midPoint = bracketMidPoint.GetMidPoint3D(bracketHeightMidPoint);
					var exactDistance = bracketMidPoint.DistanceTo(midPoint);
					var exactDistancePt1 = bracketMidPoint.DistanceTo(AxisVisualBox.GetFinalTransform3D().Transform(AxisVisualBox.ToothBox.DistalOcclussal));

					// With centerBracket, both targets are overwritten with the centered values.
					// Otherwise they are only filled when still null, from the bracket's current
					// position.
					if (SpecifiedBracketHeight == null || centerBracket)
						SpecifiedBracketHeight = centerBracket ? Math.Round(exactDistance, 1) : GetBracketHeight();

					if (SpecifiedBracketMesialDistal == null || centerBracket)
						SpecifiedBracketMesialDistal = centerBracket
							? Math.Round(exactDistancePt1, 1)
							: GetBracketMesialDistal();

					if (SpecifiedBracketHeight != null)
					{
						// Converts the height target into a world point above the occlusal center.
						// The next block replaces it with a point that also applies the
						// mesial-distal target.
						midPoint = AxisVisualBox.GetFinalTransform3D().Transform(new Point3D(AxisVisualBox.ToothBox.CenterOcclussal.X, AxisVisualBox.ToothBox.CenterOcclussal.Y + (SpecifiedBracketHeight.Value), AxisVisualBox.ToothBox.CenterOcclussal.Z));
					}

					if (SpecifiedBracketMesialDistal != null)
					{
						// Box-local target point: X of the occlusal center, Y raised by the
						// height, and Z moved from the distal occlusal corner by the mesial-distal
						// offset. For example, a height of 4.5 and an offset of 3.8 give
						// (CenterOcclussal.X, CenterOcclussal.Y+4.5, DistalOcclussal.Z+3.8) before
						// the world transform.
						midPoint = AxisVisualBox.GetFinalTransform3D().Transform(new Point3D(AxisVisualBox.ToothBox.CenterOcclussal.X, AxisVisualBox.ToothBox.CenterOcclussal.Y + (SpecifiedBracketHeight.Value), AxisVisualBox.ToothBox.DistalOcclussal.Z + SpecifiedBracketMesialDistal.Value));
					}

					// Rotation and centering run twice, so the second pass starts from a bracket
					// already at midPoint. The final CenterBracket puts the bracket back on
					// midPoint after the last rotation.
					if (fixRotationAndAngulation || centerBracket)
					{
						RotateBracketAngulation();
						RotateBracketRotation();
					}

					CenterBracket(midPoint);
					if (fixRotationAndAngulation || centerBracket)
					{
						RotateBracketAngulation();
						RotateBracketRotation();
					}
					CenterBracket(midPoint);

					// Returns to the section the user was on, but only if the model was moved away
					// from it.
					if (section != 0)
					{
						MainViewModel.MoveTo(section);
					}
				}

				// The stored targets are re-read from where the bracket actually ended up, so
				// later redraws match its real position.
				if (!fixRotationAndAngulation && !indicatedPosition)
				{
					SpecifiedBracketHeight = GetBracketHeight();
					SpecifiedBracketMesialDistal = GetBracketMesialDistal();
				}

				if (MyBracket != null)
				{
					// The overlays need bracket measurements, so only the red box is drawn when
					// there is no bracket.
					DrawAxisBoxArrows();
					DrawBracketHeightBox();
					DrawBracketMesialDistalBox();
				}

				AxisVisualBox.OnBoxUpdated();
			}

			public void CalculateSpeed()
			{
				// Speeds are only computed in aligner mode.
				if (!MainWindow.Aligner) return;
				// IsChecked is nullable, so an indeterminate checkbox also takes the override
				// branch below.
				if (MainWindow.ReviseSetupControl.OverrideAfterAlignersCb.IsChecked == false)
				{
					var previousSection = MainWindow.MainViewModel.ModelStatus.Section;
					foreach (var aligner in Aligners.Keys.Where(p => p >= MainWindow.MainViewModel.ModelStatus.Section))
					{
						// The model is moved to each aligner's section, so MovementsCalculator
						// works on that section's state.
						if (MainWindow.MainViewModel.ModelStatus.Section != aligner) MainViewModel.MoveTo(aligner);
						Aligners[aligner].Speed = MovementsCalculator.CalculateSpeed();
					}

					if (MainWindow.MainViewModel.ModelStatus.Section != previousSection) MainViewModel.MoveTo(previousSection);
				}
				else
				{
					CurrentAligner.Speed = MovementsCalculator.CalculateSpeed();
					// The last aligner is taken as the highest slider tick, cast to int.
					int lastAligner = (int)MainWindow.SectionsSlider.Ticks.Max();
					// Aligners strictly between the current section and the last tick get zero
					// speed and a copy of the current transformation, so the tooth holds its
					// current pose until the last aligner.
					foreach (var aligner in Aligners.Keys.Where(p => p > MainWindow.MainViewModel.ModelStatus.Section && p < lastAligner))
					{
						Aligners[aligner].Speed = 0;
						Aligners[aligner].Transformation = CurrentAligner.Transformation.Clone();
					}
					{
						var previousSection = MainWindow.MainViewModel.ModelStatus.Section;
						if (MainWindow.MainViewModel.ModelStatus.Section != lastAligner) MainViewModel.MoveTo(lastAligner);
						// The last aligner's speed is computed at its own section, then the
						// previous section is restored.
						Aligners[lastAligner].Speed = MovementsCalculator.CalculateSpeed();
						if (MainWindow.MainViewModel.ModelStatus.Section != previousSection) MainViewModel.MoveTo(previousSection);
					}
				}

				Paint();
			}

			/// <summary>
			/// Target bracket height in the box's local Y, measured from the occlusal midpoint and
			/// shown in mm. It is null until set, and values set in this file are rounded to 0.1.
			/// </summary>
			public double? SpecifiedBracketHeight { get; set; }

			/// <summary>
			/// Target offset in the box's local Z from the distal occlusal corner. It is null until
			/// set and rounded to 0.1 when set here.
			/// </summary>
			public double? SpecifiedBracketMesialDistal { get; set; }

			/// <summary>
			/// Draws a thin translucent red slab, 0.05 thick, just above the bracket height across
			/// the occlusal face. It also adds two labels: the occlusal-to-bracket distance and the
			/// bracket-to-gingival remainder. If there is no bracket height it draws nothing.
			/// </summary>
			public void DrawBracketHeightBox()
			{
				if (AxisVisualBox != null)
				{
					MeshBuilder meshBuilder = new MeshBuilder();
					var height = GetBracketHeight();
					if (height == null) return;
					var box = new Rect3D(AxisVisualBox.ToothBox.DistalOcclussal.X,
						AxisVisualBox.ToothBox.DistalOcclussal.Y + height.Value + 0.025,
						AxisVisualBox.ToothBox.DistalOcclussal.Z,
						AxisVisualBox.ToothBox.DistalOcclussal.DistanceTo(AxisVisualBox.ToothBox.BackDistalOcclussal), 0.05,
						AxisVisualBox.ToothBox.DistalOcclussal.DistanceTo(AxisVisualBox.ToothBox.MesialOcclussal));
					// For LowerLeft the slab starts at the back distal occlusal corner and takes
					// its sizes from the back corners.
					if (ToothQuadrant == Quadrant.LowerLeft)
					{
						box = new Rect3D(AxisVisualBox.ToothBox.BackDistalOcclussal.X,
							AxisVisualBox.ToothBox.BackDistalOcclussal.Y + height.Value + 0.025,
							AxisVisualBox.ToothBox.BackDistalOcclussal.Z,
							AxisVisualBox.ToothBox.BackDistalOcclussal.DistanceTo(AxisVisualBox.ToothBox.DistalOcclussal), 0.05,
							AxisVisualBox.ToothBox.BackDistalOcclussal.DistanceTo(AxisVisualBox.ToothBox.BackMesialOcclussal));
					}
					meshBuilder.AddBox(box);
					var material = new MaterialGroup();
					material.Children.Add(new DiffuseMaterial(new SolidColorBrush(Colors.Red)));
					MaterialHelper.ChangeOpacity(material, 0.6);

					AxisVisualBox.Children.Add(meshBuilder.ToModelVisual3D(material));
					// Remainder below the bracket: a mesial occlusal-to-gingival length of 9.0
					// with a height of 4.2 gives 4.8.
					var distance = AxisVisualBox.ToothBox.MesialOcclussal.DistanceTo(AxisVisualBox.ToothBox.MesialGingival) - height.Value;

					var text3DDistal = new BillboardTextVisual3D();
					text3DDistal.Material = Materials.White;
					text3DDistal.FontFamily = new FontFamily("Comic Sans MS");
					text3DDistal.Text = height.Value.ToString("F1") + " mm";
					text3DDistal.Foreground = new SolidColorBrush(Colors.Black);
					// Both labels use one background when the two parts differ by at most 0.1 mm,
					// meaning the bracket is centered in height, and another background otherwise.
					text3DDistal.Background = new SolidColorBrush(Math.Abs(height.Value - distance) <= 0.1
						? Color.FromArgb(180, 239, 228, 176)
						: Color.FromArgb(180, 179, 249, 166));
					text3DDistal.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 49, 54, 46));
					text3DDistal.DepthOffset = 0.001;
					// The label sits 1.4 units along -X from the mesial occlusal corner, halfway
					// up the occlusal part. The second label sits halfway along the gingival part.
					text3DDistal.Position = new Point3D(AxisVisualBox.ToothBox.MesialOcclussal.X - 1.4,
						AxisVisualBox.ToothBox.MesialOcclussal.Y + height.Value / 2,
						AxisVisualBox.ToothBox.MesialOcclussal.Z);
					AttachedProperties.SetName(text3DDistal, "bracketHeightText");
					AxisVisualBox.Children.Add(text3DDistal);


					var text3DMesial = new BillboardTextVisual3D();
					text3DMesial.Material = Materials.White;
					text3DMesial.FontFamily = new FontFamily("Comic Sans MS");
					text3DMesial.Text = distance.ToString("F1") + " mm";
					text3DMesial.Foreground = new SolidColorBrush(Colors.Black);
					text3DMesial.Background = new SolidColorBrush(Math.Abs(height.Value - distance) <= 0.1
						? Color.FromArgb(180, 239, 228, 176)
						: Color.FromArgb(180, 179, 249, 166));
					text3DMesial.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 49, 54, 46));
					text3DMesial.DepthOffset = 0.001;
					text3DMesial.Position = new Point3D(AxisVisualBox.ToothBox.MesialOcclussal.X - 1.4,
						AxisVisualBox.ToothBox.MesialOcclussal.Y + (height.Value + distance / 2),
						AxisVisualBox.ToothBox.MesialOcclussal.Z);
					AttachedProperties.SetName(text3DMesial, "bracketHeightText2");
					AxisVisualBox.Children.Add(text3DMesial);
				}
			}

			/// <summary>
			/// Mirrors DrawBracketHeightBox along the distal-to-mesial axis. A translucent black
			/// slab, 0.05 thick in Z, marks the bracket's mesial-distal position, and two labels
			/// split the occlusal width. If there is no offset it draws nothing.
			/// </summary>
			public void DrawBracketMesialDistalBox()
			{
				if (AxisVisualBox != null)
				{
					var distPoint = GetBracketMesialDistal();
					if (distPoint == null) return;
					MeshBuilder meshBuilder = new MeshBuilder();
					var box = new Rect3D(AxisVisualBox.ToothBox.CenterOcclussal.X,
						AxisVisualBox.ToothBox.DistalOcclussal.Y,
						AxisVisualBox.ToothBox.DistalOcclussal.Z + distPoint.Value,
						AxisVisualBox.ToothBox.DistalOcclussal.DistanceTo(AxisVisualBox.ToothBox.BackDistalOcclussal),
						AxisVisualBox.ToothBox.DistalOcclussal.DistanceTo(AxisVisualBox.ToothBox.DistalGingival), 0.05);
					// For LowerLeft the slab is anchored on the back corners instead.
					if (ToothQuadrant == Quadrant.LowerLeft)
					{
						box = new Rect3D(AxisVisualBox.ToothBox.BackCenterOcclussal.X,
							AxisVisualBox.ToothBox.BackDistalOcclussal.Y,
							AxisVisualBox.ToothBox.BackDistalOcclussal.Z + distPoint.Value,
							AxisVisualBox.ToothBox.BackDistalOcclussal.DistanceTo(AxisVisualBox.ToothBox.DistalOcclussal),
							AxisVisualBox.ToothBox.BackDistalOcclussal.DistanceTo(AxisVisualBox.ToothBox.BackDistalGingival), 0.05);
					}
					meshBuilder.AddBox(box);
					var material = new MaterialGroup();
					material.Children.Add(new DiffuseMaterial(new SolidColorBrush(Colors.Black)));
					MaterialHelper.ChangeOpacity(material, 0.6);

					AxisVisualBox.Children.Add(meshBuilder.ToModelVisual3D(material));
					// Remaining width on the mesial side: a width of 8.0 with an offset of 3.6
					// gives 4.4.
					var distance = AxisVisualBox.ToothBox.DistalOcclussal.DistanceTo(AxisVisualBox.ToothBox.MesialOcclussal) - distPoint.Value;

					var text3DDistal = new BillboardTextVisual3D();
					text3DDistal.Material = Materials.White;
					text3DDistal.FontFamily = new FontFamily("Comic Sans MS");
					text3DDistal.Text = distPoint.Value.ToString("F1") + " mm";
					text3DDistal.Foreground = new SolidColorBrush(Colors.Black);
					text3DDistal.Background = new SolidColorBrush(Math.Abs(distPoint.Value - distance) <= 0.1
						? Color.FromArgb(180, 239, 228, 176)
						: Color.FromArgb(180, 179, 249, 166));
					text3DDistal.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 49, 54, 46));
					text3DDistal.DepthOffset = 0.001;
					// Labels sit 1 unit along -X from the distal occlusal corner, each at the
					// middle of its part along Z.
					text3DDistal.Position = new Point3D(AxisVisualBox.ToothBox.DistalOcclussal.X - 1,
						AxisVisualBox.ToothBox.DistalOcclussal.Y,
						AxisVisualBox.ToothBox.DistalOcclussal.Z + distPoint.Value / 2);
					AttachedProperties.SetName(text3DDistal, "bracketMesialDistalText");
					AxisVisualBox.Children.Add(text3DDistal);


					var text3DMesial = new BillboardTextVisual3D();
					text3DMesial.Material = Materials.White;
					text3DMesial.FontFamily = new FontFamily("Comic Sans MS");
					text3DMesial.Text = distance.ToString("F1") + " mm";
					text3DMesial.Foreground = new SolidColorBrush(Colors.Black);
					text3DMesial.Background = new SolidColorBrush(Math.Abs(distPoint.Value - distance) <= 0.1
						? Color.FromArgb(180, 239, 228, 176)
						: Color.FromArgb(180, 179, 249, 166));
					text3DMesial.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 49, 54, 46));
					text3DMesial.DepthOffset = 0.001;
					text3DMesial.Position = new Point3D(AxisVisualBox.ToothBox.DistalOcclussal.X - 1,
						AxisVisualBox.ToothBox.DistalOcclussal.Y,
						AxisVisualBox.ToothBox.DistalOcclussal.Z + (distPoint.Value + distance / 2));
					AttachedProperties.SetName(text3DMesial, "bracketMesialDistalText2");
					AxisVisualBox.Children.Add(text3DMesial);

				}
			}

			/// <summary>
			/// Adds four measurement arrows, two occlusal-pointing arrows and gold tubes along the
			/// box edges. Both bracket measurements must be available, otherwise it draws nothing.
			/// </summary>
			public void DrawAxisBoxArrows()
			{
				if (AxisVisualBox != null)
				{
					MeshBuilder meshBuilder = new MeshBuilder();
					var height = GetBracketHeight();
					var dist = GetBracketMesialDistal();
					if (height == null || dist == null)
					{
						return;
					}
					// Each side gets a pair of arrows split at the bracket-height level: occlusal
					// corner to that level, then that level to the gingival corner. The final flag
					// is false for the distal pair and true for the mesial pair.
					var heightLine = new BracketMeasurementArrow(this.GalronexViewPort, AxisVisualBox.ToothBox.DistalOcclussal,
						new Point3D(AxisVisualBox.ToothBox.DistalOcclussal.X,
							AxisVisualBox.ToothBox.DistalOcclussal.Y + height.Value + 0.025,
							AxisVisualBox.ToothBox.DistalOcclussal.Z), Direction.Up, dist.Value, true, false);

					var heightLine2 = new BracketMeasurementArrow(this.GalronexViewPort,
						new Point3D(AxisVisualBox.ToothBox.DistalOcclussal.X,
							AxisVisualBox.ToothBox.DistalOcclussal.Y + height.Value + 0.025,
							AxisVisualBox.ToothBox.DistalOcclussal.Z), AxisVisualBox.ToothBox.DistalGingival, Direction.Up,
						dist.Value, true, false);

					var heightLine3 = new BracketMeasurementArrow(this.GalronexViewPort, AxisVisualBox.ToothBox.MesialOcclussal,
						new Point3D(AxisVisualBox.ToothBox.MesialOcclussal.X,
							AxisVisualBox.ToothBox.MesialOcclussal.Y + height.Value + 0.025,
							AxisVisualBox.ToothBox.MesialOcclussal.Z), Direction.Up, dist.Value, true, true);

					var heightLine4 = new BracketMeasurementArrow(this.GalronexViewPort,
						new Point3D(AxisVisualBox.ToothBox.MesialOcclussal.X,
							AxisVisualBox.ToothBox.MesialOcclussal.Y + height.Value + 0.025,
							AxisVisualBox.ToothBox.MesialOcclussal.Z), AxisVisualBox.ToothBox.MesialGingival, Direction.Up, dist.Value,
						true, true);

					// The arrows in each pair are subscribed to each other's BarUpdated, so an
					// update on either one runs the partner's handler.
					heightLine2.BarUpdated += heightLine.distalBracketHeightArrow_BarUpdated;
					heightLine.BarUpdated += heightLine2.distalBracketHeightArrow_BarUpdated;
					heightLine4.BarUpdated += heightLine3.distalBracketHeightArrow_BarUpdated;
					heightLine3.BarUpdated += heightLine4.distalBracketHeightArrow_BarUpdated;

					AxisVisualBox.Children.Add(heightLine);
					AxisVisualBox.Children.Add(heightLine2);
					AxisVisualBox.Children.Add(heightLine3);
					AxisVisualBox.Children.Add(heightLine4);

					// add arrow
					meshBuilder.AddArrow(AxisVisualBox.ToothBox.DistalOcclussal,
						new Point3D(AxisVisualBox.ToothBox.MesialOcclussal.X, AxisVisualBox.ToothBox.DistalOcclussal.Y,
							AxisVisualBox.ToothBox.DistalOcclussal.Z + dist.Value + 0.025), 0.2, 3, 18);
					// Both arrows end at one point at the bracket's mesial-distal position, 0.025
					// past the offset, on the distal occlusal Y level.
					meshBuilder.AddArrow(AxisVisualBox.ToothBox.MesialOcclussal,
						new Point3D(AxisVisualBox.ToothBox.MesialOcclussal.X, AxisVisualBox.ToothBox.DistalOcclussal.Y,
							AxisVisualBox.ToothBox.DistalOcclussal.Z + dist.Value + 0.025), 0.2, 3, 18);
					// Tubes trace the gingival edge and the back edges of the box, drawn with the
					// same 0.2 thickness and 18 segments.
					List<Point3D> houseLines = new List<Point3D>()
					{
						AxisVisualBox.ToothBox.DistalGingival, AxisVisualBox.ToothBox.MesialGingival
					};
					meshBuilder.AddTube(houseLines, 0.2, 18, false);
					// add lines


					houseLines = new List<Point3D>()
					{
						AxisVisualBox.ToothBox.BackMesialGingival,
						AxisVisualBox.ToothBox.BackDistalGingival
					};
					meshBuilder.AddTube(houseLines, 0.2, 18, false);
					houseLines = new List<Point3D>()
					{
						AxisVisualBox.ToothBox.MesialGingival,
						AxisVisualBox.ToothBox.BackMesialGingival
					};
					meshBuilder.AddTube(houseLines, 0.2, 18, false);
					houseLines = new List<Point3D>()
					{
						AxisVisualBox.ToothBox.DistalGingival,
						AxisVisualBox.ToothBox.BackDistalGingival
					};
					meshBuilder.AddTube(houseLines, 0.2, 18, false);

					houseLines = new List<Point3D>()
					{
						AxisVisualBox.ToothBox.MesialOcclussal,
						AxisVisualBox.ToothBox.BackMesialOcclussal,
					};
					meshBuilder.AddTube(houseLines, 0.2, 18, false);
					houseLines = new List<Point3D>()
					{
						AxisVisualBox.ToothBox.BackDistalOcclussal,
						AxisVisualBox.ToothBox.BackMesialOcclussal
					};
					meshBuilder.AddTube(houseLines, 0.2, 18, false);

					houseLines = new List<Point3D>()
					{
						AxisVisualBox.ToothBox.DistalOcclussal,
						AxisVisualBox.ToothBox.BackDistalOcclussal
					};
					meshBuilder.AddTube(houseLines, 0.2, 18, false);
					houseLines = new List<Point3D>()
					{
						AxisVisualBox.ToothBox.BackDistalOcclussal,
						AxisVisualBox.ToothBox.BackDistalGingival
					};
					meshBuilder.AddTube(houseLines, 0.2, 18, false);

					houseLines = new List<Point3D>()
					{
						AxisVisualBox.ToothBox.BackMesialOcclussal,
						AxisVisualBox.ToothBox.BackMesialGingival
					};
					meshBuilder.AddTube(houseLines, 0.2, 18, false);
					// Clearing Content removes the red wireframe set by AddBox, leaving the gold
					// outline and the overlays as children.
					AxisVisualBox.Content = null;
					AxisVisualBox.Children.Add(meshBuilder.ToModelVisual3D(Materials.Gold));
					AxisVisualBox.Paint();
				}
			}

			/// <summary>
			/// Maps the bracket base center through the bracket's section-0 transform, then through
			/// the inverse axis transform, into box-local coordinates. It returns the Y difference
			/// from the occlusal midpoint, rounded to 0.1: a local Y of 4.37 over a midpoint at 0
			/// gives 4.4. It returns null without a bracket, a box or bracket points.
			/// </summary>
			public double? GetBracketHeight()
			{
				if (MyBracket == null || AxisVisualBox == null || MyBracket.BracketPoints == null) return null;
				var midPointBracket = GetAxisTransform3D().Inverse.Transform(MyBracket.SimulatedPreTreatmenTransform3D(0).Transform(MyBracket.BracketPoints.BasePointCenter));

				var midPoint = AxisVisualBox.ToothBox.DistalOcclussal.GetMidPoint3D(AxisVisualBox.ToothBox.MesialOcclussal);
				return Math.Round(midPointBracket.Y - midPoint.Y, 1);
			}

			/// <summary>
			/// Uses the same box-local bracket center as GetBracketHeight, but returns its Z offset
			/// from the distal occlusal corner, rounded to 0.1. A Z of 1.26 with the corner at -2.5
			/// gives 3.8.
			/// </summary>
			public double? GetBracketMesialDistal()
			{
				if (MyBracket == null || AxisVisualBox == null || MyBracket.BracketPoints == null) return null;
				var midPointBracket = GetAxisTransform3D().Inverse.Transform(MyBracket.SimulatedPreTreatmenTransform3D(0).Transform(MyBracket.BracketPoints.BasePointCenter));
				var start = AxisVisualBox.ToothBox.DistalOcclussal;
				return Math.Round(midPointBracket.Z - start.Z, 1);
			}
   }
}
