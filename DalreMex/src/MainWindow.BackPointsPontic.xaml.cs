/*
 * Toolbar click handlers for the main window, covering reference back-point editing, trimline
 * display, the attachments panel and pontic editing. The back-points toggle builds markers for
 * each base visual from the tooth visuals of the same arch. With the CM17_CM18 fixture it builds
 * three PointMarkerToothInfo entries (bottom, left, right); with any other fixture it builds
 * sphere markers stored as BaseReferencePoints. Checking that toggle creates a fresh
 * TrimlineDataCancellationTokenSource and unchecking cancels it, so the two states must alternate.
 * The pontic handlers act on ViewPort1.SelectedPontic and copy its resulting state back into their
 * toggle buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.CustomClasses;
using DalreMex.DataSource;
using System.Runtime.CompilerServices;
using DalreMex.Hazens;
using DalreMex.Aligners;
using DalreMex.Aligners.Markers;
using DalreMex.CustomUIs;
using DalreMex.Extensions;
using DalreMex.Modeling;
using GarroTor.Portals;
using GarroTor;
using HelixToolkit.Wpf;
using GarroLix;
using GarroLix.Tools;
using g3;

namespace DalreMex
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Toggles reference back-point editing, setting the button's IsChecked itself instead of
        /// relying on a built-in toggle.
        /// </summary>
        private void EditReferenceBackPoints_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is still the state from before the click, so false here means editing is
            // being switched on.
            if (!EditReferenceBackPoints.IsChecked)
            {
                referencePointsEdition = true;
                EditReferenceBackPoints.IsChecked = !EditReferenceBackPoints.IsChecked;
                // A cancelled token source stays cancelled, so each switch-on gets a new source
                // and token for the uncheck branch to cancel.
                TrimlineDataCancellationTokenSource = new CancellationTokenSource();
                TrimlineDataCancellationToken = TrimlineDataCancellationTokenSource.Token;
                if (_portalConfig.Fixture == PortalFixture.CM17_CM18)
                {
                    foreach (var item in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                    {
                        // Markers are built only for a base whose list is null or empty, so lists
                        // built earlier are kept across later toggles.
                        if (item.PointMarkerToothInfoVsiVisuals == null || item.PointMarkerToothInfoVsiVisuals.Count == 0)
                        {
                            // Candidate teeth share the base's arch and have no "8" in their
                            // ToothId. The query is lazy and is re-run by each use below.
                            var filteredVisuals = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == item.ParentTheModel.Arch && !p.ToothId.Contains("8"));

                            List<ToothGalronexVisual3D> topTeeth = null;
                            // A recorded Bottom marker picks its tooth only when its key matches a
                            // candidate ObjectId; otherwise the fallback below is used.
                            if (item.DualLaserMarkers == null || !item.DualLaserMarkers.Any(p => p.Value.MarkerType == PointMarker.Type.Bottom)
                                ||
                                !filteredVisuals.Any(p => p.ObjectId == item.DualLaserMarkers.First(q => q.Value.MarkerType == PointMarker.Type.Bottom).Key))
                            {
                                // The fallback bottom tooth is the candidate with the lowest
                                // ADAToothIdIndex. With candidates indexed 3, 4, 5, 6 it is 3, the
                                // left fallback is 5 and the right fallback is 6.
                                topTeeth = filteredVisuals.OrderBy(p => p.ADAToothIdIndex).Take(1).ToList();
                            }
                            else
                            {
                                topTeeth = filteredVisuals.Where(p => p.ObjectId == item.DualLaserMarkers.First(q => q.Value.MarkerType == PointMarker.Type.Bottom).Key).ToList();
                            }
                            var tempTopTeeth = topTeeth;

                            List<ToothGalronexVisual3D> topLeftTeeth = null;
                            if (item.DualLaserMarkers == null || !item.DualLaserMarkers.Any(p => p.Value.MarkerType == PointMarker.Type.Left)
                                ||
                                !filteredVisuals.Any(p => p.ObjectId == item.DualLaserMarkers.First(q => q.Value.MarkerType == PointMarker.Type.Left).Key))
                            {
                                // The fallback for the left marker is the third tooth by
                                // ADAToothIdIndex. With fewer than three teeth the last one
                                // available by that order is used instead.
                                topLeftTeeth = filteredVisuals.OrderBy(p => p.ADAToothIdIndex).Take(3).Reverse().Take(1).ToList();
                            }
                            else
                            {
                                topLeftTeeth = filteredVisuals.Where(p => p.ObjectId == item.DualLaserMarkers.First(q => q.Value.MarkerType == PointMarker.Type.Left).Key).ToList();
                            }
                            var tempLeftTeeth = topLeftTeeth;

                            List<ToothGalronexVisual3D> topRightTeeth = null;
                            if (item.DualLaserMarkers == null || !item.DualLaserMarkers.Any(p => p.Value.MarkerType == PointMarker.Type.Right)
                                ||
                                !filteredVisuals.Any(p => p.ObjectId == item.DualLaserMarkers.First(q => q.Value.MarkerType == PointMarker.Type.Right).Key))
                            {
                                // The fallback right tooth is the candidate with the highest
                                // ADAToothIdIndex.
                                topRightTeeth = filteredVisuals.OrderByDescending(p => p.ADAToothIdIndex).Take(1).ToList();
                            }
                            else
                            {
                                topRightTeeth = filteredVisuals.Where(p => p.ObjectId == item.DualLaserMarkers.First(q => q.Value.MarkerType == PointMarker.Type.Right).Key).ToList();
                            }
                            var tempRightTeeth = topRightTeeth;

                            // Entries are added in the order bottom, left, right. If there are no
                            // candidate teeth, the First() calls below throw
                            // InvalidOperationException.
                            item.PointMarkerToothInfoVsiVisuals = new List<PointMarkerToothInfo>();
                            // MarkerBegin and MarkerEnd come from the first Bottom marker whenever
                            // one exists, even if its tooth was not matched and the fallback tooth
                            // is used. Without a Bottom marker the two-argument constructor is
                            // used.
                            var ponit = item.DualLaserMarkers != null && item.DualLaserMarkers.Any(p => p.Value.MarkerType == PointMarker.Type.Bottom) ? new PointMarkerToothInfo(ViewPort1, tempTopTeeth.First(), item.DualLaserMarkers.First(p => p.Value.MarkerType == PointMarker.Type.Bottom).Value.MarkerBegin, item.DualLaserMarkers.First(p => p.Value.MarkerType == PointMarker.Type.Bottom).Value.MarkerEnd) : new PointMarkerToothInfo(ViewPort1, tempTopTeeth.First());
                            item.PointMarkerToothInfoVsiVisuals.Add(ponit);

                            ponit = item.DualLaserMarkers != null && item.DualLaserMarkers.Any(p => p.Value.MarkerType == PointMarker.Type.Left) ? new PointMarkerToothInfo(ViewPort1, tempLeftTeeth.First(), item.DualLaserMarkers.First(p => p.Value.MarkerType == PointMarker.Type.Left).Value.MarkerBegin, item.DualLaserMarkers.First(p => p.Value.MarkerType == PointMarker.Type.Left).Value.MarkerEnd) : new PointMarkerToothInfo(ViewPort1, tempLeftTeeth.First());
                            item.PointMarkerToothInfoVsiVisuals.Add(ponit);

                            ponit = item.DualLaserMarkers != null && item.DualLaserMarkers.Any(p => p.Value.MarkerType == PointMarker.Type.Right) ? new PointMarkerToothInfo(ViewPort1, tempRightTeeth.First(), item.DualLaserMarkers.First(p => p.Value.MarkerType == PointMarker.Type.Right).Value.MarkerBegin, item.DualLaserMarkers.First(p => p.Value.MarkerType == PointMarker.Type.Right).Value.MarkerEnd) : new PointMarkerToothInfo(ViewPort1, tempRightTeeth.First());
                            item.PointMarkerToothInfoVsiVisuals.Add(ponit);
                        }
                    }

                    // Only this fixture branch turns ShowReferencePoints on.
                    MainViewModel.ShowReferencePoints = true;
                }
                else
                {
                    // Every base is rebuilt on each switch-on, replacing its BaseReferencePoints
                    // list.
                    foreach (var item in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                    {
                        var filteredVisuals = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == item.ParentTheModel.Arch && !p.ToothId.Contains("8"));

                        // The ordering compares ToothId strings, so it is alphabetical rather than
                        // numeric.
                        List<ToothGalronexVisual3D> topTeeth = filteredVisuals.OrderByDescending(p => p.ToothId).Take(2).ToList();

                        // Teeth whose ToothId contains this text add up to two more entries, again
                        // the highest by string order.
                        string excluder = item.ParentTheModel.Arch == Arches.Lower ? "L" : "LL";

                        topTeeth.AddRange(filteredVisuals.Where(p => p.ToothId.Contains(excluder)).OrderByDescending(p => p.ToothId).Take(2).ToList());

                        // When laser markers exist, they replace the default pick entirely: every
                        // candidate whose ObjectId is a key becomes a marked tooth.
                        if (item.LaserMarkers != null && item.LaserMarkers.Count > 0)
                        {
                            topTeeth.Clear();
                            topTeeth.AddRange(filteredVisuals.Where(p => item.LaserMarkers.ContainsKey(p.ObjectId)).ToList());
                        }

                        item.BaseReferencePoints = new List<ToothMeasurementMarkerVsiVisual>();

                        int count = 0;
                        foreach (var tooth in topTeeth)
                        {
                            // A stored laser marker gives the point directly; Vector3d.Zero is
                            // only a placeholder until the out parameter below fills it.
                            var point = item.LaserMarkers != null && item.LaserMarkers.ContainsKey(tooth.ObjectId) ? item.LaserMarkers[tooth.ObjectId].ToVector3d() : Vector3d.Zero;
                            if (item.LaserMarkers == null || !item.LaserMarkers.ContainsKey(tooth.ObjectId))
                            {
                                var centro = tooth.Center;
                                // Without a stored marker, ComputeReferencePoint uses the tooth
                                // centre and the axis visual's extrude direction to produce the
                                // point.
                                var normal = tooth.AxisToothVisual.GetExtrude().ToVector3d();

                                GarroTors.ComputeReferencePoint(this.MainViewModel.MainModelManager, tooth.ObjectId, centro.ToVector3d(), normal, out point);
                            }

                            var meshBuilder = new MeshBuilder();
                            // Builds a sphere of radius 0.75 at the point, with 20 theta and 10
                            // phi divisions.
                            meshBuilder.AddEllipsoid(point.ToPoint3D(), 0.75, 0.75, 0.75, 20, 10);

                            var model = meshBuilder.ToModelVisual3D(HelixToolkit.Wpf.Materials.Blue);
                            var color = (count++) % 2 == 0 ? System.Windows.Media.Colors.Blue : System.Windows.Media.Colors.Green;

                            // The marker is tied to the base, the viewport and the tooth's
                            // container, and takes the sphere's geometry.
                            var tomography = new ToothMeasurementMarkerVsiVisual(item, ViewPort1, tooth.MyContainer, model.GetGeometryModel3D(), color);
                            tomography.MyTooth = tooth;
                            tomography.Color = System.Windows.Media.Colors.Blue;
                            // The transform is updated before Show so the marker first appears at
                            // its computed position.
                            tomography.UpdateTransform();
                            tomography.IsHidden = false;
                            tomography.Show();
                            item.BaseReferencePoints.Add(tomography);
                        }
                    }
                }
            }
            else
            {
                // Switching off hides the points and cancels the token created when editing was
                // switched on.
                EditReferenceBackPoints.IsChecked = !EditReferenceBackPoints.IsChecked;
                MainViewModel.ShowReferencePoints = false;
                TrimlineDataCancellationTokenSource.Cancel();
                MainViewModel.Update();
            }
        }

        /// <summary>
        /// Toggles the trimline. The new state goes to the view model first, then the trimline is
        /// shown or hidden to match.
        /// </summary>
        private void ShowTrimlineBn_Click(object sender, RoutedEventArgs e)
        {
            ShowTrimlineBn.IsChecked = !ShowTrimlineBn.IsChecked;
            MainViewModel.UpdateBaseVisualsAndData(ShowTrimline: ShowTrimlineBn.IsChecked);

            if (ShowTrimlineBn.IsChecked)
            {
                ShowTrimline();
            }
            else
            {
                HideTrimline();
            }
        }
        #region Pontic Creator

        /// <summary>
        /// Opens or closes the attachments panel after hiding the other show/hide windows.
        /// </summary>
        private void AttachmentsButton_Click(object sender, RoutedEventArgs e)
        {
            // The state is read before HideAllShowHideWindows runs, so the toggle uses the state
            // at click time.
            var checkedState = (sender as GalronexToolBarCanvasButton).IsChecked;

            HideAllShowHideWindows();

            // Only opening makes the border visible; closing leaves it untouched here.
            if (!checkedState)
            {
                AttachmentsBorder.Visibility = Visibility.Visible;
            }
            AttachmentsButton.IsChecked = !checkedState;

            // Without a selected tooth, every gallery and the other-attachments panel are
            // disabled; this handler never re-enables them.
            if (AttachmentsButton.IsChecked && ViewPort1.SelectedTooth == null)
            {
                AttachmentGalleryGrid.IsEnabled = false;
                PrecisionCutsGalleryGrid.IsEnabled = false;
                BiteTurboGalleryGrid.IsEnabled = false;
                PowerRidgesGalleryGrid.IsEnabled = false;
                OtherAttachmentsSp.IsEnabled = false;
            }
        }

        /// <summary>
        /// Does nothing when no tooth is selected.
        /// </summary>
        private void CreatePonticButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedTooth != null)
            {
                ViewPort1.SelectedTooth.CreatePontic();
            }
        }

        /// <summary>
        /// Disposes the selected pontic and collapses its panel; does nothing when none is
        /// selected.
        /// </summary>
        private void RemovePontic_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedPontic != null)
            {
                ViewPort1.SelectedPontic.Dispose();
                SelectedPonticBorder.Visibility = Visibility.Collapsed;
            }
        }

        private void PonticScaleModeBn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedPontic != null)
            {
                ViewPort1.SelectedPontic.ScaleMode = !ViewPort1.SelectedPontic.ScaleMode;

                // The manipulator is taken off screen, rebuilt for the new scale mode, then put
                // back, so the old mode's handles do not stay visible.
                ViewPort1.SelectedPontic.RemoveManipulatorFromScreen();
                ViewPort1.SelectedPontic.UpdateScaleManipulatos();
                ViewPort1.SelectedPontic.AddManipulatorToScreen();

                // The button copies the pontic's ScaleMode, so it always shows the pontic's actual
                // state.
                PonticScaleModeBn.IsChecked = ViewPort1.SelectedPontic.ScaleMode;
            }
        }

        private void MirrorPonticBn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedPontic != null)
            {
                ViewPort1.SelectedPontic.Mirror();
            }
        }

        /// <summary>
        /// Flips IsStatic, applies it with UpdateStatic, then syncs the button to the pontic's
        /// value.
        /// </summary>
        private void PonticStaticBn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedPontic != null)
            {
                ViewPort1.SelectedPontic.IsStatic = !ViewPort1.SelectedPontic.IsStatic;

                ViewPort1.SelectedPontic.UpdateStatic();
                PonticStaticBn.IsChecked = ViewPort1.SelectedPontic.IsStatic;
            }
        }
        #endregion

    }
}
