/*
 * Fills the three auxiliary viewports (front, side and occlusal) with copies of the current tooth
 * and the models around it. The first call forces all three viewports visible for one pass of
 * pending UI work, then restores their visibility and triggers the front-view button handler.
 * Outside the lab version, a tooth that is selected, has a selected bracket, or has an attachment
 * gets its arrows refreshed. Each viewport's CuttingPlaneGroup is then emptied and refilled with
 * WindowedVisual copies of the tooth, its neighbours, its bracket and axis box, and its
 * attachments. The side view also gets intersecting opposite-arch teeth and a cutting plane. The
 * method ends by updating overbite/overjet, the occlusogram and the cameras, then zooming each
 * view.
 */
#region using

using GarroTor;
using GarroLix;
using GarroLix.Datamodel;
using GarroLix.Tools;
using DalreMex;
using DalreMex.Aligners;
using DalreMex.ControlThemes;
using DalreMex.Engages;
using DalreMex.Extensions;
using DalreMex.FileRelated;
using DalreMex.Modeling;
using DalreMex.Setups;
using DalreMex.Tools;
using DalreMex.Windows;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

#endregion

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        public async void FaceToothMovement()
        {
            MainWindow.ThreeViewsGrid.Visibility = Visibility.Visible;

            // This block runs only while SideShown is false and sets it at its end, so later calls
            // skip it unless the flag is reset.
            if (!MainWindow.SideShown)
            {
                // Saves each viewport's current visibility so the temporary forcing below can be
                // undone.
                var Vis1 = MainWindow.FrontViewViewPort.Visibility;
                var Vis2 = MainWindow.SideViewViewPort.Visibility;
                var Vis3 = MainWindow.OclussalViewViewPort.Visibility;

                MainWindow.FrontViewViewPort.Visibility = Visibility.Visible;
                MainWindow.SideViewViewPort.Visibility = Visibility.Visible;
                MainWindow.OclussalViewViewPort.Visibility = Visibility.Visible;

                // Lets pending UI work run while all three viewports are visible; their earlier
                // visibility is restored right after.
                Tools.Tools.DoEvents();

                MainWindow.FrontViewViewPort.Visibility = Vis1;
                MainWindow.SideViewViewPort.Visibility = Vis2;
                MainWindow.OclussalViewViewPort.Visibility = Vis3;
                MainWindow.SideShown = true;

                {
                    // Invokes the front-view button handler directly, with null sender and event
                    // args, as if the button had been clicked.
                    MainWindow.FrontViewViewPortButton_Click(null, null);
                }
            }

            if (!MainWindow.LabVersion)
            {
                if (AxisToothVisual != null)
                {
                    // This is the first attachment whose MyTooth is this tooth, or null. It only
                    // serves as a condition below, so a tooth with an attachment gets the views
                    // even when neither it nor its bracket is selected.
                    var atachmentVsiVisual = MainViewModel.VsiList.OfType<AttachmentVsiVisual>().FirstOrDefault(p => Equals(p.MyTooth, this));

                    MainWindow.NewUpdateDistalMesialValues(this, MainViewModel.ModelStatus.Section);

                    ShowTag(MainWindow.tag_visibility);

                    // The views are rebuilt only if this tooth or its bracket is selected, or if
                    // the tooth has an attachment. Otherwise the viewports keep their earlier
                    // contents.
                    if (IsSelected || (MyBracket != null && MyBracket.IsSelected) || atachmentVsiVisual != null)
                    {
                        try
                        {
                            AddBox(false, false, false, false, false, true); // Se actualizan las flechas.
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        // Each viewport gets its own copy because a WPF Visual3D can have only one
                        // parent, so one instance cannot be added to three groups.
                        var winT = new WindowedVisual(this);
                        var winT2 = new WindowedVisual(this);
                        var winT3 = new WindowedVisual(this);

                        WindowedVisual winB = null;
                        WindowedVisual winB2 = null;
                        WindowedVisual winB3 = null;

                        // Bracket copies exist only for a bracket that is present and not removed.
                        // When winB stays null, neither the bracket nor the axis-box copies are
                        // added later.
                        if (MyBracket != null && !MyBracket.Removed)
                        {
                            winB = new WindowedVisual(MyBracket);
                            winB2 = new WindowedVisual(MyBracket);
                            winB3 = new WindowedVisual(MyBracket);
                        }

                        WindowedVisual winA = null;
                        WindowedVisual winA2 = null;
                        WindowedVisual winA3 = null;

                        winA = new WindowedVisual(AxisVisualBox) { Source = AxisVisualBox};
                        // The side and occlusal axis-box copies each get a different IgnoredNames
                        // list. One names the two mesial-distal text elements and the other names
                        // the two height text elements; the front copy has none.
                        winA2 = new WindowedVisual(AxisVisualBox)
                        {
                            IgnoredNames = new List<string> { "bracketMesialDistalText", "bracketMesialDistalText2" },
                            Source = AxisVisualBox
                        };
                        winA3 = new WindowedVisual(AxisVisualBox)
                        {
                            IgnoredNames = new List<string> { "bracketHeightText", "bracketHeightText2" },
                            Source = AxisVisualBox
                        };

                        // The panel changes go through Dispatcher.Invoke from a pool thread, and
                        // the task is awaited. The code below continues only after those changes
                        // have run.
                        await TaskEx.Run(delegate
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                MainWindow.CamerasPanel.Visibility = Visibility.Visible;
                                MainWindow.CamerasPanelGrid.Height = new GridLength(1, GridUnitType.Star);
                                // The bracket movement grid is shown outside aligner mode, or in
                                // aligner mode only when a bracket is selected in the arch
                                // viewport.
                                if (!MainWindow.Aligner || ArcadViewPort.SelectedBracket != null)
                                    MainWindow.BracketMovementsGrid.Visibility = Visibility.Visible;
                            }));
                        });

                        // First() throws if a viewport holds no CuttingPlaneGroup, so each of the
                        // three viewports must contain one.
                        var f = MainWindow.FrontViewViewPort.Children.OfType<CuttingPlaneGroup>().First();
                        var s = MainWindow.SideViewViewPort.Children.OfType<CuttingPlaneGroup>().First();
                        var o = MainWindow.OclussalViewViewPort.Children.OfType<CuttingPlaneGroup>().First();

                        // The previous contents are disposed before the groups are cleared. Clear
                        // alone would drop them without disposing.
                        foreach (var expr in f.Children.OfType<IDisposable>())
                        {
                            expr.Dispose();
                        }

                        foreach (var expr in s.Children.OfType<IDisposable>())
                        {
                            expr.Dispose();
                        }

                        foreach (var expr in o.Children.OfType<IDisposable>())
                        {
                            expr.Dispose();
                        }

                        // para evitar que se pinten tooths con transparencias.
                        f.Children.Clear();
                        s.Children.Clear();
                        o.Children.Clear();

                        f.Children.Add(winT);
                        s.Children.Add(winT2);
                        o.Children.Add(winT3);

                        // Only the side view receives copies of the teeth of the opposite arch
                        // that intersect this tooth.
                        foreach (var tooth in GetIntersectingOpositArchVisual3Ds().ToList())
                        {
                            var w3 = new WindowedVisual(tooth);
                            s.Children.Add(w3);
                        }

                        // The side cutting plane passes through the tooth's Center. Its normal is
                        // the axis' distal direction for an upper-arch tooth and the mesial
                        // direction for a lower one.
                        if (AxisToothVisual != null)
                        {
                            s.IsEnabled = true;
                            s.CuttingPlanes.First().Position = Center;
                            if (ParentTheModel.Arch == Arches.Upper)
                            {
                                s.CuttingPlanes.First().Normal = AxisToothVisual.GetDistal(null);
                            }
                            else
                            {
                                s.CuttingPlanes.First().Normal = AxisToothVisual.GetMesial(null);
                            }
                        }

                        // A clone of the shared tooth material is used, so changes to it do not
                        // reach MainViewModel.ToothMaterial. The front and side copies share this
                        // one instance on both faces; the occlusal copy keeps its own material.
                        var materialGoup = MainViewModel.ToothMaterial.Clone();

                        winT.GetGeometryModel3D().Material = materialGoup;
                        winT.GetGeometryModel3D().BackMaterial = materialGoup;

                        winT2.GetGeometryModel3D().Material = materialGoup;
                        winT2.GetGeometryModel3D().BackMaterial = materialGoup;

                        if (MesialTooth != null)
                        {
                            // The mesial neighbour's material is cloned from the neighbour itself
                            // at opacity 0.2. It is shown in the front and occlusal views only,
                            // with one material instance shared by both copies.
                            var mesialWinT = new WindowedVisual(MesialTooth);
                            var material = MesialTooth.GetGeometryModel3D().Material.Clone();
                            MaterialHelper.ChangeOpacity(material, 0.2);
                            mesialWinT.GetGeometryModel3D().Material = material;
                            mesialWinT.GetGeometryModel3D().BackMaterial = material;
                            f.Children.Add(mesialWinT);

                            var mesialWinTUp = new WindowedVisual(MesialTooth);
                            mesialWinTUp.GetGeometryModel3D().Material = material;
                            mesialWinTUp.GetGeometryModel3D().BackMaterial = material;
                            o.Children.Add(mesialWinTUp);
                        }

                        if (DistalTooth != null)
                        {
                            // The distal neighbour uses a clone of the common tooth material at
                            // opacity 0.5, unlike the mesial one. It is also shown in the front
                            // and occlusal views only.
                            var distalWinT = new WindowedVisual(DistalTooth);
                            var material = MainViewModel.ToothMaterial.Clone();
                            MaterialHelper.ChangeOpacity(material, 0.5);
                            distalWinT.GetGeometryModel3D().Material = material;
                            distalWinT.GetGeometryModel3D().BackMaterial = material;
                            f.Children.Add(distalWinT);

                            var distalWinTUp = new WindowedVisual(DistalTooth);
                            distalWinTUp.GetGeometryModel3D().Material = material;
                            distalWinTUp.GetGeometryModel3D().BackMaterial = material;
                            o.Children.Add(distalWinTUp);
                        }

                        if (winB != null)
                        {
                            f.Children.Add(winB);
                            s.Children.Add(winB2);
                            o.Children.Add(winB3);
                            // Each copy takes the original's final transform, so it sits where the
                            // bracket is placed in the main view.
                            winB.Transform = MyBracket.GetFinalTransform3D();
                            winB2.Transform = MyBracket.GetFinalTransform3D();
                            winB3.Transform = MyBracket.GetFinalTransform3D();

                            // The axis-box copies are shown only when a bracket is present, as in
                            // the main view.
                            f.Children.Add(winA);
                            s.Children.Add(winA2);
                            o.Children.Add(winA3);
                            winA.Transform = AxisVisualBox.GetFinalTransform3D();
                            winA2.Transform = AxisVisualBox.GetFinalTransform3D();
                            winA3.Transform = AxisVisualBox.GetFinalTransform3D();
                        }

                        // Se crean las vistas de los Attachments
                        foreach (var atachment in MainViewModel.VsiList.OfType<AttachmentVsiVisual>().Where(p => Equals(p.MyTooth, this)))
                        {
                            var attFront = new WindowedVisual(atachment);
                            var attSide = new WindowedVisual(atachment);
                            var attSOcclusal = new WindowedVisual(atachment);
                            f.Children.Add(attFront);
                            s.Children.Add(attSide);
                            o.Children.Add(attSOcclusal);
                        }

                        // These updates run after all view contents are in place. Camera changes
                        // come before the zoom calls, which fit each camera to bounds.
                        UpdateOverbiteOverjet(true);

                        // Se actualiza la grafica de oclusión.
                        UpdateOclussogramInThreeView();

                        ChangeCamera3Views();

                        // The front view is fitted to this tooth's copy alone.
                        GarroTors.ZoomExtents(MainWindow.FrontViewViewPort.Camera, MainWindow.FrontViewViewPort.Viewport,
                                    winT.Content.Bounds, 0);

                        // The side view is fitted to the whole side group, including the
                        // opposite-arch teeth, bracket and attachments. The last argument is half
                        // that group's SizeY.
                        GarroTors.ZoomExtents(MainWindow.SideViewViewPort.Camera, MainWindow.SideViewViewPort.Viewport,
                            s.FindBounds(Transform3D.Identity), 0,
                            s.FindBounds(Transform3D.Identity).SizeY / 2);

                        // The occlusal view is fitted to the bounds of this tooth's occlusal copy.
                        GarroTors.ZoomExtents(MainWindow.OclussalViewViewPort.Camera, MainWindow.OclussalViewViewPort.Viewport,
                            winT3.Content.Bounds);
                    }
                }
            }
        }
    }
}
