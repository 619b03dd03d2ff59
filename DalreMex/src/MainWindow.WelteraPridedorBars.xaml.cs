/*
 * Places a reference bar mesh on each dental arch for two portals, and handles two toolbar toggle
 * buttons. Both placement methods share the lowerBar and upperBar fields. If no SmileBarVsiVisual
 * is in AllVisuals2 yet, a call computes the requirement meshes, builds both bars and places them
 * with zero side offsets. If bar visuals already exist, a call picks a mesh variant, recomputes
 * each bar's matrix from its stored offsets and the arch's cut point height, and swaps its content
 * and transform. Each placement routine returns a Matrix4f that is copied row by row into a WPF
 * Matrix3D.
 */
#define TEST_DETAILED_LOG
using DalreMex.Annotations;
using DalreMex.Commands_Undo_Redo;
using DalreMex.CustomUIs;
using DalreMex.Extensions;
using DalreMex.Helpers;
using DalreMex.Modeling;
using DigitalRune.Mathematics.Interpolation;
using FontAwesome.WPF;
using g3;
using Microsoft.Threading;
using MouthRevealAnimation;
using Newtonsoft.Json;
using SmileSharp.Treatments;
using RP.Math.G3Extensions;
using RP.SmileLink.Processing;
using RP.UI;
using RP.UI.WPF.Interfaces;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using GarroTor.Portals.WelteraInterface;
using DalreMex.Aligners;
using DalreMex.Helpers.Ralberix;
using GarroTor.Portals.WelteraComs;
using GarroLix.Customers;
using GarroLix.Modeling;
using GarroLix.Tools;
using DigitalRune.Geometry;
using DigitalRune.Mathematics;
using Microsoft.WindowsAzure.Storage.RetryPolicies;
using Mindscape.Raygun4Net;
using Rect3D = System.Windows.Media.Media3D.Rect3D;
using GarroTor;
using GarroTor.GalronexEx;
using GarroTor.GalronexToolBox;
using GarroTor.GalronexLoggging;
using GarroTor.Portals;
using DalreMex.Dental_Tools;
using DalreMex.Modified_UI_Screens;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using System.Windows.Threading;
using HelixToolkit.Wpf;
using System.Diagnostics.Eventing.Reader;
using Ionic.Zip;
using Mindscape.Raygun4Net.Builders;
using Model3DGroup = System.Windows.Media.Media3D.Model3DGroup;
using Path = System.IO.Path;
using Rect = System.Windows.Rect;
using MeshBuilder = HelixToolkit.Wpf.MeshBuilder;
using DalreMex.Properties;
using System.Xml.Serialization;
using DalreMex.Arch_Width;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using DalreMex.Table_Of_Movements.Objects;
using GalronexCommon;
using System.Windows.Shapes;
using TreeviewHelper;
using DalreMex.Life_AE;
using DalreMex.Dental_Tools.Interproximal_Reduction;
using DalreMex.Helpers.Ralberix.Objects;
using Forms = System.Windows.Forms;
using DalreMex.Class_Brushes;
using System.Windows.Media.Animation;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Places the reference bar on each arch for the Weltera portal. The first call creates
        /// lowerBar and upperBar; later calls reuse them and only swap mesh, transform and
        /// visibility. index picks the bar variant: 0 is the base requirement mesh, and 1 to 3 pick
        /// AuxLower/UpperBarRequirement[index - 1], falling back to the base mesh when that slot is
        /// null. Any other index matches no case and leaves an empty DMesh3. visualId 1 or -1 shows
        /// a small sphere instead of the bar mesh, or hides the bars on first creation.
        /// </summary>
        internal void UpdateWelteraAlignersBar( int index = 0, bool update = true, int visualId = 0 )
        {
            // The reference id is checked only to show a warning. The method goes on to place the
            // bars whether or not the id is set, and the caller gets no return value to tell the
            // two cases apart.
            if (string.IsNullOrWhiteSpace(_portalConfig.WelteraId))
            {
                System.Windows.MessageBox.Show("Invalid Order's reference number", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Existing bar visuals in AllVisuals2 choose the path: if any are present, the bars
            // were built earlier and are reused; if none, the else branch builds lowerBar and
            // upperBar. OfType is lazy, so Any and the loop below each enumerate AllVisuals2
            // again.
            var vsis = MainViewModel.AllVisuals2.OfType<SmileBarVsiVisual>();
            if (vsis.Any())
            {

                // With update false, the lower bar keeps the variant it already shows, read from
                // lowerBar.BarId, and index is ignored. Example: BarId is 2 and the call is (0,
                // false), so barId is 2 and AuxLowerBarRequirement[1] is used when it is set.
                var barId = !update ? lowerBar.BarId : index;
                // Assigned up front because the switch has no default case, and C# requires best
                // to be definitely assigned before it is passed to CreateContent and the placement
                // call.
                DMesh3 best = new DMesh3();

                // Each non-zero case tests its aux slot for null before using it, so a variant
                // that was never computed falls back to the base mesh. Example: barId 3 with
                // AuxLowerBarRequirement[2] null yields LowerBarRequirement, the same mesh as
                // barId 0.
                switch ( barId )
                {
                    case 1:
                        if (MainViewModel.AuxLowerBarRequirement[0 ] != null)
                        {
                            best = MainViewModel.AuxLowerBarRequirement[ 0 ];
                        }
                        else
                        {
                            best = MainViewModel.LowerBarRequirement;
                        }
                        break;
                    case 2:
                        if (MainViewModel.AuxLowerBarRequirement[ 1 ] != null)
                        {
                            best = MainViewModel.AuxLowerBarRequirement[ 1 ];
                        }
                        else
                        {
                            best = MainViewModel.LowerBarRequirement;
                        }
                        break;
                    case 3:
                        if (MainViewModel.AuxLowerBarRequirement[ 2 ] != null)
                        {
                            best = MainViewModel.AuxLowerBarRequirement[ 2 ];
                        }
                        else
                        {
                            best = MainViewModel.LowerBarRequirement;
                        }
                        break;
                    case 0:
                        best = MainViewModel.LowerBarRequirement;
                        break;
                }

                // This is the same lookup against the upper lists. It reads upperBar.BarId rather
                // than the lower one, so with update false each bar keeps its own variant even if
                // the two ids differ.
                var barId2 = !update ? upperBar.BarId : index;
                DMesh3 best2 = new DMesh3();

                switch ( barId2 )
                {
                    case 1:
                        if (MainViewModel.AuxUpperBarRequirement[ 0 ] != null)
                        {
                            best2 = MainViewModel.AuxUpperBarRequirement[ 0 ];
                        }
                        else
                        {
                            best2 = MainViewModel.UpperBarRequirement;
                        }
                        break;
                    case 2:
                        if (MainViewModel.AuxUpperBarRequirement[ 1 ] != null)
                        {
                            best2 = MainViewModel.AuxUpperBarRequirement[ 1 ];
                        }
                        else
                        {
                            best2 = MainViewModel.UpperBarRequirement;
                        }
                        break;
                    case 3:
                        if (MainViewModel.AuxUpperBarRequirement[ 2 ] != null)
                        {
                            best2 = MainViewModel.AuxUpperBarRequirement[ 2 ];
                        }
                        else
                        {
                            best2 = MainViewModel.UpperBarRequirement;
                        }
                        break;
                    case 0:
                        best2 = MainViewModel.UpperBarRequirement;
                        break;
                }

                // Each existing bar visual is visited, but only its Arch and its manipulator
                // position are read from vsi. The changes are written to the lowerBar or upperBar
                // field for that arch. Both variant meshes are resolved before the loop, so each
                // pass only places and redraws.
                foreach (var vsi in vsis)
                {
                    var mb = new MeshBuilder();
                    // A blue sphere of radius 2, with 20 by 10 divisions, is built around the
                    // manipulator's position on every pass. It becomes the bar's content only when
                    // visualId is 1 or -1.
                    mb.AddEllipsoid(vsi.Manipulator.Position, 2, 2, 2, 20, 10);
                    var sphere = mb.ToModelVisual3D(Materials.Blue);

                    // This only gives mx a starting value; the placement call assigns it through
                    // its out parameter.
                    Matrix4f mx = Matrix4f.Identity;
                    if (vsi.Arch == Arches.Lower)
                    {
                        // The lower arch's model visual supplies the key of the base model and the
                        // cut point height. FirstOrDefault takes the first visual whose parent
                        // model is on the lower arch.
                        var arch2DView = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                        // BarId changes only when update is true, so a redraw with update false
                        // keeps the stored id that chose barId above.
                        if (update)
                        {
                            lowerBar.BarId = index;
                        }
                        // Computes the bar's matrix from the arch's base mesh, looked up in Bases
                        // by the model's ALB file object id, and from the chosen variant mesh. The
                        // X and Z offsets come from the bar's stored OffSetBarTransform, but the
                        // height is always the arch's current cut point Y. So after the cut point
                        // moves, the next call moves the bar even with update false.
                        GarroTor.GarroTors.moveWelteraBarToAlignerPosition((DMesh3)((ModelCommon)MainViewModel.MainModelManager.Bases[arch2DView.ParentTheModel.ALBFile.ObjectId]).Model, best,
                            Arches.Lower,
                            lowerBar.OffSetBarTransform.X,
                            arch2DView.CutPoint.Value.Y,
                            lowerBar.OffSetBarTransform.Z,
                            out mx);

                        // Matrix3D's sixteen-value constructor takes M11 to M14, M21 to M24 and
                        // M31 to M34, then OffsetX, OffsetY, OffsetZ and M44. A straight row-major
                        // copy therefore turns row 3 of mx into the translation used by WPF.
                        var matrix3D = new Matrix3D(
                            mx[ 0, 0 ], mx[ 0, 1 ], mx[ 0, 2 ], mx[ 0, 3 ],
                            mx[ 1, 0 ], mx[ 1, 1 ], mx[ 1, 2 ], mx[ 1, 3 ],
                            mx[ 2, 0 ], mx[ 2, 1 ], mx[ 2, 2 ], mx[ 2, 3 ],
                            mx[ 3, 0 ], mx[ 3, 1 ], mx[ 3, 2 ], mx[ 3, 3 ]);

                        // A visualId of 1 or -1 swaps the bar mesh for the sphere. Any other value
                        // rebuilds WPF content from the chosen mesh, so the content is recreated
                        // on every call.
                        lowerBar.Content = (visualId == 1 || visualId == -1) ? sphere.Content : MainViewModel.CreateContent(best);
                        // The tag id is stored on the arch view before UpdateTagBase runs, so the
                        // refresh sees the same visualId that chose the content.
                        arch2DView.BarTagBaseID = visualId;
                        UpdateTagBase( arch2DView );
                        // The placement goes into FinalTransform3D; the visual's own Transform was
                        // set to identity when the bar was built.
                        lowerBar.FinalTransform3D = new MatrixTransform3D(matrix3D);
                        // This path always clears IsHidden, unlike first creation. Example: a
                        // first call with visualId -1 builds hidden bars; a later call with
                        // visualId 1 makes them visible, showing the sphere at the manipulator
                        // position.
                        lowerBar.IsHidden = false;
                        lowerBar.Show();
                    }
                    else
                    {
                        // The upper branch mirrors the lower branch step for step, using upperBar,
                        // the upper arch view and best2. A change to one branch needs the matching
                        // change in the other.
                        var arch2DView = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);
                        if (update)
                        {
                            upperBar.BarId = index;
                        }
                        // Uses the upper bar's own stored offsets, so each arch keeps the offsets
                        // it was last given, independent of the other.
                        GarroTor.GarroTors.moveWelteraBarToAlignerPosition((DMesh3)((ModelCommon)MainViewModel.MainModelManager.Bases[arch2DView.ParentTheModel.ALBFile.ObjectId]).Model, best2,
                       Arches.Upper,
                       upperBar.OffSetBarTransform.X,
                       arch2DView.CutPoint.Value.Y,
                       upperBar.OffSetBarTransform.Z,
                       out mx);

                        var matrix3D = new Matrix3D(
                            mx[ 0, 0 ], mx[ 0, 1 ], mx[ 0, 2 ], mx[ 0, 3 ],
                            mx[ 1, 0 ], mx[ 1, 1 ], mx[ 1, 2 ], mx[ 1, 3 ],
                            mx[ 2, 0 ], mx[ 2, 1 ], mx[ 2, 2 ], mx[ 2, 3 ],
                            mx[ 3, 0 ], mx[ 3, 1 ], mx[ 3, 2 ], mx[ 3, 3 ]);
                        // The same sphere-or-mesh choice as for the lower bar, this time using the
                        // upper variant mesh best2.
                        upperBar.Content = (visualId == 1 || visualId == -1) ? sphere.Content : MainViewModel.CreateContent(best2);
                        arch2DView.BarTagBaseID = visualId;
                        UpdateTagBase( arch2DView );
                        upperBar.FinalTransform3D = new MatrixTransform3D(matrix3D);
                        upperBar.IsHidden = false;
                        upperBar.Show();
                    }
                }
            }
            else
            {

                // The requirement meshes are computed only on this first-creation path, before the
                // lookup reads LowerBarRequirement, UpperBarRequirement and the aux lists. The
                // reuse path above depends on them still holding these results.
                MainViewModel.ComputeWelteraAlignersRequirementBase(0, false);
                DMesh3 best = new DMesh3();
              
                // Here index chooses the variant for both arches directly, because no BarId exists
                // yet; update plays no part in the choice.
                switch ( index )
                {
                    case 1:
                        if (MainViewModel.AuxLowerBarRequirement[ 0 ] != null)
                        {
                            best = MainViewModel.AuxLowerBarRequirement[ 0 ];
                        }
                        else
                        {
                            best = MainViewModel.LowerBarRequirement;
                        }
                        break;
                    case 2:
                        if (MainViewModel.AuxLowerBarRequirement[ 1 ] != null)
                        {
                            best = MainViewModel.AuxLowerBarRequirement[ 1 ];
                        }
                        else
                        {
                            best = MainViewModel.LowerBarRequirement;
                        }
                        break;
                    case 3:
                        if (MainViewModel.AuxLowerBarRequirement[ 2 ] != null)
                        {
                            best = MainViewModel.AuxLowerBarRequirement[ 2 ];
                        }
                        else
                        {
                            best = MainViewModel.LowerBarRequirement;
                        }
                        break;
                    case 0:
                        best = MainViewModel.LowerBarRequirement;
                        break;
                }
                DMesh3 best2 = new DMesh3();

                switch ( index )
                {
                    case 1:
                        if (MainViewModel.AuxUpperBarRequirement[ 0 ] != null)
                        {
                            best2 = MainViewModel.AuxUpperBarRequirement[ 0 ];
                        }
                        else
                        {
                            best2 = MainViewModel.UpperBarRequirement;
                        }
                        break;
                    case 2:
                        if (MainViewModel.AuxUpperBarRequirement[ 1 ] != null)
                        {
                            best2 = MainViewModel.AuxUpperBarRequirement[ 1 ];
                        }
                        else
                        {
                            best2 = MainViewModel.UpperBarRequirement;
                        }
                        break;
                    case 3:
                        if (MainViewModel.AuxUpperBarRequirement[ 2 ] != null)
                        {
                            best2 = MainViewModel.AuxUpperBarRequirement[ 2 ];
                        }
                        else
                        {
                            best2 = MainViewModel.UpperBarRequirement;
                        }
                        break;
                    case 0:
                        best2 = MainViewModel.UpperBarRequirement;
                        break;
                }
                // Both arch views are looked up once here. They are passed to the bar constructors
                // and also supply the base model keys and cut points below.
                var arch2DViewLower = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                var arch2DViewUpper = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);

                // Each new bar gets its arch view, the main viewport, its arch model and content
                // built from its variant. It records index as BarId, so later calls with update
                // false redraw the same variant. These objects replace any earlier ones held in
                // lowerBar and upperBar.
                lowerBar = new SmileBarVsiVisual(arch2DViewLower, ViewPort1, MainViewModel.LowerModel, MainViewModel.CreateContent(best))
                {
                    BarId = index
                };
                upperBar = new SmileBarVsiVisual(arch2DViewUpper, ViewPort1, MainViewModel.UpperModel, MainViewModel.CreateContent(best2))
                {
                    BarId = index
                };

                //lowerBar
                lowerBar.Transform = Transform3D.Identity;
                // Fixed ids tell the two bars apart from other visuals in the scene.
                lowerBar.ObjectId = "LowerBestSmileBar";

                // Converts the lower jaw box into a WPF Rect3D from its Min corner plus width,
                // height and depth. Size3D rejects negative extents by throwing.
                var rectLower = new Rect3D(new Point3D(
                   MainViewModel.MainModelManager.LowerJawBox.Min.x,
                   MainViewModel.MainModelManager.LowerJawBox.Min.y,
                   MainViewModel.MainModelManager.LowerJawBox.Min.z),
                   new Size3D(
                   MainViewModel.MainModelManager.LowerJawBox.Width,
                   MainViewModel.MainModelManager.LowerJawBox.Height,
                   MainViewModel.MainModelManager.LowerJawBox.Depth));

                var rectUpper = new Rect3D(new Point3D(
                   MainViewModel.MainModelManager.UpperJawBox.Min.x,
                   MainViewModel.MainModelManager.UpperJawBox.Min.y,
                   MainViewModel.MainModelManager.UpperJawBox.Min.z),
                   new Size3D(
                   MainViewModel.MainModelManager.UpperJawBox.Width,
                   MainViewModel.MainModelManager.UpperJawBox.Height,
                   MainViewModel.MainModelManager.UpperJawBox.Depth));


                // Base meshes are fetched by each arch's ALB file object id and cast to DMesh3 at
                // the placement calls.
                var DMesh3Lower = ((ModelCommon)MainViewModel.MainModelManager.Bases[arch2DViewLower.ParentTheModel.ALBFile.ObjectId]).Model;
                var DMesh3Upper = ((ModelCommon)MainViewModel.MainModelManager.Bases[arch2DViewUpper.ParentTheModel.ALBFile.ObjectId]).Model;

                Matrix4f mx = Matrix4f.Identity;
                
                // First placement passes 0.0 for both side offsets, so the bar starts at the
                // default position at the cut point height. Offsets applied later are read back
                // from OffSetBarTransform on the reuse path.
                GarroTor.GarroTors.moveWelteraBarToAlignerPosition((DMesh3)DMesh3Lower, best, 
                    Arches.Lower, 
                    0.0,
                    arch2DViewLower.CutPoint.Value.Y, 
                    0.0,
                    out mx);

                // The same row-major copy as on the reuse path, so the fourth row of mx becomes
                // the WPF offset.
                var matrix3D = new Matrix3D(
                    mx[ 0, 0 ], mx[ 0, 1 ], mx[ 0, 2 ], mx[ 0, 3 ],
                    mx[ 1, 0 ], mx[ 1, 1 ], mx[ 1, 2 ], mx[ 1, 3 ],
                    mx[ 2, 0 ], mx[ 2, 1 ], mx[ 2, 2 ], mx[ 2, 3 ],
                    mx[ 3, 0 ], mx[ 3, 1 ], mx[ 3, 2 ], mx[ 3, 3 ]);

                lowerBar.FinalTransform3D = new MatrixTransform3D(matrix3D);

                // The manipulator's TargetTransform receives the inverse of the bar's placement
                // matrix. The cast is needed because Inverse is declared with the general
                // three-dimensional transform base type.
                lowerBar.Manipulator.TargetTransform = (Transform3D)lowerBar.FinalTransform3D.Inverse;

                //upperBar
                upperBar.Transform = Transform3D.Identity;
                upperBar.ObjectId = "UpperBestSmileBar";

                // mx is reset before the upper call so the upper arch starts from the same value
                // as the lower one; the out parameter assigns it in any case.
                mx = Matrix4f.Identity;
                GarroTor.GarroTors.moveWelteraBarToAlignerPosition((DMesh3)DMesh3Upper, best2,
                    Arches.Upper,
                    0.0,
                    arch2DViewUpper.CutPoint.Value.Y,
                    0.0,
                    out mx);

                matrix3D = new Matrix3D(
                    mx[ 0, 0 ], mx[ 0, 1 ], mx[ 0, 2 ], mx[ 0, 3 ],
                    mx[ 1, 0 ], mx[ 1, 1 ], mx[ 1, 2 ], mx[ 1, 3 ],
                    mx[ 2, 0 ], mx[ 2, 1 ], mx[ 2, 2 ], mx[ 2, 3 ],
                    mx[ 3, 0 ], mx[ 3, 1 ], mx[ 3, 2 ], mx[ 3, 3 ]);

                upperBar.FinalTransform3D = new MatrixTransform3D(matrix3D);

                upperBar.Manipulator.TargetTransform = (Transform3D)upperBar.FinalTransform3D.Inverse;

                // Creation hides both bars when visualId is 1 or -1 and still calls Show. The
                // content here is always the variant mesh, never the sphere.
                lowerBar.IsHidden = (visualId == 1 || visualId == -1) ? true : false;
                upperBar.IsHidden = (visualId == 1 || visualId == -1) ? true : false;
                lowerBar.Show();
                upperBar.Show();
            }
        }

        /// <summary>
        /// This matches UpdateWelteraAlignersBar in inputs and flow, but places bars for the
        /// Pridedor portal using moveNewPridedorBarToAlignerPosition. That call takes mx by ref, so
        /// it starts from the identity set just before.
        /// </summary>
        internal void UpdateNewPridedorAlignersBar(int index = 0, bool update = true, int visualId = 0)
        {
            // Pridedor also checks the Weltera id here, and this check only warns; execution
            // continues.
            if (string.IsNullOrWhiteSpace(_portalConfig.WelteraId))
            {
                System.Windows.MessageBox.Show("Invalid Order's reference number", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // This is the same reuse test as the Weltera method. Both methods read and replace the
            // same lowerBar and upperBar fields, so bars built by one are reused by the other.
            var vsis = MainViewModel.AllVisuals2.OfType<SmileBarVsiVisual>();
            if (vsis.Any())
            {

                // Variant choice, including the stored-BarId rule for update false and the null
                // fallbacks, is the same as in the Weltera method.
                var barId = !update ? lowerBar.BarId : index;
                // Starts empty because the switch has no default case; an unmatched barId keeps
                // this empty mesh.
                DMesh3 best = new DMesh3();

                switch (barId)
                {
                    case 1:
                        if (MainViewModel.AuxLowerBarRequirement[0] != null)
                        {
                            best = MainViewModel.AuxLowerBarRequirement[0];
                        }
                        else
                        {
                            best = MainViewModel.LowerBarRequirement;
                        }
                        break;
                    case 2:
                        if (MainViewModel.AuxLowerBarRequirement[1] != null)
                        {
                            best = MainViewModel.AuxLowerBarRequirement[1];
                        }
                        else
                        {
                            best = MainViewModel.LowerBarRequirement;
                        }
                        break;
                    case 3:
                        if (MainViewModel.AuxLowerBarRequirement[2] != null)
                        {
                            best = MainViewModel.AuxLowerBarRequirement[2];
                        }
                        else
                        {
                            best = MainViewModel.LowerBarRequirement;
                        }
                        break;
                    case 0:
                        best = MainViewModel.LowerBarRequirement;
                        break;
                }

                // The upper variant is read from upperBar.BarId on its own, so the two arches can
                // keep different variants.
                var barId2 = !update ? upperBar.BarId : index;
                DMesh3 best2 = new DMesh3();

                switch (barId2)
                {
                    case 1:
                        if (MainViewModel.AuxUpperBarRequirement[0] != null)
                        {
                            best2 = MainViewModel.AuxUpperBarRequirement[0];
                        }
                        else
                        {
                            best2 = MainViewModel.UpperBarRequirement;
                        }
                        break;
                    case 2:
                        if (MainViewModel.AuxUpperBarRequirement[1] != null)
                        {
                            best2 = MainViewModel.AuxUpperBarRequirement[1];
                        }
                        else
                        {
                            best2 = MainViewModel.UpperBarRequirement;
                        }
                        break;
                    case 3:
                        if (MainViewModel.AuxUpperBarRequirement[2] != null)
                        {
                            best2 = MainViewModel.AuxUpperBarRequirement[2];
                        }
                        else
                        {
                            best2 = MainViewModel.UpperBarRequirement;
                        }
                        break;
                    case 0:
                        best2 = MainViewModel.UpperBarRequirement;
                        break;
                }

                // Each pass follows the Weltera loop: sphere, arch view, BarId update, placement,
                // content, tag refresh and transform. Only the placement routine differs.
                foreach (var vsi in vsis)
                {
                    var mb = new MeshBuilder();
                    mb.AddEllipsoid(vsi.Manipulator.Position, 2, 2, 2, 20, 10);
                    var sphere = mb.ToModelVisual3D(Materials.Blue);

                    Matrix4f mx = Matrix4f.Identity;
                    if (vsi.Arch == Arches.Lower)
                    {
                        var arch2DView = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                        if (update)
                        {
                            lowerBar.BarId = index;
                        }
                        // The Pridedor placement routine gets the same inputs as the Weltera one:
                        // the base mesh found by ALB object id, the variant mesh, the arch, the
                        // stored X and Z offsets and the cut point height.
                        GarroTor.GarroTors.moveNewPridedorBarToAlignerPosition((DMesh3)((ModelCommon)MainViewModel.MainModelManager.Bases[arch2DView.ParentTheModel.ALBFile.ObjectId]).Model, best,
                            Arches.Lower,
                            lowerBar.OffSetBarTransform.X,
                            arch2DView.CutPoint.Value.Y,
                            lowerBar.OffSetBarTransform.Z,
                            out mx);

                        var matrix3D = new Matrix3D(
                            mx[0, 0], mx[0, 1], mx[0, 2], mx[0, 3],
                            mx[1, 0], mx[1, 1], mx[1, 2], mx[1, 3],
                            mx[2, 0], mx[2, 1], mx[2, 2], mx[2, 3],
                            mx[3, 0], mx[3, 1], mx[3, 2], mx[3, 3]);

                        // A visualId of 1 or -1 shows the sphere; other values rebuild content
                        // from best, the chosen variant mesh.
                        lowerBar.Content = (visualId == 1 || visualId == -1) ? sphere.Content : MainViewModel.CreateContent(best);
                        arch2DView.BarTagBaseID = visualId;
                        UpdateTagBase(arch2DView);
                        lowerBar.FinalTransform3D = new MatrixTransform3D(matrix3D);
                        // As in the Weltera path, reuse always makes the bar visible, even when it
                        // was created hidden.
                        lowerBar.IsHidden = false;
                        lowerBar.Show();
                    }
                    else
                    {
                        var arch2DView = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);
                        if (update)
                        {
                            upperBar.BarId = index;
                        }
                        // Upper arch counterpart, using the upper bar's own stored offsets and
                        // best2.
                        GarroTor.GarroTors.moveNewPridedorBarToAlignerPosition((DMesh3)((ModelCommon)MainViewModel.MainModelManager.Bases[arch2DView.ParentTheModel.ALBFile.ObjectId]).Model, best2,
                       Arches.Upper,
                       upperBar.OffSetBarTransform.X,
                       arch2DView.CutPoint.Value.Y,
                       upperBar.OffSetBarTransform.Z,
                       out mx);

                        var matrix3D = new Matrix3D(
                            mx[0, 0], mx[0, 1], mx[0, 2], mx[0, 3],
                            mx[1, 0], mx[1, 1], mx[1, 2], mx[1, 3],
                            mx[2, 0], mx[2, 1], mx[2, 2], mx[2, 3],
                            mx[3, 0], mx[3, 1], mx[3, 2], mx[3, 3]);
                        upperBar.Content = (visualId == 1 || visualId == -1) ? sphere.Content : MainViewModel.CreateContent(best2);
                        arch2DView.BarTagBaseID = visualId;
                        UpdateTagBase(arch2DView);
                        upperBar.FinalTransform3D = new MatrixTransform3D(matrix3D);
                        upperBar.IsHidden = false;
                        upperBar.Show();
                    }
                }
            }
            else
            {

                // First creation computes the Pridedor requirement meshes, always passing zeros,
                // before the variant lookup reads them.
                MainViewModel.ComputeNewPridedorAlignersRequirementBase(0, 0, 0);
                DMesh3 best = new DMesh3();

                // On creation, index picks both arches' variants directly, with the same null
                // fallbacks to the base requirement meshes.
                switch (index)
                {
                    case 1:
                        if (MainViewModel.AuxLowerBarRequirement[0] != null)
                        {
                            best = MainViewModel.AuxLowerBarRequirement[0];
                        }
                        else
                        {
                            best = MainViewModel.LowerBarRequirement;
                        }
                        break;
                    case 2:
                        if (MainViewModel.AuxLowerBarRequirement[1] != null)
                        {
                            best = MainViewModel.AuxLowerBarRequirement[1];
                        }
                        else
                        {
                            best = MainViewModel.LowerBarRequirement;
                        }
                        break;
                    case 3:
                        if (MainViewModel.AuxLowerBarRequirement[2] != null)
                        {
                            best = MainViewModel.AuxLowerBarRequirement[2];
                        }
                        else
                        {
                            best = MainViewModel.LowerBarRequirement;
                        }
                        break;
                    case 0:
                        best = MainViewModel.LowerBarRequirement;
                        break;
                }
                DMesh3 best2 = new DMesh3();

                switch (index)
                {
                    case 1:
                        if (MainViewModel.AuxUpperBarRequirement[0] != null)
                        {
                            best2 = MainViewModel.AuxUpperBarRequirement[0];
                        }
                        else
                        {
                            best2 = MainViewModel.UpperBarRequirement;
                        }
                        break;
                    case 2:
                        if (MainViewModel.AuxUpperBarRequirement[1] != null)
                        {
                            best2 = MainViewModel.AuxUpperBarRequirement[1];
                        }
                        else
                        {
                            best2 = MainViewModel.UpperBarRequirement;
                        }
                        break;
                    case 3:
                        if (MainViewModel.AuxUpperBarRequirement[2] != null)
                        {
                            best2 = MainViewModel.AuxUpperBarRequirement[2];
                        }
                        else
                        {
                            best2 = MainViewModel.UpperBarRequirement;
                        }
                        break;
                    case 0:
                        best2 = MainViewModel.UpperBarRequirement;
                        break;
                }
                // Arch views are looked up once and reused for the constructors, the base mesh
                // keys and the cut points.
                var arch2DViewLower = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                var arch2DViewUpper = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);

                // New bars replace whatever lowerBar and upperBar held before, and store index as
                // their BarId for later redraws.
                lowerBar = new SmileBarVsiVisual(arch2DViewLower, ViewPort1, MainViewModel.LowerModel, MainViewModel.CreateContent(best))
                {
                    BarId = index
                };
                upperBar = new SmileBarVsiVisual(arch2DViewUpper, ViewPort1, MainViewModel.UpperModel, MainViewModel.CreateContent(best2))
                {
                    BarId = index
                };

                //lowerBar
                lowerBar.Transform = Transform3D.Identity;
                lowerBar.ObjectId = "LowerBestSmileBar";

                // Builds a Rect3D from the lower jaw box's Min corner and extents, in the same way
                // as the Weltera creation path.
                var rectLower = new Rect3D(new Point3D(
                   MainViewModel.MainModelManager.LowerJawBox.Min.x,
                   MainViewModel.MainModelManager.LowerJawBox.Min.y,
                   MainViewModel.MainModelManager.LowerJawBox.Min.z),
                   new Size3D(
                   MainViewModel.MainModelManager.LowerJawBox.Width,
                   MainViewModel.MainModelManager.LowerJawBox.Height,
                   MainViewModel.MainModelManager.LowerJawBox.Depth));

                var rectUpper = new Rect3D(new Point3D(
                   MainViewModel.MainModelManager.UpperJawBox.Min.x,
                   MainViewModel.MainModelManager.UpperJawBox.Min.y,
                   MainViewModel.MainModelManager.UpperJawBox.Min.z),
                   new Size3D(
                   MainViewModel.MainModelManager.UpperJawBox.Width,
                   MainViewModel.MainModelManager.UpperJawBox.Height,
                   MainViewModel.MainModelManager.UpperJawBox.Depth));


                // Base meshes are keyed by each arch's ALB file object id, as on the reuse path.
                var DMesh3Lower = ((ModelCommon)MainViewModel.MainModelManager.Bases[arch2DViewLower.ParentTheModel.ALBFile.ObjectId]).Model;
                var DMesh3Upper = ((ModelCommon)MainViewModel.MainModelManager.Bases[arch2DViewUpper.ParentTheModel.ALBFile.ObjectId]).Model;

                Matrix4f mx = Matrix4f.Identity;

                // The initial placement uses zero X and Z offsets with the cut point height, the
                // same as the Weltera first-creation path.
                GarroTor.GarroTors.moveNewPridedorBarToAlignerPosition((DMesh3)DMesh3Lower, best,
                    Arches.Lower,
                    0.0,
                    arch2DViewLower.CutPoint.Value.Y,
                    0.0,
                     out mx);

                var matrix3D = new Matrix3D(
                    mx[0, 0], mx[0, 1], mx[0, 2], mx[0, 3],
                    mx[1, 0], mx[1, 1], mx[1, 2], mx[1, 3],
                    mx[2, 0], mx[2, 1], mx[2, 2], mx[2, 3],
                    mx[3, 0], mx[3, 1], mx[3, 2], mx[3, 3]);

                // Unlike the Weltera path, the manipulator's TargetTransform is not set here, so
                // the manipulator keeps its constructed target.
                lowerBar.FinalTransform3D = new MatrixTransform3D(matrix3D);

                //upperBar
                upperBar.Transform = Transform3D.Identity;
                upperBar.ObjectId = "UpperBestSmileBar";

                // mx is reset before the upper placement so both arches start from identity.
                mx = Matrix4f.Identity;
                GarroTor.GarroTors.moveNewPridedorBarToAlignerPosition((DMesh3)DMesh3Upper, best2,
                    Arches.Upper,
                    0.0,
                    arch2DViewUpper.CutPoint.Value.Y,
                    0.0,
                    out mx);

                // The fourth row of mx again becomes the WPF translation in this copy.
                matrix3D = new Matrix3D(
                    mx[0, 0], mx[0, 1], mx[0, 2], mx[0, 3],
                    mx[1, 0], mx[1, 1], mx[1, 2], mx[1, 3],
                    mx[2, 0], mx[2, 1], mx[2, 2], mx[2, 3],
                    mx[3, 0], mx[3, 1], mx[3, 2], mx[3, 3]);

                upperBar.FinalTransform3D = new MatrixTransform3D(matrix3D);

                // Bars start hidden for visualId 1 or -1; a later reuse call makes them visible.
                lowerBar.IsHidden = (visualId == 1 || visualId == -1) ? true : false;
                upperBar.IsHidden = (visualId == 1 || visualId == -1) ? true : false;
                lowerBar.Show();
                upperBar.Show();
            }
        }

        /// <summary>
        /// The handler flips IsChecked itself and then makes the shared auto-repeat timer match the
        /// new state.
        /// </summary>
        private void AutoRepeatBn_Click( object sender, RoutedEventArgs e )
        {
            AutoRepeatBn.IsChecked = !AutoRepeatBn.IsChecked;

            // IsChecked is nullable, so comparing with true treats null as unchecked and stops the
            // timer.
            if (AutoRepeatBn.IsChecked == true)
            {
                MainViewModel.AutoRepeatTimer.Start();
            }
            else
            {
                MainViewModel.AutoRepeatTimer.Stop();
            }
        }

        private void HighlightBarsBn_Click( object sender, RoutedEventArgs e )
        {
            // HighlightAll is flipped first so that the button state and the table refresh below
            // both read the new value.
            HighlightAll = !HighlightAll;
            // IsDefault serves as the on/off indicator. As standard WPF behaviour, while it is
            // true the Enter key also activates this button.
            HighlightBarsBn.IsDefault = HighlightAll;
            // Redraws the table of movements highlight using the updated HighlightAll flag.
            HighlightBarTableOfMovements();
        }
    }
}
