/*
 * Places the smile bar visuals for the lower and upper arches and handles a few toolbar clicks of
 * the main window. Both bar methods follow one path. If SmileBarVsiVisual objects are already in
 * AllVisuals2, they refresh the lowerBar and upperBar fields: content, bar id, tag base and
 * transform. If not, they run the requirement computation for both arches, build the two bars and
 * position each one with a GarroTors call. Bar id 1 switches from the main requirement to the
 * first aux requirement when that entry is set, and visualId 1 or -1 swaps the bar geometry for a
 * small blue sphere. The JalreNors and ParaSolid variants differ in which requirement computation
 * and positioning call they use and in how an existing bar is moved.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using GarroLix.Modeling;
using GarroLix.Tools;
using DalreMex.Aligners;
using DalreMex.Aligners.Visuals2;
using DalreMex.Extensions;
using DalreMex.Modeling;
using DalreMex.Permissions;
using GarroTor;
using g3;
using HelixToolkit.Wpf;
 
namespace DalreMex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Refreshes or creates the JalreNors smile bars. barId picks the requirement, and 1
        /// selects the aux one when it is present. update decides whether barId is used and stored,
        /// or the bar's current BarId is kept. visualId is written to each base visual as its tag
        /// id, and at 1 or -1 it shows a blue sphere instead of the bar mesh. Example: update false
        /// with lowerBar.BarId 1 keeps bar 1 and uses AuxLowerBarRequirement[0] if that entry is
        /// set.
        /// </summary>
        internal void UpdateJalreNorsBar(int barId = 0, bool update = true, int visualId = 0)
        {
        // The query is lazy, so Any() and the foreach below each enumerate AllVisuals2 anew;
        // whether any bar visual exists decides between refreshing the existing bars and building
        // new ones.
        var moveBarVsisDemand = MainViewModel.AllVisuals2.OfType<SmileBarVsiVisual>();
        // Stays 0 throughout; it is the bar number handed to the requirement computation in the
        // creation branch.
        var currentBarId = 0;

        if (moveBarVsisDemand.Any())
        {
        var lowerReq = MainViewModel.LowerBarRequirement;
        var upperReq = MainViewModel.UpperBarRequirement;
        // Each found visual supplies only its arch and its manipulator position; the changes land
        // on the lowerBar and upperBar fields, not on vsi itself.
        foreach (var vsi in moveBarVsisDemand)
        {
        var mb2 = new MeshBuilder();
        // A sphere of radius 2 on all three axes, centred on the manipulator, with 20 by 10
        // divisions; its content replaces the bar mesh when visualId is 1 or -1.
        mb2.AddEllipsoid(vsi.Manipulator.Position, 2, 2, 2, 20, 10);
        var blueBall = mb2.ToModelVisual3D(Materials.Blue);
        // Identity placeholder; it is only read after a GarroTors call has written it through its
        // out parameter.
        var transformation = Matrix4f.Identity;
        // Any arch other than Lower takes the upper branch.
        if (vsi.Arch == Arches.Lower)
        {
        // A base visual for the lower arch must exist, and its CutPoint must hold a value, or the
        // accesses below throw.
        var baseVisual = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()
        .FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
        var lowerMR = new Rect3D(new Point3D(MainViewModel.MainModelManager.LowerJawBox.Min[0],
        MainViewModel.MainModelManager.LowerJawBox.Min[1],
        MainViewModel.MainModelManager.LowerJawBox.Min[2]),
        new Size3D(MainViewModel.MainModelManager.LowerJawBox.Width,
        MainViewModel.MainModelManager.LowerJawBox.Height,
        MainViewModel.MainModelManager.LowerJawBox.Depth));

        var lbr = MainViewModel.LowerBarRequirement;
        // With update false the bar keeps its own BarId, so a plain refresh keeps the aux choice
        // made earlier; with update true the argument decides.
        var lowerBarId = !update ? lowerBar.BarId : barId;
        // AuxLowerBarRequirement must have an entry at index 0; if that entry is null, bar id 1
        // falls back to the main requirement.
        if (lowerBarId == 1 && MainViewModel.AuxLowerBarRequirement[0] != null)
        {
        lbr = MainViewModel.AuxLowerBarRequirement[0];
        }

        // CreateContent builds the bar geometry from the chosen requirement, so a change of bar id
        // changes the shape shown.
        lowerBar.Content = (visualId == 1 || visualId == -1)
        ? blueBall.Content
        : MainViewModel.CreateContent(lbr);
        // BarId only changes on update, which the read above relies on for later calls made with
        // update false.
        if (update) lowerBar.BarId = barId;

        // The tag base id is set on the base visual before UpdateTagBase runs on that same visual.
        baseVisual.BarTagBaseID = visualId;
        UpdateTagBase(baseVisual);

        // Looks up this arch's base mesh in MainModelManager.Bases by the ALB file's ObjectId; the
        // stored model must be a DMesh3Splitteable or the cast throws.
        DMesh3Splitteable mymodel = ((g3.DMesh3Splitteable)((ModelCommon)MainViewModel.MainModelManager.Bases[baseVisual.ParentTheModel.ALBFile.ObjectId]).Model);
        

        // While no bar is positioned, the pose is recomputed from the mesh; once PositionedBar is
        // set, the earlier placement is kept and only its height moves.
        if (!MainViewModel.PositionedBar)
        {
        // Passes the current X and Z of OffSetBarTransform and the cut point's Y; the requirement
        // goes by ref and the resulting pose comes back in transformation.
        GarroTors.moveStarBarToAlignerPosition(((g3.DMesh3)mymodel), ref lbr, Arches.Lower, lowerBar.OffSetBarTransform.X, baseVisual.CutPoint.Value.Y, lowerBar.OffSetBarTransform.Z, out transformation);
        // Copies the g3 4x4 matrix element by element: entry [r,c] becomes M(r+1)(c+1), and row 3
        // fills OffsetX, OffsetY, OffsetZ and M44, so the translation is read from that row,
        // matching WPF's row-vector layout.
        var barM = new System.Windows.Media.Media3D.Matrix3D(
        (double)transformation[0, 0], (double)transformation[0, 1], (double)transformation[0, 2], (double)transformation[0, 3],
        (double)transformation[1, 0], (double)transformation[1, 1], (double)transformation[1, 2], (double)transformation[1, 3],
        (double)transformation[2, 0], (double)transformation[2, 1], (double)transformation[2, 2], (double)transformation[2, 3],
        (double)transformation[3, 0], (double)transformation[3, 1], (double)transformation[3, 2], (double)transformation[3, 3]);

        lowerBar.FinalTransform3D = new MatrixTransform3D(barM);
        }
        else
        {
        // Rebuilds the current matrix with every element kept except OffsetY, which becomes the
        // cut point's Y. Example: offsets (5, 12, -3) and a cut Y of 8 give offsets (5, 8, -3), so
        // rotation and X/Z position stay and the bar sits at the cut height.
        MatrixTransform3D lowerBarMt = new MatrixTransform3D(new System.Windows.Media.Media3D.Matrix3D(
        lowerBar.FinalTransform3D.Value.M11,
        lowerBar.FinalTransform3D.Value.M12,
        lowerBar.FinalTransform3D.Value.M13,
        lowerBar.FinalTransform3D.Value.M14,

        lowerBar.FinalTransform3D.Value.M21,
        lowerBar.FinalTransform3D.Value.M22,
        lowerBar.FinalTransform3D.Value.M23,
        lowerBar.FinalTransform3D.Value.M24,

        lowerBar.FinalTransform3D.Value.M31,
        lowerBar.FinalTransform3D.Value.M32,
        lowerBar.FinalTransform3D.Value.M33,
        lowerBar.FinalTransform3D.Value.M34,

        lowerBar.FinalTransform3D.Value.OffsetX,
        baseVisual.CutPoint.Value.Y,
        lowerBar.FinalTransform3D.Value.OffsetZ,
        lowerBar.FinalTransform3D.Value.M44));
        lowerBar.FinalTransform3D = lowerBarMt;
        }

        // The bar is always unhidden here, even when visualId 1 or -1 put the blue sphere in as
        // its content.
        lowerBar.IsHidden = false;
        lowerBar.Show();
        }
        else
        {
        // Mirrors the lower branch for the upper arch, with the same preconditions on the base
        // visual and its CutPoint.
        var upperBaseVisual = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()
        .FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);

        var upperMR = new Rect3D(new Point3D(MainViewModel.MainModelManager.UpperJawBox.Min[0],
        MainViewModel.MainModelManager.UpperJawBox.Min[1],
        MainViewModel.MainModelManager.UpperJawBox.Min[2]),
        new Size3D(MainViewModel.MainModelManager.UpperJawBox.Width,
        MainViewModel.MainModelManager.UpperJawBox.Height,
        MainViewModel.MainModelManager.UpperJawBox.Depth));
        // Main upper requirement by default; it is replaced below only for bar id 1 with a
        // non-null aux entry.
        var ubr = MainViewModel.UpperBarRequirement;
        
        DMesh3Splitteable mymodel = ((g3.DMesh3Splitteable)((ModelCommon)MainViewModel.MainModelManager.Bases[upperBaseVisual.ParentTheModel.ALBFile.ObjectId]).Model);

        // Same rule as the lower bar: with update false the bar's stored BarId decides, otherwise
        // the argument does.
        var upperBarId = !update ? upperBar.BarId : barId;
        if (upperBarId == 1 && MainViewModel.AuxUpperBarRequirement[0] != null)
        {
        ubr = MainViewModel.AuxUpperBarRequirement[0];
        }

        if(update) upperBar.BarId = barId;
        upperBaseVisual.BarTagBaseID = visualId;
        UpdateTagBase(upperBaseVisual);
        // Here content is set after the tag update, the reverse of the lower branch; the two steps
        // act on different objects.
        upperBar.Content = (visualId == 1 || visualId == -1)
        ? blueBall.Content
        : MainViewModel.CreateContent(ubr);
        // Same choice as for the lower bar: recompute from the mesh, or keep the pose and reset
        // only OffsetY to the cut height.
        if (!MainViewModel.PositionedBar)
        {
        GarroTors.moveStarBarToAlignerPosition(((g3.DMesh3)mymodel), ref ubr, Arches.Upper, upperBar.OffSetBarTransform.X, upperBaseVisual.CutPoint.Value.Y, upperBar.OffSetBarTransform.Z, out transformation);
        // Entry [r,c] of the g3 matrix maps to M(r+1)(c+1), with row 3 giving the WPF offsets.
        var barM = new System.Windows.Media.Media3D.Matrix3D(
        (double)transformation[0, 0], (double)transformation[0, 1], (double)transformation[0, 2], (double)transformation[0, 3],
        (double)transformation[1, 0], (double)transformation[1, 1], (double)transformation[1, 2], (double)transformation[1, 3],
        (double)transformation[2, 0], (double)transformation[2, 1], (double)transformation[2, 2], (double)transformation[2, 3],
        (double)transformation[3, 0], (double)transformation[3, 1], (double)transformation[3, 2], (double)transformation[3, 3]);
        upperBar.FinalTransform3D = new MatrixTransform3D(barM);
        }
        else
        {
        // Keeps every element of the current upper matrix except OffsetY, which comes from the
        // upper base's cut point.
        MatrixTransform3D upperBarMt = new MatrixTransform3D(new System.Windows.Media.Media3D.Matrix3D(
        upperBar.FinalTransform3D.Value.M11,
        upperBar.FinalTransform3D.Value.M12,
        upperBar.FinalTransform3D.Value.M13,
        upperBar.FinalTransform3D.Value.M14,

        upperBar.FinalTransform3D.Value.M21,
        upperBar.FinalTransform3D.Value.M22,
        upperBar.FinalTransform3D.Value.M23,
        upperBar.FinalTransform3D.Value.M24,

        upperBar.FinalTransform3D.Value.M31,
        upperBar.FinalTransform3D.Value.M32,
        upperBar.FinalTransform3D.Value.M33,
        upperBar.FinalTransform3D.Value.M34,

        upperBar.FinalTransform3D.Value.OffsetX,
        upperBaseVisual.CutPoint.Value.Y,
        upperBar.FinalTransform3D.Value.OffsetZ,
        upperBar.FinalTransform3D.Value.M44));
        upperBar.FinalTransform3D = upperBarMt;
        }

        upperBar.IsHidden = false;
        upperBar.Show();
        }
        }
        }
        else
        {
        // Runs the requirement computation for both arches before the bars are built from
        // LowerBarRequirement and UpperBarRequirement; currentBarId is still 0, so it is asked for
        // bar 0 whatever barId says.
        MainViewModel.ComputeJalreNorsRequirementBase(currentBarId, false, Arches.Both);
        // Both base visuals must exist, since their CutPoint and model are read below without
        // checks.
        var lowerBaseVisual = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()
        .FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
        var upperBaseVisual = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()
        .FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);


        // New bar objects replace the lowerBar and upperBar fields; their content comes from the
        // main requirements, while the aux requirement chosen below for bar id 1 only feeds the
        // positioning call.
        lowerBar = new SmileBarVsiVisual(lowerBaseVisual, ViewPort1, MainViewModel.LowerModel,
        MainViewModel.CreateContent(MainViewModel.LowerBarRequirement));

        upperBar = new SmileBarVsiVisual(upperBaseVisual, ViewPort1, MainViewModel.UpperModel,
        MainViewModel.CreateContent(MainViewModel.UpperBarRequirement));


        // Transform is reset to identity; the placement is held in FinalTransform3D, which is set
        // after the GarroTors call.
        lowerBar.Transform = Transform3D.Identity;
        lowerBar.ObjectId = "LowerBestSmileBar";
        var lowerMR = new Rect3D(new Point3D(MainViewModel.MainModelManager.LowerJawBox.Min[0],
        MainViewModel.MainModelManager.LowerJawBox.Min[1],
        MainViewModel.MainModelManager.LowerJawBox.Min[2]),
        new Size3D(MainViewModel.MainModelManager.LowerJawBox.Width,
        MainViewModel.MainModelManager.LowerJawBox.Height,
        MainViewModel.MainModelManager.LowerJawBox.Depth));

        var upperMR = new Rect3D(new Point3D(MainViewModel.MainModelManager.UpperJawBox.Min[0],
        MainViewModel.MainModelManager.UpperJawBox.Min[1],
        MainViewModel.MainModelManager.UpperJawBox.Min[2]),
        new Size3D(MainViewModel.MainModelManager.UpperJawBox.Width,
        MainViewModel.MainModelManager.UpperJawBox.Height,
        MainViewModel.MainModelManager.UpperJawBox.Depth));

        // Both arch meshes are fetched up front by the base visuals' ALB ObjectIds; each model
        // must be a DMesh3Splitteable.
        DMesh3Splitteable LowerModel = ((g3.DMesh3Splitteable)((ModelCommon)MainViewModel.MainModelManager.Bases[lowerBaseVisual.ParentTheModel.ALBFile.ObjectId]).Model);
        DMesh3Splitteable UpperModel = ((g3.DMesh3Splitteable)((ModelCommon)MainViewModel.MainModelManager.Bases[upperBaseVisual.ParentTheModel.ALBFile.ObjectId]).Model);
        g3.Matrix4f transformation = g3.Matrix4f.Identity;

          var lbr = MainViewModel.LowerBarRequirement;

          // Same bar id 1 rule as the refresh path, but barId is always used here because the bars
          // are new.
          if (barId == 1 && MainViewModel.AuxLowerBarRequirement[0] != null)
          {
          lbr = MainViewModel.AuxLowerBarRequirement[0];
          }

          lowerBar.BarId = barId;
        // New bars start with zero X and Z offsets, so only the cut point's Y and the mesh shape
        // the returned transformation.
        GarroTors.moveStarBarToAlignerPosition((g3.DMesh3)LowerModel, ref lbr, Arches.Lower, 0, lowerBaseVisual.CutPoint.Value.Y, 0, out transformation);
        // Same element-by-element copy as above, with row 3 of the g3 matrix becoming the WPF
        // offsets.
        var barM1 = new System.Windows.Media.Media3D.Matrix3D(
        (double)transformation[0, 0], (double)transformation[0, 1], (double)transformation[0, 2], (double)transformation[0, 3],
        (double)transformation[1, 0], (double)transformation[1, 1], (double)transformation[1, 2], (double)transformation[1, 3],
        (double)transformation[2, 0], (double)transformation[2, 1], (double)transformation[2, 2], (double)transformation[2, 3],
        (double)transformation[3, 0], (double)transformation[3, 1], (double)transformation[3, 2], (double)transformation[3, 3]);
        lowerBar.FinalTransform3D = new MatrixTransform3D(barM1);
        
        upperBar.Transform = Transform3D.Identity;
        upperBar.ObjectId = "UpperBestSmileBar";

        transformation = g3.Matrix4f.Identity;

          var ubr = MainViewModel.UpperBarRequirement;

          if (barId == 1 && MainViewModel.AuxUpperBarRequirement[0] != null)
          {
          ubr = MainViewModel.AuxUpperBarRequirement[0];
          }

        upperBar.BarId = barId;
        // Upper counterpart of the lower call, with zero X and Z offsets and the upper cut point's
        // Y.
        GarroTors.moveStarBarToAlignerPosition((g3.DMesh3)UpperModel, ref ubr, Arches.Upper, 0, upperBaseVisual.CutPoint.Value.Y, 0, out transformation);
        var barM2 = new System.Windows.Media.Media3D.Matrix3D(
        (double)transformation[0, 0], (double)transformation[0, 1], (double)transformation[0, 2], (double)transformation[0, 3],
        (double)transformation[1, 0], (double)transformation[1, 1], (double)transformation[1, 2], (double)transformation[1, 3],
        (double)transformation[2, 0], (double)transformation[2, 1], (double)transformation[2, 2], (double)transformation[2, 3],
        (double)transformation[3, 0], (double)transformation[3, 1], (double)transformation[3, 2], (double)transformation[3, 3]);
        upperBar.FinalTransform3D = new MatrixTransform3D(barM2);

        // New bars start hidden when visualId is 1 or -1, unlike the refresh path, which always
        // unhides them.
        lowerBar.IsHidden = (visualId == 1 || visualId == -1);
        upperBar.IsHidden = (visualId == 1 || visualId == -1);

        lowerBar.Show();
        upperBar.Show();
        }
    }
        /// <summary>
        /// Computes Parasolid smile bar requirements for both arches, or moves an existing bar visual if one is already present.<br/>
        /// This is a copy of <see cref="UpdateJalreNorsBar"/>, given bar transformations are different for parasolid bars.
        /// </summary>
        internal void UpdateParaSolidBar(int barId = 0, bool update = true, int visualId = 0)
        {
            // Follows the same flow as UpdateJalreNorsBar. Existing bars never get a freshly
            // computed pose, and new bars use the ParaSolid requirement computation and
            // positioning call.
            var moveBarVsisDemand = MainViewModel.AllVisuals2.OfType<SmileBarVsiVisual>();
            var currentBarId = 0;

            if (moveBarVsisDemand.Any())
            {
                foreach (var vsi in moveBarVsisDemand)
                {
                    var mb2 = new MeshBuilder();
                    // Sphere of radius 2 at the manipulator, used as content when visualId is 1 or
                    // -1.
                    mb2.AddEllipsoid(vsi.Manipulator.Position, 2, 2, 2, 20, 10);
                    var blueBall = mb2.ToModelVisual3D(Materials.Blue);
                    var transformation = Matrix4f.Identity;
                    if (vsi.Arch == Arches.Lower)
                    {
                        var baseVisual = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()
                        .FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                        var lowerMR = new Rect3D(new Point3D(MainViewModel.MainModelManager.LowerJawBox.Min[0],
                        MainViewModel.MainModelManager.LowerJawBox.Min[1],
                        MainViewModel.MainModelManager.LowerJawBox.Min[2]),
                        new Size3D(MainViewModel.MainModelManager.LowerJawBox.Width,
                        MainViewModel.MainModelManager.LowerJawBox.Height,
                        MainViewModel.MainModelManager.LowerJawBox.Depth));

                        var lbr = MainViewModel.LowerBarRequirement;
                        // With update false the bar keeps its stored BarId; otherwise barId
                        // decides and is stored below.
                        var lowerBarId = !update ? lowerBar.BarId : barId;
                        if (lowerBarId == 1 && MainViewModel.AuxLowerBarRequirement[0] != null)
                        {
                            lbr = MainViewModel.AuxLowerBarRequirement[0];
                        }

                        // CreateContent turns the chosen requirement into bar geometry unless the
                        // blue sphere is requested.
                        lowerBar.Content = (visualId == 1 || visualId == -1)
                        ? blueBall.Content
                        : MainViewModel.CreateContent(lbr);
                        if (update) lowerBar.BarId = barId;

                        baseVisual.BarTagBaseID = visualId;
                        UpdateTagBase(baseVisual);

                        DMesh3Splitteable mymodel = ((g3.DMesh3Splitteable)((ModelCommon)MainViewModel.MainModelManager.Bases[baseVisual.ParentTheModel.ALBFile.ObjectId]).Model);

                        // There is no PositionedBar check, so an existing ParaSolid bar always
                        // keeps its matrix and only has OffsetY set to the lower cut point's Y;
                        // lowerBar.FinalTransform3D must already hold a transform when this path
                        // runs.
                        MatrixTransform3D lowerBarMt = new MatrixTransform3D(new System.Windows.Media.Media3D.Matrix3D(
                        lowerBar.FinalTransform3D.Value.M11,
                        lowerBar.FinalTransform3D.Value.M12,
                        lowerBar.FinalTransform3D.Value.M13,
                        lowerBar.FinalTransform3D.Value.M14,

                        lowerBar.FinalTransform3D.Value.M21,
                        lowerBar.FinalTransform3D.Value.M22,
                        lowerBar.FinalTransform3D.Value.M23,
                        lowerBar.FinalTransform3D.Value.M24,

                        lowerBar.FinalTransform3D.Value.M31,
                        lowerBar.FinalTransform3D.Value.M32,
                        lowerBar.FinalTransform3D.Value.M33,
                        lowerBar.FinalTransform3D.Value.M34,

                        lowerBar.FinalTransform3D.Value.OffsetX,
                        baseVisual.CutPoint.Value.Y,
                        lowerBar.FinalTransform3D.Value.OffsetZ,
                        lowerBar.FinalTransform3D.Value.M44));
                        lowerBar.FinalTransform3D = lowerBarMt;

                        // Always unhidden on refresh, as in the JalreNors version.
                        lowerBar.IsHidden = false;
                        lowerBar.Show();
                    }
                    else
                    {
                        var upperBaseVisual = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()
                        .FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);

                        var upperMR = new Rect3D(new Point3D(MainViewModel.MainModelManager.UpperJawBox.Min[0],
                        MainViewModel.MainModelManager.UpperJawBox.Min[1],
                        MainViewModel.MainModelManager.UpperJawBox.Min[2]),
                        new Size3D(MainViewModel.MainModelManager.UpperJawBox.Width,
                        MainViewModel.MainModelManager.UpperJawBox.Height,
                        MainViewModel.MainModelManager.UpperJawBox.Depth));
                        var ubr = MainViewModel.UpperBarRequirement;

                        DMesh3Splitteable mymodel = ((g3.DMesh3Splitteable)((ModelCommon)MainViewModel.MainModelManager.Bases[upperBaseVisual.ParentTheModel.ALBFile.ObjectId]).Model);

                        // Same bar id rule as the lower branch, applied to the upper bar and its
                        // aux entry.
                        var upperBarId = !update ? upperBar.BarId : barId;
                        if (upperBarId == 1 && MainViewModel.AuxUpperBarRequirement[0] != null)
                        {
                            ubr = MainViewModel.AuxUpperBarRequirement[0];
                        }

                        if (update) upperBar.BarId = barId;
                        upperBaseVisual.BarTagBaseID = visualId;
                        UpdateTagBase(upperBaseVisual);
                        upperBar.Content = (visualId == 1 || visualId == -1)
                        ? blueBall.Content
                        : MainViewModel.CreateContent(ubr);

                        // Keeps the current upper matrix and replaces only OffsetY with the upper
                        // base's cut point Y.
                        MatrixTransform3D upperBarMt = new MatrixTransform3D(new System.Windows.Media.Media3D.Matrix3D(
                        upperBar.FinalTransform3D.Value.M11,
                        upperBar.FinalTransform3D.Value.M12,
                        upperBar.FinalTransform3D.Value.M13,
                        upperBar.FinalTransform3D.Value.M14,

                        upperBar.FinalTransform3D.Value.M21,
                        upperBar.FinalTransform3D.Value.M22,
                        upperBar.FinalTransform3D.Value.M23,
                        upperBar.FinalTransform3D.Value.M24,

                        upperBar.FinalTransform3D.Value.M31,
                        upperBar.FinalTransform3D.Value.M32,
                        upperBar.FinalTransform3D.Value.M33,
                        upperBar.FinalTransform3D.Value.M34,

                        upperBar.FinalTransform3D.Value.OffsetX,
                        upperBaseVisual.CutPoint.Value.Y,
                        upperBar.FinalTransform3D.Value.OffsetZ,
                        upperBar.FinalTransform3D.Value.M44));
                        upperBar.FinalTransform3D = upperBarMt;

                        upperBar.IsHidden = false;
                        upperBar.Show();
                    }
                }
            }
            else
            {
                // The ParaSolid requirement computation runs for both arches with bar 0, since
                // currentBarId is still 0.
                MainViewModel.ComputeParaSolidRequirementBase(currentBarId, false, Arches.Both);
                var lowerBaseVisual = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()
                .FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                var upperBaseVisual = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()
                .FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);


                // Bars are built from the main requirements just computed; the aux choice below
                // only affects positioning.
                lowerBar = new SmileBarVsiVisual(lowerBaseVisual, ViewPort1, MainViewModel.LowerModel,
                MainViewModel.CreateContent(MainViewModel.LowerBarRequirement));

                upperBar = new SmileBarVsiVisual(upperBaseVisual, ViewPort1, MainViewModel.UpperModel,
                MainViewModel.CreateContent(MainViewModel.UpperBarRequirement));


                lowerBar.Transform = Transform3D.Identity;
                lowerBar.ObjectId = "LowerBestSmileBar";
                var lowerMR = new Rect3D(new Point3D(MainViewModel.MainModelManager.LowerJawBox.Min[0],
                MainViewModel.MainModelManager.LowerJawBox.Min[1],
                MainViewModel.MainModelManager.LowerJawBox.Min[2]),
                new Size3D(MainViewModel.MainModelManager.LowerJawBox.Width,
                MainViewModel.MainModelManager.LowerJawBox.Height,
                MainViewModel.MainModelManager.LowerJawBox.Depth));

                var upperMR = new Rect3D(new Point3D(MainViewModel.MainModelManager.UpperJawBox.Min[0],
                MainViewModel.MainModelManager.UpperJawBox.Min[1],
                MainViewModel.MainModelManager.UpperJawBox.Min[2]),
                new Size3D(MainViewModel.MainModelManager.UpperJawBox.Width,
                MainViewModel.MainModelManager.UpperJawBox.Height,
                MainViewModel.MainModelManager.UpperJawBox.Depth));

                DMesh3Splitteable LowerModel = ((g3.DMesh3Splitteable)((ModelCommon)MainViewModel.MainModelManager.Bases[lowerBaseVisual.ParentTheModel.ALBFile.ObjectId]).Model);
                DMesh3Splitteable UpperModel = ((g3.DMesh3Splitteable)((ModelCommon)MainViewModel.MainModelManager.Bases[upperBaseVisual.ParentTheModel.ALBFile.ObjectId]).Model);
                g3.Matrix4f transformation = g3.Matrix4f.Identity;

                var lbr = MainViewModel.LowerBarRequirement;

                if (barId == 1 && MainViewModel.AuxLowerBarRequirement[0] != null)
                {
                    lbr = MainViewModel.AuxLowerBarRequirement[0];
                }

                lowerBar.BarId = barId;
                // Calls the ParaSolid positioning with X offset 0, the lower cut point's Y and -25
                // as the last offset, where the JalreNors path passes 0; the pose comes back
                // through transformation.
                GarroTors.moveParaSolidToAlignerPosition((g3.DMesh3)LowerModel, ref lbr, Arches.Lower, 0, lowerBaseVisual.CutPoint.Value.Y, -25, out transformation);

                // Entry [r,c] maps to M(r+1)(c+1), and row 3 fills the WPF offsets.
                var barM1 = new System.Windows.Media.Media3D.Matrix3D(
                (double)transformation[0, 0], (double)transformation[0, 1], (double)transformation[0, 2], (double)transformation[0, 3],
                (double)transformation[1, 0], (double)transformation[1, 1], (double)transformation[1, 2], (double)transformation[1, 3],
                (double)transformation[2, 0], (double)transformation[2, 1], (double)transformation[2, 2], (double)transformation[2, 3],
                (double)transformation[3, 0], (double)transformation[3, 1], (double)transformation[3, 2], (double)transformation[3, 3]);
                lowerBar.FinalTransform3D = new MatrixTransform3D(barM1);

                upperBar.Transform = Transform3D.Identity;
                upperBar.ObjectId = "UpperBestSmileBar";

                transformation = g3.Matrix4f.Identity;

                var ubr = MainViewModel.UpperBarRequirement;

                if (barId == 1 && MainViewModel.AuxUpperBarRequirement[0] != null)
                {
                    ubr = MainViewModel.AuxUpperBarRequirement[0];
                }

                upperBar.BarId = barId;
                // Upper counterpart: X offset 0, the upper cut point's Y and the same -25 as the
                // lower bar.
                GarroTors.moveParaSolidToAlignerPosition((g3.DMesh3)UpperModel, ref ubr, Arches.Upper, 0, upperBaseVisual.CutPoint.Value.Y, -25, out transformation);
                var barM2 = new System.Windows.Media.Media3D.Matrix3D(
                (double)transformation[0, 0], (double)transformation[0, 1], (double)transformation[0, 2], (double)transformation[0, 3],
                (double)transformation[1, 0], (double)transformation[1, 1], (double)transformation[1, 2], (double)transformation[1, 3],
                (double)transformation[2, 0], (double)transformation[2, 1], (double)transformation[2, 2], (double)transformation[2, 3],
                (double)transformation[3, 0], (double)transformation[3, 1], (double)transformation[3, 2], (double)transformation[3, 3]);
                upperBar.FinalTransform3D = new MatrixTransform3D(barM2);

                // Hidden at creation when visualId is 1 or -1, as in the JalreNors path.
                lowerBar.IsHidden = (visualId == 1 || visualId == -1);
                upperBar.IsHidden = (visualId == 1 || visualId == -1);

                lowerBar.Show();
                upperBar.Show();
            }
        }
        /// <summary>
        /// Forwards to the convert handler with the same sender and arguments.
        /// </summary>
        private void ConvertToAlignersBn_Click(object sender, RoutedEventArgs e) => ConvertToAlignerBn_OnClick(sender, e);

        private void PrecisionModeCb_Click(object sender, RoutedEventArgs e)
        {
        // The check state is flipped by hand, and the context menu item named Bracket Precision
        // Mode is set to match, so both show the same state before the view model update.
        PrecisionModeCb.IsChecked = !PrecisionModeCb.IsChecked;
        ViewPort1.GalronexContextMenu.GetMenuItem("Bracket Precision Mode").IsChecked = PrecisionModeCb.IsChecked;
        // Update runs after both controls hold the new precision state.
        MainViewModel.Update(false);
        }

        /// <summary>
        /// Undo is done by ReviseSetupControl; this click only forwards to it.
        /// </summary>
        private void UndoToothRevisionsBn_Click(object sender, RoutedEventArgs e) => ReviseSetupControl.OnUndoTransformationClick();

        private void PrintBarEnabledCb_Click(object sender, RoutedEventArgs e)
        {
        // The flag is flipped before ChangeTagMode, so any read of it inside that call sees the
        // new state.
        PrintBarEnabledCb.IsChecked = !PrintBarEnabledCb.IsChecked;
        ChangeTagMode();

        }
        private void gumTagCb_Click(object sender, RoutedEventArgs e)
        {
        // Same order as the print bar toggle: flip first, then ChangeTagMode.
        gumTagCb.IsChecked = !gumTagCb.IsChecked;
        ChangeTagMode();
        }
    }
}
