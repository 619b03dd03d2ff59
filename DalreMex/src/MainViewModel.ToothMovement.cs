/*
 * Turns mouse-wheel input on the table of movements into tooth moves, loads an STL wire with its
 * plane, refreshes how every visual is shown, and brings the file list's per-model opacity and
 * visibility in line with the view. A wheel tick becomes a call to MoveTooth. MoveTooth selects
 * the tooth, swaps in a temporary speed and rotation centre, and fires one of the
 * ReviseSetupControl button handlers. Update picks a display pass by treatment section, then
 * refreshes symmetry, controls, the occlusogram and the arch views in that order. Wire loading and
 * AddArcadVisual both end in Update, so new models are drawn at once.
 */
using DalreMex.Aligners;
using DalreMex.Extensions;
using DalreMex.Modeling;
using DalreMex.ModelingAssets;
using DalreMex.Singletons;
using GarroTor;
using GarroTor.LocalizeExtension;
using GarroLix;
using GarroLix.Models;
using GarroLix.Tools;
using HelixToolkit.Wpf;
using SmileStudio.ModelingAssets;
using SmileStudio.Singletons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DalreMex
{
    public partial class MainViewModel : Observable
    {
        #region Tooth Movemnt

        /// <summary>
        /// Returns the direction label unchanged with a signed amount: the value is negated when
        /// the label holds the letter for the negative side (E, L or D, depending on the movement).
        /// For example, an IntrudeExtrude label containing "E" with value 0.5 yields -0.5. An
        /// unknown movement type gives (null, 0).
        /// </summary>
        public (string toothMovementType, double toothMovementValue) GetToothMovementAmount(ToothMovementData data, string movementType)
        {
            switch (movementType)
            {
                case nameof(ToothMovementData.IntrudeExtrude):
                    return (data.IntrudeExtrude, !data.IntrudeExtrude.Contains("E") ? data.IntrudeExtrudeValue : data.IntrudeExtrudeValue * -1);
                case nameof(ToothMovementData.TranslationInOut):
                    return (data.TranslationInOut, !data.TranslationInOut.Contains("L") ? data.TranslationInOutValue : data.TranslationInOutValue * -1);
                case nameof(ToothMovementData.TranslationMesialDistal):
                    return (data.TranslationMesialDistal, !data.TranslationMesialDistal.Contains("D") ? data.TranslationMesialDistalValue : data.TranslationMesialDistalValue * -1);
                case nameof(ToothMovementData.Rotation):
                    return (data.Rotation, !data.Rotation.Contains("D") ? data.RotationValue : data.RotationValue * -1);
                case nameof(ToothMovementData.Angulation):
                    return (data.Angulation, !data.Angulation.Contains("D") ? data.AngulationValue : data.AngulationValue * -1);
                case nameof(ToothMovementData.Torque):
                    return (data.Torque, !data.Torque.Contains("L") ? data.TorqueValue : data.TorqueValue * -1);
                default:
                    return (null, 0);
            }
        }

        /// <summary>
        /// Wheel handler for a single table cell; it does nothing outside edit mode or for one
        /// fixed user id.
        /// </summary>
        private void Tb_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (!mainWindow.edit_mode)
                return;
            if (App.UserId == "reviewer@clinic.example")
                return;
            // The cell's Tag must hold a (ToothMovementData, string) tuple, or the unboxing cast
            // throws.
            var tag = ((ToothMovementData data, string movementType))(sender as System.Windows.Controls.TextBlock).Tag;

            // The tag string is split on '-': the first part is taken as the tooth id and the
            // second as the movement type. Scrolling up moves by +MovementsSpeed and scrolling
            // down by its negation.
            this.MoveTooth(tag.movementType.Split('-')[0], tag.movementType.Split('-')[1], e.Delta > 0 ? this.mainWindow.MovementsSpeed : this.mainWindow.MovementsSpeed * -1);
        }

        /// <summary>
        /// Wheel handler for moving selected teeth; it passes deselectTeeth false so the selection
        /// survives the move.
        /// </summary>
        public void Multi_MouseWheel(string movementType, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (!mainWindow.edit_mode)
                return;
            foreach (var selected in AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.IsSelected).ToList())
            {
                // The return inside the loop means only the first selected tooth found is moved on
                // each wheel tick.
                this.MoveTooth(selected.ToothId, movementType, e.Delta > 0 ? this.mainWindow.MovementsSpeed : this.mainWindow.MovementsSpeed * -1, false);
                return;
            }
        }

        /// <summary>
        /// Applies one step of a movement by running the matching ReviseSetupControl click handler
        /// on the tooth it selects; the sign of amount picks the direction and its magnitude
        /// becomes the step size.
        /// </summary>
        public void MoveTooth(string toothId, string movementType, double amount, bool deselectTeeth = true)
        {
            // Called before any early return, so the timers restart even if the tooth is not
            // found.
            RestartTimers();

            // The handlers are called with no step argument, so the step is passed by setting
            // MovementsSpeed; the old speed is kept here and written back near the end.
            var tempSpeed = mainWindow.MovementsSpeed;
            mainWindow.MovementsSpeed = Math.Abs(amount);

            // Clearing other selections first means the handler acts on this tooth alone.
            if (deselectTeeth)
                foreach (var selected in AllVisuals.Where(p => p.IsSelected).ToList())
                    selected.IsSelected = false;

            var tooth = SelectTooth(toothId);
            if (tooth is null)
                return;

            // The tooth's own rotation centre is swapped for the table-of-movements centre while
            // the handler runs, then put back.
            var tempRotationCenter = tooth.RotationCenter;
            tooth.RotationCenter = this.TableOfMovementsRotationCenter;

            switch (movementType)
            {
                case nameof(ToothMovementData.IntrudeExtrude):
                    // A positive amount intrudes; zero or a negative amount extrudes. Each case
                    // below follows the same pattern: amounts above zero take the first handler
                    // and all others take the second.
                    if (amount > 0)
                        this.mainWindow.ReviseSetupControl.ToothIntrudeBn_Click(null, null);
                    else
                        this.mainWindow.ReviseSetupControl.ToothExtrudeBn_Click(null, null);
                    break;

                case nameof(ToothMovementData.TranslationInOut):
                    if (amount > 0)
                        this.mainWindow.ReviseSetupControl.ToothOutBn_Click(null, null);
                    else
                        this.mainWindow.ReviseSetupControl.ToothInBn_Click(null, null);
                    break;

                case nameof(ToothMovementData.TranslationMesialDistal):
                    if (amount > 0)
                        this.mainWindow.ReviseSetupControl.ToothMesialBn_Click(null, null);
                    else
                        this.mainWindow.ReviseSetupControl.ToothDistalBn_Click(null, null);
                    break;

                case nameof(ToothMovementData.Rotation):
                    if (amount > 0)
                        this.mainWindow.ReviseSetupControl.ToothRotateMesialBn_Click(null, null);
                    else
                        this.mainWindow.ReviseSetupControl.ToothRotateDistalBn_Click(null, null);
                    break;

                case nameof(ToothMovementData.Angulation):
                    if (amount > 0)
                        this.mainWindow.ReviseSetupControl.ToothCrownTipRightBn_Click(null, null);
                    else
                        this.mainWindow.ReviseSetupControl.ToothCrownTipLeftBn_Click(null, null);
                    break;

                case nameof(ToothMovementData.Torque):
                    if (amount > 0)
                        this.mainWindow.ReviseSetupControl.ToothTorqueInBn_Click(null, null);
                    else
                        this.mainWindow.ReviseSetupControl.ToothTorqueOutBn_Click(null, null);
                    break;

                default:
                    // An unrecognised movement type moves nothing, but the centre and speed are
                    // still restored.
                    break;
            }

            tooth.RotationCenter = tempRotationCenter;
            this.mainWindow.MovementsSpeed = tempSpeed;
            tooth.Paint();

            if (deselectTeeth)
                tooth.IsSelected = false;
        }

        /// <summary>
        /// Finds the first tooth visual with a matching id and marks it selected; a null or empty
        /// id, or no match, gives null.
        /// </summary>
        private ToothArcadVisual3D SelectTooth(string toothId)
        {
            if (string.IsNullOrEmpty(toothId))
                return null;

            var tooth = this.AllVisuals.OfType<ToothArcadVisual3D>().FirstOrDefault(p => p.ToothId == toothId);

            if (tooth != null)
                tooth.IsSelected = true;

            return tooth;
        }

        #endregion Tooth Movemnt
        #region Add ArcadVisual3D

        /// <summary>
        /// Adds a model to the case and redraws without penetration indicators; a model with no
        /// children is rejected with an exception.
        /// </summary>
        public void AddArcadVisual(TheModel parentTheModel)
        {
            if (parentTheModel.Models.Childrens.Count == 0)
                throw new Exception("No Models");

            FileList.Models.Add(parentTheModel);
            this.Update(false);
        }


        /// <summary>
        /// Loads an STL file as the wire for one arch and builds its plane. The wire is first
        /// centred on the plane, then turned upright, and both resulting models are added.
        /// </summary>
        public void LoadWireFromStl(Arches arch, string path)
        {
            var reader = new StLReader();
            Model3DGroup content = reader.Read(path);

            TheModelBuilder modelBuilder = new TheModelBuilder(arch.ToString() + "Wire", arch, ModelTypes.Wire);


            var vmodel = reader.ToModel3D();
            var wireFrame = new WireArcadVisual3D(0, modelBuilder.TheModel, this.mainWindow.ViewPort1, vmodel.VisualToModel3DGroup().Content, arch) { Content = content.Children[0] };


            // Upper arch uses orange and green; any other arch uses blue and pink.
            wireFrame.CreatePlane(
                arch.ToString() + "Plane",
                arch == Arches.Upper ? Colors.Orange : Colors.Blue,
                arch == Arches.Upper ? Colors.Green : Colors.Pink
                );


            var center = Visual3DHelper.FindBounds(wireFrame, new MatrixTransform3D()).GetCenter();
            // X, Y and Z are moved so the wire centre lands on the plane centre.
            wireFrame.Transform = new TranslateTransform3D(center.X * -1 + wireFrame.Plane.Center.X, center.Y * -1 + wireFrame.Plane.Center.Y, center.Z * -1 + wireFrame.Plane.Center.Z);
            // The translation is baked into the wire before the centre is measured again, so the
            // rotation below pivots about the moved centre.
            wireFrame.Transform = wireFrame.GetFinalTransform3D();
            center = Visual3DHelper.FindBounds(wireFrame, new MatrixTransform3D()).GetCenter();
            // Rotates -90 degrees about the X axis through the wire's current centre.
            wireFrame.Transform = Transform3DHelper.CombineTransform(wireFrame.Transform,
                new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -90), center));

            wireFrame.Transform = wireFrame.GetFinalTransform3D();

            // A clone of the final placement is stored as the wire's original transform.
            wireFrame.OriginalTransform3D = wireFrame.Transform.Clone();

            // The wire's model is added before the plane's, and each call runs a full Update.
            AddArcadVisual(modelBuilder.AddVisualGetFinalTheModel(wireFrame));
            this.AddArcadVisual(wireFrame.Plane.ParentTheModel);
        }


        #endregion Add ArcadVisual3D
        #region Update
        /// <summary>
        /// Redraws all visuals: pre-treatment and planned or later sections use the opacity pass,
        /// and the sections in between use the transparency pass.
        /// </summary>
        public async void Update(bool updatePenetrationIndicators = false)
        {
            // Nothing is drawn until the case's file list has set the status (the view model's
            // constructor already sets the opacities and brackets that call this).
            if (this.ModelStatus == null)
                return;
            if (this.ModelStatus.Section == ModelSections.PreTreatment || this.ModelStatus.Section >= ModelSections.PlannedTreatment)
                ShowByOpacity(updatePenetrationIndicators);
            else
                ShowByTransparency(updatePenetrationIndicators);

            this.ShowHideToothSymmetry();
            this.ShowControls();
            this.DrawOcclussogram();
            // The five, four and tooth views show the arches as they are drawn here.
            this.mainWindow.FillArchModels();
        }
        /// <summary>
        /// Shows visible arch models together with showable VSI visuals whose Transparency is above
        /// zero, ordered from most to least transparent. Penetration indicators are left out unless
        /// asked for.
        /// </summary>
        private void ShowByTransparency(bool updatePenetrationIndicators)
        {
            var modelsItOrContactPoints = AllVisuals.Where(p => !p.IsHidden).Cast<IOpacityControl>();
            var aligners = VsiList.Where(p => p is IShowable);

            if (!updatePenetrationIndicators)
                aligners = aligners.Where(p =>
                    p.GetType() != typeof(PenetrationIndicatorVsiVisual));


            var all = modelsItOrContactPoints.Concat(aligners.Where(p => p.Transparency > 0))
                .Cast<IOpacityControl>().OrderByDescending(p => p.Transparency);


            foreach (var visual3D in all)
            {
                // A showable item is shown only when it reports it should be on screen; an arch
                // visual is also checked against IsHidden.
                if (visual3D is IShowable show && show.ShouldBeOnScreen)
                {
                    show.Show();
                }
                else
                {
                    if (visual3D is ArcadVisual3D arcad && arcad.ShouldBeOnScreen && !arcad.IsHidden)
                    {
                        arcad.Show();
                    }
                }
            }
        }

        /// <summary>
        /// Shows every non-hidden visual, plus wires and wire planes even when hidden, then every
        /// showable VSI visual.
        /// </summary>
        private void ShowByOpacity(bool updatePenetrationIndicators)
        {

            foreach (var visual3D in AllVisuals.Where(p => !p.IsHidden || p is WirePlaneArcadVisual3D || p is WireArcadVisual3D))
                visual3D.Show();


            var aligners = VsiList.OfType<IShowable>();

            if (!updatePenetrationIndicators)
                aligners = aligners.Where(p =>
                    p.GetType() != typeof(PenetrationIndicatorVsiVisual));


            foreach (IShowable vsiVisual in aligners)
                vsiVisual.Show();


            // CBCT bone visuals are moved to the front first, then penetration indicators; ToList
            // snapshots each set before the loop runs.
            foreach (var mand in AllVisuals2.OfType<CbctBoneVsiVisual>().ToList())
            {
                mand.AddToFirst();
            }


            foreach (var mand in AllVisuals2.OfType<PenetrationIndicatorVsiVisual>().ToList())
            {
                mand.AddToFirst();
            }
        }

        /// <summary>
        /// Asks every tooth visual to update its symmetry display.
        /// </summary>
        public void ShowHideToothSymmetry()
        {
            foreach (var vis in this.AllVisuals.OfType<ToothArcadVisual3D>())
            {
                vis.ShowSymetry();
            }
        }

        /// <summary>
        /// The wire checkbox and the movements-on-wire expander appear only when a wire exists and
        /// the case is not an aligner case.
        /// </summary>
        private void ShowControls()
        {
            if (AllVisuals.OfType<WireArcadVisual3D>().Any() && !this.mainWindow.Aligner)
            {
                this.mainWindow.control.ShowWireCb.Visibility = System.Windows.Visibility.Visible;
                this.mainWindow.ReviseSetupControl.MovementsOnWirExpander.Visibility = System.Windows.Visibility.Visible;
            }
            else
                this.mainWindow.ReviseSetupControl.MovementsOnWirExpander.Visibility = System.Windows.Visibility.Collapsed;

            // In SureView the checkbox is hidden even when a wire exists; the expander is left as
            // set above.
            if (this.mainWindow.SureView)
                this.mainWindow.control.ShowWireCb.Visibility = System.Windows.Visibility.Collapsed;

        }

        /// <summary>
        /// Works in two passes: first it gathers, for each on-screen tooth, the opposing-arch
        /// visuals it intersects, then it draws all occlusograms. Nothing is drawn when the
        /// occlusogram is off or the section uses the transparency pass.
        /// </summary>
        private void DrawOcclussogram()
        {
            var tt = new List<ParallelOcclussionData>();

            if (mainWindow.ViewPort1.Occlussogram)
            {

                if (this.ModelStatus.Section == ModelSections.PreTreatment || this.ModelStatus.Section >= ModelSections.PlannedTreatment)
                    foreach (var tooth in this.mainWindow.ViewPort1.GalronexScreenVisuals().OfType<ToothArcadVisual3D>())
                    {
                        var lst = tooth.GetIntersectingOpositArchVisual3Ds().ToList();
                        tooth.GetExistingOcclussogram(lst);

                        tt.Add(new ParallelOcclussionData() { Tooth = tooth, Intersections = lst });
                    }
            }

            foreach (var parallelOcclussionData in tt)
            {
                parallelOcclussionData.Tooth.DrawOcclussogram(parallelOcclussionData.Intersections);
            }
        }

        #endregion Update
        #region Models Details


        /// <summary>
        /// This Function Compares Each model oponent and this its staus (This function has side-affects on FileList)
        /// </summary>
        /// <returns> Null if there is not differences </returns>
        public IEnumerable<TheModel> DetectChanges()
        {
            // Set whenever any opacity or visibility value is changed below.
            bool updatOpocity = false;
            foreach (var model in FileList.Models)
            {
                // Opacity is synced only for upper and lower arch models; models of any other arch
                // keep theirs.
                if (model.Arch == Arches.Upper && model.Opacity != UpperOpacity)
                {
                    model.Opacity = UpperOpacity;
                    updatOpocity = true;
                }

                if (model.Arch == Arches.Lower && model.Opacity != LowerOpacity)
                {
                    model.Opacity = LowerOpacity;
                    updatOpocity = true;
                }
            }

            // Models that pass the filter are made visible, and every other model is hidden.
            var shownModels = FilterVisibleModels();
            foreach (var model in shownModels)
            {
                if (!model.Visible)
                {
                    model.Visible = true;
                    updatOpocity = true;
                }
            }

            foreach (var model in FileList.Models.Except(shownModels))
            {
                if (model.Visible)
                {
                    model.Visible = false;
                    updatOpocity = true;
                }
            }

            // The visible set is returned whenever anything changed, even when only an opacity
            // value changed.
            if (updatOpocity)
                return shownModels;

            return null;
        }
        #endregion
    }
}
