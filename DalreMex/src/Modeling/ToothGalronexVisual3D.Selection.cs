/*
 * Reacts to a tooth being selected or deselected in the 3D viewport and refreshes the
 * tooth-specific panels of the main window. The selection handler runs the base handling first.
 * Then, depending on modes read from the viewport, main window and view model, it renumbers teeth,
 * flips bracket quadrants, sets the tooth axis, records orientation points or inserts trim-line
 * points placed from the nearest aligner vertex and a tilted surface normal. The table helpers
 * read this tooth's aligners and the current section from the view model's model status, and write
 * rows and visibility straight into main window controls. The attachment option panel keeps its
 * last state in the expander's Tag, so an unchanged selection is not rebuilt.
 */
using GarroTor.Azure;
using GarroTor.Gcode;
using GarroTor.Portals;
using DalreMex.Aligners;
using DalreMex.Controls;
using DalreMex.Extensions;
using DalreMex.Modifications;
using DalreMex.Tools;
using GarroLix.Modeling;
using GarroLix.Tools;
using DigitalRune.Mathematics.Algebra;
using DigitalRune.Mathematics.Status;
using g3;
using HelixToolkit.Wpf;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        /// <summary>
        /// Runs for every visual when a selection happens, so each block tests IsSelected itself.
        /// The blocks are independent and several can run on one click, for example numbering and
        /// axis mode together. The trim-line block also requires that this visual is the one
        /// actually hit (e.SelectedVisual).
        /// </summary>
        public override void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            // The base handler goes first because everything below reads IsSelected, which the
            // checks here expect to be up to date for this click.
            base.GalronexViewPort_VisualSelected(sender, e);

            // Symmetry display is refreshed whether the tooth became selected or deselected.
            this.ShowSymetry();

            if (this.IsSelected)
            {
                this.Show3Views();
                this.UpdateTableOfMovements();
                this.UpdateBarTableOfMovementsSelectedStatus();
                this.UpdateObjectivesTable();
                // The objectives border is shown only when exactly one tooth is selected, the user
                // id is not the single excluded account and the user is not a Doctor on either
                // listed portal. It is collapsed when the selection is not single or the account
                // is excluded. In the portal-and-Doctor case its visibility is left as it was.
                if (this.GalronexViewPort.SelectedTeeth.Count == 1 && App.UserId != "doctor@clinic.example")
                {
                    if ((!App.Portal.Contains("evdano") || App.UserRole != "Doctor") && (!App.Portal.Contains("weltera") || App.UserRole != "Doctor"))
                    {
                        this.MainWindow.ToothObjectivesTableBorder.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    this.MainWindow.ToothObjectivesTableBorder.Visibility = Visibility.Collapsed;
                }

                // Attachment suggestions are only computed in edit mode with the suggestions
                // checkbox on. expand:true is passed, but ProcessAttachmentOptions does not read
                // it.
                if (this.IsSelected && this.MainWindow.showSuggestions.IsChecked == true && this.MainWindow.edit_mode)
                {
                    this.ProcessAttachmentOptions(expand:true);
                }
                // The three readouts show the current aligner's Rotate, CrownTip and TorqueUp to
                // two decimals, so 3.456 displays as "Rotation: 3.46°".
                if(CurrentAligner!=null)
                {
                    this.MainWindow.SelectedToothRotationTb.Text = "Rotation: " + CurrentAligner.Rotate.ToString("0.00") + "°";
                    this.MainWindow.SelectedToothAngulationTb.Text = "Angulation: " + CurrentAligner.CrownTip.ToString("0.00") + "°";
                    this.MainWindow.SelectedToothTorqqueTb.Text = "Torque: " + CurrentAligner.TorqueUp.ToString("0.00") + "°";
                }

                this.MainWindow.MainViewModel.UpdateToothSpeedUI();
            }
            // Numbering mode without left Shift gives this tooth the view model's current id,
            // looks up its ADA index in ADATeethNumering and advances the view model to the next
            // id. Clicking teeth in order therefore numbers them in sequence. An id missing from
            // ADATeethNumering makes the dictionary lookup throw.
            if (this.IsSelected && this.GalronexViewPort.ToothNumberingMode.IsChecked && !Keyboard.IsKeyDown(Key.LeftShift))
            {
                this.ToothId = this.MainViewModel.CurrentToothID;
                this.ToothIdIndex = this.MainViewModel.CurrentToothIdIndex;
                this.ADAToothIdIndex = ADATeethNumering[this.ToothId];
                this.MainViewModel.CurrentToothIdNext();
                this.MainViewModel.DownloadingStatus = this.ToothId;
                this.MainViewModel.OnApplicationStatusChanged();
            }
            else if (this.IsSelected && this.GalronexViewPort.ToothNumberingMode.IsChecked && Keyboard.IsKeyDown(Key.LeftShift))
            {

                // With left Shift held, the forced bracket quadrant toggles. When unset it is
                // first seeded with the tooth's own quadrant and then flipped right away, so the
                // first Shift-click forces the opposite side. A second Shift-click flips it back
                // to the tooth's own side.
                if (ForcedBracketQuadrant == null)
                {
                    ForcedBracketQuadrant = this.ToothQuadrant;
                }
                if (ForcedBracketQuadrant == Quadrant.Right)
                {
                    ForcedBracketQuadrant = Quadrant.Left;
                }
                else if (ForcedBracketQuadrant == Quadrant.Left)
                {
                    ForcedBracketQuadrant = Quadrant.Right;
                }

                // The invert flag for the tooth's actual side is true exactly when the forced
                // quadrant differs from it. Only the flag matching ToothQuadrant is written, and
                // only when bracket points from the API exist.
                if (this.ToothQuadrant == Quadrant.Left && this.MyBracket?.BracketPointsFromApi != null)
                {
                    this.MyBracket.BracketPointsFromApi.InvertOnLeftQuadrant = this.ToothQuadrant == Quadrant.Left && ForcedBracketQuadrant != this.ToothQuadrant;
                }
                if (this.ToothQuadrant == Quadrant.Right && this.MyBracket?.BracketPointsFromApi != null)
                {
                    this.MyBracket.BracketPointsFromApi.InvertOnRightQuadrant = this.ToothQuadrant == Quadrant.Right && ForcedBracketQuadrant != this.ToothQuadrant;
                }

                // The forced quadrant name is shown through the download status text, so the user
                // sees which side is now active.
                this.MainViewModel.DownloadingStatus=ForcedBracketQuadrant.ToString();
                this.MainViewModel.OnApplicationStatusChanged();
            }
            // In axis mode the clicked point becomes the incisal point and the hit vector sets the
            // axis. Holding right Shift first removes and recreates the axis visual.
            if (this.IsSelected && this.GalronexViewPort.ToothAxisMode)
            {
                if (Keyboard.IsKeyDown(Key.RightShift))
                {
                    this.RemoveToothAxis();
                    this.ShowToothAxis();
                }
                this.IncisalPoint = e.Point;
                this.SetAxis(e.Vector);
            }
            // On deselection the axis manipulator is taken out of the container, and the axis box
            // is shown again below.
            if (!this.IsSelected && this.AxisToothVisual != null)
            {
                if (MyContainer.Children.Contains(AxisToothVisual.Manipulator))
                {
                    MyContainer.Children.Remove(AxisToothVisual.Manipulator);
                }

            }
            if (!this.IsSelected && this.AxisVisualBox != null)
            {
                AxisVisualBox.Show();
            }

            // On selection the manipulator comes back only if the viewport's tooth-axis display is
            // on.
            if (this.IsSelected && this.AxisToothVisual != null)
            {
                if (this.GalronexViewPort.ShowToothAxis)
                {
                    this.ShowAxisManipulator();
                }
            }
            if (this.IsSelected)
            {

                this.AddBox(false, false, false, false, false, true);
            }
            if (this.IsSelected && this.MyBracket != null && this.AxisToothVisual != null)
            {
                this.UpdateSelectedText();
            }
            // In CBCT orientation mode the shared index on the main window is incremented before
            // the point is stored, so indices continue across teeth. For example, the third point
            // picked overall gets Index 3 whichever tooth it lies on. A click without a point only
            // repaints.
            if (this.GalronexViewPort.MainWindow.CBCTOrientationMode && IsSelected)
            {
                if (e.Point != null)
                {
                    this.GalronexViewPort.MainWindow.OrientationPointsIndex++;
                    OrientationPoints.Add(new OrientationPoint() { Point = e.Point.Value, Index = this.GalronexViewPort.MainWindow.OrientationPointsIndex });
                }
                PaintOrientationPoints();
            }
            // Called on every selection change, selected or not.
            UpdateManipulator();
            if (e.SelectedVisual == this)
            {
                if (e.Point != null && e.PositionIndex != null)
                {
                    // Trim-line editing: the click is turned into a PointData carrying the hit,
                    // the nearest aligner vertex and a tilted outward normal. It is then inserted
                    // into the base's TrimLinePoints list and the line is redrawn.
                    if (this.MainViewModel.ShowTrimLine)
                    {
                        var section = this.MainViewModel.ModelStatus.GetSection(this);
                        // The object id is that of the first base whose arch matches this tooth's
                        // model. It keys CompletedAligners together with the section of this
                        // tooth.
                        var objectId = this.MainViewModel.MainModelManager.Bases.FirstOrDefault(p => p.Value.Arch == this.ParentTheModel.Arch).Value.ObjectId;
                        var alignerPts = this.MainViewModel.MainModelManager.CompletedAligners[objectId][section];
                        var indices = alignerPts.VertexIndices();
                        // Linear scan for the aligner vertex nearest the click. tindex stays -1 if
                        // the aligner has no vertices.
                        var mindistance = Double.MaxValue;
                        var tindex = -1;
                        foreach (var pt in indices)
                        {
                            
                            var pts3d = alignerPts.GetVertex(pt);
                            var distance = e.Point.Value.DistanceTo(new Point3D(pts3d.x,pts3d.y,pts3d.z));
                            if (distance < mindistance)
                            {
                                mindistance = distance;
                                tindex = pt;
                            }
                        }
                        // The hit's three vertex indices and barycentric weights are copied into a
                        // BracketHit, and the camera look direction is stored with the point.
                        var point = new PointData(e.PositionIndex.Value, e.Point.Value, this.ToMeshGeometry3D(), new BracketHit() { VertexIndex1 = e.Hit.VertexIndex1, VertexIndex2 = e.Hit.VertexIndex2, VertexIndex3 = e.Hit.VertexIndex3, VertexWeight1 = e.Hit.VertexWeight1, VertexWeight2 = e.Hit.VertexWeight2, VertexWeight3 = e.Hit.VertexWeight3 }, objectId, tindex, this, MainWindow.ViewPort1.Camera.LookDirection);

                        // The section is overwritten with the view model's trim-line section, and
                        // this value, not the model status section, selects the tilt below.
                        point.Section = this.MainViewModel.TrimlineSection;

                        // The normal is sampled near the clicked point in the arch mesh. The final
                        // argument is passed through as the neighborhood size.
                        var normalVector = this.MainViewModel.MainModelManager.GetNormalNearPointInNeigborhood(this.ParentTheModel.Arch, new g3.Vector3d(point.Point3D.X, point.Point3D.Y, point.Point3D.Z), 2);
                        // Dropping the y component gives the normal's projection onto the
                        // horizontal XZ plane.
                        var nvplane = new g3.Vector3d(normalVector.x, 0, normalVector.z);
                        // The cross product of the normal and its horizontal projection is an axis
                        // perpendicular to both. Rotating about it tilts the normal up or down
                        // without turning it sideways.
                        var rotVec = normalVector.Cross(nvplane);
                        rotVec.Normalize();
                        // The vertical elevation of the normal in degrees: for a normal pointing
                        // 30° above horizontal this is 30. The sign is lost, so normalVector.y is
                        // tested below.
                        var angle = ((180.0 * g3.MathUtil.AngleBetween2Vectors_1(normalVector, nvplane) / Math.PI));
                      
                        // For sections other than 0 and 2 the sampled normal is used untilted.
                        var newNormal=normalVector;
                        if (this.ParentTheModel.Arch == Arches.Lower)
                        {
                            // Lower arch, section 0 aims at 20°. With y > 0 and angle 30, newangle
                            // = (20 - 30) * -1 = 10. With y <= 0 and angle 30 it is 20 + 30 = 50.
                            // The sign convention follows the direction of rotVec, which itself
                            // flips with the normal.
                            if (point.Section == 0)
                            {
                                var newangle = 0.0;
                                if (normalVector.y > 0)
                                {
                                    newangle = (20 - angle) * -1;
                                }
                                else
                                {
                                    newangle = 20 + angle;
                                }
                                var radangle = newangle * Math.PI / 180;
                                double sin = Math.Sin(radangle);
                                double cos = Math.Cos(radangle);
                                // Axis-angle rotation matrix (Rodrigues form) about the unit axis
                                // rotVec, given as rows because the final constructor argument is
                                // true, then applied to the normal.
                                var matrix = new g3.Matrix3d(new g3.Vector3d(cos + (rotVec.x) * (rotVec.x) * (1 - cos), (rotVec.x) * (rotVec.y) * (1 - cos) - (rotVec.z) * sin, (rotVec.x) * (rotVec.z) * (1 - cos) + (rotVec.y) * sin),
                                    new g3.Vector3d((rotVec.y) * (rotVec.x) * (1 - cos) + (rotVec.z) * sin, cos + (rotVec.y) * (rotVec.y) * (1 - cos), (rotVec.y) * (rotVec.z) * (1 - cos) - (rotVec.x) * sin),
                                    new g3.Vector3d((rotVec.z) * (rotVec.x) * (1 - cos) - (rotVec.y) * sin, (rotVec.z) * (rotVec.y) * (1 - cos) + (rotVec.x) * sin, cos + (rotVec.z) * (rotVec.z) * (1 - cos)), true) * normalVector;
                                newNormal = matrix;
                            }
                            else if (point.Section == 2)
                            {
                                // Section 2 follows the same pattern with a 45° target. With y > 0
                                // and angle 30, newangle = -15; otherwise 75.
                                var newangle = 0.0;
                                if (normalVector.y > 0)
                                {
                                    newangle = -1 * (45 - angle);
                                }
                                else
                                {
                                    newangle = 45 + angle;
                                }
                                var radangle = newangle * Math.PI / 180;
                                double sin = Math.Sin(radangle);
                                double cos = Math.Cos(radangle);
                                var matrix = new g3.Matrix3d(new g3.Vector3d(cos + (rotVec.x) * (rotVec.x) * (1 - cos), (rotVec.x) * (rotVec.y) * (1 - cos) - (rotVec.z) * sin, (rotVec.x) * (rotVec.z) * (1 - cos) + (rotVec.y) * sin),
                                    new g3.Vector3d((rotVec.y) * (rotVec.x) * (1 - cos) + (rotVec.z) * sin, cos + (rotVec.y) * (rotVec.y) * (1 - cos), (rotVec.y) * (rotVec.z) * (1 - cos) - (rotVec.x) * sin),
                                    new g3.Vector3d((rotVec.z) * (rotVec.x) * (1 - cos) - (rotVec.y) * sin, (rotVec.z) * (rotVec.y) * (1 - cos) + (rotVec.x) * sin, cos + (rotVec.z) * (rotVec.z) * (1 - cos)), true) *normalVector;
                                newNormal = matrix;
                            }
                        }
                        else if (this.ParentTheModel.Arch == Arches.Upper)
                        {
                            // The upper arch swaps the two sign branches relative to the lower
                            // arch. Here y > 0 adds the target to the angle, for example 20 + 30 =
                            // 50.
                            if (point.Section == 0)
                            {
                                var newangle = 0.0;
                                if (normalVector.y > 0)
                                {
                                    newangle = 20 + angle;
                                }
                                else
                                {
                                    newangle = (20 - angle) * -1;
                                }
                                var radangle = newangle * Math.PI / 180;
                                double sin = Math.Sin(radangle);
                                double cos = Math.Cos(radangle);
                                var matrix = new g3.Matrix3d(new g3.Vector3d(cos + (rotVec.x) * (rotVec.x) * (1 - cos), (rotVec.x) * (rotVec.y) * (1 - cos) - (rotVec.z) * sin, (rotVec.x) * (rotVec.z) * (1 - cos) + (rotVec.y) * sin),
                                    new g3.Vector3d((rotVec.y) * (rotVec.x) * (1 - cos) + (rotVec.z) * sin, cos + (rotVec.y) * (rotVec.y) * (1 - cos), (rotVec.y) * (rotVec.z) * (1 - cos) - (rotVec.x) * sin),
                                    new g3.Vector3d((rotVec.z) * (rotVec.x) * (1 - cos) - (rotVec.y) * sin, (rotVec.z) * (rotVec.y) * (1 - cos) + (rotVec.x) * sin, cos + (rotVec.z) * (rotVec.z) * (1 - cos)), true) * normalVector;
                                newNormal = matrix;

                            }
                            else if (point.Section == 2)
                            {
                                var newangle = 0.0;
                                if (normalVector.y > 0)
                                {
                                    newangle = 45 + angle;
                                }
                                else
                                {
                                    newangle = -1 * (45 - angle);
                                }
                                var radangle = newangle * Math.PI / 180;
                                double sin = Math.Sin(radangle);
                                double cos = Math.Cos(radangle);
                                var matrix = new g3.Matrix3d(new g3.Vector3d(cos + (rotVec.x) * (rotVec.x) * (1 - cos), (rotVec.x) * (rotVec.y) * (1 - cos) - (rotVec.z) * sin, (rotVec.x) * (rotVec.z) * (1 - cos) + (rotVec.y) * sin),
                                    new g3.Vector3d((rotVec.y) * (rotVec.x) * (1 - cos) + (rotVec.z) * sin, cos + (rotVec.y) * (rotVec.y) * (1 - cos), (rotVec.y) * (rotVec.z) * (1 - cos) - (rotVec.x) * sin),
                                    new g3.Vector3d((rotVec.z) * (rotVec.x) * (1 - cos) - (rotVec.y) * sin, (rotVec.z) * (rotVec.y) * (1 - cos) + (rotVec.x) * sin, cos + (rotVec.z) * (rotVec.z) * (1 - cos)), true) * normalVector;

                                newNormal = matrix;
                            }
                        }
                        // Normalized because the rotation keeps length only up to rounding, and
                        // the sampled normal may not be unit length.
                        newNormal.Normalize();
                        // The point's vector is the negated tilted normal, so it points into the
                        // surface rather than out of it.
                        point.Vector = new System.Windows.Media.Media3D.Vector3D(-newNormal.x, -newNormal.y, -newNormal.z);
                        // Holding key 1 inserts the point into the existing line instead of
                        // appending it at the end.
                        if (Keyboard.IsKeyDown(Key.D1))
                        {
                            // The two existing points nearest the click are found by sorting on
                            // distance. If fewer than two exist, nothing is inserted while key 1
                            // is held.
                            var minpoint = MyBase.TrimLinePoints.OrderBy(p => p.Point3D.DistanceTo(e.Point.Value)).FirstOrDefault();
                            var minpoint2 = MyBase.TrimLinePoints.OrderBy(p => p.Point3D.DistanceTo(e.Point.Value)).Skip(1).FirstOrDefault();

                            if (minpoint != null && minpoint2 != null)
                            {
                                var minpointIndex = MyBase.TrimLinePoints.IndexOf(minpoint);
                                var minpointIndex2 = MyBase.TrimLinePoints.IndexOf(minpoint2);

                                // The new point goes after whichever of the two nearest points
                                // comes earlier in the list. For neighbors at positions 4 and 5 it
                                // lands between them, and the same holds when the nearer one is at
                                // 5.
                                if (minpointIndex < minpointIndex2)
                                {
                                    var nodepointOrigin = MyBase.TrimLinePoints.Find(minpoint);
                                    MyBase.TrimLinePoints.AddAfter(nodepointOrigin, point);
                                }
                                else
                                {
                                    var nodepointOrigin = MyBase.TrimLinePoints.Find(minpoint2);
                                    MyBase.TrimLinePoints.AddAfter(nodepointOrigin, point);
                                }
                            }
                        }
                        else
                        {
                            MyBase.TrimLinePoints.AddLast(point);
                        }
                        // Redraw after every change so the displayed line matches TrimLinePoints.
                        MyBase.RefreshTrimLine();
                    }
                }

            }
        }

        /// <summary>
        /// Fills the tooth objectives table with one row per aligner stage between the previous
        /// setup stage and the next one. It returns early unless aligner mode is on, the tooth is
        /// selected and the current section exists in Aligners. Items are cleared before the
        /// section check, so a missing section leaves the table empty.
        /// </summary>
        public void UpdateObjectivesTable()
        {
            if (this.MainWindow.Aligner == false)
            {
                return;
            }
            if (this.IsSelected == false)
            {
                return;
            }
            this.MainWindow.ToothObjectivesTable.Items.Clear();

            var section = this.MainViewModel.ModelStatus.Section;

            if (this.Aligners.ContainsKey(section) == false)
            {
                return;
            }

            var currentAligner = this.Aligners[section];
            // The next setup stage is the first setup aligner, in the collection's order, whose
            // key is at or after the current section. Without one, the table stays empty.
            var nextAligner = this.Aligners.Where(p => p.IsSetup && p.Key >= section).FirstOrDefault();
            if (nextAligner == null)
            {
                return;
            }
            // The previous setup stage is the highest setup key strictly below the current
            // section. With none, startAligner becomes -1, so the range below starts from the
            // first key.
            var prevAligner = this.Aligners.Where(p => p.Key < this.MainViewModel.ModelStatus.Section && p.IsSetup).OrderByDescending(p => p.Key).FirstOrDefault();
            // alignerPair counts aligners with positive speed seen so far in the range and becomes
            // the row's aligner number. Stages with zero speed repeat the number before them.
            var alignerPair = 0;
            var startAligner = 0;
            if (prevAligner == null)
            {
                prevAligner = nextAligner;
                startAligner = -1;
            }
            else
            {
                startAligner = prevAligner.Key;
            }
            this.MainWindow.ToothObjectivesTable.Visibility = Visibility.Visible;
            // The expand button is reset to black normal text here, and is turned orange bold
            // below only if a hidden stage holds an objective.
            this.MainWindow.ToothObjectivesTable.ExpandControlPoints.Foreground = new SolidColorBrush(Colors.Black);
            this.MainWindow.ToothObjectivesTable.ExpandControlPoints.FontWeight = FontWeights.Normal;
            // With setup stages at keys 2 and 5 and the current section 3, the loop covers keys 3,
            // 4 and 5.
            foreach (var aligner in this.Aligners.Where(p => p.Key > startAligner && p.Key <= nextAligner.Key))
            {
                if (aligner.Speed > 0)
                {
                    alignerPair++;
                }
                var visible = true;
                // When control points are collapsed, non-setup stages are hidden. A hidden stage
                // with an objective still marks the expand button, so the user can tell there is
                // something to expand.
                if (this.MainViewModel.CollapsedControlPoints && aligner.IsSetup == false)
                {
                    visible = false;

                    if (aligner.Objective != null)
                    {
                        this.MainWindow.ToothObjectivesTable.ExpandControlPoints.Foreground = new SolidColorBrush(Colors.DarkOrange);
                        this.MainWindow.ToothObjectivesTable.ExpandControlPoints.FontWeight = FontWeights.Bold;
                    }
                }

                if (visible)
                {
                    // A row is added only for stages with an objective, setup stages or the
                    // current section. Stages that have neither are skipped.
                    if (aligner.Objective != null || aligner.IsSetup || aligner.Key == this.MainViewModel.ModelStatus.Section)
                    {
                        // If the next setup stage has sequence data, only setup rows are listed,
                        // and the confirm button is hidden for every row.
                        if (nextAligner.SequenceData == null || aligner.IsSetup)
                        {

                            // Movements are measured for that aligner key about this tooth's own
                            // rotation center. Stages with an objective or setup get "Duplicate"
                            // and green, others "Insert" and gray, and the current stage's left
                            // marker is green.
                            var movements = this.GetToothMovements(aligner.Key, this.RotationCenter);
                            this.MainWindow.ToothObjectivesTable.Items.Add(new CustomUIs.ToothSetupObjectives()
                            {
                                IntrudeExtrude = movements.IntrudeExtrude,
                                TransBuccalLingual = movements.TranslationInOut,
                                TransMesialDistal = movements.TranslationMesialDistal,
                                RotMesialDistal = movements.Rotation,
                                AngMesialDistal = movements.Angulation,
                                InclBuccalLingual = movements.Torque,
                                AlignerNumber = alignerPair.ToString(),
                                ConfirmText = (aligner.Objective != null || aligner.IsSetup) ? "Duplicate" : "Insert",
                                AlignerColor = (aligner.Objective != null || aligner.IsSetup) ? new SolidColorBrush(Colors.LightGreen) : new SolidColorBrush(Colors.LightGray),
                                LeftColor = (aligner == currentAligner) ? new SolidColorBrush(Colors.LightGreen) : new SolidColorBrush(Colors.LightGray),
                                Speed = aligner.MaxSpeed,
                                AlignerKey = aligner.Key,
                                DeleteVisible = aligner.Objective != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed,
                                SpeedVisible = (aligner.Objective != null || aligner.IsSetup) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed,
                                Tooth = this,
                                Confirmed = aligner.Objective != null,
                                ConfirmVisible = (nextAligner.SequenceData != null) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Syncs the bar table highlight with the selection. Bars of unselected teeth are cleared,
        /// then the bar named after this tooth's id is highlighted if its tooth is selected. The
        /// casts expect each bar's content to be a Grid whose first child is a Border.
        /// </summary>
        public void UpdateBarTableOfMovementsSelectedStatus()
        {
            foreach (var child in this.MainWindow.BarTableOfMovementsInternalGrid.Children.OfType<DelaysAlignerBar>())
            {
                if (child.Tooth.IsSelected == false)
                {
                    (((child.Content as Grid).Children[0] as Border)).Background  = new SolidColorBrush(Colors.Transparent);
                }
            }
            // Bars are matched to teeth by Name equal to ToothId, so renumbering a tooth changes
            // which bar is highlighted.
            var selectedAlignerBar = this.MainWindow.BarTableOfMovementsInternalGrid.Children.OfType<DelaysAlignerBar>().FirstOrDefault(p => p.Name == this.ToothId);
            if (selectedAlignerBar != null && selectedAlignerBar.Tooth.IsSelected)
            {
                (((selectedAlignerBar.Content as Grid).Children[0] as Border)).Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#dedede"));
            }
        }


        /// <summary>
        /// Shows the attachment option panel for a single selected tooth. The header is built from
        /// the threshold action and level returned by GetThresholdValue. The 3D options are rebuilt
        /// only when the expander is open and its Tag describes a different tooth, level or action.
        /// </summary>
        private void ProcessAttachmentOptions(bool expand = false)
        {

            // With more than one tooth selected the panel is left as it was.
            if (this.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.IsSelected).Count() > 1)
            {
                return;
            }
            // Any attachment of this tooth with option None hides the panel.
            if (this.MyAttachments.Count(p => p.Option == AttachmentOptions.None) > 0)
            {
                this.MainWindow.AttachmentOptionsBorder.Visibility = Visibility.Collapsed;
                return;
            }
            var thresholdValue = GetThresholdValue();
            if (thresholdValue.Item2 == null)
            {
                this.MainWindow.AttachmentOptionsBorder.Visibility = Visibility.Collapsed;
                return;
            }

            // The header name defaults to the action's raw name. Intrude and Extrude keep it as
            // is, and other known names gain a space. An unknown name keeps its raw text and gets
            // no unit.
            var headerBasename = thresholdValue.Item2.Name;
            var unitMeasure = "";
            var thresholdString = "";
            switch (thresholdValue.Item2.Name)
            {
                case "Intrude":
                    unitMeasure = "mm";
                    break;
                case "Extrude":
                    unitMeasure = "mm";
                    break;
                case "TranslationBuccal":
                    headerBasename = "Translation Buccal";
                    unitMeasure = "mm";
                    break;
                case "TranslationLingual":
                    headerBasename = "Translation Lingual";
                    unitMeasure = "mm";
                    break;
                case "TranslationMesial":
                    headerBasename = "Translation Mesial";
                    unitMeasure = "mm";
                    break;
                case "TranslationDistal":
                    headerBasename = "Translation Distal";
                    unitMeasure = "mm";
                    break;
                case "AngulationMesial":
                    headerBasename = "Angulation Mesial";
                    unitMeasure = "°";
                    break;
                case "AngulationDistal":
                    headerBasename = "Angulation Distal";
                    unitMeasure = "°";
                    break;
                case "RotateMesial":
                    headerBasename = "Rotate Mesial";
                    unitMeasure = "°";
                    break;
                case "RotateDistal":
                    headerBasename = "Rotate Distal";
                    unitMeasure = "°";
                    break;
                case "InclinationBuccal":
                    headerBasename = "Inclination Buccal";
                    unitMeasure = "°";
                    break;
                case "InclinationLingual":
                    headerBasename = "Inclination Lingual";
                    unitMeasure = "°";
                    break;
            }
            // The threshold level picks Value1, Value2 or Value3 of the action, for Low, Medium
            // and High.
            switch (thresholdValue.Item1)
            {
                case ThreholdValue.Low:
                    thresholdString = thresholdValue.Item2.Value1.ToString();
                    break;
                case ThreholdValue.Medium:
                    thresholdString = thresholdValue.Item2.Value2.ToString();
                    break;
                case ThreholdValue.High:
                    thresholdString = thresholdValue.Item2.Value3.ToString();
                    break;
            }
            // For a TranslationBuccal action at a level whose value is 0.5, the header reads
            // "(Translation Buccal >= 0.5mm)".
            var header = "(" + headerBasename + " >= " + thresholdString + unitMeasure + ")";
            this.MainWindow.AttachmentOptionsExpander.Header = header;
            var attachmentOptionExpanderValue = new AttachmentOptionExpanderValue()
            {
                ThresholdAction = thresholdValue.Item2,
                Value = thresholdValue.Item1,
                Tooth = this
            };
            if (this.MainWindow.AttachmentOptionsExpander.IsExpanded && IsSelected == true)
            {
                var tag = (AttachmentOptionExpanderValue)this.MainWindow.AttachmentOptionsExpander.Tag;
                // The tag holds the last state shown. Any difference in tooth, level or action
                // name repopulates the viewports. An identical state only marks the new value as
                // rendered.
                if (tag == null || tag.Tooth != this || tag.Value != thresholdValue.Item1 || tag.ThresholdAction.Name != thresholdValue.Item2.Name)
                {
                    this.MainWindow.AttachmentOptionsExpander.Tag = attachmentOptionExpanderValue;
                    PopulateAttachmentOptions(attachmentOptionExpanderValue);
                }
                else
                {
                    attachmentOptionExpanderValue.Rendered = true;
                }
            }
            // The Tag is replaced in all cases, so the next call compares against this selection,
            // even when the expander was closed and nothing was rendered.
            this.MainWindow.AttachmentOptionsExpander.Tag = attachmentOptionExpanderValue;
            this.MainWindow.AttachmentOptionsBorder.Visibility = Visibility.Visible;

        }

        /// <summary>
        /// Resets all three option viewports and accept buttons to collapsed, then builds options
        /// A, B and C from the first three attachment lists of the threshold action. The action
        /// must carry at least three lists, or the indexer throws.
        /// </summary>
        public void PopulateAttachmentOptions(AttachmentOptionExpanderValue attachmentOptions)
        {
            attachmentOptions.Rendered = true;

            this.MainWindow.AttachmentOptionsAViewport.Visibility = Visibility.Collapsed;
            this.MainWindow.AttachmentOptionsBViewport.Visibility = Visibility.Collapsed;
            this.MainWindow.AttachmentOptionsCViewport.Visibility = Visibility.Collapsed;
            this.MainWindow.AcceptOptionABn.Visibility = System.Windows.Visibility.Collapsed;
            this.MainWindow.AcceptOptionBBn.Visibility = System.Windows.Visibility.Collapsed;
            this.MainWindow.AcceptOptionCBn.Visibility = System.Windows.Visibility.Collapsed;

            // Marking Rendered first records that this state's options have been built.
            CreateAttachmentOption(attachmentOptions.ThresholdAction.Attachments[0], this.MainWindow.AttachmentOptionsAViewport, AttachmentOptions.A);
            CreateAttachmentOption(attachmentOptions.ThresholdAction.Attachments[1], this.MainWindow.AttachmentOptionsBViewport, AttachmentOptions.B);
            CreateAttachmentOption(attachmentOptions.ThresholdAction.Attachments[2], this.MainWindow.AttachmentOptionsCViewport, AttachmentOptions.C);
        }

        /// <summary>
        /// Turns one list of portal attachment options into local ones and hands them to
        /// GenerateAttachmentOptions for the given viewport. An empty list generates nothing, so
        /// that option's viewport stays collapsed.
        /// </summary>
        private void CreateAttachmentOption(List<GarroTor.Portals.AttachmentOption> attachmentOptions, HelixViewport3D viewport, AttachmentOptions option)
        {
            if (attachmentOptions.Count > 0)
            {
                // Each STL path is the Library folder next to the assembly, followed by "A", the
                // attachment type and ".stl". Offset X/Y and rotation are copied unchanged.
                string baseAddress = Path.Combine(this.MainWindow.AssemblyLocation, "Library") + @"\";
                var attachmentOptionsDirectory = attachmentOptions.Select(p => new AttachmentOption()
                {
                    stlFile = baseAddress + "A" + p.AttachmentType + ".stl",
                    offsetX = p.Offset.X,
                    offsetY = p.Offset.Y,
                    rotation = p.Rotation
                }).ToList();
                GenerateAttachmentOptions(viewport, attachmentOptionsDirectory, option);
            }
        }

        /// <summary>
        /// Pushes this tooth's movement data into the table of movements, but only while its toggle
        /// button is checked.
        /// </summary>
        public void UpdateTableOfMovements()
        {
            if (this.MainWindow.ShowTableOfMovementsButton.IsChecked != true)
            {
                return;
            }
            // The current movements, measured about the table's chosen rotation center, also serve
            // as the required value when the current section is the final one.
            var toothMovementsData = this.GetToothMovements(rotationCenter: this.MainViewModel.TableOfMovementsRotationCenter);
            var requiredValue = toothMovementsData;

            // Setup data comes from the highest setup aligner before the current section. It stays
            // at default when there is none.
            var setupAligner = this.Aligners.OrderByDescending(p => p.Key).Where(p => p.IsSetup && p.Key < this.MainViewModel.ModelStatus.Section).FirstOrDefault();

            var setupData = default(ToothMovementData);
            if (setupAligner != null)
            {
                setupData = this.GetToothMovements(setupAligner.Key, this.MainViewModel.TableOfMovementsRotationCenter);
            }
            // The final key is the last aligner's key in aligner mode, and 100 otherwise.
            var finalAligner = this.MainWindow.Aligner ? this.Aligners.Last.Value.Key : 100;
            if (this.MainViewModel.ModelStatus.Section != finalAligner)
            {
                // This call passes no rotation center, unlike the two calls above.
                requiredValue = this.GetToothMovements(finalAligner);
            }
            toothMovementsData.ToothGalronexVisual = this;

            // If this tooth's arch is not the table's default arch, the matching arch button's
            // click handler runs instead, and this tooth's data is not pushed.
            if (this.ParentTheModel.Arch == Arches.Upper && this.MainWindow.TableOfMovementsUpperBn.IsDefault == false)
            {
                this.MainWindow.TableOfMovementsUpperBn_Click(null, null);
                return;
            }
            else if (this.ParentTheModel.Arch == Arches.Lower && this.MainWindow.TableOfMovementsLowerBn.IsDefault == false)
            {
                this.MainWindow.TableOfMovementsLowerBn_Click(null, null);
                return;
            }
            this.MainWindow.MainViewModel.UpdateTableOfMovementsData(toothMovementsData, setupData, requiredValue);
        }


    }
}
